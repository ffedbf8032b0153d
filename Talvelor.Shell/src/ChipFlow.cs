using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvelor.Shell.Core.Native;
using Windows.Foundation;

namespace Talvelor.Shell;

/// <summary>
/// The smart bar's context chips: left to right, wrapping onto a new line when the next chip
/// would pass the right edge. The gap is the capture fly's slot spacing, so a capture lands in
/// the slot the next chip takes.
/// </summary>
internal sealed class ChipFlow : Panel
{
    public double Spacing { get; set; } = CaptureFly.SlotSpacing;

    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, line = 0, widest = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            if (child.Visibility != Visibility.Visible || size.Width <= 0 && size.Height <= 0) continue;
            if (x > 0 && x + size.Width > available.Width)
            {
                y += line + Spacing;
                x = line = 0;
            }
            x += size.Width + Spacing;
            line = Math.Max(line, size.Height);
            widest = Math.Max(widest, x - Spacing);
        }
        return new Size(widest, y + line);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0, y = 0, line = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            if (child.Visibility != Visibility.Visible || size.Width <= 0 && size.Height <= 0)
            {
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }
            if (x > 0 && x + size.Width > final.Width)
            {
                y += line + Spacing;
                x = line = 0;
            }
            child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            line = Math.Max(line, size.Height);
        }
        return final;
    }
}
