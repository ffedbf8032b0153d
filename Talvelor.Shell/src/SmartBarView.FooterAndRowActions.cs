/*
 * Builds and refreshes the lower part of the smart bar view: result buttons, the footer with its
 * settings, pin and update controls, a status indicator and an Actions capsule, and the
 * row-actions panel that is hosted in a glass popup. BuildFooter and BuildRowActions create the
 * elements and store them in fields, so they must run before RenderFooter and RenderRowActions,
 * which are called with each SmartBarLook. The render methods compare against what is already
 * shown, through shownActionsKey, shownRowActions and the indicator's Tag, and rebuild children
 * only when that differs. Gestures are sent back to bar together with this view's id.
 */
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Text;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Color = Windows.UI.Color;
using Point = Windows.Foundation.Point;
using Controls = Microsoft.UI.Xaml.Controls;
using Media = Microsoft.UI.Xaml.Media;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// The hand-made "smart bar" view: it realises each `SmartBarLook` and routes
/// gestures back to the bar.
sealed partial class SmartBarView
{
    /// <summary>
    /// Builds one result button. The title uses the foreground brush when first is true and the
    /// muted brush otherwise. Keycaps follow the title unless small is set. The face is wrapped by
    /// GlassBead into resultBeads, and both a tap on the face and the ButtonBox itself invoke the
    /// same run action.
    /// </summary>
    ButtonBox ResultButton(string title, string[] keys, bool small, bool first, Action run)
    {
        var content = new StackPanel {Orientation = Controls.Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center};
        // The 3-point right margin appears only when keycaps will actually follow, that is when
        // keys is non-empty and small is false.
        content.Children.Add(new TextBlock {Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = first ? foreground : muted, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, keys.Length > 0 && !small ? 3 : 0, 0), VerticalAlignment = VerticalAlignment.Center});
        if (!small)
            foreach (var key in keys)
                content.Children.Add(Keycap(key, BarKeycap, 10));
        var face = new Grid {MinHeight = BarKeycap, Padding = new Thickness(7, 3, 7, 3), Children = {content}};
        resultBeads.Add(GlassBead(face, 11));
        Flexes(face);
        Paint(face, false);
        // Entering and moving over the face both paint the hover state, and leaving paints the
        // resting state again.
        face.PointerEntered += (_, _) => Paint(face, true);
        face.PointerMoved += (_, _) => Paint(face, true);
        Leaves(face, () => Paint(face, false));
        face.Tapped += (_, _) => run();
        var box = new ButtonBox(run) {Tag = "button", VerticalAlignment = VerticalAlignment.Center, Children = {face}};
        AutomationProperties.SetName(box, title);
        // With keys the tooltip joins them with "+", so title "Open" with keys ["Ctrl", "K"] gives
        // "Open (Ctrl+K)". With no keys it is just the title.
        ToolTipService.SetToolTip(box, keys.Length > 0 ? $"{title} ({string.Join("+", keys)})" : title);
        return box;
    }

    /// <summary>
    /// A 1-point-wide, 12-point-high divider used between result buttons.
    /// </summary>
    Border ResultsLine() => new Border {Width = 1, Height = 12, Margin = new Thickness(2, 0, 2, 0), Background = Ink(0.16), VerticalAlignment = VerticalAlignment.Center};

    FrameworkElement BuildFooter()
    {
        // Starts collapsed. RenderFooter shows it only when look.Footer is set.
        footer = new Grid {Height = BottomBarHeight, Margin = new Thickness(8, 0, 8, 8), Visibility = Visibility.Collapsed};

        var controls = new StackPanel {Orientation = Controls.Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center};
        // footerGear and the local settings refer to the same button, which sends the "settings"
        // toolbar command.
        var settings = footerGear = Button("Settings (Ctrl+,)", () => bar.Toolbar(id, "settings"), true);
        SetChild(settings, Centered(IslandView.Lucide(ActionGear, 20, 1.8, gearInk)));
        Label("Settings", word => AutomationProperties.SetName(settings, word));
        controls.Children.Add(Slot(settings));
        footerPin = Button("Pin Window (Ctrl+P)", () => bar.Toolbar(id, "pin"), true);
        var pinIcon = IslandView.Lucide(ActionPin, 20.9, 1.84, pinInk);
        // The pin icon gets footerPinTurn as its transform so TurnPin can rotate it. The casts
        // reach the first Path inside the icon's Canvas, so RenderFooter can fill or clear it.
        // This relies on Lucide returning that exact element shape.
        pinIcon.RenderTransform = footerPinTurn;
        footerPinShape = (Path)((Canvas)pinIcon.Child).Children[0];
        SetChild(footerPin, Centered(pinIcon));
        retints.Add(() => footerPinShape.Fill = pinInk);
        Paint(footerGear, false);
        Paint(footerPin, false);
        Label("Pin Window", word => AutomationProperties.SetName(footerPin, word));
        controls.Children.Add(Slot(footerPin));
        // The update button is created collapsed. RenderFooter shows it only when look.Update is
        // non-empty.
        controls.Children.Add(footerUpdate = UpdateButton());
        var footerGroup = GlassGroup(controls, BottomCapsule, 4);
        footerGroup.HorizontalAlignment = HorizontalAlignment.Left;
        // footerControls and footerIndicator share the footer's single cell. RenderFooter shows
        // exactly one of them, depending on whether look.Indicator is null.
        footerControls = footerGroup;
        footer.Children.Add(footerGroup);

        footerIndicatorIcon = new Border {Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center};
        footerIndicatorText = new TextBlock {FontSize = 13, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1};
        footerIndicator = new StackPanel {Orientation = Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed};
        footerIndicator.Children.Add(footerIndicatorIcon);
        footerIndicator.Children.Add(footerIndicatorText);
        footer.Children.Add(footerIndicator);

        var action = new StackPanel {Orientation = Controls.Orientation.Horizontal, Spacing = 4};
        action.Children.Add(Said(new TextBlock {FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ForegroundAt(0.88), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center}, "Actions"));
        actionsButtonKeys = new StackPanel {Orientation = Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center};
        action.Children.Add(actionsButtonKeys);
        actionsButton = BarButton(action);
        // Both the ButtonBox and the Tapped handler on actionsButton call bar.ActionsButton(id).
        actionsButtonBox = new ButtonBox(() => bar.ActionsButton(id)) {VerticalAlignment = VerticalAlignment.Center};
        actionsButtonBox.Children.Add(actionsButton);
        actionsCapsule = GlassGroup(actionsButtonBox, BottomCapsule, 6);
        actionsCapsule.HorizontalAlignment = HorizontalAlignment.Right;
        // Hidden until RenderFooter receives a non-empty ActionsKey.
        actionsCapsule.Visibility = Visibility.Collapsed;
        actionsButton.PointerEntered += (_, _) => PaintBarButton(actionsButton, true);
        actionsButton.PointerMoved += (_, _) => PaintBarButton(actionsButton, true);
        Leaves(actionsButton, () => PaintBarButton(actionsButton, false));
        actionsButton.Tapped += (_, _) => bar.ActionsButton(id);
        Label("Actions", word => AutomationProperties.SetName(actionsButton, word));
        footer.Children.Add(actionsCapsule);
        return footer;
    }

    FrameworkElement BuildRowActions()
    {
        // A backdrop spanning three grid rows. Tapping anywhere on it closes the row actions, and
        // the tap is marked handled so it goes no further.
        rowActions = new Grid {Background = Solid(1, 0, 0, 0), Visibility = Visibility.Collapsed};
        Grid.SetRowSpan(rowActions, 3);
        rowActions.Tapped += (_, e) => {e.Handled = true; bar.CloseRowActions(id);};
        // Exactly 170 points, like the native panel, so the height never changes as
        // the list filters down to the fully-matching rows.
        var panel = rowActionsPanel = new Grid
        {
            Width = 300,
            Height = 170,
            // The row list owns the 10-point separator above the footer. Shorter detail
            // lists still leave that gap; longer lists may use it as their final inset.
            Padding = new Thickness(0, 0, 0, 9.5),
            CornerRadius = new CornerRadius(16),
            Background = Themed(
                Rgb(0.08, 0, 0, 0),
                Rgb(0, 0, 0, 0)),
            BorderBrush = ThemedGradient(
                new Point(0, 0),
                new Point(1, 1),
                [WhiteColor(0.221), WhiteColor(0.0715)],
                [InkColor(0.2), InkColor(0.2)]),
            BorderThickness = new Thickness(0.5),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge
        };
        panel.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Taps inside the panel are marked handled so they do not bubble on and close anything.
        panel.Tapped += (_, e) => e.Handled = true;

        // The gentle top glint, in a separate child so the interactive content
        // keeps the panel's own readable fill.
        var sheen = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15.5),
            Background = Sheen(),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            BorderBrush = LightRim(),
            IsHitTestVisible = false,
            Margin = new Thickness(0, 0, 0, -10)
        };
        // The sheen spans both rows. Its -10 bottom margin lets it reach into the panel's
        // 9.5-point bottom padding instead of stopping above it.
        Grid.SetRowSpan(sheen, 2);
        panel.Children.Add(sheen);

        // The search field: a magnifier and the input, nested in one soft
        // surface above the actions.
        var search = new Grid {ColumnSpacing = 8, Padding = new Thickness(7.5, 0, 0, 0)};
        // The magnifier takes its natural width and the text box takes all remaining width.
        search.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
        search.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        search.Children.Add(IslandView.Lucide(MarkMagnifier, 15, 2, muted, 13));
        actionsSearch = new TextBox
        {
            PlaceholderText = Word("Search actions..."),
            FontSize = 14,
            Padding = new Thickness(0),
            MinHeight = 0,
            IsSpellCheckEnabled = false,
            SelectionHighlightColor = accent,
            VerticalAlignment = VerticalAlignment.Center
        };
        Plain(actionsSearch);
        Label("Search actions", word => AutomationProperties.SetName(actionsSearch, word));
        // Every edit sends the full current text to bar as the filter. The composition events tell
        // bar when IME input is in progress.
        actionsSearch.TextChanged += (_, _) => bar.RowActionsFilter(id, actionsSearch.Text);
        actionsSearch.TextCompositionStarted += (_, _) => bar.Composing(id, true);
        actionsSearch.TextCompositionEnded += (_, _) => bar.Composing(id, false);
        Grid.SetColumn(actionsSearch, 1);
        search.Children.Add(actionsSearch);
        var searchSurface = new Border
        {
            Child = search,
            Height = 33,
            Margin = new Thickness(11.5, 11.5, 11.5, 8),
            CornerRadius = new CornerRadius(10),
            Background = controlFill,
            BorderBrush = controlStroke,
            BorderThickness = IslandView.CrystalEdge,
            BackgroundSizing = BackgroundSizing.OuterBorderEdge
        };
        panel.Children.Add(searchSurface);

        actionsList = new StackPanel {Padding = new Thickness(5.5, 0, 5.5, 0)};
        // Scrolls vertically only. IsTabStop is false so keyboard focus is not parked on the
        // scroller itself.
        actionsScroller = new ScrollViewer {Content = actionsList, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false};
        Grid.SetRow(actionsScroller, 1);
        panel.Children.Add(actionsScroller);

        // Any resize of the backdrop re-places the glass panels so the popup follows the layout.
        rowActions.SizeChanged += (_, _) => PlaceGlassPanels();
        rowActionsPopup = GlassPopup(panel);
        // Each time the popup opens, focus moves into the search field.
        rowActionsPopup.Opened += (_, _) => actionsSearch.Focus(FocusState.Programmatic);
        return rowActions;
    }

    /// <summary>
    /// Applies one look to the footer. The pinned state drives the icon fill (null clears it), the
    /// rotation, the paint, the tooltip and the automation name together, and update and indicator
    /// visibility follow the look's strings. Only the indicator and the Actions keycaps are rebuilt
    /// conditionally.
    /// </summary>
    void RenderFooter(SmartBarLook look)
    {
        footer.Visibility = Shows(look.Footer);
        footerPinShape.Fill = look.Pinned ? pinInk : null;
        TurnPin(footerPinTurn, look.Pinned);
        Paint(footerPin, look.Pinned, Hovered(footerPin));
        var pinWord = Word(look.Pinned ? "Unpin Window (Ctrl+P)" : "Pin Window (Ctrl+P)");
        ToolTipService.SetToolTip(footerPin, pinWord);
        AutomationProperties.SetName(footerPin, pinWord);
        footerUpdateTitle.Text = look.Update;
        footerUpdate.Visibility = Shows(look.Update != "");
        footerControls.Visibility = Shows(look.Indicator == null);
        footerIndicator.Visibility = Shows(look.Indicator != null);
        // The indicator is rewritten only when its text or icon differs from what is shown. The
        // icon name last applied is kept in the icon border's Tag for that comparison.
        if (look.Indicator is {} indicator &&
            (footerIndicatorText.Text != indicator.Text || footerIndicatorIcon.Tag as string != indicator.Icon))
        {
            footerIndicatorText.Text = indicator.Text;
            footerIndicatorIcon.Tag = indicator.Icon;
            // An empty icon string leaves no child and collapses the icon, so the text sits alone.
            footerIndicatorIcon.Child = indicator.Icon != "" ? Icon(indicator.Icon, 16) : null;
            footerIndicatorIcon.Visibility = Shows(indicator.Icon != "");
        }
        actionsCapsule.Visibility = Shows(look.ActionsKey != "");
        // Keycaps are rebuilt only when the key string changes. For example "Ctrl K" yields two
        // BarKeys and the tooltip "Actions (Ctrl+K)".
        if (look.ActionsKey != shownActionsKey)
        {
            shownActionsKey = look.ActionsKey;
            actionsButtonKeys.Children.Clear();
            foreach (var key in look.ActionsKey.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                actionsButtonKeys.Children.Add(BarKey(key));
            ToolTipService.SetToolTip(actionsButtonBox, $"{Word("Actions")} ({look.ActionsKey.Replace(' ', '+')})");
        }
    }

    /// <summary>
    /// Builds the update pill from three stacked layers: a canvas hosting a composition sprite that
    /// casts a drop shadow, a rounded Rectangle that the shadow is masked by, and the Border
    /// holding the title text. Hover switches every layer from the rest blue to the lit blue.
    /// </summary>
    Grid UpdateButton()
    {
        var rest = Color.FromArgb(0xFF, 0x47, 0x9E, 0xFF);
        var lit = Color.FromArgb(0xFF, 0x2E, 0x8F, 0xFA);
        footerUpdateTitle = new TextBlock {FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = new Media.SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center};
        Media.Brush fill = new Media.SolidColorBrush(rest);
        var pill = new Border
        {
            Height = 20,
            MinWidth = 44,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(10),
            Background = fill,
            Child = footerUpdateTitle
        };
        var capsule = new Rectangle
        {
            RadiusX = 10,
            RadiusY = 10,
            Fill = new Media.SolidColorBrush(rest),
            IsHitTestVisible = false
        };

        // The shadow and sprite come from the compositor of the capsule's own visual.
        var compositor = ElementCompositionPreview.GetElementVisual(capsule).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.Color = Color.FromArgb(0xFF, 0, 0, 0);
        shadow.BlurRadius = 10;
        shadow.Opacity = 0.16f;
        shadow.Offset = new Vector3(0, 2, 0);
        // The alpha mask gives the shadow the capsule's rounded outline instead of a plain
        // rectangle.
        shadow.Mask = capsule.GetAlphaMask();
        var sprite = compositor.CreateSpriteVisual();
        sprite.Shadow = shadow;
        var visual = new Canvas {IsHitTestVisible = false};
        ElementCompositionPreview.SetElementChildVisual(visual, sprite);
        // Whenever the pill resizes, the shadow sprite is resized to the capsule's current size.
        pill.SizeChanged += (_, _) => sprite.Size = new Vector2((float)capsule.ActualWidth, (float)capsule.ActualHeight);
        var hot = false;
        Color? applied = null;
        // Paints the shadow, capsule and pill with the lit colour while hot and the rest colour
        // otherwise. applied remembers the last colour, so repeated enter or leave events with no
        // change do nothing. Before the first hover the layers keep the rest colour they were
        // built with.
        void Paint()
        {
            Color color = hot ? lit : rest;
            if (applied == color)
                return;
            applied = color;
            shadow.Color = color;
            capsule.Fill = new Media.SolidColorBrush(color);
            fill = new Media.SolidColorBrush(color);
            pill.Background = fill;
        }
        // The shadow canvas comes first among the children so it draws beneath the capsule and the
        // pill.
        var box = new ButtonBox(() => bar.Toolbar(id, "update"))
        {
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Children = {visual, capsule, pill}
        };
        pill.PointerEntered += (_, _) => {hot = true; Paint();};
        Leaves(pill, () => {hot = false; Paint();});
        pill.Tapped += (_, _) => bar.Toolbar(id, "update");
        // Both the pill and its ButtonBox get the same accessible name.
        Label("Install Available Update", word => AutomationProperties.SetName(pill, word));
        Label("Install Available Update", word => AutomationProperties.SetName(box, word));
        return box;
    }

    /// <summary>
    /// Shows, updates or hides the row-actions panel for one look, keeping shownRowActions as the
    /// last state applied.
    /// </summary>
    void RenderRowActions(SmartBarLook look)
    {
        var ra = look.RowActions;
        // When the look has no row actions, the panel is torn down once. Focus then returns to the
        // main input if the look has one, otherwise to the mini-app field when its search page has
        // no keys, otherwise to the web child if it is a Control.
        if (ra is null)
        {
            if (shownRowActions is not null)
            {
                shownRowActions = null;
                actionRows.Clear();
                actionsList.Children.Clear();
                rowActions.Visibility = Visibility.Collapsed;
                PlaceGlassPanels();
                if (look.Input)
                    FocusInput();
                else if (look.MiniApp?.Search is {PageHasKeys: false})
                    miniAppField.Focus(FocusState.Programmatic);
                else if (look.MiniApp is not null && web.Child is Microsoft.UI.Xaml.Controls.Control focused)
                    focused.Focus(FocusState.Programmatic);
            }
            return;
        }
        // The panel counts as opening when nothing was shown before or when it now belongs to a
        // different row.
        var opening = shownRowActions is null || shownRowActions.Row != ra.Row;
        PlaceRowActions(look.Web && !look.List);
        // Rows are rebuilt on opening or when the action list differs element by element under
        // SequenceEqual. A change of selection alone only repaints the existing rows.
        if (opening || !ra.Actions.SequenceEqual(shownRowActions.Actions))
        {
            ArmHoverGate();
            actionRows.Clear();
            actionsList.Children.Clear();
            for (var i = 0; i < ra.Actions.Count; i++)
                actionsList.Children.Add(ActionRow(ra.Actions[i], i));
        }
        // The previous selection is read before shownRowActions is replaced, so a changed
        // selection can be detected below.
        var was = shownRowActions?.Selected;
        shownRowActions = ra;
        rowActions.Visibility = Visibility.Visible;
        if (!rowActionsPopup.IsOpen)
            rowActions.UpdateLayout(); // measure the freshly rebuilt rows on the hidden panel
        PlaceGlassPanels();
        // Every row is repainted on each render, so selection and hover looks always match the
        // current state.
        for (var i = 0; i < actionRows.Count; i++)
            PaintActionRow(i);
        // The selected row is scrolled into view only on opening or when the selection changed. An
        // index of 3 with three rows fails the bounds check and is skipped.
        if (ra.Selected < actionRows.Count && (opening || ra.Selected != was))
            actionRows[ra.Selected].StartBringIntoView(new BringIntoViewOptions {AnimationDesired = false});
        if (opening)
        {
            // The text is assigned only when it differs, because assigning raises TextChanged,
            // which sends the filter back to bar.
            if (actionsSearch.Text != ra.Filter)
                actionsSearch.Text = ra.Filter;
            // A reopened list starts scrolled to the top, jumping there without animation.
            actionsScroller.ChangeView(null, 0, null, true);
            actionsSearch.Focus(FocusState.Programmatic);
        }
    }
}
