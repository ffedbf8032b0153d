/*
 * Builds the WinUI element trees for one create flow in the pop bar from look objects: a try card,
 * a placement section with an add switch and hotkey control, an icon page hosting a WebView2, and
 * a hotkey recorder. Builders either return a new element or fill a slot in the shared create
 * parts. Interactive pieces are registered through AddSpot with a click string and a Paint
 * callback that restyles them when their state flag is on. The icon page shares the page, pageUrl
 * and create fields with SetPage and WatchPage. A navigation hides the page host, and the
 * NavigationCompleted handler shows it again and tries to focus the page.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.UI;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    /// <summary>
    /// Stacks a header row above a rounded card. The header has a star column for the label and an
    /// auto column for the action button. The card body is picked by precedence: in-progress text
    /// first, then a result, then the error or hint.
    /// </summary>
    FrameworkElement CreateTry(PopBarCreateFormLook form)
    {
        StackPanel panel = new() { Spacing = 8 };
        Grid label = new() { Height = 26 };
        label.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        label.Children.Add(FieldLabel(form.TryLabel));
        FrameworkElement action = CardButton("createTry", form.TryButton, form.TryGlyph, false, null,
            form.CanTry, false, true);
        Grid.SetColumn(action, 1);
        label.Children.Add(action);
        panel.Children.Add(label);
        FrameworkElement body;
        // Trying wins even if Result is also set, so a rerun replaces the previous output with a
        // spinner row.
        if (form.Trying != "")
        {
            body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, MinHeight = 44,
                Children = { Centered(Glyph("spinner", 12, Ink(0.88), out _), false),
                    Label(form.Trying, 13, FontWeights.Normal, Secondary(), double.PositiveInfinity) } };
        }
        else if (form.Result != "")
        {
            // The text is selectable so the result can be copied, and it wraps because horizontal
            // scrolling is disabled on the viewer.
            TextBlock text = new()
            {
                Text = form.Result, FontFamily = Text, FontSize = 13, LineHeight = 17.5,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = Primary(), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true
            };
            // MaxHeight 130 makes long results scroll vertically. A stale result stays visible at
            // 0.45 opacity, and the 150 ms transition animates the change in opacity.
            body = new ScrollViewer
            {
                Content = text, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Disabled,
                Opacity = form.ResultStale ? 0.45 : 1, OpacityTransition = new ScalarTransition
                {
                    Duration = TimeSpan.FromMilliseconds(150)
                }
            };
        }
        else
        {
            // A non-empty TryError replaces the hint and turns orange. MinHeight 44 matches the
            // spinner row, so the card keeps its height when it switches between states.
            body = new TextBlock
            {
                Text = form.TryError != "" ? form.TryError : form.TryHint,
                FontFamily = Text, FontSize = 13, LineHeight = 15.5,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MinHeight = 44, Foreground = form.TryError != "" ? Orange() : Secondary(),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 12, 0, 0)
            };
        }
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10), Background = Primary(0.035),
            Padding = new Thickness(12, 10, 12, 10), Child = body
        });
        return panel;
    }

    /// <summary>
    /// Two rows split by a hairline inside a field box. The hotkey control is disabled while the
    /// form is saving, so it gets no spots then.
    /// </summary>
    FrameworkElement CreatePlacement(PopBarCreateFormLook form)
    {
        PopBarCreateToggleLook add = form.AddToPopBar;
        StackPanel panel = new();
        FrameworkElement addRow = PlacementRow(add.Title, add.Caption,
            Centered(MiniSwitch("createAddToPopBar", add.On, add.Title), false));
        panel.Children.Add(addRow);
        panel.Children.Add(Hairline());
        FrameworkElement hotkeyRow = PlacementRow(form.Hotkey.Title, form.Hotkey.Caption,
            HotkeyControl(form.Hotkey, !form.Saving));
        panel.Children.Add(hotkeyRow);
        Border frame = FieldBox();
        frame.Child = panel;
        return frame;
    }

    /// <summary>
    /// The title and caption stack in the star column, and the control goes in the auto column at
    /// the right. The passed control is changed in place (its alignment and column), so it should
    /// not already be laid out elsewhere.
    /// </summary>
    FrameworkElement PlacementRow(string title, string caption, FrameworkElement control)
    {
        Grid row = new()
        {
            MinHeight = 50, Padding = new Thickness(14, 0, 14, 0), ColumnSpacing = 12
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel stack = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Label(title, 13, FontWeights.Medium, Primary(), double.PositiveInfinity));
        stack.Children.Add(Label(caption, 12, FontWeights.Normal, Secondary(), double.PositiveInfinity));
        row.Children.Add(stack);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Has two forms. With no keys it shows a dashed add pill that previews a faded Ctrl cap. With
    /// keys it shows key chips plus a small remove button.
    /// </summary>
    FrameworkElement HotkeyControl(PopBarCreateHotkeyLook hotkey, bool enabled)
    {
        if (hotkey.Keys.Count == 0)
        {
            // No hotkey yet: the dashed pill opens the recorder.
            StackPanel buttonContent = new() { Orientation = Orientation.Horizontal, Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center };
            // The Ctrl cap at half opacity is only a visual hint; it is not part of hotkey.Keys.
            buttonContent.Children.Add(new Border { Opacity = 0.5, Child = KeyCap("Ctrl") });
            TextBlock setText = Label(hotkey.Add, 12, FontWeights.Medium,
                Primary(0.65), double.PositiveInfinity);
            buttonContent.Children.Add(setText);
            Rectangle dashes = new() { RadiusX = 8, RadiusY = 8, Stroke = Primary(0.2),
                StrokeThickness = 1, StrokeDashArray = [3, 2] };
            InvokeBorder setButton = Pressable(hotkey.Add, null, InvokeBorder.Role.Button);
            setButton.Height = 28;
            setButton.Background = Clear();
            // The dashed rectangle is added before the content border so it sits beneath the
            // label.
            setButton.Children.Add(dashes);
            setButton.Children.Add(new Border { Padding = new Thickness(4, 0, 10, 0), Child = buttonContent });
            // Enabled is set either way, but the spot, and with it the click routing, is added
            // only when enabled.
            setButton.Enabled = enabled;
            if (enabled)
            {
                // When on, the Paint callback raises the dash stroke from 0.2 to 0.35 and the text
                // from 0.65 to 0.85.
                AddSpot(new Spot(setButton, "createHotkey")
                {
                    Click = "createHotkey", Paint = on =>
                    {
                        dashes.Stroke = Primary(on ? 0.35 : 0.2);
                        setText.Foreground = Primary(on ? 0.85 : 0.65);
                    }
                });
            }
            return setButton;
        }
        StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 3 };
        foreach (string key in hotkey.Keys)
        {
            chips.Children.Add(KeyCap(key));
        }
        // The keys are joined with plus signs for the pressable's label, e.g. Ctrl, Shift, K gives
        // "Ctrl+Shift+K".
        InvokeBorder keyGroup = Pressable(string.Join("+", hotkey.Keys), null, InvokeBorder.Role.Button);
        keyGroup.Padding = new Thickness(3);
        keyGroup.CornerRadius = new CornerRadius(7);
        keyGroup.Background = Clear();
        keyGroup.Child = chips;
        keyGroup.Enabled = enabled;
        Tip(keyGroup, hotkey.Change);
        InvokeBorder remove = Pressable(hotkey.Remove, null, InvokeBorder.Role.Button);
        remove.Width = 20;
        remove.Height = 20;
        remove.Background = Clear();
        remove.Child = Centered(Glyph("x", 9, Secondary(), out _), true);
        remove.Enabled = enabled;
        Tip(remove, hotkey.Remove);
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
        row.Children.Add(keyGroup);
        row.Children.Add(remove);
        if (enabled)
        {
            // The key group uses the same createHotkey click string as the empty pill, so both
            // forms route to the same action. Remove gets its own string and has no Paint
            // callback.
            AddSpot(new Spot(keyGroup, "createHotkey")
            {
                Click = "createHotkey",
                Paint = on => keyGroup.Background = on ? Primary(0.06) : Clear()
            });
            AddSpot(new Spot(remove, "createRemoveHotkey") { Click = "createRemoveHotkey" });
        }
        return row;
    }

    /// <summary>
    /// The small caps, 20 high with padding 5, are used in rows. The large caps, 40 high with
    /// padding 10 and font 18, are used in the recorder. Only the bottom edge has a 1px border.
    /// </summary>
    Border KeyCap(string text, bool large = false)
    {
        return new Border
        {
            MinWidth = large ? 40 : 20,
            Height = large ? 40 : 20,
            Padding = new Thickness(large ? 10 : 5, 0, large ? 10 : 5, 0),
            CornerRadius = new CornerRadius(large ? 9 : 5),
            Background = Primary(0.09),
            BorderBrush = Primary(0.12),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = text, FontFamily = Text, FontSize = large ? 18 : 11.5, FontWeight = FontWeights.Medium,
                Foreground = Primary(0.85), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Styles the back button, matches the page colours to the theme, and then navigates only when
    /// the icon URL differs from the one last opened.
    /// </summary>
    void FillIconPage(CreateParts parts, PopBarCreateIconLook icon)
    {
        InvokeBorder back = parts.Back;
        back.Background = Clear();
        FrameworkElement backGlyph = Centered(Glyph("chevronLeft", 12, Primary(), out _), true);
        backGlyph.Opacity = 0.6;
        back.Child = backGlyph;
        Tip(back, icon.Back);
        AutomationProperties.SetName(back, icon.Back);
        AddSpot(new Spot(back, "createIconBack")
        {
            Click = "createIconBack", Paint = on =>
            {
                back.Background = on ? Primary(0.07) : Clear();
                backGlyph.Opacity = on ? 0.85 : 0.6;
            }
        });
        (byte red, byte green, byte blue) = dark ? ((byte)38, (byte)38, (byte)42) : ((byte)248, (byte)248, (byte)250);
        // The same RGB goes to the page body brush and, fully opaque, to the WebView default
        // background. Dark mode gives 38,38,42 and light mode gives 248,248,250.
        parts.PageBody.Background = new SolidColorBrush(Rgb(red, green, blue));
        if (page != null)
        {
            page.DefaultBackgroundColor = Color.FromArgb(255, red, green, blue);
        }
        // An unchanged URL returns before navigation, so refilling the page does not reload it or
        // hide the host.
        if (page == null || icon.Url == pageUrl)
        {
            return;
        }
        // pageUrl is recorded before navigating, so a second fill with the same URL while loading
        // is skipped.
        pageUrl = icon.Url;
        // The host stays hidden until the NavigationCompleted handler added in WatchPage sets its
        // opacity back to 1.
        parts.PageHost.Opacity = 0;
        openPage(icon.Url);
    }

    /// <summary>
    /// Stores the WebView for later fills. It is placed into the host and watched only if create
    /// parts already exist at this call.
    /// </summary>
    public void SetPage(WebView2 view)
    {
        page = view;
        if (create != null)
        {
            create.PageHost.Child = view;
            WatchPage();
        }
    }

    /// <summary>
    /// Each call subscribes another NavigationCompleted handler. The handler keeps the host border
    /// that was current when it subscribed.
    /// </summary>
    void WatchPage()
    {
        if (page == null || create == null)
        {
            return;
        }
        Border host = create.PageHost;
        page.NavigationCompleted += (_, _) =>
        {
            // The handler reveals the host and tries to focus the page only once some URL has been
            // opened through FillIconPage.
            if (pageUrl != null)
            {
                host.Opacity = 1;
                FocusCreatePage();
            }
        };
    }

    /// <summary>
    /// Returns false unless a page exists, the host is fully shown and the current look has an icon
    /// page. Otherwise it returns the result of Focus.
    /// </summary>
    bool FocusCreatePage()
    {
        if (page != null && create?.PageHost.Opacity == 1 && look?.Create?.Icon is not null)
        {
            return page.Focus(FocusState.Programmatic);
        }
        return false;
    }

    /// <summary>
    /// Fills the recorder body and footer from the recorder look. The combo shows one large cap per
    /// recorded key followed by recorder.Empty dashed placeholders.
    /// </summary>
    void FillRecorder(CreateParts parts, PopBarCreateRecorderLook recorder)
    {
        StackPanel panel = new();
        StackPanel combo = new() { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (string key in recorder.Keys)
        {
            combo.Children.Add(KeyCap(key, large: true));
        }
        // The first placeholder gets a stronger stroke (0.35 against 0.15). For Keys of Ctrl and
        // Empty 2, the combo shows one cap, then a bright slot, then a faint slot.
        for (int index = 0; index < recorder.Empty; index++)
        {
            Grid placeholder = new() { Width = 40, Height = 40 };
            placeholder.Children.Add(new Rectangle { Fill = Primary(0.025), RadiusX = 9, RadiusY = 9,
                Stroke = Primary(index == 0 ? 0.35 : 0.15), StrokeThickness = 1,
                StrokeDashArray = [3, 3] });
            combo.Children.Add(placeholder);
        }
        // A fixed height of 104 keeps the box steady as keys change. A refused combination gets an
        // orange border; otherwise the border brush is clear.
        Border comboBox = new()
        {
            Height = 104, CornerRadius = new CornerRadius(12),
            Background = dark ? Brush(PopBarGlyphs.Argb(0.3, 0, 0, 0)) : Brush(PopBarGlyphs.Argb(0.04, 0, 0, 0)),
            BorderBrush = recorder.Refused ? Orange(0.45) : Clear(), BorderThickness = new Thickness(1),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge, Child = combo
        };
        // The box is given an accessible name made from the recorded keys joined with plus signs.
        AutomationProperties.SetName(comboBox, string.Join("+", recorder.Keys));
        panel.Children.Add(comboBox);
        // The status and hint slots have fixed heights (16 and 32, with the hint capped at two
        // lines), so text changes do not shift the layout below.
        panel.Children.Add(new Border
        {
            Height = 16, Margin = new Thickness(0, 12, 0, 0),
            Child = RecorderStatus(recorder.Status)
        });
        panel.Children.Add(new TextBlock
        {
            Text = recorder.Hint, FontFamily = Text, FontSize = 12, Foreground = Secondary(),
            TextWrapping = TextWrapping.Wrap, MaxLines = 2, Height = 32, Margin = new Thickness(0, 4, 0, 0)
        });
        // The suggestion section is built only when there is at least one suggestion.
        if (recorder.Suggestions.Count > 0)
        {
            StackPanel section = new() { Spacing = 6, Margin = new Thickness(0, 10, 0, 0) };
            section.Children.Add(Label(recorder.SuggestionsLabel, 12, FontWeights.Normal, Secondary(), double.PositiveInfinity));
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            for (int index = 0; index < recorder.Suggestions.Count; index++)
            {
                PopBarHotkeySuggestion suggestion = recorder.Suggestions[index];
                // The click string carries the list index, e.g. the second suggestion routes as
                // "createHotkeyPick:1", so the handler must read the same list order.
                string click = $"createHotkeyPick:{index}";
                TextBlock caption = Label(suggestion.Label, 12.5, FontWeights.Medium, Primary(), double.PositiveInfinity);
                caption.CharacterSpacing = 40;
                caption.VerticalAlignment = VerticalAlignment.Center;
                InvokeBorder chip = Pressable(suggestion.Label, null, InvokeBorder.Role.Button);
                chip.Height = 26;
                chip.Padding = new Thickness(6, 0, 6, 0);
                chip.CornerRadius = new CornerRadius(7);
                chip.BorderThickness = new Thickness(1);
                // A suggestion that is on is tinted with a blue fill and border; the others use a
                // faint neutral fill.
                chip.Background = suggestion.On ? SystemBlue(0.12) : Primary(0.04);
                chip.BorderBrush = suggestion.On ? SystemBlue(0.6) : Primary(0.12);
                chip.Child = caption;
                AddSpot(new Spot(chip, click) { Click = click,
                    Paint = on => chip.Opacity = on ? 0.85 : 1 });
                row.Children.Add(chip);
            }
            section.Children.Add(row);
            panel.Children.Add(section);
        }
        parts.RecorderBody.Child = panel;
        // Cancel and Save are built after an empty leading border. Save passes recorder.CanSave in
        // the same argument position where Cancel passes true.
        parts.Footer.Child = CardFooter(new Border(),
            CardButton("createHotkeyCancel", recorder.Cancel, null, false, null, true, false, false),
            CardButton("createHotkeySave", recorder.Save, null, true, null, recorder.CanSave, false, false));
    }
}
