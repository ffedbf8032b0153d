namespace Talvelor.Shell.Core.Native;

// The pop bar's small shapes: screen rects, the window under the pointer,
// the host's pointer input, what the gestures put out, and path geometry.

/// <summary>A screen rectangle by its edges, top-left origin; Right and Bottom are exclusive.</summary>
public readonly record struct PopBarRect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>No area: a working area like this clamps nothing.</summary>
    public bool Empty => Right <= Left || Bottom <= Top;

    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    /// <summary>
    /// The top-left corner is more than tolerance pixels away from the other's on either axis.
    /// </summary>
    public bool Moved(PopBarRect other, int tolerance) =>
        Math.Abs(Left - other.Left) > tolerance || Math.Abs(Top - other.Top) > tolerance;
}

/// <summary>
/// The top-level window under a point, as the screen reports it. Own is one of the overlay's
/// windows, ShowsBar one of those that shows the bar itself; Frame means the point is on the
/// window's frame rather than its content, Drag that the window is being dragged; Text is
/// whether the point rests on text.
/// </summary>
public sealed record PopBarWindow(
    nint Handle,
    PopBarRect Bounds,
    bool Text,
    bool Own = false,
    bool ShowsBar = false,
    bool Frame = false,
    bool Drag = false);

/// <summary>
/// One input event for the gestures. Ms is the event's time; Wheel the signed wheel amount;
/// Shift whether shift was held; Bar the bar's frame, for Shown.
/// </summary>
public sealed record PopBarInput(
    PopBarInputKind Kind,
    int X = 0,
    int Y = 0,
    long Ms = 0,
    int Wheel = 0,
    bool Shift = false,
    PopBarRect? Bar = null);

/// <summary>What the gestures put out: a gesture or a dismissal.</summary>
public abstract record PopBarOutput;

public readonly record struct PopBarPoint(double X, double Y);

/// <summary>One stretch of a path, ending at To.</summary>
public abstract record PopBarSegment(PopBarPoint To);

public sealed record PopBarLine(PopBarPoint To) : PopBarSegment(To);

public sealed record PopBarCubic(PopBarPoint C1, PopBarPoint C2, PopBarPoint To) : PopBarSegment(To);

public sealed record PopBarQuad(PopBarPoint C, PopBarPoint To) : PopBarSegment(To);

/// <summary>An elliptical arc with radii Rx and Ry, its x-axis turned by Rotation degrees.</summary>
public sealed record PopBarArc(double Rx, double Ry, double Rotation, bool Large, bool Sweep, PopBarPoint To)
    : PopBarSegment(To);

/// <summary>One figure of a path: its start point and the segments drawn on from there.</summary>
public sealed record PopBarFigure(PopBarPoint Start, IReadOnlyList<PopBarSegment> Segments, bool Closed);
