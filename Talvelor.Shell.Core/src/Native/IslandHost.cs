using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

// The Notch is a window with no titlebar and no neighbours to push around. On Windows the monitor
// belongs to the shell, and the island is simply a window near the top of it — it does not repel
// other windows.

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Whole pixels, top-left origin, Windows virtual-screen coordinates.
/// </summary>
public readonly record struct IslandRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Exclusive edge, one past the last pixel, so X=100 and Width=1920 give Right=2020. JsonIgnore
    /// keeps this derived value out of the serialized form, so only X, Y, Width and Height travel.
    /// </summary>
    [JsonIgnore] public int Right => X + Width;
    /// <summary>
    /// Exclusive like Right, so Y=0 and Height=1080 give Bottom=1080.
    /// </summary>
    [JsonIgnore] public int Bottom => Y + Height;
}

/// <summary>The geometry tests the full-screen watch applies, without the windows to ask them.</summary>
public static class IslandFullScreen
{
    /// <summary>
    /// Overlap needs at least one shared pixel on each axis, because the edges are exclusive. A
    /// window whose Right equals the monitor's X only touches it, so it does not reach, and a
    /// zero-width or zero-height window never reaches any monitor.
    /// </summary>
    public static bool Reaches(IslandRect window, IslandRect monitor) =>
        window.X < monitor.Right && window.Right > monitor.X
            && window.Y < monitor.Bottom && window.Bottom > monitor.Y;

    /// <summary>
    /// Whether the window covers the whole monitor. A maximized titled window never counts.
    /// </summary>
    public static bool Fills(IslandRect window, IslandRect monitor, bool titledMaximized) =>
        !titledMaximized
            && window.X <= monitor.X
            && window.Y <= monitor.Y
            && window.Right >= monitor.Right
            && window.Bottom >= monitor.Bottom;
}

/// <summary>A rectangle of a window in CSS pixels from its top-left.</summary>
public sealed record IslandArea(double X, double Y, double Width, double Height);

/// <summary>One attached monitor and its work area — the usable part after the OS taskbar/menu bar.</summary>
public sealed record IslandMonitor(string Id, string Name, bool Primary, IslandRect Bounds, IslandRect Work, int Dpi);

/// <summary>Platform window operations owned by the native Windows host. `Window` selects one logical window (e.g. `island`).</summary>
public interface IIslandHost
{
    IReadOnlyList<IslandMonitor> Monitors();

    /// <summary>Shows a window at a frame and returns the frame it got, if any.</summary>
    IslandRect? Show(string window, IslandRect frame);
    /// <summary>
    /// Takes whole-pixel IslandRect values, while IslandClipOp carries IslandArea values in
    /// doubles.
    /// </summary>
    void Clip(string window, IReadOnlyList<IslandRect> rects);
    void Focus(string window, bool on);
    void Hide(string window);

    /// <summary>
    /// Raises <c>covered</c> on a background thread while the monitor the window is on holds a
    /// window that fills it (game, movie, presentation), and when none does.
    /// </summary>
    void WatchFullScreen(string window, Action<bool> covered);

    /// <summary>
    /// Whether a maximized titled window holds the monitor the window is on, yet not this window —
    /// the counterpart to <c>WatchFullScreen</c>'s hide.
    /// </summary>
    void RestFullScreen(string window, bool resting) { }

    /// <summary>The DPI of the monitor a window is on, e.g. 96.</summary>
    int Dpi(string window);

    /// <summary>The monitor id under the pointer, or "" if none.</summary>
    string PointerMonitor();

    /// <summary>Excludes a window from screen capture, or shows it there again.</summary>
    void Capture(string window, bool shown);

    /// <summary>
    /// Every audio-capture session in use outside this process.
    /// </summary>
    IReadOnlyList<MicrophoneUse> MicrophoneUses();
    bool Running(string exe);
    IReadOnlyList<string> Playing();

    /// <summary>
    /// Raises <c>changed</c> when the answers <c>MicrophoneUses</c> and <c>Running</c> give could
    /// have changed, on a background thread.
    /// </summary>
    void WatchMicrophone(Action changed);

    /// <summary>The window's current frame (CSS pixels, top-left origin), or null when it has none.</summary>
    IslandRect? Frame(string window);

    /// <summary>
    /// Raises <c>click</c> with the coordinates of a click a window took.
    /// </summary>
    void WatchClicks(Action<int, int> click);

    /// <summary>
    /// Raises <c>escape</c> when the Escape key is pressed.
    /// </summary>
    void WatchEscape(Action escape);

    /// <summary>
    /// Raises <c>moved</c> with the id of the monitor under the pointer, by the id <c>Displays</c> reports.
    /// </summary>
    void WatchPointerMonitor(Action<string> moved);
}

/// <summary>Captured audio from a process that is not this one.</summary>
public sealed record MicrophoneUse(string Key, bool Packaged, long Start, long Stop);

/// <summary>
/// Declares a window: its size, where it is placed, what it holds while up, and whether
/// it hides over full-screen windows and shows in screen recordings.
/// </summary>
public sealed class IslandPlaceOp
{
    /// <summary>CSS pixels, matching <see cref="IslandClipOp"/> rects — DPI is the host's.</summary>
    public int Width { get; set; }

    /// <summary>
    /// CSS pixels, in the same units as Width.
    /// </summary>
    public int Height { get; set; }

    /// <summary>Window prefix: <c>island</c>, <c>voice</c>, <c>apps</c>, <c>drop</c>, or a status item.</summary>
    public string Window { get; set; } = "";

    /// <summary>
    /// Where the host puts it, e.g. <c>notch</c> or <c>top</c> centered on its monitor's work area.
    /// </summary>
    public string Display { get; set; } = "";

    /// <summary>
    /// What holds the band while the window is up, e.g. <c>notch</c> or <c>none</c>.
    /// </summary>
    public string Keep { get; set; } = "";

    /// <summary>
    /// Whether the window leaves whenever a full-screen window holds its monitor and returns
    /// when it frees.
    /// </summary>
    public bool HideOnFullScreen { get; set; } = true;

    /// <summary>
    /// Whether the window appears in screen capture.
    /// </summary>
    public bool ShowInScreenRecordings { get; set; } = true;
}

/// <summary>
/// Replaces a window's clickable regions. Rects are CSS pixels from the
/// window's top-left — DPI is the host's business.
/// </summary>
public sealed class IslandClipOp
{
    /// <summary>
    /// Same window prefixes as IslandPlaceOp.Window. Defaults to empty, not null.
    /// </summary>
    public string Window { get; set; } = "";

    /// <summary>
    /// Starts empty rather than null, so a deserialized op without rects still carries a list.
    /// </summary>
    public List<IslandArea> Rects { get; set; } = new();
}

/// <summary>
/// Whether the window takes clicks — its pixels show either way.
/// </summary>
public sealed class IslandFocusOp
{
    /// <summary>
    /// Defaults to false, so an op that omits it leaves the window not taking clicks.
    /// </summary>
    public bool On { get; set; }

    public string Window { get; set; } = "";
}

/// <summary>
/// Whether the window reports the clicks its regions take, so a window that never takes focus
/// still learns that its pixels were clicked.
/// </summary>
public sealed class IslandWatchClicksOp
{
    /// <summary>
    /// Defaults to false, so an op that omits it turns the click reports off.
    /// </summary>
    public bool On { get; set; }

    public string Window { get; set; } = "";
}

/// <summary>
/// What a Place actually produced: the window's frame, if any, its DPI and the display it went to.
/// </summary>
public sealed record IslandPlaced(IslandRect? Frame, int Dpi, string Display);

/// <summary>The monitors attached now.</summary>
public sealed record IslandDisplays(IReadOnlyList<IslandDisplay> Displays);

/// <summary>
/// Id and name are process-lifetime idents, not persisted: the OS renumbers
/// monitors across reboots and replugs (<c>\\.\DISPLAYn</c>), so nothing on
/// disk may ever key off one.
/// </summary>
public sealed record IslandDisplay(string Id, string Name, bool Primary);
