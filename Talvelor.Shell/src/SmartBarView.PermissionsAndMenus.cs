/*
 * Builds the smart bar's permissions shield and the pieces around its menus and quick actions. It
 * makes the shield's tooltip text and glyph, then a flyout panel with one row per approval option
 * and, when present, a sandbox switch. None of these rows change state themselves: taps and picks
 * send an action string through bar.Toolbar(id, …), and the panel is redrawn from the next
 * permissions snapshot. It also supplies themed presenter styles for menus and floating cards, and
 * builds 28x28 action pills. A pill repaints whenever its hover state changes, and its glyph is
 * swapped without removing the glass layer beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvelor.Shell.Core.Native;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Panel = Microsoft.UI.Xaml.Controls.Panel;

namespace Talvelor.Shell
{
    internal sealed partial class SmartBarView
    {
        // MARK: - Sandbox & permissions

        // The shield's flyout title: the current mode, named with its sandbox state.
        private string PermissionsTip(SmartBarPermissions shield)
        {
            // A null shield, or a Value that no option carries, leaves current null and gives the
            // plain title; duplicate values resolve to the first matching option.
            var current = shield?.Options.FirstOrDefault(option => option.Value == shield.Value);
            if (current == null) return Word("Permissions");
            // Word translates the template before the option title is formatted in; a null or off
            // Sandbox gives the shorter form.
            return shield.Sandbox?.On == true ? string.Format(Word("Permissions: {0}, Sandbox on"), current.Title) : string.Format(Word("Permissions: {0}"), current.Title);
        }

        // The shield glyph: an orange full access shield, with the sandbox cube in its
        // corner when the sandbox is on.
        private FrameworkElement PermissionsGlyph(SmartBarPermissions shield)
        {
            // Unlike PermissionsTip, shield must be non-null here; Full alone picks the orange
            // ink, and every other mode uses muted.
            var ink = shield.Full ? Themed(IslandView.ActionOrange, Rgb(1, 255, 141, 40)) : muted;
            var glyph = IslandView.ShieldGlyph(shield.Full, ink, 18.7, 1.8);
            // With the sandbox off or absent, the bare glyph is returned, so callers get either
            // the glyph or a 30x30 grid wrapping it.
            if (shield.Sandbox?.On != true) return glyph;
            // The wrapper ignores hit tests, so pointer events reach the control beneath.
            var nested = new Grid { Width = 30, Height = 30, IsHitTestVisible = false };
            glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center;
            nested.Children.Add(glyph);
            var cube = IslandView.Lucide("M21 8 A2 2 0 0 0 20 6.27 L13 2.27 A2 2 0 0 0 11 2.27 L4 6.27 A2 2 0 0 0 3 8 V16 A2 2 0 0 0 4 17.73 L11 21.73 A2 2 0 0 0 13 21.73 L20 17.73 A2 2 0 0 0 21 16 Z M3.3 7 L12 12 L20.7 7 M12 22 V12", 8, 3.2, ink);
            // The cube is drawn at size 8 in the same ink as the shield, so it turns orange with
            // Full, and it sits 4 pixels in from the bottom-right corner.
            cube.HorizontalAlignment = HorizontalAlignment.Right; cube.VerticalAlignment = VerticalAlignment.Bottom; cube.Margin = new Thickness(0, 0, 4, 4);
            nested.Children.Add(cube);
            return nested;
        }

        /// <summary>
        /// a must be non-null; a null b is never equal. Options must match in order on value, title
        /// and description, so a reordering counts as a change. Two null sandboxes compare equal,
        /// but a null sandbox never equals one whose On is false, since null differs from false.
        /// </summary>
        private static bool SamePermissions(SmartBarPermissions a, SmartBarPermissions b) =>
            b != null && a.Value == b.Value && a.Options.Select(option => (option.Value, option.Title, option.Description)).SequenceEqual(
                b.Options.Select(option => (option.Value, option.Title, option.Description))) &&
                a.Sandbox?.On == b.Sandbox?.On && a.Sandbox?.Available == b.Sandbox?.Available && a.Sandbox?.Failed == b.Sandbox?.Failed && a.Sandbox?.Description == b.Sandbox?.Description;

        // The shield panel: a header with a "Learn more" link, a checkmark row for each
        // option, and the sandbox toggle below a divider (SamePermissions keeps an
        // unchanged snapshot from rebuilding it).
        private FrameworkElement PermissionsContent(SmartBarPermissions shield)
        {
            // The drawn snapshot is stored before building, so later comparisons are made against
            // what the panel actually shows.
            shownPermissions = shield;
            var stack = new StackPanel { Width = 320, Padding = new Thickness(0, 8, 0, 8), RequestedTheme = Theme };
            var header = new StackPanel { Spacing = 4, Padding = new Thickness(16, 12, 16, 12) };
            header.Children.Add(new TextBlock { Text = Word("How should Talvelor's actions be approved?"), FontSize = 14, LineHeight = 16.7, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, FontWeight = FontWeights.SemiBold, Foreground = foreground, TextWrapping = TextWrapping.Wrap });
            var learnText = new TextBlock { Text = Word("Learn more"), FontSize = 12, LineHeight = 14.3, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = muted };
            var learn = new Border { Background = clear, HorizontalAlignment = HorizontalAlignment.Left, Child = learnText, Tag = "button" };
            learn.PointerEntered += (_, _) => learnText.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
            Leaves(learn, () => learnText.TextDecorations = Windows.UI.Text.TextDecorations.None);
            // The link only reports "permissionsLearnMore" to the bar; it opens nothing itself.
            learn.Tapped += (_, _) => bar.Toolbar(id, "permissionsLearnMore");
            AutomationProperties.SetName(learn, Word("Learn more"));
            header.Children.Add(learn);
            stack.Children.Add(header);
            // Rows are kept in the order they are added, so a list index doubles as the hover
            // index.
            var rows = new List<(Border row, bool current)>();
            // Shared by the row closures; null means the pointer is over no row.
            int? hovered = null;
            var lit = Themed(Rgb(0.1, 152, 152, 157), Rgb(0.1, 142, 142, 147));
            // A row lights on hover; any number of rows can be current, each with a checkmark.
            void Hover()
            {
                for (var index = 0; index < rows.Count; index++)
                {
                    var (row, current) = rows[index];
                    // Example: rows [A current, B, C] with the pointer on C give hovered 2, so A
                    // and C are lit and B is clear; on leaving, only A stays lit.
                    row.Background = index == hovered || current ? lit : clear;
                }
            }
            void Row(SmartBarPermissionOption option, bool current)
            {
                var row = PermissionRow(option, current);
                rows.Add((row, current));
                // The index is found by row reference when the pointer enters.
                row.PointerEntered += (_, _) => { hovered = rows.FindIndex(state => state.row == row); Hover(); };
                Leaves(row, () => { hovered = null; Hover(); });
                stack.Children.Add(row);
            }
            foreach (var option in shield.Options)
            {
                // Current is plain value equality: if shield.Value matches no option, no row gets
                // a checkmark, and duplicate values mark every match.
                Row(option, option.Value == shield.Value);
            }
            // The first paint, with hovered still null, lights the current rows before any pointer
            // event.
            Hover();
            var sandbox = shield.Sandbox;
            if (sandbox != null)
            {
                // The divider ignores hit tests so it never takes hover between rows.
                stack.Children.Add(new Border { Height = 1, Margin = new Thickness(10, 4, 10, 4), Background = Themed(Rgb(0.1, 255, 255, 255), Rgb(0.1, 0, 0, 0)), IsHitTestVisible = false });
                stack.Children.Add(SandboxRow(sandbox, lit));
            }
            return stack;
        }

        // The Sandbox row of the shield panel: a cell that toggles the sandbox, a switch
        // on the right, lit when hovered.
        private FrameworkElement SandboxRow(SmartBarSandbox sandbox, Brush lit)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = IslandView.Lucide("M21 8 A2 2 0 0 0 20 6.27 L13 2.27 A2 2 0 0 0 11 2.27 L4 6.27 A2 2 0 0 0 3 8 V16 A2 2 0 0 0 4 17.73 L11 21.73 A2 2 0 0 0 13 21.73 L20 17.73 A2 2 0 0 0 21 16 Z M3.3 7 L12 12 L20.7 7 M12 22 V12", 18, 1.7, muted);
            icon.HorizontalAlignment = HorizontalAlignment.Left; icon.VerticalAlignment = VerticalAlignment.Top; icon.Margin = new Thickness(0, 1, 0, 0);
            // An unavailable sandbox dims the icon and switch to half opacity and mutes the title.
            icon.Opacity = sandbox.Available ? 1 : 0.5;
            grid.Children.Add(icon);
            var title = Word("Sandbox");
            // The description goes through Word, whereas option titles and descriptions are shown
            // as given.
            var desc = Word(sandbox.Description);
            var texts = new StackPanel { Spacing = 4 };
            texts.Children.Add(new TextBlock { Text = title, FontSize = 15, LineHeight = 17.9, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, FontWeight = FontWeights.Medium, Foreground = sandbox.Available ? foreground : muted, TextWrapping = TextWrapping.Wrap });
            // Only a Failed of exactly true turns the description orange; false, or a null on a
            // nullable field, stays muted.
            texts.Children.Add(new TextBlock { Text = desc, FontSize = 13, LineHeight = 15.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = sandbox.Failed == true ? Themed(IslandView.ActionOrange, Rgb(1, 255, 141, 40)) : muted, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            var knob = IslandView.SmallSwitch(sandbox.On, Themed(Rgb(0.15, 255, 255, 255), Rgb(0.09, 0, 0, 0)));
            knob.VerticalAlignment = VerticalAlignment.Top; knob.Opacity = sandbox.Available ? 1 : 0.5;
            Grid.SetColumn(knob, 2);
            grid.Children.Add(knob);
            // The invoke callback rechecks Available, so invoking an unavailable row sends
            // nothing.
            var row = new InvokeBorder(() => { if (sandbox.Available) bar.Toolbar(id, "permissionSandbox"); }, null, InvokeBorder.Role.Button) { Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(8), Background = clear, Child = grid, Tag = "button" };
            AutomationProperties.SetName(row, title + ", " + desc);
            // The status strings are fixed English and are not passed through Word.
            AutomationProperties.SetItemStatus(row, sandbox.On ? "On" : "Off");
            if (sandbox.Available)
            {
                row.PointerEntered += (_, _) => row.Background = lit;
                Leaves(row, () => row.Background = clear);
                // Marking the tap handled keeps it from bubbling further. The switch keeps showing
                // sandbox.On from this snapshot until the panel is rebuilt.
                row.Tapped += (_, args) => { args.Handled = true; bar.Toolbar(id, "permissionSandbox"); };
            }
            return row;
        }

        // A permission row: shield icon, title and description, a checkmark when current;
        // the Full Access option is drawn in orange.
        private Border PermissionRow(SmartBarPermissionOption option, bool current)
        {
            // Null for non-Full options, so the ?? fallbacks below pick muted or the theme
            // colours.
            var orange = option.Full ? Themed(IslandView.FullAccessInk, Rgb(1, 255, 141, 40)) : null;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = IslandView.ShieldGlyph(option.Full, orange ?? muted, 18, 1.7);
            icon.HorizontalAlignment = HorizontalAlignment.Left; icon.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(icon);
            var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            // A Full option's title stays orange even when current; any other current title is
            // white.
            texts.Children.Add(new TextBlock { Text = option.Title, FontSize = 15, LineHeight = 17.9, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, FontWeight = FontWeights.Medium, Foreground = orange ?? (current ? White(1) : foreground), TextWrapping = TextWrapping.Wrap });
            texts.Children.Add(new TextBlock { Text = option.Description, FontSize = 13, LineHeight = 15.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = current ? White(0.8) : muted, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            if (current)
            {
                var check = IslandView.Checkmark(22.5, 1.7, White(1));
                // The negative right margin pulls the checkmark 3 pixels into the row's padding.
                check.VerticalAlignment = VerticalAlignment.Center; check.Margin = new Thickness(5, 0, -3, 0);
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }
            // A plain Border, so unlike the sandbox row this one responds only to Tapped.
            var row = new Border { Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(8), Background = clear, Child = grid, Tag = "button" };
            AutomationProperties.SetName(row, option.Title);
            // The panel is hidden before the action is sent. Value "x" sends "permission:x", and
            // tapping the already current row still sends it.
            row.Tapped += (_, args) => { args.Handled = true; permissionsPanel.Hide(); bar.Toolbar(id, "permission:" + option.Value); };
            return row;
        }

        // MARK: - Attached menus & panels

        // A presenter style that carries the light or dark theme.
        private static Style Presenter(Type presenter, bool light)
        {
            // The only setter forces the presenter's theme, so its contents follow the chosen
            // light or dark theme rather than the app's.
            var style = new Style(presenter);
            style.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, light ? ElementTheme.Light : ElementTheme.Dark));
            return style;
        }

        internal static Style MenuPresenter(bool light)
        {
            // The menu presenter takes a ClearFill background and the system radius and vertical
            // padding.
            var style = Presenter(typeof(MenuFlyoutPresenter), light);
            style.Setters.Add(new Setter(Control.BackgroundProperty, ClearFill));
            style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(SystemMenuRadius)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, SystemMenuPadding, 0, SystemMenuPadding)));
            // Zero minimums let the menu shrink to its items; the d suffix makes the boxed value a
            // double, matching the property's type.
            style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0d));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
            return style;
        }

        // Our own floating cards use the host's fixed dark/light materials.
        internal static Style PanelStyle(bool light, double maxWidth = 340, double corner = 10, Brush fill = null, double rim = 1)
        {
            var style = Presenter(typeof(FlyoutPresenter), light);
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            // A given fill replaces the default per-theme background.
            style.Setters.Add(new Setter(Control.BackgroundProperty, fill ?? (light ? Solid(245, 252, 252, 253) : Solid(245, 30, 30, 36))));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, light ? new SolidColorBrush(InkColor(0.10)) : White(0.10)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(rim)));
            style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(corner)));
            // Defaults to 340; AgentPanelStyle passes 368.
            style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, maxWidth));
            // The manager and the small card grow with their content: no scrollbar ever.
            style.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
            return style;
        }

        // MARK: - Menu items

        private MenuFlyoutItem MenuItem(string text, string glyph, string action)
        {
            var item = IslandView.SystemMenuItem(new MenuFlyoutItem { Icon = new FontIcon { Glyph = glyph, FontFamily = Fluent } }, false);
            // The text is set through Label's callback rather than assigned directly.
            Label(text, word => item.Text = word);
            // Picking the item sends its action string to the bar.
            MenuWatch.OnPick(item, () => bar.Toolbar(id, action));
            return item;
        }

        // MARK: - Quick actions

        // An action button: a 28x28 pill with a hover tint and its own tooltip; the
        // circle rest carries a glass bead.
        private SmartBarView.ActionButton RowButton(string tip, Action press, Rest rest = Rest.Bare)
        {
            // A 28 width with radius 14 makes a circle.
            var button = new ButtonBox(press) { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), BorderThickness = IslandView.CrystalEdge, VerticalAlignment = VerticalAlignment.Center, Tag = "button" };
            var action = new ActionButton(button, rest);
            // Only the Bead rest gets a glass bead, sized to the same 14 radius.
            if (rest == Rest.Bead) GlassBead(button, 14);
            PaintAction(action);
            Flexes(button);
            button.PointerEntered += (_, _) => { action.Hovered = true; PaintAction(action); };
            // This catches a pointer already over the button without an Entered having set
            // Hovered. The guard repaints only when the state actually changes.
            button.PointerMoved += (_, _) => { if (!action.Hovered) { action.Hovered = true; PaintAction(action); } };
            Leaves(button, () => { action.Hovered = false; PaintAction(action); }); // an open menu keeps the lit pill
            // Taps stop here so they don't reach the bar behind; the press runs through ButtonBox.
            button.Tapped += (_, args) => args.Handled = true;
            Label(tip, word => ToolTipService.SetToolTip(button, word));
            return action;
        }

        // An action's group: a border around its button, hidden unless shown.
        private static Border ActionGroup(UIElement button, bool shown = false) => new() { Child = button, Visibility = Shows(shown) };

        // Paints one pill: lit while hovered or while its flyout is open; the voice
        // pill's ink follows hover.
        private void PaintAction(ActionButton action)
        {
            // The live screen pill, once it has a face, is painted by its own routine and skips
            // PaintControl.
            if (action == liveScreenAction && liveFace != null) { PaintLiveScreen(); return; }
            // Copying the Color into the existing micInk brush updates every glyph drawn with it,
            // without rebuilding the glyph.
            if (action == voiceAction) micInk.Color = (action.Hovered ? fullInk : muted).Color;
            // Lit while hovered or while its flyout is open; Active is passed separately.
            PaintControl(action.Button, action.Rest, action.Hovered || action.Open, action.Active);
        }

        private static void SetChild(Panel button, UIElement child)
        {
            // Walking backward keeps RemoveAt from shifting indices not yet visited. Children
            // tagged GlassLayer survive, and everything else goes, including children that are not
            // FrameworkElements.
            for (var index = button.Children.Count - 1; index >= 0; index--) if ((button.Children[index] as FrameworkElement)?.Tag != GlassLayer) button.Children.RemoveAt(index);
            button.Children.Add(child);
        }

        private static void SetActionGlyph(ActionButton action, string key, Func<FrameworkElement> glyph)
        {
            // The key caches the current face: the same key returns before the factory is even
            // called.
            if (action.Glyph == key) return;
            action.Glyph = key;
            var face = glyph();
            // The face ignores hit tests so pointer events land on the button itself.
            face.HorizontalAlignment = HorizontalAlignment.Center; face.VerticalAlignment = VerticalAlignment.Center; face.IsHitTestVisible = false;
            SetChild(action.Button, face);
        }

        /// <summary>
        /// Alpha is scaled by 0.847, so alpha 1 gives 0.847 and alpha 0.5 gives 0.4235.
        /// </summary>
        private SolidColorBrush Primary(double alpha) => Themed(WhiteColor(0.847 * alpha), Rgb(0.847 * alpha, 0, 0, 0));

        // The agent panels: wide, rounded, clear and rimless.
        private Style AgentPanelStyle() => PanelStyle(light, 368, 18, ClearFill, 0);
    }
}
