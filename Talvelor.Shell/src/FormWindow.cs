/*
 * Builds and runs a WinUI dialog from a FormSpec: a message, an optional detail line, an optional
 * single-select choice list, one text box per spec field, and a right-aligned button row whose
 * labels, default button and initial choice come from FormPlan. Every way of ending the form (a
 * button, a double-tap on the list, Escape, Enter, or closing the window) goes through Press or
 * Finish. The answered flag makes the callback fire at most once. The window gets an owner and an
 * icon, then is sized to its content and centered once layout has run.
 */
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using Windows.System;

namespace Talvelor.Shell;

internal sealed class FormWindow
{
    private const double FormWidth = 420;
    private const int GwlpHwndParent = -8;
    private readonly FormSpec spec;
    private readonly System.Action<FormAnswer> answer;
    private readonly List<TextBox> fields = [];
    private readonly Window window;
    private readonly ListView? list;
    /// <summary>
    /// Set by Finish before the callback runs, so later calls to Press and Finish return without
    /// doing anything.
    /// </summary>
    private bool answered;

    /// <summary>
    /// Show returns once the window is activated; the answer arrives later through the callback.
    /// </summary>
    public static void Show(FormSpec spec, nint owner, nint icon, System.Action<FormAnswer> answer) =>
        new FormWindow(spec, owner, icon, answer);

    private FormWindow(FormSpec spec, nint owner, nint icon, System.Action<FormAnswer> answer)
    {
        this.spec = spec;
        this.answer = answer;
        var root = new StackPanel { Padding = new(24, 20, 24, 20), Spacing = 12 };
        root.Children.Add(new TextBlock
        {
            Text = spec.Message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        if (spec.Detail != "")
            root.Children.Add(new TextBlock { Text = spec.Detail, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
        if (spec.Choices.Count > 0)
        {
            list = new ListView
            {
                ItemsSource = spec.Choices,
                SelectionMode = ListViewSelectionMode.Single,
                MaxHeight = 280,
            };
            list.SelectedIndex = FormPlan.InitialChoice(spec);
            // A double-tap on the list acts like pressing the default button; when FormPlan gives
            // no default, this passes null, the same as Escape.
            list.DoubleTapped += (_, _) => Press(FormPlan.DefaultButton(spec));
            root.Children.Add(list);
        }
        foreach (var field in spec.Fields)
        {
            var box = new TextBox { PlaceholderText = field.Placeholder, Text = field.Value ?? "" };
            if (field.Label != "") box.Header = field.Label;
            fields.Add(box);
            root.Children.Add(box);
        }

        var labels = FormPlan.Buttons(spec);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 8, 0, 0),
        };
        for (var i = 0; i < labels.Count; i++)
        {
            // The loop variable is shared across iterations, so each Click handler needs its own
            // copy of the index.
            var id = i;
            var button = new Button { Content = labels[i], MinWidth = 88 };
            // The default button gets the accent style only when the app resources define
            // AccentButtonStyle; otherwise it keeps the plain look.
            if (id == FormPlan.DefaultButton(spec) &&
                Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) &&
                style is Style accent)
            {
                button.Style = accent;
                button.IsTextScaleFactorEnabled = false;
            }
            button.Click += (_, _) => Press(id);
            buttons.Children.Add(button);
        }
        root.Children.Add(buttons);
        // Preview handling on the root sees keys from any child before the child handles them.
        // Enter is skipped when a button has focus, so that button activates instead of the
        // default. With no default button, Enter is left unhandled.
        root.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                Press(null);
            }
            else if (e.Key == VirtualKey.Enter && e.OriginalSource is not Button &&
                FormPlan.DefaultButton(spec) is { } enterId)
            {
                e.Handled = true;
                Press(enterId);
            }
        };

        window = new Window
        {
            Title = FormPlan.Title(spec),
            Content = root,
            SystemBackdrop = new MicaBackdrop(),
        };
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        window.AppWindow.SetPresenter(Microsoft.UI.Windowing.OverlappedPresenter.CreateForDialog());
        // Setting the parent slot of a top-level window makes the owner window its owner.
        if (owner != 0) NativeMethods.SetWindowLongPtr(hwnd, GwlpHwndParent, owner);
        if (icon != 0)
        {
            _ = NativeMethods.SendMessageW(hwnd, NativeMethods.WmSeticon, NativeMethods.ICON_SMALL, icon);
            _ = NativeMethods.SendMessageW(hwnd, NativeMethods.WmSeticon, NativeMethods.ICON_BIG, icon);
        }
        // Rough first placement at 420x240; if CenteredRect returns null, the window keeps the
        // system's placement.
        if (Screens.CenteredRect((int)FormWidth, 240) is { } frame)
            window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(frame.X, frame.Y, frame.Width, frame.Height));
        // After layout, the content is measured at the fixed width with unbounded height, and DIPs
        // are turned into pixels. For example, at scale 1.5 a width of 420 becomes 630 and a
        // desired height of 300 becomes 450. The window is then centered again in its display's
        // work area, with the top offset clamped to zero so a tall form starts at the top of the
        // work area.
        root.Loaded += (_, _) =>
        {
            var scale = root.XamlRoot?.RasterizationScale ?? 1;
            root.Measure(new Windows.Foundation.Size(FormWidth, double.PositiveInfinity));
            window.AppWindow.ResizeClient(new Windows.Graphics.SizeInt32(
                (int)System.Math.Ceiling(FormWidth * scale),
                (int)System.Math.Ceiling(root.DesiredSize.Height * scale)));
            var area = Microsoft.UI.Windowing.DisplayArea
                .GetFromWindowId(window.AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
            var size = window.AppWindow.Size;
            window.AppWindow.Move(new Windows.Graphics.PointInt32(
                area.X + (area.Width - size.Width) / 2,
                area.Y + System.Math.Max(0, (area.Height - size.Height) / 2)));
            // Matches the title bar to the content theme; the attribute value is a 4-byte int.
            var dark = root.ActualTheme == ElementTheme.Dark ? 1 : 0;
            _ = NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DwmwaUseImmersiveDarkMode, ref dark, 4);
            if (list is not null) list.Focus(FocusState.Programmatic);
            else fields.FirstOrDefault()?.Focus(FocusState.Programmatic);
        };
        // Closing from the title bar reports null. After Press, this handler also runs, but the
        // answered flag stops a second answer.
        window.Closed += (_, _) => Finish(null);
        window.Activate();
        _ = NativeMethods.SetForegroundWindow(hwnd);
    }

    private void Press(int? button)
    {
        // Finish runs before Close so the answer carries the pressed button rather than the null
        // that the Closed handler sends.
        if (answered) return;
        Finish(button);
        window.Close();
    }

    private void Finish(int? button)
    {
        if (answered) return;
        answered = true;
        // Without a list, the selection is reported as -1; the field texts are read at the moment
        // the form ends.
        answer(FormPlan.Answer(spec, button, list?.SelectedIndex ?? -1, [.. fields.Select(f => f.Text)]));
    }
}
