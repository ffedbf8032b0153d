namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The guide's art: the arrow that glides to the target and the hint bubble under it,
/// premultiplied BGRA as a layered window takes it. Sizes are dips times the display's scale.
/// </summary>
public static class GuideArt
{
    /// <summary>Room around the arrow for its outline; the tip sits this far in from the corner.</summary>
    public const double Pad = 4, Outline = 1.5;
    public const double BubblePadX = 10, BubblePadY = 7, BubbleRadius = 8, BubbleGap = 8;

    // The pointer shape, pointing up and left from its tip at 0, 0, in dips.
    private static readonly (double X, double Y)[] Shape =
        [(0, 0), (0, 25.5), (6.75, 19.5), (11.25, 30), (15, 28.5), (10.5, 18.3), (18.75, 18.3)];
    private const double ShapeWidth = 18.75, ShapeHeight = 30;

    public static int Px(double dip, double scale) => (int)Math.Round(dip * scale);

    /// <summary>Where the arrow's tip is in its image.</summary>
    public static (int X, int Y) ArrowTip(double scale) => (Px(Pad, scale), Px(Pad, scale));

    /// <summary>A blue pointer with a white outline.</summary>
    public static Pixels Arrow(double scale)
    {
        var w = Px(ShapeWidth + 2 * Pad, scale);
        var h = Px(ShapeHeight + 2 * Pad, scale);
        var (tipX, tipY) = ArrowTip(scale);
        var outline = Outline * scale;
        var bgra = new byte[w * h * 4];
        Span<double> px = stackalloc double[4];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var d = Distance((x + 0.5 - tipX) / scale, (y + 0.5 - tipY) / scale) * scale;
                var shape = Math.Clamp(0.5 - d, 0, 1);
                if (shape <= 0) continue;
                px.Clear();
                HudArt.Over(px, 0xFFFFFF, shape);
                HudArt.Over(px, 0x0A84FF, Math.Clamp(0.5 - (d + outline), 0, 1));
                var o = (y * w + x) * 4;
                for (var c = 0; c < 4; c++) bgra[o + c] = (byte)Math.Round(Math.Clamp(px[c], 0, 1) * 255);
            }
        }
        return new Pixels(w, h, bgra);
    }

    public static (int Width, int Height) BubbleSize(int textWidth, int lineHeight, double scale) =>
        (textWidth + 2 * Px(BubblePadX, scale), lineHeight + 2 * Px(BubblePadY, scale));

    public static (int X, int Y) BubbleText(double scale) => (Px(BubblePadX, scale), Px(BubblePadY, scale));

    /// <summary>
    /// The bubble's top-left: centred under the arrow at the target, above it when the work area
    /// has no room below, and kept inside the work area.
    /// </summary>
    public static (int X, int Y) BubbleAt(int toX, int toY, int width, int height, WmRect work, double scale)
    {
        var x = toX - width / 2;
        var y = toY + Px(ShapeHeight + BubbleGap, scale);
        if (y + height > work.Y + work.Height) y = toY - Px(BubbleGap, scale) - height;
        x = Math.Clamp(x, work.X, Math.Max(work.X, work.X + work.Width - width));
        y = Math.Clamp(y, work.Y, Math.Max(work.Y, work.Y + work.Height - height));
        return (x, y);
    }

    /// <summary>A dark rounded card with white text and a faint light rim; alpha is the text's
    /// coverage, one byte per pixel at y * width + x.</summary>
    public static Pixels Bubble(int width, int height, double scale, byte[] alpha) =>
        HudArt.Card(width, height, Math.Min(Math.Min(width, height) / 2.0, BubbleRadius * scale),
            0x1C1C1E, 0.92, 0xFFFFFF, alpha, 0xFFFFFF, 0.12, scale);

    // The signed distance in dips to the pointer shape: negative inside.
    private static double Distance(double x, double y)
    {
        var nearest = double.MaxValue;
        var inside = false;
        for (int i = 0, j = Shape.Length - 1; i < Shape.Length; j = i++)
        {
            var (ax, ay) = Shape[j];
            var (bx, by) = Shape[i];
            // An even-odd crossing test gives the sign.
            if ((by > y) != (ay > y) && x < (ax - bx) * (y - by) / (ay - by) + bx) inside = !inside;
            var (ex, ey) = (ax - bx, ay - by);
            var t = Math.Clamp(((x - bx) * ex + (y - by) * ey) / (ex * ex + ey * ey), 0, 1);
            var (dx, dy) = (x - bx - t * ex, y - by - t * ey);
            nearest = Math.Min(nearest, Math.Sqrt(dx * dx + dy * dy));
        }
        return inside ? -nearest : nearest;
    }
}
