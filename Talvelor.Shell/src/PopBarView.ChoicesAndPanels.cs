/*
 * Builds the element trees for the pop bar's choice rows, footer hints, button menus, result panel
 * and ask panel from their look records. Interactive pieces are registered through AddSpot under
 * an id, and highlighted rows are stored in highlightedRow. BuildResult and BuildAsk refill fields
 * that already exist (resultPanel, resultBox, askBox, askPanel) rather than creating new ones.
 * They overwrite a text box only when the pending typed value is null or equals the incoming text,
 * and they raise settingText around each programmatic write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    /// <summary>
    /// Builds one clickable choice row; enterCap adds a return-key cap, but only on the highlighted
    /// row and only when the choice has no Add label.
    /// </summary>
    FrameworkElement Choice(PopBarChoiceLook choice, string highlight, bool enterCap = false)
    {
        // A row counts as highlighted only when its id equals the highlight id exactly.
        var on = choice.Id == highlight;
        // Ids starting with "c:place-", and the "c:recall" id, get a smaller 12px icon whose tint
        // follows tone and highlight instead of the plain 15px icon.
        var place = choice.Id.StartsWith("c:place-", StringComparison.Ordinal);
        var recall = choice.Id == "c:recall";
        // Three columns: a fixed 16px icon slot, a star body that takes the remaining width, and
        // an auto trailing slot for the Add label or key cap.
        var grid = new Grid { MinHeight = AskCellHeight, Padding = new(10, 0, 10, 0), ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new() { Width = new(16) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // An empty Icon string leaves the icon slot blank, but the column still reserves its 16px,
        // so titles stay aligned across rows.
        if (choice.Icon != "")
        {
            FrameworkElement icon;
            if (place || recall)
            {
                // The "danger" tone uses a red tint with a lighter shade for dark mode; other
                // tones use the primary ink at 0.75 when highlighted and 0.5 otherwise.
                var tint = choice.Tone == "danger"
                    ? Brush(dark ? PopBarGlyphs.Argb(0.9, 248, 113, 113) : PopBarGlyphs.Argb(0.9, 220, 38, 38))
                    : Primary(on ? 0.75 : 0.5);
                icon = Icon(choice.Icon!, 12, tint, false);
            }
            else
            {
                icon = Icon(choice.Icon!, 15, Primary(), false);
            }
            grid.Children.Add(Centered(icon, true));
        }

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock {
            Text = choice.Title, FontFamily = Text, FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap
        };
        var match = choice.Match;
        // Match is read as [start, length] and must fit inside the title; for title "Paste", [1,3]
        // passes (1+3=4 ≤ 5), while [3,3] fails (6 > 5) and falls back to plain colouring.
        if (match is { Length: 2 } && match[0] >= 0 && match[1] > 0 && match[0] + match[1] <= choice.Title.Length)
        {
            Middle(title, new MiddleMatch(match[0], match[1], Primary(0.6), Primary()));
        }
        else
        {
            // Without a usable match, the whole title is brightened when highlighted (0.95 vs
            // 0.8), and Middle is still called with null.
            title.Foreground = Primary(on ? 0.95 : 0.8);
            Middle(title, null);
        }
        if (string.IsNullOrEmpty(choice.Badge))
        {
            titles.Children.Add(title);
        }
        else
        {
            var badge = new Border
            {
                Height = 15,
                Padding = new(5, 0, 5, 0),
                CornerRadius = new(7.5),
                Background = SystemBlue(0.14),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = choice.Badge, FontFamily = Text, FontSize = 9,
                    FontWeight = FontWeights.Bold, Foreground = SystemBlue(1),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // With a badge, the title and the pill-shaped badge go into one TitleBadge container
            // instead of the title alone.
            titles.Children.Add(new TitleBadge { Children = { title, badge } });
        }

        FrameworkElement body = titles;
        // A preview turns the body into an auto title column plus a star preview column, so the
        // preview gets whatever width is left and trims with an ellipsis.
        if (!string.IsNullOrEmpty(choice.Preview))
        {
            var split = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
            split.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            split.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            split.Children.Add(titles);
            var preview = new TextBlock
            {
                Text = choice.Preview, FontFamily = Text, FontSize = 12, Foreground = Secondary(),
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                MaxLines = 1, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(preview, 1);
            split.Children.Add(preview);
            body = split;
        }
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        // An Add label takes the trailing slot ahead of the return-key cap, so both never show
        // together.
        if (choice.Add != null)
        {
            var add = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            add.Children.Add(Centered(Glyph("plus", 9.5, Primary(on ? 0.7 : 0.45), out _), false));
            add.Children.Add(new TextBlock
            {
                Text = choice.Add, FontFamily = Text, FontSize = 11.5,
                FontWeight = FontWeights.Medium, Foreground = Primary(on ? 0.7 : 0.45)
            });
            Grid.SetColumn(add, 2);
            grid.Children.Add(add);
        }
        else if (enterCap && on)
        {
            var cap = KeyCap("↵");
            cap.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cap, 2);
            grid.Children.Add(cap);
        }

        // The name joins the non-empty parts with commas; Title "Open", no Badge, Preview
        // "notes.txt" and no Add give "Open, notes.txt".
        var row = Pressable(
            string.Join(", ", new[] { choice.Title, choice.Badge, choice.Preview, choice.Add }
                .Where(part => !string.IsNullOrEmpty(part))),
            null, InvokeBorder.Role.Button);
        row.Background = Clear();
        // The highlighted row gets the PanelLit backdrop under its grid and is stored in
        // highlightedRow; if several rows were built as highlighted, the last one built wins.
        if (on)
        {
            row.Children.Add(PanelLit(9));
            highlightedRow = row;
        }
        row.Children.Add(grid);
        Tip(row, choice.Tip);
        // The choice id serves as spot id, click id and choice id all at once.
        AddSpot(new Spot(row, choice.Id) { Click = choice.Id, Choice = choice.Id });
        return row;
    }

    /// <summary>
    /// Four columns: back hint at 0, a star spacer at 1 that pushes the choose and run hints to the
    /// right edge in columns 2 and 3.
    /// </summary>
    FrameworkElement Footer(PopBarFooterLook footer)
    {
        var grid = new Grid { Height = 34, Padding = new(14, 0, 14, 0), ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Only the back hint is clickable (id "moreBack", key "esc"); the choose and run hints are
        // plain Hint panels with no spot.
        grid.Children.Add(HintSpot(new PopBarHintLook { Id = "moreBack", Keys = "esc", Title = footer.Back }));
        var choose = Hint("↑↓", footer.Choose, out _);
        Grid.SetColumn(choose, 2);
        grid.Children.Add(choose);
        var run = Hint("↵", footer.Run, out _);
        Grid.SetColumn(run, 3);
        grid.Children.Add(run);
        return grid;
    }

    /// <summary>
    /// A key cap followed by a label; the label is brighter (0.8) only when spot is given and is in
    /// lit, so a null spot always renders at 0.5.
    /// </summary>
    StackPanel Hint(string key, string title, out TextBlock text, string? spot = null)
    {
        var hint = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { KeyCap(key) }
        };
        text = new TextBlock
        {
            Text = title, FontFamily = Text, FontSize = 11.5, FontWeight = FontWeights.Medium,
            Foreground = Primary(spot != null && lit.Contains(spot) ? 0.8 : 0.5),
            VerticalAlignment = VerticalAlignment.Center
        };
        hint.Children.Add(text);
        return hint;
    }

    InvokeBorder HintSpot(PopBarHintLook hint)
    {
        var spot = Pressable(hint.Title, null, InvokeBorder.Role.Button);
        spot.Background = Clear();
        spot.VerticalAlignment = VerticalAlignment.Center;
        // A disabled hint passes a null spot, so its label can never show as lit.
        spot.Child = Hint(hint.Keys, hint.Title, out var text, hint.Disabled ? null : hint.Id);
        // Disabled hints return before AddSpot, so they are never registered and get no click or
        // paint handling.
        if (hint.Disabled)
        {
            spot.Enabled = false;
            spot.Opacity = 0.5;
            return spot;
        }
        // Paint switches the label between 0.8 and 0.5 opacity as the spot's lit state changes.
        AddSpot(new Spot(spot, hint.Id) { Click = hint.Id, Paint = on => text.Foreground = Primary(on ? 0.8 : 0.5) });
        return spot;
    }

    /// <summary>
    /// Converts x and y by the rasterization scale before showing the system menu, e.g. 300 at
    /// scale 1.5 becomes 200; with no XamlRoot the scale falls back to 1.
    /// </summary>
    internal void Menu(IReadOnlyList<AvatarMenuItem> items, int x, int y, Action<string> done)
    {
        var scale = root.XamlRoot?.RasterizationScale ?? 1;
        SystemMenus.Show(root, new Windows.Foundation.Point(x / scale, y / scale), items, !dark, done);
    }

    void BuildMenu(PopBarMenuLook menu)
    {
        var stack = new StackPanel { Padding = new(5) };
        // "divider" and "section" entries are drawn as a line and a heading; any other kind
        // becomes a clickable MenuItem.
        foreach (var entry in menu.Entries) switch (entry.Kind)
        {
            case "divider":
                stack.Children.Add(HLine(new Thickness(6, 5, 6, 5), 0.08));
                break;
            case "section":
                stack.Children.Add(new TextBlock {
                    Text = entry.Title!, FontFamily = Text, FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold, Foreground = Secondary(),
                    Padding = new(8, 6, 8, 2), TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                });
                break;
            default:
                stack.Children.Add(MenuItem(entry, menu.Checks, entry.Id == menu.Lit));
                break;
        }
        // The card is registered as a hover-only spot named "menu", with no click id.
        var card = new Container(AutomationControlType.Menu, inView: true)
            { Background = Clear(), Children = { stack } };
        AddSpot(new Spot(card, "menu") { Hover = "menu" });
        // Width comes from the look, and height is capped at 420 so a long menu scrolls instead of
        // growing.
        buttonMenuScroller.Width = menu.Width;
        buttonMenuScroller.MaxHeight = 420;
        buttonMenuScroller.Content = card;
        content.Children.Add(buttonMenuScroller);
    }

    InvokeBorder MenuItem(PopBarMenuEntryLook entry, bool checks, bool on)
    {
        // Colour priority: highlighted items are white on the blue fill, destructive items are red
        // with a dark-mode shade, and everything else uses the primary ink.
        var fg = on ? White() : entry.Destructive
            ? Brush(dark ? PopBarGlyphs.Argb(1, 248, 113, 113) : PopBarGlyphs.Argb(1, 220, 38, 38))
            : Primary();
        var grid = new Grid { ColumnSpacing = 7 };
        var column = 0;
        // When checks is set, every item reserves the 12px check column, checked or not, so titles
        // line up across the menu.
        if (checks)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(12) });
            if (entry.Checked == true)
                grid.Children.Add(Centered(Glyph("check", 11, fg, out _), horizontal: true));
            column++;
        }
        if (entry.Icon != "")
        {
            grid.ColumnDefinitions.Add(new() { Width = new(16) });
            // The plus glyph is drawn at 12 instead of 14.
            var icon = Centered(Icon(entry.Icon!, entry.Icon == "glyph:plus" ? 12 : 14, fg, on), horizontal: true);
            Grid.SetColumn(icon, column++);
            grid.Children.Add(icon);
        }
        // The title column index equals the number of columns added before it; with both checks
        // and an icon it lands in column 2.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var title = Label(entry.Title!, 13, FontWeights.Normal, fg);
        Grid.SetColumn(title, column);
        grid.Children.Add(title);

        // Only entries whose Checked is non-null get a checked-state callback; a null Checked
        // passes no callback at all.
        var row = Pressable(entry.Title!, entry.Checked is not null ? () => entry.Checked == true : null,
            InvokeBorder.Role.MenuItem);
        row.Height = 26;
        row.Padding = new Thickness(8, 0, 8, 0);
        row.CornerRadius = new CornerRadius(6);
        row.Background = on ? Brush(PopBarGlyphs.Argb(1, 37, 99, 235)) : Clear();
        row.Child = grid;
        if (on) highlightedRow = row;
        AddSpot(new Spot(row, entry.Id) { Click = entry.Id, Choice = entry.Id });
        return row;
    }

    /// <summary>
    /// Fills fixed slots of resultPanel: child 0 takes the title bar, children 1 and 3 get the
    /// hairline ink, and child 4 takes the action strip; child 2 is left untouched here.
    /// </summary>
    void BuildResult(PopBarResultLook result)
    {
        var title = new Grid
        {
            Height = 36,
            Padding = new(16, 0, 16, 0),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new(1, GridUnitType.Star) }
            }
        };
        var glyph = Centered(result.Icon != ""
            ? Icon(result.Icon!, 15, Primary())
            : Glyph("quote", 12.5, Secondary(), out _));
        var titleLabel = Middle(Label(result.Title, 12, FontWeights.SemiBold, Secondary()), null);
        title.Children.Add(glyph);
        Grid.SetColumn(titleLabel, 1);
        title.Children.Add(titleLabel);
        ((Border)resultPanel.Children[0]).Child = title;
        ((Border)resultPanel.Children[1]).Background = Ink(HairlineInk);
        ((Border)resultPanel.Children[3]).Background = Ink(HairlineInk);
        resultBox.IsReadOnly = !result.Editing;
        resultField.Background = result.Editing ? Primary(0.05) : Clear();
        AutomationProperties.SetName(resultBox, result.Label);
        // Text is compared after line-ending normalisation, so the user's typed text is dropped
        // only once it matches the incoming text, and the box is rewritten only if the content
        // really differs (box "a\r\nb" vs "a\nb" writes nothing).
        if (resultTyped is null || resultTyped == Lines(result.Text))
        {
            resultTyped = null;
            if (Lines(resultBox.Text) != Lines(result.Text))
            {
                settingText = true;
                resultBox.Text = result.Text;
                settingText = false;
            }
        }

        // Close sits in column 0, a star spacer of at least 8px fills column 1, and each action
        // gets its own auto column from column 2 onward.
        var actions = new Grid
        {
            Height = 34,
            Padding = new(14, 0, 14, 0),
            ColumnSpacing = 14,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new(1, GridUnitType.Star), MinWidth = 8 }
            }
        };
        var close = HintSpot(result.Close);
        actions.Children.Add(close);
        for (var i = 0; i < result.Actions.Count; i++)
        {
            actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var hint = HintSpot(result.Actions[i]);
            Grid.SetColumn(hint, i + 2);
            actions.Children.Add(hint);
        }
        ((Border)resultPanel.Children[4]).Child = actions;
    }

    /// <summary>
    /// Replaces CRLF before lone CR; reversing the order would turn each CRLF into two newlines.
    /// "a\r\nb\rc" becomes "a\nb\nc".
    /// </summary>
    static string Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    Border KeyCap(string key) => new()
    {
        MinWidth = 18,
        MinHeight = 18,
        Padding = new(5, 0, 5, 0),
        CornerRadius = new(5),
        Background = Primary(0.07),
        Child = new TextBlock
        {
            Text = key,
            FontFamily = Text,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Secondary(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    void BuildAsk(PopBarAskLook ask)
    {
        askPanel.Width = ask.Width;
        askPanel.Background = Clear();
        AddSpot(new Spot(askPanel, "ask") { Hover = "ask" });
        // Unlike the result path, askTyped and the incoming text are compared without
        // normalisation; on a write, the caret is placed at the end of the new text.
        if (askTyped is null || askTyped == ask.Text)
        {
            askTyped = null;
            if (Lines(askBox.Text) != ask.Text)
            {
                settingText = true;
                askBox.Text = ask.Text;
                askBox.SelectionStart = ask.Text.Length;
                settingText = false;
            }
        }
        askBox.PlaceholderText = ask.Placeholder;
        AutomationProperties.SetName(askBox, ask.Placeholder);
        // The segment switch is shown only when the look has a Segment and is collapsed otherwise.
        askSegment.Visibility = ask.Segment is not null ? Visibility.Visible : Visibility.Collapsed;
        askSegment.Child = ask.Segment is { } segment ? AskSegment(segment, ask.Edit) : null;
        AskSendButton(ask.Send);

        var body = new StackPanel();
        // While finding, only the found list appears; otherwise the recent rows (only when there
        // are any) come first, then the tools; the footer is always last.
        if (ask.Finding)
        {
            body.Children.Add(Hairline());
            body.Children.Add(AskFound(ask));
        }
        else
        {
            if (ask.Rows.Count > 0)
            {
                body.Children.Add(Hairline());
                body.Children.Add(AskRecent(ask));
            }
            body.Children.Add(Hairline());
            body.Children.Add(AskTools(ask));
        }
        body.Children.Add(Hairline());
        body.Children.Add(AskFooter(ask.Footer));
        askBody.Child = body;

        // The overlay layer is emptied and the minimum height reset on every build, so a menu from
        // the previous state never lingers; a new menu is placed at its X and Y on the layer.
        askLayer.Children.Clear();
        askPanel.MinHeight = 0;
        if (ask.Menu is { } menu)
        {
            askMenu = AskMenu(menu, ask.Width);
            Canvas.SetLeft(askMenu, menu.X);
            Canvas.SetTop(askMenu, menu.Y);
            askLayer.Children.Add(askMenu);
        }
    }

    /// <summary>
    /// Two options, "askAsk" and "askEdit", where edit selects the second one and not the first.
    /// </summary>
    Border AskSegment(PopBarAskSegmentLook segment, bool edit) =>
        Segmented([("askAsk", segment.Ask, !edit), ("askEdit", segment.Edit, edit)], 24, segment.Tip,
            (Primary(), Secondary()));
}
