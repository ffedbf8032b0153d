/*
 * Shows a floating card window under the pop bar and builds the create panel's controls. ShowCard
 * builds the card window on first use. It owns the card to the bar window, sets the given element
 * as the card's only child, and re-places the card whenever that element resizes. PaintCard copies
 * the bar's theme and brushes onto the card. PlaceCard sizes the card and pins it just below the
 * submenu's owner element, or parks it when there is nothing valid to anchor to. OverCard
 * hit-tests screen points against the card window. MakeCreate builds the create form's control
 * tree once and caches it in the create field.
 */
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Talvelor.Shell;

sealed partial class PopBarView
{
    /// <summary>
    /// Window-long index passed to SetWindowLongPtr in ShowCard; at this index the value sets the
    /// card window's owner to the bar window.
    /// </summary>
    const int GwlpHwndParent = -8;
    /// <summary>
    /// Gap between the bar's bottom edge and the card, in view units; PlaceCard multiplies it by
    /// the bar's rasterization scale to get pixels.
    /// </summary>
    const double CardGap = 6;
    /// <summary>
    /// The card fields stay null until the first ShowCard call, which creates them all together;
    /// PaintCard and PlaceCard return early while any of them is null.
    /// </summary>
    ShellWindow cardWindow;
    ContentControl cardRoot;
    GlassBackdrop cardBackdrop;
    Border cardTint, cardSheen, cardEdge;
    Canvas cardCanvas;
    ScrollViewer cardScroller;

    const double CreateWidth = 580;
    const double CreateFormHeight = 720;
    const double CreateMinFormHeight = 440;
    CreateParts create;
    WebView2 page;
    readonly Action<string> openPage;
    string pageUrl;
    string createLaidOut, createStep;
    bool createFocusPending;
    /// <summary>
    /// Derived from Fade: 180 * 4 / 3 = 240 ms.
    /// </summary>
    double StepFadeMs => Fade * 4 / 3;
    const double Fade = 180;
    const double AskLineBox = 22;
    const double AskLineHeight = 19;
    const int AskMaxLines = 6;
    readonly string id;
    readonly ShellApp app;
    readonly Func<nint> hwnd;
    readonly ContentControl root;
    readonly Grid surface;
    const double SurfaceRadius = 18;
    readonly Border sheen, edge;
    readonly StackPanel content;
    readonly Canvas overlay;
    readonly Border ring;
    readonly StackPanel morePanel;
    readonly TextBox moreBox;
    readonly Border moreBody;
    readonly ScrollViewer moreScroller;
    readonly StackPanel resultPanel;
    readonly TextBox resultBox;
    readonly Border resultField;
    readonly Grid askPanel;
    readonly TextBox askBox;
    readonly Border askSegment;
    readonly InvokeBorder askSend;
    readonly Border askBody;
    readonly Canvas askLayer;
    readonly ScrollViewer askScroller, askMenuScroller, barScroller, listScroller, menuScroller, buttonMenuScroller;
    PopBarLook look;
    bool dark, active, settingText;
    string typed, resultTyped, askTyped;
    bool composing;
    (UIElement target, Point point)? lastPoint;
    DispatcherQueueTimer leaveWatch;
    (string id, string button)? pressed, pointSent;
    (long handle, int x, int y) reported;
    FrameworkElement cardHolder;
    FrameworkElement highlightedRow;
    Border askMenu;
    Grid yoursGrid;
    Grid liftedCell;
    AskDrag drag;
    (int x, int y, int width, int height)? barFrom;
    bool barMoving;
    readonly ScrollViewer editScroller, editListScroller;
    StackPanel editList;
    EditHold editHold;
    string editUntitled;
    (Grid, List<FrameworkElement>, FrameworkElement, string)? editBottom;
    Compositor compositor;

    bool moreEntering;
    const double EntranceMs = 476;
    int buildGen;
    const double ThumbSlideMs = 240;
    (Windows.UI.Color, Windows.UI.Color)? askSendTo;
    bool askSendEnabled;
    Storyboard askSendTint;
    const double LitSlideMs = 180;
    Border panelLight;
    const int AskColumns = 3;
    const double AskGap = 2;
    const double AskCellHeight = 30;
    const double SlideMs = 200;
    const double WindowMinHeight = 38;
    const double HairlineInk = 0.059;

    void TakePointer(UIElement host)
    {
        // The final true argument registers the handlers for events that child controls have
        // already marked handled, so presses on buttons and text boxes still reach the tracking
        // code.
        host.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPressed), true);
        host.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnReleased), true);
        host.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnMoved), true);
        host.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler((_, _) =>
            { if (lastPoint is not { } c || c.target == host) Track(null, false); }), true);
        // A lost capture ends every kind of drag (ask, edit and bar), because any of them may own
        // the capture.
        host.PointerCaptureLost += (_, _) => { EndDrag(); EndEditDrag(); EndBarDrag(); };
    }

    void ShowCard(FrameworkElement card)
    {
        // Built once; later calls only swap the card content below.
        if (cardCanvas == null)
        {
            cardCanvas = new Canvas();
            cardSheen = new Border { IsHitTestVisible = false };
            cardEdge = new Border
            {
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(SurfaceRadius),
                IsHitTestVisible = false,
            };
            cardBackdrop = new GlassBackdrop(!dark);
            cardTint = new Border { IsHitTestVisible = false };
            // Children stack in insertion order, so the glass material is at the bottom, then the
            // tint, sheen and hairline edge, and the content canvas is on top; tint, sheen and
            // edge ignore hit tests so clicks reach the canvas.
            Grid surface = new() { Background = new SolidColorBrush(Colors.Transparent) };
            // Clips the surface to the same corner radius as the bar so the card's material and
            // edge round identically.
            GlassBackdrop.ClipCorners(surface, SurfaceRadius);
            surface.Children.Add(cardBackdrop.Material(SurfaceRadius));
            surface.Children.Add(cardTint);
            surface.Children.Add(cardSheen);
            surface.Children.Add(cardEdge);
            surface.Children.Add(cardCanvas);
            cardRoot = new ContentControl
                { Content = surface, IsTabStop = false,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch };
            TakePointer(cardRoot);
            // The window is created hidden at a nominal size; PlaceCard sets its real position and
            // size later.
            cardWindow = new ShellWindow(app, new WindowSpec
            {
                Id = id + "_card", Title = "PopBar Submenu", Width = 232, Height = 40,
                Panel = true, Hidden = true, Native = "popBarCard",
                Theme = dark ? "dark" : "light",
            }, cardRoot);
            // Owned by the bar window.
            NativeMethods.SetWindowLongPtr(cardWindow.Hwnd, GwlpHwndParent, hwnd());
            // Runs right after creation so a new card starts with the bar's current look instead
            // of blank brushes.
            PaintCard();
        }
        // Clearing first keeps at most one card element on the canvas.
        cardCanvas.Children.Clear();
        cardCanvas.Children.Add(card);
        // Each size change of the card element re-runs PlaceCard so the window follows the
        // content's new size.
        card.SizeChanged += (_, _) => PlaceCard();
    }

    void PaintCard()
    {
        if (cardWindow == null || cardRoot == null || cardBackdrop == null ||
            cardTint == null || cardSheen == null || cardEdge == null) return;
        // The same brush objects as the bar's are assigned, so the card matches the bar's tint,
        // sheen and edge at the moment this runs.
        cardRoot.RequestedTheme = root.RequestedTheme;
        cardBackdrop.SetLight(!dark);
        cardTint.Background = tint.Background;
        cardSheen.Background = sheen.Background;
        cardEdge.BorderBrush = edge.BorderBrush;
        cardWindow.ApplyTheme(dark ? "dark" : "light");
    }

    public void BarMoved() => PlaceCard();

    void PlaceCard()
    {
        XamlRoot cardXamlRoot = cardRoot?.XamlRoot;
        if (cardWindow == null || cardXamlRoot == null) return;
        nint anchor = hwnd();
        // Parks the card when any of these fail: no holder, no submenu in the look, no registered
        // owner element, the bar not in a XAML tree, the bar window missing or hidden, its rect
        // unreadable, its left edge at or below -30000 (where Windows puts minimized windows), or
        // a holder not yet laid out.
        if (cardHolder == null || look?.Submenu is not { } sub
            || !owners.TryGetValue(sub.Owner, out FrameworkElement owner)
            || root.XamlRoot is not { } barXamlRoot
            || anchor == 0 || !NativeMethods.IsWindowVisible(anchor)
            || !NativeMethods.GetWindowRect(anchor, out NativeMethods.Rect b)
            || b.Left <= -30000 || cardHolder.ActualWidth <= 0)
        {
            // The content is cleared only when there is no holder, so a card that is only waiting
            // for layout keeps its element and appears on the next PlaceCard.
            if (cardHolder == null) cardCanvas?.Children.Clear();
            cardWindow.Park();
            return;
        }
        // The horizontal offset uses the bar's scale and the size uses the card's own scale.
        // Example: owner at x 120 with scale 1.5 gives 115 view units, and 115 × 1.5 = 172.5
        // rounds to even, giving 172 px. The 6-unit gap becomes 9 px.
        double scale = barXamlRoot.RasterizationScale;
        double left = Math.Max(0, owner.TransformToVisual(root).TransformPoint(new Point(0, 0)).X - 5);
        double cardScale = cardXamlRoot.RasterizationScale;
        // Width and height use Ceiling so fractional pixels never crop the card, for example 232.3
        // × 1.25 = 290.375 becomes 291. NOZORDER and NOACTIVATE move the card without restacking
        // it or taking activation from the bar.
        NativeMethods.SetWindowPos(cardWindow.Hwnd, 0, b.Left + (int)Math.Round(left * scale),
            b.Bottom + (int)Math.Round(CardGap * scale),
            (int)Math.Ceiling(cardHolder.ActualWidth * cardScale),
            (int)Math.Ceiling(cardHolder.ActualHeight * cardScale), NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Compares screen pixels, with right and bottom edges exclusive. A parked card, whose left
    /// edge is at or below -30000, and a card without a holder never count as under the point.
    /// </summary>
    bool OverCard(NativeMethods.Point at) =>
        cardWindow != null && cardHolder != null && NativeMethods.GetWindowRect(cardWindow.Hwnd, out NativeMethods.Rect r) && r.Left > -30000
        && at.X >= r.Left && at.X < r.Right && at.Y >= r.Top && at.Y < r.Bottom;

    CreateParts MakeCreate()
    {
        // Returns the cached parts, so the tree and its handlers are built only on the first call.
        if (create != null) return create;

        // Each box gets a predicate on the current look: the description box follows the Describe
        // state and the other boxes follow the Form state.
        TextBox text = CreateBox("createText", 15, true, () => look?.Create?.Describe != null);
        text.Padding = new Thickness(12, 10, 12, 10);
        text.Height = 132;

        TextBox name = CreateBox("createTitle", 15, false, () => look?.Create?.Form != null);
        name.FontWeight = FontWeights.SemiBold;
        CentreLine(name, 38, 15);

        TextBox summary = CreateBox("createSummary", 13, false, () => look?.Create?.Form != null);
        CentreLine(summary, 32, 13);

        TextBox instructions = CreateBox("createInstructions", 12, true, () => look?.Create?.Form != null);
        instructions.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        instructions.Padding = new Thickness(11, 8, 11, 8);
        instructions.Height = 150;

        TextBox followUp = CreateBox("createFollowUp", 13, false, () => look?.Create?.Form != null);
        CentreLine(followUp, 34, 13);
        followUp.KeyDown += (_, e) =>
        {
            // Plain Enter sends createRedraft. Enter during IME composition or with Ctrl, Shift or
            // Alt held falls through to the box unhandled.
            if (e.Key != VirtualKey.Enter || composing || Down(VirtualKey.Control) || Down(VirtualKey.Shift) || e.KeyStatus.IsMenuKeyDown) return;
            e.Handled = true;
            Send(PopBarAction.Click("createRedraft"));
        };

        // Each box is wrapped in a rounded one-pixel border. The frames array order matters: 0
        // text, 1 name, 2 summary, 3 instructions, 4 follow-up, and the indexes below rely on it.
        Border Frame(TextBox box) => new()
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = box,
        };
        Border[] frames = [Frame(text), Frame(name), Frame(summary), Frame(instructions), Frame(followUp)];

        TextBlock hint = new()
        {
            FontFamily = Text, FontSize = 13, LineHeight = 15.5,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };
        TextBlock label = new()
        {
            FontFamily = Text, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Border examples = new() { Margin = new Thickness(0, 12, 0, 0) };
        Border error = new();
        StackPanel body = new() { Padding = new Thickness(20, 16, 20, 20) };
        // The describe view stacks top to bottom: hint, label, description box, examples, error.
        foreach (FrameworkElement c in new FrameworkElement[] { hint, label, frames[0], examples, error })
            body.Children.Add(c);

        InvokeBorder tile = Pressable("", role: InvokeBorder.Role.Button);
        tile.Width = tile.Height = 74;
        tile.CornerRadius = new CornerRadius(19.24);
        tile.VerticalAlignment = VerticalAlignment.Top;

        StackPanel fields = new() { Spacing = 8 };
        fields.Children.Add(frames[1]);
        fields.Children.Add(frames[2]);
        Grid.SetColumn(fields, 1);
        // Two columns: the tile sizes to its 74-pixel width and the name and summary fields take
        // the rest.
        Grid tileRow = new() { ColumnSpacing = 14 };
        tileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tileRow.Children.Add(tile);
        tileRow.Children.Add(fields);

        TextBlock instructionsLabel = new()
            { FontFamily = Text, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Border links = new();
        Grid changesHeader = new() { Height = 18 };
        changesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        changesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        changesHeader.Children.Add(instructionsLabel);
        Grid.SetColumn(links, 1);
        changesHeader.Children.Add(links);

        Border note = new();
        // The changes editor shares a single grid cell with the instructions frame and starts
        // collapsed, so toggling visibility shows one in place of the other without shifting the
        // layout.
        Border changesEditor = new() { Height = 150, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        Grid changesField = new(); changesField.Children.Add(frames[3]); changesField.Children.Add(changesEditor);
        StackPanel changesStack = new() { Spacing = 8, Margin = new Thickness(0, 18, 0, 0) };
        changesStack.Children.Add(changesHeader); changesStack.Children.Add(note); changesStack.Children.Add(changesField);

        Border trySection = new() { Margin = new Thickness(0, 18, 0, 0) };
        Border redraft = new() { VerticalAlignment = VerticalAlignment.Center };
        Grid followUpRow = new() { ColumnSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        followUpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        followUpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        followUpRow.Children.Add(frames[4]);
        Grid.SetColumn(redraft, 1); followUpRow.Children.Add(redraft);

        Border place = new() { Margin = new Thickness(0, 18, 0, 0) };
        StackPanel form = new() { Padding = new Thickness(20, 18, 20, 18) };
        // The form reads top to bottom: tile row, instructions section, try section, follow-up
        // row, placement.
        foreach (FrameworkElement c in new FrameworkElement[] { tileRow, changesStack, trySection, followUpRow, place })
            form.Children.Add(c);
        ScrollViewer scroller = Scroller(true);
        scroller.Content = form;

        TextBlock header = new()
            { FontFamily = Text, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        InvokeBorder back = Pressable("", role: InvokeBorder.Role.Button);
        back.Width = 26; back.Height = 26;
        back.Margin = new Thickness(0, 0, 6, 0);
        back.CornerRadius = new CornerRadius(7);
        // The back button starts collapsed and takes no room in the header until it is shown.
        back.Visibility = Visibility.Collapsed;
        back.VerticalAlignment = VerticalAlignment.Center;
        StackPanel headerStack = new() { Orientation = Orientation.Horizontal };
        headerStack.Children.Add(back);
        headerStack.Children.Add(header);

        // The page host starts fully transparent.
        Border pageHost = new() { Opacity = 0, Child = page };
        Grid pageBody = new();
        pageBody.Children.Add(pageHost);

        // Footer, FormError and RecorderBody are created empty; everything else refers to the
        // controls built above.
        create = new CreateParts
        {
            Panel = new Grid { Width = CreateWidth },
            Header = header,
            HeaderRow = new Border { Height = 54, Padding = new Thickness(20, 0, 20, 0), Child = headerStack },
            Footer = new Border(),
            Text = text,
            Name = name,
            Summary = summary,
            Instructions = instructions,
            FollowUp = followUp,
            Frames = frames,
            DescribeBody = body,
            Hint = hint,
            Label = label,
            Examples = examples,
            DescribeError = error,
            Scroller = scroller,
            Tile = tile,
            InstructionsLabel = instructionsLabel,
            ChangeLinks = links,
            ChangeNote = note,
            Changes = changesEditor,
            Redraft = redraft,
            Try = trySection,
            Placement = place,
            FormError = new Border(),
            RecorderBody = new Border { Padding = new Thickness(16) },
            Back = back,
            PageBody = pageBody,
            PageHost = pageHost,
        };
        // Runs only on the first build, because later calls return at the cache check.
        WatchPage();
        return create;
    }
}
