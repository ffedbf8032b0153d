using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Talvelor.Shell.Core.Native;
using static Talvelor.Shell.CurveFrames;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    /// <summary>
    /// The toolbar's picker wins when both it and the page panel's picker are present.
    /// </summary>
    private IslandModelsLook? ModelsShown => look?.Actions?.ModelPicker ?? look?.ModelPanel?.Picker;

    private Style ModelsPanelStyle() => PanelStyle(light, ModelPickerWidth, PanelRadius, ClearFill, 0);

    // A glass backdrop with no fill of its own, retinted with the theme.
    private void BuildModelPicker()
    {
        GlassBackdrop glass = new(light);
        retints.Add(() => glass.SetLight(light));

        modelsFlyout = new Flyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
            ShouldConstrainToRootBounds = false,
            // Opening and closing are a snap.
            AreOpenCloseAnimationsEnabled = false,
            SystemBackdrop = glass,
            FlyoutPresenterStyle = ModelsPanelStyle(),
        };
        // Closing drops the panel and any efforts menu and tells the bar.
        modelsFlyout.Closed += (_, _) =>
        {
            // With modelsView cleared, the panel's liveness check reports false and later renders
            // skip it.
            modelsView = null;
            effortsMenu?.Hide();
            bar.Toolbar(id, "modelPickerClosed");
        };
    }

    // One native picker, opened from the page's model button or the toolbar's
    // own model button.
    private void RenderModelPicker(IslandModelsLook? picker, SmartBarModelPanel? pageButton)
    {
        if (picker is null)
        {
            modelsFlyout!.Hide();
            return;
        }
        // A new panel is built and shown only when Opened changes. Otherwise the open panel is
        // re-rendered in place, so its typed text and focus survive.
        if (picker.Opened != modelsOpened)
        {
            modelsOpened = picker.Opened;
            ModelsPanel shown = modelsView = new ModelsPanel(
                light,
                pick => bar.Toolbar(id, "modelPick:" + pick),
                text => bar.Toolbar(id, "modelSearch:" + text),
                ModelSearchField,
                ModelIcon,
                (element, on) =>
                {
                    // The highlight follows the pointer in and out.
                    element.PointerEntered += (_, _) => on(true);
                    Leaves(element, () => on(false));
                },
                ShowModelEfforts,
                () => modelsView is not null);
            Grid surface = shown.Build(picker.Agent is not null);
            Grid panel = PanelSurface(surface, picker.Box.Width, picker.Box.Height);
            // handledEventsToo lets presses on items that handle their own press still reach the
            // fast menu check.
            panel.AddHandler(UIElement.PointerPressedEvent,
                new PointerEventHandler(OnModelsPress), handledEventsToo: true);
            // A click in the panel outside the search field gives the search
            // its focus back, so the next key lands there.
            panel.AddHandler(UIElement.TappedEvent,
                new TappedEventHandler(OnModelsTapped), handledEventsToo: true);
            modelsFlyout.Content = panel;
            // Anchored to the page when its button opened it, else to the
            // toolbar's model button.
            FrameworkElement anchor = pageButton is null ? modelAction.Button : web;
            modelsFlyout.ShowAt(anchor, new FlyoutShowOptions
            {
                Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
                Position = PanelOver(anchor, hwnd(), picker.Box.Width, picker.Box.Height,
                    pageButton is null ? null : new Rect(pageButton.Left, pageButton.Top,
                        Math.Max(pageButton.Right - pageButton.Left, 0),
                        Math.Max(pageButton.Bottom - pageButton.Top, 0))),
            });
            shown.FocusSearch();
        }
        // This runs on every call, including the one that just built the panel.
        modelsView?.Render(picker);
    }

    private TextBox ModelSearchField()
    {
        TextBox input = new()
        {
            FontFamily = IslandView.Text,
            FontSize = 13.5,
            MinHeight = 0,
            Padding = new Thickness(0),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            // The selection uses the accent; WinUI's default stays grey.
            SelectionHighlightColor = accent,
            AllowDrop = false,
        };
        Plain(input, null);
        input.Loaded += (_, _) => PopBarView.HideDeleteButton(input);
        input.TextCompositionStarted += (_, _) => modelsComposing = true;
        input.TextCompositionEnded += (_, _) => modelsComposing = false;
        // A TextBox claims Up and Down (and Enter on a single line) before a
        // bubble handler sees them.
        input.PreviewKeyDown += OnModelSearchKey;
        return input;
    }

    private void OnModelSearchKey(object sender, KeyRoutedEventArgs e)
    {
        // With the fast menu up, Left and Right stay with the field.
        bool fast = ModelsShown?.Bar?.FastMenu is not null;
        string? key = e.Key switch
        {
            VirtualKey.Up => "ArrowUp",
            VirtualKey.Down => "ArrowDown",
            VirtualKey.Left when !fast => "ArrowLeft",
            VirtualKey.Right when !fast => "ArrowRight",
            VirtualKey.Enter => "Enter",
            VirtualKey.Escape => "Escape",
            _ => null,
        };
        // While an IME composition is running, the key is left unhandled so the composition gets
        // it.
        if (key is null || modelsComposing) { return; }  // IME owns the key
        e.Handled = true;
        // A navigation key ends the typed run before the bar hears of it.
        modelsView?.ForgetTyped();
        bar.Toolbar(id, "modelKey:" + key);
    }

    private void OnModelsTapped(object sender, TappedRoutedEventArgs e)
    {
        if (modelsView is { SearchField: { } search } view
            // A click on the input itself keeps its own caret.
            && !Inside(search, e.GetPosition(search)))
        {
            // After the click has settled.
            search.DispatcherQueue.TryEnqueue(() =>
            {
                // The panel may have closed or been replaced before this runs. Only the panel that
                // is still shown takes the focus.
                if (view == modelsView) { view.FocusSearch(); }
            });
        }
    }

    // A press outside the fast menu's parts closes it.
    private void OnModelsPress(object sender, PointerRoutedEventArgs e)
    {
        ModelsPanel? view = modelsView;
        if (view is null) { return; }
        view.ForgetTyped();
        // Without a fast menu there is nothing to close, and a press on one of its parts keeps it
        // open.
        if (ModelsShown?.Bar?.FastMenu is null
            || view.FastMenuParts.Any(part => Inside(part, e.GetCurrentPoint(part).Position)))
        {
            return;
        }
        // The close travels as a pick, the same channel as any other menu choice.
        bar.Toolbar(id, "modelPick:modelFastClose");
    }

    /// <summary>
    /// The point is in the element's own coordinates. Right and bottom edges are outside, so a
    /// width of 100 takes X from 0 up to 99.99.
    /// </summary>
    private static bool Inside(FrameworkElement element, Point at) =>
        at.X is >= 0 and var x && x < element.ActualWidth
        && at.Y is >= 0 and var y && y < element.ActualHeight;

    // An empty icon draws the cube; only images get rounded corners.
    private FrameworkElement ModelIcon(string icon, double size, double radius)
    {
        if (icon == "")
        {
            return IslandView.Lucide("M12 8 V4 H8 M6 8 H18 A2 2 0 0 1 20 10 V18 A2 2 0 0 1 18 20 H6 A2 2 0 0 1 4 18 V10 A2 2 0 0 1 6 8 Z M2 14 H4 M20 14 H22 M15 13 V15 M9 13 V15", size, 2, muted);
        }
        FrameworkElement image = Icon(icon, size);
        // Only bitmap images are clipped. Other icons are returned as drawn.
        if (image is not Microsoft.UI.Xaml.Controls.Image)
        {
            return image;
        }
        Grid mask = new() { Width = size, Height = size, Children = { image } };
        GlassBackdrop.ClipCorners(mask, radius);
        return mask;
    }

    private void ShowModelEfforts(FrameworkElement button, IslandModelBarLook look) =>
        ShowEfforts(button, look.Efforts.Select(effort =>
            (effort.Title, effort.Selected, "modelPick:" + effort.Id)));

    // The shared red, for an ask that failed.
    private SolidColorBrush failure => SystemRed(1);
}
