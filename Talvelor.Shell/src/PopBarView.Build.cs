/*
 * Builds the pop bar's visual tree from a PopBarLook and turns bar items into styled buttons.
 * Build resets the per-build registries, keeps at most one long-lived panel in content, and sends
 * the look to exactly one layout builder, chosen by mode and by which section is set. It then
 * appends an optional toast, or a small placeholder when nothing was added. The horizontal and
 * vertical builders fill shared scrollers with rows of items, groups and an optional submenu card.
 * Item builders return layered buttons and register hover spots that repaint those layers.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell
{
    internal sealed partial class PopBarView
    {
        /// <summary>
        /// Rebuilds content for a new look; every builder below assumes the spot maps, owners and
        /// edit chips start empty.
        /// </summary>
        private void Build(PopBarLook look)
        {
            buildGen++;
            // Hit spots, owners and cached element references from the previous pass are dropped,
            // so later lookups only reach elements created by this build.
            spots.Clear();
            spotOf.Clear();
            owners.Clear();
            cardHolder = null;
            highlightedRow = null;
            panelLight = null;
            askMenu = null;
            yoursGrid = null;
            liftedCell = null;
            editList = null;
            editChips.Clear();
            editBottom = null;
            // These scrollers are reused from build to build, so each is detached before a builder
            // gives it new Content.
            foreach (var s in new[] { moreScroller, barScroller, listScroller, menuScroller, buttonMenuScroller, askScroller, askMenuScroller, editScroller, editListScroller })
                Detach(s);
            // cardScroller is only created on demand by BuildHorizontal, so it can still be null
            // here.
            if (cardScroller != null)
                Detach(cardScroller);

            // The ask target survives a rebuild only while the look still has an Ask section.
            if (look.Ask == null)
                askSendTo = null;

            // Picks the one long-lived panel that may stay in content, in the order More, Result,
            // Ask, Create; when none applies, show is null and the loop below removes every child.
            Panel show = look.More != null ? (Panel)morePanel
                : look.Result != null ? resultPanel
                : look.Ask != null ? askPanel
                : look.Create != null ? create?.Panel
                : null;
            // Iterates backwards so that RemoveAt does not shift the indices still to be visited.
            for (int i = content.Children.Count - 1; i >= 0; i--)
            {
                if (content.Children[i] != show)
                    content.Children.RemoveAt(i);
            }

            // Records whether any view was added; this decides both the separator before a toast
            // and the empty placeholder.
            bool has = false;
            // In bar or more mode, More takes priority over Bar; outside those modes the first
            // non-null section among Menu, Result, Ask, Edit and Create wins.
            if (look.Mode == "bar" || look.Mode == "more")
            {
                if (look.More != null)
                {
                    BuildMore(look.More);
                    // If morePanel survived the removal loop it is still the only child and is not
                    // added twice; it is added only when content came out empty.
                    if (content.Children.Count == 0) content.Children.Add(morePanel);
                    has = true;
                }
                else if (look.Bar != null)
                {
                    if (look.Vertical) BuildVertical(look.Bar, look.Submenu);
                    else BuildHorizontal(look.Bar, look.Submenu);
                    has = true;
                }
            }
            else if (look.Menu != null) { BuildMenu(look.Menu); has = true; }
            else if (look.Result != null)
            {
                BuildResult(look.Result);
                if (content.Children.Count == 0) content.Children.Add(resultPanel);
                has = true;
            }
            else if (look.Ask != null)
            {
                BuildAsk(look.Ask);
                if (content.Children.Count == 0) content.Children.Add(askPanel);
                has = true;
            }
            else if (look.Edit != null) { BuildEdit(look.Edit, look.Vertical); has = true; }
            else if (look.Create != null)
            {
                BuildCreate(look.Create);
                if (content.Children.Count == 0) content.Children.Add(create.Panel);
                has = true;
            }
            // Edit-only state is kept across rebuilds while an Edit section is shown and is reset
            // as soon as the look has none.
            if (look.Edit == null) { editHold = null; editPlaces.Clear(); editUntitled = null; }

            if (look.Toast != null)
            {
                // The soft line goes in only when something sits above the toast, so a toast on
                // its own has no leading divider.
                if (has)
                    content.Children.Add(SoftLine(new Thickness()));
                content.Children.Add(Toast(look.Toast));
                has = true;
            }

            // The fixed 120 by 38 border keeps content from being left with no children.
            if (!has)
                content.Children.Add(new Border { Width = 120, Height = 38 });
        }

        // ---- Horizontal bar / More (a row) --------------------------------------------------

        private void BuildHorizontal(PopBarBarLook bar, PopBarSubmenuLook submenu)
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4,
                Padding = new Thickness(5, 0, 5, 0),
            };
            // The suggested item leads the row, with an optional thin divider between it and the
            // scrolling runs.
            if (bar.Suggested != null)
            {
                row.Children.Add(Centered(Suggested(bar.Suggested), false));
                if (bar.Separator)
                    row.Children.Add(Centered(new Border
                    {
                        Width = 1, Height = 18,
                        Margin = new Thickness(2, 0, 2, 0),
                        Background = Primary(0.16),
                    }, false));
            }
            StackPanel run = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Padding = new Thickness(0, 3, 0, 3),
            };
            // A run is either a group or a single item; a run with no items falls back to a
            // default PopBarItemLook instead of failing.
            foreach (var r in bar.Runs)
                run.Children.Add(Centered(r.Group ? Group(r, bar.SplitTip) : BarItem(r.Items.FirstOrDefault() ?? new PopBarItemLook()), false));
            // Runs scroll inside barScroller once they pass 800 pixels, while the suggested item
            // and the More button stay outside it and remain visible.
            barScroller.MaxWidth = 800;
            barScroller.Content = run;
            row.Children.Add(Centered(barScroller, false));
            row.Children.Add(Centered(MoreButton(bar.More, bar.MoreDot), false));
            content.Children.Add(row);

            // This reads the view's look member, not a parameter, so the submenu card is
            // suppressed whenever the current look carries a toast; cardScroller is created once
            // and then reused.
            if (submenu != null && look?.Toast == null)
            {
                cardHolder = Card(submenu, cardScroller ??= Scroller(true));
                ShowCard(cardHolder);
            }
        }

        private void BuildVertical(PopBarBarLook bar, PopBarSubmenuLook submenu)
        {
            listScroller.MaxHeight = 400;
            listScroller.Width = 220;
            // An inline submenu replaces the whole list: the scroller holds only the card and the
            // method returns early.
            if (submenu != null && submenu.Inline)
            {
                listScroller.Content = new Border { Padding = new Thickness(6), Child = Card(submenu, null) };
                this.content.Children.Add(listScroller);
                return;
            }

            // This local shadows the content field, which is why the view's own children are
            // reached through this.content.
            var content = new StackPanel { Spacing = 4, Padding = new Thickness(6) };
            if (bar.Suggested != null)
                content.Children.Add(SuggestedRow(bar.Suggested));
            foreach (var r in bar.Rows)
                content.Children.Add(r.Style == "separator" ? SoftLine(new Thickness(0, 2, 0, 2)) : MenuRow(r, bar.SplitTip));
            listScroller.Content = content;
            this.content.Children.Add(listScroller);

            // A non-inline submenu is drawn under a hairline, below the scrolling list instead of
            // inside it.
            if (submenu != null)
            {
                this.content.Children.Add(Hairline());
                this.content.Children.Add(new Border { Padding = new Thickness(6, 0, 6, 6), Child = Card(submenu, null) });
            }
        }

        // ---- Rows, items and groups ---------------------------------------------------------

        private FrameworkElement BarItem(PopBarItemLook item) => item.Style switch
        {
            "readAloud" or "doodle" or "saveKb" => ToolItem(item),
            "saved" => Saved(item),
            "price" => Price(item),
            "suggested" or "suggestedPrice" => Suggested(item),
            _ => Item(item),
        };

        private FrameworkElement Item(PopBarItemLook item)
        {
            // An empty title makes a round icon button: width 30 with radius 15 gives a circle,
            // while text pills use radius 13.
            bool iconOnly = item.Title == "";
            double radius = iconOnly ? 15 : 13;
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Padding = new Thickness(iconOnly ? 0 : 8, 0, iconOnly ? 0 : 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A busy item shows the spinner in place of its icon.
            if (item.Busy)
            {
                stack.Children.Add(Busy());
            }
            else if (item.Icon != "")
            {
                stack.Children.Add(Icon(item.Icon, 17, Primary(0.88), false));
            }
            if (!iconOnly)
            {
                // The title gets full ink only when no icon or spinner comes before it, otherwise
                // the same 0.88 as the icon.
                stack.Children.Add(Title(item.Title, Primary(item.Icon == "" && !item.Busy ? 1 : 0.88), double.PositiveInfinity));
            }
            if (iconOnly) stack.HorizontalAlignment = HorizontalAlignment.Center;
            var cell = new Grid();
            cell.Children.Add(ControlLit(radius));
            System.Action<bool>? flow = null;
            // The ask style adds a bordered wash layer, and the callback from AskFlow for that
            // wash is passed to Button.
            if (item.Style == "ask")
            {
                var wash = new Border
                {
                    BorderThickness = new Thickness(1),
                    BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.OuterBorderEdge,
                    CornerRadius = new CornerRadius(radius),
                };
                flow = AskFlow(wash);
                cell.Children.Add(wash);
            }
            var bar = Button(item, stack, ControlRest(radius), cell, item.Open, false, flow);
            bar.Height = 30;
            if (iconOnly) bar.Width = 30;
            return bar;
        }

        /// <summary>
        /// Builds a tinted tool button whose glyph name comes from the style, for example "doodle"
        /// becomes "doodleBar".
        /// </summary>
        private FrameworkElement ToolItem(PopBarItemLook item)
        {
            FrameworkElement bar;
            System.Action<bool>? spin = null;
            // A busy save-to-knowledge item swaps the glyph for a 12-pixel spinner in a fixed 34
            // by 16 box, and spin stays null.
            if (item.Busy && item.Style == "saveKb")
            {
                bar = new Border { Width = 34, Height = 16 };
                ((Border)bar).Child = Glyph("spinner", 12, Ink(0.88), out _);
            }
            else
                bar = Glyph(item.Style + "Bar", 16, Ink(0.88), out spin);
            var wrap = new Border
            {
                Padding = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = bar,
            };
            var (rest, tint) = ToneLayers(item.Style);

            var button = Button(item, wrap, null, tint, false, false, spin);
            // Inserting the rest layer at index 0 draws it first, underneath the tint layer and
            // the glyph that Button placed.
            button.Children.Insert(0, rest);
            button.Height = 30;
            return button;
        }

        // The rest layer and the tinted layer of a tool's tone.
        private (FrameworkElement rest, FrameworkElement tint) ToneLayers(string style)
        {
            (byte, byte, byte) glow, strokeRgb, restRgb;
            // Any style other than readAloud or doodle, saveKb included, gets the teal triple.
            switch (style)
            {
                case "readAloud":
                    (glow, strokeRgb, restRgb) = ((150, 140, 230), (170, 158, 255), (109, 93, 252));
                    break;
                case "doodle":
                    (glow, strokeRgb, restRgb) = ((240, 122, 106), (255, 150, 134), (255, 92, 72));
                    break;
                default:
                    (glow, strokeRgb, restRgb) = ((72, 190, 172), (94, 214, 196), (20, 184, 166));
                    break;
            }
            // The tint fades vertically from 0.30 to 0.12 alpha of the glow colour, inside a
            // 1-pixel stroke at 0.42 alpha.
            var tint = new Border { Background = (Vertical(
                        C(PopBarGlyphs.Argb(0.30, glow.Item1, glow.Item2, glow.Item3)),
                        C(PopBarGlyphs.Argb(0.12, glow.Item1, glow.Item2, glow.Item3))))!, BorderBrush = Brush(PopBarGlyphs.Argb(0.42, strokeRgb.Item1, strokeRgb.Item2, strokeRgb.Item3))!, BorderThickness = new Thickness(1), BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.OuterBorderEdge, CornerRadius = new CornerRadius(13) };
            // In dark mode the standard rest layer is used; otherwise the rest layer is a
            // 0.09-alpha wash of the tool colour.
            return (dark ? ControlRest(13) : new Border
            {
                Background = Brush(PopBarGlyphs.Argb(0.09, restRgb.Item1, restRgb.Item2, restRgb.Item3)),
                CornerRadius = new CornerRadius(13),
            }, tint);
        }

        /// <summary>
        /// Builds the saved chip with a check mark, a cross-fading highlight and an optional undo
        /// link.
        /// </summary>
        private FrameworkElement Saved(PopBarItemLook item)
        {
            var text = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Padding = new Thickness(9, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            text.Children.Add(Glyph("check", 11, Green(), out _));
            text.Children.Add(Title(item.Title, Primary(), double.PositiveInfinity));

            var wrap = new Grid { Height = 30, Background = Clear() };
            // The starting highlight comes from whether the id is already in lit, so a rebuild
            // keeps the current hover look.
            bool shown = lit.Contains(item.Id);
            Border rest = dark ? ControlRest(13) : new Border
            {
                Background = Brush(PopBarGlyphs.Argb(0.09, 20, 184, 166)),
                CornerRadius = new CornerRadius(13),
            };
            var litLayer = ControlLit(13);
            rest.Opacity = shown ? 0 : 1;
            litLayer.Opacity = shown ? 1 : 0;
            // Both layers fade over 180 ms, so a Paint call cross-fades them instead of snapping.
            rest.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
            litLayer.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
            wrap.Children.Add(rest);
            wrap.Children.Add(litLayer);
            wrap.Children.Add(text);

            // The chip registers as a spot under its id, and Paint swaps which of the two layers
            // is opaque.
            AddSpot(new Spot(wrap, item.Id)
            {
                Context = item.Id,
                Paint = shown =>
                {
                    rest.Opacity = shown ? 0 : 1;
                    litLayer.Opacity = shown ? 1 : 0;
                },
            });

            // The undo link is added only when undo text is supplied and sits inside the chip's
            // own row.
            if (!string.IsNullOrEmpty(item.Undo))
            {
                var undo = new TextBlock
                {
                    Text = item.Undo, FontFamily = Text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = SuggestedBlue(),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var button = Pressable(item.Undo, null, InvokeBorder.Role.Button);
                button.Background = Clear();
                button.Child = undo;
                button.VerticalAlignment = VerticalAlignment.Stretch;
                button.Padding = new Thickness(0, 6, 0, 6);
                text.Children.Add(button);

                // The undo spot gets its own key, id plus "|undo", but clicks with the chip's id
                // and Part "undo"; hovering dims the text to 0.8.
                AddSpot(new Spot(button, item.Id + "|undo") { Click = item.Id, Part = "undo",
                    Paint = on => undo.Opacity = on ? 0.8 : 1 });
            }

            // The chip is recorded as the owner of its id, and Build clears this map on every
            // pass.
            owners[item.Id] = wrap;
            Tip(wrap, item.Tip);
            return wrap;
        }

        /// <summary>
        /// Builds a price pill; muted items use secondary ink for the title only, while the icon
        /// and copy glyph stay at 0.88.
        /// </summary>
        private FrameworkElement Price(PopBarItemLook item)
        {
            var ink = item.Muted ? Secondary() : Primary(0.88);
            var text = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Padding = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            if (item.Busy)
            {
                text.Children.Add(Busy());
            }
            else if (item.Icon != "")
                text.Children.Add(Icon(item.Icon, 17, Primary(0.88), false));
            if (item.Title != "")
                text.Children.Add(Title(item.Title, ink, double.PositiveInfinity));
            if (item.Copy)
                text.Children.Add(Glyph("copy", 10.5, Primary(0.88), out _));

            var button = Button(item, text, ControlRest(13), ControlLit(13), false, false, null);
            button.Height = 30;
            return button;
        }

        /// <summary>
        /// Builds a suggested pill with white ink; the price variant ends in a small translucent
        /// copy chip instead of a leading icon.
        /// </summary>
        private FrameworkElement Suggested(PopBarItemLook item)
        {
            var ink = Brush(0xFFFFFFFF)!;

            // suggestedPrice puts the title first and a 20 by 20 copy badge after it, with tighter
            // right padding.
            if (item.Style == "suggestedPrice")
            {
                var rowLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 7,
                    Padding = new Thickness(10, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                rowLine.Children.Add(Title(item.Title, ink, double.PositiveInfinity));
                rowLine.Children.Add(new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(7),
                    Background = Brush(PopBarGlyphs.Argb(0.16, 255, 255, 255))!,
                    Child = Centered(Glyph("copy", 10.5, ink, out _), true),
                });
                var rowButton = SuggestedButton(item, rowLine, 13);
                rowButton.Height = 30;
                return rowButton;
            }

            var line = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Padding = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (item.Icon != "")
                line.Children.Add(Icon(item.Icon, 16, ink, true));
            line.Children.Add(Title(item.Title, ink, double.PositiveInfinity));
            var button = SuggestedButton(item, line, 13);
            button.Height = 30;
            return button;
        }
    }
}
