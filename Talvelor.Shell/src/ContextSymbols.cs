/*
 * Builds the shell's header and status icons, either from vector outlines or from icon-font
 * glyphs. An "sf:" key is stripped of its prefix and looked up in Forms first. A hit is stroked
 * and filled on a 24 px canvas that a Viewbox scales to the symbol's size at the requested points.
 * A miss becomes a FontIcon glyph, boxed by the Images table. Every size is kept in pt at 12 pt
 * and scaled linearly, so layout boxes and drawings agree. Crystal and Badged layer gradient
 * brushes, ellipses and either a spinner or a warning mark into status tiles and corner badges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Talvelor.Shell.Core.Native;
using UIColor = Windows.UI.Color;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Talvelor.Shell;

// Header glyphs drawn from vector outlines on a 24 x 24 grid. A symbol without a recorded
// outline falls back to its Segoe Fluent counterpart.
internal static class ContextSymbols
{
    // Stroke weight the header images are drawn with, as a share of each outline's own stroke.
    public const double Regular = 0.68;

    /// <summary>
    /// Comma-separated families act as a fallback chain: the second is used for glyphs the first
    /// cannot supply.
    /// </summary>
    private static readonly FontFamily Fluent = new("Segoe Fluent Icons,Segoe MDL2 Assets");

    // The outline a header icon key is drawn with, or null when it has none.
    public static string? For(string icon) => icon switch
    {
        "sf:text.alignleft" or "" => "text.alignleft",
        "sf:doc" or "status:loading" or "status:failed" => "doc.fill",
        "sf:bubble" => "text.bubble",
        "sf:safari" => "safari",
        "sf:link" => "link",
        "sf:macwindow" => "macwindow",
        "sf:folder" => "folder",
        _ => null,
    };

    /// <summary>
    /// At12 is the drawn square in pt at 12 pt. Line and Fill are path data on the 24 px grid, and
    /// an empty string skips that layer. Stroke is measured in grid units, so it scales with the
    /// Viewbox. Several entries pass Advance and Tall positionally.
    /// </summary>
    private readonly record struct Form(
        double At12,
        string Line,
        double Stroke,
        string Fill,
        // The symbol's horizontal advance and vertical body, in pt at 12 pt. The image box
        // follows these rather than the outline's own square.
        double Advance = 0,
        double Tall = 0);

    internal static (double width, double height) ImageSize(string symbol, double points)
    {
        // Outlines take precedence over the font-glyph table, matching the order Symbol uses.
        if (!Forms.TryGetValue(symbol, out var form))
        {
            // Unlisted glyphs get a 14.4 pt square; at 18 pt that is 21.6 x 21.6. Listed ones
            // scale the same way, so "star" at 18 pt is (16, 15) x 1.5 = (24, 22.5).
            var (w, h) = Images.GetValueOrDefault(symbol, (14.4, 14.4));
            return (w * points / 12, h * points / 12);
        }

        // A zero Advance or Tall falls back to the drawn square. "doc.fill" at 12 pt is therefore
        // 15.5 x 15.5, while "text.alignleft" gives (15, 13).
        var advance = form.Advance > 0 ? form.Advance : form.At12;
        var tall = form.Tall > 0 ? form.Tall : form.At12;
        return (advance * points / 12, tall * points / 12);
    }

    public static bool Has(string symbol) => Forms.ContainsKey(symbol);

    // Strokes the outline with round caps and joins and fills its solid parts, scaled so the
    // 24 px grid spans the symbol's size at the given points.
    public static FrameworkElement Draw(string symbol, double points, Brush ink, double weight = 1)
    {
        // The indexer throws KeyNotFoundException for keys without an outline, so callers should
        // check Has first.
        var form = Forms[symbol];
        // The canvas fixes the 24 px coordinate space the path data is written in. The Viewbox
        // below maps it onto the target size.
        var canvas = new Canvas { Width = 24, Height = 24 };
        if (form.Line != "")
        {
            // The stroke is in grid units and shrinks with the Viewbox. "text.alignleft" at 12 pt
            // is 14.7 px wide, a scale of about 0.61, so its 2.53 stroke draws at about 1.55 px at
            // weight 1.
            canvas.Children.Add(new Path
            {
                Data = PopBarView.Geometry(form.Line),
                Stroke = ink,
                StrokeThickness = form.Stroke * weight,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            });
        }
        // The fill path is added after the stroke so it paints on top. Entries such as "bolt.fill"
        // give the same outline to both, so the stroke only widens the filled edge.
        if (form.Fill != "")
        {
            canvas.Children.Add(new Path { Data = PopBarView.Geometry(form.Fill), Fill = ink });
        }
        // The Viewbox is square even when Advance or Tall differ; InRow and Image centre it in
        // those other boxes.
        var size = form.At12 * points / 12;
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Child = canvas,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // The drawn symbol centred in its advance and in a row of the given height.
    public static FrameworkElement InRow(string symbol, double points, double height, Brush ink)
    {
        var form = Forms[symbol];
        var drawn = Draw(symbol, points, ink);
        var size = form.At12 * points / 12;
        // Example: "link" at 12 pt has size 14 and advance 16, so there is 1 px on each side. In a
        // 20 px row it gets 3 px above and below.
        var advance = form.Advance > 0 ? form.Advance * points / 12 : size;
        // Where the drawing is larger than its advance or row the margins go negative.
        // "arrow.up.forward" at 12 pt gets -4.75 per side, so layout reserves only the advance and
        // the drawing spreads evenly past it. InRow draws at weight 1, not Regular.
        drawn.Margin = new Thickness((advance - size) / 2, (height - size) / 2, (advance - size) / 2, (height - size) / 2);
        return drawn;
    }

    // The symbol at Regular weight, centred in its image box.
    public static FrameworkElement Image(string symbol, double points, Brush ink)
    {
        // The Viewbox is wrapped in a Canvas, so Paint cannot reach the result of this method.
        var drawn = Draw(symbol, points, ink, Regular);
        var size = Forms[symbol].At12 * points / 12;
        var (width, height) = ImageSize(symbol, points);
        var box = new Canvas { Width = width, Height = height, IsHitTestVisible = false };
        // The offsets are negative when the drawing outgrows its box. "arrow.up.forward" at 12 pt
        // sits at (-4.75, -5.25) in a 12 x 11 box, and Canvas does not clip by default.
        Canvas.SetLeft(drawn, (width - size) / 2);
        Canvas.SetTop(drawn, (height - size) / 2);
        box.Children.Add(drawn);
        return box;
    }

    // `failed` swaps the spinner for the solid warning triangle.
    public static Border Crystal(double size, bool failed, Brush sheen, Brush rim, Brush well, Brush wellRim, Brush mark)
    {
        // The disc is added to the Grid first, so the spinner or triangle renders over it. Both
        // are centred in the tile.
        var disc = new Ellipse { Width = 14, Height = 14, Fill = well, Stroke = wellRim, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement indicator = failed
            ? Solid(SolidWarning, 11, mark)
            : Spinner(13.4, mark);
        indicator.HorizontalAlignment = HorizontalAlignment.Center;
        indicator.VerticalAlignment = VerticalAlignment.Center;

        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(6),
            Background = sheen,
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            BorderBrush = rim,
            BorderThickness = new Thickness(1),
            Child = new Grid
            {
                Children = { disc, indicator }
            },
        };
    }

    /// <summary>
    /// Resolves the brushes for the light or dark theme and delegates to the overload above. The
    /// sheen gradient is the same in both themes; the rim and the well tint change.
    /// </summary>
    public static Border Crystal(double size, bool failed, bool light)
    {
        // Local helpers pick the theme variant of each tone. Only alpha varies per call.
        UIColor Yellow(double alpha) => light ? Argb(alpha, 255, 204, 0) : Argb(alpha, 255, 214, 0);
        UIColor Ink(double alpha) => light ? Argb(alpha, 15, 23, 42) : Argb(alpha, 255, 255, 255);

        return Crystal(
            size,
            failed,
            Gradient(Argb(.20, 255, 255, 255), Argb(.055, 255, 255, 255), Argb(.10, 0, 0, 0)),
            light ? Gradient(Ink(.16), Ink(.08)) : Gradient(Ink(.34), Ink(.12)),
            new SolidColorBrush(failed ? Yellow(.13) : Ink(.13)),
            new SolidColorBrush(Ink(.20)),
            new SolidColorBrush(failed ? Yellow(.95) : Ink(1)));
    }

    // The filled warning triangle with its exclamation mark.
    const string SolidWarning = "M9.739 4.466 L2.639 16.966 A2.6 2.6 0 0 0 4.9 20.85 H19.1 A2.6 2.6 0 0 0 21.361 16.966 L14.261 4.466 A2.6 2.6 0 0 0 9.739 4.466 Z M10.65 10.05 A1.35 1.35 0 0 1 13.35 10.05 V13.35 A1.35 1.35 0 0 1 10.65 13.35 Z M13.4 17 A1.4 1.4 0 1 1 10.6 17 A1.4 1.4 0 1 1 13.4 17 Z";

    // A rounded rectangle inside the 24 px frame.
    const string Frame = "M4.2 3.35 H19.8 A3.2 3.2 0 0 1 23 6.55 V17.45 A3.2 3.2 0 0 1 19.8 20.65 H4.2 A3.2 3.2 0 0 1 1 17.45 V6.55 A3.2 3.2 0 0 1 4.2 3.35 Z ";

    public static FrameworkElement? Symbol(string icon, double points, Brush ink)
    {
        // Only "sf:" keys produce an element. Any other key, including the empty one that For
        // accepts, returns null here.
        if (!icon.StartsWith("sf:", StringComparison.Ordinal)) return null;
        var symbol = icon[3..];
        // A key in Forms returns the vector Image; otherwise the font glyph is looked up with its
        // prefix still attached.
        if (Has(symbol)) return Image(symbol, points, ink);
        if (SmartBar.Glyph(icon) is { Length: > 0 } glyph)
        {
            // The grid takes its size from the Images table, or the 14.4 pt default, using the
            // stripped name. "sf:star" at 12 pt is therefore a 16 x 15 grid.
            var (fw, fh) = ImageSize(symbol, points);
            return new Grid
            {
                Width = fw,
                Height = fh,
                Children =
                {
                    new FontIcon
                    {
                        // The FontIcon is sized by points alone and centred, so the grid's box,
                        // not the glyph, sets the layout footprint.
                        Glyph = glyph,
                        FontFamily = Fluent,
                        FontSize = points,
                        Foreground = ink,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
        }
        // Null here means neither an outline nor a non-empty glyph exists for the key.
        return null;
    }

    // Re-tints a drawn symbol in place: every stroked or filled path takes the new ink.
    public static void Paint(FrameworkElement symbol, Brush ink)
    {
        // Only a Viewbox holding a Canvas, as Draw, InRow and Solid return, is recoloured. Image
        // and Symbol return a Canvas or a Grid, so this method changes nothing for them.
        if (symbol is not Viewbox { Child: Canvas canvas }) return;
        foreach (var path in canvas.Children.OfType<Path>())
        {
            // The null checks keep stroke-only paths unfilled and fill-only paths unstroked.
            if (path.Stroke != null) path.Stroke = ink;
            if (path.Fill != null) path.Fill = ink;
        }
    }

    /// <summary>
    /// Unlike Draw, size is the final pixel size, with no points scaling and no stroke layer.
    /// </summary>
    public static Viewbox Solid(string data, double size, Brush ink)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path { Data = PopBarView.Geometry(data), Fill = ink });
        return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = canvas, IsHitTestVisible = false };
    }

    /// <summary>
    /// Keys are outline names without the "sf:" prefix. Values are At12, stroke path, stroke
    /// weight, fill path, then the optional Advance and Tall.
    /// </summary>
    private static readonly Dictionary<string, Form> Forms = new()
    {
        ["text.alignleft"] = new(14.7, "M2 4.37 H22 M2 9.46 H14 M2 14.54 H22 M2 19.63 H14", 2.53, "",
            Advance: 15, Tall: 13),
        // A speech balloon with two text bars.
        ["text.bubble"] = new(16, "M6 2.6 H18 A4 4 0 0 1 22 6.6 V12.2 A4 4 0 0 1 18 16.2 H11.5 L7.2 20.2 A0.6 0.6 0 0 1 6.2 19.8 V16.2 H6 A4 4 0 0 1 2 12.2 V6.6 A4 4 0 0 1 6 2.6 Z M7.5 7.2 H16.5 M7.5 11.4 H13.5", 2.3, ""),
        ["safari"] = new(13.75, "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 Z", 2.7, "M16.8 7.2 L13.6 13.6 L7.2 16.8 L10.4 10.4 Z", 14, 14),
        ["link"] = new(14, "M10 13 A5 5 0 0 0 17.54 13.54 L20.54 10.54 A5 5 0 0 0 13.47 3.47 L11.75 5.18 M14 11 A5 5 0 0 0 6.46 10.46 L3.46 13.46 A5 5 0 0 0 10.53 20.53 L12.24 18.82", 2.66, "",
            Advance: 16, Tall: 16),
        // A page: the dog-eared sheet inked solid.
        ["doc.fill"] = new(15.5, "", 0,
            "M6.5 2 H12.5 V8 A2 2 0 0 0 14.5 10 H20 V19.5 A2.5 2.5 0 0 1 17.5 22 H6.5 A2.5 2.5 0 0 1 4 19.5 V4.5 A2.5 2.5 0 0 1 6.5 2 Z M14.5 2.6 L19.4 8 H15 A0.5 0.5 0 0 1 14.5 7.5 Z"),
        // A window: a rounded frame and three title-bar dots.
        ["macwindow"] = new(15.9, "M5.5 4.2 H18.5 A3.5 3.5 0 0 1 22 7.7 V16.3 A3.5 3.5 0 0 1 18.5 19.8 H5.5 A3.5 3.5 0 0 1 2 16.3 V7.7 A3.5 3.5 0 0 1 5.5 4.2 Z M6.2 9 H6.21 M9.6 9 H9.61 M13 9 H13.01", 2.34, "",
            Advance: 17, Tall: 13),
        // A folder with a tab on the left and a rule through its flap.
        ["folder"] = new(16, "M4.5 4.25 H8.9 A2 2 0 0 1 10.5 5 L11.4 6.2 A2 2 0 0 0 13 7 H19.5 A2.5 2.5 0 0 1 22 9.5 V17.25 A2.5 2.5 0 0 1 19.5 19.75 H4.5 A2.5 2.5 0 0 1 2 17.25 V6.75 A2.5 2.5 0 0 1 4.5 4.25 Z M6 11 H18", 2.32, "",
            Advance: 17, Tall: 13),
        ["arrow.up.forward"] = new(21.5, "M10.5 7 H17 V13.5 M7 17 L17 7", 1.73, "",
            Advance: 12, Tall: 11),
        ["doc.on.doc"] = new(16.8, "M8 8 V4 A2 2 0 0 1 10 2 H16.5 L21 6.5 V16 A2 2 0 0 1 19 18 H15 M5 8 H11 L15 12 V20 A2 2 0 0 1 13 22 H5 A2 2 0 0 1 3 20 V10 A2 2 0 0 1 5 8 Z", 2.2, "",
            Advance: 15, Tall: 17),
        // A framed scene: mountains and a sun.
        ["photo"] = new(16.15, "", 0, Frame +
            "M4.3 5.65 H19.7 A1 1 0 0 1 20.7 6.65 V16 L15.8 11 A1.2 1.2 0 0 0 14.1 11 L10.2 14.9 L8.7 13.3 A1.2 1.2 0 0 0 7 13.3 L3.3 17 V6.65 A1 1 0 0 1 4.3 5.65 Z M10.9 9.4 A2.1 2.1 0 1 1 6.7 9.4 A2.1 2.1 0 1 1 10.9 9.4 Z", 17, 13),
        ["play.rectangle"] = new(15.8, "", 0, Frame +
            "M4.3 5.65 H19.7 A1 1 0 0 1 20.7 6.65 V17.35 A1 1 0 0 1 19.7 18.35 H4.3 A1 1 0 0 1 3.3 17.35 V6.65 A1 1 0 0 1 4.3 5.65 Z M9.9 8.5 L16.4 12 L9.9 15.5 Z", 17, 13),
        ["doc"] = new(14.06, "M6 2 H14 L20 8 V20 A2 2 0 0 1 18 22 H6 A2 2 0 0 1 4 20 V4 A2 2 0 0 1 6 2 Z M14 2 V6 A2 2 0 0 0 16 8 H20", 2.64, "",
            Advance: 13, Tall: 15),
        ["exclamationmark.triangle.fill"] = new(15, "", 0, SolidWarning),
        // A cog with a clear centre.
        ["gearshape"] = new(13.05,
            "M9.53 4.81 L10.27 1.08 L13.73 1.08 L14.47 4.81 A7.6 7.6 0 0 1 15.33 5.17 L18.5 3.05 L20.95 5.5 L18.83 8.67 A7.6 7.6 0 0 1 19.19 9.53 L22.92 10.27 L22.92 13.73 L19.19 14.47 A7.6 7.6 0 0 1 18.83 15.33 L20.95 18.5 L18.5 20.95 L15.33 18.83 A7.6 7.6 0 0 1 14.47 19.19 L13.73 22.92 L10.27 22.92 L9.53 19.19 A7.6 7.6 0 0 1 8.67 18.83 L5.5 20.95 L3.05 18.5 L5.17 15.33 A7.6 7.6 0 0 1 4.81 14.47 L1.08 13.73 L1.08 10.27 L4.81 9.53 A7.6 7.6 0 0 1 5.17 8.67 L3.05 5.5 L5.5 3.05 L8.67 5.17 A7.6 7.6 0 0 1 9.53 4.81 Z M15.19 12 A3.19 3.19 0 1 1 8.81 12 A3.19 3.19 0 1 1 15.19 12 Z", 2.76, "", 15, 15),
        ["paperplane"] = new(13.95, "M14.54 21.69 A0.5 0.5 0 0 0 15.47 21.66 L21.97 2.66 A0.5 0.5 0 0 0 21.34 2.03 L2.34 8.53 A0.5 0.5 0 0 0 2.31 9.47 L10.24 12.65 A2 2 0 0 1 11.35 13.76 Z M21.85 2.15 L10.91 13.09", 2.56, "", 15, 15),

        ["bolt.fill"] = new(16.25, "M15.4 2.2 L6.7 13.4 H11.9 L8.6 21.8 L17.7 10.6 H12.5 Z", 1.4,
            "M15.4 2.2 L6.7 13.4 H11.9 L8.6 21.8 L17.7 10.6 H12.5 Z", 12),
        // The wand stroked, its three stars filled.
        ["wand.and.stars"] = new(14.95, "M7.4 7.9 L20.9 20.35", 2.2,
            "M16.63 2.55 Q17.29 5.55 20.52 6.16 Q17.29 6.77 16.63 9.77 Q15.97 6.77 12.74 6.16 Q15.97 5.55 16.63 2.55 Z M4.87 12.19 Q5.36 14.41 7.74 14.87 Q5.36 15.33 4.87 17.55 Q4.38 15.33 2 14.87 Q4.38 14.41 4.87 12.19 Z M8.29 16.81 Q8.6 18.27 10.14 18.57 Q8.6 18.87 8.29 20.33 Q7.98 18.87 6.44 18.57 Q7.98 18.27 8.29 16.81 Z", 15.7),
        ["safari.fill"] = new(15.51, "", 0,
            "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 Z M16.8 7.2 L13.6 13.6 L7.2 16.8 L10.4 10.4 Z M13.2 12 A1.2 1.2 0 1 1 10.8 12 A1.2 1.2 0 1 1 13.2 12 Z", 14.8),
        ["chevron.left.forwardslash.chevron.right"] = new(19.2, "M7 7.5 L2.5 12 L7 16.5 M17 7.5 L21.5 12 L17 16.5 M13.7 5.6 L10.3 18.4", 2, "",
            Advance: 20.3),
        // A mortarboard with its tassel.
        ["graduationcap.fill"] = new(17.32, "M12 2.7 L22.2 7.35 L12 12 L1.8 7.35 Z M4.6 9.2 V18", 1.6,
            "M12 2.7 L22.2 7.35 L12 12 L1.8 7.35 Z M13.3 7.35 A1.3 1.3 0 1 1 10.7 7.35 A1.3 1.3 0 1 1 13.3 7.35 Z M6.3 11 L12 13.6 L17.7 11 V16.2 Q17.7 18.7 12 18.7 Q6.3 18.7 6.3 16.2 Z M4.6 16.8 A1.1 1.1 0 0 1 5.7 17.9 V21 A1.1 1.1 0 0 1 3.5 21 V17.9 A1.1 1.1 0 0 1 4.6 16.8 Z",
            Advance: 19.4),
    };

    // Image boxes, in pt at 12 pt, for symbols drawn from the icon font.
    private static readonly Dictionary<string, (double Width, double Height)> Images = new()
    {
        ["star"] = (16, 15), ["star.slash"] = (16, 15),
        ["trash"] = (14, 16), ["trash.fill"] = (14, 16),
        ["play.fill"] = (11, 12),
        ["terminal"] = (17, 13), ["sparkles"] = (13, 16), ["pencil"] = (13, 12),
        ["xmark.circle"] = (14, 14), ["xmark.octagon"] = (16, 14),
        ["plus.circle"] = (14, 14), ["plus"] = (13, 12),
        ["at"] = (15, 15), ["arrow.triangle.branch"] = (14, 13),
        ["waveform"] = (14, 15), ["list.bullet"] = (15, 11), ["bubble"] = (16, 15),
        ["app"] = (14, 13), ["clipboard"] = (13, 17),
        ["globe"] = (14, 14), ["book"] = (17, 13), ["translate"] = (22, 16),
        ["doc.text"] = (13, 15), ["magnifyingglass"] = (15, 14),
        ["house"] = (17, 15), ["clock"] = (14, 14),
        ["keyboard"] = (18, 12), ["mic"] = (13, 15), ["camera"] = (18, 14),
        ["text.quote"] = (15, 13), ["scribble.variable"] = (15, 15),
        ["bubble.left.and.text.bubble.right"] = (20, 16), ["square.and.arrow.up"] = (14, 17),
        ["arrow.clockwise"] = (13, 15),
        ["power"] = (14, 15),
        ["star.fill"] = (16, 15),
        ["heart"] = (15, 13),
        ["pin"] = (15, 16),
        ["message"] = (16, 14), ["envelope"] = (18, 13), ["person"] = (14, 13),
        ["calendar"] = (15, 13), ["lightbulb"] = (11, 16), ["bolt"] = (12, 16), ["cpu"] = (15, 14),
        ["brain"] = (18, 15),
        ["character"] = (11, 11),
    };

    /// <summary>
    /// Alpha runs from 0 to 1 and is rounded to a byte. For example, .34 gives 86.7, which becomes
    /// 87, and .20 gives exactly 51.
    /// </summary>
    private static UIColor Argb(double alpha, byte r, byte g, byte b) =>
        UIColor.FromArgb((byte)Math.Round(alpha * 255), r, g, b);

    private static LinearGradientBrush Gradient(params UIColor[] colors)
    {
        // The gradient runs diagonally from the top-left to the bottom-right of the filled
        // element.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        for (var i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop { Color = colors[i], Offset = (double)i / (colors.Length - 1) });
        return brush;
    }

    public static Grid Badged(FrameworkElement icon, string badge, Brush glass, Brush spinner)
    {
        // Only the exact string "loading" selects the spinner. Any other badge shows the warning
        // tint and "!".
        var loading = badge == "loading";
        // The -2 right and bottom margins push the 10 px badge 2 px past the icon's corner.
        var indicator = new Grid { Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -2, -2) };
        indicator.Children.Add(new Ellipse { Fill = glass });
        // The glass ellipse below gives the badge a base; this gradient ellipse with its thin rim
        // lies over it, and the mark is added last, on top.
        indicator.Children.Add(new Ellipse { Fill = Gradient(Argb(.26, 255, 255, 255), loading ? Argb(.14, 0, 145, 255) : Argb(.14, 255, 214, 0), Argb(.16, 0, 0, 0)), Stroke = new SolidColorBrush(Argb(.34, 255, 255, 255)), StrokeThickness = .7 });
        FrameworkElement mark = loading ? Spinner(9, spinner) : new TextBlock { Text = "!", FontSize = 6, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Argb(.96, 255, 214, 0)) };
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        indicator.Children.Add(mark);

        // Both children fill the same 20 x 20 cell; the badge is last, so it draws over the icon.
        return new Grid { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Bottom, Children = { icon, indicator } };
    }

    /// <summary>
    /// The minimum sizes match Width and Height, because a MinWidth or MinHeight above the set size
    /// would otherwise win in layout. IsActive starts the animation at once.
    /// </summary>
    private static ProgressRing Spinner(double size, Brush ink) => new()
    {
        IsActive = true, Width = size, Height = size, MinWidth = size, MinHeight = size,
        Foreground = ink
    };
}
