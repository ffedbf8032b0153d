/*
 * Draws and runs a thin loading light along the top edge of the mini-app, built from a faint halo,
 * a one-pixel colored core and a bright moving shine, each made from composition gradient brushes.
 * BuildMiniAppLoading creates the element, brushes and visuals once and keeps them in fields that
 * the other methods use. TintLoading fills their color stops for the current theme and runs again
 * through retints. ShowMiniAppLoading is the entry point: a load shows the strip and calls
 * AnimateLoading to start the animations for its width, an ended load waits LoadingHandover and
 * then fades, and HideMiniAppLoading collapses it and stops the animations.
 */
using System.Numerics;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;
using static Talvelor.Shell.CurveFrames;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    // The mini-app's faint loading edge light: a single arc lit end to end,
    // colors flowing along it and a glowing sweep travelling inside it.
    private Grid BuildMiniAppLoading()
    {
        // The -6 top margin lifts the strip so the arc's center, at y=6, lands on the element's
        // layout top. Hit testing is off so clicks pass through, and it stays collapsed until a
        // load starts.
        miniAppLoading = new Grid
        {
            Height = LoadingGlow,
            Margin = new Thickness(0, -6, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // The Raw view keeps this decorative strip out of what assistive technology reads.
        AutomationProperties.SetAccessibilityView(miniAppLoading, AccessibilityView.Raw);

        // The compositor is stored because FlowingBrush and TintLoading create brushes and stops
        // from it, so neither can run before this line.
        var compositor = loadingCompositor = ElementCompositionPreview.GetElementVisual(miniAppLoading).Compositor;

        var root = compositor.CreateContainerVisual();
        root.RelativeSizeAdjustment = Vector2.One;

        // Only alpha varies from top to bottom: 0, 0.30, 1, 0.30, 0, so the halo is strongest at
        // the arc's line and fades out above and below it. An alpha of 0.30 becomes
        // Math.Round(76.5) = 76.
        var arc = compositor.CreateLinearGradientBrush();
        arc.StartPoint = new Vector2(0f, 0f);
        arc.EndPoint = new Vector2(0f, 1f);
        foreach ((float offset, double alpha) in new[] { (0f, 0.0), (0.30f, 0.30), (0.5f, 1.0), (0.7f, 0.30), (1f, 0.0) })
        {
            arc.ColorStops.Add(compositor.CreateColorGradientStop(offset, Color.FromArgb(
                (byte)Math.Round(alpha * 255), 0, 0, 0)));
        }

        loadingHaloColors = FlowingBrush();
        loadingHalo = LoadingImage(loadingHaloColors, arc);
        loadingHalo.RelativeSizeAdjustment = Vector2.One;

        loadingCoreColors = FlowingBrush();
        SpriteVisual core = LoadingImage(loadingCoreColors, CentreMaskBrush());

        loadingShineColors = compositor.CreateLinearGradientBrush();
        // Absolute mapping puts StartPoint, EndPoint and Offset in pixels, which AnimateLoading
        // sets from the width.
        loadingShineColors.MappingMode = CompositionMappingMode.Absolute;
        loadingShine = LoadingImage(loadingShineColors, CentreMaskBrush());

        // Arc height 1 centered at y=6.
        foreach (SpriteVisual sprite in new[] { core, loadingShine })
        {
            // A relative width of 1 plus an absolute height of 1 gives a full-width, one-pixel
            // line. An offset of 5.5 centers it at y=6.
            sprite.RelativeSizeAdjustment = new Vector2(1f, 0f);
            sprite.Size = new Vector2(0f, 1f);
            sprite.Offset = new Vector3(0f, 5.5f, 0f);
        }

        // Glowing sweep over the arc, not over the glow around it.
        root.Children.InsertAtTop(loadingHalo);
        root.Children.InsertAtTop(core);
        root.Children.InsertAtTop(loadingShine);
        ElementCompositionPreview.SetElementChildVisual(miniAppLoading, root);

        TintLoading();
        retints.Add(TintLoading);
        // The gradients are sized in pixels, so a new width restarts the animations.
        miniAppLoading.SizeChanged += (_, e) => AnimateLoading(e.NewSize.Width);
        return miniAppLoading;
    }

    private CompositionLinearGradientBrush FlowingBrush()
    {
        var brush = loadingCompositor!.CreateLinearGradientBrush();
        brush.MappingMode = CompositionMappingMode.Absolute;
        // Wrap repeats the gradient past EndPoint, so sliding Offset never reaches an uncolored
        // edge.
        brush.ExtendMode = CompositionGradientExtendMode.Wrap;
        return brush;
    }

    private void TintLoading()
    {
        // The ignored high byte of argb is replaced with the alpha argument. For example,
        // 0x80112233 with alpha 0.5 gives A=Math.Round(127.5)=128, R=0x11, G=0x22, B=0x33.
        static Color Argb(uint argb, double alpha) => Color.FromArgb(
            (byte)Math.Round(alpha * 255),
            (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

        // The gradient is periodic, so the palette ends where it begins.
        uint[] palette = VoiceGlow.Processing;
        void Stops(CompositionLinearGradientBrush flow, double alpha)
        {
            flow.ColorStops.Clear();
            // The loop runs one step past the last color and wraps back to palette[0]. Four colors
            // give stops at 0, .25, .5, .75 and 1, with the first and last stops equal, so each
            // repeat joins the next without a seam.
            for (int i = 0; i <= palette.Length; i++)
            {
                flow.ColorStops.Add(loadingCompositor!.CreateColorGradientStop(
                    (float)i / palette.Length,
                    Argb(palette[i % palette.Length], alpha)));
            }
        }
        // The halo is kept faint and the core nearly opaque, with slightly different strengths for
        // the light and dark themes.
        Stops(loadingHaloColors!, light ? 0.16 : 0.24);
        Stops(loadingCoreColors!, light ? 0.9 : 0.95);

        Color white = light ? Argb(0xffaa6eee, 1) : WhiteColor(0.9);
        loadingShineColors!.ColorStops.Clear();
        // The stops are transparent at both ends and reach the color's own alpha in the middle,
        // which makes one short bright spot.
        foreach ((float offset, double alpha) in new[] { (0f, 0.0), (0.5f, white.A / 255.0), (1f, 0.0) })
        {
            loadingShineColors.ColorStops.Add(loadingCompositor!.CreateColorGradientStop(offset, Color.FromArgb(
                (byte)Math.Round(alpha * 255), white.R, white.G, white.B)));
        }
    }

    // One composition clock runs the sweeps: the colors brushes translated
    // through the gradient repeat their cycle, the bright marker translated
    // through the arc edge-to-edge.
    private void AnimateLoading(double width)
    {
        // This skips widths of zero, a width already animated, and a hidden strip. A show before
        // layout gives ActualWidth 0, so the SizeChanged handler starts the animations later.
        // HideMiniAppLoading resets loadingWidth so the next show animates again.
        if (width <= 0 || width == loadingWidth
            || miniAppLoading!.Visibility != Visibility.Visible)
        {
            return;
        }
        loadingWidth = width;
        float w = (float)width;

        foreach (CompositionLinearGradientBrush flow in new[] { loadingHaloColors!, loadingCoreColors! })
        {
            flow.StartPoint = new Vector2(0f, 0f);
            flow.EndPoint = new Vector2(w, 0f);
            // Any running offset is stopped and zeroed so a new width starts cleanly from the
            // origin.
            flow.StopAnimation("Offset");
            flow.Offset = Vector2.Zero;
        }
        loadingShineColors!.StartPoint = new Vector2(0f, 0f);
        // The shine's gradient spans 24% of the arc, for example 120 px on a 500 px strip.
        loadingShineColors.EndPoint = new Vector2(w * 0.24f, 0f);
        loadingShineColors.StopAnimation("Offset");
        loadingHalo!.StopAnimation("Opacity");
        loadingHalo.Opacity = 1;

        // With system animations off, the colors stay still, the halo stays at full opacity and
        // the shine is hidden.
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
        {
            loadingShine!.IsVisible = false;
            return;
        }
        loadingShine!.IsVisible = true;

        Compositor c = loadingCompositor!;
        LinearEasingFunction linear = c.CreateLinearEasingFunction();
        CubicBezierEasingFunction curve = c.CreateCubicBezierEasingFunction(
            new Vector2(0.42f, 0f), new Vector2(0.58f, 1f));
        foreach (CompositionLinearGradientBrush flow in new[] { loadingHaloColors!, loadingCoreColors! })
        {
            Vector2KeyFrameAnimation sweep = c.CreateVector2KeyFrameAnimation();
            sweep.InsertKeyFrame(0f, Vector2.Zero, linear);
            // The offset moves exactly one gradient period, w, so the last frame matches the first
            // and the loop has no visible jump.
            sweep.InsertKeyFrame(1f, new Vector2(w, 0f), linear);
            sweep.Duration = TimeSpan.FromSeconds(2.4);
            sweep.IterationBehavior = AnimationIterationBehavior.Forever;
            flow.StartAnimation("Offset", sweep);
        }

        // The glow breathes between 65% and full.
        ScalarKeyFrameAnimation pulse = c.CreateScalarKeyFrameAnimation();
        pulse.InsertKeyFrame(0f, 0.65f, curve);
        pulse.InsertKeyFrame(1f, 1f, curve);
        pulse.Duration = TimeSpan.FromSeconds(1.5);
        // With Alternate, the opacity goes 0.65 to 1 and back to 0.65, easing in and out, with
        // each half taking 1.5 s.
        pulse.Direction = Microsoft.UI.Composition.AnimationDirection.Alternate;
        pulse.IterationBehavior = AnimationIterationBehavior.Forever;
        loadingHalo.StartAnimation("Opacity", pulse);

        // The bright marker travels edge to edge; gone when it reaches the edge.
        Vector2KeyFrameAnimation shine = c.CreateVector2KeyFrameAnimation();
        // The shine starts at -0.24w, fully left of the arc, and ends at w, fully past its right
        // edge. At w=500 it runs from -120 to 500 in 1.9 s.
        shine.InsertKeyFrame(0f, new Vector2(-w * 0.24f, 0f), curve);
        shine.InsertKeyFrame(1f, new Vector2(w, 0f), curve);
        shine.Duration = TimeSpan.FromSeconds(1.9);
        shine.IterationBehavior = AnimationIterationBehavior.Forever;
        loadingShineColors.StartAnimation("Offset", shine);
    }

    // Gone hides at once; a load that ends lingers a beat, then fades.
    // A new load turns it right back on.
    private void ShowMiniAppLoading(bool loading, bool gone)
    {
        // Gone takes priority over a load that is still reported.
        if (gone)
        {
            HideMiniAppLoading();
        }
        else if (loading)
        {
            loadingWait?.Stop();
            loadingFade?.Stop();
            // With loadingFade cleared, a stopped fade's Completed handler no longer hides the
            // strip.
            loadingFade = null;
            loadingShown = true;
            miniAppLoading!.Opacity = 1;
            miniAppLoading.Visibility = Visibility.Visible;
            AnimateLoading(miniAppLoading.ActualWidth);
        }
        else if (!loadingShown || loadingWait?.IsRunning == true) { }
        else
        {
            if (loadingWait is null)
            {
                // The single-shot timer is created on first use and then reused. Start restarts
                // its LoadingHandover delay.
                loadingWait = root.DispatcherQueue.CreateTimer();
                loadingWait.Interval = LoadingHandover;
                loadingWait.IsRepeating = false;  // a single shot
                loadingWait.Tick += (_, _) => FadeMiniAppLoading();
            }
            loadingWait.Start();
        }
    }

    private void FadeMiniAppLoading()
    {
        loadingWait?.Stop();
        // Once loadingShown is false, later end reports are ignored until a new load.
        loadingShown = false;
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
        {
            HideMiniAppLoading();
            return;
        }
        var fade = new Storyboard();
        CurveFrames.Add(fade, miniAppLoading!, "Opacity", miniAppLoading!.Opacity, 0, 0.2, CurveFrames.EaseOut, false);
        // The identity check keeps a fade that was replaced by a new load from hiding the strip.
        fade.Completed += (_, _) => { if (loadingFade == fade) { HideMiniAppLoading(); } };
        miniAppLoading.Opacity = 0;
        loadingFade = fade;
        fade.Begin();
    }

    private void HideMiniAppLoading()
    {
        loadingWait?.Stop();
        loadingFade?.Stop();
        loadingFade = null;
        loadingShown = false;
        miniAppLoading!.Visibility = Visibility.Collapsed;
        // Opacity goes back to 1 so the next show begins fully visible, and the zero width makes
        // AnimateLoading rebuild.
        miniAppLoading.Opacity = 1;
        loadingWidth = 0;
        loadingHaloColors?.StopAnimation("Offset");
        loadingCoreColors?.StopAnimation("Offset");
        loadingShineColors?.StopAnimation("Offset");
        loadingHalo?.StopAnimation("Opacity");
    }
}
