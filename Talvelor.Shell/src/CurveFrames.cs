/*
 * Builds storyboard animations that move a double property or a brush's Color from a start value
 * to an end value over a set number of seconds, with the motion shaped by cubic-bezier control
 * points. Each call adds one two-key-frame animation: a discrete frame at time zero pins the start
 * value, then a spline frame eases to the end value. The caller owns the Storyboard, may add
 * several animations to it, and starts it; these methods only register animations on it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;

namespace Talvelor.Shell;

internal static class CurveFrames
{
    // Control points of the cubic-bezier curves used for the animated motions.
    public static readonly (double X1, double Y1, double X2, double Y2) EaseIn = (0.42, 0, 1, 1);
    /// <summary>
    /// Starts at full speed and slows into the end value.
    /// </summary>
    public static readonly (double X1, double Y1, double X2, double Y2) EaseOut = (0, 0, 0.58, 1);
    public static readonly (double X1, double Y1, double X2, double Y2) EaseInOut = (0.42, 0, 0.58, 1);

    // A double frame animation from `from` to `to` following the cubic-bezier defined by the control
    // points, added to the storyboard.
    public static void Add(
        Storyboard board,
        DependencyObject target,
        string property,
        double from,
        double to,
        double seconds,
        (double X1, double Y1, double X2, double Y2) curve,
        bool dependent = false)
    {
        // Properties that WinUI cannot animate off the UI thread, such as layout sizes, run only
        // when this is true.
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = dependent };
        // Snapping to `from` at time zero makes the animation start there whatever the property's
        // current value is.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame
        {
            KeyTime = TimeSpan.Zero,
            Value = from
        });
        // The spline maps elapsed time to progress: with EaseIn (0.42, 0, 1, 1) progress starts
        // slowly and reaches `to` at full speed after `seconds`.
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(seconds),
            Value = to,
            KeySpline = new KeySpline
            {
                ControlPoint1 = new Point(curve.X1, curve.Y1),
                ControlPoint2 = new Point(curve.X2, curve.Y2)
            }
        });
        Storyboard.SetTarget(animation, target);
        // `property` is a property path resolved on `target` when the storyboard starts.
        Storyboard.SetTargetProperty(animation, property);
        board.Children.Add(animation);
    }

    // The same, for colors: the target's Color moves along the cubic-bezier curve.
    public static void AddColor(
        Storyboard board,
        DependencyObject target,
        Color from,
        Color to,
        double seconds,
        (double X1, double Y1, double X2, double Y2) curve,
        bool dependent = false)
    {
        var animation = new ColorAnimationUsingKeyFrames { EnableDependentAnimation = dependent };
        animation.KeyFrames.Add(new DiscreteColorKeyFrame
        {
            KeyTime = TimeSpan.Zero,
            Value = from
        });
        animation.KeyFrames.Add(new SplineColorKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(seconds),
            Value = to,
            KeySpline = new KeySpline
            {
                ControlPoint1 = new Point(curve.X1, curve.Y1),
                ControlPoint2 = new Point(curve.X2, curve.Y2)
            }
        });
        Storyboard.SetTarget(animation, target);
        // The path is fixed, so `target` must expose a Color property, such as a SolidColorBrush.
        Storyboard.SetTargetProperty(animation, "Color");
        board.Children.Add(animation);
    }
}
