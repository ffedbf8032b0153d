/*
 * Builds a floating capsule bar entirely in code and reports the user's choices back to the app
 * under this bar's id. Show fills in the texts and icon, repaints, and starts one looping
 * storyboard for the shimmer, spinner and aurora sweep; Hide stops it. Pointer events and a
 * polling timer drive Hover, which flips the hovering flag. Paint turns the hovering and turnedOff
 * flags into which elements are visible. TurnOff and Cancel send "turnOff" or "cancel" through
 * app.Dispatcher.Events.InlineAction; only TurnOff changes local state.
 */
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Animation;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.ViewManagement;

namespace Talvelor.Shell;

/// <summary>Inline Bar view: a spinner and a shimmering title over a glass capsule (220x36), with
/// "Turn off" and Cancel pill buttons that replace them while the pointer hovers the capsule.</summary>
internal sealed class InlineBarView
{
    /// <summary>
    /// Both icon glyphs in the bar use this font list, which names a fallback family after the
    /// first.
    /// </summary>
    private static readonly FontFamily Fluent = new("Segoe Fluent Icons,Segoe MDL2 Assets");
    // Aurora palette used by the sweeping highlight and the spinner arc.
    private static readonly Windows.UI.Color GlassTint = Windows.UI.Color.FromArgb(219, 14, 19, 26);
    private static readonly Windows.UI.Color AuroraBlue = Windows.UI.Color.FromArgb(255, 59, 130, 246);
    private static readonly Windows.UI.Color AuroraPurple = Windows.UI.Color.FromArgb(255, 139, 92, 246);
    private static readonly Windows.UI.Color AuroraGreen = Windows.UI.Color.FromArgb(255, 52, 211, 153);

    /// <summary>
    /// Passed with every InlineAction so the receiver can tell which bar the action came from.
    /// </summary>
    private readonly string id;
    private readonly ShellApp app;
    /// <summary>
    /// Read again on every timer tick rather than stored once; a zero handle makes the tick treat
    /// the cursor as outside.
    /// </summary>
    private readonly Func<IntPtr> hwnd;
    private readonly Grid root;
    private readonly Grid pill;
    private readonly Border iconSlot;
    private readonly TextBlock title;
    private readonly SmartBarView.ButtonBox turnOff;
    private readonly TextBlock turnOffText;
    private readonly StackPanel offLabel;
    private readonly TextBlock offText;
    private readonly SmartBarView.ButtonBox cancel;
    private readonly FrameworkElement spinner;
    private readonly Storyboard motion;
    /// <summary>
    /// Created on the first hover and then restarted on later hovers, so there is at most one timer
    /// per view.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? leaveWatch;
    /// <summary>
    /// Together with turnedOff, this is the only state Paint reads; turnedOff is cleared only by
    /// Show.
    /// </summary>
    private bool hovering;
    private bool turnedOff;

    public InlineBarView(string id, ShellApp app, Func<IntPtr> hwnd)
    {
        this.id = id;
        this.app = app;
        this.hwnd = hwnd;

        // Root grid sizes to the window; two translucent black layers behind the pill act as its shadow.
        root = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Width = 290, Height = 116 };
        // Added before the pill so they draw beneath it. For example, Shadow(0.16, 9, 8) gives a
        // 228x44 capsule with corner radius 22 and top margin 20 + 9 - 4 = 25, filled black at
        // alpha round(0.16 * 255) = 41.
        root.Children.Add(Shadow(0.16, 9, 8));
        root.Children.Add(Shadow(0.22, 2, 1));

        // The 20px top margin matches the constant in Shadow's margin formula, so moving the pill
        // means changing both.
        pill = new Grid { Width = 220, Height = 36, Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        pill.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(GlassTint),
            // Vertical white rim: brighter at the top, faint in the middle, slightly brighter at the bottom.
            BorderBrush = Vertical((0, 0.5), (0.35, 0.12), (1, 0.22)),
            BorderThickness = new Thickness(1),
            BackgroundSizing = BackgroundSizing.InnerBorderEdge,
        });

        // Sweeping aurora highlight: a 6px blue -> purple -> green strip riding the bottom edge.
        var auroraTf = new TranslateTransform { X = -12 };
        // The 18px side insets match the pill's corner radius. The strip starts at X -12, the
        // animation's From value, so it does not jump when motion begins. It is never a pointer
        // target.
        pill.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Height = 6,
            Margin = new Thickness(18, 0, 18, 2),
            VerticalAlignment = VerticalAlignment.Bottom,
            RadiusX = 3,
            RadiusY = 3,
            Opacity = 0.75,
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0.5),
                EndPoint = new Windows.Foundation.Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = WithAlpha(AuroraBlue, 0), Offset = 0 },
                    new GradientStop { Color = WithAlpha(AuroraBlue, 0.5), Offset = 0.3 },
                    new GradientStop { Color = WithAlpha(AuroraPurple, 0.5), Offset = 0.6 },
                    new GradientStop { Color = WithAlpha(AuroraGreen, 0.4), Offset = 0.85 },
                    new GradientStop { Color = WithAlpha(AuroraGreen, 0), Offset = 1 },
                },
            },
            RenderTransform = auroraTf,
        });

        // Column 1 holds title, turnOff and offLabel, and column 2 holds spinner and cancel. In
        // every state of the two flags, Paint leaves exactly one element per column visible.
        var grid = new Grid { Padding = new Thickness(8, 0, 12, 0), ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        iconSlot = new Border { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(iconSlot);

        // The band is 56px wide and starts at -56, so at first it lies fully left of the text and
        // the title is uniformly dim, because Pad repeats the 0.55-alpha end stops. The title
        // column is about 144px wide (220 minus 20 padding, 18 icon, two 8px gaps and the 22px
        // spinner). The band therefore clears the text well before X reaches 276, which leaves a
        // dim pause in each 1.8 s loop.
        var textTf = new TranslateTransform { X = -56 };
        title = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
        // Shimmer: a 56px lit band that travels across the dimmed title.
        title.Foreground = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(56, 0),
            Transform = textTf,
            GradientStops =
            {
                new GradientStop { Color = WithAlpha(Colors.White, 0.55), Offset = 0 },
                new GradientStop { Color = Colors.White, Offset = 0.5 },
                new GradientStop { Color = WithAlpha(Colors.White, 0.55), Offset = 1 },
            },
            SpreadMethod = GradientSpreadMethod.Pad,
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        turnOffText = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = White(0.85), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // Starts collapsed. Because TurnOff guards on turnedOff, calling it from both the
        // constructor callback and Tapped still sends only one event.
        turnOff = new SmartBarView.ButtonBox(() => TurnOff()) { Height = 22, Padding = new Thickness(9, 0, 9, 0), CornerRadius = new CornerRadius(11), Background = White(0.10), BorderBrush = White(0.14), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        turnOff.Children.Add(turnOffText);
        // Mark the tap handled so it does not bubble up to the pill.
        turnOff.Tapped += (_, e) => { e.Handled = true; TurnOff(); };
        Grid.SetColumn(turnOff, 1);
        grid.Children.Add(turnOff);

        offText = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = White(0.85), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // Pairs a glyph with the off text. Once the bar is turned off it replaces the title and
        // the Turn off button, whatever the hover state.
        offLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        offLabel.Children.Add(new FontIcon { Glyph = "\uE73E", FontFamily = Fluent, FontSize = 9.5, Foreground = White(0.85), FontWeight = FontWeights.Bold });
        offLabel.Children.Add(offText);
        Grid.SetColumn(offLabel, 1);
        grid.Children.Add(offLabel);

        var spinTf = new RotateTransform();
        // The 22px grid centres the 14px ring, and the rotation origin at its middle makes the arc
        // spin in place.
        spinner = new Grid
        {
            Width = 22,
            Height = 22,
            Children =
            {
                new Microsoft.UI.Xaml.Shapes.Ellipse
                {
                    Width = 14,
                    Height = 14,
                    StrokeThickness = 2,
                    StrokeDashCap = PenLineCap.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeDashArray = new DoubleCollection { 11.686724671354032, 7.162831250184728 },
                    StrokeDashOffset = -1.8849555921538759,
                    // Diagonal gradient over the arc: transparent green -> blue -> purple.
                    Stroke = new LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0, 1),
                        EndPoint = new Windows.Foundation.Point(1, 0),
                        GradientStops =
                        {
                            new GradientStop { Color = WithAlpha(AuroraGreen, 0), Offset = 0 },
                            new GradientStop { Color = WithAlpha(AuroraBlue, 0.85), Offset = 0.5 },
                            new GradientStop { Color = AuroraPurple, Offset = 1 },
                        },
                    },
                    RenderTransform = spinTf,
                    RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                },
            },
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(spinner, 2);
        grid.Children.Add(spinner);
        // Same 22px width as the spinner, so the auto column keeps its width when hovering swaps
        // the two.
        cancel = new SmartBarView.ButtonBox(() => Cancel()) { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = White(0.10), BorderBrush = White(0.14), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        cancel.Children.Add(new FontIcon { Glyph = "\uE711", FontFamily = Fluent, FontSize = 9, Foreground = White(0.85), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        cancel.Tapped += (_, e) => { e.Handled = true; Cancel(); };
        Grid.SetColumn(cancel, 2);
        grid.Children.Add(cancel);
        pill.Children.Add(grid);

        pill.PointerEntered += (_, _) => Hover(true);
        // PointerMoved also reports hover, so moving back over the pill after the timer has forced
        // a leave restores hover without a new PointerEntered. Repeat calls are ignored by Hover.
        pill.PointerMoved += (_, _) => Hover(true);
        pill.PointerExited += (_, _) => Hover(false);
        root.Children.Add(pill);

        // A single storyboard is used, so Begin and Stop control all three loops at once. Their
        // durations of 1.8, 1.2 and 2.6 s keep them out of step.
        motion = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        motion.Children.Add(Animate(textTf, "X", -56, 276, 1.8, false));
        motion.Children.Add(Animate(spinTf, "Angle", 0, 360, 1.2, false));
        // Aurora sweep: -12 -> 12 and back, sine ease-in-out, 2.6s each way.
        motion.Children.Add(Animate(auroraTf, "X", -12, 12, 2.6, true));
    }

    public UIElement Root => root;

    public void Show(Talvelor.Shell.Core.Native.InlineBarShowOp op)
    {
        // Both flags are reset before Paint, so a bar that was turned off shows its title and
        // spinner again when it is reused.
        turnedOff = false;
        hovering = false;
        title.Text = InlinePlan.Title(op.Title);
        turnOffText.Text = op.TurnOff;
        offText.Text = op.Off;
        AutomationProperties.SetName(turnOff, op.TurnOff);
        AutomationProperties.SetName(cancel, op.Cancel);
        ToolTipService.SetToolTip(cancel, op.Cancel);
        // Uses the same transformed title as the visible text, so the accessible name matches what
        // is drawn.
        AutomationProperties.SetName(pill, InlinePlan.Title(op.Title));
        iconSlot.Child = Icon(op.Icon);
        Paint();
        // Skip the spinner and shimmer motion when the system has animations turned off.
        if (new UISettings().AnimationsEnabled)
        {
            motion.Begin();
        }
    }

    public void Hide()
    {
        // hovering is cleared here without a repaint; the next Show repaints before anything is
        // visible again.
        motion.Stop();
        leaveWatch?.Stop();
        hovering = false;
    }

    private void Hover(bool on)
    {
        // Drops the stream of repeated PointerMoved calls. Only entering starts the watch. After a
        // PointerExited the timer keeps running until its next tick sees hovering false, stops
        // itself, and calls Hover(false), which then returns early.
        if (hovering == on) return;
        hovering = on;
        Paint();
        if (on) WatchLeave();
    }

    // Poll the cursor against the host window rect and force the leave path once it is outside,
    // in case the pointer-exited event never arrives.
    private void WatchLeave()
    {
        if (leaveWatch is null)
        {
            // A timer from the root's dispatcher queue ticks on the UI thread, so the handler can
            // touch elements directly.
            leaveWatch = root.DispatcherQueue.CreateTimer();
            leaveWatch.Interval = TimeSpan.FromMilliseconds(100);
            leaveWatch.Tick += (_, _) =>
            {
                var h = hwnd();
                // Hover continues only if every check passes: the handle is nonzero, both Win32
                // calls succeed, and the cursor lies inside the whole window rect, not just the
                // pill. Both values are screen coordinates. Left and top are inclusive and right
                // and bottom exclusive, so with Left 100 and Right 390 an X of 389 stays inside
                // and 390 counts as outside. Any failed check forces the leave path.
                if (hovering && h != 0
                    && Talvelor.Shell.Native.NativeMethods.GetCursorPos(out var pt)
                    && Talvelor.Shell.Native.NativeMethods.GetWindowRect(h, out var r)
                    && pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom)
                {
                    return;
                }
                leaveWatch.Stop();
                Hover(false);
            };
        }
        leaveWatch.Start();
    }

    private void Paint()
    {
        // While neither flag is set, the title and spinner show. Hovering swaps them for Turn off
        // and Cancel. Once turned off, the off label shows, with Cancel visible only while
        // hovering.
        title.Visibility = !hovering && !turnedOff ? Visibility.Visible : Visibility.Collapsed;
        turnOff.Visibility = hovering && !turnedOff ? Visibility.Visible : Visibility.Collapsed;
        offLabel.Visibility = turnedOff ? Visibility.Visible : Visibility.Collapsed;
        cancel.Visibility = hovering ? Visibility.Visible : Visibility.Collapsed;
        spinner.Visibility = hovering ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TurnOff()
    {
        if (turnedOff) return;
        // The flag is set before Paint and before the event, so a second call made while the first
        // is still running returns at the guard.
        turnedOff = true;
        Paint();
        app.Dispatcher.Events.InlineAction(id, "turnOff");
    }

    private void Cancel()
    {
        // Only notifies the app and leaves the visible state unchanged.
        app.Dispatcher.Events.InlineAction(id, "cancel");
    }

    // Icon token: a symbol sized to 16 and centred in the 18x18 slot; otherwise an image from the
    // icon URI (SVG rasterized, template files drawn white, other images decoded as-is).
    private FrameworkElement? Icon(string icon)
    {
        // An empty token leaves the slot without a child.
        if (icon == "") return null;
        if (ContextSymbols.Symbol(icon, 16, White(0.9)) is { } symbol)
        {
            var (w, h) = ContextSymbols.ImageSize(icon[3..], 16);
            // Only negative margins are used. A 24px symbol gets -3 on each side, so it overflows
            // the 18px slot evenly. Anything 18px or smaller gets 0, and centring places it.
            symbol.Margin = new Thickness(Math.Min(0, (18 - w) / 2), Math.Min(0, (18 - h) / 2), Math.Min(0, (18 - w) / 2), Math.Min(0, (18 - h) / 2));
            symbol.HorizontalAlignment = HorizontalAlignment.Center;
            symbol.VerticalAlignment = VerticalAlignment.Center;
            return symbol;
        }
        var uri = PopBarView.IconUri(icon);
        // A token that resolves to no URI also leaves the slot empty.
        if (uri is null) return null;
        var image = new Image { Width = 16, Height = 16, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        if (uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // SVG and bitmap sources are both rendered at 32 pixels, twice the 16px display box.
            image.Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(uri) { RasterizePixelWidth = 32, RasterizePixelHeight = 32 };
        }
        else if (PopBarGlyphs.IsTemplate(icon) && uri.IsFile)
        {
            LoadWhite(image, uri);
        }
        else
        {
            image.Source = new BitmapImage(uri) { DecodePixelWidth = 32, DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical };
        }
        return image;
    }

    /// <summary>
    /// Fire-and-forget: Icon has already returned the Image, and its Source is filled in when the
    /// read and tint finish.
    /// </summary>
    private async void LoadWhite(Image image, Uri uri)
    {
        try
        {
            image.Source = await PopBarView.WhiteBitmap(await File.ReadAllBytesAsync(uri.LocalPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // A failed decode leaves the icon slot empty.
            app.Log.Warn("inline bar icon not drawn", new Dictionary<string, object?> { ["error"] = ex.Message });
        }
    }

    // Pill shadow layer: a translucent black capsule enlarged by the blur and shifted down.
    private static Border Shadow(double opacity, double down, double blur) => new()
    {
        Width = 220 + blur,
        Height = 36 + blur,
        Margin = new Thickness(0, 20 + down - blur / 2, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        CornerRadius = new CornerRadius((36 + blur) / 2),
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), 0, 0, 0)),
        IsHitTestVisible = false,
    };

    private static DoubleAnimation Animate(DependencyObject target, string property, double from, double to, double seconds, bool back)
    {
        // With back set, the value also runs in reverse with a sine ease, so the aurora takes 5.2
        // s per full cycle. EnableDependentAnimation is set on every child so that none is skipped
        // if the runtime treats it as dependent.
        var animation = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromSeconds(seconds), AutoReverse = back, RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true, EasingFunction = back ? new SineEase { EasingMode = EasingMode.EaseInOut } : null };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    /// <summary>
    /// Stops are white (offset, alpha) pairs from top to bottom; for example, (0, 0.5) becomes
    /// alpha 128 at the top edge.
    /// </summary>
    private static LinearGradientBrush Vertical(params (double Offset, double Alpha)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1) };
        foreach (var (offset, alpha) in stops) brush.GradientStops.Add(new GradientStop { Color = WithAlpha(Colors.White, alpha), Offset = offset });
        return brush;
    }

    private static SolidColorBrush White(double alpha) => new(WithAlpha(Colors.White, alpha));
    /// <summary>
    /// Keeps the colour's RGB and replaces its alpha with round(alpha * 255), taking alpha in 0 to
    /// 1; for example, 0.85 gives 217.
    /// </summary>
    private static Windows.UI.Color WithAlpha(Windows.UI.Color color, double alpha) => Windows.UI.Color.FromArgb((byte)Math.Round(alpha * 255), color.R, color.G, color.B);
}
