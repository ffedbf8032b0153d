/*
 * Builds the popbar's segmented choice control and the ask panel's send button, result rows and
 * tool cells, and registers each pressable part as a hit spot through AddSpot with its click,
 * choice, context or hover paint. The send button keeps its target colours, enabled state and
 * running tint in fields across builds, so each call compares with the last and either eases or
 * snaps the colours. The segmented thumb is positioned by a ThumbPlacement that waits for the
 * options panel's size change and carries the current buildGen. Dragged and lit cells change their
 * look from the ask state and from the lit and drag fields.
 */
using System;
using System.Linq;
using System.Numerics;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;
using Windows.UI.ViewManagement;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Talvelor.Shell;

/// <summary>
/// The popbar view: segmented choices and the ask panel's send button, rows and cells.
/// Every interactable part is registered as a hit spot.
/// </summary>
internal sealed partial class PopBarView
{
    // ----- build -----

    /// <summary>One segmented choice with a sliding thumb. An optional ink pair overrides the
    /// chosen and dim text brushes.</summary>
    Border Segmented((string, string, bool)[] choices, double height, string tip = "", (Brush Ink, Brush Dim)? ink = null)
    {
        // With no ink pair, the chosen text uses primary at 0.95 alpha and the others at 0.6.
        var (ink0, dim) = ink ?? (Primary(0.95), Primary(0.6));
        var options = new StackPanel { Orientation = Orientation.Horizontal };
        // Holds the last choice flagged as chosen; with none flagged, the thumb stays collapsed.
        InvokeBorder? chosen = null;
        foreach (var (choiceKey, text, isChosen) in choices)
        {
            var face = new TextBlock
            {
                Text = text, FontFamily = Text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = isChosen ? ink0 : dim,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var bounds = Pressable(text);
            bounds.Height = height;
            bounds.MinWidth = 50;
            bounds.Padding = new Thickness(10, 0, 10, 0);
            // Half the height gives a pill shape; height 28 gives radius 14.
            bounds.CornerRadius = new CornerRadius(height / 2);
            bounds.Background = Clear();
            bounds.Child = face;
            // The choice key serves as both the spot id and the click value.
            AddSpot(new Spot(bounds, choiceKey) { Click = choiceKey });
            if (isChosen) chosen = bounds;
            options.Children.Add(bounds);
        }

        // The thumb is left-aligned, so its position and width come from ThumbPlacement rather
        // than from stretching.
        var thumb = new Border
        {
            Height = height, CornerRadius = new CornerRadius(height / 2),
            Background = Primary(0.13), // segmentedThumbBackground is monochrome.
            HorizontalAlignment = HorizontalAlignment.Left, // PLACED by measured cell widths (below), not stretched
            Visibility = chosen != null ? Visibility.Visible : Visibility.Collapsed,
        };
        // The first choice's key, or empty when there are no choices, is passed to the placement
        // as its key.
        var key = choices.Length > 0 ? choices[0].Item1 : "";
        // the thumb is placed on the chosen cell once laid out, gliding from where it was in the last build
        var placement = new ThumbPlacement { chosen = chosen!, options = options, thumb = thumb, view = this, key = key, gen = buildGen };
        options.SizeChanged += placement.OnOptionsSizeChanged;
        // The thumb comes first among the grid's children, so it draws beneath the choice faces.
        var c = new Grid { Children = { thumb, options } };
        // The outer radius adds the 2px padding to the inner one, keeping the curves concentric;
        // height 28 gives 14 inside and 16 outside.
        var outer = new Border
        {
            Padding = new Thickness(2), CornerRadius = new CornerRadius(height / 2 + 2),
            Background = Primary(0.06), // segmentedBackground
            Child = c,
        };
        Tip(outer, tip);
        return outer;
    }

    // The thumb glides in from its offset while its horizontal scale relaxes to 1.
    void SlideThumb(FrameworkElement thumb, double offset, double scale, double ms)
    {
        // The compositor is fetched once for the current thread and cached for later slides.
        compositor ??= Microsoft.UI.Xaml.Media.CompositionTarget.GetCompositorForCurrentThread();
        // Control points (0.25, 0.1) and (0.25, 1) form the standard CSS "ease" curve.
        var spline = compositor.CreateCubicBezierEasingFunction(new Vector2(0.25f, 0.1f), new Vector2(0.25f, 1f));
        var t = compositor.CreateVector3KeyFrameAnimation();
        // The element already sits at its final layout spot, so translation runs from the offset
        // back to zero; an offset of -40 starts 40 pixels left.
        t.InsertKeyFrame(0f, new Vector3((float)offset, 0, 0));
        t.InsertKeyFrame(1f, Vector3.Zero, spline);
        t.Duration = TimeSpan.FromMilliseconds(ms);
        t.Target = "Translation";
        thumb.StartAnimation(t);
        var s = compositor.CreateVector3KeyFrameAnimation();
        // Only X scales, from the given factor back to 1; Y and Z stay at 1.
        s.InsertKeyFrame(0f, new Vector3((float)scale, 1, 1));
        s.InsertKeyFrame(1f, Vector3.One, spline);
        s.Duration = TimeSpan.FromMilliseconds(ms);
        s.Target = "Scale";
        thumb.StartAnimation(s);
    }

    // ----- ask -----

    void AskSendButton(PopBarAskSendLook send)
    {
        // The pair is (fill, arrow): enabled uses a strong primary fill with a near-black arrow in
        // dark mode or a white one in light mode; disabled uses a faint fill and a dimmed arrow.
        var colors = (C(PrimaryArgb(send.Enabled ? 0.9 : 0.08)),
                    C(send.Enabled ? (dark ? PopBarGlyphs.Argb(1, 11, 15, 20) : PopBarGlyphs.Argb(1, 255, 255, 255))
                                    : PrimaryArgb(0.32)));
        // Work only happens when the target colours differ from the last call's; on the first call
        // askSendTo is null, so colours are always applied.
        if (askSendTo is not { } previous || !previous.Equals(colors))
        {
            // Flipping enabled eases the fill and arrow to their new colours; any other change snaps.
            if (askSendTo is not null && askSendEnabled != send.Enabled &&
                new UISettings().AnimationsEnabled)
            {
                // One storyboard holds a colour animation for each of the two brushes.
                var tints = new Storyboard();
                foreach (var (brush, color) in new[] { (askSendFill, colors.Item1), (askSendArrow, colors.Item2) })
                {
                    var tint = new ColorAnimationUsingKeyFrames();
                    // First key PINNED to the current colour.
                    tint.KeyFrames.Add(new DiscreteColorKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = brush.Color });
                    // Each brush reaches its new colour in 120 ms on an ease-out spline.
                    tint.KeyFrames.Add(new SplineColorKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120)), Value = color, KeySpline = Spline(0, 0, 0.58, 1) });
                    Storyboard.SetTarget(tint, brush);
                    Storyboard.SetTargetProperty(tint, "Color");
                    tints.Children.Add(tint);
                }
                // A tint still running from an earlier flip is stopped first, so two storyboards
                // never drive the same brushes.
                askSendTint?.Stop();
                (askSendFill.Color, askSendArrow.Color) = colors;   // settle at once; the brush animates its own local value
                // The storyboard is kept so the next change can stop it.
                askSendTint = tints;
                tints.Begin();
            }
            else
            {
                // The snap path also drops any running tint, so it cannot overwrite the colours
                // just set.
                askSendTint?.Stop();
                askSendTint = null;
                (askSendFill.Color, askSendArrow.Color) = colors;
            }
        }
        // These are stored so the next call can detect a colour change and an enabled flip.
        askSendTo = colors;
        askSendEnabled = send.Enabled;
        // The same brush objects are reused across builds, so a running tint continues on the new
        // content.
        askSend.Background = askSendFill;
        var arrow = Centered(Glyph("arrowUp", 13, askSendArrow, out _), true)!;
        askSend.Child = arrow;
        // An enabled button that is already lit starts at the 0.85 hover opacity, matching what
        // the spot's paint sets.
        askSend.Opacity = send.Enabled && lit.Contains("askSend") ? 0.85 : 1;
        Tip(askSend, send.Tip);
        AutomationProperties.SetName(askSend, send.Tip);

        askSend.Enabled = send.Enabled;

        // Only an enabled send button is a hit spot; hover dims it slightly.
        if (send.Enabled)
        {
            // A disabled button gets no spot, so it neither receives clicks nor dims on hover.
            AddSpot(new Spot(askSend, "askSend") { Click = "askSend", Paint = on => askSend.Opacity = on ? 0.85 : 1 });
        }
    }

    FrameworkElement AskFound(PopBarAskLook ask)
    {
        // With no rows, the empty text is shown without the scroller.
        if (ask.Rows.Count == 0)                               // the empty-state text
            return new Border { Padding = new Thickness(8, 6, 8, 6), Child = new Border { MinHeight = 32, Padding = new Thickness(16, 0, 16, 0), Child = new TextBlock { Text = ask.Empty, FontFamily = Text, FontSize = 13, Foreground = Secondary(), VerticalAlignment = VerticalAlignment.Center } } };
        var column = new StackPanel { Padding = new Thickness(8, 6, 8, 6) };
        foreach (var row in ask.Rows)
        {
            // A row that carries a section gets a 24px heading above it.
            if (row.Section is { } section)
                column.Children.Add(new Border { Height = 24, Padding = new Thickness(8, 0, 8, 0), Child = SectionTitle(section, new Thickness(0), true) });
            column.Children.Add(AskRow(row, ask.Lit));
        }

        // The shared scroller is reused and its content is replaced on each build.
        askScroller.MaxHeight = 300;                // the max-h-[300px] scroll region
        askScroller.Content = column;
        return askScroller;
    }

    FrameworkElement AskRecent(PopBarAskLook ask)
    {
        // Recent rows show in a plain list under one title, with no scroll limit.
        var list = new StackPanel { Spacing = 1, Padding = new Thickness(8, 9, 8, 6) };
        list.Children.Add(SectionTitle(ask.RowsTitle, new Thickness(8, 0, 8, 3)));
        foreach (var row in ask.Rows) list.Children.Add(AskRow(row, ask.Lit));
        return list;
    }

    FrameworkElement AskRow(PopBarAskRowLook row, string highlight)
    {
        // Recent rows are 32 tall with a 12px dim icon; other rows are 30 tall with a 15px icon.
        bool recent = row.Kind == "recent";
        var grid = new Grid
        {
            Height = recent ? 32 : 30, Padding = new Thickness(8, 0, 8, 0),
            ColumnSpacing = 10,
        };
        // The columns are a fixed 16px icon slot, a star label and an auto-sized action.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // An empty icon name leaves column 0 blank while keeping its width.
        if (row.Icon != "")
            grid.Children.Add(Centered(Icon(row.Icon, recent ? 12 : 15, Primary(recent ? 0.4 : 0.88))!, true)!);

        var label = new TextBlock
        {
            FontFamily = Text, FontSize = recent ? 13.5 : 13,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, MaxLines = 1,
            // The label fills the star column, so a long title trims with an ellipsis.
            VerticalAlignment = VerticalAlignment.Center,
        };
        // An invalid match falls back to plain text. For title "Settings" and match [0, 3], the
        // runs are "" dim, "Set" bold and "tings" dim.
        if (row.Match is { Length: 2 } m && m[0] >= 0 && m[1] > 0 && m[0] + m[1] <= row.Title.Length)       // Match: start and length into the row's OWN title
        {
            label.Inlines.Add(new Run { Text = row.Title[..m[0]], Foreground = Primary(0.6) });
            label.Inlines.Add(new Run { Text = row.Title[m[0]..(m[0] + m[1])], Foreground = Primary(1), FontWeight = FontWeights.SemiBold });
            label.Inlines.Add(new Run { Text = row.Title[(m[0] + m[1])..], Foreground = Primary(0.6) });
        }
        else
        {
            label.Text = row.Title;
            label.Foreground = Primary(0.88);
        }
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // An Enter row shows a ↵ keycap instead of its note; a row with neither gets no action.
        FrameworkElement? action = row.Enter
            ? KeyCap("↵")
            : string.IsNullOrEmpty(row.Note) ? null : new TextBlock
            {
                Text = row.Note, FontFamily = Text, FontSize = 11, Foreground = Primary(0.38),
            };
        if (action is not null)
        {
            // The keycap or note centres in the row.
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);
        }
        // The tip reads the title, plus the note when the row shows one.
        var tipText = row.Enter || string.IsNullOrEmpty(row.Note) ? row.Title : $"{row.Title}, {row.Note}";
        // A row with note "2 days" and title "Notes" reads "Notes, 2 days".
        var bounds = Pressable(tipText);
        bounds.Background = Clear();
        // The lit row wears the resting panel fill.
        if (row.Id == highlight)
            bounds.Children.Add(PanelLit(9));
        // The Enter row is the highlighted row.
        if (row.Enter) highlightedRow = bounds;
        // The content grid is added after any lit fill, so it draws on top.
        bounds.Children.Add(grid);
        // Choice carries the row id so the spot can take the choice wash.
        AddSpot(new Spot(bounds, row.Id) { Click = row.Id, Choice = row.Id });
        return bounds;
    }

    FrameworkElement AskTools(PopBarAskLook ask)
    {
        var column = new StackPanel { Padding = new Thickness(8, 9, 8, 8) };
        // The tools row appears only when there are tools, with an 8px gap below.
        if (ask.Tools.Count > 0)
        {
            var row = CellGrid(ask.Tools.Count);
            row.Margin = new Thickness(0, 0, 0, 8);
            for (int i = 0; i < ask.Tools.Count; i++)
                Place(row, AskCell(ask.Tools[i], ask, i, yours: false), i);
            column.Children.Add(row);
        }

        column.Children.Add(SectionTitle(ask.YoursTitle, new Thickness(8, 0, 8, 4)));
        // One extra slot is reserved for the add cell at the end.
        var grid = CellGrid(ask.Yours.Count + 1);
        for (int i = 0; i < ask.Yours.Count; i++)
            Place(grid, AskCell(ask.Yours[i], ask, i, yours: true), i);
        // The add cell goes at index Yours.Count, right after the last user cell.
        Place(grid, AskAdd(ask), ask.Yours.Count);
        // The grid of user cells is kept in yoursGrid.
        yoursGrid = grid;
        column.Children.Add(grid);
        return column;
    }

    static Grid CellGrid(int count)
    {
        var g = new Grid { ColumnSpacing = AskGap, RowSpacing = AskGap };
        for (int i = 0; i < AskColumns; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rows come from ceiling division; with three columns, 7 cells give (7 + 2) / 3 = 3 rows.
        for (int i = 0; i < (count + AskColumns - 1) / AskColumns; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return g;
    }

    static void Place(Grid grid, FrameworkElement cell, int index)
    {
        // Cells fill row by row; with three columns, index 5 lands in row 1, column 2.
        Grid.SetRow(cell, index / AskColumns);
        Grid.SetColumn(cell, index % AskColumns);
        grid.Children.Add(cell);
    }

    FrameworkElement AskCell(PopBarAskCellLook cell, PopBarAskLook ask, int index, bool yours)
    {
        // Only user cells can be dragged, either because ask.Dragging names this one or because a
        // live drag with a grab holds its id.
        bool dragged = yours && (cell.Id == ask.Dragging || (drag is { Grab: not null } d && d.Id == cell.Id));
        // A dragged cell never also shows the search highlight.
        bool searched = !dragged && cell.Id == ask.Lit;
        var border = Pressable(cell.Title);
        border.Height = AskCellHeight;
        border.Background = Clear();

        if (dragged)
        {
            // The grabbed cell gets a lifted fill with a shade, rises above its siblings and
            // follows the drag.
            var moved = new Shapes.Rectangle { RadiusX = 9, RadiusY = 9 };
            moved.Fill = Primary(0.12);
            moved.IsHitTestVisible = false;
            // The shade is added before the fill, so it renders underneath it.
            border.Children.Add(LiftShade(moved, moved.GetAlphaMask()));
            border.Children.Add(moved);
            // Z-index 10 raises the cell above its siblings while it follows the drag.
            Canvas.SetZIndex(border, 10);
            border.RenderTransform = new TranslateTransform();
            // The transform and the stored liftedCell are what MoveLifted positions for this
            // index.
            liftedCell = border;
            MoveLifted(index);
        }
        else if (searched)
        {
            border.Children.Add(PanelLit(9));
        }

        var content = new Grid
        {
            Padding = new Thickness(10, 0, 10, 0),
            ColumnSpacing = 8,
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (cell.Icon != "")
            content.Children.Add(Centered(Icon(cell.Icon, 15, Primary(1))!, true)!);
        // The label brightens to 0.95 when searched or dragged and has no width cap.
        var label = Label(cell.Title, 13, FontWeights.Normal, Primary(searched || dragged ? 0.95 : 0.8), double.PositiveInfinity);
        if (dragged)
        {
            // The grabbed cell's label casts the lift's shade as well.
            var shade = LiftShade(label, label.GetAlphaMask());
            shade.VerticalAlignment = VerticalAlignment.Center;
            // The shade tracks the label's laid-out height so the two stay aligned.
            label.SizeChanged += (_, e) => shade.Height = e.NewSize.Height;
            Grid.SetColumn(shade, 1);
            content.Children.Add(shade);
        }
        Grid.SetColumn(label, 1);
        content.Children.Add(label);

        InvokeBorder? remove = null;
        // Only resting user cells get a remove chip.
        if (yours && !dragged)
        {
            remove = Pressable(ask.RemoveTip);
            remove.Width = 16; remove.Height = 16;
            remove.CornerRadius = new CornerRadius(8);
            remove.Background = Primary(0.1);
            remove.Child = Centered(Glyph("x", 8, Primary(0.6), out _), true)!;
            remove.VerticalAlignment = VerticalAlignment.Center;
            // The chip starts visible when the cell is already lit, so a rebuild keeps it showing.
            remove.Visibility = lit.Contains(cell.Id) ? Visibility.Visible : Visibility.Collapsed;
            Tip(remove, ask.RemoveTip);
            Grid.SetColumn(remove, 2);
            content.Children.Add(remove);
            // The "|remove" suffix keeps this spot apart from the cell's own spot, while the click
            // still reports the cell id with the part "remove".
            AddSpot(new Spot(remove, cell.Id + "|remove") { Click = cell.Id, Part = "remove" });
        }

        border.Children.Add(content);
        Tip(border, cell.Title);
        // Only user cells set Context, and hover paint shows or hides the remove chip when one
        // exists.
        AddSpot(new Spot(border, cell.Id)
        {
            Click = cell.Id,
            Choice = dragged ? null : cell.Id,   // the grabbed cell takes no choice wash
            Context = yours ? cell.Id : null,
            // Hover shows the remove chip.
            Paint = shown => { if (remove is not null) remove.Visibility = shown ? Visibility.Visible : Visibility.Collapsed; },
        });
        return border;
    }
}
