/*
 * A Grid whose accessibility peer reports the control type given at construction and, through the
 * inView flag, whether it appears in the control and content views of the UI Automation tree.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Talvelor.Shell;

internal sealed class Container : Grid
{
    AutomationControlType automationControlType;
    bool inView;
    public Container(AutomationControlType type, bool inView = true)
    {
        automationControlType = type;
        this.inView = inView;
    }
    /// <summary>
    /// The peer copies both values when it is created, and nothing shown changes them afterwards.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() { return new Peer(this, automationControlType, inView); }
    sealed class Peer : FrameworkElementAutomationPeer
    {
        AutomationControlType type;
        bool inView;
        public Peer(FrameworkElement owner, AutomationControlType type, bool inView) : base(owner) { this.type = type; this.inView = inView; }
        protected override AutomationControlType GetAutomationControlTypeCore() { return type; }
        /// <summary>
        /// This reports the runtime type's short name, which is "Container" for this class.
        /// </summary>
        protected override string GetClassNameCore() { return Owner.GetType().Name; }
        /// <summary>
        /// When inView is false, both overrides return false, so automation clients walking the
        /// control or content view skip this element.
        /// </summary>
        protected override bool IsControlElementCore() { return inView; }
        protected override bool IsContentElementCore() { return inView; }
    }
}
