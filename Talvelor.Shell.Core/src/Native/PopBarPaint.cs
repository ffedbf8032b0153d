namespace Talvelor.Shell.Core.Native;

/// A solid color, or two colors for the diagonal two-tone ring.
public sealed record PopBarPaint(uint From, uint To, bool Diagonal = false)
{
    /// <summary>
    /// Both ends get the same color and Diagonal stays off, so a solid fill and a two-tone ring
    /// share one type.
    /// </summary>
    public static PopBarPaint Solid(uint argb) => new(argb, argb);
}
