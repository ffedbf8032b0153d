/*
 * Builds and repaints the smart bar's row controls, the prompts panel with its group tabs and
 * prompt rows, the empty-view switch segments, and the context chips. Each builder wires pointer
 * handlers that write a hover field (hovered, tabHovered, promptHovered, switchHovered,
 * hoveredChip) and then call a matching painter. The painter works out fill, stroke and text tone
 * from that field and from the selection held in look. Taps and ButtonBox or InvokeBorder actions
 * are forwarded to bar with this view's id plus the item's index, mode or context id.
 * RenderPrompts drives the prompts panel: it rebuilds tabs only when the groups list object
 * changes, refills rows only when the shown group changes, and then repaints every tab and row.
 */
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    /// <summary>The dot for the most important thing about a run — approval and question
    /// keep their amber, the others use the system palette. </summary>
    private FrameworkElement? RunStatusDot(string status)
    {
        // Approval gets a 12-pixel amber shield instead of a dot. It is made hit-testable so that
        // its tooltip can appear on hover.
        if (status == "approval")
        {
            const double DotSize = 12;
            var shield = IslandView.ShieldGlyph(true, SystemOrange(0.9), DotSize, 2);
            shield.Margin = new Thickness(2, 0, 0, 0);
            shield.VerticalAlignment = VerticalAlignment.Center;
            shield.IsHitTestVisible = true;
            return Tipped(shield, Word("Waiting for approval"));
        }
        if (status == "question")
        {
            // Question uses a plain amber dot at 0.8 opacity, stronger than the 0.55 of the
            // generic waiting dot, and carries both a tooltip and an accessible name.
            var dot = new Ellipse { Width = 7, Height = 7, Fill = SystemOrange(0.8) };
            dot.Margin = new Thickness(2, 0, 0, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            return Tipped(dot, Word("Waiting for your answer"));
        }
        // The remaining statuses map to a brush. Any status not listed, including an empty string,
        // gives null, so the method returns no element and callers must cope with a missing dot.
        SolidColorBrush? brush = status switch
        {
            "unread" => Themed(SystemBlueDark(0.7), SystemBlueLight(0.7)),
            "running" => SystemGreen(0.75),
            "failed" => SystemRed(0.55),
            "waiting" => SystemOrange(0.55),
            _ => null,
        };
        if (brush == null) return null;
        // A thin 12% ink outline surrounds the status colour.
        var statusDot = new Ellipse { Width = 7, Height = 7, Fill = brush, Stroke = Ink(0.12), StrokeThickness = 1 };
        statusDot.Margin = new Thickness(2, 0, 0, 0);
        statusDot.VerticalAlignment = VerticalAlignment.Center;
        // These dots get an accessible name but no tooltip. Only unread, running, failed and
        // waiting get this far, so the default arm names the waiting dot.
        AutomationProperties.SetName(statusDot, Word(status switch { "unread" => "Unread", "running" => "Running", "failed" => "Failed", _ => "Waiting for input" }));
        return statusDot;
    }

    /// <summary>
    /// Uses one string as both the tooltip and the screen-reader name, and returns the element so
    /// callers can build and return it in a single expression.
    /// </summary>
    private static FrameworkElement Tipped(FrameworkElement element, string tip)
    {
        ToolTipService.SetToolTip(element, tip);
        AutomationProperties.SetName(element, tip);
        return element;
    }

    /// <summary>
    /// Builds the row's actions button behind a 1-pixel divider. The panel starts collapsed, and
    /// PaintRow shows it only while its row is hovered.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.StackPanel RowMore(int index)
    {
        var dots = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = BarKeycap, Height = BarKeycap, CornerRadius = new CornerRadius(11), BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.OuterBorderEdge, Background = controlFill,
            BorderBrush = controlStroke, Child = Centered(IslandView.Lucide(MarkRowMore, 15.5, 4.58, foreground)),
        };
        // Entering the button claims hover for its row, so the row stays highlighted and the
        // button stays visible while the pointer is on it. Leaving sets hover to -1 and repaints.
        dots.PointerEntered += delegate { hovered = index; PaintRow(index); };
        Leaves(dots, delegate { hovered = -1; PaintRow(index); });
        // A tap and the ButtonBox action both ask bar for the actions of this row, keyed by id and
        // index.
        dots.Tapped += delegate { bar.RowMore(id, index); };
        ToolTipService.SetToolTip(dots, Word("Actions"));
        var hit = new ButtonBox(delegate { bar.RowMore(id, index); }) { VerticalAlignment = VerticalAlignment.Center };
        hit.Children.Add(dots);
        AutomationProperties.SetName(hit, Word("Row Actions"));
        return new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Children =
            {
                new Microsoft.UI.Xaml.Controls.Border { Width = 1, Height = 12, Background = muted, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center },
                hit,
            },
        };
    }

    /// <summary>
    /// Builds the row's settings gear. It is collapsed until PaintRow shows it while the row is
    /// hovered.
    /// </summary>
    private ButtonBox RowGear(string tip, int index)
    {
        var gear = IslandView.Lucide(ActionGear, 16, 1.8, muted);
        // Reaches into the Lucide element's Canvas for its first Path so the hover handlers can
        // recolour the stroke directly. The cast throws if the glyph is not a Canvas whose first
        // child is a Path.
        var glyph = (Microsoft.UI.Xaml.Shapes.Path)((Microsoft.UI.Xaml.Controls.Canvas)gear.Child).Children[0];
        var face = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = BarKeycap, Height = BarKeycap, CornerRadius = new CornerRadius(BarKeycap * 0.3),
            Background = clear, Child = Centered(gear),
        };
        face.PointerEntered += delegate { face.Background = Ink(0.08); glyph.Stroke = foreground; };
        Leaves(face, delegate { face.Background = clear; glyph.Stroke = muted; });
        // Marking the tap as handled stops it from bubbling to ancestor elements, so only the
        // settings action runs.
        face.Tapped += (_, e) => { e.Handled = true; bar.RowSettings(id, index); };
        ToolTipService.SetToolTip(face, tip);
        var hit = new ButtonBox(delegate { bar.RowSettings(id, index); })
        {
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
            Children = { face },
        };
        AutomationProperties.SetName(hit, tip);
        return hit;
    }

    /// <summary>
    /// Repaints one row from hovered and from the selection in look. An out-of-range index is
    /// ignored, and rowMores and rowGears may be shorter than rows or hold null slots.
    /// </summary>
    private void PaintRow(int index)
    {
        if (index < 0 || index >= rows.Count) return;
        var background = rows[index];
        PaintTrail(index, index == look?.Selected);
        if (index < rowMores.Count && rowMores[index] != null) rowMores[index]!.Visibility = Shows(index == hovered);
        if (index < rowGears.Count && rowGears[index] is var gear && gear != null)
        {
            gear.Value.Item1.Visibility = Shows(index == hovered);
            // On hover the gear takes the place of the tuple's second element, which fades from
            // 0.9 to fully transparent while the gear shows.
            if (gear.Value.Item2 != null) gear.Value.Item2.Opacity = index == hovered ? 0 : 0.9;
        }
        // The hover fill applies only to an unselected row. When look is null, index ==
        // look?.Selected is false, so no row counts as selected.
        background.Background = index == hovered && index != look?.Selected ? rowHovered : clear;
    }

    /// <summary>Paint everything the prompts view owns: the spinner against content, the
    /// group tabs, and the prompt rows. </summary>
    private void RenderPrompts(SmartBarPrompts? prompts, SmartBarPrompts? was)
    {
        bool loading = prompts?.Loading == true;
        // The spinner and the scroller swap visibility only when the loading state actually flips.
        // A null prompts counts as not loading.
        if (promptsLoading.IsActive != loading)
        {
            promptsLoading.IsActive = loading;
            ((FrameworkElement)promptsLoading.Parent).Visibility = Shows(loading);
            promptScroller.Visibility = Shows(!loading);
        }
        if (prompts == null) return;
        // A null was marks the first render that has prompts, and that render arms the hover gate.
        if (was == null) ArmHoverGate();
        // Tabs are rebuilt only when Groups is a different list object, so changing items inside
        // the same list does not rebuild them. Resetting shownGroup to -1 forces the group check
        // below to refill the rows.
        if (!ReferenceEquals(prompts.Groups, shownGroups))
        {
            shownGroups = prompts.Groups;
            shownGroup = -1;
            tabHovered = -1;
            promptTabs.Children.Clear();
            tabViews.Clear();
            for (int index = 0; index < prompts.Groups.Count; index++)
            {
                var tab = PromptTab(prompts.Groups[index], index);
                tabViews.Add(tab);
                promptTabs.Children.Add(tab);
            }
            // Groups gone (panel cleared): empty the rows as well.
            if (prompts.Groups.Count == 0) FillPrompts([]);
        }
        // Example: after a rebuild to three groups with Group 1, shownGroup is -1, so the rows
        // fill from group 1 and tab 1 scrolls into view. A later render with Group still at 1
        // skips this step. A Group not below the group count is ignored.
        if (prompts.Group != shownGroup && prompts.Group < prompts.Groups.Count)
        {
            shownGroup = prompts.Group;
            FillPrompts(prompts.Groups[shownGroup].Prompts);
            tabViews[shownGroup].StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        }
        // Every tab and row is repainted on each render, because selection and hover live in look
        // and in the hover fields rather than in the elements.
        for (int index = 0; index < tabViews.Count; index++) PaintTab(index);
        for (int index = 0; index < promptRows.Count; index++) PaintPrompt(index);
        // The selected row scrolls into view only when the selection changed since was, which
        // includes the first render, where was is null.
        if (prompts.Selected >= 0 && prompts.Selected < promptRows.Count && was?.Selected != prompts.Selected)
            promptRows[prompts.Selected].StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    /// <summary>Fill the prompt rows for a group, resetting hover and scroll. </summary>
    private void FillPrompts(IReadOnlyList<string> prompts)
    {
        promptList.Children.Clear();
        promptRows.Clear();
        promptHovered = -1;
        // Rebuilding the rows resets hover and arms the hover gate again, so stale hover from the
        // old rows is dropped.
        ArmHoverGate();
        for (int index = 0; index < prompts.Count; index++)
        {
            // Dividers go only between rows. For n prompts, promptList holds 2n-1 children while
            // promptRows holds just the n rows, so promptRows indices equal prompt indices.
            if (index > 0)
                promptList.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    Height = 0.5, Background = PlainInk(0.1), Margin = new Thickness(20, 0, 20, 0),
                });
            var row = PromptRow(prompts[index], index);
            promptRows.Add(row);
            promptList.Children.Add(row);
        }
        // Scrolls back to the top without animation so that a newly chosen group starts at its
        // first prompt.
        promptScroller.ChangeView(null, 0, null, disableAnimation: true);
    }

    private InvokeBorder PromptTab(SmartBarPromptGroup group, int index)
    {
        var content = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6,
        };
        string glyph = SmartBar.Glyph("sf:" + group.Icon);
        // Icon choice works in order: a ContextSymbols symbol when it knows the name, otherwise a
        // Fluent font glyph looked up with the sf: prefix, otherwise no icon and the tab shows
        // only its name.
        if (ContextSymbols.Has(group.Icon))
            content.Children.Add(ContextSymbols.InRow(group.Icon, 13, 16, tabForeground));
        else if (!string.IsNullOrEmpty(glyph))
            content.Children.Add(new FontIcon
            {
                Glyph = glyph, FontFamily = Fluent, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            });
        content.Children.Add(new TextBlock
        {
            Text = group.Name, FontSize = 14, LineHeight = 16.7,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Keyboard or automation invoke and a tap both select this group through bar.PromptGroup.
        var tab = new InvokeBorder(delegate { bar.PromptGroup(id, index); }, role: InvokeBorder.Role.Button)
        {
            Child = content, Padding = new Thickness(15.5, 7.5, 15.5, 7.5), CornerRadius = new CornerRadius(13),
            BorderThickness = IslandView.CrystalEdge, Tag = "button",
        };
        AutomationProperties.SetName(tab, group.Name);
        tab.PointerEntered += delegate { tabHovered = index; RefreshTabs(); };
        // The move handler restores hover if tabHovered no longer points at this tab while the
        // pointer is still moving over it.
        tab.PointerMoved += delegate { if (tabHovered != index) SetIndex(ref tabHovered, index, RefreshTabs); };
        // Leaving clears hover only if this tab still owns it, so leaving one tab cannot erase
        // hover already taken by the next tab.
        Leaves(tab, delegate { if (tabHovered == index) { tabHovered = -1; RefreshTabs(); } });
        tab.Tapped += delegate { bar.PromptGroup(id, index); };
        return tab;
    }

    private void PaintTab(int index)
    {
        if (index < 0 || index >= tabViews.Count) return;
        var tab = tabViews[index];
        bool selected = index == look?.Prompts?.Group;
        // Precedence runs selected, then hovered, then resting, so a hovered selected tab keeps
        // its active look.
        tab.Background = selected ? activeFill : index == tabHovered ? controlHoverFill : controlFill;
        tab.BorderBrush = selected ? activeStroke : index == tabHovered ? controlHoverStroke : controlStroke;
        if (tab.Child is not Microsoft.UI.Xaml.Controls.StackPanel content) return;
        var tone = selected ? tabSelected : tabForeground;
        // Tints each child by its kind so that the icon, the symbol and the label share one tone.
        foreach (var child in content.Children)
        {
            if (child is FontIcon icon) icon.Foreground = tone;
            else if (child is Microsoft.UI.Xaml.Controls.Viewbox symbol) ContextSymbols.Paint(symbol, tone);
            else if (child is TextBlock text) text.Foreground = tone;
        }
    }

    private InvokeBorder PromptRow(string prompt, int index)
    {
        var row = new InvokeBorder(delegate { bar.PromptClick(id, index); }, role: InvokeBorder.Role.Button)
        {
            Child = new TextBlock
            {
                Text = prompt, FontSize = 15, LineHeight = 17.9, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
            },
            Padding = new Thickness(9.5, 13.5, 9.5, 13.5), Margin = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(12), BorderThickness = IslandView.CrystalEdge, Tag = "button",
        };
        AutomationProperties.SetName(row, prompt);
        row.PointerEntered += delegate { promptHovered = index; PaintPrompt(index); };
        // As with tabs, moving over a row reclaims hover if another row took it, and leaving
        // clears hover only when this row still owns it.
        row.PointerMoved += delegate { if (promptHovered != index) { promptHovered = index; PaintPrompt(index); } };
        Leaves(row, delegate { if (promptHovered == index) { promptHovered = -1; PaintPrompt(index); } });
        row.Tapped += delegate { bar.PromptClick(id, index); };
        return row;
    }

    private void PaintPrompt(int index)
    {
        if (index < 0 || index >= promptRows.Count) return;
        var row = promptRows[index];
        bool selected = index == look?.Prompts?.Selected;
        // Unlike tabs, rows are fully clear at rest. Only the selected row's text takes the full
        // foreground; the rest stays muted.
        row.Background = selected ? activeFill : index == promptHovered ? controlHoverFill : clear;
        row.BorderBrush = selected ? activeStroke : index == promptHovered ? controlHoverStroke : clear;
        if (row.Child is TextBlock text) text.Foreground = selected ? foreground : muted;
    }

    /// <summary>One gauge segment, carrying its command. </summary>
    private InvokeBorder SwitchTab(string title, string mode)
    {
        var text = new TextBlock { FontSize = 10.5 };
        var tab = new InvokeBorder(delegate { bar.SwitchEmptyView(id, mode); }, role: InvokeBorder.Role.Button)
        {
            Child = text, Padding = new Thickness(8.5, 2.5, 8.5, 2.5),
            CornerRadius = new CornerRadius(10), BorderThickness = IslandView.CrystalEdge, Tag = "button",
        };
        // The segment text is set through Label's callback rather than assigned directly.
        Label(title, value => text.Text = value);
        tab.PointerEntered += delegate { switchHovered = mode; RefreshSwitch(); };
        // switchHovered holds the hovered mode string, and null means no segment is hovered.
        tab.PointerMoved += delegate { if (switchHovered != mode) SetValue(ref switchHovered, mode, RefreshSwitch); };
        Leaves(tab, delegate { if (switchHovered == mode) { switchHovered = null; RefreshSwitch(); } });
        tab.Tapped += delegate { bar.SwitchEmptyView(id, mode); };
        return tab;
    }

    /// <summary>Paint one segment: a hover face on an unselected one, the thumb's face for
    /// the selected one, and its text. </summary>
    private void PaintSwitch(InvokeBorder tab, string mode)
    {
        bool selected = look?.EmptyView == mode;
        bool hovered = switchHovered == mode;
        // Only an unselected segment draws a hover face on itself. The selected segment stays
        // clear.
        tab.Background = hovered && !selected ? controlHoverFill : clear;
        tab.BorderBrush = hovered && !selected ? controlHoverStroke : clear;
        // The selected segment's face is drawn on the shared switchThumb, which takes the hover
        // colours when that segment is hovered. Only the selected segment writes to the thumb.
        if (selected)
        {
            switchThumb.Background = hovered ? controlHoverFill : controlFill;
            switchThumb.BorderBrush = hovered ? controlHoverStroke : controlStroke;
        }
        if (tab.Child is TextBlock text)
        {
            text.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium;
            text.Foreground = selected ? switchSelected : switchMuted;
        }
    }

    private Grid ContextChip(SmartBarContext context)
    {
        var content = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 7, Margin = new Thickness(1),
            Padding = new Thickness(7, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only the loading and failed badges get an emblem over the icon. Any other badge value
        // shows the plain icon.
        bool emblem = context.Badge is "loading" or "failed";
        content.Children.Add(emblem
            ? ContextSymbols.Badged(ChipIcon(context.Icon), context.Badge, Themed(Rgb(0.9, 44, 47, 56), Rgb(0.92, 244, 246, 250)), PlainInk(1))
            : ChipIcon(context.Icon));
        // A fixed 123-pixel text column makes the title and subtitle trim to one line with an
        // ellipsis instead of widening the 168-pixel chip.
        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Width = 123 };
        body.Children.Add(new TextBlock
        {
            Text = context.Title, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Ink(0.92),
            MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        });
        body.Children.Add(new TextBlock
        {
            Text = context.Subtitle, FontSize = 8.5, FontWeight = FontWeights.Medium, Foreground = Ink(0.48),
            MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        });
        content.Children.Add(body);
        // The remove tag floats past the chip's top-right corner.
        var tag = new Grid
        {
            Width = 13, Height = 13, CornerRadius = new CornerRadius(6.5),
            BorderThickness = new Thickness(1), BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.OuterBorderEdge,
            BorderBrush = White(0.2), Background = Solid(128, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -4, -4, 0),
        };
        // ChipFace wraps content and tag in the chip's visual face and returns the hover value
        // that the spring below animates.
        var face = ChipFace(content, tag, out var hover);
        tag.Children.Add(Centered(IslandView.Lucide(MarkChipX, 8.6, 2.8, White(0.86))));
        // Tapping the corner tag asks bar to remove this context by its id.
        tag.Tapped += delegate { bar.RemoveContext(id, context.Id); };
        ToolTipService.SetToolTip(tag, Word("Remove"));
        // The chip's action and its tap both ask bar to preview this context.
        var chipBox = new ButtonBox(delegate { bar.PreviewContext(id, context.Id); })
        {
            Width = 168, Height = 32, Tag = "button", Background = clear,
        };
        chipBox.Children.Add(face);
        chipBox.Children.Add(tag);
        AutomationProperties.SetName(chipBox, context.Title);
        chipBox.Tapped += (_, e) => { e.Handled = true; bar.PreviewContext(id, context.Id); };
        // Registers the box under the context id, replacing any earlier box stored for the same
        // id.
        chipBoxes[context.Id] = chipBox;
        ChipDrag(chipBox, context.Drag);
        // Hover grows the chip on its spring; leaving shrinks it back.
        bool over = false;
        void grow()
        {
            // hoveredChip records which chip owns hover. grow springs hover toward 1, and release
            // springs it back to 0 with the same response and damping.
            hoveredChip = context.Id;
            over = true;
            Spring.Set(hover, new Spring(ChipSpringResponse, ChipSpringDamping), 1);
        }
        void release()
        {
            // Release clears hoveredChip only if this chip owns it, so it cannot erase hover that
            // another chip has taken.
            if (hoveredChip == context.Id) hoveredChip = null;
            over = false;
            Spring.Set(hover, new Spring(ChipSpringResponse, ChipSpringDamping), 0);
        }
        chipBox.PointerEntered += delegate { grow(); };
        // The move handler grows the chip only when no chip owns hover, the cursor is really over
        // this box, and HoverAllowed passes. This lets hover resume when the pointer moves within
        // a chip that has not claimed it.
        chipBox.PointerMoved += delegate { if (CursorOver(chipBox) && HoverAllowed() && hoveredChip == null) grow(); };
        Leaves(chipBox, release);
        return chipBox;
    }
}
