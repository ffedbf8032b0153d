/*
 * Builds the bar's round buttons and the esc button, with animated hover and active colors, a
 * hover gate keyed to the cursor's screen position, window dragging, corner clipping of web
 * content, overlay list placement, and chip and row icons. Painting keeps one ButtonLook per
 * button in buttonLooks and recolors its own brushes in place, so a Storyboard can ease between
 * the old and new colors. A drag is the shared state dragFrom, dragMoved and dragSurface:
 * StartDrag or PageDrag fills it, FollowDrag moves the window from it, and EndDrag or the poll
 * timer clears it. bar.Dragged(id) is called only when the window actually moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.UI;
using Talvelor.Shell;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using NativeMethods = Talvelor.Shell.Native.NativeMethods;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView {
    /// Native control surfaces carry the control fill, which changes on
    /// hover/active; bare buttons take their own bare fill and edge.
    private Grid Button(string tip, System.Action press, bool bare = false) {
        Grid? button = null;
        // The "button" tag is what OnControl looks for, so a press on this button never starts a
        // window drag.
        button = new InvokeBorder(press, null, InvokeBorder.Role.Button) {
            Width = 28, Height = 28,
            CornerRadius = new CornerRadius(14),
            BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.OuterBorderEdge,
            Tag = "button"
        };
        // Membership in bareButtons is what Paint checks to choose the bare fill and edge over the
        // control fill and stroke.
        if (bare) {
            bareButtons.Add(button);
            Flexes(button); // bare = every real button
        }
        // The first Paint creates the ButtonLook with these same flags. The change test in Paint
        // therefore sees no difference, and the button appears at rest without animating.
        Paint(button, false, false);
        // `over` records whether hover was granted. PointerMoved asks HoverAllowed again only
        // while it is false, so once the gate lifts, hover shows on the next move without waiting
        // for a fresh enter.
        var over = false;
        button.PointerEntered += (_, _) => { over = HoverAllowed(); Paint(button, Hovered(button), over); };
        button.PointerMoved += (_, _) => { if (!over) { over = HoverAllowed(); Paint(button, Hovered(button), over); } };
        Leaves(button, () => { over = false; Paint(button, Hovered(button), false); });
        button.Tapped += (_, _) => press();
        Tip(button, tip);
        return button;
    }

    /// <summary>
    /// A button that was never painted has no look and counts as not hovered.
    /// </summary>
    private bool Hovered(Grid button) =>
        buttonLooks.TryGetValue(button, out var look) && look.Hover;

    /// Rendering difference between button kinds: control surfaces take the
    /// control fill and stroke for rest, hover and active; bare buttons take
    /// the bare fill and edge. Tool, gear and pin buttons also ink their glyph.
    private void Paint(Grid button, bool active, bool hover) {
        // Tool ink is checked first, then the gear and pin inks. Any other button gets null, and
        // every glyph step below is skipped for it.
        var glyph = toolInks.TryGetValue(button, out var tool) ? tool
            : button == footerGear ? gearInk
            : button == footerPin ? pinInk
            : null;
        // Tool glyphs use full ink on hover, the active tool color when active, else the rest
        // color. The gear switches only between foreground and muted and ignores active. Any other
        // glyph, the pin included, turns blue when active.
        var glyphColor = tool is not null ? (hover ? this.fullInk : active ? this.toolActive : this.toolRest).Color
            : button == footerGear ? (hover ? foreground : muted).Color
            : hover ? fullInk.Color : active ? Blue(1) : muted.Color;
        (Microsoft.UI.Xaml.Media.Brush fill, SolidColorBrush edge) fillAndEdge;
        // For control surfaces, active takes precedence over hover, so an active button keeps its
        // active fill while the pointer is over it.
        if (!bareButtons.Contains(button)) {
            fillAndEdge = active ? (this.activeFill, activeStroke)
            : hover ? (controlHoverFill, controlHoverStroke)
            : (controlFill, controlStroke);
        } else {
            fillAndEdge = (BareFill(hover, active), BareEdge(active));
        }
        var (fill, edge) = fillAndEdge;
        // A gradient collapses to its first and last stop colors. A solid fill yields the same
        // color for both stops. Any other brush type fails this cast.
        var from = fill is LinearGradientBrush fromGradient ? fromGradient.GradientStops[0].Color : ((SolidColorBrush)fill).Color;
        var to = fill is LinearGradientBrush toGradient ? toGradient.GradientStops[^1].Color : from;
        // The look's own fill and edge brushes are assigned to the button only once. Every later
        // Paint mutates their stops and color, which is what lets the storyboard animate them.
        if (!buttonLooks.TryGetValue(button, out var look)) {
            look = buttonLooks[button] = new ButtonLook { Active = active, Hover = hover };
            button.Background = look.Fill;
            button.BorderBrush = look.Edge;
        }
        var stops = look.Fill.GradientStops;
        // The whole button animates only when the active or hover flag really changed and system
        // animations are on. Otherwise the new colors just snap in.
        var animateWhole = (look.Active != active || look.Hover != hover) && new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        // The current colors are captured before anything is overwritten, because they are the
        // animation's start values.
        var start = (glyph?.Color ?? default, stops[0].Color, stops[1].Color, look.Edge.Color);
        // A storyboard still running from an earlier state is stopped so it cannot keep writing
        // old target colors over the new ones.
        look.Run?.Stop(); look.Run = null;
        look.Active = active; look.Hover = hover;
        if (glyph is not null) { glyph.Color = glyphColor; }
        if (fill is LinearGradientBrush linear) { look.Fill.StartPoint = linear.StartPoint; look.Fill.EndPoint = linear.EndPoint; }
        // Final colors are written straight away. Without animation this is the whole update; with
        // animation, the storyboard below eases from `start` to these values.
        stops[0].Color = from; stops[1].Color = to; look.Edge.Color = edge.Color;
        if (!animateWhole) {
            return;
        }
        var story = new Storyboard();
        if (glyph is not null) {
            CurveFrames.AddColor(story, glyph, start.Item1, glyphColor, ButtonEaseSeconds, CurveFrames.EaseIn, false);
        }
        CurveFrames.AddColor(story, stops[0], start.Item2, from, ButtonEaseSeconds, CurveFrames.EaseIn, true);
        CurveFrames.AddColor(story, stops[1], start.Item3, to, ButtonEaseSeconds, CurveFrames.EaseIn, true);
        CurveFrames.AddColor(story, look.Edge, start.Item4, edge.Color, ButtonEaseSeconds, CurveFrames.EaseIn, false);
        look.Run = story;
        story.Begin();
    }

    // ---- Drag and resize ---------------------------------------------

    private void ArmHoverGate() => hoverGate = NativeMethods.GetCursorPos(out var at) ? at : null;

    /// Hover stays off until the cursor has moved away from where the gate
    /// was armed.
    private bool HoverAllowed() {
        // With no gate armed, hover is always allowed.
        if (hoverGate is not { } gate) {
            return true;
        }
        // Hover is refused only while the cursor sits on the exact armed pixel. Any movement, or a
        // failed cursor read, clears the gate until it is armed again.
        if (NativeMethods.GetCursorPos(out var at) && at.X == gate.X && at.Y == gate.Y) {
            return false;
        }
        hoverGate = null;
        return true;
    }

    private bool CursorOver(FrameworkElement element) {
        var window = hwnd();
        // When the window or cursor cannot be read, this reports the cursor as over the element.
        if (window == 0 || !NativeMethods.GetCursorPos(out var p) || !NativeMethods.GetWindowRect(window, out var r)) {
            return true;
        }
        // Converts physical pixels to DIPs. At DPI 144 the scale is 0.667, so a cursor 150 px
        // right of the window's left edge maps to x = 100. Math.Max keeps a zero DPI from dividing
        // by zero.
        var scale = 96.0 / Math.Max(1u, NativeMethods.GetDpiForWindow(window));
        var point = new Point((p.X - r.Left) * scale, (p.Y - r.Top) * scale);
        var origin = element.TransformToVisual(root).TransformPoint(new Point(0, 0));
        return new Rect(origin.X, origin.Y, element.ActualWidth, element.ActualHeight).Contains(point);
    }

    /// Any non-control surface drags the whole window.
    private void Draggable(UIElement surface, System.Func<bool> when) {
        // Here the drag starts on the press itself. Only a left-button press that is not on a text
        // box or tagged button counts.
        surface.PointerPressed += (_, e) => {
            if (when() && e.GetCurrentPoint(surface).Properties.IsLeftButtonPressed && !OnControl(e, surface)) {
                StartDrag(e, surface);
            }
        };
        // FollowDrag returns at once when no drag is running, so plain hover moves do nothing.
        surface.PointerMoved += (_, _) => FollowDrag();
        surface.PointerReleased += (_, _) => EndDrag(surface);
        surface.PointerCaptureLost += (_, _) => EndDrag(surface);
    }

    /// Like Draggable, but the drag only starts once the pressed pointer has
    /// moved past a small threshold, so a plain press stays a press.
    private void DraggableOnMove(UIElement surface, System.Func<bool> when) {
        // `pressed` is surface-local and is used only for the slop test. `pressedAt` is in screen
        // pixels and becomes the drag origin, so the window later moves by the full distance from
        // the press.
        Point? pressed = null;
        System.ValueTuple<int, int> pressedAt = default;
        surface.PointerPressed += (_, e) => {
            var p = e.GetCurrentPoint(surface);
            pressed = null;
            if (when() && p.Properties.IsLeftButtonPressed && !OnControl(e, surface) && NativeMethods.GetCursorPos(out var c)) {
                pressed = p.Position;
                pressedAt = (c.X, c.Y);
            }
        };
        surface.PointerMoved += (_, e) => {
            var p = e.GetCurrentPoint(surface);
            // Nothing to do without a recorded press, or when some drag is already running.
            if (pressed is not { } origin || dragFrom is not null) {
                return;
            }
            // A release that was never seen must not leave `pressed` set.
            if (!p.Properties.IsLeftButtonPressed) {
                pressed = null;
                return;
            }
            // The slop uses Manhattan distance: a move of 3 right and 2 down counts as 5.
            if (Math.Abs(p.Position.X - origin.X) + Math.Abs(p.Position.Y - origin.Y) < DragSlop) {
                return;
            }
            pressed = null;
            // The drag starts from pressedAt, and FollowDrag runs at once, so the window catches
            // up on the movement made inside the slop.
            StartDrag(e, surface, pressedAt);
            FollowDrag();
        };
        surface.PointerReleased += (_, _) => pressed = null;
        // Routed handlers that also see handled events, so a captured drag
        // keeps following and ends on release.
        surface.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, _) => { if (dragSurface == surface) { FollowDrag(); } }), true);
        // The dragSurface check makes only the surface that started the drag react to these
        // handled events.
        surface.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => { if (dragSurface == surface) { EndDrag(surface); } }), true);
        surface.PointerCaptureLost += (_, _) => { if (dragSurface == surface) { EndDrag(surface); } };
    }

    /// A press on a text box or a button belongs to the control even with
    /// drag enabled. WinUI routes a press to the deepest hit element, never
    /// the surface.
    private static bool OnControl(PointerRoutedEventArgs e, UIElement surface) {
        // Walks from the hit element up to the surface. If the surface is not an ancestor, the
        // walk runs to the tree root.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d is not null && d != (DependencyObject)surface; d = VisualTreeHelper.GetParent(d)) {
            if (d is TextBox || d is FrameworkElement { Tag: "button" }) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// `from` lets DraggableOnMove supply the press point. Otherwise the current cursor position is
    /// the origin.
    /// </summary>
    private void StartDrag(PointerRoutedEventArgs e, UIElement surface, (int X, int Y)? from = null) {
        var window = hwnd();
        if (window == 0 || !NativeMethods.GetCursorPos(out var p) || !NativeMethods.GetWindowRect(window, out var r)) {
            return;
        }
        // Marking the press handled keeps it from reaching ancestor handlers.
        e.Handled = true;
        // The cursor origin and the window's top-left are stored. FollowDrag places the window
        // absolutely from these, so skipped move events cause no drift.
        dragFrom = (from?.X ?? p.X, from?.Y ?? p.Y, r.Left, r.Top);
        dragMoved = false;
        dragSurface = surface;
        // Capture keeps move and release events arriving when the cursor leaves the surface.
        surface.CapturePointer(e.Pointer);
    }

    /// Cursor and window position share the same physical-pixel space, so
    /// the window moves by the raw cursor delta with no DPI conversion.
    private void FollowDrag() {
        var window = hwnd();
        if (dragFrom is not (var fromX, var fromY, var left, var top) || window == 0 || !NativeMethods.GetCursorPos(out var p)) {
            return;
        }
        var deltaX = p.X - fromX;
        var deltaY = p.Y - fromY;
        // A zero delta leaves dragMoved false, so a press and release in place is never reported
        // as a drag.
        if (deltaX == 0 && deltaY == 0) {
            return;
        }
        // Example: start cursor (1000, 500) with the window at (800, 400); with the cursor now at
        // (1030, 480), the window goes to (830, 380).
        dragMoved = true;
        // SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE
        NativeMethods.SetWindowPos(window, 0, left + deltaX, top + deltaY, 0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    /// Drag for surfaces that cannot capture the pointer themselves: polls
    /// the mouse button every 8 ms while it is held and moves the window by
    /// the cursor delta.
    public void PageDrag() {
        var window = hwnd();
        // This refuses to start while another drag is running.
        if (dragFrom is not null || window == 0
            || !NativeMethods.GetCursorPos(out var start)
            || !NativeMethods.GetWindowRect(window, out var from)) {
            return;
        }
        // VK_RBUTTON when the mouse buttons are swapped, else VK_LBUTTON.
        var button = NativeMethods.GetSystemMetrics(SmSwapButton) != 0 ? VkRButton : VkLButton;
        // The button checked is the physical left one: the right virtual key when buttons are
        // swapped.
        dragFrom = (start.X, start.Y, from.Left, from.Top);
        dragMoved = false;
        // The timer runs on the root's dispatcher, so FollowDrag and bar.Dragged run on the UI
        // thread.
        var poll = root.DispatcherQueue.CreateTimer();
        poll.Interval = TimeSpan.FromMilliseconds(8);
        poll.Tick += (_, _) => {
            // If dragFrom was cleared elsewhere, the timer stops without reporting.
            if (dragFrom is null) { poll.Stop(); return; }
            // The high bit of GetAsyncKeyState means the button is down right now.
            var down = (NativeMethods.GetAsyncKeyState(button) & 0x8000) != 0;
            // After release, one last FollowDrag runs if the window moved, so the final cursor
            // position is applied.
            if (down || dragMoved) {
                FollowDrag();
            }
            if (down) {
                return;
            }
            poll.Stop();
            dragFrom = null;
            if (dragMoved) {
                bar.Dragged(id);
            }
        };
        poll.Start();
    }

    /// <summary>
    /// Release and capture-lost both reach this method. The dragFrom check makes the second call
    /// return at once.
    /// </summary>
    private void EndDrag(UIElement surface) {
        if (dragFrom is null) {
            return;
        }
        // Apply the last position before the release reaches the engine.
        FollowDrag();
        // dragFrom is cleared before captures are released. The PointerCaptureLost this triggers
        // then re-enters and returns without reporting the drag twice.
        dragFrom = null;
        dragSurface = null;
        surface.ReleasePointerCaptures();
        if (dragMoved) {
            bar.Dragged(id);
        }
    }

    /// Clips the web content's child visual to the window's rounded corners,
    /// measured from where the web host sits inside the root.
    private void ClipWebToCorners() {
        // Waits until the web host has a child, a XamlRoot and a width. Until then there is
        // nothing to clip.
        if (web.Child is not FrameworkElement snap || web.XamlRoot is not { } xamlRoot || web.ActualWidth <= 0) {
            return;
        }
        if (ElementCompositionPreview.GetElementChildVisual(snap) is not { } mount) {
            return;
        }
        // Composition sizes are in physical pixels, so every DIP value is multiplied by the
        // rasterization scale.
        var scale = (float)xamlRoot.RasterizationScale;
        var anchor = web.TransformToVisual(root).TransformPoint(new Point(0, 0));
        var compositor = mount.Compositor;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new System.Numerics.Vector2((float)WindowRadius * scale);
        geometry.Size = new System.Numerics.Vector2((float)root.ActualWidth * scale, (float)root.ActualHeight * scale);
        // The negative offset lines the clip up with the root rather than the web host. Web at (0,
        // 40) DIPs at scale 1.5 gives an offset of (0, -60).
        geometry.Offset = new System.Numerics.Vector2((float)-anchor.X * scale, (float)-anchor.Y * scale);
        // Soft border mode antialiases the rounded clip edge.
        mount.BorderMode = CompositionBorderMode.Soft;
        mount.Clip = compositor.CreateGeometricClip(geometry);
    }

    private void FitOverlay() {
        // The glass is 12 DIPs narrower than the root, and never negative.
        overlayGlass.Width = Math.Max(0, root.ActualWidth - 12);
        // Before the foot has been laid out (height 0), only the 416 cap applies.
        overlayGlass.MaxHeight = Math.Min(416, overlayFoot.ActualHeight > 0 ? overlayFoot.ActualHeight : double.PositiveInfinity);
    }

    /// The rows live in whichever holder the pose puts them in.
    private void PlaceList(bool over) {
        // Returns when the scroller is already in the wanted holder. Adding an element that
        // already has a parent throws, so it is always removed first.
        if (over == (scroller.Parent == (object)overlayHome)) {
            return;
        }
        (over ? listHome : overlayHome).Children.Remove(scroller);
        (over ? overlayHome : listHome).Children.Add(scroller);
    }

    /// The "esc" dismiss button: right-aligned, vertically centered, hidden
    /// until shown.
    private InvokeBorder Dismiss() {
        var inner = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4 };
        inner.Children.Add(new TextBlock { Text = "esc", FontSize = 13, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(Centered(IslandView.Lucide(MarkEscX, 16, 1.88, muted)));
        var button = new InvokeBorder(() => bar.DismissTrigger(id), null, InvokeBorder.Role.Button) {
            Child = inner,
            Padding = new Thickness(5.5, 1.5, 5.5, 1.5),
            CornerRadius = new CornerRadius(7),
            Background = controlFill,
            BorderBrush = controlStroke,
            BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.OuterBorderEdge,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        // Hover changes the stroke only, and it returns on leave.
        var over = false;
        // Unlike Button, only the stroke changes here, and the fill stays controlFill.
        button.PointerEntered += (_, _) => { over = HoverAllowed(); button.BorderBrush = over ? controlHoverStroke : controlStroke; };
        button.PointerMoved += (_, _) => { if (!over) { over = HoverAllowed(); button.BorderBrush = over ? controlHoverStroke : controlStroke; } };
        Leaves(button, () => { over = false; button.BorderBrush = controlStroke; });
        button.Tapped += (_, _) => bar.DismissTrigger(id);
        // The callback replaces the first text block with one in the foreground color, while the
        // initial one is muted.
        Label("esc", text => { inner.Children[0] = new TextBlock { Text = text, FontSize = 13, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center }; });
        return button;
    }

    /// The status chip icon: a loading mark on the control material, or a
    /// yellow warning mark for a failed chip.
    private Border ChipStatusIcon(bool failed) {
        // Each yellow has a separate light and dark variant, picked by Themed.
        SolidColorBrush Yellow(double alpha) => Themed(Rgb(alpha, 255, 214, 0), Rgb(alpha, 255, 204, 0));
        // The same three-stop fill is passed for both theme variants.
        Color[] fill = [WhiteColor(0.2), WhiteColor(0.055), Rgb(0.1, 0, 0, 0)];
        return ContextSymbols.Crystal(20, failed,
            ThemedGradient(new Point(0, 0), new Point(1, 1), fill, fill),
            ThemedGradient(new Point(0, 0), new Point(1, 1), [WhiteColor(0.34), WhiteColor(0.12)], [InkColor(0.16), InkColor(0.08)]),
            failed ? Yellow(0.13) : PlainInk(0.13),
            PlainInk(0.2),
            failed ? Yellow(0.95) : PlainInk(1));
    }

    private Border ChipIcon(string icon) {
        // Both status names go to the crystal icon. Only "status:failed" gets the warning styling.
        if (icon == "status:loading" || icon == "status:failed") {
            return ChipStatusIcon(icon == "status:failed");
        }
        var tile = new Border {
            Width = 23, Height = 23, CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.InnerBorderEdge,
            BorderBrush = PlainInk(0.16)
        };
        // An image is used only when the icon has no glyph, is not empty and IconUri yields a URI.
        // It decodes at 40 logical pixels for the 23-pixel tile.
        if (Talvelor.Shell.Core.Native.SmartBar.Glyph(icon) is not { Length: > 0 } && icon != "" && PopBarView.IconUri(icon) is { } uri) {
            tile.Background = new ImageBrush {
                ImageSource = new BitmapImage(uri) { DecodePixelWidth = 40, DecodePixelType = DecodePixelType.Logical },
                Stretch = Stretch.UniformToFill,
            };
            return tile;
        }
        // Fallback: a faint tile holding a ContextSymbols symbol. Without one it shows the glyph
        // as a font icon, and without either it draws "text.alignleft".
        tile.Background = PlainInk(0.06);
        var symbol = ContextSymbols.For(icon);
        tile.Child = symbol is null && Talvelor.Shell.Core.Native.SmartBar.Glyph(icon) is { Length: > 0 } glyph
            ? new FontIcon { Glyph = glyph, FontFamily = Fluent, FontSize = 11, Foreground = PlainInk(0.72) }
            : ContextSymbols.Draw(symbol ?? "text.alignleft", 12, PlainInk(0.72));
        return tile;
    }

    /// Built-in and settings rows use the smaller icon size.
    private FrameworkElement RowIcon(Talvelor.Shell.Core.Native.SmartBarRow r) {
        // A named symbol at size 17 takes precedence over any icon.
        if (Symbol(r.Icon, 17) is { } symbol) {
            return symbol;
        }
        // Ids with the "smartbar_builtin|" prefix (ordinal match) and rows of kind "settings" get
        // size 18. All other rows get 21.
        return Icon(r.Icon, r.Id.StartsWith("smartbar_builtin|", System.StringComparison.Ordinal) || r.Kind == "settings" ? 18 : 21);
    }

    private FrameworkElement Symbol(string icon, double size) =>
        ContextSymbols.Symbol(icon, size, foreground);
}
