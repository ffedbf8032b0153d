namespace Talvelor.Shell.Core.App;

/// <summary>Pure logic of the paste path: which windows are never a paste target, and the delays
/// around a paste.</summary>
public static class PasteTarget {
    /// <summary>The class names Explorer's desktop and shell chrome use — never a paste target, BY EXACT NAME: desktop silently eats keystrokes. `Shell_TrayWnd` hosts the taskbar, the Clock, and the volume indicator.</summary>

    public static readonly IReadOnlySet<string> ShellClasses = new HashSet<string>(StringComparer.Ordinal) {

        "Shell_TrayWnd", "Shell_SecondaryTrayWnd",

        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland",

        "Progman", "WorkerW",

        "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",

    };



    /// <summary>Wait for the foreground change to settle before the paste keystroke.</summary>

    public static readonly TimeSpan FocusDelay = TimeSpan.FromMilliseconds(80);



    /// <summary>Delay between typed lines.</summary>

    public static readonly TimeSpan NewLineDelay = TimeSpan.FromMilliseconds(50);



    /// <summary>How long the pasted text stays on the clipboard before what was there is put back.</summary>

    public static readonly TimeSpan RestoreDelay = TimeSpan.FromSeconds(1);



    /// <summary>A class on the system chrome — never a paste target.</summary>

    public static bool IsShellWindow(string className) => ShellClasses.Contains(className);

}
