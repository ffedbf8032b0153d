/*
 * Styles the smart bar's selection rows, gives the side panel its room, shows the sign-in card and
 * draws the suggested-context list, whose rows ease in and out. It also builds the home tool
 * buttons and turns the pin glyph. The sign-in and suggestion renderers compare a stamp or
 * fingerprint string with what is already shown, so a repeat call with unchanged data rebuilds
 * nothing. All suggestion animations share one storyboard slot: RunSuggestions ignores completions
 * from replaced boards, and StopSuggestions must run before a new board starts, since it removes
 * rows still sliding out and clears the leaving flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Automation.Text;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation.Metadata;
using Windows.System;
using Windows.UI.ViewManagement;

namespace Talvelor.Shell;

/// <summary>The smart bar's WinUI face: select rows, side panel, sign-in card, suggested
/// context and the home tool buttons.</summary>
internal sealed partial class SmartBarView
{
    void PaintSelectRow(int index, bool lit)
    {
        // There is no bounds check, so index must name an existing entry in selectFaces.
        var (button, dot, text, enterHint) = selectFaces[index];
        // A lit row gets a 10% white wash and an unlit row a transparent one.
        button.Background = new SolidColorBrush(WhiteColor(lit ? 0.10 : 0));
        dot.Fill = lit ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0x00, 0x91, 0xFF))
            : new SolidColorBrush(Windows.UI.Color.FromArgb(0x4D, 0x80, 0x80, 0x80));
        text.Foreground = new SolidColorBrush(WhiteColor(lit ? 1.0 : 0.85));
        enterHint.Visibility = Shows(lit);
    }

    void RenderSidePanel(Talvelor.Shell.Core.Native.SmartBarLook look)
    {
        // The size handlers are added on the first render only, so later renders don't stack
        // duplicate subscriptions.
        if (!sidePanelWatched)
        {
            sidePanelWatched = true;
            root.SizeChanged += (_, _) => MeasureSidePanel();
            inputRow.SizeChanged += (_, _) => MeasureSidePanel();
        }
        var panel = look.SidePanel;
        // With a panel present, the web view spans seven rows instead of one.
        Grid.SetRowSpan(web, panel != null ? 7 : 1);
        // The docked rows leave room on the right only when the panel sits beside them. A 320-wide
        // uncovered panel gives a right margin of 320, while a covered panel gives 0 and hides the
        // rows instead.
        var right = new Thickness(0, 0, panel != null && !panel.Covered ? panel.Width : 0, 0);
        foreach (var docked in new FrameworkElement[] { actions, actionsDivider, inputRow })
        {
            docked.Margin = right;
            // Covered rows stay in layout but become invisible and ignore the pointer.
            docked.Opacity = (panel != null && panel.Covered) ? 0.0 : 1.0;
            docked.IsHitTestVisible = !(panel != null && panel.Covered);
        }
        MeasureSidePanel();
    }

    void MeasureSidePanel()
    {
        // This reads the look field rather than a parameter, and it waits until layout has given
        // the root a height.
        if (look?.SidePanel == null || root.ActualHeight <= 0) return;
        var columnHeight = 0.0;
        // The inset is whatever lies below the first three rows. For example, with a root height
        // of 600 and rows of 40, 8 and 52, the bar is told 500.
        for (var row = 0; row < 3; row++) columnHeight += root.RowDefinitions[row].ActualHeight;
        bar.SidePanelInset(id, root.ActualHeight - columnHeight);
    }

    void BuildSignIn()
    {
        signInSlot = new Grid { Visibility = Visibility.Collapsed, Padding = new Thickness(12) };
        signInCard = SignInCapsule.Card(out var card, false);
        signInSlot.Children.Add(card);
        Place(signInSlot, 8);
        Canvas.SetZIndex(signInSlot, 810);
        // SignInRoom depends on the slot's size, so every resize re-renders the card. The stamp
        // check in ShowSignIn keeps this cheap when nothing changed.
        signInSlot.SizeChanged += (_, _) => ShowSignIn(look?.SignIn);
    }

    /// <summary>The host region's width for the card, whether it is too low for the full card,
    /// and the padding around it.</summary>
    (double width, bool compact, double pad) SignInRoom()
    {
        double w = signInSlot.ActualWidth, h = signInSlot.ActualHeight;
        // Before the first layout pass, the defaults are a width of 460, the full card and a
        // padding of 12.
        if (w <= 0 || h <= 0) return (460, false, 12);
        // For a 500×150 slot this gives width 476, compact (150 < 170) and padding min(12, 47) =
        // 12. A 70-high slot gets padding (70 − 56) / 2 = 7, and any slot narrower than 224 still
        // gets width 200.
        return (Math.Max(w - 24, 200), h < 170, Math.Min(12, Math.Max((h - 56) / 2, 0)));
    }

    void ShowSignIn(Talvelor.Shell.Core.Native.SmartBarSignIn signIn)
    {
        if (signInSlot == null || signInCard == null) return;
        signInSlot.Visibility = Shows(signIn != null);
        // The card goes in row 2 when the look is a web look, and in row 8 otherwise.
        Grid.SetRow(signInSlot, look?.Web == true ? 2 : 8);
        // The stamp is cleared so that the next sign-in to appear is always filled, even if its
        // data is unchanged.
        if (signIn == null) { shownSignIn = ""; return; }
        var room = SignInRoom();
        // The room tuple is part of the stamp, so a size change alone forces a refill at the new
        // width and density.
        var stamp = $"{signIn.Phase}\n{signIn.Expired}\n{signIn.Email}\n{signIn.Sending}\n{room}";
        if (stamp == shownSignIn) return;
        shownSignIn = stamp;
        signInSlot.Padding = new Thickness(room.pad);
        // The second callback wires hover for each face the capsule builds, calling its setter on
        // enter and leave.
        SignInCapsule.Fill(signInCard, signIn, action => bar.SignInAction(id, action),
            (face, on) =>
            {
                face.PointerEntered += (_, _) => on(true);
                Leaves(face, () => on(false));
            }, false, Word, false, room.width, room.compact);
    }

    FrameworkElement BuildSuggestions()
    {
        // The panel holds a header, the rows panel and a thin divider, in that order.
        suggestions = new StackPanel { Visibility = Visibility.Collapsed };
        suggestions.Children.Add(Said(new TextBlock
        {
            FontSize = 12, LineHeight = 12 + 2.3, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FontWeight = FontWeights.Medium, Foreground = muted, Margin = new Thickness(22, 10, 10, 4),
        }, "Suggested Context"));
        suggestionRows = new StackPanel { Margin = new Thickness(10, 0, 10, 6) };
        suggestions.Children.Add(suggestionRows);
        suggestions.Children.Add(new Border { Height = 0.5, Background = clear });
        return suggestions;
    }

    void RenderSuggestions(Talvelor.Shell.Core.Native.SmartBarLook look)
    {
        var rows = look.Suggestions ?? Array.Empty<Talvelor.Shell.Core.Native.SmartBarSuggestion>();
        // Animation only happens when the serial moved and the system allows animations. Otherwise
        // changes apply at once.
        var fresh = look.SuggestionsSerial != suggestionSerial
            && new UISettings().AnimationsEnabled;
        suggestionSerial = look.SuggestionsSerial;
        if (rows.Count == 0)
        {
            // A shown list that empties fades and collapses rather than vanishing on the spot.
            if (fresh && suggestions.Visibility == Visibility.Visible && !suggestionsLeaving && suggestionViews.Count > 0) { LeaveSuggestions(); return; }
            // A list already fading out is left to finish on its own.
            if (!suggestionsLeaving) { StopSuggestions(); suggestions.Visibility = Visibility.Collapsed; ClearSuggestions(); }
            return;
        }
        // New suggestions arriving mid-fade cut the fade and take over.
        if (suggestionsLeaving) { StopSuggestions(); ClearSuggestions(); }
        // The current height becomes the start of the height ease and decides whether leaving rows
        // slide out. A hidden panel counts as 0.
        var from = suggestions.Visibility == Visibility.Visible ? suggestions.ActualHeight : 0;
        suggestions.Visibility = Visibility.Visible;
        // The fingerprint covers every field a row draws, so a row going from loading to loaded
        // forces a rebuild.
        var fingerprint = string.Join("\n", rows.Select(s => $"{s.Id}\t{s.Title}\t{s.Detail}\t{s.Icon}\t{s.Loading}"));
        if (fingerprint != shownSuggestions)
        {
            // Heights taken before the rebuild, so rows that left can slide out from where they stood.
            var before = suggestionOrder
                .Zip(suggestionViews, (id, row) => (id, row, height: row.ActualHeight)).ToList();
            shownSuggestions = fingerprint;
            suggestionRows.Children.Clear();
            suggestionViews.Clear();
            suggestionHovered = -1; // the old row under the pointer is gone; a stale hover must not repaint the new one
            var arrived = new List<UIElement>();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = SuggestionRow(rows[i], i);
                suggestionViews.Add(row);
                suggestionRows.Children.Add(row);
                // Every row is rebuilt, but only ids absent from the previous order count as
                // arrivals and fade in.
                if (!suggestionOrder.Contains(rows[i].Id)) arrived.Add(row);
            }
            suggestionOrder = new List<string>(rows.Select(s => s.Id));
            // Rows that left slide out only when the panel was already showing.
            var sliding = from > 0
                ? before.Select((b, at) => (b.id, b.row, b.height, at)).Where(b => !suggestionOrder.Contains(b.id)).ToList()
                : new List<(string id, InvokeBorder row, double height, int at)>();
            if (fresh && (arrived.Count > 0 || sliding.Count > 0))
            {
                StopSuggestions(); // a still-running exit would reap the sliding rows on completion
                foreach (var (_, row, height, at) in sliding)
                {
                    // A leaving row takes no pointer input.
                    row.IsHitTestVisible = false;
                    // The old height is pinned on the row so its collapse animation starts from
                    // the size it actually had.
                    row.Height = height;
                    // The old row goes back at its former index, clamped to the current child
                    // count so Insert stays in range.
                    suggestionRows.Children.Insert(Math.Min(at, suggestionRows.Children.Count), row);
                    // These rows are tracked so StopSuggestions can remove them when the ease ends
                    // or is cut short.
                    suggestionsGoing.Add(row);
                }
                EaseSuggestions(from, arrived);
            }
        }
        // Highlighting is repainted even when the fingerprint matched, because the selection index
        // can change on its own.
        for (var index = 0; index < suggestionViews.Count; index++) PaintSuggestion(index);
    }

    void EaseSuggestions(double from, List<UIElement> arrived)
    {
        // The panel is measured at the list's width, or unbounded before layout, to get its target
        // height ahead of the layout pass.
        suggestions.Measure(new Windows.Foundation.Size(listArea.ActualWidth > 0 ? listArea.ActualWidth : double.PositiveInfinity, double.PositiveInfinity));
        var to = suggestions.DesiredSize.Height;
        var board = new Storyboard();
        // Only growth animates MaxHeight. When the list shrinks, the leaving rows' own height
        // collapse does the shrinking.
        if (to > from) CurveFrames.Add(board, suggestions, "MaxHeight", from, to, SuggestionSeconds, CurveFrames.EaseOut, true);
        // An empty panel fades in whole; otherwise only the rows that joined fade in.
        if (from <= 0) CurveFrames.Add(board, suggestions, "Opacity", 0, 1, SuggestionSeconds, CurveFrames.EaseOut);
        else foreach (var arrivedRow in arrived) CurveFrames.Add(board, arrivedRow, "Opacity", 0, 1, SuggestionSeconds, CurveFrames.EaseOut);
        foreach (var going in suggestionsGoing.OfType<FrameworkElement>())
        {
            CurveFrames.Add(board, going, "Opacity", 1, 0, SuggestionSeconds, CurveFrames.EaseOut);
            CurveFrames.Add(board, going, "Height", going.Height, 0, SuggestionSeconds, CurveFrames.EaseOut, true);
            // MinHeight is cleared so the height animation can take the row below its
            // AgentPickerRow minimum.
            going.MinHeight = 0;
        }
        // When the ease completes, StopSuggestions removes the collapsed rows and resets the
        // shared state.
        RunSuggestions(board, StopSuggestions);
    }

    /// <summary>The list emptied while the panel stayed up: fade and collapse it, then clear it.</summary>
    void LeaveSuggestions()
    {
        StopSuggestions();
        suggestionsLeaving = true;
        suggestions.IsHitTestVisible = false; // a mid-fade row must not take the pointer
        var board = new Storyboard();
        CurveFrames.Add(board, suggestions, "Opacity", 1, 0, SuggestionSeconds, CurveFrames.EaseOut);
        CurveFrames.Add(board, suggestions, "MaxHeight", suggestions.ActualHeight, 0, SuggestionSeconds, CurveFrames.EaseOut, true);
        // If newer suggestions replace this board first, its completion is ignored, so the new
        // list is not collapsed and cleared.
        RunSuggestions(board, () => { StopSuggestions(); suggestions.Visibility = Visibility.Collapsed; ClearSuggestions(); });
    }

    void RunSuggestions(Storyboard board, Action done)
    {
        // Only the board that is still current runs its done action, so a stopped or superseded
        // board cannot reap the newer state.
        board.Completed += (_, _) => { if (suggestionsRun == board) done(); };
        suggestionsRun = board;
        board.Begin();
    }

    void StopSuggestions()
    {
        suggestionsRun?.Stop();
        suggestionsRun = null;
        // Removing the rows here keeps rows that were faded out partway from lingering in the
        // list.
        foreach (var going in suggestionsGoing) suggestionRows.Children.Remove(going);
        suggestionsGoing.Clear();
        suggestionsLeaving = false;
        suggestions.IsHitTestVisible = true;
    }

    void ClearSuggestions()
    {
        suggestionRows.Children.Clear();
        suggestionViews.Clear();
        suggestionOrder = new List<string>();
        shownSuggestions = "";
        suggestionHovered = -1;
    }

    InvokeBorder SuggestionRow(Talvelor.Shell.Core.Native.SmartBarSuggestion s, int index)
    {
        // The detail is cut to 300 characters, line breaks become single spaces and the ends are
        // trimmed. For example, "a\r\n\r\nb" becomes "a b".
        var snippet = string.Join(" ", new string(s.Detail.Take(300).ToArray()).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // The four columns are the icon, the title, the star-sized snippet that trims with an
        // ellipsis, and the trailing hint.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FrameworkElement icon = Icon(s.Icon, 19);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        var title = new TextBlock { Text = s.Title, FontSize = 13, Foreground = foreground, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        var snip = new TextBlock { Text = snippet, FontSize = 13, Foreground = muted, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(snip, 2);
        grid.Children.Add(snip);
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // A loading row shows only a spinner. Other rows get the tagged "add" hint and "enter"
        // keycap that PaintSuggestion looks up.
        if (s.Loading) trailing.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = Ink(0x99 / 255.0) });
        else
        {
            var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Tag = "add" };
            hint.Children.Add(IslandView.Lucide(MarkPlus, 13, 2.77, muted, 12));
            hint.Children.Add(new TextBlock { Text = Word("Add"), FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
            trailing.Children.Add(hint);
            var keycap = GhostKeycap("Enter");
            keycap.Tag = "enter";
            trailing.Children.Add(keycap);
        }
        Grid.SetColumn(trailing, 3);
        grid.Children.Add(trailing);
        // The trailing panel is stored in Tag for PaintSuggestion, and a loading row is disabled.
        var row = new InvokeBorder(() => bar.AddSuggestion(id, s.Id), null, InvokeBorder.Role.Button)
        {
            Child = grid, Enabled = !s.Loading,
            Padding = new Thickness(8, 5, 8, 5), MinHeight = AgentPickerRow,
            CornerRadius = new CornerRadius(10), Background = clear, Tag = trailing,
        };
        // The index is fixed when the row is built. Rebuilds reset suggestionHovered, so a stale
        // index cannot light a new row.
        row.PointerEntered += (_, e) => { suggestionHovered = index; PaintSuggestion(index); };
        row.PointerMoved += (_, e) => { suggestionHovered = index; PaintAll(); };
        Leaves(row, () => { Paint(row, false, false); });
        row.Tapped += (_, _) => row.Invoke();
        AutomationProperties.SetName(row, s.Title + ": " + snippet);
        if (snippet != "") ToolTipService.SetToolTip(row, snippet);
        return row;
    }

    void PaintSuggestion(int index)
    {
        if (index < 0 || index >= suggestionViews.Count) return;
        var row = suggestionViews[index];
        // The look's Suggested index marks the selected row, and a selected row also counts as
        // hovered.
        var selected = index == this.look?.Suggested;
        var hovered = selected || index == suggestionHovered;
        row.Background = selected ? rowSelected : (hovered ? rowHovered : clear);
        if (row.Tag is StackPanel trailing)
            foreach (var child in trailing.Children.OfType<FrameworkElement>())
            {
                // The add hint dims to 0.76 unless the row is hovered, and the Enter keycap shows
                // only on the selected row.
                if (child.Tag is "add") child.Opacity = hovered ? 1 : 0.76;
                else if (child.Tag is "enter") child.Visibility = Shows(selected);
            }
    }

    // ---------------- home tool buttons + ⌘⇧K ----------------

    SolidColorBrush toolRest => Themed(Rgb(0.5, 234, 240, 255), Rgb(0.65, 81, 88, 106));
    SolidColorBrush toolActive => Themed(Rgb(1.0, 193, 197, 206), Rgb(1.0, 105, 108, 117));

    Grid ToolButton(string tip, Action press, Func<Brush, FrameworkElement> glyph)
    {
        var button = Button(tip, press, false);
        // The glyph's brush is stored in toolInks under its button, so later glyph swaps and pin
        // fills reuse the same ink.
        SetChild(button, Centered(glyph(toolInks[button] = new SolidColorBrush())));
        Paint(button, false, false);
        // Repainting is queued in retints so the button's look can be redone later without
        // rebuilding it.
        retints.Add(() => Paint(button, false, false));
        return button;
    }

    /// <summary>Swaps the home button's glyph between the house and the back arrow.</summary>
    void ShowHomeForm(bool back)
    {
        // Nothing changes when the form is already shown, so the glyph is not rebuilt on every
        // call.
        if (back == homeIsBack) return;
        homeIsBack = back;
        var ink = toolInks[homeButton];
        SetChild(homeButton, Centered(back
            ? IslandView.Lucide(ToolBack, 18, 2.56, ink)
            : IslandView.Lucide(ToolHome, 14, 1.69, ink)));
    }

    /// <summary>The pin button's glyph: its shape is kept so the fill can follow the pinned
    /// state, and it turns on the shared pin rotation.</summary>
    FrameworkElement ToolPin(Brush ink)
    {
        var icon = IslandView.Lucide(ActionPin, 15.8, 1.56, ink);
        icon.RenderTransform = toolPinTurn;
        // This relies on the Lucide icon's Child being a Canvas whose first child is the Path, and
        // the casts throw otherwise.
        toolPinShape = (Microsoft.UI.Xaml.Shapes.Path)((Canvas)icon.Child).Children[0];
        return icon;
    }

    /// <summary>Fills the pin while pinned and turns it to match.</summary>
    void ShowToolPin(bool pinned)
    {
        // A null fill leaves only the outline when the pin is unpinned.
        toolPinShape.Fill = pinned ? toolInks[pinButton] : null;
        TurnPin(toolPinTurn, pinned);
    }

    /// <summary>
    /// Holds each transform's last target state and its running storyboard, if any.
    /// </summary>
    readonly Dictionary<RotateTransform, (bool pinned, Storyboard enroute)> pinTurns = new();

    void TurnPin(RotateTransform turn, bool pinned)
    {
        // When a transform has no record yet, record is the default, with no storyboard.
        var was = pinTurns.TryGetValue(turn, out var record);
        if (was && record.pinned == pinned) return;
        var from = turn.Angle;
        record.enroute?.Stop(); // a mid-spin turn-off must not be overtaken by the old run ending
        pinTurns[turn] = (pinned, null);
        // The final angle is set straight away, so the transform ends correctly even if no
        // animation runs.
        turn.Angle = pinned ? 45 : 0;
        // The first call for a transform snaps without animating. For example, pinning from 0
        // turns to 45 over 0.15 s, and reversing at 20 eases from 20 back to 0.
        if (!was || !new UISettings().AnimationsEnabled) return;
        var board = new Storyboard();
        CurveFrames.Add(board, turn, "Angle", from, turn.Angle, 0.15, CurveFrames.EaseIn);
        // The board is kept so that a later reversal can stop it before starting its own.
        pinTurns[turn] = (pinned, board);
        board.Begin();
    }
}
