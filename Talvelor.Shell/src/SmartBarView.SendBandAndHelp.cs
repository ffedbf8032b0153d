/*
 * Builds the Smart-Bar's send-to-AI and stop buttons, the sliding band behind the selected result
 * row, the sliding thumb behind the empty-view switches, and the keyboard help panel. PlaceBand
 * and PlaceThumb read the selection from look and the measured layout. When their target has not
 * been measured yet, they set a pending flag, and the LayoutUpdated handler hooked up by
 * BandedList or ThumbedSwitches retries on the next pass, so those builders must run first.
 * RenderSendToAi and PlaceThumb keep their running storyboard in a field and stop it before
 * starting another. Flexes gives pressed elements a shrink effect, and RenderHelp rebuilds the
 * help grid only when its content changes.
 */
using System;
using System.Linq;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Talvelor.Shell.Core.Native;
using Windows.UI;

namespace Talvelor.Shell;

/// <summary>The Smart-Bar</summary>
internal sealed partial class SmartBarView
{
    /// <summary>The "send to AI" button showing its Ctrl+Enter keycaps; collapsed until
    /// <see cref="RenderSendToAi"/> fades it in.</summary>
    ButtonBox BuildSendToAi()
    {
        // Cap wraps a glyph in a small keycap plate. MinWidth lets the "Ctrl" cap grow wider while
        // the return glyph's cap stays 19 square.
        Border Cap(UIElement mark) => new()
        {
            Child = mark, MinWidth = 19, Height = 19, Padding = new Thickness(3, 0, 3, 0),
            CornerRadius = new CornerRadius(5),
            Background = Themed(Color.FromArgb(18, 30, 30, 30), WhiteColor(0.07)),
            BorderBrush = Themed(Color.FromArgb(41, 30, 30, 30), WhiteColor(0.16)),
            BorderThickness = new Thickness(0.5),
        };
        var glyphBrush = Themed(Color.FromArgb(255, 30, 30, 30), WhiteColor(1));
        var keycaps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        keycaps.Children.Add(Cap(new TextBlock
        {
            Text = "Ctrl", FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = glyphBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        }));
        keycaps.Children.Add(Cap(Centered(IslandView.Lucide(ReturnTall, 12.06, 2.49, glyphBrush))));
        // The button starts collapsed and at opacity 0, so the first RenderSendToAi(true) fades it
        // in from fully transparent.
        var button = new ButtonBox(() => bar.SendToAi(id))
        {
            Width = 64, Height = 28, CornerRadius = new CornerRadius(14),
            Background = Themed(WhiteColor(0.847), InkColor(0.847)),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Opacity = 0, Tag = "button",
        };
        button.Children.Add(keycaps);
        Flexes(button);
        // Marking the tap handled keeps it from bubbling to parent elements after the send.
        button.Tapped += (_, e) => { e.Handled = true; bar.SendToAi(id); };
        Tip(button, "Send to AI");
        AutomationProperties.SetAutomationId(button, "chat-send-to-ai");
        return button;
    }

    /// <summary>
    /// Returns early when the state is unchanged, so repeated calls do not restart a running fade.
    /// The button is made visible even when hiding, so the fade-out can be seen; it collapses only
    /// when the fade completes.
    /// </summary>
    void RenderSendToAi(bool shown)
    {
        if (shown == sendToAiShown) return;
        sendToAiShown = shown;
        sendToAi.Visibility = Visibility.Visible;
        // Stopping the previous fade leaves opacity where it was, and the new curve starts from
        // that current value, so reversing midway continues smoothly.
        sendToAiFade?.Stop();
        var board = new Storyboard();
        CurveFrames.Add(board, sendToAi, "Opacity", sendToAi.Opacity, shown ? 1 : 0, 0.12, CurveFrames.EaseInOut, false);
        // If a show starts before this hide finishes, sendToAiFade points to the newer board, so
        // this older board does not collapse the button that is now shown.
        board.Completed += (_, _) => { if (sendToAiFade == board && !sendToAiShown) sendToAi.Visibility = Visibility.Collapsed; };
        sendToAiFade = board;
        board.Begin();
    }

    /// <summary>The stop button: a small square on a themed plate that lights up while hovered and cancels
    /// the running reply when pressed.</summary>
    ButtonBox BuildStop()
    {
        var face = Themed(WhiteColor(0.9), InkColor(0.9));
        var lit = Themed(WhiteColor(1), InkColor(1));
        var button = new ButtonBox(() => bar.Key(id, 27, false, false, false, false))
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = face, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Tag = "button",
        };
        button.Children.Add(new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(2.5),
            Background = Themed(Color.FromArgb(255, 30, 30, 30), WhiteColor(1)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        Flexes(button);
        // Hovering swaps to the brighter plate, and Leaves restores the normal face.
        button.PointerEntered += (_, _) => button.Background = lit;
        Leaves(button, () => button.Background = face);
        button.Tapped += (_, e) =>
        {
            bar.Key(id, 27, false, false, false, false);
            e.Handled = true;
        };
        Tip(button, "Stop (Esc)");
        AutomationProperties.SetName(button, "Stop generating");
        return button;
    }

    /// <summary>A fixed-size slot holding one control.</summary>
    static Grid Slot(UIElement control) => new() { Width = 38, Height = 32, Children = { control } };

    /// <summary>A bar button: padded content on a transparent plate that flexes when pressed.</summary>
    static Border BarButton(UIElement content)
    {
        // A fully transparent brush, unlike no background, keeps the whole padded plate
        // hit-testable for presses.
        var box = new Border
        {
            Child = content,
            Padding = new Thickness(12, 5, 5, 5), CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), VerticalAlignment = VerticalAlignment.Center,
        };
        Flexes(box);
        return box;
    }

    /// <summary>Bar buttons fill only when lit.</summary>
    void PaintBarButton(Border button, bool lit) => button.Background = lit ? litFill : clear;

    /// <summary>The result list laid over a band that marks the selected row (PlaceBand).</summary>
    Grid BandedList(StackPanel rowsPanel)
    {
        // The band takes the rows panel's horizontal padding as its margin so it matches the rows'
        // width. It is top-aligned and moved by Translation. It stays invisible until PlaceBand
        // finds a row.
        listBand = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = rowSelected,
            Margin = new Thickness(rowsPanel.Padding.Left, 0, rowsPanel.Padding.Right, 0),
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Opacity = 0,
        };
        listLayer = new Grid();
        // The band is added before the rows so it draws beneath them.
        listLayer.Children.Add(listBand);
        listLayer.Children.Add(rowsPanel);
        // The retry runs only while a placement is deferred, so ordinary layout passes cost
        // nothing.
        listLayer.LayoutUpdated += (_, _) => { if (bandPending) PlaceBand(); };
        return listLayer;
    }

    /// <summary>Moves the band under the row at <see cref="look"/>.<see cref="SmartBarLook.Selected"/>, or hides it
    /// when nothing is selected; waits for the next layout pass while the row is unmeasured.</summary>
    void PlaceBand()
    {
        // The flag is cleared first and set again below only if the row is still unmeasured.
        bandPending = false;
        InvokeBorder row;
        double y;
        // A null look gives -1. Any index outside the rows hides the band; for example, Selected =
        // 3 with three rows hides it.
        var index = look?.Selected ?? -1;
        if (index < 0 || index >= rows.Count) { listBand.Opacity = 0; return; }
        row = rows[index];
        // A row that has not been laid out yet has height 0, so placement waits for the next
        // layout pass.
        if (row.ActualHeight <= 0) { bandPending = true; return; }
        // Finds the row's top-left corner in listLayer coordinates, which is the band's offset
        // from its top-aligned slot.
        var point = row.TransformToVisual(listLayer).TransformPoint(new Point());
        y = point.Y;
        // Skips when the band already shows at this offset and height, avoiding needless property
        // writes.
        if (listBand.Opacity > 0 && y == bandY && listBand.Height == row.ActualHeight) return;
        bandY = y;
        listBand.Height = row.ActualHeight;
        listBand.Translation = new System.Numerics.Vector3(0, (float)y, 0);
        listBand.Opacity = 1;
    }

    /// <summary>The switches laid over a sliding thumb that marks the active one.</summary>
    Grid ThumbedSwitches(StackPanel switches)
    {
        // The thumb is left and top aligned, sized explicitly, and positioned through thumbShift.
        switchThumb = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = IslandView.CrystalEdge,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = thumbShift, IsHitTestVisible = false, Opacity = 0,
        };
        switchLayer = new Grid();
        switchLayer.Children.Add(switchThumb);
        switchLayer.Children.Add(switches);
        // A deferred placement jumps straight into place without springing.
        switchLayer.LayoutUpdated += (_, _) => { if (thumbPending) PlaceThumb(false); };
        return switchLayer;
    }

    /// <summary>Moves the thumb to the switch of the active empty view, springing there when asked to glide
    /// and animations are enabled.</summary>
    void PlaceThumb(bool glide)
    {
        thumbPending = false;
        // Only "recommended" and "commands" map to a switch; any other view, or a null look, hides
        // the thumb.
        InvokeBorder? active = look?.EmptyView switch
        {
            { } s when s == "recommended" => switchRecommended,
            { } s when s == "commands" => switchCommands,
            _ => null,
        };
        if (active == null) { switchThumb.Opacity = 0; return; }
        // Like the band, an unmeasured switch defers placement to the next layout pass.
        if (active.ActualWidth <= 0) { thumbPending = true; return; }
        var point = active.TransformToVisual(switchLayer).TransformPoint(new Point());
        var x = point.X;
        if (switchThumb.Opacity > 0 && x == thumbX && thumbWidth == active.ActualWidth && switchThumb.Height == active.ActualHeight) return;
        // The thumb glides only if it is already visible, so its first appearance does not slide
        // in from zero, and only when system animations are enabled.
        var glideNow = glide && switchThumb.Opacity > 0 && new UISettings().AnimationsEnabled;
        // The start values are captured before the final ones overwrite them.
        var from = (X: thumbShift.X, Width: switchThumb.Width);
        thumbSlide?.Stop(); thumbSlide = null;
        thumbX = x; thumbWidth = active.ActualWidth;
        // Final size and position are set at once; without a glide the thumb simply jumps there.
        switchThumb.Width = active.ActualWidth; switchThumb.Height = active.ActualHeight;
        thumbShift.X = x; switchThumb.Opacity = 1;
        // A Border never given a Width reports NaN, which fails the > 0 test, so a thumb that was
        // never sized jumps instead of springing.
        if (glideNow && from.Width > 0)
        {
            // Position and width spring together.
            var board = new Storyboard();
            SpringFrames.Add(board, thumbShift, "X", from.X, x, SwitchSpringResponse, SwitchSpringDamping, false, false);
            SpringFrames.Add(board, switchThumb, "Width", from.Width, active.ActualWidth, SwitchSpringResponse, SwitchSpringDamping, false, true);
            thumbSlide = board;
            board.Begin();
        }
    }

    /// <summary>
    /// Gives an element a press-to-shrink effect. ScaleTransition animates every Scale change over
    /// 140 ms.
    /// </summary>
    static void Flexes(FrameworkElement element)
    {
        element.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(140) };
        element.SizeChanged += (s, _) =>
        {
            // Scaling happens about the element's centre, so it shrinks evenly toward the middle.
            // For example, a 64×28 button gets its centre at (32, 14, 14).
            var center = ((FrameworkElement)s).ActualHeight / 2;
            ((FrameworkElement)s).CenterPoint = new System.Numerics.Vector3((float)(((FrameworkElement)s).ActualWidth / 2), (float)center, (float)center);
        };
        // The element shrinks to 96% only when Consumes accepts the press, so a 64-wide button
        // becomes about 61.4 wide.
        element.PointerPressed += (s, e) => { if (Consumes(s, e)) ((FrameworkElement)s).Scale = new System.Numerics.Vector3(0.96f, 0.96f, 0.96f); };
        // Release, cancel, capture loss and exit each restore full size, so the element never
        // stays shrunk.
        element.PointerReleased += (s, _) => ((FrameworkElement)s).Scale = new System.Numerics.Vector3(1, 1, 1);
        element.PointerCanceled += (s, _) => ((FrameworkElement)s).Scale = new System.Numerics.Vector3(1, 1, 1);
        element.PointerCaptureLost += (s, _) => ((FrameworkElement)s).Scale = new System.Numerics.Vector3(1, 1, 1);
        element.PointerExited += (s, _) => ((FrameworkElement)s).Scale = new System.Numerics.Vector3(1, 1, 1);
    }

    /// <summary>The keyboard help panel, shown in place of the list.</summary>
    FrameworkElement BuildHelp()
    {
        help = new Grid { Visibility = Visibility.Collapsed, Background = clear };
        // The 1*, Auto and 2* rows split the spare height 1:2 around the columns. For example, 60
        // of content in 300 leaves 80 above and 160 below.
        help.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        help.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        help.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        helpColumns = new Grid { ColumnSpacing = 24, Margin = new Thickness(20, 0, 20, 0) };
        Grid.SetRow(helpColumns, 1);
        help.Children.Add(helpColumns);
        Grid.SetRow(help, 1);
        return help;
    }

    /// <summary>Fills the help panel's equal-width columns with key and description rows; skips rebuilding when
    /// the tips are unchanged.</summary>
    void RenderHelp(SmartBarHelp? tips)
    {
        // Visibility is set before the equality check, so showing and hiding still apply when the
        // content is unchanged.
        help.Visibility = Shows(tips != null);
        // When tips are null or equal to the last shown, they are only recorded and nothing is
        // rebuilt.
        if (tips == null || HelpEquals(tips, shownHelp)) { shownHelp = tips; return; }
        shownHelp = tips;
        helpColumns.Children.Clear();
        helpColumns.ColumnDefinitions.Clear();
        for (var c = 0; c < tips.Columns.Count; c++)
        {
            // Each column gets one star, so all columns share the width equally.
            helpColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var column = new StackPanel { Spacing = 10 };
            foreach (var tip in tips.Columns[c])
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new Border { Padding = new Thickness(8.5, 3.5, 8.5, 3.5), CornerRadius = new CornerRadius(8),
                    Background = controlFill, BorderBrush = controlStroke, BorderThickness = IslandView.CrystalEdge,
                    BackgroundSizing = BackgroundSizing.OuterBorderEdge, VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = tip.Key, FontFamily = Mono, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = foreground } });
                row.Children.Add(new TextBlock { Text = tip.Description, FontSize = 14, Foreground = muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                column.Children.Add(row);
            }
            Grid.SetColumn(column, c);
            helpColumns.Children.Add(column);
        }
    }

    /// <summary>
    /// Column counts are compared first, because Zip stops at the shorter sequence. Each pair of
    /// columns is then compared with SequenceEqual, which uses the tip type's default equality.
    /// </summary>
    static bool HelpEquals(SmartBarHelp a, SmartBarHelp? b) =>
        b != null && a.Columns.Count == b.Columns.Count && a.Columns.Zip(b.Columns, (x, y) => (x, y)).All(p => p.x.SequenceEqual(p.y));
}
