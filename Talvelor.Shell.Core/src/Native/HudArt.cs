namespace Talvelor.Shell.Core.Native;

/// <summary>The hud's style by the op's name for it: "success", "error", anything else info.</summary>
public static class HudStyles
{
    public static HudStyle Parse(string? type) => type switch
    {
        "success" => HudStyle.Success,
        "error" => HudStyle.Error,
        _ => HudStyle.Info,
    };
}

/// <summary>
/// The hud's text and motion: it rises Travel dips out of the line of its resting bottom edge,
/// holds, and drops back the same way; each move takes MotionMs.
/// </summary>
public static class HudPlan
{
    public const double MotionMs = 280, Travel = 48;

    /// <summary>The text to show, trimmed; blank is nothing to show.</summary>
    public static string? Clean(string? text) => text?.Trim() is { Length: > 0 } clean ? clean : null;

    public static bool Settled(double elapsedMs) => elapsedMs >= MotionMs;

    /// <summary>
    /// Dips below the resting place: rising eases out from Travel to 0, dropping eases in from 0
    /// to Travel.
    /// </summary>
    public static double Offset(double elapsedMs, bool rising)
    {
        var t = Math.Clamp(elapsedMs / MotionMs, 0, 1);
        return rising ? Travel * Math.Pow(1 - t, 3) : Travel * t * t * t;
    }
}

/// <summary>
/// The hud's art: a rounded pill, dark or light, with its text and, for success and error, a
/// coloured rim; premultiplied BGRA as a layered window takes it. Sizes are dips times the
/// display's scale.
/// </summary>
public static class HudArt
{
    public const double PadX = 16, PadY = 9, Radius = 20, Rim = 1.5, BottomGap = 140;

    public static int Px(double dip, double scale) => (int)Math.Round(dip * scale);

    public static (int Width, int Height) Size(int textWidth, int textHeight, double scale) =>
        (textWidth + 2 * Px(PadX, scale), textHeight + 2 * Px(PadY, scale));

    public static (int X, int Y) TextAt(double scale) => (Px(PadX, scale), Px(PadY, scale));

    /// <summary>The resting top-left: centred across the monitor, BottomGap dips above its bottom.</summary>
    public static (int X, int Y) At(WmRect monitor, int width, double scale) =>
        (monitor.X + (monitor.Width - width) / 2, monitor.Y + monitor.Height - Px(BottomGap, scale));

    /// <summary>
    /// The rows showing while the pill sits offset dips below its rest: the rest are under the
    /// line of its resting bottom edge.
    /// </summary>
    public static int Visible(int height, double offset, double scale) =>
        Math.Clamp(height - Px(offset, scale), 0, height);

    /// <summary>The pill; glyphs holds one coverage byte per pixel at y * width + x.</summary>
    public static Pixels Pill(int width, int height, double scale, byte[] glyphs, bool dark, HudStyle style)
    {
        var radius = Math.Min(height / 2.0, Radius * scale);
        var (fill, fillAlpha) = dark ? (0x1E1E1Eu, 0.94) : (0xF7F7F7u, 0.96);
        var text = dark ? 0xFFFFFFu : 0x1A1A1Au;
        var (edge, edgeAlpha) = style switch
        {
            HudStyle.Success => (0x34C759u, 0.9),
            HudStyle.Error => (0xFF453Au, 0.9),
            // Info keeps only a faint rim in the text's colour.
            _ => (text, 0.12),
        };
        return Card(width, height, radius, fill, fillAlpha, text, glyphs, edge, edgeAlpha, Rim * scale);
    }

    /// <summary>
    /// A rounded card: fill at fillAlpha, the glyphs' coverage (one byte per pixel at
    /// y * width + x) in text, and edge at edgeAlpha along a rim this wide just inside the edge.
    /// </summary>
    internal static Pixels Card(int width, int height, double radius, uint fill, double fillAlpha,
        uint text, byte[] glyphs, uint edge, double edgeAlpha, double rim)
    {
        var bgra = new byte[width * height * 4];
        Span<double> px = stackalloc double[4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var d = CaptureFlyArt.Distance(x + 0.5, y + 0.5, 0, 0, width, height, radius);
                var cover = Math.Clamp(0.5 - d, 0, 1);
                if (cover <= 0) continue;
                var o = (y * width + x) * 4;
                px.Clear();
                Over(px, fill, fillAlpha * cover);
                Over(px, text, glyphs[y * width + x] / 255.0 * cover);
                // The rim runs just inside the edge.
                Over(px, edge, edgeAlpha * cover * Math.Clamp(rim / 2 + 0.5 - Math.Abs(d + rim / 2), 0, 1));
                for (var c = 0; c < 4; c++) bgra[o + c] = (byte)Math.Round(Math.Clamp(px[c], 0, 1) * 255);
            }
        }
        return new Pixels(width, height, bgra);
    }

    /// <summary>Source-over of an rgb colour at alpha onto premultiplied b, g, r, a.</summary>
    internal static void Over(Span<double> px, uint rgb, double alpha)
    {
        if (alpha <= 0) return;
        px[0] = (rgb & 0xFF) / 255.0 * alpha + px[0] * (1 - alpha);
        px[1] = ((rgb >> 8) & 0xFF) / 255.0 * alpha + px[1] * (1 - alpha);
        px[2] = ((rgb >> 16) & 0xFF) / 255.0 * alpha + px[2] * (1 - alpha);
        px[3] = alpha + px[3] * (1 - alpha);
    }
}
