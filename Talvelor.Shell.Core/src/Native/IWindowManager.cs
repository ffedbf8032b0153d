/*
 * Window manager reached through IShellPlatform.WindowManager: it finds a target window, then
 * places, fullscreens or sets the placement of windows by their long id.
 */
namespace Talvelor.Shell.Core.Native;

public interface IWindowManager
{
    WmTarget Target();
    WmRect Place(long window, WmRect frame, bool resize);
    bool Fullscreen(long window);
    /// <summary>
    /// Desktop takes an int step, and Apps takes an action string and returns an int.
    /// </summary>
    bool Desktop(int step);
    int Apps(string action);
    IReadOnlyList<Talvelor.Shell.Core.App.FrontApp> OpenApps();
    WmWindowState Placement(long window, WmPlacement set, bool front);
}
