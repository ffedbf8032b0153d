using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace Talvelor.Shell;

// The island's marks and inks, shared with the smart bar: stroked 24-unit glyphs, the shield,
// the switch, and the system menu's look.
internal sealed partial class IslandView
{
    /// <summary>The hairline every glass control is edged with.</summary>
    public static readonly Thickness CrystalEdge = new(0.5);

    /// <summary>The dark-theme accent; the light theme's is (0, 136, 255).</summary>
    public static readonly Color ActionBlue = Color.FromArgb(255, 0, 145, 255);
    /// <summary>The dark-theme warning orange; the light theme's is (255, 141, 40).</summary>
    public static readonly Color ActionOrange = Color.FromArgb(255, 255, 146, 48);
    /// <summary>Full access is drawn in the warning orange.</summary>
    public static readonly Color FullAccessInk = ActionOrange;
    /// <summary>A resting glyph on dark glass.</summary>
    public static readonly Color ActionInk = Color.FromArgb(140, 255, 255, 255);

    /// <summary>The text face of native surfaces.</summary>
    public static readonly FontFamily Text = new("Segoe UI Variable Text");

    private static readonly UISettings Settings = new();

    /// <summary>Whether the user asked Windows for fewer animations.</summary>
    public static bool ReduceMotion => !Settings.AnimationsEnabled;

    private const string Shield = "M12 2.5 L19.5 5.5 V11.5 C19.5 16.2 16.3 19.7 12 21.5 C7.7 19.7 4.5 16.2 4.5 11.5 V5.5 Z";
    private const string ShieldCheck = " M9 12 L11 14 L15 10";
    private const string ShieldAlert = " M12 8 V12.5 M12 16 H12.01";
    private const string Check = "M20 6 L9 17 L4 12";
    private const string Bolt = "M13 2 L3 14 H12 L11 22 L21 10 H12 Z";

    /// <summary>
    /// A stroked glyph drawn in the 24-unit icon grid, <paramref name="size"/> DIPs square, the
    /// stroke in grid units. A <paramref name="box"/> keeps the glyph's layout to that size while
    /// it draws at its own, centred.
    /// </summary>
    public static Viewbox Lucide(string data, double size, double stroke, Brush ink, double box = 0)
    {
        var path = new Path
        {
            Data = PopBarView.Geometry(data),
            Stroke = ink,
            StrokeThickness = stroke,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        var glyph = new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Child = canvas,
            IsHitTestVisible = false,
        };
        if (box > 0) glyph.Margin = new Thickness((box - size) / 2);
        return glyph;
    }

    /// <summary>The permissions shield: an alert inside for full access, a check otherwise.</summary>
    public static FrameworkElement ShieldGlyph(bool full, Brush ink, double size, double stroke) =>
        Lucide(Shield + (full ? ShieldAlert : ShieldCheck), size, stroke, ink);

    public static FrameworkElement Checkmark(double size, double stroke, Brush ink) =>
        Lucide(Check, size, stroke, ink);

    /// <summary>The fast service's bolt, filled.</summary>
    public static FrameworkElement FastMark(Color ink)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path { Data = PopBarView.Geometry(Bolt), Fill = new SolidColorBrush(ink) });
        return new Viewbox { Width = 12, Height = 12, Stretch = Stretch.Uniform, Child = canvas, IsHitTestVisible = false };
    }

    /// <summary>A small on/off switch: the accent track with the knob right when on.</summary>
    public static FrameworkElement SmallSwitch(bool on, Brush track)
    {
        var grid = new Grid { Width = 30, Height = 18, IsHitTestVisible = false };
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = on ? new SolidColorBrush(ActionBlue) : track,
        });
        grid.Children.Add(new Ellipse
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(2),
            Fill = new SolidColorBrush(Colors.White),
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    /// <summary>
    /// A menu item in the system menu's face. In an active window a toggle's check takes the
    /// accent, as the app's own menus do.
    /// </summary>
    public static T SystemMenuItem<T>(T item, bool active = false) where T : MenuFlyoutItem
    {
        item.FontFamily = Text;
        item.FontSize = 14;
        if (active)
        {
            var accent = new SolidColorBrush(ActionBlue);
            item.Resources["ToggleMenuFlyoutItemCheckGlyphForeground"] = accent;
            item.Resources["ToggleMenuFlyoutItemCheckGlyphForegroundPointerOver"] = accent;
            item.Resources["ToggleMenuFlyoutItemCheckGlyphForegroundPressed"] = accent;
        }
        return item;
    }

    /// <summary>The system menu's inks for the app's resources, light and dark.</summary>
    public static ResourceDictionary SystemMenuInks()
    {
        ResourceDictionary Inks(Color ink, Color hover, Color press, Color muted) => new()
        {
            ["MenuFlyoutItemForeground"] = new SolidColorBrush(ink),
            ["MenuFlyoutItemForegroundPointerOver"] = new SolidColorBrush(ink),
            ["MenuFlyoutItemForegroundPressed"] = new SolidColorBrush(ink),
            ["MenuFlyoutItemBackgroundPointerOver"] = new SolidColorBrush(hover),
            ["MenuFlyoutItemBackgroundPressed"] = new SolidColorBrush(press),
            ["MenuFlyoutItemKeyboardAcceleratorTextForeground"] = new SolidColorBrush(muted),
            ["MenuFlyoutSubItemForeground"] = new SolidColorBrush(ink),
            ["MenuFlyoutSubItemBackgroundPointerOver"] = new SolidColorBrush(hover),
            ["MenuFlyoutSubItemBackgroundPressed"] = new SolidColorBrush(press),
            ["ToggleMenuFlyoutItemForeground"] = new SolidColorBrush(ink),
            ["ToggleMenuFlyoutItemBackgroundPointerOver"] = new SolidColorBrush(hover),
            ["ToggleMenuFlyoutItemBackgroundPressed"] = new SolidColorBrush(press),
        };
        var inks = new ResourceDictionary();
        inks.ThemeDictionaries["Dark"] = Inks(Color.FromArgb(255, 255, 255, 255),
            Color.FromArgb(15, 255, 255, 255), Color.FromArgb(10, 255, 255, 255), Color.FromArgb(140, 255, 255, 255));
        inks.ThemeDictionaries["Light"] = Inks(Color.FromArgb(228, 0, 0, 0),
            Color.FromArgb(10, 0, 0, 0), Color.FromArgb(6, 0, 0, 0), Color.FromArgb(114, 0, 0, 0));
        return inks;
    }

    /// <summary>
    /// A pressed face's short dip and return. Null when motion is reduced; <paramref name="current"/>
    /// tells the finished run whether it is still the face's latest.
    /// </summary>
    public static Storyboard? PressPeakBeginIfAnimated(FrameworkElement face, Func<Storyboard?> current)
    {
        if (ReduceMotion) return null;
        if (face.RenderTransform is not ScaleTransform scale)
        {
            scale = new ScaleTransform();
            face.RenderTransform = scale;
            face.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        }
        var board = new Storyboard();
        foreach (var axis in new[] { "ScaleX", "ScaleY" })
        {
            var dip = new DoubleAnimationUsingKeyFrames();
            dip.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(70), Value = 0.96 });
            dip.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromMilliseconds(200),
                Value = 1,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            Storyboard.SetTarget(dip, scale);
            Storyboard.SetTargetProperty(dip, axis);
            board.Children.Add(dip);
        }
        board.Completed += (_, _) =>
        {
            // A later press has its own run to finish.
            if (current() != board) return;
            scale.ScaleX = scale.ScaleY = 1;
        };
        board.Begin();
        return board;
    }
}
