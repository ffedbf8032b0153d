using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Talvelor.Shell;

/// <summary>The bar's native skin (<c>SmartBar.tsx</c>).</summary>
internal sealed partial class SmartBarView
{
    private Popup GlassPopup(FrameworkElement child)
    {
        var backdrop = new GlassBackdrop(light);
        retints.Add(() => backdrop.SetLight(light));
        var popup = new Popup
        {
            ShouldConstrainToRootBounds = false,
            Child = child,
            SystemBackdrop = backdrop,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        root.Children.Add(popup);
        return popup;
    }

    // PLACEMENT BY OPEN STATE — WinUI moves a popup's clip to the surface's rectangle every
    // time its position changes and exempts nothing, so "creep toward a target" or animating
    // DComp brushes cannot avoid a clip transition.
    private void PlaceGlassPanels()
    {
        var behindFilter = alertOverlay?.Visibility == Visibility.Visible || selectPanel?.Visibility == Visibility.Visible || quitAsked;
        var panel = shownRowActions is not null && !behindFilter && rowActions.ActualHeight > 0;
        if (panel)
        {
            // No flip: the panel sits directly above the "Actions" link, right edges aligned
            // — overflowing the bar rather than jumping to the other side.
            // Popup offsets snap to the compositor's raster grid, or the clipped corners
            // shimmer a pixel as the panel's height changes; DIP geometry then rides
            // a pixel-perfect transform.
            var anchor = rowActions.TransformToVisual(root).TransformPoint(new Point(0, 0));
            rowActionsPopup.HorizontalOffset = OnPixel(anchor.X + rowActions.ActualWidth - 10 - rowActionsPanel.Width);
            rowActionsPopup.VerticalOffset = OnPixel(anchor.Y + rowActions.ActualHeight - rowActionsFoot - rowActionsPanel.Height);
        }
        rowActionsPopup.IsOpen = panel;

        var open = overlayFoot.Visibility == Visibility.Visible && !behindFilter && overlayFoot.ActualHeight > 0;
        if (open)
        {
            // Grown toward the previous, still-unclipped geometry; the next layout pass
            // settles it snug (GlassPopup).
            if (!overlayPopup.IsOpen)
            {
                overlayGlass.Measure(new Size(overlayGlass.Width, overlayGlass.MaxHeight));
            }
            var start = overlayFoot.TransformToVisual(root).TransformPoint(new Point(0, 0));
            overlayPopup.HorizontalOffset = OnPixel(start.X);
            overlayPopup.VerticalOffset = OnPixel(start.Y + overlayFoot.ActualHeight - (overlayPopup.IsOpen ? overlayGlass.ActualHeight : overlayGlass.DesiredSize.Height));
        }
        overlayPopup.IsOpen = open;
    }

    /// <summary>Snaps a DIP offset onto the compositor's raster grid.</summary>
    private double OnPixel(double dip)
    {
        var scale = root.XamlRoot?.RasterizationScale ?? 1;
        return Math.Round(dip * scale) / scale;
    }

    // THEMES: every token, appearance-dependent or not, rides a brush that
    // SetAppearance toggles in place. Host-side, because only the host interrogates the
    // Windows setting the moment someone is looking — and the paper pair is hand-mixed
    // onto neutral mid-grey (colorTokens.ts), so no standard themed resource fits.
    private SolidColorBrush PlainInk(double alpha) => Themed(WhiteColor(alpha), InkColor(alpha));

    private LinearGradientBrush PlainGradient(double top, double bottom) => ThemedGradient(
        new Point(0, 0), new Point(1, 1),
        [WhiteColor(top), WhiteColor(bottom)],
        [InkColor(top), InkColor(bottom)]
    );

    public void SetAppearance(bool light)
    {
        if (this.light == light) return;
        this.light = light;
        foreach (var ((dark, lit), brush) in solids)
        {
            brush.Color = light ? lit : dark;
        }
        foreach (var (brush, dark, lit, darkLine, lightLine) in gradients.Values)
        {
            brush.StartPoint = light ? lightLine.Item1 : darkLine.Item1;
            brush.EndPoint = light ? lightLine.Item2 : darkLine.Item2;
            var stops = light ? lit : dark;
            for (var i = 0; i < stops.Length && i < brush.GradientStops.Count; i++)
            {
                brush.GradientStops[i].Color = stops[i];
            }
        }
        root.RequestedTheme = Theme;
        moreMenu.MenuFlyoutPresenterStyle = MenuPresenter(light);
        permissionsPanel.FlyoutPresenterStyle = PanelStyle(light, 340, 10, ClearFill, 1);
        agentPanel.FlyoutPresenterStyle = AgentPanelStyle();
        modelsFlyout.FlyoutPresenterStyle = ModelsPanelStyle();
        retints.ForEach(retint => retint());
    }

    /// <summary>Pops a suggested-actions card directly above its chip — the slideDown-only
    /// popover, re-anchored on each new pill (<c>SmartBarModels.tsx</c>).</summary>
    private void RenderPreview(SmartBarLook look)
    {
        var card = look.Preview;
        switch (card)
        {
            case null:
            {
                if (shownPreview is null) return;
                shownPreview = null;
                previewCard?.Hide();
                break;
            }
            case var _ when ReferenceEquals(card, shownPreview):
                break;
            // The chip's other pill: "Details"/"Copy" to "Downloading",
            // "Launch" to "How to launch it" — the open card retargets.
            case var _ when shownPreview?.Context == card.Context && previewCard is { IsOpen: true }:
                shownPreview = card;
                previewCard.Content = PreviewContent(card);
                break;
            // Another chip's pill: the bar closes its card and asks for this one
            // (SmartBar.tsx) — settling on the flyout's Closed.
            case var _ when chipBoxes.TryGetValue(card.Context, out var chip):
                previewCard?.Hide();
                shownPreview = card;
                var flyout = new Flyout
                {
                    Placement = FlyoutPlacementMode.Top,
                    ShouldConstrainToRootBounds = false,
                    SystemBackdrop = new GlassBackdrop(false),
                    FlyoutPresenterStyle = ContextPreviewCard.PopoverStyle(),
                    Content = PreviewContent(card)
                };
                var cardContext = card.Context;
                flyout.Closed += (_, _) =>
                {
                    // A superseded flyout must not wipe its successor's state, and closing
                    // always reports — OpensAuto asks for the one now hovered.
                    if (ReferenceEquals(previewCard, flyout))
                    {
                        previewCard = null;
                        shownPreview = null;
                    }
                    bar.ClosePreview(id, cardContext);
                    // No code path focuses the input while the flyout is open; its
                    // 240 ms settle runs after Closed, so rejoin the input here or no
                    // toolbar action can claim a window the user is mid-typing in.
                    if (!parking && this.look?.Input == true) FocusInput();
                };
                previewCard = flyout;
                // Anchored at the pill.
                flyout.ShowAt(chip);
                break;
        }
    }

    /// <summary>The open card's content (<c>SmartBarModels.tsx</c>).</summary>
    private FrameworkElement PreviewContent(SmartBarPreview card) =>
        new ContextPreviewCard(
            accent,
            (message, error) => log.Warn(message, new Dictionary<string, object?> { ["error"] = error }),
            Word
        ).Content(card, look?.Contexts.FirstOrDefault(c => c.Id == card.Context)?.Icon ?? "");

    /// <summary>Closes every open flyout before the window leaves the screen; while
    /// parking, a closing preview leaves the input unfocused.</summary>
    public void Parked()
    {
        PointerOnToolbar = false;
        parking = true;
        try
        {
            previewCard?.Hide();
            livePicker?.Hide();
            modelsFlyout.Hide();
        }
        finally { parking = false; }
    }

    // QUIT CONFIRMATION (SmartBar.tsx): one centered panel over a dimming veil; the warn tone bites the warning glyph.
    private void BuildQuit()
    {
        var word = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // The warning glyph's optical family: hollow like search/delete.
        var warning = IslandView.Lucide(
            MarkQuitWarning,
            20,
            2.1,
            Themed(Color.FromArgb(255, 0xFF, 0xD6, 0x00), Color.FromArgb(255, 0xFF, 0xCC, 0x00))
        );
        warning.Margin = new(-2);
        warning.VerticalAlignment = VerticalAlignment.Center;
        word.Children.Add(warning);
        word.Children.Add(
            Said(new TextBlock
            {
                FontSize = 14,
                LineHeight = 16.7,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                FontWeight = FontWeights.Medium,
                Foreground = foreground,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 236
            }, "Are you sure you want to quit Talvelor?")
        );
        var card = new StackPanel { Spacing = 12 };
        card.Children.Add(word);
        card.Children.Add(
            Said(new TextBlock
            {
                FontSize = 12,
                LineHeight = 14.3,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = muted,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            }, "Press Ctrl+Q again to quit, or press any other key to cancel.")
        );
        var panel = new Border
        {
            MaxWidth = 300,
            Padding = new(20, 16, 20, 16),
            CornerRadius = new(10),
            Background = Themed(Color.FromArgb(255, 0x1E, 0x1E, 0x1E), Color.FromArgb(255, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = card,
            Shadow = new ThemeShadow(),
            Translation = new(0, 0, 16)
        };
        quitOverlay = new Grid
        {
            Background = Solid(0x4D, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        quitOverlay.Children.Add(panel);
        panel.Tapped += (_, e) => e.Handled = true;
        quitOverlay.Tapped += (_, _) => bar.CancelQuit(id);
        Grid.SetRowSpan(quitOverlay, root.RowDefinitions.Count);
        Canvas.SetZIndex(quitOverlay, 900);
        root.Children.Add(quitOverlay);
        quitFade = new Fade(quitOverlay, 200, 0.42, 0, 0.58, 1);
    }

    private void ShowQuit(bool on)
    {
        quitAsked = on;
        quitFade?.Show(on);
    }

    // EDGE/CORNER RESIZE: the full-state panel is user-resizable (centerTarget's debounced persist, SmartBarModels.tsx).
    // A suggest-mode expansion is the content's own size, not the user's choice, so its grips stay down.
    private void BuildGrips()
    {
        Grip(EdgeLeft, HorizontalAlignment.Left, VerticalAlignment.Stretch, InputSystemCursorShape.SizeWestEast);
        Grip(EdgeRight, HorizontalAlignment.Right, VerticalAlignment.Stretch, InputSystemCursorShape.SizeWestEast);
        Grip(EdgeTop, HorizontalAlignment.Stretch, VerticalAlignment.Top, InputSystemCursorShape.SizeNorthSouth);
        Grip(EdgeBottom, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, InputSystemCursorShape.SizeNorthSouth);
        Grip(EdgeLeft | EdgeTop, HorizontalAlignment.Left, VerticalAlignment.Top, InputSystemCursorShape.SizeNorthwestSoutheast);
        Grip(EdgeRight | EdgeBottom, HorizontalAlignment.Right, VerticalAlignment.Bottom, InputSystemCursorShape.SizeNorthwestSoutheast);
        Grip(EdgeRight | EdgeTop, HorizontalAlignment.Right, VerticalAlignment.Top, InputSystemCursorShape.SizeNortheastSouthwest);
        Grip(EdgeLeft | EdgeBottom, HorizontalAlignment.Left, VerticalAlignment.Bottom, InputSystemCursorShape.SizeNortheastSouthwest);
    }

    private void Grip(int edges, HorizontalAlignment h, VerticalAlignment v, InputSystemCursorShape shape)
    {
        // Corners over the sides where both cross (the tauri cursor zones).
        var corner = (edges & (EdgeLeft | EdgeRight)) != 0 && (edges & (EdgeTop | EdgeBottom)) != 0;
        var grip = new Border
        {
            Background = clear,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            // The thin axis, well within the canvas border's own reach — a grip wider than ~6
            // overlaps the input and its send arrow.
            Width = corner ? CornerGrip : h == HorizontalAlignment.Stretch ? double.NaN : EdgeGrip,
            Height = corner ? CornerGrip : v == VerticalAlignment.Stretch ? double.NaN : EdgeGrip
        };
        try { GripCursor?.SetValue(grip, InputSystemCursor.Create(shape)); } catch (Exception) { }
        // Pressed, not held; capture pulls the move stream from the bar for the whole drag.
        grip.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) StartResize(e, grip, edges);
        };
        grip.PointerMoved += (_, _) => FollowResize();
        grip.PointerReleased += (_, _) => EndResize(grip);
        grip.PointerCaptureLost += (_, _) => EndResize(grip);
        Grid.SetRowSpan(grip, root.RowDefinitions.Count);
        // Over every other layer: the live panels paint their own backdrops, which the
        // window edge cannot outdraw.
        Canvas.SetZIndex(grip, 1000);
        root.Children.Add(grip);
        grips.Add((grip, edges));
    }

    /// <summary>Grips show wherever the bar is already the user's: a vertical one only in the
    /// tall state (tauri's hidden corners, SmartBarModels.tsx).</summary>
    private void ShowGrips(bool tall)
    {
        foreach (var (grip, edges) in grips)
        {
            grip.Visibility = Shows(tall || (edges & (EdgeTop | EdgeBottom)) == 0);
        }
    }

    private void StartResize(PointerRoutedEventArgs e, UIElement grip, int edges)
    {
        var window = hwnd();
        if (window == 0 || !NativeMethods.GetCursorPos(out var at) || !NativeMethods.GetWindowRect(window, out var frame)) return;
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (!NativeMethods.GetMonitorInfoW(NativeMethods.MonitorFromWindow(window, NativeMethods.MONITOR_DEFAULTTONEAREST), ref info)) return;
        e.Handled = true;
        resizeFrom = (at.X, at.Y, frame, edges, info.Work);
        resizedTo = null;
        grip.CapturePointer(e.Pointer);
    }

    /// <summary>Reshapes the window under the drag — lossless against raster shifts: WinUI
    /// only writes window coordinates on layout changes, and a rounding shift changes none.</summary>
    private void FollowResize()
    {
        var window = hwnd();
        if (resizeFrom is not { } from || window == 0 || !NativeMethods.GetCursorPos(out var at)) return;
        var (startX, startY, frame, edges, work) = from;
        var scale = Math.Max(1u, NativeMethods.GetDpiForWindow(window)) / 96.0;
        var minWidth = (int)Math.Round(320 * scale);
        var minHeight = (int)Math.Round(200 * scale);
        var (left, top, right, bottom) = (frame.Left, frame.Top, frame.Right, frame.Bottom);
        var dx = at.X - startX;
        var dy = at.Y - startY;
        if ((edges & EdgeLeft) != 0) left = Math.Clamp(left + dx, Math.Min(work.Left, right - minWidth), right - minWidth);
        if ((edges & EdgeRight) != 0) right = Math.Clamp(right + dx, left + minWidth, Math.Max(work.Right, left + minWidth));
        if ((edges & EdgeTop) != 0) top = Math.Clamp(top + dy, Math.Min(work.Top, bottom - minHeight), bottom - minHeight);
        if ((edges & EdgeBottom) != 0) bottom = Math.Clamp(bottom + dy, top + minHeight, Math.Max(work.Bottom, top + minHeight));
        var size = (left, top, right, bottom);
        if (size == (resizedTo ?? (frame.Left, frame.Top, frame.Right, frame.Bottom))) return;
        resizedTo = size;
        NativeMethods.SetWindowPos(window, IntPtr.Zero, left, top, right - left, bottom - top, NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    private void EndResize(UIElement grip)
    {
        if (resizeFrom is null) return;
        FollowResize();
        resizeFrom = null;
        grip.ReleasePointerCaptures();
        if (resizedTo is not null)
        {
            resizedTo = null;
            bar.Resized(id);
        }
    }

    // THE RESULTS VIEW (ResultsView.tsx): result buttons side by side with a hairline between.
    private FrameworkElement BuildResults()
    {
        results = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        return results;
    }

    private void RenderResults(SmartBarLook look)
    {
        results.Visibility = Shows(look.Results is not null);
        var actions = look.Results;
        if (actions is null)
        {
            shownResults = null;
            return;
        }

        // Rebuilt only on a real change: streaming output re-renders the bar constantly, and
        // a fresh row tree on every broadcast would flood the automation bridge (ShownChips).
        if (ReferenceEquals(actions, shownResults) && look.ResultsKey == shownResultsKey && look.Small == shownResultsSmall)
        {
            return;
        }
        shownResults = actions;
        shownResultsKey = look.ResultsKey;
        shownResultsSmall = look.Small;
        results.Children.Clear();
        resultBeads.ForEach(forget => forget());
        resultBeads.Clear();
        var span = actions.Count == 2 ? 2 : 1;
        for (var i = 0; i < span; i++)
        {
            var index = i;
            if (i > 0) results.Children.Add(ResultsLine());
            results.Children.Add(
                ResultButton(
                    actions[i].Title,
                    actions[i].Keys.Split('+', StringSplitOptions.RemoveEmptyEntries),
                    look.Small,
                    actions[i].AutoFocus,
                    () => bar.ResultClick(id, index)
                )
            );
        }
        if (look.ResultsKey != "")
        {
            results.Children.Add(ResultsLine());
            // The companion: Actions beside the action, one layer up its chain.
            results.Children.Add(
                ResultButton(
                    Word("Actions"),
                    look.ResultsKey.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    look.Small,
                    false,
                    () => bar.ResultsButton(id)
                )
            );
        }
    }
}
