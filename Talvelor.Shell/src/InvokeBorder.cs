/*
 * A Grid holding at most one child that runs a supplied action when pressed and presents itself to
 * UI Automation in one of several roles. The optional on delegate reports the current state. When
 * it is present, the peer offers toggle, selection or expand/collapse patterns depending on the
 * role. Every automation action goes through Press, which runs the action only while Enabled is
 * true. Toggled takes the previous state and reads the new one from on, so it belongs after the
 * action has changed that state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using System;

namespace Talvelor.Shell;

sealed class InvokeBorder : Grid {
	Action invoke;
	readonly Func<bool>? on;
	readonly Role role;
	bool enabled;
	public InvokeBorder(Action invoke, Func<bool>? on = null,
		Role role = Role.Button) {
		this.invoke = invoke;
		this.on = on;
		this.role = role;
		enabled = true;
	}
	public UIElement? Child {
		// The getter returns only the first element, and the setter clears every existing child
		// before adding the new one.
		get => Children.Count is 0 ? null : Children[0];
		set {
			Children.Clear();
			if (value != null) Children.Add(value);
		}
	}
	public bool Enabled {
		get => enabled;
		set {
			if (enabled == value) return;
			enabled = value;
			// Invalidating the peer makes automation clients query IsEnabledCore again.
			FrameworkElementAutomationPeer
				.FromElement(this)?.InvalidatePeer();
		}
	}
	public void Invoke() => invoke();
	public void Toggled(bool was) {
		// No peer exists until automation has asked for one, and without a peer no event is
		// raised.
		if (on is null || FrameworkElementAutomationPeer.FromElement(this) is not { } p)
			return;
		switch (role) {
			case Role.Radio:
			case Role.Tab:
				p.RaisePropertyChangedEvent(
					SelectionItemPatternIdentifiers.IsSelectedProperty,
					was, on());
				break;
			case Role.ComboBox:
			case Role.Expand:
				p.RaisePropertyChangedEvent(
					ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
					Expansion(was), Expansion(on()));
				break;
			default:
				p.RaisePropertyChangedEvent(
					TogglePatternIdentifiers.ToggleStateProperty,
					State(was), State(on()));
				break;
		}
	}
	static ToggleState State(bool on) => on
		? ToggleState.On : ToggleState.Off;
	static ExpandCollapseState Expansion(bool on) => on
		? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
	protected override AutomationPeer OnCreateAutomationPeer()
		=> new Peer(this);
	sealed class Peer : FrameworkElementAutomationPeer,
		IInvokeProvider, IToggleProvider,
		ISelectionItemProvider, IExpandCollapseProvider {
		public Peer(InvokeBorder owner) : base(owner) { }
		InvokeBorder me => (InvokeBorder)Owner;
		protected override AutomationControlType GetAutomationControlTypeCore()
			=> me.role switch {
				Role.CheckBox => AutomationControlType.CheckBox,
				Role.Radio => AutomationControlType.RadioButton,
				Role.Tab => AutomationControlType.TabItem,
				Role.MenuItem => AutomationControlType.MenuItem,
				Role.ComboBox => AutomationControlType.ComboBox,
				Role.Option => AutomationControlType.ListItem,
				_ => AutomationControlType.Button
			};
		protected override string GetClassNameCore() => "InvokeBorder";
		protected override string? GetHelpTextCore()
			=> Help(me, base.GetHelpTextCore());
		protected override bool IsEnabledCore() => me.enabled;
		/// <summary>
		/// Invoke is offered for any role without on, and also for Expand and ComboBox. An Option
		/// given an on delegate matches none of these arms and gets only the base patterns.
		/// </summary>
		protected override object? GetPatternCore(PatternInterface pattern)
			=> pattern switch {
				PatternInterface.Invoke
				when me.on == null || me.role is Role.Expand or Role.ComboBox
					=> this,
				PatternInterface.Toggle
				when me.on != null && me.role is Role.Button or Role.CheckBox
					or Role.MenuItem
					=> this,
				PatternInterface.SelectionItem
				when me.on != null && me.role is Role.Radio or Role.Tab
					=> this,
				PatternInterface.ExpandCollapse
				when me.on != null && me.role is Role.ComboBox or Role.Expand
					=> this,
				_ => base.GetPatternCore(pattern)
			};
		/// <summary>
		/// With no on delegate, every state property reports off, unselected or collapsed.
		/// </summary>
		bool On => me.on?.Invoke() ?? false;
		void Press() { if (me.enabled) me.Invoke(); }
		public void Invoke() => Press();
		public ToggleState ToggleState => State(On);
		public void Toggle() => Press();
		public bool IsSelected => On;
		public IRawElementProviderSimple? SelectionContainer => null;
		/// <summary>
		/// Selecting an item that is already selected does nothing, and RemoveFromSelection never
		/// deselects.
		/// </summary>
		public void Select() { if (!On) Press(); }
		public void AddToSelection() => Select();
		public void RemoveFromSelection() { }
		public ExpandCollapseState ExpandCollapseState => Expansion(On);
		/// <summary>
		/// Expand and Collapse press only when the state differs, relying on the action to flip it.
		/// </summary>
		public void Expand() { if (!On) Press(); }
		public void Collapse() { if (On) Press(); }
	}
	internal static string Help(UIElement owner, string? help)
		=> help is { Length: > 0 }
			? help
			: ToolTipService.GetToolTip(owner) as string ?? "";

	public enum Role { Button, CheckBox, Radio, Tab, MenuItem,
		Expand, ComboBox, Option }
}
