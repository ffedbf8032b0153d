/*
 * Builds and keeps up the smart bar's action row: a horizontally scrolling glass capsule of glyph
 * buttons on the left, and a trailing row on the right with the model pill, voice, send and home
 * controls. BuildActions creates the grid once and wires SizeChanged handlers, so any resize
 * re-runs MeasureInput, FitModelPill and FadeGlyphEnd. RenderActions is then run for each look. It
 * moves the row between grid rows 3 and 6, shows or hides each group, and refreshes glyphs,
 * tooltips and automation names. When the look has no actions, it closes every open flyout. Each
 * opener sets its button's Open flag and clears its tooltip, and the matching flyout's Closed
 * handler clears the flag and restores the tooltip.
 */
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using UiColors = Microsoft.UI.Colors;
using Talvelor.Shell.Core.Native;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Hosting;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Capture;
using Windows.Graphics.Effects;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;
using VkKey = Talvelor.Shell.Core.Native.CuKeys.Key;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    /// <summary>
    /// Builds the row and stores its parts in fields (actions, glyphScroll, glyphRow, glyphRoom,
    /// trailingRow, the action buttons and groups), which the other methods here read.
    /// </summary>
    FrameworkElement BuildActions()
    {
        // The row starts collapsed; RenderActions shows it once a look carries actions.
        actions = new Grid
        {
            Padding = new Thickness(AgentPickerBarSide, 2, AgentPickerBarSide, 2),
            Background = clear,
            Visibility = Visibility.Collapsed,
        };
        // In search mode the row's height is added to the reported bar height, so every resize
        // reports the height again.
        actions.SizeChanged += (_, _) =>
        MeasureInput();
        // Column 0 takes whatever width is left, so the glyph scroller shrinks and scrolls, while
        // column 1 sizes to the trailing row.
        actions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        moreAction = RowButton("More actions", OpenMore);
        SetActionGlyph(moreAction, "more", () => IslandView.Lucide(
            "M16 6 L7.586 14.586 A2 2 0 0 0 10.415 17.415 L18.829 8.829 A4 4 0 1 0 13.172 3.172 L4.793 11.723 A6 6 0 1 0 13.278 20.208 L21.657 11.657",
            19.8, 1.82, muted));
        // MenuFlyout paints its presenter flat, so the glass behind is the
        // island's alone—the same family as every flyout here at half-bleed.
        var moreGlass = new GlassBackdrop(light);
        // The lambda captures this backdrop, so running retints re-lights it with whatever light
        // holds at that time.
        retints.Add(() => moreGlass.SetLight(light));
        moreMenu = new()
        {
            Placement = FlyoutPlacementMode.Bottom,
            ShouldConstrainToRootBounds = false,
            SystemBackdrop = moreGlass,
            MenuFlyoutPresenterStyle = MenuPresenter(light),
        };
        moreMenu.Items.Add(MenuItem("Screen Shot", ScreenShotGlyph, "screenshot"));
        moreMenu.Items.Add(MenuItem("Upload File", UploadGlyph, "upload"));
        MenuWatch.Track(moreMenu);
        // Undoes OpenMore: clears the open flag, repaints and puts back the tooltip that OpenMore
        // removed.
        moreMenu.Closed += (_, _) =>
        {
            moreAction.Open = false;
            PaintAction(moreAction);
            ToolTipService.SetToolTip(moreAction.Button, Word("More actions"));
        };
        left.Children.Add(moreAction.Button);
        // No glyph is set here; RenderActions picks the permissions glyph from each look.
        permissionsAction = RowButton(
            "Permissions",
            OpenPermissions
        );
        permissionsGroup = ActionGroup(permissionsAction.Button);
        left.Children.Add(permissionsGroup);
        var permissionsGlass = new GlassBackdrop(light);
        retints.Add(() => permissionsGlass.SetLight(light));
        permissionsPanel = new()
        {
            Placement = FlyoutPlacementMode.Bottom,
            ShouldConstrainToRootBounds = false,
            AreOpenCloseAnimationsEnabled = false,
            SystemBackdrop = permissionsGlass,
            FlyoutPresenterStyle = PanelStyle(light, 340, 10, ClearFill),
        };
        // The restored tooltip comes from the current look, which may have lost its permissions
        // since the panel opened.
        permissionsPanel.Closed += (_, _) =>
        {
            permissionsAction.Open = false;
            PaintAction(permissionsAction);
            ToolTipService.SetToolTip(
                permissionsAction.Button,
                PermissionsTip(look?.Actions?.Permissions)
            );
        };
        BuildAgentPicker();
        BuildModelPicker();
        liveScreenAction = RowButton(
            "Live Screen (Ctrl+L)",
            PressLiveScreen
        );
        liveScreenGroup = ActionGroup(liveScreenAction.Button);
        left.Children.Add(liveScreenGroup);
        BuildLiveScreen();
        var doodleAction = RowButton(
            "Screen Doodle",
            () => bar.Toolbar(id, "doodle")
        );
        SetActionGlyph(
            doodleAction,
            "doodle",
            () =>
                IslandView.Lucide(
                    ActionScribble,
                    20,
                    1.8,
                    muted
                )
        );
        doodleGroup = ActionGroup(doodleAction.Button);
        left.Children.Add(doodleGroup);
        tasksAction = RowButton(
            "New task (Ctrl+N)",
            () => bar.Toolbar(id, "tasks")
        );
        SetActionGlyph(
            tasksAction,
            "tasks",
            () =>
                IslandView.Lucide(
                    ActionClock,
                    18.46,
                    2.1,
                    muted
                )
        );
        // The tasks group is kept in no field, so RenderActions never changes its visibility; it
        // is shown from the start instead.
        left.Children.Add(ActionGroup(tasksAction.Button, shown: true));
        audioAction = RowButton(
            "Play Audio",
            () => bar.Toolbar(id, "audio")
        );
        audioGroup = ActionGroup(audioAction.Button);
        left.Children.Add(audioGroup);
        // One capsule behind the scrollee's whole content, its ends the rows'
        // own left and right.
        var rail = GlassGroup(left, ToolbarCapsule, inset: 3);
        rail.HorizontalAlignment = HorizontalAlignment.Left;
        glyphScroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = false,
            Content = rail,
        };
        // Registered with handledEventsToo so Shift+wheel still reaches ShiftWheelGlyphs after the
        // ScrollViewer has marked the event handled.
        glyphScroll.AddHandler(
            UIElement.PointerWheelChangedEvent,
            new PointerEventHandler(ShiftWheelGlyphs),
            true
        );
        // FadeGlyphEnd and FitModelPill compare this rail's full width against the visible
        // scroller width.
        glyphRow = rail;
        // The pill's fit depends on three widths, the rail, the whole row and the trailing row, so
        // a change in any of them re-checks it.
        rail.SizeChanged += (_, _) => FitModelPill();
        actions.SizeChanged += (_, _) => FitModelPill();
        // One composited fade over whatever the track scrolls under.
        rail.SizeChanged += (_, _) => FadeGlyphEnd();
        glyphScroll.SizeChanged += (_, _) => FadeGlyphEnd();
        // The scroller gets its own host grid so the fade visual can be attached as that host's
        // child visual, drawn over the scroller.
        glyphRoom = new();
        glyphRoom.Children.Add(glyphScroll);
        actions.Children.Add(glyphRoom);
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The button's label stays empty; the text lives in modelTitle inside the custom content
        // set below.
        modelAction = RowButton(
            "",
            () => bar.Toolbar(id, "model"),
            Rest.Bead
        );
        // NaN lets the pill size to its title instead of the fixed button width.
        modelAction.Button.Width = double.NaN;
        modelAction.Button.Padding = new Thickness(8, 0, 8, 0);
        // Stays collapsed until RenderActions finds a model and FitModelPill finds room for it.
        modelAction.Button.Visibility = Visibility.Collapsed;
        modelTitle = new()
        {
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = foreground,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        modelChevron = IslandView.Lucide(
            MarkModelChevron,
            14,
            2.86,
            foreground
        );
        modelChevron.Margin = new Thickness(-0.5, 1, -0.5, 1);
        modelChevron.VerticalAlignment = VerticalAlignment.Center;
        modelChevron.RenderTransformOrigin = new(0.5, 0.5);
        // TurnChevron casts this transform back to RotateTransform, so it must stay one.
        modelChevron.RenderTransform = new RotateTransform();
        // Not hit-testable, so pointer input passes through to the pill button.
        var modelContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        modelBolt = IslandView.FastMark(IslandView.ActionBlue);
        modelBolt.VerticalAlignment = VerticalAlignment.Center;
        modelBolt.Visibility = Visibility.Collapsed;
        modelContent.Children.Add(modelBolt);
        modelContent.Children.Add(modelTitle);
        modelContent.Children.Add(modelChevron);
        SetChild(modelAction.Button, modelContent);
        right.Children.Add(modelAction.Button);
        BuildVoice(right);
        sendToAi = BuildSendToAi();
        right.Children.Add(sendToAi);
        homeAction =
            RowButton("Back Home (Alt+K)", () => bar.Toolbar(id, "home"), Rest.Bead);
        SetActionGlyph(
            homeAction,
            "home",
            () =>
                IslandView.Lucide(
                    ActionHouse,
                    22,
                    1.5,
                    muted
                )
        );
        homeGroup = ActionGroup(homeAction.Button);
        right.Children.Add(homeGroup);
        Grid.SetColumn(right, 1);
        actions.Children.Add(right);
        trailingRow = right;
        right.SizeChanged += (_, _) => FitModelPill();
        return actions;
    }

    // A composited copy of the scroller, masked by a ramp at its right edge,
    // stands in for it while the glyphs overflow; hidden when nothing does.
    void FadeGlyphEnd()
    {
        double seen = glyphScroll.ActualWidth;
        // Example: a 300 px viewport over a 420 px rail fades, as long as 300 exceeds GlyphFade; a
        // rail only 1 px wider than the viewport does not count as overflow.
        bool fading = seen > GlyphFade && glyphRow.ActualWidth > seen + 1;
        // The composition chain is built lazily, the first time overflow occurs, and is kept
        // afterwards; later calls only resize it or toggle it.
        if (fading && glyphFade == null)
        {
            var compositor = ElementCompositionPreview
                .GetElementVisual(glyphRoom).Compositor;
            // The visual surface renders the scroller's own visual. Stretch None and zero
            // alignment ratios draw it unscaled from the top-left, so the copy lines up with the
            // original.
            glyphSurface = compositor.CreateVisualSurface();
            glyphSurface.SourceVisual = ElementCompositionPreview
                .GetElementVisual(glyphScroll);
            var face = compositor.CreateSurfaceBrush(glyphSurface);
            face.Stretch = CompositionStretch.None;
            face.HorizontalAlignmentRatio = 0;
            face.VerticalAlignmentRatio = 0;
            // With Absolute mapping the ramp runs in pixels: fully opaque up to seen minus
            // GlyphFade, then transparent by the right edge, so only the last GlyphFade pixels
            // fade.
            glyphRamp = compositor.CreateLinearGradientBrush();
            glyphRamp.MappingMode = CompositionMappingMode.Absolute;
            glyphRamp.ColorStops.Add(
                compositor.CreateColorGradientStop(0, Windows.UI.Color.FromArgb(255, 0, 0, 0))
            );
            glyphRamp.ColorStops.Add(
                compositor.CreateColorGradientStop(1, Windows.UI.Color.FromArgb(0, 0, 0, 0))
            );
            var mask = compositor.CreateMaskBrush();
            mask.Source = face;
            mask.Mask = glyphRamp;
            glyphFade = compositor.CreateSpriteVisual();
            glyphFade.Brush = mask;
            glyphFade.IsVisible = false;
            ElementCompositionPreview.SetElementChildVisual(
                glyphRoom,
                glyphFade
            );
        }
        // Nothing to hide until the chain exists, since it is only ever created on overflow.
        if (glyphFade == null)
            return;
        if (fading)
        {
            // Size and ramp follow the viewport on every overflowing call, so the fade stays at
            // the right edge as the width changes.
            var size = new Vector2((float)seen, (float)glyphScroll.ActualHeight);
            glyphSurface.SourceSize = size;
            glyphFade.Size = size;
            glyphRamp.StartPoint = new((float)(seen - GlyphFade), 0);
            glyphRamp.EndPoint = new((float)seen, 0);
        }
        // Swapping visibility only on a change avoids touching the visuals on every resize.
        if (fading == glyphFading)
            return;
        glyphFading = fading;
        glyphFade.IsVisible = fading;
        // While the faded copy is showing, the real scroller is made transparent so its glyphs are
        // not drawn twice.
        ElementCompositionPreview
            .GetElementVisual(glyphScroll)
            .Opacity = fading ? 0 : 1;
    }

    /// <summary>
    /// Turns a vertical wheel turn with Shift held into horizontal scrolling of the glyph row;
    /// horizontal wheels and plain scrolling are left to the ScrollViewer.
    /// </summary>
    void ShiftWheelGlyphs(object sender, PointerRoutedEventArgs e)
    {
        var props = e.GetCurrentPoint(glyphScroll).Properties;
        if (props.IsHorizontalMouseWheel || !e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
            return;
        e.Handled = true;
        // The delta is counted in 120-unit notches: a delta of 120 (wheel away) moves the offset
        // one GlyphWheelStep to the left, and -240 moves it two steps to the right.
        glyphScroll.ChangeView(
            glyphScroll.HorizontalOffset - props.MouseWheelDelta / 120d * GlyphWheelStep,
            null,
            null
        );
    }

    // The pill shows only when it fits beside the glyph row and the rest of
    // the trailing row; its last shown width is remembered while hidden.
    void FitModelPill()
    {
        var pill = modelAction.Button;
        // Records the width only while the pill is really laid out, so the check below still knows
        // its size after the pill is hidden.
        if (pill.Visibility == Visibility.Visible && pill.ActualWidth > 0)
            modelPillWidth = pill.ActualWidth;
        double inner = actions.ActualWidth - actions.Padding.Left - actions.Padding.Right;
        // Gives up until the row has been laid out and the pill has been measured at least once;
        // until then, visibility rests on modelPillFits as RenderActions finds it.
        if (inner <= 0 || modelPillWidth <= 0)
            return;
        // Room is the trailing row's width without the pill and its spacing, so it means the same
        // whether the pill is shown or not.
        double room = trailingRow.ActualWidth -
            (pill.Visibility == Visibility.Visible ? pill.ActualWidth + trailingRow.Spacing : 0);
        // Example: inner 600, rail 380, margin 8, pill 120, spacing 6 and room 80 sum to 594, so
        // the pill fits; a rail of 390 would hide it.
        bool fits = inner >= glyphRow.ActualWidth +
            trailingRow.Margin.Left + modelPillWidth + trailingRow.Spacing + room;
        // Visibility changes only when the result flips, and it still needs a model in the current
        // look.
        if (fits != modelPillFits)
        {
            modelPillFits = fits;
            pill.Visibility = Shows(look?.Actions?.Model is not null && fits);
        }
    }

    /// <summary>
    /// Reports the input row's height to the bar, plus the action row's height only when the row
    /// sits visibly in row 6 (search mode); a zero total is not reported.
    /// </summary>
    void MeasureInput()
    {
        double height = inputRow.ActualHeight;
        if (
            Grid.GetRow(actions) == 6
            && actions.Visibility == Visibility.Visible
        )
            height += actions.ActualHeight;
        if (height > 0)
            bar.Measured(id, height);
    }
    // All the per-mode chrome: glyph tints, the rows, the pills, tooltips.
    void RenderActions(SmartBarLook look)
    {
        // Search mode puts the row in grid row 6, below the input, with extra padding and a 54 px
        // minimum height; other modes use the slim row 3.
        bool search = look.Mode == "search";
        if (Grid.GetRow(actions) != (search ? 6 : 3))
        {
            Grid.SetRow(actions, search ? 6 : 3);
            actions.Padding = search
                ? new Thickness(AgentPickerBarSide, 7, AgentPickerBarSide, 12)
                : new Thickness(AgentPickerBarSide, 2, AgentPickerBarSide, 2);
            actions.MinHeight = search ? 54 : 0;
            // Moving rows changes whether this row counts toward the measured height, so the bar
            // is measured again.
            MeasureInput();
        }
        Visibility row = Shows(look.Actions != null);
        if (actions.Visibility != row)
        {
            actions.Visibility = row;
            MeasureInput();
        }
        actionsDivider.Visibility = Shows(look.Actions != null && !search);
        SmartBarActions actionSet = look.Actions;
        // With no actions every flyout, the live picker and the voice frames are closed, and the
        // per-group updates below are skipped.
        if (actionSet is null)
        {
            moreMenu.Hide();
            permissionsPanel.Hide();
            agentPanel.Hide();
            livePicker?.Hide();
            VoiceFrames(false);
            return;
        }
        permissionsGroup.Visibility =
            Shows(actionSet.Permissions != null);
        if (actionSet.Permissions is {} shield)
        {
            // The glyph key joins the mode with the sandbox flag, for example "ask+box" or "full",
            // so each combination gets its own key.
            SetActionGlyph(
                permissionsAction,
                (shield.Full ? "full" : "ask")
                    + (shield.Sandbox?.On ?? false ? "+box" : ""),
                () => PermissionsGlyph(shield)
            );
            AutomationProperties.SetName(
                permissionsAction.Button,
                PermissionsTip(shield)
            );
            // While the panel is open the tooltip stays cleared, as OpenPermissions left it; the
            // Closed handler puts it back.
            if (!permissionsAction.Open)
                ToolTipService.SetToolTip(
                    permissionsAction.Button,
                    PermissionsTip(shield)
                );
            // An open panel is rebuilt only when the permissions differ from the ones it shows, so
            // identical looks do not replace its content.
            if (permissionsPanel.IsOpen && !SamePermissions(shield, shownPermissions))
                permissionsPanel.Content = PermissionsContent(shield);
        }
        else
            permissionsPanel.Hide();
        liveScreenGroup.Visibility =
            Shows(actionSet.LiveScreen != null);
        if (actionSet.LiveScreen is {} live)
        {
            liveScreenAction.Active = live.On;
            SetActionGlyph(liveScreenAction, "live", LiveScreenFace);
            PaintAction(liveScreenAction);
        }
        livePicker?.Render(actionSet.LiveScreen);
        doodleGroup.Visibility = Shows(actionSet.Doodle);
        homeGroup.Visibility =
            Shows(look.Mode == "chat");
        // Example: a ClearKey of "Esc" gives the tip "Back Home (Esc)"; an empty key drops the
        // parentheses.
        string homeWord = look.ClearKey != ""
            ? Word("Back Home (" + look.ClearKey + ")")
            : Word("Back Home");
        ToolTipService.SetToolTip(homeAction.Button, homeWord);
        AutomationProperties.SetName(homeAction.Button, homeWord);
        // When a task-list shortcut is given, it goes on a second paragraph under the new-task
        // tip.
        ToolTipService.SetToolTip(
            tasksAction.Button,
            look.Tasks != ""
                ? Word("New task (Ctrl+N)")
                    + "\n\n"
                    + Word("List Tasks") + " (" + look.Tasks + ")"
                : Word("New task (Ctrl+N)")
        );
        audioGroup.Visibility =
            Shows(actionSet.Audio != null);
        if (actionSet.Audio is {} audio)
        {
            // Each audio icon gets its own path, size and stroke: "pause" shows bars, "on" a
            // speaker with waves, and any other value a crossed-out speaker.
            var (glyph, side, stroke) = audio.Icon switch
            {
                "pause" => (ActionBars, 16, 2.625),
                "on" => (
                    "M11 4.702a.705.705 0 0 0-1.203-.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0-1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997.413l3.383 3.384A.705.705 0 0 0 11 19.298z M16 9a5 5 0 0 1 0 6 M19.364 18.364a9 9 0 0 0 0-12.728",
                    20,
                    1.8
                ),
                _ => (ActionSpeakerSlash, 17, 2.13),
            };
            SetActionGlyph(
                audioAction,
                audio.Icon,
                () => IslandView.Lucide(glyph, side, stroke, muted)
            );
            string tip = Word(
                audio.Icon == "pause" ? "Stop Audio" : "Play Audio"
            );
            ToolTipService.SetToolTip(audioAction.Button, tip);
            AutomationProperties.SetName(audioAction.Button, tip);
        }
        // The pill needs both a model in the look and enough room from FitModelPill.
        modelAction.Button.Visibility =
            Shows(actionSet.Model != null && modelPillFits);
        if (actionSet.Model is {} model)
        {
            // Example: title "Pro" with reasoning "high" reads "Pro · high"; with empty reasoning
            // it reads "Pro".
            string text = model.Reasoning == ""
                ? model.Title
                : model.Title + " · " + model.Reasoning;
            modelTitle.Text = text;
            modelBolt.Visibility =
                Shows(model.Fast != "");
            AutomationProperties.SetName(
                modelAction.Button,
                model.Fast == "" ? text : text + ", Fast mode on"
            );
            // The disclosure points at this chip even under the agent
            // menu that answers it—open means anchored, not one menu.
            modelAction.Open = look.Picker == "model"
                || actionSet.AgentPicker != null || actionSet.ModelPicker != null;
            PaintAction(modelAction);
            TurnChevron(modelAction.Open);
        }
        RenderAgentPicker(actionSet.AgentPicker);
        RenderVoice(actionSet);
    }

    /// <summary>
    /// Turns the model chevron to 90 degrees for open and back to 0 for closed, doing nothing if
    /// already in that state.
    /// </summary>
    void TurnChevron(bool down)
    {
        if (down == chevronDown)
            return;
        chevronDown = down;
        var turn = (RotateTransform)modelChevron.RenderTransform;
        double from = turn.Angle;
        // A turn still running is stopped, and the new one starts from the angle read above, so
        // reversing midway has no jump.
        chevronTurn?.Stop();
        chevronTurn = null;
        // The final angle is set before the check, so it is right even when system animations are
        // off and no storyboard runs.
        turn.Angle = down ? 90 : 0;
        if (!new UISettings().AnimationsEnabled)
            return;
        var story = new Storyboard();
        CurveFrames.Add(
            story,
            turn,
            "Angle",
            from,
            turn.Angle,
            ChipSpringResponse,
            CurveFrames.EaseInOut
        );
        chevronTurn = story;
        story.Begin();
    }

    /// <summary>
    /// Marks the button open and removes its tooltip so none shows over the menu; the menu's Closed
    /// handler undoes both.
    /// </summary>
    void OpenMore()
    {
        moreAction.Open = true;
        PaintAction(moreAction);
        ToolTipService.SetToolTip(moreAction.Button, null);
        moreMenu.ShowAt(moreAction.Button);
    }

    /// <summary>
    /// Acts as a toggle: a second press closes the open panel, and a press when the look has no
    /// permissions does nothing.
    /// </summary>
    void OpenPermissions()
    {
        if (look?.Actions?.Permissions is not {} permissions)
            return;
        if (permissionsPanel.IsOpen)
        {
            permissionsPanel.Hide();
            return;
        }
        // The content is rebuilt from the current permissions on each open, so the panel never
        // shows an older state.
        permissionsPanel.Content = PermissionsContent(permissions);
        permissionsAction.Open = true;
        PaintAction(permissionsAction);
        ToolTipService.SetToolTip(permissionsAction.Button, null);
        permissionsPanel.ShowAt(permissionsAction.Button);
    }
}
