namespace Talvelor.Shell.Core.Native;

/// <summary>
/// An element action as it arrives: "press", "focus", "set_value", "select_text", "choose_file"
/// or "action:&lt;name&gt;", on a window. Value carries what the action needs, raw: the text to
/// set, or the JSON of a CuTextSelect or CuChooseFile. Hide lists what is kept out of the way
/// while the action runs.
/// </summary>
public sealed class CuAct
{
    public long Window { get; set; }
    public string Action { get; set; } = "";
    public string? Value { get; set; }
    public List<int>? Hide { get; set; }
}

/// <summary>
/// The text "select_text" selects: the one place Text stands between Prefix and Suffix, as
/// ComputerUse.FindText looks for it.
/// </summary>
public sealed class CuTextSelect
{
    public string Text { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
}

/// <summary>The file "choose_file" picks in an open file panel, and whether to confirm it.</summary>
public sealed class CuChooseFile
{
    public string Path { get; set; } = "";
    public bool Confirm { get; set; }
}

/// <summary>
/// A guide's plan: the glide from (FromX, FromY) to (ToX, ToY) in device pixels at the target
/// display's Scale, taking GlideMs, then the hold and its hint.
/// </summary>
public sealed record CuGuidePlan(int FromX, int FromY, int ToX, int ToY, double Scale, int GlideMs, int HoldMs, string? Hint)
{
    public const int MinGlideMs = 250, MaxGlideMs = 900;
    /// <summary>Milliseconds added per dip of distance.</summary>
    public const double MsPerDip = 0.6;
    /// <summary>How far the path bows out, as a share of its length, at most MaxBow dips.</summary>
    public const double Bow = 0.18, MaxBow = 120;

    /// <summary>
    /// The glide time grows with the distance in dips, so a glide looks alike on every display:
    /// 250 ms standing still, 850 ms for 1000 dips, never more than 900.
    /// </summary>
    public static int GlideFor(double fromX, double fromY, double toX, double toY, double scale)
    {
        var dips = Math.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY)) / (scale > 0 ? scale : 1);
        return (int)Math.Round(Math.Clamp(MinGlideMs + dips * MsPerDip, MinGlideMs, MaxGlideMs));
    }

    /// <summary>
    /// The control point of the glide's curve: the midpoint moved off the straight line, to the
    /// left of the direction of travel, by Bow of the length.
    /// </summary>
    public static (double X, double Y) Control(double ax, double ay, double bx, double by, double scale)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length == 0) return (ax, ay);
        var bow = Math.Min(length * Bow, MaxBow * (scale > 0 ? scale : 1));
        // (dy, -dx) is perpendicular to the travel.
        return ((ax + bx) / 2 + dy / length * bow, (ay + by) / 2 - dx / length * bow);
    }

    /// <summary>
    /// The point a fraction of the way along the curve, eased in and out; fractions outside 0 to
    /// 1 stay at the ends.
    /// </summary>
    public static (double X, double Y) At((double X, double Y) from, (double X, double Y) control, (double X, double Y) to, double fraction)
    {
        var t = Math.Clamp(fraction, 0, 1);
        // Smoothstep: slow to start, slow to land.
        t = t * t * (3 - 2 * t);
        var u = 1 - t;
        return (u * u * from.X + 2 * u * t * control.X + t * t * to.X,
            u * u * from.Y + 2 * u * t * control.Y + t * t * to.Y);
    }
}
