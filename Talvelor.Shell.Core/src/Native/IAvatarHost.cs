/*
 * Host surface behind IShellPlatform.Avatar: it lists monitors, names the monitor under the
 * pointer, shows, clips, focuses and hides a named window, reads the pointer and a display's
 * refresh rate, opens a menu and schedules a delayed action.
 */
namespace Talvelor.Shell.Core.Native;

public interface IAvatarHost
{
    IReadOnlyList<IslandMonitor> Monitors();
    string PointerMonitor();
    /// <summary>
    /// The result is nullable, so a show can come back without a frame.
    /// </summary>
    IslandRect? Show(string window, IslandRect frame);
    void Clip(string window, IReadOnlyList<IslandRect> rects);
    void Hide(string window);
    void Focus(string window, bool on);
    void Capture(string window, bool shown);
    double RefreshRate(string display);
    bool Pointer(out int x, out int y, out bool pressed);
    string Menu(string window, IReadOnlyList<AvatarMenuItem> items);
    void After(TimeSpan delay, Action run);
}
