using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvelor.Shell.Core.Native;

// a picker entry — "screen:N" or "window:H", with its title, subtitle and owning app
public sealed record LiveScreenTile(string Pick, string Title, string Subtitle, string AppPath = "", string BundleId = "")
{
    /// <summary>
    /// Ordinal comparison, so the prefix check does not depend on culture.
    /// </summary>
    public bool Screen => Pick.StartsWith("screen:", StringComparison.Ordinal);
    public bool Current { get; init; }
    public string Name { get; init; } = "";
}

/// The displays and capturable windows to choose among, thumbnails of either, an
/// app's icon, and which entry the live screen target stands for.
public sealed class LiveScreenTargets
{
    public const int ThumbnailWidth = 320;
    public const int MinWidth = 120;
    public const int MinHeight = 80;

    private IScreenCapture screens;
    private IComputerUseHost windows;
    private Func<string, string>? icon;

    public LiveScreenTargets(IScreenCapture capture, IComputerUseHost windows, Func<string, string>? icon = null)
    {
        screens = capture;
        this.windows = windows;
        this.icon = icon;
    }

    /// <summary>
    /// "(Current)" goes into the title only; Name keeps the display's plain name.
    /// </summary>
    public IReadOnlyList<LiveScreenTile> Screens() => screens.Displays().Select(d => new LiveScreenTile(
        "screen:" + d.Id, d.Current ? d.Name + " (Current)" : d.Name, "Entire display") { Current = d.Current, Name = d.Name }).ToList();

    /// <summary>
    /// Skips minimized windows, dialogs, blank titles, and frames not strictly wider than 120 and
    /// taller than 80.
    /// </summary>
    public IReadOnlyList<LiveScreenTile> Windows() => windows.Windows()
        .Where(w => !w.Minimized && !w.Dialog && w.Title.Trim() != "" && w.Frame.Width > MinWidth && w.Frame.Height > MinHeight)
        .Select(w => new LiveScreenTile("window:" + w.Window.ToString(), w.Title.Trim(), w.Name, w.Path, w.BundleId)).ToList();

    public Pixels? Thumbnail(LiveScreenTile tile)
    {
        try
        {
            // Takes everything after the first colon; with no colon the whole pick is used.
            var id = tile.Pick[(tile.Pick.IndexOf(':') + 1)..];
            // A window id that does not parse as a 64-bit number gives no thumbnail instead of an
            // error.
            Pixels? pixels = tile.Screen ? screens.Screen(true, id) : Int64.TryParse(id, out var w) ? screens.Window(w)?.Image : null;
            return pixels == null ? null : Screenshots.Fit(pixels, ThumbnailWidth);
        }
        catch (App.ShellException) { return null; }
    }

    // a screen has no owning app
    public string Icon(LiveScreenTile tile) => !tile.Screen && tile.AppPath != "" && icon != null ? icon(tile.AppPath) : "";

    /// The picker entry the target stands for: a screen by uuid; a window of the same
    /// app by window id, then title, then the first one; null when off or no target.
    public static string? Chosen(SmartBarLiveScreen? live, IReadOnlyList<LiveScreenTile> screens, IReadOnlyList<LiveScreenTile> windows)
    {
        if (live == null || !live.On || live.Target is not { } t) return null;
        if (t.Type == "screen") return screens.FirstOrDefault(s => s.Pick == "screen:" + t.Uuid)?.Pick;
        if (t.Type != "window") return null;
        // Windows are matched only within the target's app, so a same-titled window of another app
        // is never chosen.
        var scoped = windows.Where(w => w.BundleId == t.BundleId).ToList();
        // When that app has no listed windows, every fallback is null and nothing is chosen.
        return (scoped.FirstOrDefault(w => w.Pick == "window:" + t.WindowID) ?? scoped.FirstOrDefault(w => w.Title == t.Title) ?? scoped.FirstOrDefault())?.Pick;
    }
}
