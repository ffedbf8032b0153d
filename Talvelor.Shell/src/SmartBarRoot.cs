using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Talvelor.Shell;

/// <summary>Layout pieces the smart bar's root surfaces share.</summary>
internal static class SmartBarRoot
{
    /// <summary>
    /// Shows the first child whose height at the given width fits in <see cref="Room"/>, else the
    /// last: a long wording where there is space and a short one where there is not.
    /// </summary>
    internal sealed class ThatFits : Panel
    {
        private UIElement? shown;

        /// <summary>The height a child may take, in DIPs.</summary>
        public double Room { get; set; } = double.PositiveInfinity;

        protected override Size MeasureOverride(Size available)
        {
            shown = null;
            foreach (var child in Children)
            {
                child.Measure(new Size(available.Width, double.PositiveInfinity));
                shown = child;
                if (child.DesiredSize.Height <= Room) break;
            }
            if (shown is null) return new Size(0, 0);
            var size = shown.DesiredSize;
            return new Size(Math.Min(size.Width, available.Width), size.Height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            foreach (var child in Children)
                child.Arrange(child == shown
                    ? new Rect(0, 0, final.Width, Math.Max(final.Height, child.DesiredSize.Height))
                    : new Rect(0, 0, 0, 0));
            return final;
        }
    }
}
