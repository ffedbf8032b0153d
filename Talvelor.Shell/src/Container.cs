/*
 * A Grid that tells UI Automation clients which control type it is and whether it appears in the
 * control and content views. The constructor's values are copied into each peer that
 * OnCreateAutomationPeer creates.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Talvelor.Shell;

internal sealed class Container : Grid
{
    private AutomationControlType _type;
    private bool _inView;

    public Container(AutomationControlType type, bool inView = true)
    {
        _type = type;
        _inView = inView;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new Peer(this, _type, _inView);

    private sealed class Peer : FrameworkElementAutomationPeer
    {
        private AutomationControlType _type;
        private bool _inView;

        public Peer(FrameworkElement owner, AutomationControlType type, bool inView)
            : base(owner)
        {
            _type = type;
            _inView = inView;
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => _type;
        /// <summary>
        /// Reports the owner's runtime type name, which is "Container" here.
        /// </summary>
        protected override string GetClassNameCore() => Owner.GetType().Name;
        /// <summary>
        /// When false, the element is left out of both the control and content views.
        /// </summary>
        protected override bool IsControlElementCore() => _inView;
        protected override bool IsContentElementCore() => _inView;
    }
}
