using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Talvelor.Shell.Core.Native;
using Windows.Graphics.Imaging;
using Color = Windows.UI.Color;

namespace Talvelor.Shell;

/// <summary>The fields and helpers of the bar's later parts.</summary>
internal sealed partial class SmartBarView
{
    // White copies of template icons for the dark palette, by size and address (LoadWhite).
    private readonly Dictionary<string, ImageSource> whites = new(StringComparer.Ordinal);

    // The switcher thumb's slide (PlaceThumb).
    private readonly TranslateTransform thumbShift = new();

    // The inline-mode toggle's glyph ink, track, knob and knob slide (PaintInlineMode).
    private readonly SolidColorBrush inlineInk = new();
    private readonly SolidColorBrush inlineTrackFill = new();
    private readonly SolidColorBrush inlineKnobFill = new();
    private readonly TranslateTransform inlineKnobShift = new();

    // The resize grips and the edges each one moves (Grip, ShowGrips).
    private readonly List<(Border grip, int edges)> grips = new();

    // The result buttons' drawn key and their glass beads' forgets (RenderResults).
    private string shownResultsKey = "";
    private readonly List<Action> resultBeads = new();

    // The row actions panel's rows and the footer's drawn Actions key (RenderRowActions, RenderFooter).
    private readonly List<Border> actionRows = new();
    private string shownActionsKey = "";

    // The pins turn about their glyph's centre: 20.9 in the footer, 15.8 on the toolbar.
    private readonly RotateTransform footerPinTurn = new() { CenterX = 10.45, CenterY = 10.45 };
    private readonly RotateTransform toolPinTurn = new() { CenterX = 7.9, CenterY = 7.9 };

    // The select card's rows: face, dot, title and the lit row's hint (PaintSelectRow).
    private readonly List<(Border button, Ellipse dot, TextBlock text, TextBlock enterHint)> selectFaces = new();

    // The sign-in card's drawn state (ShowSignIn).
    private string shownSignIn = "";

    // The suggested-context list: serial, rows by index, their ids, the drawn key and the rows sliding out.
    private int suggestionSerial;
    private readonly List<InvokeBorder> suggestionViews = new();
    private List<string> suggestionOrder = new();
    private string shownSuggestions = "";
    private readonly List<UIElement> suggestionsGoing = new();

    // The dictation bars' heights now, at the last target and at the next (OnVoiceFrame).
    private readonly double[] voiceShown = new double[IslandVoiceBars.Count];
    private readonly double[] voiceFrom = new double[IslandVoiceBars.Count];
    private readonly double[] voiceTo = new double[IslandVoiceBars.Count];
    // The transcribing fill over the dictation capsule, its pill's radius.
    private readonly TranscribingBar voiceProgress = new(14);

    /// <summary>Whether a press is the element's to take: a primary press, not a right click.</summary>
    private static bool Consumes(object sender, PointerRoutedEventArgs e) =>
        sender is UIElement element && e.GetCurrentPoint(element).Properties.IsLeftButtonPressed;

    /// <summary>Paints a glass face lit or at rest; a button without glass, hovered or at rest.</summary>
    private void Paint(Grid control, bool lit)
    {
        if (beads.ContainsKey(control)) PaintControl(control, Rest.Bead, lit, false);
        else Paint(control, false, lit);
    }

    /// <summary>A key cap with no face of its own, only its edge and name.</summary>
    private Border GhostKeycap(string key)
    {
        var cap = BarKey(key);
        cap.Background = clear;
        return cap;
    }

    /// <summary>Repaints every suggestion row for the hovered one.</summary>
    private void PaintAll()
    {
        for (var index = 0; index < suggestionViews.Count; index++) PaintSuggestion(index);
    }

    /// <summary>Where the row actions panel sits: over the chat page it clears the mini app's bar
    /// when one shows (as RenderMiniApp keeps it), else it stands on the bar's foot.</summary>
    private void PlaceRowActions(bool overChat)
    {
        rowActionsOverChat = overChat;
        rowActionsFoot = overChat && look?.MiniApp is not null ? 56 : 6;
    }

    /// <summary>One row of the row actions panel: its title and its keys; the pointer hovers it
    /// through the bar, a tap runs it.</summary>
    private Border ActionRow(SmartBarRowAction action, int index)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = action.Title, FontSize = 13, Foreground = foreground, MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        foreach (var key in action.Keys.Split('+', StringSplitOptions.RemoveEmptyEntries)) keys.Children.Add(BarKey(key));
        Grid.SetColumn(keys, 1);
        grid.Children.Add(keys);
        var handlers = new RowActionHandlers { view = this, index = index };
        var row = handlers.row = new Border
        {
            Child = grid, Height = 30, Padding = new Thickness(8, 0, 6, 0),
            CornerRadius = new CornerRadius(8), Background = clear,
        };
        row.PointerEntered += handlers.Entered;
        row.PointerMoved += handlers.Moved;
        row.Tapped += handlers.Tapped;
        AutomationProperties.SetName(row, action.Title);
        actionRows.Add(row);
        return row;
    }

    /// <summary>Lights the row actions panel's selected row.</summary>
    private void PaintActionRow(int index)
    {
        if (index < 0 || index >= actionRows.Count) return;
        actionRows[index].Background = index == shownRowActions?.Selected ? rowSelected : clear;
    }

    /// <summary>The row settings gear's handlers (RowGear): its face, its glyph, the view and the row.</summary>
    private sealed partial class RowGearHandlers
    {
        public SmartBarView view;
        public int index;
        public Border gear;
        public Microsoft.UI.Xaml.Shapes.Path glyph;
    }

    internal sealed partial class LiveScreenPicker
    {
        // App icons by app path and pictures by pick, kept for the next opening.
        private static readonly Dictionary<string, ImageSource> Icons = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ImageSource> Thumbnails = new(StringComparer.Ordinal);
        // Screen captures run one at a time.
        private static readonly SemaphoreSlim ScreenGate = new(1, 1);
        private const int TileColumns = 3;
        private const double PreviewHeight = 96;

        /// <summary>The panel: the displays, then the windows once they are listed.</summary>
        private FrameworkElement Content()
        {
            chosen = LiveScreenTargets.Chosen(live, screens, Array.Empty<LiveScreenTile>());
            screensGrid = TileGrid();
            windowsGrid = TileGrid();
            status = new TextBlock { Text = say("Loading windows…"), FontSize = 12, Foreground = Tone(0.55), Margin = new Thickness(4, 0, 0, 0) };
            var stack = new StackPanel { Spacing = 8, Padding = new Thickness(10) };
            stack.Children.Add(Heading("Screens"));
            stack.Children.Add(screensGrid);
            stack.Children.Add(Heading("Windows"));
            stack.Children.Add(status);
            stack.Children.Add(windowsGrid);
            Fill(screensGrid, screens);
            return new ScrollViewer
            {
                Content = stack, MaxHeight = 520, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
        }

        /// <summary>Lists the windows off the UI thread, then loads the app icons and every tile's
        /// picture; an opening that has been replaced draws nothing.</summary>
        private async void Load(int ticket)
        {
            IReadOnlyList<LiveScreenTile> found;
            try { found = await Task.Run(() => targets.Windows()); }
            catch (Exception ex)
            {
                log.Warn("live screen windows not listed", new Dictionary<string, object?> { ["error"] = ex.GetType().Name });
                found = Array.Empty<LiveScreenTile>();
            }
            if (ticket != opening) return;
            windows = found;
            chosen = LiveScreenTargets.Chosen(live, screens, found);
            status!.Text = say("No windows to show");
            status.Visibility = found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Fill(windowsGrid!, found);
            foreach (var tile in tiles) Paint(tile);
            foreach (var app in found.Where(w => w.AppPath != "" && !Icons.ContainsKey(w.AppPath)).DistinctBy(w => w.AppPath, StringComparer.OrdinalIgnoreCase))
                _ = LoadAppIcon(app, ticket);
            var gate = new SemaphoreSlim(ThumbnailJobs);
            await Task.WhenAll(screens.Concat(found).Select(target => LoadThumbnail(target, gate, ticket)));
        }

        /// <summary>Marks the chosen tile with the action blue.</summary>
        private void Paint(Tile tile) => tile.Preview.BorderBrush = tile.Pick == chosen
            ? new SolidColorBrush(IslandView.ActionBlue) : new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        private static Grid TileGrid()
        {
            var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
            for (var c = 0; c < TileColumns; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private TextBlock Heading(string word) => new()
        {
            Text = say(word), FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Tone(0.7), Margin = new Thickness(4, 0, 0, 0),
        };

        /// <summary>Text ink for the panel's scheme.</summary>
        private SolidColorBrush Tone(double alpha) => new(light
            ? Color.FromArgb(ContextPreviewCard.Alpha(alpha), 0, 0, 0) : Color.FromArgb(ContextPreviewCard.Alpha(alpha), 255, 255, 255));

        /// <summary>Lays one tile per target, row by row.</summary>
        private void Fill(Grid grid, IReadOnlyList<LiveScreenTile> list)
        {
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            for (var i = 0; i < list.Count; i++)
            {
                if (i % TileColumns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var face = TileFace(list[i]);
                Grid.SetRow(face, i / TileColumns);
                Grid.SetColumn(face, i % TileColumns);
                grid.Children.Add(face);
            }
        }

        /// <summary>One target's tile: its picture (a monitor mark for a screen until captured),
        /// then its app's icon and title; a tap picks it.</summary>
        private FrameworkElement TileFace(LiveScreenTile target)
        {
            var icon = new Image { Width = 16, Height = 16, Source = Icons.GetValueOrDefault(target.AppPath), VerticalAlignment = VerticalAlignment.Center };
            var preview = new Border
            {
                Height = PreviewHeight, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(2),
                Background = Tone(0.06),
                Child = Thumbnails.TryGetValue(target.Pick, out var seen) ? Picture(seen)
                    : target.Screen ? Centered(IslandView.Lucide(MonitorGlyph, 28, 1.6, Tone(0.5))) : null,
            };
            var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (!target.Screen) caption.Children.Add(icon);
            caption.Children.Add(new TextBlock
            {
                Text = target.Title, FontSize = 12, Foreground = Tone(0.9), MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            });
            var face = new InvokeBorder(() => choose?.Invoke(target.Pick), () => target.Pick == chosen, InvokeBorder.Role.Radio)
            {
                Child = new StackPanel { Spacing = 6, Children = { preview, caption } },
                Padding = new Thickness(4), CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            };
            face.Tapped += (_, e) => { e.Handled = true; face.Invoke(); };
            AutomationProperties.SetName(face, target.Title);
            ToolTipService.SetToolTip(face, target.Subtitle == "" ? target.Title : target.Title + " — " + target.Subtitle);
            var tile = new Tile(target.Pick, target.AppPath, icon, preview);
            tiles.Add(tile);
            Paint(tile);
            return face;
        }

        /// <summary>The app's icon as a base64 PNG, "" when it has none.</summary>
        private static string IconData(string appPath) => InstalledApplicationIcon.Read(appPath);

        /// <summary>A target's picture fitted to the tile width, null when it cannot be taken.</summary>
        private SoftwareBitmap? Capture(LiveScreenTile target)
        {
            if (targets.Thumbnail(target) is not { } pixels) return null;
            // Captures carry no alpha worth keeping.
            return SoftwareBitmap.CreateCopyFromBuffer(pixels.Bgra.AsBuffer(), BitmapPixelFormat.Bgra8,
                pixels.Width, pixels.Height, BitmapAlphaMode.Ignore);
        }

        private static UIElement Picture(ImageSource source) => new Image { Source = source, Stretch = Stretch.UniformToFill };
    }
}
