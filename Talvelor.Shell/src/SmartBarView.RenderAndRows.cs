using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using WinRT;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// <summary>
/// The one command bar, built from a `SmartBarLook`.
/// </summary>
sealed partial class SmartBarView
{
    public UIElement Root { get => root; }
    public bool HasInput => look?.Input ?? true;

    public void SetWeb(WebView2 view)
    {
        web.Child = view;
        view.CoreWebView2Initialized += (_, _) => ClipWebToCorners();
    }

    public void FocusInput() => input.Focus(FocusState.Programmatic);

    /// Redirect typing into the caret and hold it there until the submit lands.
    /// `TextBox.Focus` throws while the window is not yet active, so this is async
    /// and retries until the keystroke takes — the same dance every bar needs.
    public async void TakeKeys()
    {
        for (int i = 0; i < 6 && input.FocusState == FocusState.Unfocused; i++)
        {
            await System.Threading.Tasks.Task.Delay(80 * (1 << i));
            try { input.Focus(FocusState.Programmatic); } catch { }
        }
    }

    // Visibility cascades through the tree: an element under a collapsed
    // ancestor is hidden too.
    static bool Showing(DependencyObject element)
    {
        for (DependencyObject o = element; o != null; o = VisualTreeHelper.GetParent(o))
            if (o is UIElement u && u.Visibility != Visibility.Visible) return false;
        return true;
    }

    public void SetText(string text, int? caret = null) => @field.Set(text, caret);
    public (int start, int end) InputSelection() => @field.Selection();

    // Labels go through the same word table the renderer uses. A label whose
    // word is missing reads as its own key; `labels` keeps each setter so the
    // label is rewritten once the table arrives.
    string Word(string text)
    {
        if (words.TryGetValue(text, out var word) && word.Length > 0) return word;
        var shortcut = Shortcut.Match(text);
        if (shortcut.Success && words.TryGetValue(shortcut.Groups[1].Value, out var modified) && modified.Length > 0)
            return $"{modified} {shortcut.Groups[2].Value}";
        return text;
    }

    void Label(string text, Action<string> set)
    {
        labels.Add((text, set));
        set(Word(text));
    }

    TextBlock Said(TextBlock block, string text) { Label(text, word => block.Text = word); return block; }
    void Tip(FrameworkElement element, string text)
    {
        Label(text, word =>
        {
            ToolTipService.SetToolTip(element, word);
            AutomationProperties.SetName(element, word);
        });
    }

    public void Render(SmartBarLook look)
    {
        var previous = this.look;
        this.look = look;

        // The table must arrive before anything it names is read.
        if (look.Words is { } table && !ReferenceEquals(table, words))
        {
            words = table;
            foreach (var (key, set) in labels) set(Word(key));
            shownAgent = "";                                 // the agent row names "Default Agent"
            shownContexts = "";
        }

        toolbar.Visibility = Shows(look.Toolbar);
        spacer.Visibility = Shows(!look.Toolbar && !look.Small && !look.Web);
        ShowGrips(look.Tall);
        ShowQuit(look.Quitting);
        ShowAlert(look.Alert);
        ShowSelect(look.Select, look.SelectIndex);
        ShowSignIn(look.SignIn);
        // The web region fills what remains.
        root.RowDefinitions[2].Height = look.Web ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // Paint the bar's own translucency before anything decides to hide it.
        // Search and page are input windows, so their glass lives here.
        barTint.Background = Themed(Rgb(look.Small ? 0.42 : 0.46), Rgb(0));
        barIsSmall = look.Small;
        PaintBarEdge();

        // A page owns the whole card; `Small` only decides how tall its
        // input region becomes.
        bool owned = look.Small && look.Mode == "page";
        inputRow.Visibility = Shows(look.Input || (look.Small && !owned));
        inputRow.Padding = new Thickness(12, 4, 12, look.Small || look.Mode != "search" ? 12 :
            look.Actions != null ? 6 : 18);
        agentSlot.Margin = look.Small ? new Thickness(6, 0, 0, 0) : new Thickness(2, 0, 2, 0);
        input.Visibility = Shows(!look.Small);
        @field.Layer.Visibility = Shows(!look.Small);
        note.Visibility = Shows(look.Small);
        noteText.Text = look.Note;

        bool listStyle = look.List && look.Mode == "chat";
        PlaceList(listStyle);
        overlayFoot.Visibility = Shows(listStyle);
        if (listStyle && !overlayPopup.IsOpen)
            overlayFoot.UpdateLayout();      // a recycled footer holds its old row set
        FitOverlay();
        PlaceGlassPanels();

        bool listVisible = look.List && !listStyle || look.Intro != null;
        // A sign-in panel without a page hides the list underneath it.
        bool overPage = look.SignIn != null && !look.Web;
        listArea.Opacity = overPage ? 0 : 1;
        listArea.IsHitTestVisible = !overPage;
        divider.Visibility = Shows(listVisible || overPage);
        ShowList(look.List && look.Prompts == null && look.Options == null && look.Help == null,
            look.List && look.Prompts != null,
            previous != null && previous.EmptyView != "" && look.EmptyView != "" && previous.EmptyView != look.EmptyView);
        listTitle.Text = look.Title;
        listHeader.Visibility = Shows(look.Title != "");
        dismiss.Visibility = Shows(look.Title != "" && look.Mode == "chat");
        switcher.Visibility = Shows(look.EmptyView != "");
        PaintSwitch(switchRecommended, "recommended");
        PaintSwitch(switchCommands, "commands");
        PlaceThumb(previous != null && previous.EmptyView != ""
            && previous.EmptyView != look.EmptyView);
        RenderPrompts(look.Prompts, previous?.Prompts);
        root.RowDefinitions[8].Height = listVisible || overPage ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

        // A mini app returns with Back; everything else goes Home.
        ShowHomeForm(look.MiniApp != null);
        var returnAction = Word(look.MiniApp != null ? "Back" : "Home");
        ToolTipService.SetToolTip(homeButton, returnAction);
        AutomationProperties.SetName(homeButton, returnAction);
        homeButton.Visibility = pageMoreButton.Visibility = Shows(!owned);
        pinButton.Visibility = settingsButton.Visibility = Shows(owned);
        ShowToolPin(look.Pinned);
        var pinAction = Word(look.Pinned ? "Unpin Window (Ctrl+P)" : "Pin Window (Ctrl+P)");
        ToolTipService.SetToolTip(pinButton, pinAction);
        AutomationProperties.SetName(pinButton, pinAction);
        Paint(pinButton, look.Pinned, Hovered(pinButton));
        RenderInlineMode(look);

        input.PlaceholderText = look.Placeholder;
        stop.Visibility = Shows(look.Running);
        sendButton.Visibility = Shows(look.Send);
        RenderSendToAi(look.SendToAi);
        RenderActions(look);
        RenderModelPicker(ModelsShown, look.ModelPanel);
        pickerBack.Visibility = Shows(look.Picker != "");

        // "Default Agent" describes the agent the no-match row uses. Once a
        // command drives the bar, that default is background state, so the
        // button names the command the box targets and points at what a tap
        // opens. Any difference between the default row and the command row
        // leads the key, so both never name the same target.
        var settingsForCommand = LeadsCommand();
        // Small bars name only the command; an open picker hides the agent button.
        var agent = look.Small ? look.Command : look.Picker != "" ? null : look.Command ?? look.ChatCommand ?? look.Agent;
        agentSlot.Visibility = Shows(agent != null);

        if (agent != null)
        {
            if (settingsForCommand + agent.Key + agent.Icon + agent.Title != shownAgent)
            {
                shownAgent = settingsForCommand + agent.Key + agent.Icon + agent.Title;
                agentButton.Child = Icon(agent.Icon, 20);
                var kind = Word(settingsForCommand ? "Command Settings" : "Default Agent");
                ToolTipService.SetToolTip(agentButton, $"{kind}: {agent.Title}");
                AutomationProperties.SetName(agentSlot, kind);
            }
        }

        var contextKey = string.Join("\n", look.Contexts.Select(c =>
            $"{c.Id}\t{c.Title}\t{c.Subtitle}\t{c.Icon}\t{c.Badge}\t{c.Drag?.File}\t{c.Drag?.Url}\t{c.Drag?.Text}"));
        if (contextKey != shownContexts)
        {
            shownContexts = contextKey;
            contextRow.Children.Clear();
            chipBoxes.Clear();
            foreach (var context in look.Contexts) contextRow.Children.Add(ContextChip(context));
            contextRow.Visibility = Shows(look.Contexts.Count > 0);
            // A chip added while the bar takes input hands the caret back to the box.
            if (look.Input && previous != null && look.Contexts.Count > previous.Contexts.Count)
                FocusInput();
        }

        RenderPreview(look);
        RenderSidePanel(look);

        if (!ReferenceEquals(look.Rows, shownRows) || groupHeaders != (look.Title == ""))
            Fill(look.Rows, groups: look.Title == "");
        for (int index = 0; index < rows.Count; index++) PaintRow(index);
        PlaceBand();

        if (look.Selected >= 0 && look.Selected < rows.Count && look.Selected != previous?.Selected)
            BringRowIntoView(look.Selected);
        hintText.Text = look.Hint;
        hint.Visibility = Shows(look.Hint != "");
        RenderCalculator(look.Calculator);
        RenderSuggestions(look);
        RenderHelp(look.List ? look.Help : null);
        RenderIntro(look.Intro);
        RenderOptions(look);
        RenderFooter(look);
        RenderResults(look);
        RenderRowActions(look);
        RenderMiniApp(look, previous);

        if (previous != null && previous.Input != look.Input)
        {
            if (look.Input) input.Focus(FocusState.Programmatic);
            else if (web.Child is Control control) control.Focus(FocusState.Programmatic);
        }

        // The reply landing undoes `TakeKeys` and returns focus to the page;
        // taking the keys back again is this bar's business, not the host's.
        if (previous is { Running: true } && !look.Running && look.Input) ReturnKeysAfterReply();
    }

    /// The reply is not rendered yet when `pw_done` arrives, so this looks once,
    /// then again at the next frame and after a typical reply has landed: a
    /// reply long enough to move focus back further than that is a reply the
    /// user tabbed free, and taking them back then would steal from them.
    async void ReturnKeysAfterReply()
    {
        foreach (var delay in new[] { 160, 200, 300 })
        {
            await System.Threading.Tasks.Task.Delay(delay);
            var web = this.web.Child as FrameworkElement;
            var pageHolds = web is WebView2 page ? page.FocusState != FocusState.Unfocused
                : web != null && VisualTreeHelper.GetOpenPopupsForXamlRoot(web.XamlRoot).Count > 0;
            if (pageHolds) continue;
            TakeKeys();
            return;
        }
    }

    /// The caret reached the question's edge: in once for a typed answer, out
    /// for the one the page draws. The editor is not in the keyboard path then,
    /// so the answer rides exactly the keys a highlighted chip rides.
    /// `frame` returns first, before no-picker needs a boundary left to follow.
    public async void PageFieldLeft(bool frame)
    {
        if (frame) FocusInput();
        await System.Threading.Tasks.Task.Delay(100);
        RefocusChatInput(frame);
    }

    void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // A fresh key press feeds the modifier gesture.
        if (!e.KeyStatus.WasKeyDown) OnModifierKey(e);
        // A flyout holds its own keys: Space marks a highlighted option there,
        // and a bar-level handler cannot tell that Space from typing.
        if (InFlyout(e.OriginalSource)) return;
        // Escape first closes an open menu.
        if (e.Key == VirtualKey.Escape && MenuWatch.Dismiss()) { e.Handled = true; return; }
        bool control = Down(VirtualKey.Control);
        bool shift = Down(VirtualKey.Shift);
        bool alt = e.KeyStatus.IsMenuKeyDown;
        // Done here, before Key is queued: the caret must stand where the key
        // will land, and that position has not been asked for yet.
        if ((e.Key == VirtualKey.Back || e.Key == VirtualKey.Delete) && !control)
        {
            // Ctrl chords are no deletion. Open row actions, or Shift+Backspace
            // beside chips, leave the chip unselected.
            if (look?.RowActions == null && !(shift && e.Key == VirtualKey.Back && look?.Contexts.Count > 0))
                @field.SelectChip(e.Key);
        }
        if (bar.Key(id, (int)e.Key, control, shift, alt, e.KeyStatus.WasKeyDown, @field.CaretOnEdgeLine))
        { e.Handled = true; return; }
        // Tab never leaves the bar.
        if (e.Key == VirtualKey.Tab) { e.Handled = true; return; }
        // Alt+Enter is a line break, not a submit: type it where the caret stands.
        if (e.Key == VirtualKey.Enter && alt && !control && !shift)
        {
            e.Handled = true;
            int at = input.SelectionStart;
            input.SelectedText = "\r";
            input.Select(at + 1, 0);
        }
    }

    static bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// True when the key came from inside a flyout.
    internal static bool InFlyout(object source)
    {
        for (DependencyObject o = source as DependencyObject; o != null; o = VisualTreeHelper.GetParent(o))
            if (o is FlyoutPresenter or MenuFlyoutPresenter) return true;
        return false;
    }

    // --- rows ------------------------------------------------------------------

    void Fill(IReadOnlyList<SmartBarRow> results, bool groups)
    {
        shownRows = results;
        groupHeaders = groups;
        list.Children.Clear();
        rows.Clear();
        rowTrails.Clear();
        rowMores.Clear();
        rowGears.Clear();
        trailShown.Clear();
        rowHeaders.Clear();
        hovered = -1;
        // The scroll the new rows bring with them must not pick one of them.
        ArmHoverGate();
        var previousGroup = "";
        for (int index = 0; index < results.Count; index++)
        {
            var r = results[index];
            TextBlock header = null;
            if (groups && r.Group != "" && r.Group != previousGroup)
            {
                header = new TextBlock
                {
                    Text = Word(r.Group), FontSize = 13, Foreground = muted,
                    LineHeight = 15.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    Margin = new Thickness(12, 12, 8, 12),
                };
                list.Children.Add(header);
            }
            previousGroup = r.Group;
            var row = Row(r, index);
            rows.Add(row);
            rowHeaders.Add(header);
            list.Children.Add(row);
        }
        scroller.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// Put a row's own top edge on the viewport's: a section header above it,
    /// when there is one, scrolls out with the same gesture.
    void BringRowIntoView(int index)
    {
        ArmHoverGate();
        var row = rows[index];
        if (index == 0) { scroller.ChangeView(null, 0, null, disableAnimation: true); return; }
        if (index < rowHeaders.Count && rowHeaders[index] is { } header)
        {
            var up = header.Margin.Top;
            var height = up + header.ActualHeight + header.Margin.Bottom + row.ActualHeight;
            header.StartBringIntoView(new BringIntoViewOptions
            {
                AnimationDesired = false,
                TargetRect = new Rect(0, -up, Math.Max(1, header.ActualWidth), height),
            });
            return;
        }
        row.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    InvokeBorder Row(SmartBarRow r, int index)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (r.Icon != "")
        {
            var icon = RowIcon(r);
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(icon);
        }

        var subtitle = r.Subtitle == "" ? null : new TextBlock
        {
            Text = r.Subtitle, FontSize = 14, Foreground = muted,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        };
        // Title and subtitle share one line while the subtitle is short; a long
        // pair keeps the stacked layout and lets the subtitle trim.
        var line = new RowLine
        {
            Subtitle = subtitle,
            Holds = new StringInfo(r.Subtitle).LengthInTextElements <= 12,
            Margin = new Thickness(2, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        line.Children.Add(new TextBlock
        {
            Text = r.Title, FontSize = 14, Foreground = foreground,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        });
        if (r.Mark != "")
        {
            var mark = Icon(r.Mark, 14);
            mark.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(mark);
        }
        if (subtitle != null) line.Children.Add(subtitle);
        if (RunStatusDot(r.Status) is { } dot) line.Children.Add(dot);
        foreach (var tag in r.Tags ?? new List<string>())
        {
            // Tinted by the global theme, like the trail chips, so the tag stays
            // readable whichever mode the window shows.
            line.Children.Add(new Border
            {
                Child = new TextBlock
                {
                    Text = tag, FontSize = 12, Foreground = muted, MaxLines = 1,
                },
                Padding = new Thickness(4.5, 0.5, 4.5, 0.5), CornerRadius = new CornerRadius(5),
                Background = Ink(0.06), BorderBrush = Ink(0.10), BorderThickness = IslandView.CrystalEdge,
                BackgroundSizing = BackgroundSizing.InnerBorderEdge, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        Grid.SetColumn(line, 1);
        grid.Children.Add(line);

        var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        if (r.Label != "")
            trailing.Children.Add(new TextBlock
            {
                Text = r.Label, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = muted, Opacity = 0.76,
                Margin = new Thickness(7, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center,
            });

        var tick = r.Current ? RowCheckMark() : null;
        if (r.Settings != "")
        {
            var slot = new Grid { Width = BarKeycap, Height = BarKeycap, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            if (tick != null) { tick.Margin = new Thickness(0); tick.HorizontalAlignment = HorizontalAlignment.Center; slot.Children.Add(tick); }
            var gear = RowGear(r.Settings, index);
            slot.Children.Add(gear);
            trailing.Children.Add(slot);
            rowGears.Add((gear, tick));
        }
        else
        {
            if (tick != null) trailing.Children.Add(tick);
            rowGears.Add(null);
        }
        var trail = RowTrail();
        trail.Margin = new Thickness(4, 0, 0, 0);
        trailing.Children.Add(trail);
        var more = r.Actions is { Count: > 0 } && !r.NoMore ? RowMore(index) : null;
        if (more != null) { more.Margin = new Thickness(4, 0, 0, 0); trailing.Children.Add(more); }
        rowMores.Add(more);

        var row = new InvokeBorder(() => Invoke(index, ""), null, InvokeBorder.Role.Button) {
            Child = grid, Padding = new Thickness(8, 5, 8, 5), MinHeight = AgentPickerRow,
            CornerRadius = new CornerRadius(10), Background = clear,
        };
        AutomationProperties.SetName(row, string.Join(", ", new[] { r.Title, r.Subtitle, r.Label }.Where(part => part != "")));
        row.PointerEntered += (_, _) => { MenuWatch.Dismiss(); if (!hoverGated) Hover(index); };
        row.PointerMoved += (_, _) => PointGate();
        Leaves(row, () => HoverLeave(index));
        row.Tapped += (_, _) => Activate(index);
        row.RightTapped += (_, _) => ShowActions(index);
        return row;
    }
}
