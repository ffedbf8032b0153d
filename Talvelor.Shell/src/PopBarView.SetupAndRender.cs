/*
 * Builds the pop bar's element tree once and redraws it whenever a new look arrives. The
 * constructor stacks a rounded surface (backdrop material, tint, sheen, edge, content canvas,
 * overlay with the focus ring) under a focusable root. It also wires the more, result and ask text
 * boxes so that user typing is reported through Send, but programmatic edits made while
 * settingText is set are not. SetTheme swaps the brushes and re-renders. Render stores the look,
 * resets per-sequence typing state, rebuilds, restores focus, then runs layout passes for the
 * card, ask menu, edit strip, lit slide, ring and size report.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace Talvelor.Shell;

internal sealed partial class PopBarView {
    private readonly GlassBackdrop backdrop = new GlassBackdrop(light: true);
    /// <summary>
    /// Hit testing is off so this decorative layer never takes pointer input.
    /// </summary>
    private readonly Border tint = new Border { IsHitTestVisible = false };
    private readonly List<Spot> spots = new();
    private readonly Dictionary<UIElement, Spot> spotOf = new();
    /// <summary>
    /// Maps a slot key to its element, compared ordinally; Render uses it to scroll the ring's slot
    /// into view.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> owners = new(StringComparer.Ordinal);
    /// <summary>
    /// This cache and the next one are cleared on every theme change, because their entries were
    /// made for the old theme.
    /// </summary>
    private readonly Dictionary<string, Brush> brushes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ImageSource> whites = new(StringComparer.Ordinal);
    private HashSet<string> lit = new();
    private HashSet<string> hovered = new();
    private readonly Dictionary<string, FrameworkElement> editChips = new();
    private Dictionary<string, EditPlace> editPlaces = new();
    private readonly Dictionary<string, string> iconSwaps = new();
    private readonly List<FrameworkElement> moreEntrance = new();
    private DateTime moreEnteredAt = DateTime.MinValue;
    private readonly Dictionary<string, (double Left, double Width, int Gen, double Left0, double Width0, DateTime At)> segmentedThumbs = new();
    /// What the typing boxes were last shown holding, by which box it is.
    private readonly Dictionary<TextBox, string> createTyped = new();
    /// <summary>
    /// Starts in "bar" mode.
    /// </summary>
    private string sizedMode = "bar";
    private readonly SolidColorBrush askSendFill = new SolidColorBrush();
    private readonly SolidColorBrush askSendArrow = new SolidColorBrush();

    /// <summary>
    /// Everything is built and wired here, and SetTheme(false) at the end paints the light theme.
    /// That first call never returns early, because tint.Background is still null.
    /// </summary>
    public PopBarView(string id, ShellApp app, Func<IntPtr> hwnd, Microsoft.UI.Xaml.Controls.WebView2 page, Action<string> openPage) {
        this.id = id;
        this.app = app;
        this.hwnd = hwnd;
        this.page = page;
        this.openPage = openPage;
        content = new StackPanel();
        // A Canvas does not constrain its child, so content takes its own desired size;
        // content.SizeChanged below then drives Inset, PlaceRing and Report.
        var flow = new Canvas();
        flow.Children.Add(content);
        // The ring stays collapsed until placed, and sits in an overlay that ignores hit testing.
        ring = new Border { BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(15), Visibility = Visibility.Collapsed };
        overlay = new Canvas { IsHitTestVisible = false };
        overlay.Children.Add(ring);
        sheen = new Border { IsHitTestVisible = false };
        edge = new Border { BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(SurfaceRadius), IsHitTestVisible = false };
        surface = new Grid {
            Background = new SolidColorBrush(Colors.Transparent),
        };
        // square outer corners must not draw past the arc.
        GlassBackdrop.ClipCorners(surface, SurfaceRadius);
        // Children draw in the order they are added: material at the bottom, then tint, sheen and
        // edge, the content, and the overlay on top so the ring draws above the content.
        surface.Children.Add(backdrop.Material(SurfaceRadius));
        surface.Children.Add(tint);
        surface.Children.Add(sheen);
        surface.Children.Add(edge);
        surface.Children.Add(flow);
        surface.Children.Add(overlay);
        // IsTabStop lets the root take focus itself; FocusInput and Render fall back to it when no
        // box should hold focus.
        root = new ContentControl { Content = surface, IsTabStop = true, UseSystemFocusVisuals = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        moreBox = new TextBox { FontFamily = Text, FontSize = 14, Height = AskLineBox, MinHeight = 0, Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        // Sends only real user edits, and only while the look has a More section; programmatic
        // updates set settingText and are skipped.
        moreBox.TextChanging += (box, _) => { if (!settingText && look?.More != null) { typed = box.Text; Send(PopBarAction.Text("more", box.Text)); } };
        moreBox.Loaded += (_, _) => HideDeleteButton(moreBox);
        // The composing flag is true between IME composition start and end.
        moreBox.TextCompositionStarted += (_, _) => composing = true;
        moreBox.TextCompositionEnded += (_, _) => composing = false;
        moreBody = new Border();
        morePanel = new StackPanel { Width = 480 };
        moreScroller = Scroller(unbounded: true);
        barScroller = Scroller(unbounded: false);
        listScroller = Scroller(unbounded: true);
        menuScroller = Scroller(unbounded: true);
        buttonMenuScroller = Scroller(unbounded: true);
        // The ring lives in the overlay, outside the scrolled content, so it must be repositioned
        // whenever the bar scrolls.
        barScroller.ViewChanged += (_, _) => PlaceRing();
        resultBox = new TextBox {
            FontFamily = Text,
            FontSize = 13.5,
            MinHeight = 40,
            MaxHeight = 280,
            Padding = new Thickness(11, 8, 11, 8),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(resultBox, ScrollBarVisibility.Auto);
        resultBox.TextChanging += (box, _) => {
            // Typing is forwarded only while the result look is in editing mode.
            if (settingText || look?.Result is not { Editing: true }) {
                return;
            }
            // The text goes through Lines before it is stored and sent, so resultTyped holds the
            // same value that was sent.
            resultTyped = Lines(box.Text);
            Send(PopBarAction.Text("result", resultTyped));
        };
        resultBox.TextCompositionStarted += (_, _) => composing = true;
        resultBox.TextCompositionEnded += (_, _) => composing = false;
        resultField = new Border { CornerRadius = new CornerRadius(9), Child = resultBox };
        resultPanel = new StackPanel { Width = 480 };
        // Five rows: an empty border, a 1-pixel separator, the padded result field, another
        // separator and a final empty border.
        resultPanel.Children.Add(new Border());
        resultPanel.Children.Add(new Border { Height = 1, Margin = new Thickness(14, 0, 14, 0) });
        resultPanel.Children.Add(new Border { Padding = new Thickness(10, 6, 10, 6), Child = resultField });
        resultPanel.Children.Add(new Border { Height = 1, Margin = new Thickness(14, 0, 14, 0) });
        resultPanel.Children.Add(new Border());
        // The ask box wraps and grows from AskLineBox up to 117 high; after that its automatic
        // scrollbar takes over.
        askBox = new TextBox {
            FontFamily = Text,
            FontSize = 14,
            MinHeight = AskLineBox,
            MaxHeight = 117,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 3, 0, 3),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(askBox, ScrollBarVisibility.Auto);
        askBox.TextChanging += (box, _) => {
            if (!settingText && look?.Ask != null) {
                askTyped = Lines(box.Text);
                Send(PopBarAction.Text("ask", askTyped));
            }
        };
        askBox.Loaded += (_, _) => HideDeleteButton(askBox);
        askBox.TextCompositionStarted += (_, _) => composing = true;
        askBox.TextCompositionEnded += (_, _) => composing = false;
        askSegment = new Border { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        // 28 by 28 with a corner radius of 14 makes the send button a circle.
        askSend = Pressable("", null, InvokeBorder.Role.Button);
        askSend.Width = 28;
        askSend.Height = 28;
        askSend.Margin = new Thickness(10, 0, 0, 0);
        askSend.CornerRadius = new CornerRadius(14);
        askSend.VerticalAlignment = VerticalAlignment.Bottom;
        // Three columns: the ask box takes the remaining width, the segment and the send button
        // take their natural width.
        var askRow = new Grid { Padding = new Thickness(16, 12, 12, 12) };
        askRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        askRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        askRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        askRow.Children.Add(askBox);
        Grid.SetColumn(askSegment, 1);
        askRow.Children.Add(askSegment);
        Grid.SetColumn(askSend, 2);
        askRow.Children.Add(askSend);
        askBody = new Border();
        var askFlow = new StackPanel();
        askFlow.Children.Add(askRow);
        askFlow.Children.Add(askBody);
        askLayer = new Canvas();
        // askLayer shares the grid cell with askFlow, added after it, so anything on the layer
        // draws over the ask row and body.
        askPanel = new Grid { Width = 480 };
        askPanel.Children.Add(askFlow);
        askPanel.Children.Add(askLayer);
        askScroller = Scroller(unbounded: true);
        askMenuScroller = Scroller(unbounded: true);
        editScroller = Scroller(unbounded: false);
        editListScroller = Scroller(unbounded: true);
        TakePointer(root);
        root.PreviewKeyDown += OnKey;
        root.PreviewKeyUp += OnKeyUp;
        root.CharacterReceived += OnCharacter;
        // Render stops before layout while the root has no XamlRoot, so the stored look is
        // rendered again once the root loads.
        root.Loaded += (_, _) => { if (look is { } l) Render(l); };
        content.SizeChanged += (_, _) => { Inset(); PlaceRing(); Report(); };
        SetTheme(false);
    }

    public UIElement Root => root;

    public void SetTheme(bool dark) {
        // Repeating the same theme is a no-op: SetTheme(true) twice repaints only once.
        if (tint.Background != null && this.dark == dark) {
            return;
        }
        this.dark = dark;
        brushes.Clear();
        whites.Clear();
        root.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        backdrop.SetLight(!dark);
        tint.Background = dark ? Brush(PopBarGlyphs.Argb(0.18, 0, 0, 0)) : Vertical(Pearl(252, 252, 253), Pearl(244, 245, 247));
        sheen.Background = dark ? Sheen() : null;
        edge.BorderBrush = dark ? EdgeStroke() : Ink(0.16);
        PaintCard();
        ring.BorderBrush = Brush(PopBarGlyphs.Argb(0.9, 37, 99, 235));
        // The text boxes and create fields are restyled for the new theme before the re-render.
        Plain(moreBox);
        Plain(resultBox);
        Plain(askBox);
        PlainCreateFields();
        // Re-rendering rebuilds the elements so they pick up brushes from the cleared caches.
        if (look is { } again) {
            Render(again);
        }
    }

    /// <summary>
    /// Priority is the More box, then Ask, then an editing Result, then the create fields, else the
    /// root; the More and Ask boxes also put the caret at the end.
    /// </summary>
    public void FocusInput() {
        if (look?.More is not null) {
            moreBox.Focus(FocusState.Programmatic);
            moreBox.SelectionStart = moreBox.Text.Length;
        }
        else if (look?.Ask is not null) {
            askBox.Focus(FocusState.Programmatic);
            askBox.SelectionStart = askBox.Text.Length;
        }
        else if (look?.Result is { Editing: true }) {
            resultBox.Focus(FocusState.Programmatic);
        }
        else if (look?.Create is not null) {
            FocusCreateField(false);
        }
        else {
            root.Focus(FocusState.Programmatic);
        }
    }

    public void Activated(bool on) {
        active = on;
        // Reports the focus change for this bar's id.
        app.Dispatcher.Events.PopBarFocused(id, on);
    }

    public void Render(Talvelor.Shell.Core.Native.PopBarLook look) {
        var previous = this.look;
        this.look = look;
        // A new sequence discards the remembered typed texts and pointSent; an update within the
        // same sequence keeps them.
        if (previous?.Seq != look.Seq) {
            typed = resultTyped = askTyped = null;
            pointSent = null;
        }
        // The lit frame is captured only within the same sequence; for a new sequence SlideLit
        // receives null.
        var had = previous?.Seq == look.Seq ? LitFrame() : null;
        // Which boxes held focus, captured before the rebuild.
        var moreFocused = moreBox.FocusState != FocusState.Unfocused;
        var resultFocused = resultBox.FocusState != FocusState.Unfocused;
        var askFocused = askBox.FocusState != FocusState.Unfocused;
        var resultWasEditing = previous?.Result?.Editing == true;
        // True only on the render where a More section first appears.
        moreEntering = look.More != null && previous?.More == null;
        SwappedIcons(previous, look);
        Build(look);
        // Focus moves only while the bar is active, and only when the section has just appeared or
        // its box has lost focus, so a box the user is already in is left alone.
        if (look.More != null && active && (previous?.More == null || !moreFocused)) {
            moreBox.Focus(FocusState.Programmatic);
        }
        else if (look.Ask != null && active && (previous?.Ask == null || !askFocused)) {
            askBox.Focus(FocusState.Programmatic);
            // The caret jumps to the end only when the ask section first appears, keeping the
            // user's caret position on later renders.
            if (previous?.Ask == null) {
                askBox.SelectionStart = askBox.Text.Length;
            }
        }
        else if (look is { Result.Editing: true } && active && (!resultWasEditing || !resultFocused)) {
            resultBox.Focus(FocusState.Programmatic);
            if (!resultWasEditing) {
                resultBox.SelectionStart = resultBox.Text.Length;
            }
        }
        else if (look.Create is not null) {
            FocusCreate(previous);
        }
        else if (look.More == null && moreFocused || look.Result == null && resultFocused || look.Ask == null && askFocused || CreateFocused()) {
            root.Focus(FocusState.Programmatic);
        }
        // A composer-free look this look's predecessor left the record of
        // must not carry it into the next one.
        if (look.Create == null) {
            createStep = null;
        }
        // Without a XamlRoot no layout pass can run; the Loaded handler renders again later.
        if (root.XamlRoot == null) {
            return;
        }
        // Layout runs now so the steps below see measured sizes.
        root.UpdateLayout();
        FocusCreateLaidOut();
        // When FitEditOptions reports a change, the tree is rebuilt once more and laid out again.
        if (FitEditOptions()) {
            Build(look);
            root.UpdateLayout();
        }
        PlaceCard();
        // Placing the ask menu can change sizes, so a true result costs another layout pass.
        if (PlaceAskMenu()) {
            root.UpdateLayout();
        }
        SlideEdit();
        SlideLit(had);
        // Scrolls only when the ring moved to a different slot and that slot has a registered
        // owner; AnimationDesired = false makes the jump immediate.
        if (look.Ring != previous?.Ring && look.Ring is { } slot && owners.TryGetValue(slot, out var owner)) {
            owner.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        }
        highlightedRow?.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        // The ring, size report and pointer tracking come last, after every layout pass, so they
        // use final positions.
        PlaceRing();
        Report();
        Track(lastPoint, false);
    }
}
