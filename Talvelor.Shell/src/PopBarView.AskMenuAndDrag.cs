using System.Numerics;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    /// <summary>The "add" cell under the user's actions: a plus glyph and its title, lit when hovered.</summary>
    private FrameworkElement AskAdd(PopBarAskLook ask)
    {
        var lit = ask.Lit == ask.Add.Id;
        var cell = Pressable(ask.Add.Title, null, InvokeBorder.Role.Button);
        cell.Height = AskCellHeight;
        cell.Background = Clear();
        if (lit) cell.Children.Add(PanelLit(9d));
        var row = new Grid { Padding = new Thickness(10, 0, 10, 0), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tint = Primary(lit ? 0.85 : 0.5);
        row.Children.Add(Centered(Glyph("plus", 12, tint, out _), true));
        var title = Label(ask.Add.Title, 13, FontWeights.Normal, tint, double.PositiveInfinity);
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        cell.Children.Add(row);
        Tip(cell, ask.Add.Tip);
        AddSpot(new Spot(cell, ask.Add.Id) { Click = ask.Add.Id, Choice = ask.Add.Id });
        return cell;
    }

    /// <summary>The action menu card: dividers, section titles and items in the shared scroller.</summary>
    private Border AskMenu(PopBarAskMenuLook menu, double panelWidth)
    {
        var list = new StackPanel { Padding = new Thickness(5) };
        foreach (var entry in menu.Entries)
        {
            switch (entry.Kind)
            {
                case "divider":
                    list.Children.Add(HLine(new Thickness(6, 5, 6, 5), 0.08));
                    break;
                case "section":
                    list.Children.Add(SectionTitle(entry.Title, new Thickness(8, 6, 8, 2)));
                    break;
                default:
                    list.Children.Add(MenuItem(entry, menu.Checks, entry.Id == menu.Lit));
                    break;
            }
        }
        askMenuScroller.MaxHeight = menu.MaxHeight - 2d;
        askMenuScroller.Content = new Container(AutomationControlType.Menu, true) { Children = { list } };
        var card = new Border
        {
            MinWidth = menu.MinWidth,
            MaxWidth = panelWidth - 12d,
            CornerRadius = new CornerRadius(10),
            Background = Brush(dark ? PopBarGlyphs.Argb(1d, 44, 44, 48) : PopBarGlyphs.Argb(1d, 252, 252, 253)),
            BorderBrush = dark ? White(0.12) : Brush(PopBarGlyphs.Argb(0.1, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 24),
            Child = askMenuScroller,
        };
        AddSpot(new Spot(card, "askMenu") { Hover = "askMenu" });
        return card;
    }

    /// <summary>Keeps the action menu inside the panel (6px from its edges) and grows the panel to hold it.
    /// Returns whether its place or the panel's least height changed.</summary>
    private bool PlaceAskMenu()
    {
        if (askMenu is null || look?.Ask?.Menu is not { } menu) return false;
        var left = Math.Max(6d, Math.Min(menu.X, askPanel.Width - askMenu.ActualWidth - 6d));
        var least = menu.Y + askMenu.ActualHeight + 6d;
        var changed = Canvas.GetLeft(askMenu) != left || askPanel.MinHeight != least;
        Canvas.SetLeft(askMenu, left);
        askPanel.MinHeight = least;
        return changed;
    }

    private TextBlock SectionTitle(string text, Thickness padding, bool bottom = false) => new()
    {
        Text = text,
        FontFamily = Text,
        FontSize = 11.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Secondary(),
        Padding = padding,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top,
    };

    /// <summary>A hit-test-free canvas carrying a soft drop shadow masked by <paramref name="mask"/>,
    /// sized to follow <paramref name="source"/>.</summary>
    private Canvas LiftShade(FrameworkElement source, Microsoft.UI.Composition.CompositionBrush mask)
    {
        compositor ??= Microsoft.UI.Xaml.Media.CompositionTarget.GetCompositorForCurrentThread();
        var shade = compositor.CreateDropShadow();
        shade.Color = Color.FromArgb(255, 0, 0, 0);
        shade.BlurRadius = 12f;
        shade.Opacity = 0.22f;
        shade.Offset = new Vector3(0, 2, 0);
        shade.Mask = mask;
        var sprite = compositor.CreateSpriteVisual();
        sprite.Shadow = shade;
        var host = new Canvas { IsHitTestVisible = false };
        ElementCompositionPreview.SetElementChildVisual(host, sprite);
        source.SizeChanged += (_, e) => sprite.Size = new Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
        return host;
    }

    /// <summary>The hover wash behind a lit cell; remembered as the panel's lit line.</summary>
    private Border PanelLit(double radius) => panelLight = new Border
    {
        Background = Primary(dark ? 0.085 : 0.07),
        CornerRadius = new CornerRadius(radius),
    };

    /// <summary>Records the mode being built and returns whether the window should reshape:
    /// always, unless both this and the previous build are the plain bar.</summary>
    public bool Shaping()
    {
        var mode = look?.Mode ?? "bar";
        var changed = mode != "bar" || sizedMode != "bar";
        sizedMode = mode;
        return changed;
    }

    /// <summary>The lit line's frame and its enclosing ScrollViewer: inside a scroller the frame is in
    /// the scroller's content coordinates (its offsets added), otherwise in root coordinates with a
    /// null scroller. Null while the line isn't laid out.</summary>
    private (ScrollViewer?, Windows.Foundation.Rect)? LitFrame()
    {
        if (panelLight?.XamlRoot is null || panelLight.ActualWidth <= 0 || panelLight.ActualHeight <= 0) return null;
        DependencyObject? ancestor = VisualTreeHelper.GetParent(panelLight);
        while (ancestor is not null && ancestor is not ScrollViewer) ancestor = VisualTreeHelper.GetParent(ancestor);
        var scroller = ancestor as ScrollViewer;
        var frame = panelLight.TransformToVisual(scroller ?? root).TransformBounds(new Windows.Foundation.Rect(0, 0, panelLight.ActualWidth, panelLight.ActualHeight));
        return (scroller, scroller is null ? frame : new Windows.Foundation.Rect(frame.X + scroller.HorizontalOffset, frame.Y + scroller.VerticalOffset, frame.Width, frame.Height));
    }

    //Tweens the lit line from its previous frame to its new one when both lie in the same scroller:
    //the line is wrapped in a Canvas in its own slot, offset back to where it was, and eased to rest
    //over 180 ms.
    private void SlideLit((ScrollViewer?, Windows.Foundation.Rect)? from)
    {
        if (panelLight is null || from is not var (fromScroller, fromFrame) || LitFrame() is not var (toScroller, toFrame) || fromScroller != toScroller) return;
        if (Math.Abs(fromFrame.X - toFrame.X) < 0.5 && Math.Abs(fromFrame.Y - toFrame.Y) < 0.5 && Math.Abs(fromFrame.Width - toFrame.Width) < 0.5 && Math.Abs(fromFrame.Height - toFrame.Height) < 0.5) return;
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled) return;  //no sliding when animations are turned off
        var line = panelLight;
        if (VisualTreeHelper.GetParent(line) is not Panel host) return;
        var slot = host.Children.IndexOf(line);
        host.Children.RemoveAt(slot);                                              //the line moves into a Canvas
        host.Children.Insert(slot, new Microsoft.UI.Xaml.Controls.Canvas           //that takes its slot
        { Children = { line } });
        var glide = new Microsoft.UI.Xaml.Media.TranslateTransform();
        line.RenderTransform = glide;
        var run = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        var ease = new Microsoft.UI.Xaml.Media.Animation.QuarticEase { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut };
        foreach (var (target, property, easeFrom, easeTo) in new (DependencyObject, string, double, double)[]
        {
            (glide, "X", fromFrame.X - toFrame.X, 0), (glide, "Y", fromFrame.Y - toFrame.Y, 0),  //undo the jump, settle to 0
            (line, "Width", fromFrame.Width, toFrame.Width), (line, "Height", fromFrame.Height, toFrame.Height),
        })
        {
            var tween = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            { From = easeFrom, To = easeTo, Duration = TimeSpan.FromMilliseconds(LitSlideMs), EasingFunction = ease, EnableDependentAnimation = true };  //Width/Height are dependent animations
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(tween, target);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(tween, property);
            run.Children.Add(tween);
        }
        run.Begin();
    }

    //The yours drag model: cell N sits at (N%3)·(width+2), (N/3)·32 with width =
    //(panel width − 16px padding − 4px spacing) / 3.
    private double CellWidth() => ((look?.Ask?.Width ?? 480d) - 16d - 4d) / AskColumns;
    private static Windows.Foundation.Point Origin(int index, double width) => new(index % AskColumns * (width + AskGap), index / AskColumns * 32d);
    private static int IndexAt(Windows.Foundation.Point at, int count, double width)
    {
        var column = Math.Clamp((int)Math.Floor(at.X / (width + AskGap)), 0, 2);
        var row = Math.Max((int)Math.Floor(at.Y / 32d), 0);
        return Math.Min(row * AskColumns + column, count - 1);
    }

    /// <summary>Sets the lifted cell's translation so it follows the cursor from its grid slot.</summary>
    private void MoveLifted(int index)
    {
        if (liftedCell?.RenderTransform is not Microsoft.UI.Xaml.Media.TranslateTransform glide || drag?.Grab is not { } grab) return;
        var origin = Origin(index, CellWidth());
        glide.X = drag.At.X - grab.X - origin.X;
        glide.Y = drag.At.Y - grab.Y - origin.Y;
    }

    private void Drag(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (drag is null || yoursGrid is null || look?.Ask is not { } ask) return;
        var index = ask.Yours.FindIndex(cell => cell.Id == drag.Id);
        if (index < 0) { drag = null; return; }
        var drawn = e.GetCurrentPoint(yoursGrid).Position;
        var width = CellWidth();
        var picked = false;
        if (drag.Grab is null)
        {
            if (Math.Abs(drawn.X - drag.Start.X) < 3d && Math.Abs(drawn.Y - drag.Start.Y) < 3d) return;  //3px pick slack
            var origin = Origin(index, width);
            drag.Grab = new Windows.Foundation.Point(drag.Start.X - origin.X, drag.Start.Y - origin.Y);
            root.CapturePointer(e.Pointer);             //the drag keeps feeding when the cursor wanders off the bar
            pressed = null;                             //the grab clears the press echo
            picked = true;
        }
        drag.At = drawn;
        MoveLifted(index);
        var moved = new Windows.Foundation.Point(drawn.X - drag.Grab.Value.X + width / 2d, drawn.Y - drag.Grab.Value.Y + 15d);  //the held point's center
        var target = IndexAt(moved, ask.Yours.Count, width);
        if (picked || (target != index && target != drag.Sent))     //a new slot is sent once
        {
            drag.Sent = target;
            Send(PopBarAction.Drag(drag.Id, target));
        }
    }

    private void EndDrag()
    {
        if (drag is { Grab: not null } finished)        //a lifted cell drops where it stands
        {
            drag = null;
            Send(PopBarAction.Drop(finished.Id));
        }
    }

    private void BuildEdit(PopBarEditLook edit, bool vertical)
    {
        var chipList = new StackPanel
        {
            Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = 4,
        };
        if (!vertical) { chipList.VerticalAlignment = VerticalAlignment.Center; chipList.HorizontalAlignment = HorizontalAlignment.Left; }
        for (var index = 0; index < edit.Chips.Count; index++)
        {
            if (edit.Mark != null && index == edit.Shown) chipList.Children.Add(EditMark(edit.Mark));
            chipList.Children.Add(EditChip(edit.Chips[index], edit, vertical));
        }
        if (edit.Mark != null && edit.Shown >= edit.Chips.Count)
        {
            var mark = EditMark(edit.Mark);
            mark.Margin = new Thickness(0, 0, 4, 0);
            chipList.Children.Add(mark);
        }
        editList = chipList;

        //vertical: the list scroller, at most 400 high; horizontal: the chip scroller, at most 800 wide.
        ScrollViewer scroller;
        if (vertical)
        {
            scroller = editListScroller;
            scroller.MaxHeight = 400;
            scroller.Content = new Border { Padding = new Thickness(6), Child = chipList };
        }
        else
        {
            scroller = editScroller;
            scroller.MaxWidth = 800;
            scroller.Content = new Border { Padding = new Thickness(5, 6, 9, 6), Child = chipList };
        }
        //Under the chips: the options when there are any, otherwise the footer.
        var column = new EditColumn { Least = edit.Width, Fixed = vertical };
        column.Children.Add(scroller);
        column.Children.Add(TopLine(edit.Options is { } editOptions ? EditOptions(editOptions, edit) : EditFooter(edit.Footer ?? new PopBarEditFooterLook(), vertical), new Thickness(0)));
        content.Children.Add(column);
    }

    /// <summary>The chip list's mark: a thin separator and a down chevron, centered, with a tip.</summary>
    private Grid EditMark(string tip)
    {
        var mark = new Grid { Width = 26, Height = 30, Background = Clear(), VerticalAlignment = VerticalAlignment.Center };
        var separator = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        separator.Children.Add(new Border { Width = 1, Height = 18, Background = Primary(0.15), VerticalAlignment = VerticalAlignment.Center });  //the separator line
        var glyphBox = new Grid { Width = 18, Height = 30 };
        glyphBox.Children.Add(Centered(Glyph("chevronDown", 12, Primary(0.6), out _), true));
        separator.Children.Add(glyphBox);
        mark.Children.Add(separator);
        Tip(mark, tip);
        return mark;
    }
}
