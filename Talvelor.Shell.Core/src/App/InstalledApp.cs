namespace Talvelor.Shell.Core.App;


/// <summary>
/// A request to place one shortcut for an installed app.
/// </summary>
public sealed record InstalledAppShortcut(
    string Folder,
    string Subfolder,
    string Name,
    string Args,
    string Icon,
    string AppId,
    string Description,
    string? Replace = null)
{
    /// <summary>
    /// The .lnk extension is always appended, so Name is the bare shortcut name; for example,
    /// "Editor" gives "Editor.lnk".
    /// </summary>
    public string FileName => Name + ".lnk";
}

/// <summary>
/// One shortcut that was written.
/// </summary>
public sealed record InstalledAppShortcutWritten(string Path);

/// <summary>
/// Metadata for the platform uninstall registry.
/// </summary>
public sealed record InstalledAppEntry(
    string DisplayName,
    string DisplayIcon,
    string Args,
    string Publisher);

/// <summary>
/// Description of a launched app's main window.
/// </summary>
public sealed record InstalledAppWindow(
    string AppId,
    string RelaunchCommand,
    string RelaunchName,
    string RelaunchIcon);
