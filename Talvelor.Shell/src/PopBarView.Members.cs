using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Talvelor.Shell.Core.Native;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.System;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    // ----- Bar pieces. -----

    /// A run of commands joined in one capsule; a hairline parts each pair, hidden while either side is lit.
    private FrameworkElement Group(PopBarRunLook run, string splitTip)
    {
        double radius = run.Round ? 15 : 13;
        var lines = new HairlineGroup { hairlines = new(), segments = new() };
        var repaint = new LinesRepaint { lines = lines.Update };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in run.Items)
        {
            if (row.Children.Count > 0)
            {
                var hairline = new Border { Width = 1, Height = 14, Background = Primary(0.12), VerticalAlignment = VerticalAlignment.Center };
                lines.hairlines.Add(hairline);
                row.Children.Add(hairline);
            }
            bool iconOnly = item.Title == "";
            var body = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Padding = new Thickness(iconOnly ? 0 : 8, 0, iconOnly || item.Split ? 0 : 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (item.Busy) body.Children.Add(Busy());
            else if (item.Icon != "") body.Children.Add(Icon(item.Icon, 17, Primary(0.88), false));
            if (!iconOnly) body.Children.Add(Title(item.Title, Primary(item.Icon == "" && !item.Busy ? 1 : 0.88), double.PositiveInfinity));
            if (iconOnly && !item.Split) body.HorizontalAlignment = HorizontalAlignment.Center;
            if (item.Split)
            {
                // The split part opens the command's menu, with its own spot.
                var split = Pressable(splitTip);
                split.Background = Clear();
                split.Width = 20;
                split.Child = Chevron(8, 0.6, item.Open);
                Tip(split, splitTip);
                body.Children.Add(split);
                AddSpot(new Spot(split, item.Id + "|split") { Click = item.Id, Part = "split" });
            }
            var cell = Button(item, body, null, ControlLit(radius), item.Open, false, repaint.Repaint);
            cell.Height = 30;
            if (iconOnly && !item.Split) cell.Width = 30;
            lines.segments.Add(spotOf[cell]);
            row.Children.Add(cell);
        }
        var capsule = new Grid { Height = 30 };
        capsule.Children.Add(ControlRest(radius));
        capsule.Children.Add(row);
        lines.Update();
        return capsule;
    }

    /// The bar's last button, opening More; a dot marks something new in there.
    private FrameworkElement MoreButton(string tip, bool dot)
    {
        var face = new Grid { Width = 30, Height = 30 };
        face.Children.Add(Centered(Chevron(10, 0.6, false), true));
        if (dot)
            face.Children.Add(new Border
            {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                Background = SystemBlue(),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 5, 0), IsHitTestVisible = false,
            });
        var button = Button(new PopBarItemLook { Id = "more", Tip = tip }, face, ControlRest(15), ControlLit(15));
        button.Width = 30;
        button.Height = 30;
        return button;
    }

    /// The suggested command as a row of the vertical bar.
    private FrameworkElement SuggestedRow(PopBarItemLook item)
    {
        var ink = White();
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Padding = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        if (item.Icon != "") line.Children.Add(Icon(item.Icon, 15, ink, true));
        line.Children.Add(Middle(Label(item.Title, 13, FontWeights.Medium, ink, 170)));
        var row = SuggestedButton(item, line, 8);
        row.Height = 28;
        return row;
    }

    /// The suggested fill behind white ink, a shade lighter while lit.
    private Grid SuggestedButton(PopBarItemLook item, FrameworkElement body, double radius)
    {
        var rest = new Border { Background = SuggestedBlue(), CornerRadius = new CornerRadius(radius) };
        var lit = new Border
        {
            Background = SuggestedBlue(), CornerRadius = new CornerRadius(radius),
            Child = new Border { Background = White(0.12), CornerRadius = new CornerRadius(radius) },
        };
        return Button(item, body, rest, lit);
    }

    /// A busy command's spinner, in its icon's place.
    private FrameworkElement Busy() => new Border
    {
        Width = 17, Height = 17,
        Child = Centered(Glyph("spinner", 13, Primary(0.88), out _), true),
    };

    /// The ask command's wash: a blue-violet shine on its edge that flows while it is lit.
    private Action<bool> AskFlow(Border wash)
    {
        var moving = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        var shine = new ShineAnimation { still = !moving, board = moving ? new Storyboard() : null };
        wash.BorderBrush = shine.Shine(0.7);
        wash.Background = shine.Shine(0.1);
        wash.Unloaded += shine.Halt;
        return shine.Play;
    }

    /// The ask panel's footer: its hints on the left, in the middle and on the right.
    private FrameworkElement AskFooter(PopBarAskFooterLook footer)
    {
        var row = new HintRow { grid = new Grid { Height = 34, Padding = new Thickness(14, 0, 14, 0), ColumnSpacing = 14 }, view = this };
        footer.Left.ForEach(row.AddHint);
        row.AddSpacer();
        footer.Middle.ForEach(row.AddHint);
        row.AddSpacer();
        footer.Right.ForEach(row.AddHint);
        return row.grid;
    }

    // ----- Input. -----

    /// A card link that took its own press: clicks now, and clears the press so the release sends no second click.
    private void SetInvoked(string id)
    {
        pressed = null;
        if (spots.FirstOrDefault(s => s.Key == id) is { } spot)
            ClickSpot(spot, Down(VirtualKey.Control), Down(VirtualKey.Shift), Down(VirtualKey.Menu));
    }

    /// While a hotkey is recorded, letting go of a modifier reports the ones still held.
    private void OnKeyUp(object sender, KeyRoutedEventArgs e)
    {
        if (look?.Create?.Recorder == null || !KeyWatch.IsModifier((uint)e.Key))
            return;
        e.Handled = true;
        var keys = new OtherKeys { up = e.Key };
        Send(PopBarAction.HotkeyHeld(PopBarHotkeyKeys.Modifiers(
            keys.AnyOtherDown([VirtualKey.Control, VirtualKey.LeftControl, VirtualKey.RightControl]),
            keys.AnyOtherDown([VirtualKey.Menu, VirtualKey.LeftMenu, VirtualKey.RightMenu]),
            keys.AnyOtherDown([VirtualKey.Shift, VirtualKey.LeftShift, VirtualKey.RightShift]),
            keys.AnyOtherDown([VirtualKey.LeftWindows, VirtualKey.RightWindows]))));
    }

    // ----- Icons. -----

    /// Notes the commands whose icon changed with this look (by id, the icon each had) and drops
    /// the white rasters of the icons they left.
    private void SwappedIcons(PopBarLook? previous, PopBarLook look)
    {
        static IEnumerable<PopBarItemLook> Items(PopBarLook? of) => of?.Bar is not { } bar ? []
            : bar.Runs.SelectMany(r => r.Items).Concat(bar.Rows).Concat(bar.Suggested is { } s ? [s] : []);
        var was = new Dictionary<string, string>();
        foreach (var item in Items(previous))
            was.TryAdd(item.Id, item.Icon);
        iconSwaps.Clear();
        foreach (var item in Items(look))
        {
            if (!was.TryGetValue(item.Id, out var old) || old == item.Icon)
                continue;
            iconSwaps[item.Id] = old;
            if (old != "" && IconUri(old) is { } uri)
                foreach (var key in whites.Keys.Where(k => k == uri.AbsoluteUri || k.EndsWith(":" + uri.AbsoluteUri, StringComparison.Ordinal)).ToList())
                    whites.Remove(key);
        }
    }

    /// A template bitmap drawn white: each pixel keeps its alpha and takes white for its colour.
    internal static async Task<ImageSource> WhiteBitmap(byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var pixels = new byte[4 * bitmap.PixelWidth * bitmap.PixelHeight];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        // Premultiplied white carries the alpha in every channel.
        for (var i = 0; i < pixels.Length; i += 4)
            pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3];
        bitmap.CopyFromBuffer(pixels.AsBuffer());
        var source = new SoftwareBitmapSource();
        await source.SetBitmapAsync(bitmap);
        return source;
    }

    /// A template SVG drawn white, rasterized for twice its drawn size.
    internal static async Task<ImageSource> WhiteSvg(byte[] bytes, double size)
    {
        var white = Encoding.UTF8.GetBytes(PopBarGlyphs.Whiten(Encoding.UTF8.GetString(bytes)));
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(white.AsBuffer());
        stream.Seek(0);
        var source = new SvgImageSource { RasterizePixelWidth = size * 2, RasterizePixelHeight = size * 2 };
        var status = await source.SetSourceAsync(stream);
        if (status != SvgImageSourceLoadStatus.Success)
            throw new ArgumentException("template svg not loaded: " + status);
        return source;
    }
}
