/*
 * Fades a XAML element's opacity in or out along a cubic key spline, keeping Visibility and hit
 * testing in step; calling Show again mid-fade restarts from the opacity already reached.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;

namespace Talvelor.Shell;

internal sealed class Fade
{
    private readonly UIElement element;
    private readonly double ms, x1, y1, x2, y2;
    private bool shown;
    private Storyboard run;

    public Fade(UIElement element, double ms, double x1, double y1, double x2, double y2)
    {
        this.element = element;
        this.ms = ms;
        this.x1 = x1;
        this.y1 = y1;
        this.x2 = x2;
        this.y2 = y2;
        shown = this.element.Visibility == Visibility.Visible;
    }

    public void Show(bool on)
    {
        if (on == shown) return;
        shown = on;
        // A collapsed element starts from 0 rather than from its stored opacity.
        double at = element.Visibility == Visibility.Visible ? element.Opacity : 0;
        run?.Stop();
        run = null;
        // Input is switched at once, so an element that is fading out stops taking clicks.
        element.IsHitTestVisible = on;
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
        {
            // With animations off the change is instant, and opacity goes back to 1 so a later
            // show is not left transparent.
            element.Opacity = 1;
            element.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        double final = on ? 1 : 0;
        element.Opacity = final;
        element.Visibility = Visibility.Visible;
        DoubleAnimationUsingKeyFrames animation = new();
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = at });
        // Duration scales with the distance left: ms 200 fading in from 0.25 gives 200 × 0.75 =
        // 150 ms.
        animation.KeyFrames.Add(new SplineDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(ms * Math.Abs(final - at)), Value = final, KeySpline = new KeySpline { ControlPoint1 = new(x1, y1), ControlPoint2 = new(x2, y2) } });
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, nameof(element.Opacity));
        Storyboard board = new();
        board.Children.Add(animation);
        board.Completed += (_, _) =>
        {
            // A newer Show may have replaced this board, and only the current one may collapse the
            // element.
            if (run != board) return;
            run = null;
            if (!on) element.Visibility = Visibility.Collapsed;
        };
        run = board;
        board.Begin();
    }
}
