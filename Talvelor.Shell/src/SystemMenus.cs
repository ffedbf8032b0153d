using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Talvelor.Shell.Core.Native;
using Windows.Foundation;

namespace Talvelor.Shell;

/// A view's popup menu as a XAML menu flyout at a point of its root: separators, checks, radios
/// and submenus as the items give them. `done` gets the picked action, or "" when dismissed.
internal static class SystemMenus
{
    public static void Show(UIElement root, Point at, IReadOnlyList<AvatarMenuItem> items, bool light, Action<string> done)
    {
        var finished = false;
        void Finish(string action)
        {
            if (finished) return;
            finished = true;
            done(action);
        }
        var flyout = new MenuFlyout
        {
            MenuFlyoutPresenterStyle = new Style(typeof(MenuFlyoutPresenter))
            {
                Setters = { new Setter(FrameworkElement.RequestedThemeProperty, light ? ElementTheme.Light : ElementTheme.Dark) },
            },
        };
        foreach (var item in items)
            flyout.Items.Add(Item(item, Finish));
        // A pick's click may land after the close, so the dismissal waits its turn behind it.
        flyout.Closed += (_, _) => root.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => Finish(""));
        flyout.ShowAt(root, new FlyoutShowOptions { Position = at, ShowMode = FlyoutShowMode.Standard });
    }

    static MenuFlyoutItemBase Item(AvatarMenuItem item, Action<string> pick)
    {
        if (item.Type == "separator")
            return new MenuFlyoutSeparator();
        MenuFlyoutItemBase made;
        if (item.Submenu is { Count: > 0 } submenu)
        {
            var sub = new MenuFlyoutSubItem { Text = item.Label };
            foreach (var child in submenu)
                sub.Items.Add(Item(child, pick));
            made = sub;
        }
        else
        {
            MenuFlyoutItem entry = item.Type == "radio" ? new RadioMenuFlyoutItem { IsChecked = item.Checked }
                : item.Type == "checkbox" || item.Checked ? new ToggleMenuFlyoutItem { IsChecked = item.Checked }
                : new MenuFlyoutItem();
            entry.Text = item.Label;
            entry.Click += (_, _) => pick(item.Action);
            made = entry;
        }
        made.IsEnabled = item.Enabled is not false;
        if (item.ToolTip != "")
            ToolTipService.SetToolTip(made, item.ToolTip);
        return made;
    }
}
