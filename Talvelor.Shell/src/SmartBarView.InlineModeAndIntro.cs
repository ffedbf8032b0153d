using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace Talvelor.Shell;

// The animated SmartBar affordances: the inline-mode toggle (a glass pill holding
// the drawn glyph and a sliding knob on a track; one pill in two weights, the lit
// glass and the rest glass cross-faded), the Live Screen target picker, the intro
// area, the list cross-fade, and their layout.
internal sealed partial class SmartBarView
{
    // The inline-mode toggle. A hand-drawn glyph (two text lines, a text cursor and
    // a sparkle) sits beside a knob on a 12-high track; inline mode on slides the
    // knob across and tints the track.
    private Microsoft.UI.Xaml.Controls.Grid BuildInlineMode()
    {
        Microsoft.UI.Xaml.Controls.Border Glass() => new()
        {
            CornerRadius = new(14),
            BorderThickness = IslandView.CrystalEdge
        };
        var outline = new Microsoft.UI.Xaml.Media.GeometryGroup();
        foreach (var (fromX, fromY, toX, toY) in new (double fromX, int fromY, double toX, int toY)[]
            {
                (3, 9, 11, 9),  // first text line
                (3, 15, 9, 15), // second text line
                (13.5, 5, 17.5, 5),  // cursor, top serif
                (15.5, 5, 15.5, 19), // cursor, stem
                (13.5, 19, 17.5, 19) // cursor, bottom serif
            })
            outline.Children.Add(new Microsoft.UI.Xaml.Media.LineGeometry
            {
                StartPoint = new(fromX, fromY),
                EndPoint = new(toX, toY)
            });
        var keys = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = outline,
            Stroke = inlineInk,
            StrokeThickness = 1.8,
            StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round
        };
        var sparkle = new Microsoft.UI.Xaml.Media.PathFigure
        {
            StartPoint = new(20.5, 1.8),
            IsClosed = true,
            IsFilled = true
        };
        var points = new Microsoft.UI.Xaml.Media.PolyLineSegment();
        foreach (var (x, y) in new (double x, double y)[]
        {
            (21.2, 3.4), (22.8, 4.1),
            (21.2, 4.8), (20.5, 6.4),
            (19.8, 4.8), (18.2, 4.1),
            (19.8, 3.4)
        })
            points.Points.Add(new(x, y));
        sparkle.Segments.Add(points);
        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(sparkle);
        var spark = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = geometry,
            Fill = inlineInk
        };
        // The 24-unit glyph drawn at 15x15; Canvas keeps the path in its declared
        // space so the scaled children keep full stroke weight.
        var drawn = new Microsoft.UI.Xaml.Controls.Canvas { Width = 24, Height = 24 };
        drawn.Children.Add(keys);
        drawn.Children.Add(spark);
        var glyph = new Microsoft.UI.Xaml.Controls.Viewbox
        {
            Width = 15,
            Height = 15,
            Child = drawn,
            VerticalAlignment = VerticalAlignment.Center
        };
        var crystal = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new(4),
            Background = inlineKnobFill,
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = inlineKnobShift
        };
        var track = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 20,
            Height = 12,
            CornerRadius = new(6),
            Padding = new(2),
            Background = inlineTrackFill,
            Child = crystal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(9, 1, 8, 1)
        };
        stack.Children.Add(glyph);
        stack.Children.Add(track);
        inlineRest = Glass();
        inlineLit = Glass();
        inlineButton = new InvokeBorder(() => bar.Toolbar(id, "inlineMode"), InlineModeEnabled,
            InvokeBorder.Role.Button)
        {
            Height = 28,
            CornerRadius = new(14),
            // Transparent fill keeps the hit region across the whole pill; the two
            // glasses supply every pixel of fill and ring.
            Background = clear,
            Tag = "button",
            Visibility = Visibility.Collapsed // shown only on the page's small face
        };
        inlineButton.Children.Add(inlineRest);
        inlineButton.Children.Add(inlineLit);
        inlineButton.Children.Add(stack);
        inlineButton.PointerEntered += (_, _) => HoverInlineMode();
        inlineButton.PointerMoved += (_, _) => HoverInlineMode();
        Leaves(inlineButton, () =>
        {
            inlineHovered = false;
            PaintInlineMode();
        });
        inlineButton.Tapped += (_, e) =>
        {
            e.Handled = true;
            bar.Toolbar(id, "inlineMode");
        };
        Label(InlineTip, word =>
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(inlineButton, word));
        Label("Inline Mode", word => AutomationProperties.SetName(inlineButton, word));
        PaintInlineMode();
        retints.Add(PaintInlineMode);
        return inlineButton;
    }

    private void RenderInlineMode(Talvelor.Shell.Core.Native.SmartBarLook look)
    {
        inlineButton.Visibility = Shows(look.Small && look.Mode == "page"
            && look.InlineMode is not null);
        PaintInlineMode();
    }

    // One pill in two weights, as the Talvelor app's hover-expanded pill: idle it is
    // the base crystal with a muted glyph and a dim knob on the track; the lit glass
    // shows when inline mode is on or when the pointer is over it. The two glasses
    // cross-fade, then the ink and knob glide; Animations off snaps to the settled
    // state.
    private void PaintInlineMode()
    {
        var on = look is { InlineMode: true };
        var lit = on || inlineHovered;
        inlineRest.Background = controlFill;
        inlineRest.BorderBrush = controlStroke;
        inlineLit.Background = controlHoverFill;
        inlineLit.BorderBrush = controlHoverStroke;
        var to = (
            ink: (lit ? foreground : muted).Color,
            trackFill: on
                ? light
                    ? SystemBlueLight(1)
                    : SystemBlueDark(1)
                : light
                    ? InkColor(0.14)
                    : WhiteColor(0.16),
            knobFill: on ? WhiteColor(1) : light ? InkColor(0.55) : WhiteColor(0.85),
            shift: on ? 8.0 : 0.0,
            litOpacity: lit ? 1.0 : 0.0);
        var wasOn = inlineShown;
        inlineShown = (on, lit);
        if (wasOn is { } prior && prior.on != on) inlineButton.Toggled(prior.on);
        var from = (
            inkNow: inlineInk.Color,
            trackNow: inlineTrackFill.Color,
            knobNow: inlineKnobFill.Color,
            shiftNow: inlineKnobShift.X,
            litNow: inlineLit.Opacity);
        inlineRun?.Stop();
        inlineRun = null;
        (inlineInk.Color, inlineTrackFill.Color, inlineKnobFill.Color, inlineKnobShift.X,
            inlineLit.Opacity, inlineRest.Opacity) = (to.ink, to.trackFill, to.knobFill,
            to.shift, to.litOpacity, 1 - to.litOpacity);
        // First paint snaps.
        if (wasOn is not { } was || (was.on == on && was.lit == lit)
            || inlineButton.Visibility != Visibility.Visible
            || !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
            return;
        var seconds = was.on != on ? 0.15 : 0.12;
        var curve = CurveFrames.EaseOut;
        var change = new Storyboard();
        CurveFrames.AddColor(change, inlineInk, from.inkNow, to.ink, seconds, curve, false);
        CurveFrames.AddColor(change, inlineTrackFill, from.trackNow, to.trackFill, seconds,
            curve, false);
        CurveFrames.AddColor(change, inlineKnobFill, from.knobNow, to.knobFill, seconds,
            curve, false);
        CurveFrames.Add(change, inlineKnobShift, "X", from.shiftNow, to.shift, seconds,
            curve, false);
        CurveFrames.Add(change, inlineLit, "Opacity", from.litNow, to.litOpacity, seconds,
            curve, false);
        CurveFrames.Add(change, inlineRest, "Opacity", 1 - from.litNow, 1 - to.litOpacity,
            seconds, curve, false);
        inlineRun = change;
        change.Begin();
    }

    // The intro: a title over either the description or, once typed, the return
    // keycap with its hint.
    private FrameworkElement BuildIntro()
    {
        intro = new()
        {
            Visibility = Visibility.Collapsed,
            Background = clear
        };
        intro.RowDefinitions.Add(new() { Height = GridLength.Auto });
        intro.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        introTitle = new()
        {
            FontSize = 22,
            LineHeight = 26.2,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(20, 24, 20, 16)
        };
        intro.Children.Add(introTitle);
        var body = new Microsoft.UI.Xaml.Controls.Grid();
        // Both states centred in the body row; the description wraps.
        introDescription = new()
        {
            FontSize = 14,
            LineHeight = 16.7,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = muted,
            Opacity = 0.6,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(20, 0, 20, 0)
        };
        // Typed state: the return keycap above the "Press Enter to send" hint.
        introTyped = new()
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        introTyped.Children.Add(ReturnHint());
        introHint = new()
        {
            FontSize = 14,
            Foreground = muted,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        introTyped.Children.Add(introHint);
        body.Children.Add(introDescription);
        body.Children.Add(introTyped);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(body, 1);
        intro.Children.Add(body);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(intro, 1);
        return intro;
    }

    private void RenderIntro(Talvelor.Shell.Core.Native.SmartBarIntro? look)
    {
        if (look is null)
        {
            intro.Visibility = Visibility.Collapsed;
            return;
        }
        intro.Visibility = Visibility.Visible;
        introTitle.Text = look.Title;
        introDescription.Text = look.Description;
        introDescription.Visibility = Shows(!look.Typed);
        introTyped.Visibility = Shows(look.Typed);
        introHint.Text = Word("Press Enter to send");
    }

    // Hover-leave. PointerExited can be missed, so every hover start also registers
    // its matching end here, and a timer (started on the first, stopped once nothing
    // is hovered) polls the Win32 cursor against this window's rect; the first poll
    // outside ends every hover.
    private void Leaves(UIElement element, Action end)
    {
        element.PointerEntered += (_, _) =>
        {
            hoverEnds[element] = end;
            WatchLeave();
        };
        element.PointerExited += (_, _) =>
        {
            hoverEnds.Remove(element);
            end();
        };
        // A hover that began without an Entered event registers on the first move.
        element.PointerMoved += (_, _) =>
        {
            if (!hoverEnds.ContainsKey(element))
            {
                hoverEnds[element] = end;
                WatchLeave();
            }
        };
    }

    private void WatchLeave()
    {
        if (leaveWatch is null)
        {
            leaveWatch = root.DispatcherQueue.CreateTimer();
            leaveWatch.Interval = TimeSpan.FromMilliseconds(100);
            leaveWatch.Tick += (_, _) =>
            {
                var hwnd = this.hwnd();
                if (hoverEnds.Count > 0 && hwnd != 0
                    && Talvelor.Shell.Native.NativeMethods.GetCursorPos(out var cursor)
                    && Talvelor.Shell.Native.NativeMethods.GetWindowRect(hwnd, out var frame)
                    && cursor.X >= frame.Left && cursor.X < frame.Right
                    && cursor.Y >= frame.Top && cursor.Y < frame.Bottom)
                    return; // still over the bar: keep polling
                leaveWatch.Stop();
                var stale = hoverEnds.Values.ToList();
                hoverEnds.Clear();
                foreach (var end in stale) end();
            };
        }
        if (!leaveWatch.IsRunning) leaveWatch.Start();
    }

    // Swaps the result rows and the prompts. A face switch between the two
    // cross-fades them with both panes visible; anything else snaps.
    private void ShowList(bool rows, bool prompts, bool switched)
    {
        if (listFade is not null && listFadeTo == (rows, prompts)) return; // one mid-flight
        var from = (
            rows: scroller.Visibility == Visibility.Visible ? scroller.Opacity : 0.0,
            prompts: promptsPanel.Visibility == Visibility.Visible ? promptsPanel.Opacity : 0.0);
        listFade?.Stop();
        listFade = null;
        if (!switched || rows == prompts
            || !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
        {
            scroller.Opacity = promptsPanel.Opacity = 1;
            promptsPanel.IsHitTestVisible = scroller.IsHitTestVisible = true;
            scroller.Visibility = Shows(rows);
            promptsPanel.Visibility = Shows(prompts);
            return;
        }
        scroller.Visibility = promptsPanel.Visibility = Visibility.Visible;
        scroller.IsHitTestVisible = rows;
        promptsPanel.IsHitTestVisible = prompts;
        scroller.Opacity = rows ? 1 : 0;
        promptsPanel.Opacity = prompts ? 1 : 0;
        // Spring-driven opacity cross-fade.
        var board = new Storyboard();
        SpringFrames.Add(board, scroller, "Opacity", from.rows, scroller.Opacity,
            SwitchSpringResponse, SwitchSpringDamping, true, false);
        SpringFrames.Add(board, promptsPanel, "Opacity", from.prompts, promptsPanel.Opacity,
            SwitchSpringResponse, SwitchSpringDamping, true, false);
        board.Completed += (_, _) =>
        {
            if (listFade != board) return;
            listFade = null;
            var hidden = rows ? promptsPanel : (UIElement)scroller;
            hidden.Visibility = Visibility.Collapsed;
            hidden.Opacity = 1;
            hidden.IsHitTestVisible = true;
        };
        listFade = board;
        listFadeTo = (rows, prompts);
        board.Begin();
    }

    // The Live Screen target picker; closing it restores the action's rest state
    // and tooltip.
    private void BuildLiveScreen()
    {
        if (liveTargets is null) return;
        livePicker = new LiveScreenPicker(liveTargets, log, hwnd, Word);
        livePicker.Closed += () =>
        {
            liveScreenAction.Open = false;
            PaintAction(liveScreenAction);
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(liveScreenAction.Button,
                Word("Live Screen (Ctrl+L)"));
        };
    }

    private void PressLiveScreen()
    {
        if (livePicker is null || look?.Actions?.LiveScreen is not { Target: not null } live)
        {
            bar.Toolbar(id, "liveScreen");
            return;
        }
        if (livePicker.IsOpen)
        {
            livePicker.Hide();
            return;
        }
        liveScreenAction.Open = true;
        PaintAction(liveScreenAction);
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(liveScreenAction.Button, null);
        livePicker.Show(liveScreenAction.Button, live, pick =>
            bar.Toolbar(id, pick is null ? "liveScreen" : "liveScreen:" + pick), light);
    }

    // Panel origin (window-relative DIPs) for a surface hung below the anchor, or
    // below the given leading rect: centred on the anchor when no rect is given,
    // kept 12 DIPs inside the display's work area, and flipped above when it does
    // not fit below.
    private static Point PanelOver(FrameworkElement anchor, nint window, double width,
        double height, Rect? leading = null)
    {
        var gap = leading is null ? 8.0 : 6.0;
        // The leading rect, else the anchor's own bounds.
        var lead = leading ?? new Rect(0, 0, anchor.ActualWidth, anchor.ActualHeight);
        var scale = anchor.XamlRoot?.RasterizationScale ?? 1.0;
        var origin = default(Talvelor.Shell.Native.NativeMethods.Point);
        if (!Talvelor.Shell.Native.NativeMethods.ClientToScreen(window, ref origin)
            || Talvelor.Shell.Native.Screens.WindowScreen(window) is not { } screen)
            return new(leading is null ? 0 : lead.X, lead.Bottom + gap);
        var anchorAt = anchor.TransformToVisual(null).TransformPoint(default);
        var left = origin.X / scale + anchorAt.X;
        var top = origin.Y / scale + anchorAt.Y;
        var area = new Rect(screen.Work.X / scale, screen.Work.Y / scale,
            screen.Work.Width / scale, screen.Work.Height / scale);
        var x = Math.Min(Math.Max(left + lead.X
            + (leading is null ? lead.Width / 2 - width / 2 : 0), area.Left + 12),
            area.Right - width - 12);
        var y = top + lead.Bottom + gap;
        if (y + height > area.Bottom - 12) y = top + lead.Top - gap - height;
        y = Math.Min(Math.Max(y, area.Top + 12), area.Bottom - height - 12);
        return new(x - left, y - top);
    }

    private FrameworkElement LiveScreenFace()
    {
        liveScreenAction.Button.BorderThickness = new(0);
        liveLit = new() { CornerRadius = new(14), Opacity = 0 };
        liveTint = new()
        {
            CornerRadius = new(14),
            BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            Opacity = 0 // the idle face starts at the unlit rest slot of its fade
        };
        var face = IslandView.Lucide(ActionDisplay, 22, 1.5, liveInk);
        face.HorizontalAlignment = HorizontalAlignment.Center;
        face.VerticalAlignment = VerticalAlignment.Center;
        liveFace = new()
        {
            Width = 28,
            Height = 28,
            // Layers: the lit plate, the glass tint, then the mark.
            Children = { liveLit, liveTint, face }
        };
        liveShownOn = null;
        PaintLiveScreen();
        retints.Add(PaintLiveScreen);
        return liveFace;
    }
}
