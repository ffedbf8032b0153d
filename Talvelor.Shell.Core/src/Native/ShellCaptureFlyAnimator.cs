/*
 * Immutable records that carry geometry for a capture animation: source rectangles paired with
 * target positions and scale, target shapes, boxes, and per-frame size, corner radius and opacity.
 * No behavior is defined here.
 */
namespace Talvelor.Shell.Core.Native
{
    /// <summary>
    /// When omitted, the target size defaults to 124 by 32 with radius 16. CaptureLandPlan, by
    /// contrast, requires the target size and radius explicitly.
    /// </summary>
    public sealed record CaptureFlyPlan(
        double X,
        double Y,
        double Width,
        double Height,
        double TargetX,
        double TargetY,
        double Scale,
        double TargetWidth = 124.0,
        double TargetHeight = 32.0,
        double TargetRadius = 16.0);

    /// <summary>
    /// This is a readonly record struct, like CaptureFlyBox and CaptureFlyFrame, so it is copied on
    /// assignment and compared by value.
    /// </summary>
    public readonly record struct CaptureFlyTarget(
        double X,
        double Y,
        double Width,
        double Height,
        double Radius);

    public readonly record struct CaptureFlyBox(
        double Left,
        double Top,
        double Width,
        double Height);

    public sealed record CaptureLandPlan(
        double X,
        double Y,
        double Width,
        double Height,
        double TargetX,
        double TargetY,
        double TargetWidth,
        double TargetHeight,
        double TargetRadius,
        double Scale);

    public readonly record struct CaptureFlyFrame(
        double X,
        double Y,
        double Width,
        double Height,
        double Radius,
        double Opacity);
}
