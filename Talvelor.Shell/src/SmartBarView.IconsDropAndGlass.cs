using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Image = Microsoft.UI.Xaml.Controls.Image;
using Thickness = Microsoft.UI.Xaml.Thickness;
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using Size = Windows.Foundation.Size;
using Point = Windows.Foundation.Point;
using Color = Windows.UI.Color;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    /// <summary>A symbol when there is one, else a template or full-colour picture clipped to rounded corners, else a Fluent glyph.</summary>
    FrameworkElement Icon(string icon, double size)
    {
        if (Symbol(icon, size) is { } glyph) return glyph;
        var code = SmartBar.Glyph(icon);
        if (code == null && icon != "")
        {
            var url = PopBarView.IconUri(icon);
            if (url != null)
            {
                var svg = url.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
                var picture = new Image { Width = size, Height = size, Stretch = Stretch.Uniform };
                AutomationProperties.SetAccessibilityView(picture, AccessibilityView.Raw);
                var visual = ElementCompositionPreview.GetElementVisual(picture);
                var corners = visual.Compositor.CreateRoundedRectangleGeometry();
                corners.Size = new Vector2((float)size, (float)size);
                corners.CornerRadius = new Vector2(4, 4);
                visual.Clip = visual.Compositor.CreateGeometricClip(corners);
                if (PopBarGlyphs.IsTemplate(icon))
                {
                    if (!light) { LoadWhite(picture, url, svg, size); return picture; }
                    picture.Opacity = 0.92;
                }
                picture.Source = svg
                    ? new SvgImageSource(url) { RasterizePixelWidth = size * 2, RasterizePixelHeight = size * 2 }
                    : new BitmapImage(url) { DecodePixelWidth = (int)(size * 2), DecodePixelType = DecodePixelType.Logical };
                return picture;
            }
        }
        if (string.IsNullOrEmpty(code)) code = SmartBar.Glyph("sf:app");
        return new FontIcon { Glyph = code, FontFamily = Fluent, FontSize = size - 4,
                              Foreground = foreground, Width = size, Height = size };
    }

    /// <summary>The white copy of a template image for the dark palette, cached once made.</summary>
    async void LoadWhite(Image image, Uri uri, bool svg, double size)
    {
        // Decoded for the size the row is about to draw and no other: one glyph cached at two rasters is two ImageSources alive for as long as this bar is.
        var key = (svg ? size + ":" : "") + uri.AbsoluteUri;
        try
        {
            if (!whites.TryGetValue(key, out var white))
            {
                var bytes = uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath)
                    : await PopBarView.Http.GetByteArrayAsync(uri);
                white = svg ? await PopBarView.WhiteSvg(bytes, size) : await PopBarView.WhiteBitmap(bytes);
                whites[key] = white;
            }
            image.Source = white;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or COMException or ArgumentException)
        {
            log.Warn("smart bar template icon not drawn", new Dictionary<string, object?> { ["error"] = ex.Message });
        }
    }

    /// <summary>Sets the placeholder to its own size on one trimmed line, centred on the field's text line.</summary>
    void FitPlaceholder()
    {
        double Line(double size)
        {
            var probe = new TextBlock { Text = "Ag", FontSize = size, FontFamily = input.FontFamily };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Height;
        }
        var presenter = MentionField.Find<TextBlock>(input, "PlaceholderTextContentPresenter");
        if (presenter == null) return;
        presenter.FontSize = PlaceholderFont;
        presenter.TextWrapping = TextWrapping.NoWrap;
        presenter.TextTrimming = TextTrimming.CharacterEllipsis;
        presenter.MaxLines = 1;
        presenter.Margin = new Thickness(0, Math.Max(0, (Line(input.FontSize) - Line(PlaceholderFont)) / 2), 0, 0);
    }

    /// <summary>Clears the box's fill and border in every state, so the bar's own body shows through.</summary>
    void Plain(TextBox box, SolidColorBrush hint = null)
    {
        foreach (var s in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources["TextControlBackground" + s] = clear;
            box.Resources["TextControlBorderBrush" + s] = clear;
            box.Resources["TextControlForeground" + s] = foreground;
            box.Resources["TextControlPlaceholderForeground" + s] = hint ?? fieldPlaceholder;
        }
        box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.BorderThickness = new Thickness(0);
        box.Background = clear;
    }

    /// <summary>Puts an element in a row of the root grid.</summary>
    void Place(FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        root.Children.Add(element);
    }

    /// <summary>The action the leading control runs: the command's settings, or the agent picker.</summary>
    string LeadAction() => LeadsCommand() ? "commandSettings" : "agent";
    bool LeadsCommand()
    {
        var look = this.look;
        return look is { Small: true } || look?.Command != null || look?.ChatCommand != null;
    }

    static Visibility Shows(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
    static SolidColorBrush Solid(byte a, byte r, byte g, byte b) => new(ColorHelper.FromArgb(a, r, g, b));
    /// <summary>White at the given opacity.</summary>
    static Color WhiteColor(double alpha) => ColorHelper.FromArgb((byte)Math.Round(alpha * 255), 0xFF, 0xFF, 0xFF);
    static SolidColorBrush White(double alpha) => new(WhiteColor(alpha));

    /// <summary>Lays the drop outline over the card and routes the card's drag and paste events.</summary>
    void BuildDrop()
    {
        dropOutline = new Border
        {
            BorderBrush = Themed(SystemBlueDark(0.72), SystemBlueLight(0.72)),
            BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(WindowRadius),
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        Grid.SetRowSpan(dropOutline, root.RowDefinitions.Count);
        root.Children.Add(dropOutline);
        // The field's every drag is the card's: its own drop target would swallow the payload, and its DragEnter/DragLeave pair would fire a second, competing highlight.
        input.AllowDrop = false;
        root.AllowDrop = true;
        root.AddHandler(UIElement.DragEnterEvent, new DragEventHandler(OnDragOver), true);
        root.AddHandler(UIElement.DragOverEvent, new DragEventHandler(OnDragOver), true);
        root.AddHandler(UIElement.DragLeaveEvent, new DragEventHandler(OnDragLeave), true);
        root.AddHandler(UIElement.DropEvent, new DragEventHandler(OnDrop), true);
        input.Paste += OnAttachmentPaste;
    }

    /// <summary>Whether this bar takes the drag: readable content from outside, not one of its own chips.</summary>
    bool DropHere(DragEventArgs e) => bar.TakesDrop(id)
        && !e.DataView.Properties.ContainsKey(ChipDragMark) && DropReader.Takes(e.DataView);

    /// <summary>Lets a chip be dragged out, marked so the bar does not take it back as a drop.</summary>
    void ChipDrag(UIElement chip, SmartBarDrag drag)
    {
        ChipDragOut.Attach(chip, drag, ChipDragMark, log);
    }

    /// <summary>A drag hanging over the page's web view is the page's to drop on.</summary>
    bool OverPage(DragEventArgs e)
    {
        var look = this.look;
        if (look is not { Web: true } || web.ActualWidth <= 0 || web.ActualHeight <= 0) return false;
        var p = e.GetPosition(web);
        return p.X >= 0 && p.Y >= 0 && p.X < web.ActualWidth && p.Y < web.ActualHeight;
    }

    void Outline(bool on)
    {
        dropOutline.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        PaintBarEdge();
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        if (OverPage(e)) { Outline(false); return; }
        var taken = DropHere(e);
        e.AcceptedOperation = taken ? DataPackageOperation.Copy : DataPackageOperation.None;
        e.Handled = true;
        // Once per drag only: DragOver keeps firing while the pointer rests, and this line would log the same answer over and over.
        if (!dragLogged)
        {
            dragLogged = true;
            log.Info("smart bar drag", new Dictionary<string, object?> { ["taken"] = taken, ["formats"] = string.Join(",", e.DataView.AvailableFormats) });
        }
        Outline(taken);
    }

    void OnDragLeave(object sender, DragEventArgs e)
    {
        // Inner controls lose the drag on their own boundaries too; the window's own rect is the line the hover follows.
        if (!CursorInWindow()) { dragLogged = false; Outline(false); }
    }

    async void OnDrop(object sender, DragEventArgs e)
    {
        dragLogged = false;
        Outline(false);
        // Over the web view the drop is the page's alone.
        if (OverPage(e)) return;
        e.Handled = true;
        if (!DropHere(e)) { e.AcceptedOperation = DataPackageOperation.None; return; }
        e.AcceptedOperation = DataPackageOperation.Copy;
        var deferral = e.GetDeferral();
        List<IslandDroppedFile> files;
        string urls, text;
        try
        {
            (files, urls, text) =
                await DropReader.Read(e.DataView, log, "smart bar");
        }
        finally { deferral.Complete(); }
        bar.Drop(id, files, urls, text);
    }

    /// <summary>A paste that holds attachments goes to the bar through the same reader as a drop.</summary>
    async void OnAttachmentPaste(object sender, TextControlPasteEventArgs e)
    {
        DataPackageView view;
        try { view = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent(); }
        catch (Exception) { return; }
        if (!DropReader.PasteHolds(view) || !bar.TakesDrop(id)) return;
        e.Handled = true;
        bar.Paste(id, await DropReader.ReadPaste(view, log, "smart bar"));
    }

    /// <summary>Whether the cursor is still inside the window's rect.</summary>
    bool CursorInWindow()
    {
        var handle = hwnd.Invoke();
        if (handle == 0 || !NativeMethods.GetCursorPos(out var p)
            || !NativeMethods.GetWindowRect(handle, out var w)) return false;
        return p.X >= w.Left && p.X < w.Right && p.Y >= w.Top && p.Y < w.Bottom;
    }

    SolidColorBrush keycapFill => Themed(WhiteColor(0.06), WhiteColor(0.5));
    SolidColorBrush keycapStroke => Themed(WhiteColor(0.28), InkColor(0.25));
    /// <summary>The row's two fills: white at 0.1 lighting a picked row and white at 0.055 under the pointer in the dark scheme, the system's gray in the light one.</summary>
    SolidColorBrush rowSelected => Themed(WhiteColor(0.1), Rgb(0.1, 60, 60, 67));
    SolidColorBrush rowHovered => Themed(WhiteColor(0.055), Rgb(0.06, 60, 60, 67));
    /// <summary>The fill of a lit bare control.</summary>
    SolidColorBrush litFill => Themed(WhiteColor(0.1), InkColor(0.07));

    /// <summary>The glass face's top-to-bottom gradient, lit or at rest, tinted blue when active.</summary>
    LinearGradientBrush GlassBody(bool lit, bool active = false)
    {
        Color[] Stops(double top, double bottom, double tint) =>
            active ? new[] { Over(Blue(tint), WhiteColor(top)), Over(Blue(tint), WhiteColor(bottom)) }
                   : new[] { WhiteColor(top), WhiteColor(bottom) };
        return ThemedGradient(new Point(0, 0), new Point(0, 1),
            Stops(lit ? 0.2 : 0.12, lit ? 0.12 : 0.06, 0.22),
            Stops(lit ? 0.8 : 0.62, lit ? 0.58 : 0.4, 0.12));
    }

    /// <summary>The glint along a glass control's edge.</summary>
    LinearGradientBrush GlassLens() => ThemedGradient(new Point(0, 0), new Point(1, 1),
        new[] { WhiteColor(0.38), WhiteColor(0.05), WhiteColor(0.2) },
        new[] { WhiteColor(0.9), WhiteColor(0.15), WhiteColor(0.55) });

    /// <summary>The glass's shadow, deeper when lit; the light scheme casts a fainter, wider one.</summary>
    void Shade(Bead bead)
    {
        bead.Shadow.Opacity = (float)(light ? (bead.Lit ? 0.1 : 0.07) : (bead.Lit ? 0.38 : 0.28));
        bead.Shadow.BlurRadius = light ? 8 : 6;
    }

    /// <summary>The thin line around a glass control: blue when active, else a faint dark edge.</summary>
    Color EdgeColor(bool active) => active ? Blue(light ? 0.2 : 0.4)
        : light ? InkColor(0.12) : ColorHelper.FromArgb(ContextPreviewCard.Alpha(0.18), 0, 0, 0);

    /// <summary>Lays one colour over another.</summary>
    static Color Over(Color top, Color bottom)
    {
        var a = top.A / 255d; var b = bottom.A / 255d;
        var alpha = a + b * (1 - a);
        byte Mix(byte x, byte y) => (byte)Math.Round((x * a + y * b * (1 - a)) / alpha);
        return alpha <= 0 ? ColorHelper.FromArgb(0, 0, 0, 0)
            : ColorHelper.FromArgb((byte)Math.Round(alpha * 255),
                Mix(top.R, bottom.R), Mix(top.G, bottom.G), Mix(top.B, bottom.B));
    }

    /// <summary>The island's action blue at the given opacity.</summary>
    static Color Blue(double opacity) =>
        ColorHelper.FromArgb((byte)Math.Round(opacity * 255), IslandView.ActionBlue.R, IslandView.ActionBlue.G, IslandView.ActionBlue.B);

    /// <summary>Wraps content in a glass capsule of the given height.</summary>
    GlassCapsule GlassGroup(UIElement content, double height, double inset)
    {
        var capsule = new GlassCapsule(new Thickness(inset, 0, inset, 0))
        {
            Child = content, Height = height, VerticalAlignment = VerticalAlignment.Center,
        };
        GlassBead(capsule, height / 2);
        return capsule;
    }

    /// <summary>Paints a control for its rest: a bare control's fill and edge, or a glass control's body, edge and shade.</summary>
    void PaintControl(Grid control, Rest rest, bool lit, bool active)
    {
        if (rest == Rest.Bare)
        {
            control.Background = BareFill(lit, active);
            control.BorderBrush = BareEdge(active);
            return;
        }
        if (!beads.TryGetValue(control, out var bead)) return;
        bead.Glass.Fill = GlassBody(lit, active);
        bead.Lit = lit;
        bead.Active = active;
        bead.Edge.Color = EdgeColor(active);
        Shade(bead);
    }

    /// <summary>A bare control's fill: clear at rest, lit under the pointer, blue when active.</summary>
    SolidColorBrush BareFill(bool lit, bool active)
    {
        if (!active) return lit ? litFill : clear;
        return Themed(Blue(0.14), Blue(0.14));
    }

    /// <summary>The toggled-on border, blue at 0.3.</summary>
    SolidColorBrush BareEdge(bool active) => active ? Themed(Blue(0.3), Blue(0.3)) : clear;

    /// <summary>The send button: a filled round face with an up arrow, lit under the pointer.</summary>
    ButtonBox BuildSend()
    {
        var keycap = Themed(WhiteColor(0.9), InkColor(0.9));
        var lit = Themed(WhiteColor(1), InkColor(1));
        var button = new ButtonBox(() => bar.SendButton(id)) { Width = 28, Height = 28,
            CornerRadius = new CornerRadius(14), Background = keycap,
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Tag = "button" };
        button.Children.Add(Centered(IslandView.Lucide(ArrowUp, 18, 2.4, Themed(
            ColorHelper.FromArgb(255, 30, 30, 30), WhiteColor(1)))));
        Flexes(button);
        button.PointerEntered += (_, _) => button.Background = lit;
        Leaves(button, () => button.Background = keycap);
        // The send button commits its action from its own tap gesture.
        button.Tapped += (_, e) => { e.Handled = true; bar.SendButton(id); };
        Tip(button, "Send");
        AutomationProperties.SetAutomationId(button, "chat-send");
        return button;
    }
}
