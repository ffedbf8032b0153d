namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Where the sign-in capsule stands: centred under the window it belongs to, or in the top third
/// of the work area when there is none, and always inside the work area.
/// </summary>
public static class SignInCapsulePlan
{
    /// <summary>The gap between the window and the capsule, in points.</summary>
    public const double Gap = 8;

    /// <param name="width">The capsule's width in points; <paramref name="scale"/> turns points into pixels.</param>
    public static WmRect Place(WmRect? anchor, double width, double height, WmRect work, double scale)
    {
        var w = (int)Math.Round(width * scale);
        var h = (int)Math.Round(height * scale);
        var x = anchor is { } a ? a.X + (a.Width - w) / 2 : work.X + (work.Width - w) / 2;
        var y = anchor is { } b ? b.Y + b.Height + (int)Math.Round(Gap * scale) : work.Y + (work.Height - h) / 3;
        // A capsule that would leave the work area is pulled back into it, its left and top edges
        // winning when it is larger.
        x = Math.Max(work.X, Math.Min(x, work.X + work.Width - w));
        y = Math.Max(work.Y, Math.Min(y, work.Y + work.Height - h));
        return new WmRect(x, y, w, h);
    }
}
