using Talvelor.Shell.Native;
using Talvelor.Shell.Core.Native;

using System.Runtime.InteropServices;

namespace Talvelor.Shell;

/// <summary>
/// The user's avatar menu as a native Win32 popup, shown at a given point under its owner
/// window. Blocks until the user picks or dismisses.
/// </summary>
internal static partial class PopupMenu
{
    public static volatile bool Showing;  // true while the menu is open

    const uint MfGrayed = 0x0001, MfChecked = 0x0008, MfPopup = 0x0010, MfByCommand = 0x0000;

    /// `CheckMenuRadioItem` from <c>user32.dll</c>, declared here directly.
    [DllImport("user32.dll")]
    static extern bool CheckMenuRadioItem(nint menu, uint first, uint last, uint check, uint flags);

    /// The menu's dark mode and its flush have no named export: uxtheme gives them by ordinal only.
    [DllImport("kernel32.dll")]
    static extern unsafe nint GetProcAddress(nint module, nint ordinal);

    /// Shows the menu at `x`, `y` and returns the picked item's action, or "" when dismissed.
    public static string Show(nint owner, IReadOnlyList<AvatarMenuItem> items, int x, int y, string theme)
    {
        if (items.Count == 0 || owner == 0)
        {
            return "";
        }

        UseTheme(theme);

        var actions = new List<string>();
        nint menu = PopupMenu.Build(items, actions);
        try
        {
            // Capture first: the popup briefly becomes the foreground window.
            nint previous = NativeMethods.GetForegroundWindow();
            SelectionHost.Raise(owner);

            // The flag covers the modal call; the finally clears it however the menu closes.
            PopupMenu.Showing = true;
            int id;
            try
            {
                id = NativeMethods.TrackPopupMenuEx(menu, NativeMethods.TpmRightButton | NativeMethods.TpmReturnCmd, x, y, owner, 0);
            }
            finally
            {
                PopupMenu.Showing = false;
            }
            NativeMethods.PostMessageW(owner, 0, 0, 0);   // a null message to the owner once the menu is gone
            if (previous is not 0 && previous != owner && NativeMethods.GetForegroundWindow() == owner)
            {
                // Clicking inside the menu left the owner foreground: push the real foreground
                // back through the host's selection path.
                SelectionHost.Raise(previous);
            }

            return id > 0 && id <= actions.Count ? actions[id - 1] : "";
        }
        finally
        {
            NativeMethods.DestroyMenu(menu);
        }
    }

    static nint Build(IReadOnlyList<AvatarMenuItem> items, List<string> actions)
    {
        var menu = NativeMethods.CreatePopupMenu();
        foreach (var item in items)
        {
            if (item.Type == "separator")
            {
                NativeMethods.AppendMenuW(menu, NativeMethods.MfSeparator, default, null);
                continue;
            }

            uint flags = item.Enabled is false ? PopupMenu.MfGrayed : 0;
            var submenu = item.Submenu;
            if (submenu is { Count: > 0 })
            {
                _ = NativeMethods.AppendMenuW(menu, flags | PopupMenu.MfPopup, (nuint)Build(submenu, actions), PopupMenu.Label(item.Label));
                continue;
            }

            actions.Add(item.Action);
            uint id = (uint)actions.Count;
            _ = NativeMethods.AppendMenuW(menu, flags | (item.Checked && item.Type != "radio" ? PopupMenu.MfChecked : 0), id, PopupMenu.Label(item.Label));
            if (item.Checked && item.Type == "radio")
            {
                _ = PopupMenu.CheckMenuRadioItem(menu, id, id, id, PopupMenu.MfByCommand);
            }
        }
        return menu;
    }

    static string Label(string label) => label.Replace("&", "&&");

    /// Win32 popup menus drawn in the theme: "dark" forces the dark menus, any other the light ones.
    public static unsafe void UseTheme(string theme)
    {
        var found = themes.Value;
        if (!found.Ready) return;
        found.SetMode(theme == "dark" ? 2 : 3); // ForceDark, ForceLight
        found.Flush();
    }

    static readonly unsafe Lazy<MenuThemes> themes = new Lazy<MenuThemes>(() =>
    {
        var found = new MenuThemes();
        if (Environment.OSVersion.Version.Build < 18362 || !NativeLibrary.TryLoad("uxtheme.dll", out nint uxtheme))
        {
            return found;
        }

        nint setMode = GetProcAddress(uxtheme, 135);
        nint flush = GetProcAddress(uxtheme, 136);
        if (setMode != 0 && flush != 0)
        {
            found.SetMode = (delegate* unmanaged[Stdcall]<int, int>)setMode;
            found.Flush = (delegate* unmanaged[Stdcall]<void>)flush;
            found.Ready = true;
        }
        return found;
    });

    sealed class MenuThemes
    {
        public bool Ready;
        public unsafe delegate* unmanaged[Stdcall]<int, int> SetMode;
        public unsafe delegate* unmanaged[Stdcall]<void> Flush;
    }
}
