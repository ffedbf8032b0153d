/*
 * Converts between XAML layout units and physical screen pixels for the bar window. Menu turns a
 * screen point into window-relative units before showing a system menu. ControlPoint and FlyTarget
 * go the other way, turning element positions into screen pixels.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI.Xaml;

namespace Talvelor.Shell;

/// <summary>Owns the native complement to the web board. The visible shell and browser-scoped
/// actions stay TSX; this host owns secure microphone capture, native menus, avatar, and camera.</summary>
internal sealed partial class SmartBarView
{
    internal void Menu(IReadOnlyList<AvatarMenuItem> items, int x, int y, Action<string> done)
    {
        var screen = default(NativeMethods.Point);
        // The client origin (0,0) becomes its screen position; without a XamlRoot, or if that
        // conversion fails, the callback gets an empty string at once.
        if (root.XamlRoot == null || !NativeMethods.ClientToScreen(hwnd(), ref screen)) { done(""); return; }
        // Example: x=500, client origin 200, Scale 1.5 gives (500-200)/1.5 = 200.
        SystemMenus.Show(root, new Point((x - screen.X) / Scale, (y - screen.Y) / Scale), items, light, done);
    }

    internal (int X, int Y)? ControlPoint(string control)
    {
        // Only "pageMore" resolves to an element; any other name yields null.
        var element = control == "pageMore" ? pageMoreButton : null;
        var origin = default(NativeMethods.Point);
        if (element?.XamlRoot == null || element.Visibility != Visibility.Visible || element.ActualWidth <= 0
            || !NativeMethods.ClientToScreen(hwnd(), ref origin)) return null;
        // The element's bottom-left corner, scaled to pixels and offset by the client origin,
        // gives a point just below the button.
        var below = element.TransformToVisual(null).TransformPoint(new Point(0, element.ActualHeight));
        var scale = element.XamlRoot.RasterizationScale;
        return (origin.X + (int)Math.Round(below.X * scale), origin.Y + (int)Math.Round(below.Y * scale));
    }

    public CaptureFlyTarget? FlyTarget()
    {
        var window = hwnd();
        if (window == 0 || !NativeMethods.IsWindowVisible(window) || !NativeMethods.GetWindowRect(window, out var frame)) return null;
        // Max keeps a zero DPI from giving scale 0; 144 DPI gives 1.5.
        var scale = Math.Max(1u, NativeMethods.GetDpiForWindow(window)) / 96d;
        var bar = new CaptureFlyBox(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top);
        CaptureFlyBox? context = null;
        if (contextRow.Visibility == Visibility.Visible && contextRow.XamlRoot != null && contextRow.ActualWidth > 0)
        {
            var point = contextRow.TransformToVisual(null).TransformPoint(new Point(0, 0));
            // The context row box in screen pixels, measured from the window frame's top-left
            // corner.
            context = new CaptureFlyBox(frame.Left + point.X * scale, frame.Top + point.Y * scale, contextRow.ActualWidth * scale, contextRow.ActualHeight * scale);
        }
        var (x, y) = CaptureFly.ContextSlot(context, bar, contextRow.Children.Count, scale);
        return new CaptureFlyTarget(x, y, 168, 32, 16);
    }
}
