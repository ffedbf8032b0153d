/*
 * Builds the pop bar's submenu cards, menu rows, toast capsules and the "more" drawer, and runs
 * the staggered entrance animation for the drawer's contents. Card and MenuRow wrap their content
 * through Button and register hover and click targets with AddSpot, and Toast does the same for
 * its action words. BuildMore keeps the drawer's search strip, hairline and body container in
 * morePanel across calls, replaces only the body, and collects the elements passed through
 * Entering in moreEntrance. Enter then fades those elements in, resuming part-way when a rebuild
 * lands mid-entrance. The fields typed, settingText, moreEntering and moreEnteredAt carry state
 * from one BuildMore call to the next.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell {
    internal sealed partial class PopBarView {
        /// <summary>
        /// Builds one submenu card: an optional back bar, then a spinner, a message or the rows.
        /// With no scroller passed it uses the menuScroller field, so every such call reassigns
        /// that one instance's Height and Content. The returned grid is registered as the "submenu"
        /// spot.
        /// </summary>
        FrameworkElement Card(PopBarSubmenuLook submenu, ScrollViewer scroller = null) {
            scroller ??= menuScroller;
            var stack = new StackPanel { Spacing = 2 };
            // A tray checkbox list sizes to its rows; a popped parent menu is 232 wide
            if (!submenu.Inline) { stack.Width = 232; stack.Padding = new Thickness(5); }
            // The back bar appears only when Back is non-empty. Its accessible name is BackLabel,
            // falling back to the visible Back text when BackLabel is empty.
            if (submenu.Back != "") {
                var back = new Grid {
                    ColumnSpacing = 6, Padding = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch
                };
                back.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                back.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                back.Children.Add(Centered(Glyph("chevronLeft", 10, Secondary(), out _)));
                var label = Middle(Label(submenu.Back, 12, FontWeights.SemiBold, Secondary(), double.PositiveInfinity));
                Grid.SetColumn(label, 1); back.Children.Add(label);
                var bar = Button(new PopBarItemLook { Id = "back" }, back, null, RowHover(8));
                bar.Height = 26;
                AutomationProperties.SetName(bar, submenu.BackLabel != "" ? submenu.BackLabel : submenu.Back);
                stack.Children.Add(bar);
                stack.Children.Add(SoftLine(new Thickness(0, 2, 0, 2)));
            }
            // "loading" takes priority over any rows. A failed or empty card shows Message only
            // when it is non-empty; otherwise nothing follows the back bar.
            if (submenu.State == "loading") {
                stack.Children.Add(new Grid { Height = 40, Children = { Centered(Glyph("spinner", 13, Ink(0.88), out _), true) } });
            } else if (submenu.State == "failed" || submenu.Rows.Count == 0) {
                if (submenu.Message != "")
                    stack.Children.Add(new Border {
                        MinHeight = 36, Padding = new Thickness(8, 0, 8, 0),
                        Child = new TextBlock { Text = submenu.Message, FontFamily = Text, FontSize = 12, Foreground = Secondary(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
                    });
            } else {
                var column = new StackPanel { Spacing = 0 };
                // Estimated list height: 28 per row, which matches MenuRow's fixed row height, and
                // 9 per separator. For example, 12 rows give 336, which exceeds 320 and scrolls,
                // while 11 rows plus one separator give 317, which does not.
                double height = 0;
                foreach (var row in submenu.Rows) {
                    if (row.Style == "separator") {
                        column.Children.Add(SoftLine(new Thickness(0, 4, 0, 4)));
                        height += 9;
                    } else {
                        column.Children.Add(MenuRow(row, submenu.SplitTip));
                        height += 28;
                    }
                }
                // The whole list scrolls once it outgrows the cap
                if (!submenu.Inline && height > 320) {
                    // Inline cards never take this branch, so they grow to fit all their rows.
                    scroller.Height = 320;
                    scroller.Content = column;
                    stack.Children.Add(scroller);
                } else {
                    stack.Children.Add(column);
                }
            }
            var card = new Grid { Background = Clear(), Children = { stack } };
            AddSpot(new Spot(card, "submenu") { Hover = "submenu" });
            return card;
        }

        // Menu row: icon + label, chevron for folders, chevron accessory button for the split row
        FrameworkElement MenuRow(PopBarItemLook item, string splitTip) {
            var grid = new Grid { Height = 28 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(8, 0, item.Split ? 0 : 8, 0), VerticalAlignment = VerticalAlignment.Center };
            if (item.Icon != "") content.Children.Add(Icon(item.Icon, 15, Primary(1), false));
            content.Children.Add(Middle(Label(item.Title, 13, item.Muted ? FontWeights.Normal : FontWeights.Medium,
                item.Muted ? Secondary() : Primary(0.9), item.Split || item.Folder ? 160 : 190)));
            grid.Children.Add(content);
            // A split folder shows its chevron only inside the split button, never twice.
            if (item.Folder && !item.Split) {
                var chevron = Centered(Glyph("chevronRight", 10, Secondary(), out _));
                chevron.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(chevron, 1);
                grid.Children.Add(chevron);
            }
            if (item.Split) {
                var hover = Pressable(splitTip);
                hover.Width = 26; hover.Height = 28;
                // The wash starts lit when the key "<id>|split" is in lit, so a rebuilt row keeps
                // its hover look. The spot's Paint toggles the wash afterwards, and its Click
                // reports the row id with Part "split".
                var wash = new Border { Background = Primary(0.08), CornerRadius = new CornerRadius(6), Opacity = lit.Contains(item.Id + "|split") ? 1 : 0 };
                hover.Children.Add(wash);
                hover.Children.Add(Centered(Glyph("chevronRight", 10, Secondary(), out _), true));
                hover.Background = Clear();
                Tip(hover, splitTip);
                Grid.SetColumn(hover, 1);
                grid.Children.Add(hover);
                AddSpot(new Spot(hover, item.Id + "|split") {
                    Click = item.Id, Part = "split", Paint = on => wash.Opacity = on ? 1 : 0
                });
            }
            var row = Button(item, grid, item.Highlighted ? RowSelected(8) : null, RowHover(8));
            // If several rows are highlighted, highlightedRow ends up pointing at the last one
            // built.
            if (item.Highlighted) highlightedRow = row;
            return row;
        }

        /// <summary>
        /// The columns are the icon (auto), the message (star), and then one auto column appended
        /// for each non-empty action word. That is why each word's column index is read from the
        /// current column count.
        /// </summary>
        FrameworkElement Toast(PopBarToastLook toast) {
            // Capsule: [icon] [message, up to 2 lines] then the undo and edit words
            var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 0, 12, 0), MinHeight = 36, MinWidth = 240 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(Centered(Glyph(toast.Error ? "toastError" : "toastOk", 14, Ink(1), out _)));
            var message = new TextBlock {
                Text = toast.Message, FontFamily = Text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                LineHeight = 14.5, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Primary(0.88), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(message, 1); grid.Children.Add(message);
            foreach (var (title, id) in new[] { (toast.Undo, "toastUndo"), (toast.Edit, "toastEdit") }) {
                // An empty Undo or Edit title adds no column and no spot, so a toast with neither
                // word has only two columns.
                if (title == "") continue;
                var label = new TextBlock { Text = title, FontFamily = Text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = SuggestedBlue(), VerticalAlignment = VerticalAlignment.Center };
                var word = Pressable(title);
                word.Background = Clear();
                word.Child = label;
                word.Padding = new Thickness(0, 4, 0, 4);
                word.VerticalAlignment = VerticalAlignment.Center;
                // While hovered or pressed, Paint dims the word to 0.8 opacity.
                AddSpot(new Spot(word, id) { Click = id, Paint = on => label.Opacity = on ? 0.8 : 1d });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(word, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(word);
            }
            // The toast's width is capped at 380
            var capped = new Grid();
            // The inner grid's MinWidth of 240 and this MaxWidth of 380 bound the toast's width.
            capped.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 380 });
            capped.Children.Add(grid);
            return capped;
        }

        /// <summary>
        /// Rebuilds the drawer from a snapshot. moreEntrance is emptied first so that it ends up
        /// holding only the elements created during this build.
        /// </summary>
        void BuildMore(PopBarMoreLook more) {
            moreEntrance.Clear();
            // Drawer: search strip + hairline, then the body
            if (morePanel.Children.Count == 0) {
                var strip = new Grid { Height = 52, Padding = new Thickness(16, 0, 12, 0), ColumnSpacing = 10 };
                strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(moreBox, 1);
                strip.Children.Add(moreBox);
                morePanel.Children.Add(strip);
                morePanel.Children.Add(Hairline());
                morePanel.Children.Add(moreBody);
            }
            ((Border)morePanel.Children[1]).Background = Ink(HairlineInk);
            var search = (Grid)morePanel.Children[0];
            // After the first build, the strip holds the previous magnifier at index 0 and moreBox
            // after it, so the old glyph is removed. The new glyph goes to index 0, in the default
            // column 0.
            if (search.Children.Count > 1) search.Children.RemoveAt(0);
            search.Children.Insert(0, Centered(Glyph("magnifier", 13, Primary(0.45), out _)));
            moreBox.PlaceholderText = more.Placeholder;
            // Mirror query changes back into the box, but keep it when this snapshot is
            // just the echo of what was typed (the box is the source of truth)
            if (typed == null || typed == more.Query) {
                typed = null;
                if (moreBox.Text != more.Query) {
                    settingText = true;
                    moreBox.Text = more.Query;
                    moreBox.SelectionStart = more.Query.Length;
                    settingText = false;
                }
            }
            var body = new StackPanel();
            // Search mode shows one flat list of results capped at 300 high. When there are no
            // results, only the Empty text is shown.
            if (more.Searching) {
                var flat = new StackPanel { Spacing = 0, Padding = new Thickness(8, 6, 8, 6) };
                if (more.Results.Count == 0)
                    flat.Children.Add(new Border { MinHeight = 32, Padding = new Thickness(10, 0, 10, 0),
                        Child = new TextBlock { Text = more.Empty, FontFamily = Text, FontSize = 13, Foreground = Secondary(), VerticalAlignment = VerticalAlignment.Center } });
                foreach (var c in more.Results) flat.Children.Add(Entering(Choice(c, more.Highlight, true)));
                moreScroller.MaxHeight = 300;
                moreScroller.Content = flat;
            } else {
                // Recall banner, then the grid, then the two columns
                var layout = new StackPanel { Spacing = 0 };
                if (more.Recall != null) {
                    layout.Children.Add(new Border { Padding = new Thickness(8, 6, 8, 6), Child = Entering(Choice(more.Recall, more.Highlight, false)) });
                    layout.Children.Add(Hairline());
                }
                if (more.Grid.Count > 0) {
                    var grid = new Grid { Padding = new Thickness(8), ColumnSpacing = 2, RowSpacing = 2 };
                    for (int c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // Three star columns; a new auto row is added at every index that is a
                    // multiple of 3. For example, index 4 lands at row 1, column 1, and 7 tiles
                    // make 3 rows with a single tile in the last.
                    for (int i = 0; i < more.Grid.Count; i++) {
                        if (i % 3 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        var tile = Entering(Choice(more.Grid[i], more.Highlight, false));
                        Grid.SetRow(tile, i / 3); Grid.SetColumn(tile, i % 3);
                        grid.Children.Add(tile);
                    }
                    layout.Children.Add(grid);
                    layout.Children.Add(Hairline());
                }
                var columns = new Grid { Padding = new Thickness(8, 9, 8, 8), ColumnSpacing = 2 };
                // Customize goes in column 0, whose minimum width is 460/3 ≈ 153.3, and LessOften
                // goes in column 1, which takes the remaining width.
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 460.0 / 3 });
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                int col = 0;
                foreach (var data in new[] { more.Customize, more.LessOften }) {
                    var column = new StackPanel { Spacing = 2 };
                    if (data.Title != "")
                        column.Children.Add(Entering(new TextBlock { Text = data.Title, FontFamily = Text, FontSize = 11.5,
                            FontWeight = FontWeights.SemiBold, Foreground = Secondary(), Margin = new Thickness(10, 0, 10, 2) }));
                    foreach (var c in data.Choices) column.Children.Add(Entering(Choice(c, more.Highlight, false)));
                    Grid.SetColumn(column, col++);
                    columns.Children.Add(column);
                }
                layout.Children.Add(columns);
                // Browse mode allows 420 of height, compared with 300 for search results.
                moreScroller.MaxHeight = 420;
                moreScroller.Content = layout;
            }
            body.Children.Add(moreScroller);
            body.Children.Add(Hairline());
            body.Children.Add(Footer(more.Footer));
            moreBody.Child = body;
            // The first build after moreEntering is set stamps the entrance start time. Later
            // rebuilds measure elapsed time from that stamp instead of restarting the entrance.
            if (moreEntering) { moreEntering = false; moreEnteredAt = DateTime.UtcNow; }
            // A rebuild during the entrance picks the animation up where it stands
            double elapsed = (DateTime.UtcNow - moreEnteredAt).TotalMilliseconds;
            // Once EntranceMs has passed, the newly built elements get no entrance animation.
            if (elapsed < EntranceMs) Enter(moreEntrance, elapsed);
        }

        /// <summary>
        /// Returns the element unchanged so that it can wrap an expression inline. The element is
        /// recorded only when moreEntrance is non-null.
        /// </summary>
        FrameworkElement Entering(FrameworkElement element) {
            if (moreEntrance is { } list) list.Add(element);
            return element;
        }

        // Staggered fade to opacity 1 with a short rise into place
        void Enter(List<FrameworkElement> elements, double elapsed) {
            // The compositor is fetched on first use and cached for later calls.
            compositor ??= Microsoft.UI.Xaml.Media.CompositionTarget.GetCompositorForCurrentThread();
            // Without system animations the fade still runs, shorter and without the rise
            bool motion = new UISettings().AnimationsEnabled;
            var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(0.25f, 0.1f), new Vector2(0.25f, 1));
            for (int i = 0; i < elements.Count; i++) {
                // Each element runs 280 ms with motion, or 150 ms without. With motion, element i
                // starts Math.Min(i, 14) * 14 ms late, so the stagger never exceeds 196 ms.
                // remaining is how far the element already is into its own run.
                double total = motion ? 280 : 150;
                double remaining = elapsed - (motion ? Math.Min(i, 14) * 14 : 0);
                // Elements whose run would already be over are skipped and keep their current
                // values.
                if (remaining >= total) continue;
                // Resumes with quadratic ease-out progress. For example, with elapsed 100 ms and i
                // = 3: remaining = 100 − 42 = 58, from = 1 − (1 − 58/280)² ≈ 0.371, span = 222 ms
                // and there is no delay. For i = 10, remaining is −40, giving from 0, a 40 ms
                // delay and a full 280 ms span.
                float from = remaining <= 0 ? 0 : (float)(1 - Math.Pow(1 - remaining / total, 2));
                TimeSpan delay = TimeSpan.FromMilliseconds(Math.Max(0, -remaining));
                TimeSpan span = TimeSpan.FromMilliseconds(total - Math.Max(0, remaining));
                var opacity = compositor.CreateScalarKeyFrameAnimation();
                opacity.InsertKeyFrame(0, from);
                opacity.InsertKeyFrame(1, 1, easing);
                opacity.Duration = span;
                opacity.DelayTime = delay;
                // Makes a delayed element hold the starting value, opacity 0 or partial, during
                // its delay instead of showing its current opacity.
                opacity.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
                opacity.Target = "Opacity";
                elements[i].StartAnimation(opacity);
                if (motion) {
                    var slide = compositor.CreateVector3KeyFrameAnimation();
                    // The rise starts 6 × (1 − from) below its resting place; with from ≈ 0.371,
                    // that is about 3.8.
                    slide.InsertKeyFrame(0, new Vector3(0, 6 * (1 - from), 0));
                    slide.InsertKeyFrame(1, Vector3.Zero, easing);
                    slide.Duration = span;
                    slide.DelayTime = delay;
                    slide.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
                    slide.Target = "Translation";
                    elements[i].StartAnimation(slide);
                }
            }
        }
    }
}
