/*
 * Renders the flying capture chip as BGRA pixels and supplies the image helpers its flight uses.
 * Chip composites layers in premultiplied doubles using signed distances from Distance, turned
 * into antialiased fills by Coverage and into outlines by Stroke, then quantizes the result to
 * bytes. Half and Scale resample an existing Pixels image. Round works on a caller's buffer in
 * place and sets alpha from the same distance field. ChipSize derives the chip's pixel dimensions
 * from CaptureFly.ChipWidth and ChipHeight, and Chip uses it for its canvas.
 */
namespace Talvelor.Shell.Core.Native;

// the art of the flying capture chip: the chip itself, drawn from its title,
// subtitle and icon, and the resampling and rounding the flight uses

public readonly record struct CaptureFlyChip(double X, double Y, double Scale, double Opacity)
{
    public double X { get; init; } = X;
    public double Y { get; init; } = Y;
    public double Scale { get; init; } = Scale;
    public double Opacity { get; init; } = Opacity;
}

public static class CaptureFlyArt
{
    /// <summary>
    /// Layout sizes are in unscaled units; Chip multiplies IconLeft, IconSize and IconRadius by its
    /// scale argument.
    /// </summary>
    public const double IconLeft = 7, IconSize = 20, IconRadius = 6, Spacing = 7,
        Trailing = 9, TitleSize = 10.5, SubtitleSize = 8.5, LineGap = 1, TextLeft = 34,
        TextWidth = 81;
    public const double TitleAlpha = 0.92, SubtitleAlpha = 0.48;

    // cuts rounded corners into the pixels in place, with a faint light rim along
    // the cut edge
    public static void Round(Span<byte> bgra, int w, int h, double radius, double edge, int stride = 0)
    {
        stride = stride > 0 ? stride : w * 4;
        // The radius is capped at half the shorter side: a 40×20 image allows at most 10.
        radius = Math.Clamp(radius, 0, Math.Min(w, h) / 2.0);

        // Band is the depth of rows and columns a corner can touch. A radius of 6 with an edge of
        // 1 gives ceil(7) = 7.
        var band = (int)Math.Ceiling(Math.Max(radius, edge) + 1);
        for (var y = 0; y < h; y++)
        {
            var row = y * stride;
            var inBand = y < band || y >= h - band;
            for (var x = 0; x < w; x++)
            {
                var o = row + x * 4;
                // between the corner arcs nothing is cut; only the band rows need the
                // dish at all, and then only the edge strips of the run
                if (!inBand && x >= band && x < w - band)
                {
                    var run = w - 2 * band;
                    for (var i = 0; i < run; i++)
                        bgra[o + i * 4 + 3] = 255;
                    // The run was handled in one pass, so x jumps to its last pixel before the
                    // loop's increment.
                    x += run - 1;
                    continue;
                }

                var d = Distance(x + 0.5, y + 0.5, 0, 0, w, h, radius);
                var keep = Math.Clamp(0.5 - d, 0, 1);
                // Rim is the coverage lost by shifting the shape inward by edge. With edge 1, a
                // pixel at d = -1 keeps 1 and gets a rim of 0.5, so each channel moves 8% toward
                // 255.
                var rim = keep - Math.Clamp(0.5 - (d + edge), 0, 1);

                for (var c = 0; c < 3; c++)
                    bgra[o + c] = (byte)Math.Round(bgra[o + c] * keep + 0.16 * rim * (255 - bgra[o + c]));
                bgra[o + 3] = (byte)Math.Round(keep * 255);
            }
        }
    }

    public static Pixels Chip(double scale, byte[] title, byte[] subtitle, Pixels icon)
    {
        // The canvas is w×h, and both text masks are indexed as y*w+x, so each must hold at least
        // w*h bytes.
        var (w, h) = ChipSize(scale);

        var art = new double[w * h * 4];
        var stroke = scale;
        var iconX = IconLeft * scale;
        var iconY = 6 * scale;
        var iconSize = IconSize * scale;
        var iconRadius = IconRadius * scale;

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var px = x + 0.5;
                var py = y + 0.5;
                var o = (y * w + x) * 4;
                // The radius h/2 makes the body a pill with fully round ends.
                var body = Distance(px, py, 0, 0, w, h, h / 2.0);

                // The resting surface is only a faint glass wash, fading from the
                // upper left to the lower right.
                var fade = Math.Clamp((px * w + py * h) / ((double)w * w + (double)h * h), 0, 1);
                White(art, o, Coverage(body) * (0.11 - 0.075 * fade));

                var emblem = Distance(px, py, iconX, iconY, iconSize, iconSize, iconRadius);
                var clean = Coverage(emblem);
                if (clean > 0)
                {
                    if (icon is not null)
                    {
                        // The icon is read one source pixel per chip pixel and is not resized
                        // here. Only its part inside the rounded emblem and within its Width and
                        // Height appears.
                        var sx = (int)Math.Floor(px - iconX);
                        var sy = (int)Math.Floor(py - iconY);
                        if (sx >= 0 && sy >= 0 && sx < icon.Width && sy < icon.Height)
                        {
                            var p = (sy * icon.Width + sx) * 4;
                            Over(art, o,
                                icon.Bgra[p] / 255.0 * clean,
                                icon.Bgra[p + 1] / 255.0 * clean,
                                icon.Bgra[p + 2] / 255.0 * clean,
                                icon.Bgra[p + 3] / 255.0 * clean);
                        }
                    }
                    else
                        White(art, o, 0.08 * clean);
                }

                // Layers go down in order: body wash, icon, emblem outline, title, subtitle, then
                // the body outline on top.
                White(art, o, 0.16 * Stroke(emblem, stroke));
                if (title is not null)
                    White(art, o, TitleAlpha * title[y * w + x] / 255);
                if (subtitle is not null)
                    White(art, o, SubtitleAlpha * subtitle[y * w + x] / 255);
                White(art, o, 0.10 * Stroke(body, stroke));
            }
        }

        var bgra = new byte[w * h * 4];
        for (var i = 0; i < bgra.Length; i++)
            bgra[i] = (byte)Math.Round(Math.Clamp(art[i], 0, 1) * 255);
        return new Pixels(w, h, bgra);
    }

    public static Pixels Half(Pixels image)
    {
        // Odd sizes floor, so a trailing odd row or column is dropped. A one-pixel side stays 1,
        // and the Math.Min calls reuse its only pixel.
        var w = Math.Max(1, image.Width / 2);
        var h = Math.Max(1, image.Height / 2);
        var bgra = new byte[w * h * 4];
        var rowB = image.Width * 4;

        for (var y = 0; y < h; y++)
        {
            var top = Math.Min(2 * y, image.Height - 1) * rowB;
            var bottom = Math.Min(2 * y + 1, image.Height - 1) * rowB;
            for (var x = 0; x < w; x++)
            {
                var left = Math.Min(2 * x, image.Width - 1) * 4;
                var right = Math.Min(2 * x + 1, image.Width - 1) * 4;
                var o = (y * w + x) * 4;
                for (var c = 0; c < 4; c++)
                    bgra[o + c] = (byte)((image.Bgra[top + left + c] + image.Bgra[top + right + c]
                                          + image.Bgra[bottom + left + c]
                                          + image.Bgra[bottom + right + c] + 2) / 4);
            }
        }

        return new Pixels(w, h, bgra);
    }

    public static (int W, int H) ChipSize(double scale) =>
        ((int)Math.Round(CaptureFly.ChipWidth * scale),
         (int)Math.Round(CaptureFly.ChipHeight * scale));

    // bilinear
    public static Pixels Scale(Pixels art, int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        var bgra = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            // Pixel centres are mapped onto source centres. Halving a width of 4 gives u = 0.5 for
            // x = 0, which blends columns 0 and 1 equally.
            var v = Math.Clamp((y + 0.5) * art.Height / h - 0.5, 0, art.Height - 1);
            var v0 = (int)v;
            var v1 = Math.Min(v0 + 1, art.Height - 1);
            var fv = v - v0;
            for (var x = 0; x < w; x++)
            {
                var u = Math.Clamp((x + 0.5) * art.Width / w - 0.5, 0, art.Width - 1);
                var u0 = (int)u;
                var u1 = Math.Min(u0 + 1, art.Width - 1);
                var fu = u - u0;
                for (var c = 0; c < 4; c++)
                {
                    var top = art[u0, v0, c] * (1 - fu) + art[u1, v0, c] * fu;
                    var bottom = art[u0, v1, c] * (1 - fu) + art[u1, v1, c] * fu;
                    bgra[(y * w + x) * 4 + c] = (byte)Math.Round(top * (1 - fv) + bottom * fv);
                }
            }
        }

        return new Pixels(w, h, bgra);
    }

    // signed distance to a rounded box
    public static double Distance(
        double px, double py, double x, double y, double w, double h, double r)
    {
        var qx = Math.Abs(px - (x + w / 2)) - (w / 2 - r);
        var qy = Math.Abs(py - (y + h / 2)) - (h / 2 - r);
        var outsideX = Math.Max(qx, 0);
        var outsideY = Math.Max(qy, 0);
        // The result is negative inside and zero on the outline. For a 20×20 box with r = 0, the
        // centre gives -10.
        return Math.Sqrt(outsideX * outsideX + outsideY * outsideY) + Math.Min(Math.Max(qx, qy), 0) - r;
    }

    /// <summary>
    /// A pixel whose centre lies on the outline gets 0.5 coverage, and one half a pixel inside gets
    /// full coverage.
    /// </summary>
    static double Coverage(double d) => Math.Clamp(0.5 - d, 0, 1);
    static double Stroke(double d, double width) =>
        Math.Clamp((width / 2) + 0.5 - Math.Abs(d), 0, 1);
    static void White(double[] art, int o, double alpha) => Over(art, o, alpha, alpha, alpha, alpha);

    static void Over(double[] art, int o, double b, double g, double r, double a)
    {
        // A fully transparent source would leave the pixel unchanged, so it is skipped.
        if (a <= 0)
            return;
        // This is source-over on premultiplied values: the source's colour channels must already
        // be multiplied by a.
        art[o] = b + art[o] * (1 - a);
        art[o + 1] = g + art[o + 1] * (1 - a);
        art[o + 2] = r + art[o + 2] * (1 - a);
        art[o + 3] = a + art[o + 3] * (1 - a);
    }
}
