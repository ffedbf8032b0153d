using System;
using System.Collections.Generic;
using System.Text.Json;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI.Text;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Talvelor.Shell;

/// <summary>The pop bar controls, rebuilt deliberately for Windows: "Ask anything…" field,
/// line chevron, two segmented tool rows, the Talvelor MAX card and the effects control.
/// Both themes from frames the shared core drew; only the theme, the live text and pointer
/// truth are host state.</summary>
internal sealed partial class PopBarView
{
    // Paint from the macOS record: swatch.from->to, 135deg over the tool's own box (swatch.diagonal).
    Brush Paint(PopBarPaint paint, PopBarGlyph glyph)
    {
        if (paint.From == paint.To) return Brush(paint.From);

        LinearGradientBrush gradient;
        if (paint.Diagonal)
        {
            gradient = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(glyph.Width, glyph.Height),
            };
        }
        else
        {
            gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
            };
        }
        gradient.GradientStops.Add(Stop(paint.From, 0));
        gradient.GradientStops.Add(Stop(paint.To, 1));
        return gradient;
    }

    /// <summary>The chevron glyph in primary ink, turned half way when open, centred vertically.</summary>
    FrameworkElement Chevron(double size, double opacity, bool open)
    {
        FrameworkElement icon = Glyph("chevronDown", size, Primary(1), out _);
        icon.Opacity = opacity;
        if (open)
        {
            icon.RenderTransform = new RotateTransform
                { Angle = 180, CenterX = icon.Width / 2, CenterY = icon.Height / 2 };
        }
        return Centered(icon);
    }

    /// <summary>One title token, never wrapping: Middle when the footprint may clamp it, plain
    /// when the measurement is already the truth.</summary>
    static TextBlock Title(string text, Brush ink, double maxWidth = 180, FontWeight? weight = null)
    {
        TextBlock block = new()
        {
            Text = text,
            FontFamily = Text,
            FontSize = 11.5,
            FontWeight = weight ?? Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ink,
            MaxWidth = maxWidth,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return double.IsFinite(maxWidth) ? Middle(block) : block;
    }

    /// <summary>Middle, with an optional literal segment (a glyph run) kept whole inside the cut:
    /// the across-run owner of Fill's per-run rendering — both ends of a clamped sentence and a
    /// run the middle would slice both survive, structured over the owning block.</summary>
    static TextBlock Middle(TextBlock text, MiddleMatch? match = null)
    {
        string full = text.Text;
        Fill(text, full, full.Length, full.Length, match);
        if (full.Length < 2) return text;
        TextBlock probe = new() { TextWrapping = TextWrapping.Wrap };
        double fitted = double.NaN;
        void Apply()
        {
            double width = text.ActualWidth;
            if (width <= 0 || width == fitted) return;
            fitted = width;
            probe.FontFamily = text.FontFamily;
            probe.FontSize = text.FontSize;
            probe.FontWeight = text.FontWeight;
            probe.Text = "Ag";
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double line = probe.DesiredSize.Height;
            int lowest = 1, highest = full.Length;
            while (lowest < highest)
            {
                int half = (lowest + highest + 1) / 2;
                (int head, int tail) = CutAt(full, half);
                Fill(text, full, head, tail, match);
                // The target width, not the live one: MaxWidth holds the true budget; a control
                // mid-toggle can be narrower than that.
                probe.MaxWidth = double.IsFinite(text.MaxWidth) ? text.MaxWidth : width;
                probe.Text = text.Text;
                probe.Measure(new Size(probe.MaxWidth, double.PositiveInfinity));
                if (probe.DesiredSize.Height <= line + 0.5) lowest = half;
                else highest = half - 1;
            }
            (int best, int tailEnd) = CutAt(full, lowest);
            Fill(text, full, best, tailEnd, match);
        }
        text.SizeChanged += (_, _) => Apply();
        // Hosted controls may settle AFTER the construction pass — and AFTER Apply ran against a
        // measure that was still bigger than the text. Apply once more on the settle, so the
        // un-clamped string cannot be the last word.
        text.Loaded += (_, _) => Apply();
        return text;
    }

    internal static TextBlock MiddleCut(TextBlock text) => Middle(text);

    /// <summary>Middle cut with a line count, for bodies whose footprint heights are
    /// line-counted: the text clamps to exactly that many lines.</summary>
    internal static TextBlock MiddleCutLines(TextBlock text, int lines)
    {
        string full = text.Text;
        if (full.Length < 2 || lines < 1) return text;
        TextBlock probe = new() { TextWrapping = TextWrapping.Wrap };
        double fitted = double.NaN;
        void Apply()
        {
            double width = text.ActualWidth;
            if (width <= 0 || width == fitted) return;
            fitted = width;
            probe.FontFamily = text.FontFamily;
            probe.FontSize = text.FontSize;
            probe.FontWeight = text.FontWeight;
            probe.Text = "Ag";
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double line = probe.DesiredSize.Height;
            int lowest = 1, highest = full.Length;
            while (lowest < highest)
            {
                int half = (lowest + highest + 1) / 2;
                (int head, int tail) = CutAt(full, half);
                Fill(text, full, head, tail, null);
                // The target width, not the live one: MaxWidth holds the true budget; a control
                // mid-toggle can be narrower than that.
                probe.MaxWidth = double.IsFinite(text.MaxWidth) ? text.MaxWidth : width;
                probe.Text = text.Text;
                probe.Measure(new Size(probe.MaxWidth, double.PositiveInfinity));
                if (probe.DesiredSize.Height <= line * lines + 0.5) lowest = half;
                else highest = half - 1;
            }
            (int best, int tailEnd) = CutAt(full, lowest);
            Fill(text, full, best, tailEnd, null);
        }
        text.SizeChanged += (_, _) => Apply();
        text.Loaded += (_, _) => Apply();
        return text;
    }

    /// <summary>Fill the block inline by inline — head, an optional dim ellipsis, an optional
    /// bold literal match, tail — or, with no match, through .Text.</summary>
    static void Fill(TextBlock block, string full, int head, int tail, MiddleMatch? match)
    {
        bool whole = head >= full.Length;
        if (match is null)
        {
            block.Text = whole
                ? full
                : full[..head].TrimEnd() + "…" + full[tail..].TrimStart();
            return;
        }
        block.Inlines.Clear();
        if (whole)
        {
            Part(0, full.Length);
            return;
        }
        Part(0, full[..head].TrimEnd().Length);
        block.Inlines.Add(new Run { Text = "…", Foreground = match.Dim });
        Part(full.Length - full[tail..].TrimStart().Length, full.Length);

        void Part(int from, int to)
        {
            int start = Math.Clamp(match.Start, from, to);
            int end = Math.Clamp(match.Start + match.Length, from, to);
            if (start > from) block.Inlines.Add(new Run
                { Text = full[from..start], Foreground = match.Dim });
            if (end > start) block.Inlines.Add(new Run
                { Text = full[start..end], Foreground = match.Lit,
                  FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            if (to > end) block.Inlines.Add(new Run { Text = full[end..to], Foreground = match.Dim });
        }
    }

    /// <summary>The chip's motion replay: translate on the path's transform, opacity and the
    /// draw offset on the path.</summary>
    static Storyboard Replay(Path path, PopBarGlyphPart part, IReadOnlyList<PopBarTrack> tracks)
    {
        TranslateTransform translate = new();
        path.RenderTransform = translate;
        Storyboard board = new();
        foreach (PopBarTrack track in tracks)
        {
            DependencyObject? target = track.Property switch
            {
                "x" or "y" => translate,
                "opacity" or "draw" => path,
                _ => null,
            };
            string property = track.Property switch
            {
                "x" => "X", "y" => "Y", "opacity" => "Opacity", _ => "StrokeDashOffset",
            };
            if (target is null) continue;
            double scale = track.Property == "draw" && part.Stroke > 0 ? part.Length / part.Stroke : 1;
            double Value(double v) => track.Property == "draw" ? (1 - v) * scale : v;
            if (track.Property == "draw" && scale > 0)
            {
                path.StrokeDashArray = new DoubleCollection { scale, scale + 1 };
                path.StrokeDashOffset = 0;
            }
            DoubleAnimationUsingKeyFrames animation = new() { EnableDependentAnimation = true };
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame
                { KeyTime = KeyTime.FromTimeSpan(default), Value = Value(track.From) });
            double elapsed = 0;
            foreach (PopBarFrame frame in track.Frames)
            {
                elapsed += frame.Ms;
                KeyTime time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(elapsed));
                double value = Value(frame.Value);
                KeySpline? spline = frame.Ease switch
                {
                    "in" => Spline(0.42, 0, 1, 1),
                    "out" => Spline(0, 0, 0.58, 1),
                    "inOut" => Spline(0.42, 0, 0.58, 1),
                    "draw" => Spline(0.3, 0.7, 0.3, 1),
                    _ => null,
                };
                animation.KeyFrames.Add(spline is null
                    ? new LinearDoubleKeyFrame { KeyTime = time, Value = value }
                    : new SplineDoubleKeyFrame { KeyTime = time, Value = value, KeySpline = spline });
            }
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            board.Children.Add(animation);
        }
        return board;
    }

    static KeySpline Spline(double x1, double y1, double x2, double y2)
        => new() { ControlPoint1 = new Point(x1, y1), ControlPoint2 = new Point(x2, y2) };

    /// <summary>CharacterEllipsis's own cut, computed: the kept characters split across the
    /// two ends, surrogate pairs kept whole, reported as the gap [head, tail) the dim ellipsis
    /// should span: TrimEnd and TrimStart already hand every adjacent space to the gap. Keeping
    /// every character leaves no gap.</summary>
    static (int Head, int Tail) CutAt(string full, int keep)
    {
        if (keep >= full.Length) return (full.Length, full.Length);
        int head = (keep + 1) / 2, tail = full.Length - (keep - head);
        if (head > 0 && char.IsHighSurrogate(full[head - 1])) head--;
        if (tail < full.Length && char.IsLowSurrogate(full[tail])) tail++;
        return (head, tail);
    }

    /// <summary>A native label's token (Segoe UI Variable at the macOS weights), measured in
    /// points.</summary>
    static TextBlock Label(string text, double size, Windows.UI.Text.FontWeight weight,
        Brush ink, double maxWidth = double.PositiveInfinity)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = Text,
            FontSize = size,
            FontWeight = weight,
            Foreground = ink,
            MaxWidth = maxWidth,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>The native divider: a 1 pt hairline at the measured ink, in a 14 pt inset.</summary>
    Border Hairline() => HLine(new Thickness(14, 0, 14, 0), HairlineInk);

    /// <summary>A divider with a custom margin.</summary>
    Border SoftLine(Thickness margin) => HLine(margin, 0.049);

    Border HLine(Thickness margin, double ink = 0.08) => new()
    {
        Height = 1, Margin = margin, Background = Ink(ink),
    };

    /// <summary>Centres an element vertically, and horizontally on request.</summary>
    static T Centered<T>(T element, bool horizontal = false) where T : FrameworkElement
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        if (horizontal) element.HorizontalAlignment = HorizontalAlignment.Center;
        return element;
    }

    /// <summary>Attaches a tooltip unless the text is empty.</summary>
    static void Tip(FrameworkElement element, string tip)
    {
        if (tip != "") ToolTipService.SetToolTip(element, tip);
    }

    /// <summary>A scroller along one axis: the other axis is disabled, and no tab stop.</summary>
    static ScrollViewer Scroller(bool unbounded) => new()
    {
        HorizontalScrollMode = unbounded ? ScrollMode.Disabled : ScrollMode.Enabled,
        HorizontalScrollBarVisibility = unbounded ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden,
        VerticalScrollMode = unbounded ? ScrollMode.Enabled : ScrollMode.Disabled,
        VerticalScrollBarVisibility = unbounded ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
        IsTabStop = false,
    };

    /// <summary>Detach an element from whatever parent still owns it, before reparenting.</summary>
    static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case Border border:
                border.Child = null;
                break;
            case ContentControl content:
                content.Content = null;
                break;
        }
    }

    /// <summary>Shrinks a templated control's "DeleteButton" part to nothing and takes it out
    /// of the tab order.</summary>
    internal static void HideDeleteButton(DependencyObject parent)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement { Name: "DeleteButton" } delete)
            {
                delete.MaxWidth = 0;
                delete.IsTabStop = false;
                return;
            }
            HideDeleteButton(child);
        }
    }

    /// <summary>The macOS prompt box's own treatment: no border, no fill.</summary>
    void Plain(TextBox box)
    {
        foreach (string state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources["TextControlBackground" + state] = Clear();
            box.Resources["TextControlBorderBrush" + state] = Clear();
            box.Resources["TextControlForeground" + state] = Primary(1);
            // Disabled, not NotEnabled: WinUI's real state key.
            box.Resources["TextControlPlaceholderForeground" + state] = Placeholder();
        }
        box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.BorderThickness = new Thickness(0);
        box.Background = Clear();
        box.Foreground = Primary(1);
        box.PlaceholderForeground = Placeholder();
    }

    Brush Primary(double alpha = 1) => Brush(PrimaryArgb(alpha));
    uint PrimaryArgb(double alpha) => PopBarGlyphs.Argb(alpha * 0.847, dark ? (byte)255 : (byte)0, dark ? (byte)255 : (byte)0, dark ? (byte)255 : (byte)0);
    Brush Secondary() => Brush(dark ? PopBarGlyphs.Argb(0.549, 255, 255, 255) : PopBarGlyphs.Argb(0.498, 0, 0, 0));
    Brush SystemBlue(double alpha = 1) => Brush(PopBarGlyphs.Argb(alpha, 0, dark ? (byte)145 : (byte)136, 255));
    Brush Placeholder() => Brush(dark ? PopBarGlyphs.Argb(0.25, 255, 255, 255) : PopBarGlyphs.Argb(0.25, 0, 0, 0));
    Brush Ink(double alpha = 1) => Brush(InkArgb(alpha));
    uint InkArgb(double alpha) => dark ? PopBarGlyphs.Argb(alpha, 255, 255, 255) : PopBarGlyphs.Argb(alpha, 15, 23, 42);
    Brush White(double alpha = 1) => Brush(PopBarGlyphs.Argb(alpha, 255, 255, 255));
    Brush Clear() => Brush(0x00000000);
    // Links skip the primary ink's 0.847 scaling: the theme's own control hue at full opacity.
    Brush Link() => Brush(dark ? PopBarGlyphs.Argb(1.0, 91, 140, 255) : PopBarGlyphs.Argb(1.0, 37, 99, 235));
    Brush SuggestedBlue() => Brush(PopBarGlyphs.Argb(1.0, 47, 102, 230));
    Brush Brush(uint argb)
    {
        string key = argb.ToString("x8");
        if (!brushes.TryGetValue(key, out Brush? brush))
        {
            brush = new SolidColorBrush(C(argb));
            brushes[key] = brush;
        }
        return brush;
    }

    Border ControlRest(double radius)
    {
        return dark
            ? new Border
            {
                Background = Diagonal(0.085, 0.025),
                BorderBrush = White(0.095),
                BorderThickness = IslandView.CrystalEdge,
                BackgroundSizing = BackgroundSizing.InnerBorderEdge,
                CornerRadius = new CornerRadius(radius),
            }
            : new Border
            {
                Background = Ink(0.045),
                CornerRadius = new CornerRadius(radius),
            };
    }

    Border ControlLit(double radius)
    {
        return dark
            ? new Border
            {
                Background = Diagonal(0.180, 0.07),
                BorderBrush = White(0.2),
                BorderThickness = IslandView.CrystalEdge,
                BackgroundSizing = BackgroundSizing.InnerBorderEdge,
                CornerRadius = new CornerRadius(radius),
            }
            : new Border
            {
                Background = Ink(0.075),
                CornerRadius = new CornerRadius(radius),
            };
    }

    Brush SegmentLit()
    {
        return dark
            ? Vertical(WhiteColor(0.110), WhiteColor(0.055))
            : Ink(0.075);
    }

    Border RowHover(double radius)
    {
        return dark
            ? new Border
            {
                Background = Diagonal(0.040, 0.014),
                BorderBrush = White(0.08),
                BorderThickness = new Thickness(1),
                BackgroundSizing = BackgroundSizing.InnerBorderEdge,
                CornerRadius = new CornerRadius(radius),
            }
            : new Border
            {
                Background = Ink(0.045),
                CornerRadius = new CornerRadius(radius),
            };
    }

    Border RowSelected(double radius)
    {
        return dark
            ? new Border
            {
                Background = Diagonal(0.075, 0.028),
                BorderBrush = SystemBlue(0.28),
                BorderThickness = new Thickness(1),
                BackgroundSizing = BackgroundSizing.InnerBorderEdge,
                CornerRadius = new CornerRadius(radius),
            }
            : new Border
            {
                Background = Ink(0.075),
                CornerRadius = new CornerRadius(radius),
            };
    }

    // Gradient directions: 135deg (topLeading -> bottomTrailing) on the control edge,
    // vertical on the segment light, the 135deg sheen over the apparatus and the 135deg
    // stroke over the framed edge.
    static LinearGradientBrush Diagonal(double from, double to)
    {
        LinearGradientBrush brush = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(from), Offset = 0.0 });
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(to), Offset = 1.0 });
        return brush;
    }

    static LinearGradientBrush Vertical(Windows.UI.Color top, Windows.UI.Color bottom)
    {
        LinearGradientBrush brush = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = top, Offset = 0.0 });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = 1.0 });
        return brush;
    }

    static LinearGradientBrush Sheen()
    {
        LinearGradientBrush brush = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(0.110), Offset = 0.0 });
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(0.040), Offset = 0.5 });
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(0.018), Offset = 1.0 });
        return brush;
    }

    static LinearGradientBrush EdgeStroke()
    {
        LinearGradientBrush brush = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(0.187), Offset = 0.0 });
        brush.GradientStops.Add(new GradientStop { Color = WhiteColor(0.0605), Offset = 1.0 });
        return brush;
    }

    static GradientStop Stop(uint argb, double offset)
        => new() { Color = C(argb), Offset = offset };

    static Windows.UI.Color C(uint argb)
        => Windows.UI.Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>Opaque colours and the pearl tone at 0.82 alpha.</summary>
    static Windows.UI.Color Rgb(byte r, byte g, byte b)
        => Windows.UI.Color.FromArgb(255, r, g, b);
    static Windows.UI.Color Pearl(byte r, byte g, byte b)
        => Windows.UI.Color.FromArgb((byte)Math.Round(0.82 * 255.0), r, g, b);

    static Windows.UI.Color WhiteColor(double alpha)
        => Windows.UI.Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255);
}
