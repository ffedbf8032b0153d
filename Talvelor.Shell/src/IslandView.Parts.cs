using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Talvelor.Shell.Core.Native;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Talvelor.Shell;

// The island's sections, each built from its part of the look.
internal sealed partial class IslandView
{
    private static readonly SolidColorBrush Clear = new(Color.FromArgb(0, 0, 0, 0));
    private static readonly FontFamily Fluent = new("Segoe Fluent Icons,Segoe MDL2 Assets");
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    private static readonly Color Green = Color.FromArgb(255, 48, 209, 88);

    /// <summary>
    /// Alpha is clamped to 0–1 and rounded to a byte. 0.92 becomes 235 and 0.5 becomes 128.
    /// </summary>
    private static SolidColorBrush Ink(double alpha) =>
        new(Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), 255, 255, 255));

    // --- The pill. ---

    private FrameworkElement Pill(IslandPillLook pill)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // The sprite wins over the glyph. The glyph is drawn only when there is no character or
        // its sprite cannot be built.
        if (pill.Character is { } character && Character(character) is { } sprite) row.Children.Add(sprite);
        else if (pill.Glyph.Frames.Count > 0) row.Children.Add(Glyph(pill.Glyph));
        if (pill.Running) row.Children.Add(Spinner(14));
        if (pill.Text != "") row.Children.Add(Words(pill.Text, 13, Ink(0.92), FontWeights.Medium));
        if (pill.Count > 0)
            row.Children.Add(Badge(pill.Count.ToString(), pill.CountNeedsYou ? ActionOrange : Color.FromArgb(60, 255, 255, 255)));
        if (pill.Dot is { } dot)
        {
            var mark = new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(Tint(dot, Green)), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(mark);
            if (pill.DotLabel != "") row.Children.Add(Words(pill.DotLabel, 12, Ink(0.6), FontWeights.Normal));
            // A count is shown beside the dot only when there is more than one.
            if (pill.DotCount > 1) row.Children.Add(Words(pill.DotCount.ToString(), 12, Ink(0.6), FontWeights.Normal));
        }
        if (pill.Widget is { Value.Length: > 0 } widget)
            row.Children.Add(Words(widget.Value, 12.5, new SolidColorBrush(Accent(widget.Accent)), FontWeights.SemiBold));
        // An idle pill is dimmed as a whole, badge and dot included.
        row.Opacity = pill.Idle ? 0.7 : 1;
        var face = Pressable(row, () => Click("pill"));
        face.MinHeight = 28;
        face.Padding = new Thickness(6, 2, 6, 2);
        face.CornerRadius = new CornerRadius(14);
        // The pill's accessible name falls back to its text when no name is given.
        AutomationProperties.SetName(face, pill.Name != "" ? pill.Name : pill.Text);
        // The pill's face is kept on the view as pillFace.
        return pillFace = face;
    }

    /// <summary>The glyph's frames, each a closed outline of x, y pairs, played over its duration.</summary>
    private FrameworkElement Glyph(IslandGlyphLook glyph)
    {
        // An empty colour draws in the island's near-white ink, and an unparseable one in plain
        // white.
        var ink = glyph.Color == "" ? Ink(0.92) : new SolidColorBrush(Tint(glyph.Color, Color.FromArgb(255, 255, 255, 255)));
        var shape = new Polygon { Fill = ink };
        // The glyph box falls back to 16 on a side when the look gives no size.
        var box = new Canvas
        {
            Width = glyph.Width > 0 ? glyph.Width : 16,
            Height = glyph.Height > 0 ? glyph.Height : 16,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = glyph.Glow > 0 ? 1 : 0.95,
        };
        box.Children.Add(shape);
        void Show(int frame)
        {
            var points = new PointCollection();
            var values = glyph.Frames[frame];
            // Values are read as x, y pairs, and an odd trailing value is ignored.
            for (var i = 0; i + 1 < values.Count; i += 2) points.Add(new Windows.Foundation.Point(values[i], values[i + 1]));
            shape.Points = points;
        }
        Show(0);
        // A single frame, a zero duration or fewer animations leave the first frame standing
        // without a timer.
        if (glyph.Frames.Count > 1 && glyph.Duration > 0 && !ReduceMotion)
        {
            var timer = box.DispatcherQueue.CreateTimer();
            // Each frame gets an equal share of the duration, so 8 frames over 2 seconds tick
            // every 250 ms.
            timer.Interval = TimeSpan.FromSeconds(glyph.Duration / glyph.Frames.Count);
            var frame = 0;
            timer.Tick += (_, _) =>
            {
                frame++;
                if (frame >= glyph.Frames.Count)
                {
                    // A glyph that plays once stops on its last frame and leaves it showing.
                    // Otherwise it wraps to the first frame.
                    if (glyph.Once) { timer.Stop(); return; }
                    frame = 0;
                }
                Show(frame);
            };
            // The timer runs only while the box is in the tree, so a removed glyph stops ticking
            // and resumes if it is added again.
            box.Loaded += (_, _) => timer.Start();
            box.Unloaded += (_, _) => timer.Stop();
        }
        return box;
    }

    /// <summary>The character's sprite: one cell of its atlas, the play look's first frame.</summary>
    private static FrameworkElement? Character(IslandCharacterLook character)
    {
        // A cover image, when given, is used in place of the atlas path. When neither resolves to
        // an address, no sprite is drawn.
        var source = character.Cover ?? character.Path;
        if (PopBarView.IconUri(source) is not { } uri) return null;
        // The sprite shows the play look's first frame only; it does not animate.
        var (column, row) = IslandCharacterLook.Cell(character.Play.Frame(0).Frame, character.Columns, character.Rows);
        var height = IslandCharacterLook.SlotHeight;
        var image = new Image { Source = new BitmapImage(uri), Stretch = Stretch.Fill };
        var slot = new Canvas { Height = height, VerticalAlignment = VerticalAlignment.Center };
        // The cell size depends on the sheet's pixel size, which is known only once the image
        // opens. Until then the slot has its height and no set width.
        image.ImageOpened += (_, _) =>
        {
            if (image.Source is not BitmapImage bitmap || bitmap.PixelWidth <= 0) return;
            // Columns and rows below 1 count as 1, so an unset grid takes the whole sheet as one
            // cell and never divides by zero.
            double cellWidth = bitmap.PixelWidth / (double)Math.Max(character.Columns, 1);
            double cellHeight = bitmap.PixelHeight / (double)Math.Max(character.Rows, 1);
            var width = IslandCharacterLook.SpriteWidth(cellWidth, cellHeight);
            // For example, a 512×256 sheet with 4 columns and 2 rows has 128×128 cells. A slot
            // height of 24 scales by 0.1875, so the sheet draws at 96×48.
            var scale = height / cellHeight;
            slot.Width = width;
            image.Width = bitmap.PixelWidth * scale;
            image.Height = bitmap.PixelHeight * scale;
            // The sheet is shifted up and left by the cell's scaled offset so the chosen cell sits
            // at the slot's origin. The clip hides the rest of the sheet.
            Canvas.SetLeft(image, -column * cellWidth * scale);
            Canvas.SetTop(image, -row * cellHeight * scale);
            slot.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, width, height) };
        };
        slot.Children.Add(image);
        return slot;
    }

    /// <summary>
    /// The character's icon for the host: the square around the head in the sprite's cell,
    /// scaled to the icon's side and sent as a base64 PNG.
    /// </summary>
    private async void SendIcon(IslandCharacterLook character)
    {
        if (PopBarView.IconUri(character.Cover ?? character.Path) is not { } uri) return;
        try
        {
            using var stream = await RandomAccessStreamReference.CreateFromUri(uri).OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var (column, row) = IslandCharacterLook.Cell(character.Play.Frame(0).Frame, character.Columns, character.Rows);
            double cellWidth = decoder.PixelWidth / (double)Math.Max(character.Columns, 1);
            double cellHeight = decoder.PixelHeight / (double)Math.Max(character.Rows, 1);
            var (x, y, side) = IslandCharacterLook.HeadCrop(character.Lifelike, cellWidth, cellHeight);
            // An empty or negative head square gives no icon, and nothing is sent.
            if (side <= 0) return;
            const int icon = IslandCharacterLook.IconSide;
            // The transform scales before it crops, so the square is taken in scaled pixels.
            var scale = icon / (double)side;
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Round(decoder.PixelWidth * scale),
                ScaledHeight = (uint)Math.Round(decoder.PixelHeight * scale),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            // The crop's corner is clamped so the icon-sized square stays inside the scaled sheet.
            // For example, a 1000-wide sheet at scale 0.32 is 320 wide, so X for a 64 icon is at
            // most 256.
            transform.Bounds = new BitmapBounds
            {
                X = (uint)Math.Min(Math.Round((column * cellWidth + x) * scale), transform.ScaledWidth - icon),
                Y = (uint)Math.Min(Math.Round((row * cellHeight + y) * scale), transform.ScaledHeight - icon),
                Width = icon,
                Height = icon,
            };
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
                ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            Send(IslandAction.Icon(character.Id,
                Convert.ToBase64String(Png.Encode(new Pixels(icon, icon, pixels.DetachPixelData()), alpha: true))));
        }
        catch (Exception error)
        {
            // This method is async void, so no caller sees its failure. Any error while reading,
            // decoding or encoding is logged here instead.
            app.Log.Warn("island icon not drawn", new Dictionary<string, object?> { ["error"] = error.Message });
        }
    }

    // --- The buttons. ---

    private FrameworkElement Buttons(List<IslandButtonLook> buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 2) };
        foreach (var button in buttons) row.Children.Add(Button(button));
        return row;
    }

    private FrameworkElement Button(IslandButtonLook button)
    {
        // A selected button takes its own tint, or the accent when it has none. Unselected buttons
        // use the resting ink.
        var ink = button.Selected ? new SolidColorBrush(button.Tint is { } tint ? Tint(tint, ActionBlue) : ActionBlue) : Ink(0.8);
        FrameworkElement content = button.Loading ? Spinner(14)
            : button.Text is { } text ? Words(text, 13, ink, FontWeights.Medium)
            : Icon(button.Glyph, 16, ink);
        var face = Pressable(content, () => ClickAt(button.Id, content));
        // Buttons are 30 high and at least 30 wide, so an icon-only button is a circle with radius
        // 15.
        face.MinWidth = face.Height = 30;
        // Only text buttons get side padding; an icon or spinner sits centred in the 30-DIP
        // circle.
        face.Padding = new Thickness(button.Text is null ? 0 : 10, 0, button.Text is null ? 0 : 10, 0);
        face.CornerRadius = new CornerRadius(15);
        face.BorderThickness = CrystalEdge;
        face.BorderBrush = Ink(0.1);
        face.Background = button.Selected ? Ink(0.14) : Ink(0.06);
        Tip(face, button.Tip);
        if (button.Selected) AutomationProperties.SetItemStatus(face, "Selected");
        return face;
    }

    // --- The composer. ---

    private FrameworkElement Composer(IslandFieldLook field, TextBox input)
    {
        var stack = new StackPanel { Spacing = 6, Width = SurfaceWidth, Margin = new Thickness(0, 4, 0, 0) };
        if (field.Contexts is { Count: > 0 } contexts)
        {
            var chips = new ChipFlow { Spacing = 6 };
            foreach (var context in contexts) chips.Children.Add(ContextChip(context));
            stack.Children.Add(chips);
        }
        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(input);
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Bottom };
        if (field.Stop is { } stop) trailing.Children.Add(Tool("stop", stop));
        if (field.Send != "")
        {
            // A send value of "stop" swaps the arrow for a square; the click sends the value
            // either way.
            var stopping = field.Send == "stop";
            var mark = stopping
                ? Lucide("M7 7 H17 V17 H7 Z", 12, 3, new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)))
                : Lucide("M12 19 V5 M5 12 L12 5 L19 12", 16, 2.6, new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)));
            var send = Pressable(mark, () => Click(field.Send));
            send.Width = send.Height = 30;
            send.CornerRadius = new CornerRadius(15);
            send.Background = Ink(0.92);
            Tip(send, field.SendTitle);
            trailing.Children.Add(send);
        }
        Grid.SetColumn(trailing, 1);
        line.Children.Add(trailing);
        stack.Children.Add(line);
        if (field.Tools is { } tools) stack.Children.Add(ComposerTools(tools));
        if (field.Actions is { } actions) stack.Children.Add(FollowUps(actions));
        // An empty border is added last and kept as fieldResults, so results can be placed below
        // the composer later.
        stack.Children.Add(fieldResults = new Border());
        return stack;
    }

    private FrameworkElement ContextChip(IslandContextLook context)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(Icon(context.Icon, 16, Ink(0.8)));
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 140 };
        texts.Children.Add(Words(context.Title, 12, Ink(0.92), FontWeights.Medium));
        if (context.Subtitle != "") texts.Children.Add(Words(context.Subtitle, 11, Ink(0.55), FontWeights.Normal));
        row.Children.Add(texts);
        var chip = Pressable(row, () => Click(context.Id));
        chip.Height = 32;
        chip.Padding = new Thickness(8, 0, 10, 0);
        chip.CornerRadius = new CornerRadius(10);
        chip.Background = Ink(0.08);
        AutomationProperties.SetName(chip, context.Title);
        return chip;
    }

    private FrameworkElement ComposerTools(IslandComposerToolsLook tools)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = IslandComposerToolsLook.Gap };
        if (tools.Bound is { } bound) row.Children.Add(Tool("bound", bound));
        if (tools.Agent is { } agent) row.Children.Add(Tool("agent", agent));
        // Both strips pass their buttons in the same order, so the tools read alike in the
        // composer and the follow-ups.
        Strip(row, tools.Permissions, tools.LiveScreen, tools.Doodle, tools.Voice, tools.VoiceInput, tools.Audio, tools.Model, tools.More);
        return row;
    }

    private FrameworkElement FollowUps(IslandFollowUpActionsLook actions)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = IslandFollowUpActionsLook.Gap, Height = IslandFollowUpActionsLook.Height };
        Strip(row, actions.Permissions, actions.LiveScreen, actions.Doodle, actions.Voice, actions.VoiceInput, actions.Audio, actions.Model, actions.More);
        return row;
    }

    /// <summary>The tool buttons both strips share, left to right.</summary>
    private void Strip(StackPanel row, IslandPermissionsButtonLook? permissions, IslandLiveScreenLook? live,
        IslandToolButtonLook? doodle, IslandToolButtonLook? voice, IslandVoiceInputLook? voiceInput,
        IslandPlayAudioLook? audio, IslandModelButtonLook? model, IslandToolButtonLook more)
    {
        if (permissions is not null)
        {
            var ink = permissions.Full ? new SolidColorBrush(FullAccessInk) : Ink(0.7);
            // The shield is drawn 4 DIPs larger than the look's icon size.
            FrameworkElement glyph = ShieldGlyph(permissions.Full, ink, IslandPermissionsButtonLook.Icon + 4, 1.8);
            row.Children.Add(ToolFace("permissions", glyph, permissions.Tip, permissions.Open));
        }
        if (live is not null)
        {
            var glyph = Lucide("M4 3 H20 A2 2 0 0 1 22 5 V15 A2 2 0 0 1 20 17 H4 A2 2 0 0 1 2 15 V5 A2 2 0 0 1 4 3 Z M8 21 H16 M12 17 V21",
                16, 1.8, live.On ? new SolidColorBrush(ActionBlue) : Ink(0.7));
            row.Children.Add(ToolFace("liveScreen", glyph, live.Tip, live.On));
        }
        if (doodle is not null) row.Children.Add(Tool("doodle", doodle));
        // A voice input, when present, takes the plain voice button's place.
        if (voiceInput is not null) row.Children.Add(VoiceInput(voiceInput));
        else if (voice is not null) row.Children.Add(Tool("voice", voice));
        if (audio is not null)
        {
            var glyph = Lucide(audio.Icon == "on"
                    ? "M11 5 L6 9 H2 V15 H6 L11 19 Z M15.5 8.5 A5 5 0 0 1 15.5 15.5 M19 5 A10 10 0 0 1 19 19"
                    : "M11 5 L6 9 H2 V15 H6 L11 19 Z M22 9 L16 15 M16 9 L22 15",
                16, 1.8, Ink(0.7));
            row.Children.Add(ToolFace("audio", glyph, audio.Tip, audio.Icon == "on"));
        }
        if (model is not null) row.Children.Add(ModelButton(model));
        row.Children.Add(Tool("more", more));
    }

    private FrameworkElement Tool(string name, IslandToolButtonLook tool) =>
        ToolFace(name, Icon(tool.Icon, 16, Ink(0.7)), tool.Tip, tool.Open);

    private FrameworkElement ToolFace(string name, FrameworkElement glyph, string tip, bool open)
    {
        // The face is declared first so its own click can name it as the point to open from. It is
        // assigned before any tap can run.
        Border face = null!;
        face = Pressable(glyph, () => ClickAt(name, face));
        face.Width = face.Height = IslandComposerToolsLook.Button;
        face.CornerRadius = new CornerRadius(IslandComposerToolsLook.Button / 2);
        face.BorderThickness = CrystalEdge;
        face.BorderBrush = Ink(0.1);
        face.Background = open ? Ink(0.16) : Ink(0.05);
        Tip(face, tip);
        return face;
    }

    private FrameworkElement ModelButton(IslandModelButtonLook model)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = IslandModelButtonLook.Gap };
        row.Children.Add(new TextBlock
        {
            Text = model.Title, FontSize = IslandModelButtonLook.Font, FontFamily = Text, FontWeight = FontWeights.Medium,
            Foreground = Ink(model.Placeholder ? 0.5 : 0.85), MaxWidth = IslandModelButtonLook.HomeMaxWidth,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        if (model.Fast != "")
        {
            var bolt = FastMark(ActionBlue);
            bolt.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(bolt, model.Fast);
            row.Children.Add(bolt);
        }
        // As with ToolFace, the click needs the face it belongs to.
        Border face = null!;
        face = Pressable(row, () => ClickAt("model", face));
        face.Height = IslandModelButtonLook.Height;
        face.Padding = new Thickness(IslandModelButtonLook.Side, 0, IslandModelButtonLook.Side, 0);
        face.CornerRadius = new CornerRadius(IslandModelButtonLook.Radius);
        face.BorderThickness = model.Placeholder ? new Thickness(1) : CrystalEdge;
        face.BorderBrush = Ink(model.Placeholder ? 0.25 : 0.1);
        face.Background = model.Open ? Ink(0.16) : Ink(0.05);
        Tip(face, model.Reasoning != "" ? model.Title + ", " + model.Reasoning : model.Title);
        return face;
    }

    private FrameworkElement VoiceInput(IslandVoiceInputLook voice)
    {
        var grid = new Grid { Width = IslandVoiceInputLook.Width, Height = IslandVoiceInputLook.Height, ColumnSpacing = IslandVoiceInputLook.Gap };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var cancel = Disc(Lucide("M5.15 6.3 L18.85 17.7 M18.85 6.3 L5.15 17.7", 9, 3, Ink(0.85)), IslandVoiceInputLook.CancelDisc, Ink(0.12),
            () => Click("voiceInput.cancel"), voice.Cancel);
        grid.Children.Add(cancel);
        // While processing, the level bars give way to a spinner of the same box.
        FrameworkElement middle = voice.Processing ? Spinner(IslandVoiceInputLook.BarBox) : Levels(voice.Levels, IslandVoiceInputLook.BarBox);
        middle.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);
        var send = Disc(Lucide("M12 19 V5 M5 12 L12 5 L19 12", 11, 3, new SolidColorBrush(Color.FromArgb(255, 0, 0, 0))),
            IslandVoiceInputLook.SendDisc, Ink(0.92), () => Click("voiceInput.send"), voice.Send);
        Grid.SetColumn(send, 2);
        grid.Children.Add(send);
        return grid;
    }

    private FrameworkElement Results(IslandResultsLook results)
    {
        // The results are built even when closed and only collapsed, so they take no space until
        // opened.
        var stack = new StackPanel { Spacing = 2, Visibility = results.Open ? Visibility.Visible : Visibility.Collapsed };
        if (results.Title != "")
        {
            var head = new Grid { Margin = new Thickness(6, 4, 6, 2) };
            head.Children.Add(Words(results.Title, 12, Ink(0.55), FontWeights.SemiBold));
            if (results.Key != "")
            {
                var keys = Words(results.Key, 11.5, Ink(0.45), FontWeights.Normal);
                keys.HorizontalAlignment = HorizontalAlignment.Right;
                head.Children.Add(keys);
            }
            stack.Children.Add(head);
        }
        if (results.List is { } list)
            foreach (var row in list.Rows)
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                content.Children.Add(Icon(row.Icon, IslandResultsListLook.Tile, Ink(0.8)));
                content.Children.Add(Words(row.Title, 13.5, Ink(0.92), FontWeights.Medium));
                var face = Pressable(content, () => Click(row.Id));
                face.Height = IslandResultsListLook.Row;
                face.Padding = new Thickness(IslandResultsListLook.RowSide, 0, IslandResultsListLook.RowSide, 0);
                face.CornerRadius = new CornerRadius(IslandResultsListLook.RowRadius);
                // The selected row is matched by id, and the highlight is the only mark of it.
                if (row.Id == list.Selected) face.Background = Ink(0.1);
                stack.Children.Add(face);
            }
        for (var i = 0; i < results.Actions.Count; i++)
        {
            var action = results.Actions[i];
            var index = i;
            var content = new Grid();
            content.Children.Add(Words(action.Title, 13.5, Ink(0.92), FontWeights.Medium));
            if (action.Keys != "")
            {
                var keys = Words(action.Keys, 12, Ink(0.45), FontWeights.Normal);
                keys.HorizontalAlignment = HorizontalAlignment.Right;
                content.Children.Add(keys);
            }
            // The loop variable is shared by every closure in a for loop, so the index is copied
            // first. Without the copy every action would click "results." plus the final count.
            var face = Pressable(content, () => Click("results." + index));
            face.Height = IslandResultsListLook.Row;
            face.Padding = new Thickness(IslandResultsListLook.RowSide, 0, IslandResultsListLook.RowSide, 0);
            face.CornerRadius = new CornerRadius(IslandResultsListLook.RowRadius);
            if (action.AutoFocus) face.Background = Ink(0.1);
            stack.Children.Add(face);
        }
        return stack;
    }

    // --- The shortcuts. ---

    private FrameworkElement Shortcuts(IslandShortcutsLook look)
    {
        var stack = new StackPanel { Spacing = 8, Width = SurfaceWidth, Margin = new Thickness(0, 6, 0, 0) };
        if (look.Weather is { } weather) stack.Children.Add(Weather(weather));
        if (look.Widgets is { } widgets) stack.Children.Add(Widgets(widgets));
        // The empty notice shows only when there are no cells, even if the look carries one.
        if (look.Empty is { } empty && look.Cells.Count == 0)
        {
            stack.Children.Add(Words(empty.Title, 14, Ink(0.92), FontWeights.SemiBold, center: true));
            if (empty.Subtitle != "") stack.Children.Add(Words(empty.Subtitle, 12.5, Ink(0.55), FontWeights.Normal, center: true));
        }
        if (look.Cells.Count > 0)
        {
            var cells = new ChipFlow { Spacing = 6 };
            // A per-page count of 0 or less shows every cell on one page. Page 2 at 8 per page
            // skips 16 cells.
            var perPage = look.PerPage > 0 ? look.PerPage : look.Cells.Count;
            foreach (var cell in look.Cells.Skip(look.Page * perPage).Take(perPage)) cells.Children.Add(Cell(cell));
            // The wheel is kept from the scrolling parent. Its delta goes to the host, which turns
            // the page and sends the look again.
            cells.PointerWheelChanged += (_, e) =>
            {
                e.Handled = true;
                Send(IslandAction.Wheel("shortcuts", e.GetCurrentPoint(cells).Properties.MouseWheelDelta));
            };
            stack.Children.Add(cells);
        }
        if (look.Pages > 1)
        {
            var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
            for (var page = 0; page < look.Pages; page++)
                dots.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = Ink(page == look.Page ? 0.85 : 0.3) });
            stack.Children.Add(dots);
        }
        return stack;
    }

    private FrameworkElement Cell(IslandCellLook cell)
    {
        var stack = new StackPanel { Spacing = 4, Width = 60 };
        var image = Icon(cell.Icon, 28, Ink(0.85));
        image.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(image);
        stack.Children.Add(Words(cell.Title, 11, Ink(0.75), FontWeights.Normal, center: true));
        var face = Pressable(stack, () => Click(cell.Id));
        face.Padding = new Thickness(4, 8, 4, 6);
        face.CornerRadius = new CornerRadius(12);
        AutomationProperties.SetName(face, cell.Title);
        if (cell.Menu.Count > 0)
            face.ContextRequested += (_, e) =>
            {
                e.Handled = true;
                // The menu may extend past the island's window instead of being cut at its edge.
                var menu = new MenuFlyout { ShouldConstrainToRootBounds = false };
                foreach (var entry in cell.Menu)
                {
                    // Each item takes the accent when the view is active, like the system menu.
                    var item = SystemMenuItem(new MenuFlyoutItem { Text = entry.Title }, active);
                    item.Click += (_, _) => Click(entry.Id);
                    menu.Items.Add(item);
                }
                menu.ShowAt(face);
            };
        return face;
    }

    private FrameworkElement Weather(IslandWeatherLook weather)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(14), Background = Ink(0.07) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(weather.Kind == "loading" ? Spinner(24) : Icon(weather.Icon, 28, Ink(0.9)));
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Words(weather.Title, 14, Ink(0.95), FontWeights.SemiBold));
        // Empty parts are dropped, so a missing detail leaves no stray gap before the place.
        var detail = string.Join("  ", new[] { weather.Detail, weather.Place }.Where(part => part != ""));
        if (detail != "") texts.Children.Add(Words(detail, 12, Ink(0.6), FontWeights.Normal));
        // Only the first high and low are shown, and only when both lists have values.
        if (weather.High is { Count: > 0 } high && weather.Low is { Count: > 0 } low)
            texts.Children.Add(Words("↑ " + high[0] + "  ↓ " + low[0], 12, Ink(0.6), FontWeights.Normal));
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        if (weather.Button != "")
        {
            var button = PillButton(weather.Button, () => Click("weather.button"));
            button.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);
        }
        return grid;
    }

    private FrameworkElement Widgets(IslandWidgetsLook widgets)
    {
        var stack = new StackPanel { Spacing = IslandWidgetsLook.Spacing };
        if (widgets.Tiles.Count == 0 && widgets.Placeholder != "")
            stack.Children.Add(Words(widgets.Placeholder, 12.5, Ink(0.55), FontWeights.Normal, center: true));
        var tiles = new Grid { ColumnSpacing = IslandWidgetsLook.Spacing, RowSpacing = IslandWidgetsLook.Spacing };
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < widgets.Tiles.Count; i++)
        {
            // Tiles fill two columns, with one row added per pair. The fourth tile (i = 3) goes to
            // row 1, column 1.
            if (i % 2 == 0) tiles.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tile = WidgetTile(widgets.Tiles[i]);
            Grid.SetRow(tile, i / 2);
            Grid.SetColumn(tile, i % 2);
            tiles.Children.Add(tile);
        }
        if (widgets.Tiles.Count > 0) stack.Children.Add(tiles);
        if (widgets.Notice != "") stack.Children.Add(Words(widgets.Notice, 12, Ink(0.55), FontWeights.Normal, center: true));
        if (widgets.Confirm is { } confirm)
        {
            var box = new StackPanel { Spacing = 8, Padding = new Thickness(12), CornerRadius = new CornerRadius(IslandWidgetsLook.TileRadius), Background = Ink(0.08) };
            box.Children.Add(Words(confirm.Message, 13, Ink(0.92), FontWeights.Medium, center: true));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(PillButton(confirm.Cancel, () => Click("widgets.confirm.cancel")));
            var ok = PillButton(confirm.Ok, () => Click("widgets.confirm.ok"));
            if (confirm.Destructive) ok.Background = new SolidColorBrush(Color.FromArgb(255, 255, 69, 58));
            buttons.Children.Add(ok);
            box.Children.Add(buttons);
            stack.Children.Add(box);
        }
        return stack;
    }

    private FrameworkElement WidgetTile(IslandWidgetTileLook tile)
    {
        var accent = Accent(tile.Accent);
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        if (tile.Header != "") texts.Children.Add(Words(tile.Header, 11, new SolidColorBrush(accent), FontWeights.SemiBold));
        if (tile.State is { } state)
            texts.Children.Add(Words(state.Text, 12.5, Ink(0.6), FontWeights.Normal));
        else if (tile.Rows.Count > 0)
            foreach (var row in tile.Rows.Take(2))
            {
                var line = new Grid();
                line.Children.Add(Words(row.Text, 12, Ink(0.85), FontWeights.Normal));
                var trailing = Words(row.Trailing, 12, new SolidColorBrush(Accent(row.Accent)), FontWeights.Medium);
                trailing.HorizontalAlignment = HorizontalAlignment.Right;
                line.Children.Add(trailing);
                texts.Children.Add(line);
            }
        else if (tile.Main == "" && tile.Empty != "")
            texts.Children.Add(Words(tile.Empty, 12.5, Ink(0.5), FontWeights.Normal));
        else
        {
            texts.Children.Add(Words(tile.Main, 15, Ink(0.95), FontWeights.SemiBold));
            var detail = string.Join("  ", new[] { tile.Detail, tile.Trend }.Where(part => part != ""));
            if (detail != "") texts.Children.Add(Words(detail, 11.5, Ink(0.55), FontWeights.Normal));
        }
        grid.Children.Add(texts);
        if (tile.Busy)
        {
            var spin = Spinner(16);
            Grid.SetColumn(spin, 1);
            grid.Children.Add(spin);
        }
        else if (tile.Kind == "ring")
        {
            var ring = Ring(tile.Fraction, accent);
            Grid.SetColumn(ring, 1);
            grid.Children.Add(ring);
        }
        // A tile without a click still presses and animates, but sends nothing.
        var face = Pressable(grid, () => { if (tile.Click != "") Click(tile.Click); });
        face.Height = IslandWidgetsLook.TileHeight;
        face.Padding = new Thickness(10, 0, 10, 0);
        face.CornerRadius = new CornerRadius(IslandWidgetsLook.TileRadius);
        face.Background = Ink(0.07);
        face.Opacity = tile.Stale ? IslandWidgetsLook.StaleOpacity : 1;
        // A live tile is edged in its accent at alpha 90; other tiles have no edge.
        if (tile.Live) face.BorderBrush = new SolidColorBrush(Color.FromArgb(90, accent.R, accent.G, accent.B));
        face.BorderThickness = tile.Live ? new Thickness(1) : new Thickness(0);
        if (tile.Menu.Count > 0)
            face.ContextRequested += (_, e) =>
            {
                e.Handled = true;
                var menu = new MenuFlyout { ShouldConstrainToRootBounds = false };
                foreach (var entry in tile.Menu)
                {
                    if (entry.Divider) { menu.Items.Add(new MenuFlyoutSeparator()); continue; }
                    var item = SystemMenuItem(new MenuFlyoutItem { Text = entry.Title }, active);
                    if (entry.Destructive) item.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 69, 58));
                    item.Click += (_, _) => Click(entry.Click);
                    menu.Items.Add(item);
                }
                menu.ShowAt(face);
            };
        return face;
    }

    /// <summary>A ring filled to a fraction, from twelve o'clock clockwise.</summary>
    private static FrameworkElement Ring(double fraction, Color accent)
    {
        const double size = IslandWidgetsLook.RingSize, width = IslandWidgetsLook.RingWidth;
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Ellipse { Stroke = Ink(0.12), StrokeThickness = width });
        var part = Math.Clamp(fraction, 0, 1);
        // A zero fraction draws only the track, since an arc of no length has no shape.
        if (part > 0)
        {
            // The radius is inset by half the stroke so the stroke stays inside the box. A 24 box
            // with a width of 3 gives a radius of 10.5.
            var radius = (size - width) / 2;
            var center = size / 2;
            // A full ring would end where it starts, and an arc between equal points draws
            // nothing. The tiny angle taken off keeps a full ring visible.
            var angle = part * 2 * Math.PI - 1e-4;
            // The angle is measured from twelve o'clock with y growing downward, so it runs
            // clockwise. A quarter puts the end at three o'clock: (center + radius, center).
            var end = new Windows.Foundation.Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(center, center - radius) };
            figure.Segments.Add(new ArcSegment
            {
                Point = end, Size = new Windows.Foundation.Size(radius, radius),
                IsLargeArc = part > 0.5, SweepDirection = SweepDirection.Clockwise,
            });
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geometry, Stroke = new SolidColorBrush(accent), StrokeThickness = width,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            });
        }
        return grid;
    }

    // --- The answer. ---

    private FrameworkElement Answer(IslandAnswerLook answer)
    {
        var stack = new StackPanel { Spacing = 8, Width = IslandAnswerLook.TextWidth, Margin = new Thickness(0, IslandAnswerLook.LabelTop, 0, 4) };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The spinner shows while looking or whenever the dot is asked for.
        if (answer.Phase == "looking" || answer.Dot) label.Children.Add(Spinner(12));
        label.Children.Add(Words(answer.Label, 12.5, Ink(0.6), FontWeights.Medium));
        head.Children.Add(label);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (answer.Language is { } language)
            tools.Children.Add(PillButton(language.Title, () => Click("answer.language")));
        if (answer.Close != "")
            tools.Children.Add(Disc(Lucide("M5.15 6.3 L18.85 17.7 M18.85 6.3 L5.15 17.7", 9, 2.6, Ink(0.8)), 22, Ink(0.1),
                () => Click("answer.close"), answer.Close));
        Grid.SetColumn(tools, 1);
        head.Children.Add(tools);
        stack.Children.Add(head);

        // A picture that cannot be read is left out rather than shown empty.
        if (answer.Image != "" && Picture(answer.Image, answer.ImageSize.Width, answer.ImageSize.Height) is { } image)
            stack.Children.Add(image);
        if (answer.Blocks is { } blocks)
        {
            var body = new StackPanel { Spacing = 6 };
            foreach (var block in blocks)
            {
                var code = block.Kind == "code";
                body.Children.Add(new TextBlock
                {
                    Text = block.Text,
                    FontFamily = code ? Mono : Text,
                    FontSize = code ? IslandAnswerLook.CodeFontSize : IslandAnswerLook.FontSize,
                    LineHeight = code ? IslandAnswerLook.CodeLineHeight : IslandAnswerLook.LineHeight,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    Foreground = Ink(0.92),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Padding = code ? new Thickness(10, 6, 10, 6) : new Thickness(0),
                });
            }
            // The text scrolls only when the host marks it as overflowing and gives a height.
            // Otherwise it grows with the content.
            if (answer.Overflow && answer.TextHeight > 0)
                stack.Children.Add(new ScrollViewer { Content = body, MaxHeight = answer.TextHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            else stack.Children.Add(body);
        }
        if (answer.Message != "")
            stack.Children.Add(new TextBlock
            {
                Text = answer.Message, FontSize = 14, LineHeight = IslandAnswerLook.MessageLineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = Ink(0.8), TextWrapping = TextWrapping.Wrap,
            });
        foreach (var note in new[] { answer.Note, answer.Hint })
            if (note != "") stack.Children.Add(Words(note, 12, Ink(0.5), FontWeights.Normal));
        var buttons = Actions(("answer.retry", answer.Retry), ("answer.openChat", answer.OpenChat), ("answer.settings", answer.Settings));
        if (buttons is not null) stack.Children.Add(buttons);
        // Hovering the answer is reported so the host can react to it.
        stack.PointerEntered += (_, _) => Send(IslandAction.Hover("answer"));
        return stack;
    }

    // --- The ask. ---

    private FrameworkElement Ask(IslandAskLook ask)
    {
        var stack = new StackPanel { Spacing = 8, Width = SurfaceWidth, Margin = new Thickness(0, 8, 0, 4) };
        if (ask.Approval != "") stack.Children.Add(Words(ask.Approval, 11.5, new SolidColorBrush(ActionOrange), FontWeights.SemiBold));
        if (ask.Title != "") stack.Children.Add(Words(ask.Title, 15, Ink(0.95), FontWeights.SemiBold));
        foreach (var (text, alpha) in new[] { (ask.Message, 0.85), (ask.Detail, 0.55) })
            if (text != "")
                stack.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = Ink(alpha), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        if (ask.Options.Count > 0)
        {
            var options = new StackPanel { Spacing = 4 };
            foreach (var option in ask.Options)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(Words(option.Title, 13.5, Ink(0.92), FontWeights.Medium));
                if (option.Selected)
                {
                    var check = Checkmark(14, 2.4, new SolidColorBrush(ActionBlue));
                    Grid.SetColumn(check, 1);
                    row.Children.Add(check);
                }
                var face = Pressable(row, () => Click(option.Id));
                face.MinHeight = 34;
                face.Padding = new Thickness(12, 0, 12, 0);
                face.CornerRadius = new CornerRadius(10);
                face.Background = option.Selected ? Ink(0.12) : Ink(0.06);
                AutomationProperties.SetName(face, option.Title);
                options.Children.Add(face);
            }
            // 200 DIPs are counted as the rest of the ask. IslandAskFit.OptionsHeight takes them
            // and the ask's MaxHeight to cap the options' height.
            var rest = 200.0;
            stack.Children.Add(new ScrollViewer
            {
                Content = options,
                MaxHeight = IslandAskFit.OptionsHeight(ask.MaxHeight, rest),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            });
        }
        if (ask.Field is { } field)
        {
            var box = new TextBox
            {
                Text = field.Text, PlaceholderText = field.Placeholder, FontFamily = Text, FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MaxHeight = 120,
            };
            // Every keystroke sends the whole text, not the change.
            box.TextChanged += (_, _) => Send(IslandAction.Text("ask", box.Text));
            stack.Children.Add(box);
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (ask.Cancel != "") buttons.Children.Add(PillButton(ask.Cancel, () => Click("ask.cancel")));
        if (ask.Submit != "")
        {
            // A submit that cannot go ahead still presses and fades, but sends nothing.
            var submit = PillButton(ask.Submit, () => { if (ask.CanSubmit) Click("ask.submit"); });
            submit.Background = ask.CanSubmit ? new SolidColorBrush(ActionBlue) : Ink(0.08);
            submit.Opacity = ask.CanSubmit ? 1 : 0.5;
            buttons.Children.Add(submit);
        }
        if (buttons.Children.Count > 0) stack.Children.Add(buttons);
        if (ask.Footer != "") stack.Children.Add(Words(ask.Footer, 11.5, Ink(0.45), FontWeights.Normal));
        return stack;
    }

    // --- The avatar. ---

    private FrameworkElement Avatar(IslandAvatarLook avatar)
    {
        var stack = new StackPanel { Spacing = 8, Width = SurfaceWidth, Margin = new Thickness(0, 6, 0, 4) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (avatar.Back != "")
            head.Children.Add(Disc(Lucide("M15 18 L9 12 L15 6", 12, 2.4, Ink(0.85)), 26, Ink(0.08), () => Click("avatar.back"), avatar.Back));
        foreach (var tab in avatar.Tabs)
        {
            var face = PillButton(tab.Title, () => Click(tab.Id));
            face.Background = tab.Selected ? Ink(0.16) : Clear;
            head.Children.Add(face);
        }
        if (avatar.Count is { } count) head.Children.Add(Words(count, 12, Ink(0.5), FontWeights.Normal));
        if (avatar.Spinner) head.Children.Add(Spinner(14));
        stack.Children.Add(head);
        if (avatar.Center is { } center)
        {
            var middle = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 12, 0, 12) };
            if (center.Spinner) middle.Children.Add(Spinner(20));
            if (center.Text != "") middle.Children.Add(Words(center.Text, 13, Ink(0.6), FontWeights.Normal, center: true));
            if (center.Retry is { } retry) middle.Children.Add(PillButton(retry, () => Click("avatar.retry")));
            stack.Children.Add(middle);
        }
        foreach (var block in avatar.Blocks) stack.Children.Add(AvatarBlock(block));
        if (avatar.Remove != "") stack.Children.Add(PillButton(avatar.Remove, () => Click("avatar.remove")));
        stack.Padding = avatar.Inset ? new Thickness(8, 0, 8, 0) : new Thickness(0);
        return stack;
    }

    private FrameworkElement AvatarBlock(IslandAvatarBlockLook block)
    {
        var stack = new StackPanel { Spacing = 6, Opacity = block.Disabled ? 0.5 : 1 };
        if (block.Title != "") stack.Children.Add(Words(block.Title, 12.5, Ink(block.Ok ? 0.92 : 0.6), FontWeights.SemiBold));
        if (block.Left is not null || block.Right is not null)
        {
            var row = new Grid();
            var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            // Missing lists count as empty, so one side alone still lays out.
            foreach (var quick in block.Left ?? []) left.Children.Add(Quick(quick));
            foreach (var quick in block.Right ?? []) right.Children.Add(Quick(quick));
            row.Children.Add(left);
            row.Children.Add(right);
            stack.Children.Add(row);
        }
        if (block.Placeholder != "" || block.Send != "")
        {
            var line = new Grid { ColumnSpacing = 6 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = new TextBox { Text = block.Text, PlaceholderText = block.Placeholder, FontFamily = Text, FontSize = 13.5, IsEnabled = !block.Disabled };
            box.TextChanged += (_, _) => Send(IslandAction.Text(block.Id, box.Text));
            line.Children.Add(box);
            if (block.Send != "")
            {
                var send = Disc(Lucide("M12 19 V5 M5 12 L12 5 L19 12", 12, 2.8, new SolidColorBrush(Color.FromArgb(255, 0, 0, 0))), 28,
                    Ink(block.CanSend ? 0.92 : 0.3), () => { if (block.CanSend) Click(block.Id + ".send"); }, block.Send);
                Grid.SetColumn(send, 1);
                line.Children.Add(send);
            }
            stack.Children.Add(line);
        }
        else if (block.Text != "")
            stack.Children.Add(new TextBlock { Text = block.Text, FontSize = 13, Foreground = Ink(0.85), TextWrapping = TextWrapping.Wrap });
        var items = new ChipFlow { Spacing = 6 };
        foreach (var button in block.Buttons ?? []) items.Children.Add(PillButton(button.Title, () => Click(button.Id)));
        foreach (var card in block.Cards ?? []) items.Children.Add(PillButton(card.Title, () => Click(card.Id)));
        foreach (var chip in block.Chips ?? []) items.Children.Add(PillButton(chip.Title, () => Click(chip.Id)));
        foreach (var tile in block.Tiles ?? [])
        {
            var glyph = tile.D != "" ? Lucide(tile.D, 22, 1.8, Ink(0.85)) : Spinner(16);
            // The flip mirrors about x = 11, the middle of the 22-DIP glyph, so the glyph stays in
            // place.
            if (tile.Flip) glyph.RenderTransform = new ScaleTransform { ScaleX = -1, CenterX = 11 };
            var face = Pressable(glyph, () => Click(tile.Id));
            face.Width = face.Height = 44;
            face.CornerRadius = new CornerRadius(10);
            face.Background = Ink(block.Lifted ? 0.12 : 0.07);
            Tip(face, tile.Tip);
            items.Children.Add(face);
        }
        if (items.Children.Count > 0) stack.Children.Add(items);
        if (block.Empty is { } empty) stack.Children.Add(Words(empty, 12.5, Ink(0.5), FontWeights.Normal, center: true));
        return stack;
    }

    private FrameworkElement Quick(IslandAvatarQuickLook quick)
    {
        FrameworkElement content = quick.D is { Length: > 0 } d ? Lucide(d, 16, 1.8, Ink(0.85))
            : quick.Title is { } title ? Words(title, 12.5, Ink(0.85), FontWeights.Medium)
            : Icon(quick.Icon, 16, Ink(0.85));
        // A disabled quick action fades to 0.4 but still presses; its click is dropped.
        var face = Pressable(content, () => { if (!quick.Disabled) Click(quick.Id); });
        face.Height = 28;
        face.MinWidth = 28;
        face.Padding = new Thickness(quick.Title is null ? 0 : 8, 0, quick.Title is null ? 0 : 8, 0);
        face.CornerRadius = new CornerRadius(14);
        face.Background = Ink(0.07);
        face.Opacity = quick.Disabled ? 0.4 : 1;
        Tip(face, quick.Tip);
        return face;
    }

    // --- The capture, the download and the save. ---

    private FrameworkElement Capture(IslandCaptureLook capture)
    {
        var grid = new Grid { ColumnSpacing = 12, Width = SurfaceWidth, Margin = new Thickness(0, 6, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tile = new Border
        {
            Width = CaptureFly.TileWidth,
            Height = CaptureFly.TileHeight,
            CornerRadius = new CornerRadius(CaptureFly.TileRadius),
            Background = Ink(0.08),
            // A landing capture flies into the tile, so the tile waits for it.
            Opacity = capture.Landing ? 0 : 1,
        };
        // A picture that cannot be read falls back to the voice or document mark.
        if (capture.HasPicture && Picture(capture.Image, CaptureFly.TileWidth, CaptureFly.TileHeight) is { } picture)
            tile.Child = picture;
        else
            tile.Child = capture.VoiceNote
                ? Centered(Lucide("M12 2 A3 3 0 0 0 9 5 V12 A3 3 0 0 0 15 12 V5 A3 3 0 0 0 12 2 Z M18.5 10 V12 A6.5 6.5 0 0 1 5.5 12 V10 M12 18.5 V22", 28, 1.6, Ink(0.7)))
                : Centered(capture.Status == "saving" ? Spinner(18) : Icon("doc", 28, Ink(0.7)));
        // The tile is kept on the view, so a landing capture has a place to fly into.
        captureTile = tile;
        grid.Children.Add(tile);
        var texts = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Words(capture.Label, 12, Ink(0.55), FontWeights.Medium, tip: capture.LabelLong));
        if (capture.Title != "") texts.Children.Add(Words(capture.Title, 14, Ink(0.95), FontWeights.SemiBold));
        if (capture.Detail != "") texts.Children.Add(Words(capture.Detail, 12, Ink(0.6), FontWeights.Normal, tip: capture.DetailLong));
        if (capture.Summary != "")
            texts.Children.Add(new TextBlock { Text = capture.Summary, FontSize = 12.5, Foreground = Ink(0.75), TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis });
        if (capture.Message != "")
            texts.Children.Add(new TextBlock { Text = capture.Message, FontSize = 12.5, Foreground = new SolidColorBrush(ActionOrange), TextWrapping = TextWrapping.Wrap });
        var buttons = Actions(("capture.undo", capture.Undo), ("capture.open", capture.Open), ("capture.retry", capture.Retry), ("capture.dismiss", capture.Dismiss));
        if (buttons is not null) texts.Children.Add(buttons);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        return grid;
    }

    private FrameworkElement Download(IslandDownloadLook download)
    {
        var stack = new StackPanel { Spacing = 6, Width = SurfaceWidth, Margin = new Thickness(0, 6, 0, 4) };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Every form other than "surface" is compact and uses the compact label when there is one.
        var compact = download.Form != "surface";
        head.Children.Add(Words(compact && download.CompactLabel != "" ? download.CompactLabel : download.Label, 12, Ink(0.55), FontWeights.Medium));
        if (download.Trailing != "")
        {
            var trailing = Words(download.Trailing, 12, Ink(0.55), FontWeights.Normal);
            Grid.SetColumn(trailing, 1);
            head.Children.Add(trailing);
        }
        stack.Children.Add(head);
        if (download.Title != "") stack.Children.Add(Words(download.Title, 14, Ink(0.95), FontWeights.SemiBold));
        // The bar is indeterminate while preparing or before any progress is known.
        if (download.Phase is "preparing" or "downloading")
            stack.Children.Add(new ProgressBar
            {
                Minimum = 0, Maximum = 1, Value = Math.Clamp(download.Fraction, 0, 1),
                IsIndeterminate = download.Phase == "preparing" || download.Fraction <= 0,
                Foreground = new SolidColorBrush(ActionBlue),
            });
        if (download.Detail != "") stack.Children.Add(Words(download.Detail, 12, Ink(0.6), FontWeights.Normal));
        if (download.Message != "")
            stack.Children.Add(new TextBlock { Text = download.Message, FontSize = 12.5, Foreground = new SolidColorBrush(ActionOrange), TextWrapping = TextWrapping.Wrap });
        var buttons = Actions(("download.cancel", download.Cancel), ("download.copy", download.Copy), ("download.reveal", download.Reveal),
            ("download.open", download.Open), ("download.retry", download.Retry), ("download.dismiss", download.Dismiss));
        if (buttons is not null) stack.Children.Add(buttons);
        return stack;
    }

    private FrameworkElement Save(IslandSaveLook save)
    {
        var stack = new StackPanel { Spacing = 6, Width = IslandSaveLook.TextWidth, Margin = new Thickness(0, 6, 0, 4) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (save.Phase == "saving") head.Children.Add(Spinner(12));
        head.Children.Add(Words(save.Label, 12, Ink(0.55), FontWeights.Medium));
        stack.Children.Add(head);
        if (save.Text != "")
            stack.Children.Add(new TextBlock
            {
                Text = save.Text, FontSize = 14, LineHeight = IslandSaveLook.LineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = Ink(0.92),
                TextWrapping = TextWrapping.Wrap, MaxLines = save.Clamped ? Math.Max(save.Lines, 1) : 0,
                TextTrimming = save.Clamped ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            });
        // Undo is shown only when it can run. An empty target makes Actions drop it even when a
        // label is given.
        var buttons = Actions((save.CanUndo ? "save.undo" : "", save.Undo), ("save.open", save.Open), ("save.retry", save.Retry), ("save.settings", save.Settings));
        if (buttons is not null) stack.Children.Add(buttons);
        return stack;
    }

    // --- The voice. ---

    private FrameworkElement Voice(IslandVoiceLook voice)
    {
        var stack = new StackPanel { Spacing = 6, Width = SurfaceWidth, Margin = new Thickness(0, 6, 0, 4) };
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The level bars show only while listening; every other phase shows a spinner.
        FrameworkElement levels = voice.Phase == "listening" ? Levels(voice.Levels, 20) : Spinner(16);
        row.Children.Add(levels);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Words(voice.Label, 12.5, Ink(0.6), FontWeights.Medium));
        if (voice.Word != "") texts.Children.Add(Words(voice.Word, 14, Ink(0.95), FontWeights.SemiBold));
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (voice.Settings != "")
            tools.Children.Add(Disc(Lucide("M12 15 A3 3 0 1 0 12 9 A3 3 0 1 0 12 15 Z M19.4 15 A1.7 1.7 0 0 0 19.7 16.8 L19.8 16.9 A2 2 0 1 1 17 19.7 L16.9 19.6 A1.7 1.7 0 0 0 15 19.3 A1.7 1.7 0 0 0 14 20.9 V21 A2 2 0 1 1 10 21 V20.9 A1.7 1.7 0 0 0 9 19.4 A1.7 1.7 0 0 0 7.2 19.7 L7.1 19.8 A2 2 0 1 1 4.3 17 L4.4 16.9 A1.7 1.7 0 0 0 4.7 15 A1.7 1.7 0 0 0 3.1 14 H3 A2 2 0 1 1 3 10 H3.1 A1.7 1.7 0 0 0 4.6 9 A1.7 1.7 0 0 0 4.3 7.2 L4.2 7.1 A2 2 0 1 1 7 4.3 L7.1 4.4 A1.7 1.7 0 0 0 9 4.7 A1.7 1.7 0 0 0 10 3.1 V3 A2 2 0 1 1 14 3 V3.1 A1.7 1.7 0 0 0 15 4.6 A1.7 1.7 0 0 0 16.8 4.3 L16.9 4.2 A2 2 0 1 1 19.7 7 L19.6 7.1 A1.7 1.7 0 0 0 19.3 9 A1.7 1.7 0 0 0 20.9 10 H21 A2 2 0 1 1 21 14 H20.9 A1.7 1.7 0 0 0 19.4 15 Z", 14, 1.6, Ink(0.8)),
                26, Ink(0.08), () => Click("voice.settings"), voice.Settings));
        tools.Children.Add(Disc(Lucide("M7 7 H17 V17 H7 Z", 10, 3, new SolidColorBrush(Color.FromArgb(255, 0, 0, 0))), 26, Ink(0.92),
            () => Click("voice.stop"), voice.StopTip));
        Grid.SetColumn(tools, 2);
        row.Children.Add(tools);
        stack.Children.Add(row);
        if (voice.Transcript != "")
            stack.Children.Add(new TextBlock { Text = voice.Transcript, FontSize = 13.5, Foreground = Ink(0.85), TextWrapping = TextWrapping.Wrap });
        AutomationProperties.SetName(stack, voice.Name);
        return stack;
    }

    private FrameworkElement VoiceReply(IslandVoiceReplyLook reply)
    {
        var stack = new StackPanel { Spacing = 6, Width = SurfaceWidth, Margin = new Thickness(0, 6, 0, 4) };
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(reply.Working ? Spinner(14) : new Ellipse
        {
            Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(reply.Tone == "error" ? ActionOrange : reply.Tone == "done" ? Green : ActionBlue),
        });
        // The word follows the label after a space when there is one.
        var label = Words(reply.Word != "" ? reply.Label + " " + reply.Word : reply.Label, 12.5, Ink(0.6), FontWeights.Medium, tip: reply.Tip);
        Grid.SetColumn(label, 1);
        head.Children.Add(label);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (reply.FollowUpTip != "")
            tools.Children.Add(Disc(Lucide("M12 2 A3 3 0 0 0 9 5 V12 A3 3 0 0 0 15 12 V5 A3 3 0 0 0 12 2 Z M18.5 10 V12 A6.5 6.5 0 0 1 5.5 12 V10", 12, 2, Ink(0.85)),
                24, Ink(0.08), () => Click("voiceReply.followUp"), reply.FollowUpTip));
        if (reply.FoldTip != "")
            tools.Children.Add(Disc(Lucide("M6 15 L12 9 L18 15", 12, 2.4, Ink(0.85)), 24, Ink(0.08), () => Click("voiceReply.fold"), reply.FoldTip, reply.FoldName));
        if (reply.EndTip != "")
            tools.Children.Add(Disc(Lucide("M5.15 6.3 L18.85 17.7 M18.85 6.3 L5.15 17.7", 9, 2.6, Ink(0.85)), 24, Ink(0.08),
                () => Click(reply.Stops ? "voiceReply.stop" : "voiceReply.end"), reply.EndTip, reply.EndName));
        Grid.SetColumn(tools, 2);
        head.Children.Add(tools);
        stack.Children.Add(head);
        if (reply.UserText != "") stack.Children.Add(Words(reply.UserText, 12.5, Ink(0.55), FontWeights.Normal));
        if (reply.Reply != "")
        {
            var text = new TextBlock { Text = reply.Reply, FontSize = 14, Foreground = Ink(0.92), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            // A list height caps the reply and lets it scroll; without one the text grows.
            stack.Children.Add(reply.ListHeight > 0
                ? new ScrollViewer { Content = text, MaxHeight = reply.ListHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
                : text);
        }
        foreach (var delivery in reply.Deliveries)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(Icon(delivery.Kind == "file" ? "doc" : delivery.Kind, 16, Ink(0.8)));
            row.Children.Add(Words(delivery.Name, 13, Ink(0.9), FontWeights.Medium));
            // The click carries the delivery's path so the host can tell which file was chosen.
            var face = Pressable(row, () => Click("delivery:" + delivery.Path));
            // Deliveries are at least 30 high unless the look asks for a height of its own.
            face.MinHeight = delivery.Height > 0 ? delivery.Height : 30;
            face.Padding = new Thickness(8, 0, 8, 0);
            face.CornerRadius = new CornerRadius(8);
            face.Background = Ink(0.06);
            stack.Children.Add(face);
        }
        if (reply.Open != "") stack.Children.Add(PillButton(reply.Open, () => Click("voiceReply.open")));
        AutomationProperties.SetName(stack, reply.Name);
        return stack;
    }

    // --- The pickers. ---

    private TextBox? agentSearch;
    private bool agentSetting;
    private StackPanel? agentRows;
    private string agentRowsKey = "";

    private TextBox AgentSearch()
    {
        var box = SearchBox();
        box.Height = IslandAgentPickerLook.SearchHeight;
        box.Foreground = Ink(0.95);
        box.Padding = new Thickness(10, 6, 10, 6);
        // Only text the user typed goes to the host; a value set from AgentRows is held back by
        // agentSetting.
        box.TextChanged += (_, _) => { if (!agentSetting) Send(IslandAction.Text("agentSearch", box.Text)); };
        return box;
    }

    /// <summary>The picker's frame: the search box, the rows (filled by AgentRows) and the footer.</summary>
    private FrameworkElement AgentPicker(IslandAgentPickerLook picker)
    {
        var stack = new StackPanel { Spacing = IslandAgentPickerLook.RowGap, Padding = new Thickness(IslandAgentPickerLook.Padding) };
        if (picker.Search is { } search)
        {
            var box = agentSearch ??= AgentSearch();
            (box.Parent as Panel)?.Children.Remove(box);
            box.PlaceholderText = search.Placeholder;
            stack.Children.Add(box);
        }
        agentRows = new StackPanel { Spacing = IslandAgentPickerLook.RowGap };
        // The key is cleared because the rows panel is new and empty. The next AgentRows call must
        // fill it even if the host's rows have not changed.
        agentRowsKey = "";
        // The rows get the box height less 100, and never under 60. A 300 box gives 200, and a 140
        // box gives 60.
        stack.Children.Add(new ScrollViewer { Content = agentRows, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, MaxHeight = Math.Max(picker.Box.Height - 100, 60) });
        if (picker.Hint is { } hint) stack.Children.Add(Words(hint.Text, 11.5, Ink(0.45), FontWeights.Normal));
        if (picker.Configure != "") stack.Children.Add(PillButton(picker.Configure, () => Click("agentPicker.configure")));
        var card = Card(stack, IslandAgentPickerLook.Radius);
        AutomationProperties.SetName(card, picker.Name);
        return card;
    }

    /// <summary>The rows change as the search filters them; the search box keeps its caret meanwhile.</summary>
    private void AgentRows(IslandAgentPickerLook picker)
    {
        // The host's text is written into the box only while the box is unfocused, so it cannot
        // overwrite what the user is typing. agentSetting is raised meanwhile so the write is not
        // echoed back as a search.
        if (picker.Search is { } search && agentSearch is { } box && box.Text != search.Text
            && box.FocusState == FocusState.Unfocused)
        {
            agentSetting = true;
            try { box.Text = search.Text; }
            finally { agentSetting = false; }
        }
        // The rows and the empty text are serialised with the Keys options into one key. An
        // unchanged key skips the rebuild, so each search result that changes nothing leaves the
        // rows as they are.
        var key = JsonSerializer.Serialize(new { picker.Rows, picker.Empty }, Keys);
        if (agentRows is not { } rows || key == agentRowsKey) return;
        agentRowsKey = key;
        rows.Children.Clear();
        foreach (var row in picker.Rows)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Icon(row.Icon, IslandAgentPickerLook.Icon, Ink(0.85)));
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(Words(row.Title, 13.5, Ink(0.95), FontWeights.Medium));
            if (row.Description != "") texts.Children.Add(Words(row.Description, 11.5, Ink(0.55), FontWeights.Normal));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            if (row.Selected)
            {
                var check = Checkmark(14, 2.4, new SolidColorBrush(ActionBlue));
                check.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }
            var face = Pressable(grid, () => Click(row.Id));
            face.Height = row.Description != "" ? IslandAgentPickerLook.DescribedRowHeight : IslandAgentPickerLook.RowHeight;
            face.Padding = new Thickness(8, 0, 10, 0);
            face.CornerRadius = new CornerRadius(10);
            if (row.Selected) face.Background = Ink(0.1);
            rows.Children.Add(face);
        }
        // The empty text shows only when there are no rows at all.
        if (picker.Rows.Count == 0 && picker.Empty is { } empty)
            rows.Children.Add(Words(empty, 13, Ink(0.5), FontWeights.Normal, center: true));
    }

    private FrameworkElement Permissions(IslandPermissionsLook permissions)
    {
        var stack = new StackPanel { Padding = new Thickness(0, IslandPermissionsLook.Inset, 0, IslandPermissionsLook.Inset) };
        var header = new StackPanel
        {
            Spacing = IslandPermissionsLook.HeaderGap,
            Padding = new Thickness(IslandPermissionsLook.HeaderSide, IslandPermissionsLook.HeaderEnd, IslandPermissionsLook.HeaderSide, IslandPermissionsLook.HeaderEnd),
        };
        header.Children.Add(new TextBlock { Text = permissions.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ink(0.95), TextWrapping = TextWrapping.Wrap });
        if (permissions.LearnMore != "")
        {
            var more = PillButton(permissions.LearnMore, () => Click("permissions.learnMore"));
            more.HorizontalAlignment = HorizontalAlignment.Left;
            header.Children.Add(more);
        }
        stack.Children.Add(header);
        foreach (var option in permissions.Options)
        {
            var ink = option.Full ? new SolidColorBrush(FullAccessInk) : Ink(0.7);
            var grid = new Grid { ColumnSpacing = IslandPermissionsLook.IconGap };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IslandPermissionsLook.IconSlot) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(ShieldGlyph(option.Full, ink, IslandPermissionsLook.IconSlot, 1.7));
            var texts = new StackPanel { Spacing = 2 };
            texts.Children.Add(new TextBlock { Text = option.Title, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = option.Full ? ink : Ink(0.95), TextWrapping = TextWrapping.Wrap });
            texts.Children.Add(new TextBlock { Text = option.Description, FontSize = 12.5, Foreground = Ink(0.55), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            if (option.Selected)
            {
                var check = Checkmark(18, 1.8, Ink(1));
                check.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }
            var face = Pressable(grid, () => Click("permission:" + option.Value));
            face.Padding = new Thickness(IslandPermissionsLook.RowSide, IslandPermissionsLook.RowEnd, IslandPermissionsLook.RowSide, IslandPermissionsLook.RowEnd);
            face.Margin = new Thickness(IslandPermissionsLook.RowOutSide, IslandPermissionsLook.RowOutEnd, IslandPermissionsLook.RowOutSide, IslandPermissionsLook.RowOutEnd);
            face.CornerRadius = new CornerRadius(IslandPermissionsLook.RowRadius);
            if (option.Selected) face.Background = Ink(0.08);
            stack.Children.Add(face);
        }
        if (permissions.Sandbox is { } sandbox)
        {
            stack.Children.Add(new Border { Height = 0.5, Background = Ink(0.1), Margin = new Thickness(IslandPermissionsLook.RowOutSide, 4, IslandPermissionsLook.RowOutSide, 4) });
            var grid = new Grid { ColumnSpacing = IslandPermissionsLook.IconGap, Opacity = sandbox.Available ? 1 : 0.5 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IslandPermissionsLook.IconSlot) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Lucide("M21 8 A2 2 0 0 0 20 6.27 L13 2.27 A2 2 0 0 0 11 2.27 L4 6.27 A2 2 0 0 0 3 8 V16 A2 2 0 0 0 4 17.73 L11 21.73 A2 2 0 0 0 13 21.73 L20 17.73 A2 2 0 0 0 21 16 Z M3.3 7 L12 12 L20.7 7 M12 22 V12",
                IslandPermissionsLook.IconSlot, 1.7, Ink(0.7)));
            var texts = new StackPanel { Spacing = 2 };
            texts.Children.Add(new TextBlock { Text = "Sandbox", FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ink(0.95) });
            if (sandbox.Description != "")
                texts.Children.Add(new TextBlock
                {
                    Text = sandbox.Description, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = sandbox.Failed ? new SolidColorBrush(ActionOrange) : Ink(0.55),
                });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            var knob = SmallSwitch(sandbox.On, Ink(0.15));
            Grid.SetColumn(knob, 2);
            grid.Children.Add(knob);
            // An unavailable sandbox is dimmed and its face still presses, but nothing is sent.
            var face = Pressable(grid, () => { if (sandbox.Available) Click("permissions.sandbox"); });
            face.Padding = new Thickness(IslandPermissionsLook.RowSide, IslandPermissionsLook.RowEnd, IslandPermissionsLook.RowSide, IslandPermissionsLook.RowEnd);
            face.Margin = new Thickness(IslandPermissionsLook.RowOutSide, IslandPermissionsLook.RowOutEnd, IslandPermissionsLook.RowOutSide, IslandPermissionsLook.RowOutEnd);
            face.CornerRadius = new CornerRadius(IslandPermissionsLook.RowRadius);
            AutomationProperties.SetItemStatus(face, sandbox.On ? "On" : "Off");
            stack.Children.Add(face);
        }
        var card = Card(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, IslandPermissionsLook.Radius);
        AutomationProperties.SetName(card, permissions.Name);
        return card;
    }

    // --- The pieces they are made of. ---

    /// <summary>A picker's card: dark glass with the hairline edge.</summary>
    private static Border Card(UIElement content, double radius = IslandResultsListLook.Radius) => new()
    {
        Child = content,
        CornerRadius = new CornerRadius(radius),
        BorderThickness = CrystalEdge,
        BorderBrush = Ink(0.14),
        Background = new SolidColorBrush(Color.FromArgb(246, 28, 28, 30)),
    };

    /// <summary>
    /// A face that lights under the pointer and presses. A panel with its own palette passes its
    /// <paramref name="ink"/> and its <paramref name="hover"/>; the island's are the defaults.
    /// </summary>
    internal static Border Pressable(UIElement content, Action press,
        Func<double, Brush>? ink = null, Action<FrameworkElement, Action<bool>>? hover = null)
    {
        ink ??= Ink;
        var face = new Border { Child = content, Background = Clear };
        Brush? rest = null;
        (hover ?? Hovers)(face, on =>
        {
            // The resting background is read when the pointer enters, so a background the caller
            // set after Pressable returned is the one restored. The null check ignores a leave
            // without a matching enter.
            if (on) { rest = face.Background; face.Background = ink(0.12); }
            else if (rest is not null) { face.Background = rest; rest = null; }
        });
        face.Tapped += (_, e) =>
        {
            // The tap is marked handled so a face nested in another face does not press both.
            e.Handled = true;
            Storyboard? peak = null;
            // The closure is read only when the run completes. By then peak holds the board this
            // tap started, so each tap's run finishes against its own board.
            peak = PressPeakBeginIfAnimated(face, () => peak);
            press();
        };
        return face;
    }

    /// <summary>A labelled pill; a panel with its own palette passes its label's brush as well.</summary>
    internal static Border PillButton(string title, Action press, Brush? label = null,
        Func<double, Brush>? ink = null, Action<FrameworkElement, Action<bool>>? hover = null)
    {
        ink ??= Ink;
        var face = Pressable(Words(title, 12.5, label ?? ink(0.92), FontWeights.Medium), press, ink, hover);
        face.Height = 28;
        face.Padding = new Thickness(12, 0, 12, 0);
        face.CornerRadius = new CornerRadius(14);
        face.BorderThickness = CrystalEdge;
        face.BorderBrush = ink(0.12);
        face.Background = ink(0.08);
        AutomationProperties.SetName(face, title);
        return face;
    }

    private Border Disc(FrameworkElement glyph, double size, Brush fill, Action press, string tip, string name = "")
    {
        var face = Pressable(Centered(glyph), press);
        face.Width = face.Height = size;
        face.CornerRadius = new CornerRadius(size / 2);
        face.Background = fill;
        Tip(face, tip);
        if (name != "") AutomationProperties.SetName(face, name);
        return face;
    }

    /// <summary>The labelled actions of a part, each left out when it has no label.</summary>
    private FrameworkElement? Actions(params (string Click, string Label)[] actions)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (target, label) in actions)
            if (target != "" && label != "") row.Children.Add(PillButton(label, () => Click(target)));
        // A row with no usable action gives null, so the caller adds nothing and leaves no gap.
        return row.Children.Count > 0 ? row : null;
    }

    private static FrameworkElement Centered(FrameworkElement child)
    {
        child.HorizontalAlignment = HorizontalAlignment.Center;
        child.VerticalAlignment = VerticalAlignment.Center;
        return child;
    }

    private static FrameworkElement Badge(string text, Color fill) => new Border
    {
        MinWidth = 18,
        Height = 18,
        Padding = new Thickness(5, 0, 5, 0),
        CornerRadius = new CornerRadius(9),
        Background = new SolidColorBrush(fill),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ink(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    private static FrameworkElement Spinner(double size) => new ProgressRing
    {
        Width = size,
        Height = size,
        MinWidth = 0,
        MinHeight = 0,
        IsActive = true,
        Foreground = Ink(0.85),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Level bars, one a sample, grown from the middle.</summary>
    private static FrameworkElement Levels(IReadOnlyList<double> levels, double height)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = height, VerticalAlignment = VerticalAlignment.Center };
        // No samples still draw five bars at the minimum height, so the strip keeps its place.
        foreach (var level in levels.Count > 0 ? levels : [0, 0, 0, 0, 0])
            row.Children.Add(new Border
            {
                Width = 2.5,
                Height = Math.Max(2.5, Math.Clamp(level, 0, 1) * height),
                CornerRadius = new CornerRadius(1.25),
                Background = Ink(0.9),
                VerticalAlignment = VerticalAlignment.Center,
            });
        return row;
    }

    internal static TextBlock Words(string text, double size, Brush ink, Windows.UI.Text.FontWeight weight, bool center = false, string tip = "")
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontFamily = Text,
            FontWeight = weight,
            Foreground = ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = center ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
            HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A tip equal to the text would repeat what is already on screen, so it is left off.
        if (tip != "" && tip != text) ToolTipService.SetToolTip(block, tip);
        return block;
    }

    private static void Tip(FrameworkElement element, string tip)
    {
        // An empty tip sets neither a tooltip nor an automation name, so a name set earlier
        // stands.
        if (tip == "") return;
        ToolTipService.SetToolTip(element, tip);
        AutomationProperties.SetName(element, tip);
    }

    /// <summary>
    /// An icon by its name: one of the context symbols, path data in the 24-unit grid, an image
    /// file or address, or a Fluent glyph the smart bar knows by name.
    /// </summary>
    private static FrameworkElement Icon(string icon, double size, Brush ink)
    {
        if (icon != "" && ContextSymbols.Has(icon)) return ContextSymbols.Draw(icon, size, ink);
        // Path data is told apart from names by an M or m followed by a digit or a space, as in
        // "M12 2". A name such as "mail" does not match.
        if (icon.Length > 1 && icon[0] is 'M' or 'm' && (char.IsDigit(icon[1]) || icon[1] == ' '))
            return Lucide(icon, size, 2, ink);
        // Only non-empty names are tried as pictures. A name that resolves to no address falls
        // through to the Fluent glyphs.
        if (icon != "" && Picture(icon, size, size) is { } picture) return picture;
        var glyph = SmartBar.Glyph(icon);
        // Unknown names fall back to the app glyph, so an icon always draws something.
        if (string.IsNullOrEmpty(glyph)) glyph = SmartBar.Glyph("sf:app");
        // The font is 4 smaller than the box but never under 8. A 16 box gets 12, and a 10 box
        // gets 8.
        return new FontIcon { Glyph = glyph, FontFamily = Fluent, FontSize = Math.Max(size - 4, 8), Foreground = ink, Width = size, Height = size };
    }

    /// <summary>A picture from a data: address, a file or a web address; null when it names none.</summary>
    private static Image? Picture(string source, double width, double height)
    {
        var image = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        if (width > 0) image.Width = width;
        if (height > 0) image.Height = height;
        if (source.StartsWith("data:", StringComparison.Ordinal))
        {
            var comma = source.IndexOf(',');
            // Only base64 data addresses are read. Any other encoding, or bad base64, gives no
            // picture rather than an empty one.
            if (comma < 0 || !source[..comma].EndsWith(";base64", StringComparison.Ordinal)) return null;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(source[(comma + 1)..]); }
            catch (FormatException) { return null; }
            Load(image, bytes);
            return image;
        }
        if (PopBarView.IconUri(source) is not { } uri) return null;
        // The .svg test uses the address's path, so a query string after it does not hide the
        // extension.
        image.Source = uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? new SvgImageSource(uri)
            : new BitmapImage(uri);
        return image;
    }

    /// <summary>
    /// This method is async void, so Picture returns before the bitmap is set. A decode that fails
    /// leaves the image empty instead of throwing.
    /// </summary>
    private static async void Load(Image image, byte[] bytes)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // The write leaves the stream positioned at its end, so it is rewound before decoding.
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            image.Source = bitmap;
        }
        catch (Exception e) when (e is ArgumentException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>A colour from #RRGGBB or #AARRGGBB, or the fallback.</summary>
    private static Color Tint(string text, Color fallback)
    {
        // Text without a leading # is taken as an accent name. An unknown name gets the accents'
        // grey, not the fallback; only empty text gets the fallback.
        if (!text.StartsWith('#')) return text == "" ? fallback : Accent(text);
        var hex = text[1..];
        // The digits must parse as hex, so a value with a prefix such as "0x" gives the fallback.
        if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var value)) return fallback;
        // Six digits are opaque, and eight put alpha first. Any other length, such as the
        // three-digit short form, gives the fallback.
        return hex.Length switch
        {
            6 => Color.FromArgb(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value),
            8 => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value),
            _ => fallback,
        };
    }

    /// <summary>The named accents of widgets and shoulders.</summary>
    private static Color Accent(string name) => name switch
    {
        "blue" => ActionBlue,
        "green" => Green,
        "orange" => ActionOrange,
        "red" => Color.FromArgb(255, 255, 69, 58),
        "yellow" => Color.FromArgb(255, 255, 214, 10),
        "purple" => Color.FromArgb(255, 191, 90, 242),
        "pink" => Color.FromArgb(255, 255, 55, 95),
        "teal" => Color.FromArgb(255, 100, 210, 255),
        _ => Color.FromArgb(255, 152, 152, 157),
    };
}
