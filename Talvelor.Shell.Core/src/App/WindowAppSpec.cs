namespace Talvelor.Shell.Core.App;

/// <summary>
/// The installed app a window stands for: its app id, the name and .ico its taskbar button
/// shows, and the link that relaunches it. InstalledApps.Window checks every field.
/// </summary>
public sealed class WindowAppSpec
{
    public string AppId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Args { get; set; } = "";
}
