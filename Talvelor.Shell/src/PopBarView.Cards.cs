using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.ViewManagement;
using WinRT;

namespace Talvelor.Shell;

// The recording line and the cards' fields, buttons, footers and links.

internal sealed partial class PopBarView
{
    // The recording-state line. A refusal, a taken key or a system conflict shows a
    // warning. A free key shows a green check. A waiting recorder shows a pulsing
    // blue dot beside its text.
    private FrameworkElement RecorderStatus(PopBarRecorderStatus status)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (status.Kind == "none")
        {
            return row;
        }

        if (status.Kind == "waiting")
        {
            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = SystemBlue(),
                Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var pulse = new DoubleAnimation
            {
                From = 1.0,
                To = 0.35,
                Duration = TimeSpan.FromMilliseconds(900),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            var board = new Storyboard();
            Storyboard.SetTarget(pulse, dot);
            Storyboard.SetTargetProperty(pulse, "Opacity");
            board.Children.Add(pulse);
            if (new UISettings().AnimationsEnabled)
            {
                dot.Loaded += (_, _) => board.Begin();
            }
            row.Children.Add(dot);
            row.Children.Add(Label(status.Text, 12, FontWeights.Medium, Secondary()));
            return row;
        }

        var (glyph, badge) = status.Kind switch
        {
            "refused" or "taken" or "system" => ("warning", Orange()),
            "free" => ("check", Green()),
            _ => ("check", Secondary()),
        };

        row.Children.Add(Centered(Glyph(glyph, 11, badge, out _)));

        var sentence = new TextBlock
        {
            FontFamily = Text,
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A taken key's words stay primary, so that only its glyph is orange.
        var keep = status.Kind == "taken" ? Primary() : badge;
        sentence.Inlines.Add(new Run { Text = status.Text, Foreground = keep });
        if (status.Bold != string.Empty)
        {
            sentence.Inlines.Add(new Run
            {
                Text = status.Bold,
                Foreground = keep,
                FontWeight = FontWeights.Bold,
            });
            sentence.Inlines.Add(new Run { Text = status.After, Foreground = keep });
        }
        AutomationProperties.SetName(sentence, status.Text + status.Bold + status.After);
        row.Children.Add(sentence);
        return row;
    }

    // A field's caption.
    private TextBlock FieldLabel(string title)
        => Label(title, 13, FontWeights.SemiBold, Primary(0.85));

    // The diagnostic line under a card's fields. It wraps to the width that the
    // window allows.
    private TextBlock ErrorLine(string error, Thickness margin) => new()
    {
        Text = error,
        Margin = margin,
        FontFamily = Text,
        FontSize = 12.5,
        LineHeight = 14.9,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        Foreground = Orange(),
        TextWrapping = TextWrapping.Wrap,
    };

    // The status tints, each with a dark and a light variant.
    private Brush Green(double alpha = 1)
        => Brush(dark ? PopBarGlyphs.Argb(alpha, 48, 209, 88) : PopBarGlyphs.Argb(alpha, 52, 199, 89));

    private Brush Red(double alpha = 1)
        => Brush(dark ? PopBarGlyphs.Argb(alpha, 255, 66, 69) : PopBarGlyphs.Argb(alpha, 255, 56, 60));

    private Brush Orange(double alpha = 1)
        => Brush(dark ? PopBarGlyphs.Argb(alpha, 255, 146, 48) : PopBarGlyphs.Argb(alpha, 255, 141, 40));

    // A card's field box: a low wash of the primary colour with a hairline border.
    private Border FieldBox() => new()
    {
        CornerRadius = new CornerRadius(10),
        Background = Primary(0.045),
        BorderBrush = Primary(0.10),
        BorderThickness = new Thickness(1),
    };

    // A card's footer: a leading detail and grouped controls on one strip of
    // fixed height.
    private FrameworkElement CardFooter(FrameworkElement leading, params FrameworkElement[] actions)
    {
        var bar = new Grid
        {
            Height = 60,
            Padding = new Thickness(16, 0, 16, 0),
            ColumnSpacing = 12,
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        leading.HorizontalAlignment = HorizontalAlignment.Left;
        leading.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(leading);
        var group = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        foreach (var action in actions)
        {
            group.Children.Add(action);
        }
        Grid.SetColumn(group, 1);
        bar.Children.Add(group);
        return bar;
    }

    // A card control: either the secondary pill, or the primary filled capsule
    // with its optional glyph and keycap. Its title is 13pt, or 12pt when small.
    private FrameworkElement CardButton(
        string id, string title, string? glyph = null, bool primary = false, string? keys = null, bool enabled = true, bool busy = false, bool small = false)
    {
        var ink = primary ? (dark ? Brush(PopBarGlyphs.Argb(1, 11, 15, 20)) : White()) : Primary(enabled || busy ? 0.85 : 0.35);
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Padding = new Thickness(small ? 10 : 14, 0, small ? 10 : 14, 0),
            Height = small ? 26 : 32,
        };
        if (glyph != null)
        {
            var art = Centered(Glyph(glyph, 11, ink, out _));
            art.Margin = new Thickness(0, 0, 6, 0);
            content.Children.Add(art);
        }
        content.Children.Add(Label(title, small ? 12 : 13, FontWeights.Medium, ink));
        if (keys != null)
        {
            var keycap = Label(keys, 11, FontWeights.Medium, ink);
            keycap.Opacity = 0.55;
            keycap.Margin = new Thickness(8, 0, 0, 0);
            content.Children.Add(keycap);
        }
        AutomationProperties.SetName(content, title);

        // Secondary buttons use the control surfaces. Primary buttons use the
        // action-colour fill instead.
        var rest = primary
            ? new Border { CornerRadius = new CornerRadius(10), Background = PrimaryFill(false) }
            : ControlRest(10);
        if (!enabled || busy)
        {
            var button = Pressable(title, null, InvokeBorder.Role.Button);
            button.Opacity = primary && !enabled && !busy ? 0.4 : 1;
            button.Enabled = false;
            button.Children.Add(rest);
            button.Children.Add(content);
            return button;
        }
        var lit = primary
            ? new Border { CornerRadius = new CornerRadius(10), Background = PrimaryFill(true) }
            : ControlLit(10);
        var grid = Button(new PopBarItemLook { Id = id }, content, rest, lit);
        AutomationProperties.SetName(grid, title);
        return grid;
    }

    // The fill of a card's primary button. It follows the appearance that the
    // card was built in.
    private Brush PrimaryFill(bool lit)
    {
        if (!dark)
        {
            return Ink(lit ? 0.86 : 1.0);
        }
        return lit
            ? White()
            : Brush(PopBarGlyphs.Argb(1, 248, 250, 252));
    }

    // A card's link: a glyph beside its title, in a hit target of fixed height
    // that handles its own invoke.
    private FrameworkElement CardLink(string id, string title, string glyph, bool enabled)
    {
        var body = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Height = 28,
        };
        var art = Centered(Glyph(glyph, 11, Primary(), out _));
        var label = Label(title, 12.5, FontWeights.Medium, Primary());
        body.Children.Add(art);
        body.Children.Add(label);
        body.Opacity = enabled ? 0.6 : 0.3;
        var button = Pressable(title, null, InvokeBorder.Role.Button);
        button.Background = Clear();
        button.Child = body;
        button.Enabled = enabled;
        if (!enabled)
        {
            return button;
        }
        var pointed = false;
        button.PointerPressed += (_, e) =>
        {
            pointed = e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse ||
                      e.GetCurrentPoint(button).Properties.IsLeftButtonPressed;
        };
        button.PointerReleased += (_, e) =>
        {
            bool invoke = pointed;
            pointed = false;
            if (invoke)
            {
                SetInvoked(id);
            }
        };
        button.PointerCaptureLost += (_, _) => pointed = false;
        AddSpot(new Spot(button, id) { Click = id, Paint = v => body.Opacity = v ? 0.3 : 0.6 });
        return button;
    }

    // Remembers the Create flow's current step. When the step has changed, or
    // Create has just appeared, and the view is active, a move of the caret to
    // the step's first field is left pending.
    private void FocusCreate(PopBarLook? was)
    {
        var shown = look?.Create;
        var step = shown is not null ? CreateStepOf(shown) : null;
        var moved = step != createStep || was?.Create is null;
        createStep = step;
        createFocusPending = step is not null && active && moved;
    }

    // After layout, performs the pending caret move. When the move fails, it is
    // tried once more at low priority.
    private void FocusCreateLaidOut()
    {
        if (!createFocusPending)
        {
            return;
        }
        createFocusPending = false;
        if (!FocusCreateField(true))
        {
            root.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => FocusCreateField(true));
        }
    }

    // Places the caret on the current step's field. Unless moveFrom is set,
    // nothing happens while a field already has focus.
    private bool FocusCreateField(bool moveFrom)
    {
        var create = look?.Create;
        if (create is null || (!moveFrom && CreateFocused()))
        {
            return true;
        }
        if (create.Icon != null)
        {
            return FocusCreatePage();
        }
        var field = create.Describe != null
            ? this.create?.Text
            : create.Form == null
                ? null
                : create.Form.FocusName ? this.create?.Name : this.create?.FollowUp;
        if (field is null)
        {
            return root.Focus(FocusState.Programmatic);
        }
        if (!field.Focus(FocusState.Programmatic))
        {
            return false;
        }
        // The caret goes to the end of the text, so typing continues after what is there.
        field.SelectionStart = field.Text.Length;
        return true;
    }
}
