namespace Talvelor.Shell.Core.Native;

public static partial class CaptureFly
{
    /// <summary>
    /// The point t of the way along the travel: the quadratic curve from (x0, y0) to (x1, y1)
    /// bent through Control's handle. t is not clamped, so an ease past 1 runs on past the end.
    /// </summary>
    public static (double X, double Y) Along(double x0, double y0, double x1, double y1, double t, double scale)
    {
        var (cx, cy) = Control(x0, y0, x1, y1, scale);
        var u = 1 - t;
        return (u * u * x0 + 2 * u * t * cx + t * t * x1,
                u * u * y0 + 2 * u * t * cy + t * t * y1);
    }
}
