/*
 * Builds and repaints parts of the smart bar: the live-screen action's animated highlight, glyph
 * factories for return and check marks, a mini app search field with a filter menu, and a mini app
 * bottom bar with a status area and action buttons. The Build methods create controls once and
 * keep them in fields, so they must run before the matching Render or Paint methods touch those
 * fields. Render methods take the current look and the previous one and set visibility, sizes,
 * text and focus from them. User input goes back out through bar calls tagged with id. Flags such
 * as settingMiniAppText, miniAppComposing, miniAppFilterOpen and shownMiniApp carry state between
 * these callbacks.
 */
using Talvelor.Shell.Core.Native;
using Microsoft.UI.Xaml.Automation;
using System;
using System.Linq;
using WinUI = Microsoft.UI.Xaml;
using Controls = Microsoft.UI.Xaml.Controls;
using Media = Microsoft.UI.Xaml.Media;
using Input = Microsoft.UI.Xaml.Input;
using Shapes = Microsoft.UI.Xaml.Shapes;
using Animation = Microsoft.UI.Xaml.Media.Animation;
using ViewManagement = Windows.UI.ViewManagement;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    /// <summary>
    /// Sets the final lit, tint and ink values at once, then may animate toward them from the
    /// values that were on screen. It returns early until liveFace exists.
    /// </summary>
    private void PaintLiveScreen()
    {
        if (liveFace is null) return;
        var action = liveScreenAction;
        var on = action.Active;
        // The button counts as lit while it is hovered or its menu is open. The lit layer shows
        // only when the button is lit and not active, and the tint shows only when it is active.
        var lit = action.Hovered || action.Open;
        action.Button.Background = clear;
        action.Button.BorderBrush = clear;
        liveLit.Background = litFill;
        liveTint.Background = Themed(Blue(0.14), Blue(0.14));
        liveTint.BorderBrush = Themed(
            Blue(0.3), Blue(0.3));
        (double Lit, double Tint, Windows.UI.Color Ink) target = (
            lit && !on ? 1.0 : 0.0, on ? 1.0 : 0.0,
            on ? IslandView.ActionBlue : muted.Color);
        // Counts as a flip only when an earlier state was recorded and differs, so the first paint
        // never animates.
        var flipped = liveShownOn is { } shown && shown != on;
        liveShownOn = on;
        (double Lit, double Tint, Windows.UI.Color Ink) from = (
            liveLit.Opacity, liveTint.Opacity, liveInk.Color);
        // Records whether a storyboard was still running. The starting values are read before it
        // is stopped, so an interrupted animation restarts from the point reached on screen.
        var interrupted = liveRun is not null;
        liveRun?.Stop();
        liveRun = null;
        // Final values are written directly, so the state is correct even when no animation
        // follows.
        liveLit.Opacity = target.Lit;
        liveTint.Opacity = target.Tint;
        liveInk.Color = target.Ink;
        // Animates only on an on/off flip or an interrupted run, while the group is visible and
        // system animations are enabled. For example, a hover change with nothing running gives
        // flipped and interrupted both false, so it snaps.
        if (!(flipped || interrupted)
            || liveScreenGroup.Visibility != WinUI.Visibility.Visible
            || !new ViewManagement.UISettings().AnimationsEnabled) return;
        var board = new Animation.Storyboard();
        SpringFrames.Add(board, liveLit, "Opacity", from.Lit, target.Lit,
            LiveSpringResponse, LiveSpringDamping, true, false);
        SpringFrames.Add(board, liveTint, "Opacity", from.Tint, target.Tint,
            LiveSpringResponse, LiveSpringDamping, true, false);
        SpringFrames.AddColor(board, liveInk, from.Ink, target.Ink, LiveSpringResponse, LiveSpringDamping);
        board.Completed += (_, _) =>
        {
            // Clears liveRun only if it still points at this board, so a newer board that replaced
            // it is not forgotten.
            if (liveRun == board) liveRun = null;
        };
        liveRun = board;
        board.Begin();
    }

    /// <summary>
    /// Tall return glyph at half opacity, centred horizontally.
    /// </summary>
    private WinUI.FrameworkElement ReturnHint()
    {
        var hint = IslandView.Lucide(
            ReturnTall, 29.25, 1.31, muted);
        hint.Opacity = 0.5;
        hint.HorizontalAlignment = WinUI.HorizontalAlignment.Center;
        return hint;
    }

    /// <summary>
    /// Scales the glyph by 1.28 from the requested size. For example, 12 points gives 15.36.
    /// </summary>
    internal static WinUI.FrameworkElement RegularReturn(
        double points, Media.Brush ink)
    {
        return Centered(IslandView.Lucide(
            ReturnFlat, points * 1.28, 1.7, ink));
    }

    private static WinUI.FrameworkElement GhostReturn(
        Media.Brush ink)
    {
        var mark = Centered(IslandView.Lucide(ReturnTall, 14.4, 2.08, ink));
        mark.Opacity = 0.72;
        return mark;
    }

    /// <summary>
    /// Check mark for a row, offset left by its margin and vertically centred.
    /// </summary>
    private WinUI.FrameworkElement RowCheckMark()
    {
        var mark = IslandView.Lucide(
            MarkCheck, 15, 2.67, foreground);
        mark.Opacity = 0.9;
        mark.Margin = new WinUI.Thickness(
            5.5, 1.5, 1.5, 1.5);
        mark.VerticalAlignment = WinUI.VerticalAlignment.Center;
        return mark;
    }

    /// <summary>
    /// A two-column grid: the star column stacks the placeholder under the text field in the same
    /// cell, and the auto column holds the filter button. It starts collapsed, and
    /// RenderMiniAppSearch shows or hides it through miniAppSearchFade.
    /// </summary>
    private WinUI.FrameworkElement BuildMiniAppSearch()
    {
        miniAppSearch = new() { ColumnSpacing = 10 };
        miniAppSearch.Margin = new WinUI.Thickness(10, 0, 12, 0);
        miniAppSearch.VerticalAlignment = WinUI.VerticalAlignment.Center;
        miniAppSearch.Visibility = WinUI.Visibility.Collapsed;
        WinUI.Controls.Grid.SetColumn(miniAppSearch, 1);
        miniAppSearch.ColumnDefinitions.Add(new()
        {
            Width = new(1, WinUI.GridUnitType.Star),
        });
        miniAppSearch.ColumnDefinitions.Add(new()
        {
            Width = WinUI.GridLength.Auto,
        });
        // Not hit-test visible, so clicks on the placeholder reach the text field beneath it.
        miniAppPlaceholder = new()
        {
            FontSize = 15,
            Foreground = fieldPlaceholder,
            VerticalAlignment = WinUI.VerticalAlignment.Center,
            TextTrimming = WinUI.TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        miniAppSearch.Children.Add(miniAppPlaceholder);
        miniAppField = new()
        {
            FontSize = 15,
            MinHeight = 0,
            Padding = new(0, 4, 0, 4),
            Foreground = foreground,
            SelectionHighlightColor = accent,
            VerticalAlignment = WinUI.VerticalAlignment.Center,
            IsSpellCheckEnabled = false,
        };
        Plain(miniAppField);
        // The placeholder is repainted on every change. Text set by RenderMiniAppSearch is not
        // sent back to the bar, because settingMiniAppText is true during that write.
        miniAppField.TextChanged += (_, _) =>
        {
            PaintMiniAppPlaceholder();
            if (!settingMiniAppText)
                bar.MiniAppSearchChanged(id, miniAppField.Text);
        };
        // While an IME composition runs, the placeholder stays hidden even if Text is still empty,
        // and the bar is told about the composition.
        miniAppField.TextCompositionStarted += (_, _) =>
        {
            miniAppComposing = true;
            PaintMiniAppPlaceholder();
            bar.Composing(id, true);
        };
        miniAppField.TextCompositionEnded += (_, _) =>
        {
            miniAppComposing = false;
            PaintMiniAppPlaceholder();
            bar.Composing(id, false);
        };
        miniAppSearch.Children.Add(miniAppField);
        var title = new WinUI.Controls.StackPanel
        {
            Orientation = WinUI.Controls.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = WinUI.VerticalAlignment.Center,
        };
        miniAppFilterTitle = new()
        {
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = ForegroundAt(0.8),
            VerticalAlignment = WinUI.VerticalAlignment.Center,
            MaxWidth = 160,
            TextTrimming = WinUI.TextTrimming.CharacterEllipsis,
        };
        title.Children.Add(miniAppFilterTitle);
        title.Children.Add(IslandView.Lucide(
            MarkFilterChevron, 11, 2.73, muted,
            10));
        miniAppFilter = new()
        {
            Child = title,
            Height = 30,
            Padding = new(11.5, 0, 9.5, 0),
            CornerRadius = new(10),
            Background = controlFill,
            BorderBrush = controlStroke,
            BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = WinUI.Controls.BackgroundSizing.OuterBorderEdge,
            VerticalAlignment = WinUI.VerticalAlignment.Center,
            Visibility = WinUI.Visibility.Collapsed,
        };
        // The filter border follows hover in and out through PaintMiniAppFilter.
        miniAppFilter.PointerEntered += (_, _) =>
        {
            miniAppFilterHovered = true;
            PaintMiniAppFilter();
        };
        Leaves(miniAppFilter, () =>
        {
            miniAppFilterHovered = false;
            PaintMiniAppFilter();
        });
        // Both the ButtonBox action and the border's handled Tapped event open the menu. The 300
        // ms guard in OpenMiniAppFilter stops a tap that has just closed the menu from reopening
        // it.
        var filterButton = new ButtonBox(OpenMiniAppFilter)
        {
            VerticalAlignment = WinUI.VerticalAlignment.Center,
        };
        filterButton.Children.Add(miniAppFilter);
        miniAppFilter.Tapped += (_, events) =>
        {
            events.Handled = true;
            OpenMiniAppFilter();
        };
        WinUI.Controls.Grid.SetColumn(filterButton, 1);
        miniAppSearch.Children.Add(filterButton);
        miniAppSearchFade = new(
            miniAppSearch, 180, 0, 0, 0.58,
            1);
        return miniAppSearch;
    }

    /// <summary>
    /// The placeholder is visible only when the field is empty and no composition is in progress.
    /// </summary>
    private void PaintMiniAppPlaceholder()
    {
        miniAppPlaceholder.Visibility = Shows(miniAppField.Text == ""
            && !miniAppComposing);
    }

    /// <summary>
    /// The filter looks lit while it is hovered or its menu is open.
    /// </summary>
    private void PaintMiniAppFilter()
    {
        var lit = miniAppFilterHovered || miniAppFilterOpen;
        miniAppFilter.Background = lit ? controlHoverFill : controlFill;
        miniAppFilter.BorderBrush = lit
            ? controlHoverStroke
            : controlStroke;
    }

    /// <summary>
    /// Does nothing when the current look has no filter, or when the menu closed less than 300 ms
    /// ago.
    /// </summary>
    private void OpenMiniAppFilter()
    {
        var filter = look?.MiniApp?.Search?.Filter;
        if (filter is null || Environment.TickCount64 - miniAppFilterClosed
            < 300) return;
        var menu = new Controls.MenuFlyout();
        menu.ShouldConstrainToRootBounds = false;
        menu.SystemBackdrop = new GlassBackdrop(light);
        menu.MenuFlyoutPresenterStyle = MenuPresenter(light);
        foreach (var item in filter.Items)
        {
            // Each pick handler captures the value of its own item to report.
            var selected = item.Value;
            // An item is checked when its value equals the filter's current value.
            var entry = IslandView.SystemMenuItem(new Controls.ToggleMenuFlyoutItem
            {
                Text = item.Title,
                IsChecked = item.Value == filter.Value,
            });
            MenuWatch.OnPick(entry, () =>
            {
                // Reports the pick, then returns focus to the search field.
                bar.MiniAppFilter(id, selected);
                miniAppField.Focus(WinUI.FocusState.Programmatic);
            });
            menu.Items.Add(entry);
        }
        MenuWatch.Track(menu);
        menu.Closed += (_, _) =>
        {
            // The close time feeds the 300 ms reopen guard, and the lit state is cleared.
            miniAppFilterClosed = Environment.TickCount64;
            miniAppFilterOpen = false;
            PaintMiniAppFilter();
        };
        miniAppFilterOpen = true;
        PaintMiniAppFilter();
        // Drops the menu below the filter, left-aligned, with a 4 px gap.
        menu.ShowAt(miniAppFilter, new Controls.Primitives.FlyoutShowOptions
        {
            Placement = Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft,
            Position = new(0, miniAppFilter.ActualHeight + 4),
        });
    }

    /// <summary>
    /// Layout changes whenever a mini app is present, even without search. With a mini app the
    /// toolbar is 56 high and buttons are 32 with radius 16; without one the toolbar uses
    /// ToolbarHeight and buttons are 28 with radius 14. The close button shows only when there is
    /// no mini app.
    /// </summary>
    private void RenderMiniAppSearch(
        SmartBarLook look, SmartBarLook? was)
    {
        var search = look.MiniApp?.Search;
        var previous = was?.MiniApp?.Search;
        miniAppSearchFade?.Show(search is not null);
        closeButton.Visibility = Shows(look.MiniApp is null);
        var window = look.MiniApp is not null;
        toolbar.Height = window ? 56 : ToolbarHeight;
        toolbar.Padding = new(window
            ? 10 : 12, 0, window ? 16 : 14, 0);
        foreach (var button in new[] { homeButton, pageMoreButton })
        {
            button.Width = button.Height = window ? 32 : 28;
            button.CornerRadius = new(window ? 16 : 14);
        }
        miniAppSearch.Margin = new(window ? 8 : 10, 0, 12, 0);
        // Everything below requires a search model.
        if (search is null) return;
        miniAppPlaceholder.Text = search.Placeholder;
        AutomationProperties.SetName(miniAppField, search.Placeholder);
        // Overwrites the text only when it differs, with settingMiniAppText set so TextChanged
        // does not echo it to the bar. The caret then moves to the end.
        if (miniAppField.Text != look.MiniAppText)
        {
            settingMiniAppText = true;
            miniAppField.Text = look.MiniAppText;
            miniAppField.SelectionStart = miniAppField.Text.Length;
            settingMiniAppText = false;
        }
        PaintMiniAppPlaceholder();
        miniAppFilter.Visibility = Shows(search.Filter is not null);
        if (search.Filter is { } filter)
        {
            // Shows the title of the item matching the current value, or an empty title if none
            // matches.
            miniAppFilterTitle.Text = filter.Items
                .FirstOrDefault(item => item.Value == filter.Value)?.Title ?? "";
            Controls.ToolTipService.SetToolTip(
                miniAppFilter, filter.Tooltip == "" ? null : filter.Tooltip);
            // The accessible name goes on the enclosing button when there is one. An empty tooltip
            // means no tooltip and the localized word "Filter" as the name.
            AutomationProperties.SetName(
                miniAppFilter.Parent as WinUI.FrameworkElement ?? miniAppFilter,
                filter.Tooltip == "" ? Word("Filter") : filter.Tooltip);
        }
        // When the page takes keys, the web content gets focus only on the render that enters that
        // state, so repeated renders don't refocus it.
        if (search.PageHasKeys)
        {
            if (previous is null || !previous.PageHasKeys)
                (web.Child as Controls.Control)?.Focus(
                    WinUI.FocusState.Programmatic);
            return;
        }
        // The field is focused only when there was no earlier search or the page just stopped
        // taking keys, and only when no row actions are shown. For example, previous PageHasKeys
        // true, now false and RowActions null focuses the field with the caret at the end.
        if (previous is not null && !previous.PageHasKeys) return;
        if (look.RowActions is not null) return;
        miniAppField.Focus(WinUI.FocusState.Programmatic);
        miniAppField.SelectionStart = miniAppField.Text.Length;
    }

    /// <summary>
    /// The bar has a star column for the leading content and an auto column for the right-aligned
    /// button capsule. The whole bar can be dragged at any time.
    /// </summary>
    private void BuildMiniApp()
    {
        var loader = BuildMiniAppLoading();
        Place(loader, 2);
        miniAppBar = new()
        {
            Height = BottomBarHeight, Margin = new(8, 0, 8, 8),
            VerticalAlignment = WinUI.VerticalAlignment.Bottom,
            Visibility = WinUI.Visibility.Collapsed, ColumnSpacing = 8,
        };
        miniAppBar.ColumnDefinitions.Add(new()
        {
            Width = new(1, WinUI.GridUnitType.Star),
        });
        miniAppBar.ColumnDefinitions.Add(new()
        {
            Width = WinUI.GridLength.Auto,
        });
        miniAppLeading = new()
        {
            HorizontalAlignment = WinUI.HorizontalAlignment.Left,
            VerticalAlignment = WinUI.VerticalAlignment.Center,
        };
        miniAppBar.Children.Add(miniAppLeading);
        miniAppButtons = new()
        {
            Orientation = WinUI.Controls.Orientation.Horizontal,
            Spacing = 6, VerticalAlignment = WinUI.VerticalAlignment.Center,
        };
        miniAppButtonsCapsule = GlassGroup(miniAppButtons, BottomCapsule, 6);
        miniAppButtonsCapsule.HorizontalAlignment = WinUI.HorizontalAlignment.Right;
        WinUI.Controls.Grid.SetColumn(miniAppButtonsCapsule, 1);
        miniAppBar.Children.Add(miniAppButtonsCapsule);
        Draggable(miniAppBar, () => true);
        Place(miniAppBar, 2);
    }

    /// <summary>
    /// Visibility, loading and the row-actions foot update on every render. The leading content and
    /// buttons are rebuilt only when the MiniApp object reference changes.
    /// </summary>
    private void RenderMiniApp(SmartBarLook look, SmartBarLook previous)
    {
        var app = look.MiniApp;
        miniAppBar.Visibility = Shows(app is not null);
        ShowMiniAppLoading(app?.Loading == true, app is null);
        if (rowActionsOverChat)
        {
            // The foot gap is 6 without a mini app and 56 with one, and the glass panels are
            // placed again to match.
            rowActionsFoot = app is null
                ? 6 : 56;
            PlaceGlassPanels();
        }
        RenderMiniAppSearch(look, previous);
        // A null app resets shownMiniApp, so the next app that appears is rebuilt even if it is
        // the same instance as before.
        if (app is null || ReferenceEquals(app, shownMiniApp))
        {
            shownMiniApp = app;
            return;
        }
        shownMiniApp = app;
        miniAppLeading.Child = MiniAppLeading(app);
        miniAppButtons.Children.Clear();
        // With Primary set and at least one action, the first action becomes a primary button
        // followed by a thin divider. Its keys are split on '+' with empty parts dropped, so
        // "Ctrl+Enter" gives Ctrl and Enter, and "" gives no keys.
        if (app.Primary && app.Actions is [var first, ..])
        {
            miniAppButtons.Children.Add(MiniAppBarButton(
                first.Title, first.Keys.Split('+', StringSplitOptions.RemoveEmptyEntries),
                true, () => bar.MiniAppPrimary(id)));
            miniAppButtons.Children.Add(new WinUI.Controls.Border
            {
                Width = 1, Height = 14,
                Margin = new(4, 0, 4, 0),
                Background = PlainInk(0.1),
                VerticalAlignment = WinUI.VerticalAlignment.Center,
            });
        }
        if (app.Actions.Count > 0) miniAppButtons.Children.Add(
            MiniAppBarButton(Word("Actions"), ["Ctrl", "K"], false,
                () => bar.MiniAppActions(id)));
        // The Actions button (Ctrl K) appears whenever there are any actions. With none, the
        // capsule is hidden, primary included.
        miniAppButtonsCapsule.Visibility = Shows(app.Actions.Count > 0);
    }

    /// <summary>
    /// A status, when present, replaces the icon and title. "success" and "failure" get solid
    /// symbols, and any other style gets a spinning ring.
    /// </summary>
    private Controls.Grid MiniAppLeading(SmartBarMiniApp app)
    {
        var leading = new Controls.Grid
        {
            ColumnSpacing = 8, VerticalAlignment = WinUI.VerticalAlignment.Center,
        };
        // Adds a part with its fill flag: true for the text that takes the remaining width, false
        // for symbol, icon and subtitle.
        void Add(WinUI.FrameworkElement part, bool fills) => AddLeading(leading, part, fills);
        if (app.Status is { } status)
        {
            leading.ColumnSpacing = 6;
            WinUI.FrameworkElement symbol = status.Style switch
            {
                "success" => ContextSymbols.Solid(
                    SolidCheckCircle,
                    14.86,
                    SystemGreen(1)),
                "failure" => ContextSymbols.Solid(
                    SolidXCircle,
                    14.86, SystemRed(1)),
                _ => new WinUI.Controls.ProgressRing
                {
                    IsActive = true,
                    Width = 14,
                    Height = 14,
                    MinWidth = 14,
                    MinHeight = 14,
                    Foreground = Ink(0.6),
                },
            };
            Add(symbol, false);
            Add(MiniAppText(status.Title, 13, muted), true);
            AutomationProperties.SetName(leading, status.Title);
            return leading;
        }
        if (app.Icon != "")
            Add(Icon(app.Icon, 18), false);
        // Falls back to the plugin name when the title is empty. The chosen name is also the
        // accessible name.
        var name = app.Title != "" ? app.Title : app.Plugin;
        Add(MiniAppText(name, 13, foreground), true);
        if (app.Subtitle != "")
        {
            var sub = MiniAppText("· " + app.Subtitle, 12, muted);
            sub.Opacity = 0.75;
            // Tabular numerals keep each digit the same width, so a changing numeric subtitle does
            // not shift the layout.
            WinUI.Documents.Typography.SetNumeralAlignment(
                sub, WinUI.FontNumeralAlignment.Tabular);
            Add(sub, false);
        }
        AutomationProperties.SetName(leading, name);
        return leading;
    }

    /// <summary>
    /// Builds a title followed by one key cap per key. The title gets a 4 px right margin only when
    /// keys follow.
    /// </summary>
    private ButtonBox MiniAppBarButton(
        string title, string[] keys, bool primary, Action run)
    {
        var capsule = new WinUI.Controls.StackPanel
        {
            Orientation = WinUI.Controls.Orientation.Horizontal,
            Spacing = 4,
        };
        capsule.Children.Add(new Controls.TextBlock
        {
            Text = title, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = primary ? foreground : ForegroundAt(0.88), MaxLines = 1,
            TextTrimming = WinUI.TextTrimming.CharacterEllipsis,
            Margin = new(0, 0, keys.Length != 0 ? 4 : 0, 0),
            VerticalAlignment = WinUI.VerticalAlignment.Center,
        });
        foreach (var key in keys) capsule.Children.Add(BarKey(key));
        var face = BarButton(capsule);
        face.PointerEntered += (_, _) => face.Background = hoverFill;
        // Hover fill is reapplied on move, so moving after a tap restores hover from the pressed
        // fill.
        face.PointerMoved += (_, _) => face.Background = hoverFill;
        Leaves(face, () => face.Background = clear);
        // The face's Tapped handler changes visuals only. The action itself runs through the
        // ButtonBox.
        face.Tapped += (_, _) =>
        {
            face.Background = pressedFill;
            Animation.Storyboard? peak = null;
            // peak is declared first so the lambda can read the storyboard that this call returns.
            peak = IslandView.PressPeakBeginIfAnimated(face, () => peak);
        };
        var button = new ButtonBox(run)
        {
            Tag = "button",
            VerticalAlignment = WinUI.VerticalAlignment.Center,
            Children = { face },
        };
        AutomationProperties.SetName(button, title);
        // The tooltip appends the keys, for example "Actions (Ctrl+K)". With no keys it is just
        // the title.
        Controls.ToolTipService.SetToolTip(button,
            keys.Length != 0 ? title + " (" + string.Join("+", keys) + ")" : title);
        return button;
    }

    /// <summary>
    /// A single-line text block that trims with an ellipsis, used for the leading title, status and
    /// subtitle.
    /// </summary>
    private static Controls.TextBlock MiniAppText(
        string text, double size, Media.Brush brush)
    {
        return new Controls.TextBlock
        {
            Text = text, FontSize = size, Foreground = brush, MaxLines = 1,
            TextTrimming = WinUI.TextTrimming.CharacterEllipsis,
            VerticalAlignment = WinUI.VerticalAlignment.Center,
        };
    }
}
