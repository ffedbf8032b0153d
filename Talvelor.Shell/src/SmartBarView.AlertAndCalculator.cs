/*
 * Builds and drives the smart bar's modal alert overlay, calculator result card and Copy Answer
 * button, along with the themed brushes they use, a chip hover animation, toolbar hover state and
 * page-to-screen mapping. BuildAlert, BuildCalculator and BuildCopyAnswer each create their
 * elements once and keep them in fields. ShowAlert and RenderCalculator later fill those fields
 * from model records, so RenderCalculator needs both of its builders to have run first. The user's
 * choices go back to the bar as AnswerAlert or CopyAnswer calls carrying this view's id. FitAlert
 * resizes the message area whenever an alert is shown or the overlay changes size.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using Point = Talvelor.Shell.Native.NativeMethods.Point;
using UWColor = Windows.UI.Color;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    // ---------- Alert ----------

    private void BuildAlert()
    {
        // The dialog: dimmed overlay, centered card, title and message, then cancel and confirm.
        alertTitle = new TextBlock
        {
            FontSize = 13, LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FontWeight = FontWeights.Bold, Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        // Unlike the title, the message is muted and selectable, and it sits inside a scroll
        // viewer so a long message scrolls instead of stretching the card.
        alertMessage = new TextBlock
        {
            FontSize = 13, LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = muted, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true, Margin = new Thickness(3)
        };
        // Label hands a word to the callback; here that word becomes the message's screen-reader
        // name.
        Label("Alert message", word => AutomationProperties.SetName(alertMessage, word));
        // The viewer's height is set by FitAlert, and Auto shows a scrollbar only when the message
        // is taller than that height.
        alertScroll = new ScrollViewer
        {
            Content = alertMessage,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            CornerRadius = new CornerRadius(12)
        };
        (alertCancelBox, alertCancel) = AlertButton(() => bar.AnswerAlert(id, "cancel"), false);
        (alertConfirmBox, alertConfirm) = AlertButton(() => bar.AnswerAlert(id, "confirm"), true);
        // The two buttons sit side by side; each one sends this view's id and "cancel" or
        // "confirm" to bar.AnswerAlert.
        alertButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Cancel is added first, so it sits to the left of confirm.
        alertButtons.Children.Add(alertCancelBox);
        alertButtons.Children.Add(alertConfirmBox);
        // The 20-pixel spacing gives the gaps after the title and before the buttons, which
        // FitAlert subtracts as its two 20s.
        var dialog = new StackPanel { Spacing = 20 };
        dialog.Children.Add(alertTitle);
        dialog.Children.Add(alertScroll);
        dialog.Children.Add(alertButtons);
        // The card's 16+16 vertical padding and 40+40 vertical margin are the 32 and 80 that
        // FitAlert subtracts from the overlay height; the z translation of 16 gives the
        // ThemeShadow its depth.
        var card = new Border
        {
            Padding = new Thickness(10, 16, 10, 16), Margin = new Thickness(80, 40, 80, 40),
            CornerRadius = new CornerRadius(12),
            Background = Themed(UWColor.FromArgb(0xFF, 30, 30, 30), UWColor.FromArgb(0xFF, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = dialog,
            Shadow = new ThemeShadow(), Translation = new Vector3(0, 0, 16)
        };
        // The overlay stays collapsed until ShowAlert receives an alert.
        alertOverlay = new Grid
        {
            Background = Solid(77, 0, 0, 0), Visibility = Visibility.Collapsed
        };
        alertOverlay.Children.Add(card);
        // The dimmer swallows taps so nothing beneath it reacts.
        alertOverlay.Tapped += (_, e) => e.Handled = true;
        // Refit on every overlay resize: wrapped button rows settle a layout pass after the alert lands.
        alertOverlay.SizeChanged += (_, _) => FitAlert();
        // Spanning every root row and using z-index 905 lays the overlay over the bar content
        // beneath it.
        Grid.SetRowSpan(alertOverlay, root.RowDefinitions.Count);
        Canvas.SetZIndex(alertOverlay, 905);
        root.Children.Add(alertOverlay);
    }

    // A dialog button: a rounded face inside a ButtonBox; `press` fires on a tap.
    private (ButtonBox, TextBlock) AlertButton(Action press, bool primary)
    {
        // A primary caption is opaque white on a blue face, while a secondary caption uses the
        // muted brush.
        var text = new TextBlock
        {
            FontSize = 13,
            Foreground = primary ? new SolidColorBrush(UWColor.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)) : muted,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Primary faces use system blue; when pressed they turn lighter in the dark theme and
        // darker in the light theme. Secondary faces go from a 0.078 to a 0.169 ink wash.
        var rest = primary ? Themed(SystemBlueDark(1), SystemBlueLight(1)) : Themed(WhiteColor(0.078), Rgb(0.078, 0, 0, 0));
        var pressed = primary ? Themed(Rgb(1, 46, 191, 255), Rgb(1, 0, 105, 215)) : Themed(WhiteColor(0.169), Rgb(0.169, 0, 0, 0));
        var face = new Border
        {
            Height = 24, Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(6),
            Background = rest, Child = text
        };
        // Pressing swaps in the pressed fill, and releasing restores the rest fill.
        face.PointerPressed += (_, _) => face.Background = pressed;
        face.PointerReleased += (_, _) => face.Background = rest;
        // Drag-out cancels the press; restore the rest fill so it never sticks.
        Leaves(face, () => face.Background = rest);
        // The tap handler marks the event handled and calls press directly, so the overlay's
        // tap-swallowing handler and anything beneath do not react to it.
        var box = new ButtonBox(press) { Children = { face } };
        box.Tapped += (_, e) => { e.Handled = true; press(); };
        return (box, text);
    }

    // Show (or clear) the alert; the user's answer goes back through bar.AnswerAlert.
    private void ShowAlert(SmartBarAlert? alert)
    {
        // Before BuildAlert has run there is no overlay to show, so the call does nothing.
        if (alertOverlay == null) return;
        // A null alert collapses the overlay and stops here, leaving the previous texts in place.
        alertOverlay.Visibility = Shows(alert is not null);
        if (alert is null) return;
        alertTitle!.Text = alert.Title;
        // An empty title collapses the title block, which also drops its height plus 20 from
        // FitAlert's sum.
        alertTitle.Visibility = Shows(alert.Title != "");
        alertMessage!.Text = alert.Message;
        alertCancel!.Text = alert.Cancel;
        alertConfirm!.Text = alert.Confirm;
        // Screen-reader names follow the button captions, so they change with each alert.
        AutomationProperties.SetName(alertCancelBox, alert.Cancel);
        AutomationProperties.SetName(alertConfirmBox, alert.Confirm);
        // Forcing a layout pass makes the title and button DesiredSize values reflect the new text
        // before FitAlert reads them.
        alertOverlay.UpdateLayout();
        FitAlert();
    }

    // The message scroll takes the height the overlay leaves after the title, the buttons and the gaps.
    private void FitAlert()
    {
        // The method returns early while the overlay is hidden or not yet measured, or before its
        // parts exist.
        if (alertOverlay is not { Visibility: Visibility.Visible, ActualHeight: > 0 }
            || alertScroll is null || alertTitle is null || alertButtons is null) return;
        // Worked example: an overlay 400 high, a visible title measuring 16 and buttons measuring
        // 24 give titleBlock 36 and room 400-80-32-36-20-24 = 208, which is clamped to 180. A
        // 200-high overlay gives 8, and a negative result becomes 0.
        var titleBlock = alertTitle.Visibility == Visibility.Visible ? alertTitle.DesiredSize.Height + 20 : 0;
        var room = alertOverlay.ActualHeight - 80 - 32 - titleBlock - 20 - alertButtons.DesiredSize.Height;
        alertScroll.Height = Math.Clamp(room, 0, 180);
    }

    // ---------- Calculator card ----------

    private FrameworkElement BuildCalculator()
    {
        // The panel starts collapsed; RenderCalculator shows it when it receives a card.
        calculator = new StackPanel { Visibility = Visibility.Collapsed };
        calculator.Children.Add(Said(new TextBlock
        {
            FontSize = 13, LineHeight = 15.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = muted,
            Margin = new Thickness(12, 12, 12, 8),
        }, "Calculator"));
        // In the star, auto, star columns the two sides split the leftover width equally and the
        // arrow keeps its own width in the middle.
        var grid = new Grid
        {
            Padding = new Thickness(15.5, 19.5, 15.5, 19.5), Background = clear
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // CalculatorSide returns its value and label text blocks through out parameters. Column 0
        // takes the expression and operation, and column 2 takes the result and its label.
        grid.Children.Add(CalculatorSide(0, out calculatorExpression, out calculatorOperation));
        var arrow = IslandView.Lucide(MarkArrowRight, 20, 2.3, muted);
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);
        grid.Children.Add(CalculatorSide(2, out calculatorResult, out calculatorResultLabel));
        calculatorCard = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(16),
            Background = CardFill(),
            BorderBrush = CardEdge(0.09),
            BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            Margin = new Thickness(12, 0, 12, 0)
        };
        // On entering and on every move, hover is worked out again with CursorOver rather than
        // assumed true; leaving forces it off.
        calculatorCard.PointerEntered += (_, _) => HoverCalculator(CursorOver(calculatorCard));
        calculatorCard.PointerMoved += (_, _) => HoverCalculator(CursorOver(calculatorCard));
        Leaves(calculatorCard, () => HoverCalculator(false));
        // Tapping anywhere on the card copies the answer, just as the Copy Answer button does.
        calculatorCard.Tapped += (_, e) =>
        {
            e.Handled = true;
            bar.CopyAnswer(id);
        };
        Label("Copy Answer", word => ToolTipService.SetToolTip(calculatorCard, word));
        calculator.Children.Add(calculatorCard);
        // A half-pixel transparent strip with an 8-pixel top margin adds space below the card.
        calculator.Children.Add(new Border { Height = 0.5, Background = clear, Margin = new Thickness(0, 8, 0, 0) });
        return calculator;
    }

    /// <summary>
    /// One side of the card: the large value scaled inside a Viewbox, with its label in a rounded
    /// chip underneath.
    /// </summary>
    private StackPanel CalculatorSide(int column, out TextBlock text, out TextBlock label)
    {
        text = new TextBlock
        {
            FontSize = 28, LineHeight = 33.4, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FontWeight = FontWeights.Medium, Foreground = foreground,
            TextWrapping = TextWrapping.NoWrap
        };
        label = new TextBlock
        {
            FontSize = 12, LineHeight = 14.3, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FontWeight = FontWeights.Medium, Foreground = muted
        };
        var side = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // With NoWrap text and DownOnly stretching, a long value shrinks to fit the column but
        // never grows past its 28-pixel size.
        side.Children.Add(new Viewbox { Child = text, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Center });
        // The unit chip under the value.
        side.Children.Add(new Border
        {
            Child = label, Padding = new Thickness(9.5, 2.5, 9.5, 2.5),
            CornerRadius = new CornerRadius(8),
            Background = controlFill, BorderBrush = controlStroke, BorderThickness = IslandView.CrystalEdge, BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        Grid.SetColumn(side, column);
        return side;
    }

    /// <summary>
    /// A diagonal gradient from top-left to bottom-right. In the dark theme white fades from 0.11
    /// to 0.018; in the light theme ink fades from 0.035 to 0.015.
    /// </summary>
    private LinearGradientBrush CardFill()
    {
        return ThemedGradient(new Windows.Foundation.Point(0, 0), new Windows.Foundation.Point(1, 1),
            [WhiteColor(0.11), WhiteColor(0.04), WhiteColor(0.018)],
            [InkColor(0.035), InkColor(0.025), InkColor(0.015)]);
    }

    /// <summary>
    /// With strength 0.09, the dark edge runs from white 0.153 to white 0.0495, while the light
    /// edge is flat ink at 0.081 on both stops.
    /// </summary>
    private LinearGradientBrush CardEdge(double strength)
    {
        return ThemedGradient(new Windows.Foundation.Point(0, 0), new Windows.Foundation.Point(1, 1),
            [WhiteColor(strength * 1.7), WhiteColor(strength * 0.55)],
            [InkColor(strength * 0.9), InkColor(strength * 0.9)]);
    }

    // ---------- Copy Answer button ----------

    private FrameworkElement BuildCopyAnswer()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        stack.Children.Add(Said(new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.Medium, Foreground = foreground,
            Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center
        }, "Copy Answer"));
        // The caption is followed by an Enter key cap.
        stack.Children.Add(BarKey("Enter"));
        copyAnswer = BarButton(stack);
        // As on the calculator card, hover is re-checked with CursorOver on every enter and move.
        copyAnswer.PointerEntered += (_, _) => HoverCopyAnswer(CursorOver(copyAnswer));
        copyAnswer.PointerMoved += (_, _) => HoverCopyAnswer(CursorOver(copyAnswer));
        Leaves(copyAnswer, () => HoverCopyAnswer(false));
        // A click clears the hover state, then copies the answer.
        copyAnswer.Tapped += (_, e) =>
        { e.Handled = true; HoverCopyAnswer(false); bar.CopyAnswer(id); };
        // The accessible name is the bare action, and the tooltip adds the key.
        Label("Copy Answer", word => AutomationProperties.SetName(copyAnswer, word));
        Label("Copy Answer (Enter)", word => ToolTipService.SetToolTip(copyAnswer, word));
        var group = GlassGroup(copyAnswer, BottomCapsule, 6);
        group.HorizontalAlignment = HorizontalAlignment.Right;
        // The bar stays collapsed until RenderCalculator shows it together with the calculator.
        copyAnswerBar = new Grid { Height = BottomBarHeight, Margin = new Thickness(8, 0, 8, 8), Visibility = Visibility.Collapsed, Children = { group } };
        return copyAnswerBar;
    }

    private void RenderCalculator(SmartBarCalculator? card)
    {
        // The calculator panel and the Copy Answer bar show and hide together; a null card hides
        // both and leaves the old texts in place.
        calculator.Visibility = Shows(card is not null);
        copyAnswerBar!.Visibility = Shows(card is not null);
        if (card is null) return;
        calculatorExpression!.Text = card.Expression;
        calculatorOperation!.Text = card.OperationLabel;
        calculatorResult!.Text = card.Result;
        calculatorResultLabel!.Text = card.ResultLabel;
        // The card's accessible name joins expression and result, so "2+2" and "4" are read as
        // "2+2, 4".
        AutomationProperties.SetName(calculatorCard, card.Expression + ", " + card.Result);
    }

    // ---------- Chip face ----------

    private Grid ChipFace(UIElement content, FrameworkElement remove, out Action<bool> hover)
    {
        // The rest surface sits beneath the lit surface, whose animated level rises to 0.55 on
        // hover and returns to 0.
        var rest = ChipSurface(0.11, 0.035, 0.1, 1);
        var lit = ChipSurface(0.18, 0.07, 0.18, 0);
        var lift = new ScaleTransform();
        var body = new Grid { RenderTransform = lift, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        body.Children.Add(rest);
        body.Children.Add(lit);
        body.Children.Add(content);
        // The remove control starts scaled to zero, transparent and collapsed, and only the hover
        // callback brings it in.
        var grow = new ScaleTransform { ScaleX = 0, ScaleY = 0 };
        remove.RenderTransform = grow;
        remove.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        remove.Opacity = 0;
        remove.Visibility = Visibility.Collapsed;
        // The closure keeps the current spring group, and each new hover completes the previous
        // group before starting its own.
        SpringGroup? run = null;
        hover = live =>
        {
            // With reduced motion every value jumps straight to its end state: From equals To, and
            // the scale and opacity are set directly.
            if (IslandView.ReduceMotion)
            {
                lit.From = live ? 0.55 : 0;
                lit.To = live ? 0.55 : 0;
                lit.BeginAnimation();
                remove.Visibility = Shows(live);
                remove.Opacity = live ? 1 : 0;
                grow.ScaleX = live ? 1 : 0;
                grow.ScaleY = live ? 1 : 0;
                return;
            }
            run?.Complete();
            run = new SpringGroup();
            // Hovering in fades lit from its current running level over 0.08, so a quick reversal
            // does not jump. Hovering out sets both ends to 0, so the lit layer drops at once.
            if (live) lit.Duration = 0.08;
            lit.From = live ? lit.Running : 0;
            lit.To = live ? 0.55 : 0;
            lit.BeginAnimation();
            // The remove control stays visible in both directions so its shrink can be seen;
            // RestRemove runs at once on leaving and again when the X spring settles.
            remove.Visibility = Visibility.Visible;
            if (!live) RestRemove(remove, false);
            var target = live ? 1.0 : 0;
            // Both axes spring toward 1 on hover in and 0 on hover out, with damping 22.81*0.2 =
            // 4.562; only the X spring carries onRest, so the settle callback runs once.
            SpringRun(grow.ScaleX, target, ChipSpringResponse, 22.81 * 0.2, small: true, onValue: v => grow.ScaleX = v, onRest: () => RestRemove(remove, false));
            SpringRun(grow.ScaleY, target, ChipSpringResponse, 22.81 * 0.2, small: true, onValue: v => grow.ScaleY = v);
            // Opacity eases in over 0.08 and out over ChipSpringResponse.
            CubicRun(remove.Opacity, live ? 1 : 0, live ? 0.08 : ChipSpringResponse, v => remove.Opacity = v);
        };
        return body;
    }

    /// <summary>
    /// Foreground is 0.847-alpha white in the dark theme and 0.847-alpha black in the light theme;
    /// muted uses 0.549 and 0.498.
    /// </summary>
    private SolidColorBrush foreground => ForegroundAt(1.0);
    private SolidColorBrush muted => MutedAt(1.0);
    private SolidColorBrush fullInk => Themed(WhiteColor(1), Rgb(1, 0, 0, 0));
    private SolidColorBrush placeholder => Themed(Rgb(0.6, 0x98, 0x98, 0x9D), Rgb(0.6, 0x8E, 0x8E, 0x93));
    private SolidColorBrush fieldPlaceholder => Themed(WhiteColor(0.25), Rgb(0.25, 0, 0, 0));

    /// <summary>
    /// Alpha scales the base level, so ForegroundAt(0.88) gives about 0.745.
    /// </summary>
    private SolidColorBrush ForegroundAt(double alpha) =>
        Themed(WhiteColor(0.847 * alpha), Rgb(0.847 * alpha, 0, 0, 0));

    private SolidColorBrush MutedAt(double alpha) =>
        Themed(WhiteColor(0.549 * alpha), Rgb(0.498 * alpha, 0, 0, 0));

    private SolidColorBrush tabForeground => foreground;
    private SolidColorBrush tabSelected => Themed(UWColor.FromArgb(0xFF, 0xF2, 0xF2, 0xF2), UWColor.FromArgb(0xFF, 0x33, 0x33, 0x33));

    /// <summary>
    /// Switch colors scale the shared inks: selected is about 0.745 in both themes; muted is about
    /// 0.395 in dark and 0.359 in light.
    /// </summary>
    private SolidColorBrush switchSelected => ForegroundAt(0.88);
    private SolidColorBrush switchMuted => MutedAt(0.72);

    // System blue: #0091FF in the dark theme, #0088FF in the light theme.
    private static UWColor SystemBlueDark(double alpha) => Rgb(alpha, 0x00, 0x91, 0xFF);
    /// <summary>
    /// 136 is 0x88, matching the light-theme value in the comment above.
    /// </summary>
    private static UWColor SystemBlueLight(double alpha) => Rgb(alpha, 0, 136, 255);
    private SolidColorBrush SystemGreen(double alpha) => Themed(Rgb(alpha, 48, 209, 88), Rgb(alpha, 52, 199, 89));
    private SolidColorBrush SystemRed(double alpha) => Themed(Rgb(alpha, 255, 66, 69), Rgb(alpha, 255, 56, 60));
    private SolidColorBrush SystemOrange(double alpha) => Themed(Rgb(alpha, 255, 146, 48), Rgb(alpha, 255, 141, 40));

    // A blue wash over the control's own ink when active.
    private LinearGradientBrush activeFill => ThemedGradient(new Windows.Foundation.Point(0, 0), new Windows.Foundation.Point(1, 1),
                                      [SystemBlueDark(0.18), WhiteColor(0.07)],
                                                              [SystemBlueLight(0.18), InkColor(0.042)]);

    /// <summary>
    /// The active stroke is the same system blue at 0.36 alpha in each theme.
    /// </summary>
    private SolidColorBrush activeStroke => Themed(SystemBlueDark(0.36), SystemBlueLight(0.36));
    private SolidColorBrush controlStroke => WellStroke(0.095);
    private SolidColorBrush controlHoverStroke => WellStroke(0.2);
    private LinearGradientBrush controlFill => InkGradient(0.085, 0.025);
    private LinearGradientBrush controlHoverFill => InkGradient(0.18, 0.07);

    // ---------- Toolbar ----------

    // Toolbar hover: raised whenever the pointer enters or leaves the toolbar.
    internal bool PointerOnToolbar { get; private set; }
    internal event Action? ToolbarHover;

    /// <summary>
    /// Repeated reports of the same state are ignored, so subscribers see each change once.
    /// </summary>
    private void HoverToolbar(bool on)
    {
        if (PointerOnToolbar == on) return;
        PointerOnToolbar = on;
        ToolbarHover?.Invoke();
    }

    // The page's rasterization scale; 1 before the view is in a XAML root.
    internal double Scale => web.XamlRoot?.RasterizationScale ?? 1;

    // Maps a point in the page to screen pixels; null before the view is laid out.
    internal (int X, int Y)? PagePoint(double left, double top)
    {
        // The origin starts at (0,0), and ClientToScreen turns it into the window's client-area
        // origin in screen pixels; a failed call gives null.
        var origin = new Point();
        if (web.XamlRoot == null || web.ActualWidth <= 0 || !Native.NativeMethods.ClientToScreen(hwnd(), ref origin)) return null;
        // The point is mapped to XAML-root units, multiplied by Scale, rounded, then offset:
        // (10,5) at scale 1.5 with origin (100,200) gives (115,208).
        var point = web.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(left, top));
        return (origin.X + (int)Math.Round(point.X * Scale), origin.Y + (int)Math.Round(point.Y * Scale));
    }
}
