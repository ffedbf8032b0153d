/*
 * Builds PopBar's edit-mode pieces from look records: each pill's chrome with its hover, lift,
 * selection and inline overlays and a remove button, the footer with its note, optional undo, gear
 * and Done, and the selected pill's options group. EditChip and EditFooter register hit regions
 * through AddSpot, each Spot carrying a Click id and a Paint callback that repaints the element
 * for hover or hold. EditChip stores every holder in editChips by chip id, and EditOptions stores
 * its bottom strip, buttons and key in editBottom, so both fields follow the latest build.
 * OptionRow lays out the title, caption and control rows that EditOptions stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvelor.Shell.Core.Native;
using Windows.UI;

namespace Talvelor.Shell;

/// <summary>PopBar's edit mode: an edit pill's chrome, its footer and its
/// settings group.</summary>
internal sealed partial class PopBarView
{
	/// A pill in edit mode: its glyph or tile, its name, the inline mark and
	/// its remove button.
	Grid EditChip(PopBarEditChipLook chip, PopBarEditLook edit, bool vertical)
	{
		// Place picks the layout: "row" gives a full-width list row, "menu" a chip with only a
		// hover wash, and a "bar" chip whose Style is readAloud, doodle or saveKb becomes a
		// capsule glyph instead of a tile and name.
		bool row = chip.Place == "row", menu = chip.Place == "menu",
			capsule = chip.Place == "bar" && chip.Style is "readAloud" or "doodle" or "saveKb";
		FrameworkElement? rest = null, // the command's own idle face
			litLayer;
		// True only when a drag hold has started on this same chip; a lifted chip gets a shadowed
		// plate, stays painted lit and gets no remove spot.
		bool lifted = editHold is { Started: true } held && held.Id == chip.Id;
		// For example a row gets 12, a round chip 15 (half its 30 width and height, so a circle),
		// any other chip 13.
		int radius = row ? 12 : chip.Round ? 15 : 13;
		Brush ink = Primary(menu ? 0.75 : 0.88);
		FrameworkElement? icon = null, grip = null;
		Action<bool>? glyphLit = null;
		Grid holder = new()
		{
			Height = row ? 34 : 30,
			Background = Clear(),
			VerticalAlignment = VerticalAlignment.Center,
		};
		if (chip.Round) holder.Width = 30;
		// Lead offsets a chip from its neighbour; rows take no such margin.
		if (!row) holder.Margin = new Thickness(chip.Lead, 0, 0, 0);
		if (row)
		{
			litLayer = RowHover(radius);
		}
		else if (menu)
		{
			// A menu chip has only the quiet hover wash.
			litLayer = new Border { Background = Primary(0.07), CornerRadius = new CornerRadius(radius) };
		}
		else
		{
			// Only bar chips get a resting face; rows and menu chips show nothing at idle because
			// Paint sets litLayer to 0.
			rest = ControlRest(radius);
			litLayer = ControlLit(radius);
		}
		if (lifted)
		{
			// Lifted for the drag: a plate on a shadow, tilted in a flat bar.
			Grid block = new();
			block.Children.Add(new Border
			{
				Background = Brush(dark ? PopBarGlyphs.Argb(1, 32, 40, 50)
					: PopBarGlyphs.Argb(1, 252, 252, 253)),
				CornerRadius = new CornerRadius(radius),
				Shadow = new ThemeShadow(),
				Translation = new Vector3(0, 0, 8),
			});
			// A lifted row shows RowSelected on the plate, so in that case litLayer never enters
			// the tree.
			block.Children.Add(row ? RowSelected(radius) : litLayer);
			holder.Children.Add(block);
			// A horizontal bar tilts the chip -1.5 degrees about its centre; a vertical bar keeps
			// it straight.
			holder.RenderTransform = new CompositeTransform { Rotation = vertical ? 0 : -1.5 };
			holder.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
		}
		else
		{
			// The 180 ms transitions turn Paint's opacity flips into fades.
			if (rest is not null)
			{
				// The resting and the lit face ease across each other.
				rest.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
				holder.Children.Add(rest);
			}
			litLayer.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
			holder.Children.Add(litLayer);
		}
		// Added after the faces so it draws over them; it takes no hits, so the pointer still
		// reaches the holder.
		if (chip.Selected)
		{
			// The selection tint.
			holder.Children.Add(new Border
			{
				Background = Brush(PopBarGlyphs.Argb(0.26, 47, 102, 230)),
				BorderBrush = Brush(PopBarGlyphs.Argb(0.7, 91, 140, 255)),
				BorderThickness = new Thickness(1),
				BackgroundSizing = BackgroundSizing.OuterBorderEdge,
				CornerRadius = new CornerRadius(radius),
				IsHitTestVisible = false,
			});
		}
		// The inline mark.
		Border? check = !chip.Inline ? null : new Border
		{
			Width = 15,
			Height = 15,
			CornerRadius = new CornerRadius(7.5),
			Background = Brush(PopBarGlyphs.Argb(1, 37, 99, 235)),
			IsHitTestVisible = false,
			Child = Centered(Glyph("ret", 7, White(), out _), true),
		};
		// Built before the layout branch because it lands either in a row's last column or in the
		// holder's top-right corner.
		InvokeBorder remove = Pressable(edit.RemoveTip);
		remove.Width = 16;
		remove.Height = 16;
		remove.CornerRadius = new CornerRadius(8);
		remove.Background = Brush(dark ? PopBarGlyphs.Argb(1, 44, 44, 48) : PopBarGlyphs.Argb(1, 252, 252, 253));
		remove.BorderBrush = Primary(0.15);
		remove.BorderThickness = new Thickness(1);
		remove.Child = Centered(Glyph("x", 7.5, Primary(0.75), out _), true);
		Tip(remove, edit.RemoveTip);
		if (capsule)
		{
			// The glyph key is Style plus "Bar"; its lit callback is kept so Paint can light the
			// glyph on hover or lift.
			FrameworkElement glyph = Glyph(chip.Style + "Bar", 16, Ink(0.88), out Action<bool> lit);
			glyphLit = lit;
			holder.Children.Add(new Border { Padding = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Child = glyph });
		}
		else
		{
			Grid tile = new() { Width = 17, Height = 17, VerticalAlignment = VerticalAlignment.Center };
			// An empty Icon leaves icon null, so Paint's icon toggles skip it.
			if (chip.Icon != "")
			{
				icon = Icon(chip.Icon, 17, ink);
				tile.Children.Add(icon);
			}
			// A titled chip gets a grip glyph over the icon slot; Paint shows the grip at idle and
			// swaps to the icon when lit or lifted.
			if (chip.Title != "")
			{
				grip = Centered(Glyph("lines", 11, Primary(0.5), out _), true);
				grip.Visibility = Visibility.Collapsed;
				tile.Children.Add(grip);
			}
			// The name is capped at TitleWidth when given, otherwise unbounded in a bar and 180
			// elsewhere.
			TextBlock? name = chip.Title == "" ? null
				: row ? Middle(Label(chip.Title, 13, FontWeights.SemiBold, ink))
				: Title(chip.Title, ink, chip.TitleWidth ?? (chip.Place == "bar" ? double.PositiveInfinity : 180));
			if (row)
			{
				// Columns in order: tile, name filling the width, inline mark, remove button.
				Grid inner = new() { Padding = new Thickness(10, 0, 10, 0) };
				inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				inner.Children.Add(tile);
				if (name is not null)
				{
					name.Margin = new Thickness(8, 0, 12, 0);
					Grid.SetColumn(name, 1);
					inner.Children.Add(name);
				}
				if (check is not null)
				{
					check.VerticalAlignment = VerticalAlignment.Center;
					check.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(check, 2);
					inner.Children.Add(check);
				}
				remove.VerticalAlignment = VerticalAlignment.Center;
				remove.Margin = new Thickness(8, 0, 0, 0);
				Grid.SetColumn(remove, 3);
				inner.Children.Add(remove);
				holder.Children.Add(inner);
			}
			else
			{
				// Padding is 0 for a round chip, 9 for a menu chip and 8 otherwise.
				int pad = chip.Round ? 0 : menu ? 9 : 8;
				StackPanel inner = new()
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6,
					Padding = new Thickness(pad, 0, pad, 0),
					VerticalAlignment = VerticalAlignment.Center,
				};
				if (chip.Round) inner.HorizontalAlignment = HorizontalAlignment.Center;
				inner.Children.Add(tile);
				if (name is not null) inner.Children.Add(name);
				holder.Children.Add(inner);
			}
		}
		// Outside rows the mark sits bottom right and the remove button top right, each pushed 4
		// px past the holder edge by negative margins.
		if (!row)
		{
			if (check is not null)
			{
				check.HorizontalAlignment = HorizontalAlignment.Right;
				check.VerticalAlignment = VerticalAlignment.Bottom;
				check.Margin = new Thickness(0, 0, -4, -4);
				holder.Children.Add(check);
			}
			remove.HorizontalAlignment = HorizontalAlignment.Right;
			remove.VerticalAlignment = VerticalAlignment.Top;
			remove.Margin = new Thickness(0, -4, -4, 0);
			holder.Children.Add(remove);
		}
		Spot? chipSpot = null, removeSpot = null;
		// chipSpot is declared first so the Paint lambda can read its Held flag once assigned.
		chipSpot = new Spot(holder, chip.Id)
		{
			Click = chip.Id,
			Paint = on =>
			{
				// The lit face replaces the resting one whenever the chip is lifted, held or
				// hovered.
				if (rest is not null) rest.Opacity = lifted || chipSpot!.Held || on ? 0 : 1;
				litLayer.Opacity = lifted || chipSpot!.Held || on ? 1 : 0;
				// The remove button hides while the chip is hovered or lifted.
				remove.Opacity = lifted ? 0 : on ? 0 : 1;
				// With neither a grip nor a capsule glyph the icon keeps the visibility it was
				// built with.
				if (grip is null && glyphLit is null) return;
				if (grip is not null) grip.Visibility = lifted || on ? Visibility.Collapsed : Visibility.Visible;
				if (icon is not null) icon.Visibility = lifted || on ? Visibility.Visible : Visibility.Collapsed;
				glyphLit?.Invoke(lifted || on);
			},
		};
		AddSpot(chipSpot);
		if (!lifted)
		{
			// The id takes a "|remove" suffix while Click stays the chip id; Part tells the two
			// spots apart.
			removeSpot = new Spot(remove, chip.Id + "|remove")
			{
				Click = chip.Id,
				Part = "remove",
				Paint = on =>
				{
					// While held the button stays fully opaque and the chip's icon collapses.
					remove.Opacity = on && !removeSpot!.Held ? 0 : 1;
					if (icon is not null) icon.Visibility = removeSpot!.Held ? Visibility.Collapsed : Visibility.Visible;
				},
			};
			AddSpot(removeSpot);
		}
		// Paints the idle state once so opacities and visibilities are set before first display.
		chipSpot.Paint(false);
		Tip(holder, chip.Tip);
		// A later build with the same Id replaces the earlier holder.
		editChips[chip.Id] = holder;
		return holder;
	}

	/// Edit mode's footer, owned by the window same as the chips.
	FrameworkElement EditFooter(PopBarEditFooterLook footer, bool vertical)
	{
		FrameworkElement text;
		// After a removal the footer shows a check glyph, the message in up to two lines, and an
		// undo link that dims to 0.8 on hover.
		if (footer.Removed)
		{
			// A removed chip: a quiet check, the note, and the undo.
			Grid row = new()
			{
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				ColumnSpacing = 6,
			};
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.Children.Add(Centered(Glyph("toastOk", 12, Ink(), out _), false));
			TextBlock note = new()
			{
				Text = footer.Message,
				FontFamily = Text,
				FontSize = 12.5,
				LineHeight = 14.9,
				LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
				Foreground = Primary(0.75),
				TextWrapping = TextWrapping.Wrap,
				MaxLines = 2,
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(note, 1);
			row.Children.Add(note);
			TextBlock undo = new()
			{
				Text = footer.Undo,
				FontFamily = Text,
				FontSize = 12.5,
				FontWeight = FontWeights.SemiBold,
				Foreground = SuggestedBlue(),
				VerticalAlignment = VerticalAlignment.Center,
			};
			InvokeBorder undoButton = Pressable(footer.Undo);
			undoButton.Background = Clear();
			undoButton.Child = undo;
			undoButton.Padding = new Thickness(0, 4, 0, 4);
			undoButton.VerticalAlignment = VerticalAlignment.Center;
			AddSpot(new Spot(undoButton, "editUndo")
			{
				Click = "editUndo",
				Paint = on => undo.Opacity = on ? 0.8 : 1,
			});
			Grid.SetColumn(undoButton, 2);
			row.Children.Add(undoButton);
			text = row;
		}
		else
		{
			// Otherwise the plain message, allowed three lines in a vertical bar and two in a
			// horizontal one.
			text = new TextBlock
			{
				Text = footer.Message,
				FontFamily = Text,
				FontSize = 12.5,
				LineHeight = 14.9,
				LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
				Foreground = Secondary(),
				TextWrapping = TextWrapping.Wrap,
				MaxLines = vertical ? 3 : 2,
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center,
			};
		}
		// The gear exists only when Settings text is non-empty.
		Grid? gear = footer.Settings != ""
			? TextButton("editSettings", "sliders", footer.Settings, true)
			: null;
		Grid done = DoneButton("editDone", footer.Done);
		// Note in the star column, gear in column 1, Done in column 2; without a gear column 1 is
		// an empty auto column.
		if (!vertical)
		{
			// One row: the note, the gear, the Done button.
			Grid strip = new()
			{
				MinHeight = 40,
				Padding = new Thickness(14, 7, 7, 7),
				ColumnSpacing = 6,
			};
			strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			strip.Children.Add(text);
			if (gear is not null)
			{
				Grid.SetColumn(gear, 1);
				strip.Children.Add(gear);
			}
			Grid.SetColumn(done, 2);
			strip.Children.Add(done);
			return strip;
		}
		// In a tall bar the gear and Done sit in a row under the note.
		StackPanel stack = new()
		{
			MinHeight = 40,
			Padding = new Thickness(14, 10, 7, 7),
			Spacing = 6,
			Children = { text },
		};
		// The -9 margin pulls the button row left; the gear sits in column 0 and a star spacer of
		// at least 8 pushes Done to column 2.
		Grid foot = new() { Margin = new Thickness(-9, 0, 0, 0) };
		foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 8 });
		foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		if (gear is not null) foot.Children.Add(gear);
		Grid.SetColumn(done, 2);
		foot.Children.Add(done);
		stack.Children.Add(foot);
		return stack;
	}

	/// The selected pill's settings group: the show-as and inline rows, then
	/// the move, settings and Done buttons.
	FrameworkElement EditOptions(PopBarEditOptionsLook options, PopBarEditLook edit)
	{
		StackPanel panel = new();
		PopBarEditShowAsLook? show = options.Look;
		if (show is not null)
		{
			// The Icon segment is on only when Value is "icon"; any other Value turns the Name
			// segment on.
			panel.Children.Add(OptionRow(show.Title, null, Segmented(new[]
			{
				("editLookIcon", show.Icon, show.Value == "icon"),
				("editLookName", show.Name, show.Value != "icon"),
			}, 22, ""), false));
		}
		PopBarEditInlineLook? inline = options.Inline;
		if (inline is not null)
		{
			// Divided only when a show-as row sits above, so the hairline falls between the two
			// rows.
			panel.Children.Add(OptionRow(inline.Title, inline.Caption,
				MiniSwitch("editInline", inline.On, inline.Title), show is not null));
		}
		// The first selected chip, if any; with none the key is just ":", and otherwise for
		// example "abc:bar".
		PopBarEditChipLook? chip = edit.Chips.FirstOrDefault(c => c.Selected);
		string key = chip?.Id + ":" + chip?.Place;
		// True whenever editUntitled differs from this key; it is passed on to both text buttons.
		bool untitled = editUntitled != key;
		Grid strip = new()
		{
			Height = 42, Padding = new Thickness(6, 0, 7, 0), ColumnSpacing = 4,
		};
		List<FrameworkElement> sections = new();
		PopBarEditMoveLook? move = options.Move;
		if (move is not null) sections.Add(TextButton("editMove", move.ToBar ? "toLeftLine" : "chevronDown", move.Title, untitled));
		if (options.Settings != "") sections.Add(TextButton("editCommandSettings", "gear", options.Settings, untitled));
		// Each section gets its own auto column in order, move first, then command settings.
		foreach (FrameworkElement section in sections)
		{
			strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Grid.SetColumn(section, strip.ColumnDefinitions.Count - 1);
			strip.Children.Add(section);
		}
		// A star spacer of at least 8 keeps Done in the last column, flush right.
		strip.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1, GridUnitType.Star),
			MinWidth = 8,
		});
		strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid done = DoneButton("editDone", options.Done);
		Grid.SetColumn(done, strip.ColumnDefinitions.Count - 1);
		strip.Children.Add(done);
		// The hairline above the strip appears only when option rows sit above it.
		panel.Children.Add(show is not null || inline is not null ? TopLine(strip, new Thickness(0)) : strip);
		// Keeps the strip, its sections, Done and the key for later use by other code in the view.
		editBottom = (strip, sections, done, key);
		return panel;
	}

	/// A settings row the way the apps draw one: the title and its caption on
	/// the left, the control, a hairline between rows.
	FrameworkElement OptionRow(string title, string? caption, FrameworkElement control, bool divided)
	{
		// Text fills the star column; the control takes an auto column on the right.
		Grid row = new()
		{
			MinHeight = 44, Padding = new Thickness(14, 7, 14, 7), ColumnSpacing = 12,
		};
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		StackPanel text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		TextBlock name = Label(title, 13, FontWeights.Normal, Primary(0.88));
		name.LineHeight = 15.5;
		name.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
		text.Children.Add(name);
		// A null or empty caption adds nothing, leaving the title alone in the stack.
		if (!string.IsNullOrEmpty(caption))
		{
			text.Children.Add(new TextBlock
			{
				Text = caption,
				FontFamily = Text,
				FontSize = 11.5,
				LineHeight = 13.7,
				LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
				Foreground = Secondary(),
				TextWrapping = TextWrapping.Wrap,
				MaxLines = 2,
				TextTrimming = TextTrimming.CharacterEllipsis,
			});
		}
		row.Children.Add(text);
		control.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(control, 1);
		row.Children.Add(control);
		// Divided rows get a top hairline inset 14 on each side.
		return divided ? TopLine(row, new Thickness(14, 0, 14, 0)) : row;
	}
}
