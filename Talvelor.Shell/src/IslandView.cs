using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace Talvelor.Shell;

/// <summary>
/// The island window's native face, over its web page: each part of the island look as a
/// section of one black surface hanging from the top edge, and the pickers as panels at the
/// boxes the look gives them. What the user does goes to the host as island input: clicks by the
/// look's own ids, or by "part.action" where the look names only a label (capture.undo,
/// download.cancel, ask.submit ...); the composer's text, selection and keys by the field's id.
/// </summary>
internal sealed partial class IslandView
{
    private const double SurfaceRadius = 22;
    private const double SurfaceWidth = 400;

    private readonly string id;
    private readonly ShellApp app;
    private readonly Func<nint> hwnd;
    private readonly Grid root;
    private readonly Border page;
    private readonly Border surface;
    private readonly StackPanel sections;
    private readonly Canvas overlay;
    /// <summary>Each shown section with the look it was built from, in the order they stack.</summary>
    private readonly Dictionary<string, (string Key, FrameworkElement Part)> shown = [];
    private readonly Dictionary<string, (string Key, FrameworkElement Panel)> panels = [];
    private static readonly string[] Order =
        ["pill", "buttons", "field", "shortcuts", "answer", "ask", "avatar", "capture", "download", "save", "voice", "voiceReply"];
    private static readonly JsonSerializerOptions Keys = new() { IncludeFields = false };

    private IslandLook? look;
    private bool active;
    /// <summary>The capture's picture tile and the pill, where captures fly to.</summary>
    private FrameworkElement? captureTile;
    private FrameworkElement? pillFace;
    private ModelsPanel? models;
    /// <summary>The characters whose icon was sent, by id.</summary>
    private readonly HashSet<string> icons = [];

    public UIElement Root => root;

    public IslandView(string id, ShellApp app, WebView2 view, Func<nint> hwnd)
    {
        this.id = id;
        this.app = app;
        this.hwnd = hwnd;
        page = new Border { Child = view };
        sections = new StackPanel();
        surface = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
            CornerRadius = new CornerRadius(0, 0, SurfaceRadius, SurfaceRadius),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = 120,
            Padding = new Thickness(12, 6, 12, 10),
            Child = sections,
            Visibility = Visibility.Collapsed,
        };
        overlay = new Canvas();
        root = new Grid { Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), RequestedTheme = ElementTheme.Dark };
        root.Children.Add(page);
        root.Children.Add(surface);
        root.Children.Add(overlay);

        surface.PointerEntered += (_, _) => Send(IslandAction.Enter());
        surface.PointerExited += (_, _) => Send(IslandAction.Leave());
        surface.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Send(IslandAction.PointerDown())), true);
        // The host fits the window and its clickable area to what the surface takes.
        surface.SizeChanged += (_, e) => Send(IslandAction.Size("surface", e.NewSize.Width, e.NewSize.Height));
        surface.AllowDrop = true;
        surface.AddHandler(UIElement.DragEnterEvent, new DragEventHandler(OnDragOver), true);
        surface.AddHandler(UIElement.DragOverEvent, new DragEventHandler(OnDragOver), true);
        surface.AddHandler(UIElement.DropEvent, new DragEventHandler(OnDrop), true);
    }

    /// <summary>A rebuilt web view goes where the old one was.</summary>
    public void SetWeb(WebView2 view) => page.Child = view;

    public void Activated(bool on)
    {
        active = on;
        app.Dispatcher.Events.IslandFocused(id, on);
    }

    /// <summary>Keys go to the composer when it shows, else to the open picker's search.</summary>
    public void FocusInput()
    {
        if (fieldInput is { } input && input.Visibility == Visibility.Visible && input.XamlRoot is not null)
        {
            input.Focus(FocusState.Programmatic);
            input.SelectionStart = input.Text.Length;
            return;
        }
        models?.FocusSearch();
    }

    /// <summary>The page's own field was left: the keys come back to the native field.</summary>
    public void PageFieldLeft(bool frame)
    {
        if (frame) FocusInput();
    }

    public void Render(IslandLook look)
    {
        this.look = look;
        Section("pill", look.Pill, Pill);
        if (look.Pill?.Character is { Icon: true } character && icons.Add(character.Id)) SendIcon(character);
        Section("buttons", look.Buttons.Count > 0 ? look.Buttons : null, Buttons);
        Field(look.Field);
        Section("shortcuts", look.Shortcuts, Shortcuts);
        Section("answer", look.Answer, Answer);
        Section("ask", look.Ask, Ask);
        Section("avatar", look.Avatar, Avatar);
        Section("capture", look.Capture, Capture);
        Section("download", look.Download, Download);
        Section("save", look.Save, Save);
        Section("voice", look.Voice, Voice);
        Section("voiceReply", look.VoiceReply, VoiceReply);
        if (!shown.ContainsKey("capture")) captureTile = null;
        if (!shown.ContainsKey("pill")) pillFace = null;
        surface.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The rows and the search text change with every key, so they are left out of the panel's key.
        Panel("agentPicker", look.AgentPicker, agents => new
        {
            agents.Box.Height, agents.Name, agents.Configure, agents.Hint,
            Search = agents.Search is { } search ? search.Placeholder : null,
        }, agents => agents.Box, AgentPicker);
        if (look.AgentPicker is { } picker) AgentRows(picker);
        Panel("models", look.Models, picker => picker.Opened, picker => picker.Box, RenderModels);
        Panel("permissions", look.Permissions, permissions => permissions, permissions => permissions.Box, Permissions);
        if (look.Models is { } models) this.models?.Render(models);
        else this.models = null;
    }

    /// <summary>A picker's panel at its box, built again only when its look changed.</summary>
    private void Panel<T>(string name, T? part, Func<T, object> shape, Func<T, IslandArea> box, Func<T, FrameworkElement> build)
        where T : class
    {
        if (part is null)
        {
            if (panels.Remove(name, out var gone)) overlay.Children.Remove(gone.Panel);
            return;
        }
        var key = JsonSerializer.Serialize(shape(part), Keys);
        if (!panels.TryGetValue(name, out var was) || was.Key != key)
        {
            if (was.Panel is not null) overlay.Children.Remove(was.Panel);
            var panel = build(part);
            overlay.Children.Add(panel);
            panels[name] = (key, panel);
        }
        Place(box(part), panels[name].Panel);
    }

    /// <summary>Where a capture flies in the island: the pill's middle, in screen pixels.</summary>
    public CaptureFlyTarget? FlyTarget()
    {
        if (ScreenCenter(pillFace ?? surface) is not { } at) return null;
        return new CaptureFlyTarget(at.X, at.Y, CaptureFly.ChipWidth * at.Scale, CaptureFly.ChipHeight * at.Scale,
            CaptureFly.ChipRadius * at.Scale);
    }

    /// <summary>The middle of the capture's picture tile in screen pixels, with the window's scale.</summary>
    public (double X, double Y, double Scale)? CaptureTile() =>
        captureTile is { } tile && look?.Capture is { HasPicture: true } ? ScreenCenter(tile) : null;

    private (double X, double Y, double Scale)? ScreenCenter(FrameworkElement element)
    {
        var window = hwnd();
        if (window == 0 || !NativeMethods.IsWindowVisible(window) || element.XamlRoot is null
            || element.Visibility != Visibility.Visible || element.ActualWidth <= 0) return null;
        var origin = default(NativeMethods.Point);
        if (!NativeMethods.ClientToScreen(window, ref origin)) return null;
        var scale = element.XamlRoot.RasterizationScale;
        var middle = element.TransformToVisual(null).TransformPoint(new Point(element.ActualWidth / 2, element.ActualHeight / 2));
        return (origin.X + middle.X * scale, origin.Y + middle.Y * scale, scale);
    }

    private void Send(IslandAction input) => app.Dispatcher?.Events.IslandInput(id, input);

    private void Click(string target) => Send(IslandAction.Click(target));

    /// <summary>The island takes whatever the drop reader can read.</summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = DropReader.Takes(e.DataView) ? DataPackageOperation.Copy : DataPackageOperation.None;
        e.Handled = true;
    }

    /// <summary>A drop is read while the drag waits, then goes to the host.</summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!DropReader.Takes(e.DataView)) { e.AcceptedOperation = DataPackageOperation.None; return; }
        e.AcceptedOperation = DataPackageOperation.Copy;
        var deferral = e.GetDeferral();
        List<IslandDroppedFile> files;
        string urls, text;
        try
        {
            (files, urls, text) = await DropReader.Read(e.DataView, app.Log, "island");
        }
        finally { deferral.Complete(); }
        Send(IslandAction.Drop(files, urls, text));
    }

    /// <summary>A paste that holds files or a picture goes to the host through the same reader as a drop.</summary>
    private async void OnAttachmentPaste(object sender, TextControlPasteEventArgs e)
    {
        DataPackageView view;
        try { view = Clipboard.GetContent(); }
        catch (Exception) { return; }
        if (!DropReader.PasteHolds(view)) return;
        e.Handled = true;
        Send(IslandAction.Paste(await DropReader.ReadPaste(view, app.Log, "island")));
    }

    /// <summary>A click that opens something anchored to the element: its box in the window, in DIPs.</summary>
    private void ClickAt(string target, FrameworkElement anchor)
    {
        if (anchor.XamlRoot is null) { Click(target); return; }
        var at = anchor.TransformToVisual(root).TransformPoint(new Point(0, 0));
        Send(IslandAction.Click(target, new IslandArea(at.X, at.Y, anchor.ActualWidth, anchor.ActualHeight)));
    }

    /// <summary>Builds a section again only when its look changed, and keeps the sections in order.</summary>
    private void Section<T>(string name, T? part, Func<T, FrameworkElement> build) where T : class
    {
        if (part is null)
        {
            if (shown.Remove(name, out var gone)) sections.Children.Remove(gone.Part);
            return;
        }
        var key = JsonSerializer.Serialize(part, Keys);
        if (shown.TryGetValue(name, out var was) && was.Key == key) return;
        Put(name, key, build(part));
    }

    private void Put(string name, string key, FrameworkElement element)
    {
        if (shown.Remove(name, out var was)) sections.Children.Remove(was.Part);
        var rank = Array.IndexOf(Order, name);
        var at = sections.Children.Count(child => Array.IndexOf(Order, NameOf(child)) < rank);
        element.Tag = name;
        sections.Children.Insert(at, element);
        shown[name] = (key, element);
    }

    private static string NameOf(UIElement element) => (element as FrameworkElement)?.Tag as string ?? "";

    /// <summary>A panel at its box in the window.</summary>
    private static void Place(IslandArea box, FrameworkElement panel)
    {
        panel.Width = box.Width;
        panel.Height = box.Height;
        Canvas.SetLeft(panel, box.X);
        Canvas.SetTop(panel, box.Y);
    }

    /// <summary>A new picker opening: a fresh panel, its search focused.</summary>
    private FrameworkElement RenderModels(IslandModelsLook picker)
    {
        ModelsPanel panel = null!;
        panel = new ModelsPanel(
            false,
            Click,
            text => Send(IslandAction.Text("modelSearch", text)),
            SearchBox,
            (mark, size, radius) => Icon(mark, size, Ink(0.7)),
            Hovers,
            (button, bar) => Menu(button, bar.Efforts.Select(effort => (effort.Id, effort.Title, effort.Selected))),
            () => models == panel);
        models = panel;
        var face = Card(panel.Build(picker.Agent is not null));
        panel.FocusSearch();
        return face;
    }

    /// <summary>A menu of choices at the element; a choice goes out as a click by its id.</summary>
    private void Menu(FrameworkElement anchor, IEnumerable<(string Id, string Title, bool Selected)> choices)
    {
        var menu = new MenuFlyout { ShouldConstrainToRootBounds = false };
        foreach (var (choice, title, selected) in choices)
        {
            var item = SystemMenuItem(new ToggleMenuFlyoutItem { Text = title, IsChecked = selected }, active);
            item.Click += (_, _) => Click(choice);
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }

    private TextBox SearchBox() => new()
    {
        FontFamily = Text,
        FontSize = 13.5,
        MinHeight = 0,
        Padding = new Thickness(0),
        BorderThickness = new Thickness(0),
        Background = Clear,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        AllowDrop = false,
    };

    private static void Hovers(FrameworkElement element, Action<bool> on)
    {
        element.PointerEntered += (_, _) => on(true);
        element.PointerExited += (_, _) => on(false);
        element.PointerCaptureLost += (_, _) => on(false);
    }

    // --- The composer's field, kept across looks so focus and caret stay. ---

    private TextBox? fieldInput;
    private string fieldSent = "";
    private bool fieldSetting;
    private bool fieldComposing;
    private Border? fieldResults;
    private string resultsKey = "";

    private void Field(IslandFieldLook? field)
    {
        if (field is null)
        {
            if (shown.Remove("field", out var gone)) sections.Children.Remove(gone.Part);
            return;
        }
        var input = fieldInput ??= FieldInput();
        // The text and caret change with every key, so they are left out of the section's key.
        var key = JsonSerializer.Serialize(new
        {
            field.Placeholder, field.Send, field.SendTitle, field.Contexts, field.Tools, field.Actions,
            field.Stop, field.History,
        }, Keys);
        if (!shown.TryGetValue("field", out var was) || was.Key != key)
        {
            (input.Parent as Panel)?.Children.Remove(input);
            Put("field", key, Composer(field, input));
            resultsKey = "";
        }
        // The results follow the typing, so they change without taking the box out of the tree.
        var results = JsonSerializer.Serialize(field.Results, Keys);
        if (results != resultsKey && fieldResults is { } holder)
        {
            resultsKey = results;
            holder.Child = field.Results is { } list ? Results(list) : null;
        }
        input.PlaceholderText = field.Placeholder;
        // A look that only echoes what was typed leaves the box alone.
        if (!fieldComposing && field.Text != input.Text && field.Text != fieldSent)
        {
            fieldSetting = true;
            try
            {
                input.Text = field.Text;
                input.SelectionStart = Math.Clamp(field.Caret ?? field.Text.Length, 0, field.Text.Length);
            }
            finally { fieldSetting = false; }
            fieldSent = field.Text;
        }
        else if (field.Caret is { } caret && !fieldComposing && field.Text == input.Text && input.SelectionLength == 0
                 && input.SelectionStart != caret)
            input.SelectionStart = Math.Clamp(caret, 0, input.Text.Length);
    }

    private TextBox FieldInput()
    {
        var input = new TextBox
        {
            FontFamily = Text,
            FontSize = 15,
            MinHeight = 0,
            Padding = new Thickness(0, 4, 0, 4),
            BorderThickness = new Thickness(0),
            Background = Clear,
            Foreground = Ink(0.95),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            IsSpellCheckEnabled = false,
            AllowDrop = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        input.Resources["TextControlBackgroundFocused"] = Clear;
        input.Resources["TextControlBackgroundPointerOver"] = Clear;
        input.Resources["TextControlBorderBrushFocused"] = Clear;
        input.Loaded += (_, _) => PopBarView.HideDeleteButton(input);
        input.TextChanged += (_, _) =>
        {
            if (fieldSetting) return;
            fieldSent = input.Text;
            Send(IslandAction.Text("field", input.Text));
        };
        input.SelectionChanged += (_, _) =>
        {
            if (fieldSetting) return;
            Send(IslandAction.Selection("field", input.SelectionStart, input.SelectionStart + input.SelectionLength));
        };
        input.TextCompositionStarted += (_, _) => fieldComposing = true;
        input.TextCompositionEnded += (_, _) => fieldComposing = false;
        input.PreviewKeyDown += FieldKey;
        input.Paste += OnAttachmentPaste;
        return input;
    }

    /// <summary>The keys the host acts on; the rest type into the box.</summary>
    private void FieldKey(object sender, KeyRoutedEventArgs e)
    {
        if (fieldComposing) return;
        var history = look?.Field?.History;
        var results = look?.Field?.Results is { Open: true };
        string? key = e.Key switch
        {
            VirtualKey.Enter => "Enter",
            VirtualKey.Escape => "Escape",
            VirtualKey.Tab => "Tab",
            VirtualKey.Up when history?.Up == true || results => "ArrowUp",
            VirtualKey.Down when history?.Down == true || results => "ArrowDown",
            _ => null,
        };
        bool Down(VirtualKey modifier) =>
            Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(modifier)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        var ctrl = Down(VirtualKey.Control);
        var shift = Down(VirtualKey.Shift);
        var alt = e.KeyStatus.IsMenuKeyDown;
        // Vim's Control+J and Control+K walk the history too.
        if (key is null && ctrl && history?.Vim == true && e.Key is VirtualKey.J or VirtualKey.K)
            key = e.Key == VirtualKey.J ? "ArrowDown" : "ArrowUp";
        if (key is null) return;
        // Shift+Enter breaks the line where the caret stands.
        if (key == "Enter" && shift && !ctrl && sender is TextBox box)
        {
            e.Handled = true;
            var at = box.SelectionStart;
            box.SelectedText = "\r";
            box.Select(at + 1, 0);
            return;
        }
        e.Handled = true;
        Send(IslandAction.Key(key, ctrl, shift, alt, "field"));
    }
}
