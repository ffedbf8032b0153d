/*
 * Provides a SystemBackdrop that gives each connected target its own thin acrylic controller,
 * tinted from a single light/dark flag. Controllers and their configurations are kept per target,
 * so SetLight can retint every live surface and a disconnect can detach and dispose just that
 * target's controller. Material wraps this backdrop in a SystemBackdropElement with rounded
 * corners that takes no pointer input. ClipCorners rounds an element's composition visual with a
 * clip that follows the element's size.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using System.Numerics;

using Visual = Microsoft.UI.Composition.Visual;

namespace Talvelor.Shell;

// Acrylic for surfaces: one DesktopAcrylicController per surface, with an explicit
// light/dark theme so each surface keeps its tone regardless of the app's theme.
internal sealed class GlassBackdrop : SystemBackdrop
{
    private bool light;
    /// <summary>
    /// Each controller is paired with its configuration so theme changes can be applied to both;
    /// entries exist only between connect and disconnect.
    /// </summary>
    private readonly Dictionary<ICompositionSupportsSystemBackdrop, (DesktopAcrylicController Controller, SystemBackdropConfiguration Configuration)> targets = new();

    public GlassBackdrop(bool light) => this.light = light;

    public SystemBackdropElement Material(double radius) => new()
    {
        SystemBackdrop = this,
        CornerRadius = new CornerRadius(radius),
        IsHitTestVisible = false,
    };

    public static void ClipCorners(FrameworkElement surface, double radius)
    {
        var visual = ElementCompositionPreview.GetElementVisual(surface);
        var corners = visual.Compositor.CreateRoundedRectangleGeometry();
        corners.CornerRadius = new Vector2((float)radius);
        visual.Clip = visual.Compositor.CreateGeometricClip(corners);
        // The clip's size is updated only from SizeChanged, so the rounding follows the element as
        // it resizes.
        surface.SizeChanged += (_, e) => corners.Size = e.NewSize.ToVector2();
    }

    protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop target, XamlRoot root)
    {
        base.OnTargetConnected(target, root);
        TransparentBackdrop.EnsureSystemQueue();
        var controller = new DesktopAcrylicController { Kind = DesktopAcrylicKind.Thin };
        // Input is fixed as active, so the acrylic doesn't switch to its inactive look when the
        // window loses focus.
        var configuration = new SystemBackdropConfiguration { IsInputActive = true };
        // Tint and theme are set before the target is attached, so the first frame already has the
        // right tone.
        Tint(controller, configuration);
        controller.AddSystemBackdropTarget(target);
        controller.SetSystemBackdropConfiguration(configuration);
        targets[target] = (controller, configuration);
    }

    /// <summary>
    /// Left empty so the default configuration passed in is never applied, leaving each surface on
    /// its own explicit configuration.
    /// </summary>
    protected override void OnDefaultSystemBackdropConfigurationChanged(ICompositionSupportsSystemBackdrop target, XamlRoot xamlRoot)
    {
    }

    public void SetLight(bool on)
    {
        // Repeated calls with the same value do nothing; otherwise every connected controller is
        // retinted in place.
        if (light == on) return;
        light = on;
        foreach (var (controller, configuration) in targets.Values)
            Tint(controller, configuration);
    }

    private void Tint(DesktopAcrylicController controller, SystemBackdropConfiguration configuration)
    {
        controller.TintColor = light ? Windows.UI.Color.FromArgb(255, 216, 220, 229) : Windows.UI.Color.FromArgb(255, 60, 64, 72);
        controller.TintOpacity = 0.30f;
        controller.LuminosityOpacity = light ? 0.463f : 0.50f;
        // The fallback color is used when acrylic is not shown.
        controller.FallbackColor = light ? Windows.UI.Color.FromArgb(255, 244, 245, 247) : Windows.UI.Color.FromArgb(255, 20, 26, 34);
        configuration.Theme = light ? SystemBackdropTheme.Light : SystemBackdropTheme.Dark;
    }

    protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop target)
    {
        base.OnTargetDisconnected(target);
        // Unknown targets are ignored; known ones are detached before their controller is
        // disposed.
        if (targets.Remove(target, out var state))
        {
            state.Controller.RemoveSystemBackdropTarget(target);
            state.Controller.Dispose();
        }
    }
}
