/*
 * Builds the pop bar's small buttons and switches, registers each as a hit-test "spot", and routes
 * pointer press, move and release through those spots. A press picks the topmost clickable spot
 * and may begin an ask drag, an edit-option hold or a bar drag. Moves relight spots and report
 * hover and menu-row changes. A release fires a click only if the same spot and part are still
 * under the pointer. While an edit option is held, it is lifted and follows the pointer through
 * its render transform, and its position is reported against the chips' laid-out spans. On each
 * layout, SlideEdit animates chips from their previous spots so reorders glide into place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using App = Microsoft.UI.Xaml.Application;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Color = Windows.UI.Color;
using Colors = Microsoft.UI.Colors;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using Point = Windows.Foundation.Point;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    /// <summary>
    /// Lays a faint hairline over the top edge of the content in one Grid.
    /// </summary>
    private Grid TopLine(FrameworkElement content, Thickness margin)
    {
        var line = HLine(margin, 0.08);
        line.VerticalAlignment = VerticalAlignment.Top;
        // Without this, the line would take hover and presses meant for the content beneath it.
        line.IsHitTestVisible = false;
        return new Grid { Children = { content, line } };
    }

    /// A standard text button: shared 8 px corners, translucent fill and hover contents out of `HitSets`.
    private Grid TextButton(string id, string glyph, string title, bool titled)
    {
        // The glyph and optional title share one horizontal row, padded 9 px on each side.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 5,
            Padding = new Thickness(9, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(Centered(Glyph(glyph, 11, Primary(0.75), out _)));
        if (titled) content.Children.Add(Label(title, 12.5, FontWeights.Medium, Primary(0.75), double.PositiveInfinity));
        // With no rest layer, only the 8% fill fades in on hover and the content stays as it is.
        // Untitled buttons get their title as a tip, and titled ones get none because the text is
        // already visible.
        var host = Button(new PopBarItemLook { Id = id, Tip = titled ? "" : title },
            content, null, new Border { Background = Primary(0.08), CornerRadius = new CornerRadius(8) });
        host.Height = 26;
        host.VerticalAlignment = VerticalAlignment.Center;
        // Screen readers get the title whether or not it is drawn.
        AutomationProperties.SetName(host, title);
        return host;
    }

    /// <summary>
    /// The solid blue rest layer fades out on hover as the 88% layer fades in, so the fill lightens
    /// slightly instead of appearing.
    /// </summary>
    private Grid DoneButton(string id, string title)
    {
        var inside = new Border { Padding = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Child = Label(title, 12.5, FontWeights.SemiBold, White(1)) };
        var host = Button(new PopBarItemLook { Id = id }, inside,
            new Border { Background = Brush(PopBarGlyphs.Argb(1, 37, 99, 235)), CornerRadius = new CornerRadius(8) },
            new Border { Background = Brush(PopBarGlyphs.Argb(0.88, 37, 99, 235)), CornerRadius = new CornerRadius(8) });
        host.Height = 26;
        host.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(host, title);
        return host;
    }

    private InvokeBorder MiniSwitch(string id, bool on, string name)
    {
        // The 26×16 track holds a 12 px knob inset 2 px from the top and from one side: left
        // margin 2 when off, 12 when on, since 26 − 12 − 2 = 12.
        var knob = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = White(1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(on ? 12 : 2, 2, 0, 0) };
        var track = Pressable(name, () => on, InvokeBorder.Role.Button);
        track.Width = 26; track.Height = 16; track.CornerRadius = new CornerRadius(8);
        track.Background = on ? SystemBlue() : Ink(0.18); track.Child = knob;
        // The switch has no Paint, so hovering does not change its look; it only reports its id as
        // a click.
        AddSpot(new Spot(track, id) { Click = id });
        return track;
    }

    /// Whether the row's titled options plus the Done button overflow the row; records the untitled state once they do.
    private bool FitEditOptions()
    {
        // Returns false when there is no bottom edit row, when its untitled state is already
        // recorded, or when it has no titled options.
        if (editBottom is not var (row, texts, done, untitled)
            || untitled == editUntitled || texts.Count == 0) return false;
        var pad = row.Padding;
        var textWidths = texts.Sum(b => b.DesiredSize.Width);
        // Allows one column gap per text button plus one more.
        var spacing = row.ColumnSpacing * (texts.Count + 1);
        // Uses measured widths, an extra 8 px and 1 px of slack. For example, with padding 12+12,
        // texts 80+90, Done 60 and spacing 4×3, the total is 274: a 273 px row still fits, but a
        // 272 px row overflows.
        if (pad.Left + pad.Right + textWidths + done.DesiredSize.Width + 8 + spacing <= row.ActualWidth + 1) return false;
        editUntitled = untitled;
        return true;
    }

    /// CSS cubic-bezier(0.2, 0.8, 0.2, 1).
    private static double Ease(double t)
    {
        // Each of the 24 halvings narrows the bracket by half, to about 6e-8. This finds the curve
        // parameter whose x equals t, and the y value at that parameter is returned. At t=0 the
        // result is about 0, and at t=1 about 1.
        var lo = 0.0; var hi = 1.0;
        for (var i = 0; i < 24; i++) { var mid = (lo + hi) / 2; if (Bezier(mid, 0.2, 0.2) < t) lo = mid; else hi = mid; }
        return Bezier((lo + hi) / 2, 0.8, 1);
    }

    /// <summary>
    /// A one-dimensional cubic Bézier whose end points are fixed at 0 and 1, with control values p1
    /// and p2.
    /// </summary>
    private static double Bezier(double s, double p1, double p2) =>
        3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;

    /// Animate every option to its row spot, reading each one's spot from the arranged row.
    private void SlideEdit()
    {
        // Run after each layout pass: every chip's new slot is compared with where it was last
        // drawn.
        if (look?.Edit == null) return;
        var now = Environment.TickCount64;
        var next = new Dictionary<string, EditPlace>();
        foreach (var (id, chip) in editChips)
        {
            var at = Along(chip);
            double offset;
            if (editHold is { Started: true, Id: var lifted } && lifted == id) offset = 0;
            else offset = editPlaces.TryGetValue(id, out var was) ? was.Place + was.Left(now) - at : 0;
            // Offsets under half a pixel are not animated and are stored as settled.
            if (Math.Abs(offset) > 0.5) { Slide(chip, offset); next[id] = new(at, offset, now); }
            else next[id] = new(at, 0, now);
        }
        // Replacing the map drops entries for chips that no longer exist.
        editPlaces = next;
        PlaceLifted();
    }

    private void Slide(FrameworkElement chip, double offset)
    {
        // The compositor is fetched once and reused.
        compositor ??= CompositionTarget.GetCompositorForCurrentThread();
        var animation = compositor.CreateVector3KeyFrameAnimation();
        // The animation starts at the offset on the list's main axis and eases to zero. It uses
        // the same curve as Ease, animating the element's Translation without touching layout.
        animation.InsertKeyFrame(0, look?.Vertical == true ? new Vector3(0, (float)offset, 0) : new Vector3((float)offset, 0, 0));
        animation.InsertKeyFrame(1, Vector3.Zero, compositor.CreateCubicBezierEasingFunction(new Vector2(0.2f, 0.8f), new Vector2(0.2f, 1)));
        animation.Duration = TimeSpan.FromMilliseconds(SlideMs);
        animation.Target = "Translation";
        chip.StartAnimation(animation);
    }

    /// The held option rides the pointer.
    private void PlaceLifted()
    {
        // Does nothing unless a hold has started, its chip exists and the chip carries a
        // CompositeTransform.
        if (editHold is not { Started: true } hold || !editChips.TryGetValue(hold.Id, out var chip) ||
            chip.RenderTransform is not CompositeTransform t) return;
        // This keeps the grabbed point under the pointer. For a slot at 100, a grab of 10 and a
        // pointer at 150, the slide is 40, so the chip is drawn at 140. Horizontal lists also
        // raise the chip by 2 px.
        var slide = hold.Position - hold.Grab - Along(chip);
        if (look?.Vertical == true) { t.TranslateX = 0; t.TranslateY = slide; }
        else { t.TranslateX = slide; t.TranslateY = -2; }
    }

    /// The chip's layout slot on the list's main axis, margin included.
    private double Along(FrameworkElement chip)
    {
        // The layout slot is in the parent's coordinates, so adding the leading margin gives the
        // chip's own edge.
        var slot = LayoutInformation.GetLayoutSlot(chip);
        return look?.Vertical == true ? slot.Y + chip.Margin.Top : slot.X + chip.Margin.Left;
    }

    private double Length(FrameworkElement chip) => look?.Vertical == true ? chip.ActualHeight : chip.ActualWidth;
    private double AlongPoint(Point at) => look?.Vertical == true ? at.Y : at.X;

    /// An option held past the 3 px threshold follows the pointer and reports its place among the chips' laid-out spans.
    private void EditMove(PointerRoutedEventArgs e)
    {
        if (editHold is not { } hold || editList == null || look?.Edit == null) return;
        // If the held chip is gone, the hold is dropped.
        if (!editChips.TryGetValue(hold.Id, out var chip)) { editHold = null; return; }
        var along = AlongPoint(e.GetCurrentPoint(editList).Position);
        var lifting = false;
        if (!hold.Started)
        {
            // Moves under 3 px from the press leave the press a possible click.
            if (Math.Abs(along - hold.Start) < 3) return;
            hold.Started = true;
            // Grab is the press point's distance from the chip's leading edge, kept for the rest
            // of the drag.
            hold.Grab = hold.Start - Along(chip);
            // Capture keeps moves and the release coming when the pointer leaves the bar.
            root.CapturePointer(e.Pointer);
            pressed = null;             // a drag is not a click
            lifting = true;
            Render(look);
            // Rendering may rebuild the list and chips, so they are looked up again and the
            // position is re-read in the new list.
            if (editList == null || look?.Edit == null || !editChips.TryGetValue(hold.Id, out chip)) return;
            along = AlongPoint(e.GetCurrentPoint(editList).Position);
        }
        var was = hold.Position;
        // A move that doesn't change the main-axis position sends nothing, except on the move that
        // lifts the chip.
        if (!lifting && along == was) return;
        hold.Position = along;
        PlaceLifted();
        var bar = look.Edit;
        var frames = new List<(double Start, double End)>();
        var order = new List<string>();
        foreach (var option in bar.Chips)
        {
            // If any chip is missing, nothing is sent for this move.
            if (!editChips.TryGetValue(option.Id, out var member)) return;
            var start = Along(member);
            frames.Add((start, start + Length(member)));
            order.Add(option.Id);
        }
        // Reports the lifted chip's centre: for position 150, grab 10 and length 60, that is 170.
        // Direction is −1, 0 or 1. Spans are the chips' laid-out slots in bar.Chips order, not
        // their dragged positions.
        Send(PopBarAction.EditDrag(hold.Id, hold.Position - hold.Grab + Length(chip) / 2, Math.Sign(hold.Position - was), frames, order, bar.Shown));
    }

    private void EndEditDrag()
    {
        // An unstarted hold was a plain press, and OnReleased clears it.
        if (editHold is not { Started: true } hold) return;
        // Cleared before rendering so the chip is drawn unlifted.
        editHold = null;
        if (editChips.TryGetValue(hold.Id, out var chip))
        {
            var at = Along(chip);
            // Stores the dropped chip's visual offset from its slot, so the next SlideEdit starts
            // it where it was dropped and glides it home.
            editPlaces[hold.Id] = new(at, hold.Position - hold.Grab - at, Environment.TickCount64);
        }
        Send(PopBarAction.Drop(hold.Id));
        if (look != null) Render(look);
    }

    private void AddSpot(Spot spot)
    {
        // A rebuilt spot keeps the lit state of the spot it replaces, so hover doesn't flicker on
        // re-render.
        spot.On = lit.Contains(spot.Key);
        spots.Add(spot);
        // Maps the element back to its spot for hit testing in Under.
        spotOf[spot.Element] = spot;
    }

    private Grid Button(PopBarItemLook item, FrameworkElement body, FrameworkElement? rest, FrameworkElement litLayer,
        bool open = false, bool lockLit = false, Action<bool>? also = null)
    {
        // Layers stack as rest, lit layer, then body, so the content is always on top.
        var inLit = lit.Contains(item.Id);
        var host = Pressable(item.Title != "" ? item.Title : item.Tip, null);
        host.Background = Clear();
        if (rest != null)
        {
            rest.Opacity = inLit || open ? 0 : 1;
            rest.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
            host.Children.Add(rest);
        }
        // Open or lockLit keep the lit layer shown without hover; the 180 ms transitions fade
        // every later change.
        litLayer.Opacity = inLit || open || lockLit ? 1 : 0;
        litLayer.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
        host.Children.Add(litLayer);
        host.Children.Add(body);
        also?.Invoke(inLit);
        Tip(host, item.Tip);
        // Registers the host under the item id, replacing any earlier host for that id.
        owners[item.Id] = host;
        AddSpot(new Spot(host, item.Id)
        {
            Click = item.Id,
            Hover = item.Hover ? item.Id : null,
            Context = item.Id.StartsWith("b:", StringComparison.Ordinal) || item.Id.StartsWith("t:", StringComparison.Ordinal) ? item.Id : null,
            Paint = shown =>
        {
            // Repaints with the same rules as the initial state, using the new lit value.
            if (rest != null) rest.Opacity = shown || open ? 0 : 1;
            litLayer.Opacity = shown || open || lockLit ? 1 : 0;
            also?.Invoke(shown);
        },
        });
        return host;
    }

    /// While a spot is lit, a timer clears it once the cursor has left both the window and the card.
    private void WatchLeave(bool on)
    {
        // The timer is created once on the UI dispatcher, then stopped and restarted as spots
        // light and clear.
        if (!on) { leaveWatch?.Stop(); return; }
        if (leaveWatch == null)
        {
            leaveWatch = root.DispatcherQueue.CreateTimer();
            leaveWatch.Interval = TimeSpan.FromMilliseconds(100);
            leaveWatch.Tick += (_, _) =>
            {
                if (drag != null || editHold != null || barFrom != null) return;     // the drag follow leaves the window often
                var h = hwnd();
                // The window rect's right and bottom edges are exclusive. A missing window handle
                // or a failed native call also clears hover. Track(null, false) then lights
                // nothing, ends all hovers and stops this timer.
                if (h == 0 || !NativeMethods.GetCursorPos(out var cursor) || !NativeMethods.GetWindowRect(h, out var rect)
                    || (cursor.X < rect.Left || cursor.X >= rect.Right || cursor.Y < rect.Top || cursor.Y >= rect.Bottom) && !OverCard(cursor))
                    Track(null, false);
            };
        }
        if (!leaveWatch.IsRunning) leaveWatch.Start();
    }

    /// FindElementsInHostCoordinates reports topmost first.
    private List<Spot> Under(UIElement host, Point at)
    {
        // Keeps only registered elements, in topmost-first order. A nested spot and the spots
        // enclosing it all appear.
        var spots = new List<Spot>();
        foreach (var element in VisualTreeHelper.FindElementsInHostCoordinates(at, host))
            if (spotOf.TryGetValue(element, out var spot)) spots.Add(spot);
        return spots;
    }

    /// Nothing beneath the ask menu reports through it.
    private static IEnumerable<Spot> Top(List<Spot> under)
    {
        // For example, [row, askMenu, bar] becomes [row, askMenu].
        var ask = under.FindIndex(s => s.Hover == "askMenu");
        return ask < 0 ? under : under.Take(ask + 1);
    }

    /// Lights the spots under the pointer, reports hover changes and, while a menu is open, the row the pointer rests on.
    private void Track((UIElement Element, Point At)? at, bool moved)
    {
        lastPoint = at;
        List<Spot> spots;
        // No point, a detached element or a started hold lights nothing.
        spots = at is { Element.XamlRoot: not null } p && editHold is not { Started: true }
            ? Top(Under(p.Element, p.At)).ToList() : new List<Spot>();   // a held option lights nothing
        lit = spots.Select(s => s.Key).ToHashSet();
        foreach (var spot in this.spots)
        {
            var inLit = lit.Contains(spot.Key);
            // Only spots whose state changed are repainted.
            if (spot.On == inLit) continue;
            spot.On = inLit;
            spot.Paint?.Invoke(inLit);
        }
        var now = spots.Where(s => s.Hover != null).Select(s => s.Hover!).ToHashSet();
        // Hover-off reports go out before hover-on ones.
        foreach (var send in hovered.Except(now)) Send(PopBarAction.Hover(send, false));
        foreach (var send in now.Except(hovered)) Send(PopBarAction.Hover(send, true));
        hovered = now;
        WatchLeave(spots.Count > 0);
        // Rows are reported only on real movement, not during a grabbed ask drag, and only while
        // More, Menu or Ask is showing.
        if (!moved || drag is { Grab: not null } || look == null ||
            (look.More == null && look.Menu == null && look.Ask == null)) return;
        var item = spots.FirstOrDefault(s => s.Choice != null)?.Choice;
        // The current highlight comes from More, then Menu, then the ask submenu for "p:" rows,
        // and otherwise from Ask itself.
        var hover = look.More != null ? look.More.Highlight : look.Menu != null ? look.Menu.Lit
            : item?.StartsWith("p:", StringComparison.Ordinal) == true ? look.Ask!.Menu?.Lit : look.Ask!.Lit;
        // The same row-and-highlight pair is not sent twice, so moves are not repeated while the
        // highlight catches up.
        if (item != null && item != hover && pointSent != (item, hover)) { pointSent = (item, hover); Send(PopBarAction.Point(item)); }
    }

    // pointer lifecycle

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // Hit testing uses the window-relative position against the sender.
        var point = e.GetCurrentPoint(null);
        var under = Under((UIElement)sender, point.Position);
        // a press away from the open ask menu closes it
        if (look?.Ask?.Menu != null && !under.Any(s => s.Hover == "askMenu")) Send(PopBarAction.Click("askMenuClose", null, false, false, false));
        // Only a left press can start a click or a drag; other buttons only close the ask menu
        // above.
        if (!point.Properties.IsLeftButtonPressed) return;
        var spot = Top(under).FirstOrDefault(s => s.Click != null);
        // The click key and part are kept so the release can check it lands on the same spot.
        pressed = spot == null ? null : (spot.Click, spot.Part);
        if (spot != null) spot.Held = true;
        // Only a whole "a:yours-" spot starts an ask drag, with its start point in the grid's own
        // frame.
        drag = spot is { Part: null, Click: var item } && item.StartsWith("a:yours-", StringComparison.Ordinal) && yoursGrid != null
            ? new AskDrag(item, e.GetCurrentPoint(yoursGrid).Position) : null;
        // Only a whole "e:" spot starts an edit hold, recording the press along the list's main
        // axis.
        editHold = spot is { Part: null, Click: var option } && option.StartsWith("e:", StringComparison.Ordinal) && editList != null
            ? new(option, AlongPoint(e.GetCurrentPoint(editList).Position)) : null;
        StartBarDrag(e);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        // Each follow handler runs only while the left button is still down.
        if (barFrom != null && e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            FollowBar(e.Pointer, (UIElement)sender);
        if (drag != null && e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) Drag(e);
        if (editHold != null && e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) EditMove(e);
        var here = ((UIElement)sender, e.GetCurrentPoint(null).Position);
        var (source, at) = here;
        // Without an earlier point, the move always counts as moved.
        var moved = lastPoint is not var (lastSource, lastAt) ||
            source != lastSource || at != lastAt;
        Track(here, moved);
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(null);
        var under = Top(Under((UIElement)sender, point.Position)).ToList();
        // Cases are tried in order: a bar move, an ask drag with a grab, a started edit hold, and
        // only then a plain click.
        switch (point.Properties.PointerUpdateKind)
        {
            case Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased when barMoving: EndBarDrag(); break;
            case Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased when drag is { Grab: not null }:
                EndDrag(); root.ReleasePointerCapture(e.Pointer); break;        // a real drag reports the drop, not the click it began as
            case Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased when editHold is { Started: true }:
                EndEditDrag(); root.ReleasePointerCapture(e.Pointer); break;
            case Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased when pressed is var (click, part):
                var spot = under.FirstOrDefault(s => s.Click != null);
                // Fires only if the topmost clickable spot at release has the same click and part
                // as at the press. Modifier keys are read at release.
                if (spot != null && spot.Click == click && spot.Part == part)
                    ClickSpot(spot, Down(VirtualKey.Control), Down(VirtualKey.Shift), Down(VirtualKey.Menu));
                break;
            case Microsoft.UI.Input.PointerUpdateKind.RightButtonReleased:
                var row = under.FirstOrDefault(s => s.Context != null);
                if (row != null)
                {
                    // Only "a:" rows get a position; other context menus are sent without one.
                    var menu = PopBarAction.ContextMenu(row.Context!);
                    if (row.Context!.StartsWith("a:", StringComparison.Ordinal))
                    {
                        var at = e.GetCurrentPoint(askPanel).Position;           // in the ask panel's own frame
                        menu.At(at.X, at.Y);
                    }
                    Send(menu);
                }
                break;
        }
        // Every left release clears all press and drag state, whichever case ran. This is also
        // where unstarted holds and drags that never grabbed are discarded.
        if (point.Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.LeftButtonReleased)
        {
            drag = null; editHold = null; pressed = null; barFrom = null;
            foreach (var held in spots) held.Held = false;
        }
    }
}
