/*
 * Builds and refreshes the agent picker: a glass flyout under the model button with a header, a
 * scrolling list of models and a bottom bar holding either a note or a reasoning-effort control.
 * BuildAgentPicker must run once first to create the flyout and its backdrops. RenderAgentPicker
 * then takes each picker state: null hides the flyout, a changed Opened value rebuilds and reopens
 * the body, and anything else patches the rows and bar in place. Rows and bar each keep a string
 * key of what they drew, so an unchanged state redraws nothing. Model rows, effort segments and
 * overflow menu items all send an "agentPick:" command through bar.Toolbar, and closing the flyout
 * sends "agentPickerClosed".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using static Talvelor.Shell.Native.NativeMethods;
using Border = Microsoft.UI.Xaml.Controls.Border;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using MenuFlyoutPresenter = Microsoft.UI.Xaml.Controls.MenuFlyoutPresenter;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using Point = Windows.Foundation.Point;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using ScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;
using ToolTip = Microsoft.UI.Xaml.Controls.ToolTip;
using UIElement = Microsoft.UI.Xaml.UIElement;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace Talvelor.Shell;

// The agent picker's body, over our panel surface.
internal sealed partial class SmartBarView
{
	/// <summary>
	/// Creates the flyout and both backdrops. It must run before any RenderAgentPicker call, which
	/// uses agentPanel and effortsGlass without null checks.
	/// </summary>
	void BuildAgentPicker()
	{
		var glass = new GlassBackdrop(light);
		// effortsGlass is a field because ShowEfforts builds a new menu on each open and reuses
		// this backdrop for it.
		effortsGlass = new GlassBackdrop(light);
		// One backdrop per panel: a brush attaches to a single panel's visual tree.
		retints.Add(() => { glass.SetLight(light); effortsGlass.SetLight(light); });
		// Opening and closing are instant, and the flyout may draw outside the window's root
		// bounds.
		agentPanel = new Flyout
		{
			Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
			ShouldConstrainToRootBounds = false,
			AreOpenCloseAnimationsEnabled = false,
			SystemBackdrop = glass,
			// Its own presenter style so the flyout blur is flat; sized to its body
			// and lifted just under the slot.
			FlyoutPresenterStyle = AgentPanelStyle()
		};
		// Fires on any close, including a Hide from RenderAgentPicker, so the closed command can
		// also go out after a null state.
		agentPanel.Closed += (_, _) =>
		{
			effortsMenu?.Hide(); // a popover away from the island would hang
			bar.Toolbar(id, "agentPickerClosed"); // an outside dismissal closes the state too
		};
	}

	/// <summary>
	/// The flyout is rebuilt only when Opened changes. Equal Opened values on an open flyout only
	/// patch rows and bar, so a state that keeps its Opened value cannot reopen a flyout that was
	/// dismissed.
	/// </summary>
	void RenderAgentPicker(SmartBarAgentPicker picker)
	{
		if (picker == null)
		{
			agentPanel.Hide();
			return;
		}
		if (picker.Opened != agentPickerOpened)
		{
			agentPickerOpened = picker.Opened;
			agentPanel.Content = AgentPickerContent(picker);
			// PanelOver positions the panel from the button, the window handle and the panel's
			// width and height.
			agentPanel.ShowAt(modelAction.Button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft, Position = PanelOver(modelAction.Button, hwnd(), AgentPickerWidth, picker.Height) });
			return;
		}
		// Patching is skipped while the flyout is closed. The stale keys are harmless because
		// AgentPickerContent clears them on the next open.
		if (agentPanel.IsOpen) { RenderAgentRows(picker); RenderAgentBar(picker); }
	}

	// The composer's blur tint, with the model rows' own hairline.
	Grid PanelSurface(FrameworkElement body, double width, double height)
	{
		// Layers stack in child order: a dark tint in one theme only, a sheen with a light rim,
		// the body, then a faint outer hairline. Every layer but the body ignores hit tests, so
		// taps reach the rows.
		var panel = new Grid { Width = width, Height = height, RequestedTheme = Theme };
		GlassBackdrop.ClipCorners(panel, PanelRadius);
		panel.Children.Add(new Border { Background = Themed(Rgb(0.18, 0, 0, 0), Rgb(0, 0, 0, 0)), IsHitTestVisible = false });
		panel.Children.Add(new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(PanelRadius), Background = Sheen(), BackgroundSizing = BackgroundSizing.OuterBorderEdge, BorderBrush = LightRim(), IsHitTestVisible = false });
		panel.Children.Add(body);
		panel.Children.Add(new Border { BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(PanelRadius), BorderBrush = BarEdge(0.12), IsHitTestVisible = false });
		return panel;
	}

	/// <summary>
	/// Header and bar rows have fixed heights, and the model list takes whatever height
	/// picker.Height leaves between them.
	/// </summary>
	Grid AgentPickerContent(SmartBarAgentPicker picker)
	{
		var content = new Grid();
		content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(AgentPickerHeader) });
		content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(AgentPickerBar) });
		content.Children.Add(AgentHeader(picker));
		agentRows = new StackPanel { Spacing = 4, Padding = new Thickness(8, 6, 8, 6) };
		// Scrolls vertically only, with the bar hidden, and takes no focus, so a tap on a row does
		// not move keyboard focus into the scroller.
		var rows = new ScrollViewer
		{
			Content = agentRows,
			AllowFocusOnInteraction = false,
			IsTabStop = false,
			VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
			VerticalScrollMode = ScrollMode.Enabled,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			HorizontalScrollMode = ScrollMode.Disabled,
			ZoomMode = ZoomMode.Disabled
		};
		Grid.SetRow(rows, 1);
		content.Children.Add(rows);
		agentBar = new Border { Padding = new Thickness(AgentPickerBarSide, 0, AgentPickerBarSide, 0), Background = Primary(0.025) };
		Grid.SetRow(agentBar, 2);
		content.Children.Add(agentBar);
		// Two hairlines: one along the bottom of the header row and one along the top of the bar
		// row.
		foreach (var (row, v) in new[] { (0, VerticalAlignment.Bottom), (2, VerticalAlignment.Top) })
		{
			var line = new Border { Height = 1, VerticalAlignment = v, Background = Primary(0.08), IsHitTestVisible = false };
			Grid.SetRow(line, row);
			content.Children.Add(line);
		}
		// The keys built in RenderAgentRows and RenderAgentBar are never null, so null always
		// forces both to fill the new, empty containers.
		agentRowsKey = agentBarKey = null; // first render (the open may reuse a prior picker)
		RenderAgentRows(picker);
		RenderAgentBar(picker);
		return PanelSurface(content, AgentPickerWidth, picker.Height);
	}

	Grid AgentHeader(SmartBarAgentPicker picker)
	{
		var header = new Grid { ColumnSpacing = 10, Padding = new Thickness(AgentPickerBarSide, 0, AgentPickerBarSide, 0) };
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		FrameworkElement mark = Icon(picker.Mark, 22);
		mark.Margin = new Thickness(3);
		mark.VerticalAlignment = VerticalAlignment.Center;
		header.Children.Add(mark);
		var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		titles.Children.Add(new TextBlock { Text = picker.Title, FontSize = 13.5, LineHeight = 16.1, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, FontWeight = FontWeights.SemiBold, Foreground = foreground, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
		titles.Children.Add(new TextBlock { Text = picker.Subtitle, FontSize = 11.5, LineHeight = 13.7, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = muted, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
		Grid.SetColumn(titles, 1);
		header.Children.Add(titles);
		return header;
	}

	// One row per model.
	void RenderAgentRows(SmartBarAgentPicker picker)
	{
		// A null Loading adds nothing to the string. For example, no loading text and one checked
		// plain row with action "a" and title "X" gives ";a|X|True|False". The key covers only
		// fields a row draws. The reasoning name is left out, so a change to it alone does not
		// redraw.
		var key = picker.Loading + ";" + string.Join(";", picker.Rows.Select(row => $"{row.Action}|{row.Title}|{row.Checked}|{row.Reasoning}"));
		if (key == agentRowsKey)
			return;
		agentRowsKey = key;
		agentRows.Children.Clear();
		foreach (var row in picker.Rows)
			agentRows.Children.Add(AgentRow(row, picker.ReasoningName));
		// The loading text goes under any rows that already exist, not in their place.
		if (picker.Loading is { } state)
			agentRows.Children.Add(new TextBlock { Text = state, FontSize = 13, Foreground = muted, Margin = new Thickness(12, 10, 12, 10), IsHitTestVisible = false });
	}

	/// <summary>
	/// The trailing mark column shows at most one mark. Checked wins over Reasoning, so a checked
	/// reasoning model shows only the blue check.
	/// </summary>
	InvokeBorder AgentRow(SmartBarAgentPickerRow row, string reasoningName)
	{
		var content = new Grid();
		content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		content.Children.Add(new TextBlock { Text = row.Title, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = foreground, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
		FrameworkElement mark = null;
		if (row.Checked)
		{
			var dot = new Grid { Width = 15, Height = 15 };
			dot.Children.Add(new Ellipse { Fill = Themed(IslandView.ActionBlue, Rgb(1, 0, 136, 255)) });
			var checkmark = IslandView.Checkmark(10, 3.6, Themed(Rgb(1, 46, 48, 51), Rgb(1, 247, 247, 249)));
			checkmark.HorizontalAlignment = HorizontalAlignment.Center;
			checkmark.VerticalAlignment = VerticalAlignment.Center;
			dot.Children.Add(checkmark);
			mark = dot;
		}
		else if (row.Reasoning)
		{
			// The brain glyph is shown only for unchecked reasoning rows, with the reasoning name
			// as its tooltip.
			mark = new Border { Background = clear, Child = IslandView.Lucide("M12 5a3 3 0 1 0-5.997.125 4 4 0 0 0-2.526 5.77 4 4 0 0 0 .556 6.588A4 4 0 1 0 12 18Z M12 5a3 3 0 1 1 5.997.125 4 4 0 0 1 2.526 5.77 4 4 0 0 1-.556 6.588A4 4 0 1 1 12 18Z M15 13a4.5 4.5 0 0 1-3-4 4.5 4.5 0 0 1-3 4 M17.599 6.5a3 3 0 0 0 .399-1.375 M6.003 5.125A3 3 0 0 0 6.401 6.5 M3.477 10.896a4 4 0 0 1 .585-.396 M19.938 10.5a4 4 0 0 1 .585.396 M6 18a4 4 0 0 1-1.967-.516 M19.967 17.484A4 4 0 0 1 18 18", 14, 2, Themed(WhiteColor(0.412), Rgb(0.374, 0, 0, 0))) };
			ToolTipService.SetToolTip(mark, reasoningName);
		}
		if (mark != null)
		{
			mark.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(mark, 1);
			content.Children.Add(mark);
		}
		// The invoke callback serves automation and keyboard, while Picks handles pointer taps.
		// Both send the same command.
		var item = new InvokeBorder(() => PickAgent(row.Action), role: InvokeBorder.Role.Button)
		{
			Height = AgentPickerRow,
			Padding = new Thickness(11.5, 0, 11.5, 0),
			CornerRadius = new CornerRadius(10),
			BorderThickness = new Thickness(0.5),
			BackgroundSizing = BackgroundSizing.OuterBorderEdge,
			// The model's own scheme: active GradientControlColor is neutral, and
			// active InactiveForeground is the blue the selection lives in.
			Background = row.Checked ? ThemedGradient(new Point(0, 0), new Point(1, 1), new[] { WhiteColor(0.075), WhiteColor(0.028) }, new[] { Rgb(0.1275, 0, 0, 0), Rgb(0.0476, 0, 0, 0) }) : clear,
			BorderBrush = row.Checked ? Themed(Rgb(0.28, 0, 145, 255), Rgb(0.28, 0, 136, 255)) : clear,
			Child = content
		};
		// The spoken name matches what is drawn: the reasoning name is added only when its glyph
		// is visible.
		AutomationProperties.SetName(item, row.Reasoning && !row.Checked ? row.Title + ", " + reasoningName : row.Title);
		Picks(item, row.Action);
		return item;
	}

	/// <summary>
	/// Marking the tap handled keeps it from bubbling to ancestors once the pick has been sent.
	/// </summary>
	void Picks(UIElement element, string action) => element.Tapped += (_, e) => { e.Handled = true; PickAgent(action); };
	/// <summary>
	/// The action is sent with the "agentPick:" prefix. The picker does not select locally; the
	/// next rendered state shows the choice.
	/// </summary>
	void PickAgent(string action) => bar.Toolbar(id, "agentPick:" + action);

	/// <summary>
	/// Fills the bottom bar with the note, a segmented effort control or an overflow button, in
	/// that order of preference.
	/// </summary>
	void RenderAgentBar(SmartBarAgentPicker picker)
	{
		var key = picker.Note + ";" + string.Join(";", picker.Efforts.Select(effort => $"{effort.Action}|{effort.Title}|{effort.Selected}"));
		if (key == agentBarKey)
			return;
		agentBarKey = key;
		// With no efforts the bar shows only the note.
		if (picker.Efforts.Count == 0)
		{
			agentBar.Child = new TextBlock { Text = picker.Note, FontSize = 12.5, Foreground = muted, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
			return;
		}
		// Full titles when they fit the panel: the recorder's pills, which trim.
		foreach (var compact in new[] { false, true })
		{
			var row = AgentEfforts(picker, compact);
			// Measuring with unbounded space yields the row's natural width, before the bar can
			// trim it.
			row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			// For example, if AgentPickerWidth were 320 and AgentPickerBarSide 14, the row must
			// measure at most 292 to fit. Full size is tried before compact.
			if (row.DesiredSize.Width <= AgentPickerWidth - AgentPickerBarSide * 2)
			{
				agentBar.Child = row;
				return;
			}
		}
		// Used when even the compact row, with smaller text and padding, does not fit.
		agentBar.Child = AgentEffortsMenu(picker); // too many for the row at any size
	}

	/// <summary>
	/// Builds one radio segment per effort in a bordered group. The selected segment has a fill, a
	/// border and semibold text.
	/// </summary>
	Container AgentEfforts(SmartBarAgentPicker picker, bool compact)
	{
		var capsule = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
		var position = 0;
		foreach (var effort in picker.Efforts)
		{
			var text = new TextBlock
			{
				Text = effort.Title,
				FontSize = compact ? 11.5 : 12,
				FontWeight = effort.Selected ? FontWeights.SemiBold : FontWeights.Medium,
				Foreground = effort.Selected ? foreground : Primary(0.6),
				VerticalAlignment = VerticalAlignment.Center,
				IsHitTestVisible = false
			};
			// The second callback reports the selected state to automation for the Radio role.
			var button = new InvokeBorder(() => PickAgent(effort.Action), () => effort.Selected, InvokeBorder.Role.Radio)
			{
				Height = AgentPickerSegment,
				CornerRadius = new CornerRadius(8),
				Padding = new Thickness(compact ? 7 : 10, 0, compact ? 7 : 10, 0),
				BorderThickness = new Thickness(1),
				BackgroundSizing = BackgroundSizing.OuterBorderEdge,
				Background = effort.Selected ? Themed(WhiteColor(0.11858), Rgb(0.0847, 0, 0, 0)) : clear,
				BorderBrush = effort.Selected ? Primary(0.1) : clear,
				Child = text
			};
			// Only unselected segments brighten on hover, from 0.6 to 0.85 opacity, and return to
			// 0.6 when the pointer leaves.
			if (!effort.Selected)
			{
				button.PointerEntered += (_, _) => text.Foreground = Primary(0.85);
				Leaves(button, () => text.Foreground = Primary(0.6));
			}
			AutomationProperties.SetName(button, effort.Title);
			// The pre-increment makes positions 1-based: three efforts get 1, 2 and 3, each with a
			// set size of 3.
			AutomationProperties.SetPositionInSet(button, ++position);
			AutomationProperties.SetSizeOfSet(button, picker.Efforts.Count);
			Picks(button, effort.Action);
			capsule.Children.Add(button);
		}
		var container = new Container(AutomationControlType.Group, true)
		{
			CornerRadius = new CornerRadius(10),
			BorderBrush = Primary(0.08),
			BorderThickness = new Thickness(1),
			Background = Primary(0.06),
			Padding = new Thickness(1),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Children = { capsule }
		};
		AutomationProperties.SetName(container, picker.EffortsName);
		return container;
	}

	// Values too many for the panel: one button with a flyout of native toggles,
	// the recorder's overflow.
	InvokeBorder AgentEffortsMenu(SmartBarAgentPicker picker)
	{
		// The button shows the selected effort's title, or the group name when none is selected.
		var current = picker.Efforts.FirstOrDefault(effort => effort.Selected)?.Title ?? picker.EffortsName;
		var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, IsHitTestVisible = false };
		content.Children.Add(new TextBlock { Text = current, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center });
		var chevron = IslandView.Lucide("M6 9 L12 15 L18 9", 13, 2.2, foreground);
		chevron.VerticalAlignment = VerticalAlignment.Center;
		content.Children.Add(chevron);
		// The variable is declared first so the invoke lambda can capture the button as the menu's
		// anchor.
		InvokeBorder button = null;
		// The "agentPick:" prefix is added here because ShowEfforts sends each action unchanged.
		// The Select is lazy and runs only when the menu is built.
		button = new InvokeBorder(() => ShowEfforts(button, picker.Efforts.Select(effort => (effort.Title, effort.Selected, "agentPick:" + effort.Action))), role: InvokeBorder.Role.Button)
		{
			Background = clear,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Child = content
		};
		// Pointer taps use AgentEffortsOnTap, while invoke through automation or keyboard calls
		// ShowEfforts directly.
		button.Tapped += AgentEffortsOnTap(button, picker);
		AutomationProperties.SetName(button, picker.EffortsName);
		return button;
	}

	/// <summary>
	/// Builds a fresh menu of toggle items on every call, each sending its action as given.
	/// </summary>
	void ShowEfforts(FrameworkElement button, IEnumerable<(string Title, bool Selected, string Action)> efforts)
	{
		// One popover at a time, like the island's.
		var menu = new MenuFlyout { ShouldConstrainToRootBounds = false, SystemBackdrop = effortsGlass, MenuFlyoutPresenterStyle = MenuPresenter(light) };
		foreach (var (title, selected, action) in efforts)
		{
			// A small window is active, so the selection reads like the app's own.
			var item = IslandView.SystemMenuItem(new ToggleMenuFlyoutItem { Text = title, IsChecked = selected }, true);
			// Each item sends its own action when picked, and the checked state comes only from
			// the picker state.
			MenuWatch.OnPick(item, () => bar.Toolbar(id, action));
			menu.Items.Add(item);
		}
		MenuWatch.Track(menu);
		// Kept so the agent panel's Closed handler can hide this menu along with the panel.
		effortsMenu = menu;
		// Showing is queued at low priority, so the menu opens after the tap or invoke that called
		// this method has been handled.
		button.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => menu.ShowAt(button));
	}
}
