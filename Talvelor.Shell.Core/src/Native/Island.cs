namespace Talvelor.Shell.Core.Native;

/// <summary>
/// As built by Microphone(), both lists are lower-case, hold no duplicates and are sorted
/// ordinally.
/// </summary>
public sealed record IslandMicrophone(IReadOnlyList<string> Apps, IReadOnlyList<string> Playing);

/// <summary>
/// Keeps each window's clip areas and its watcher sets; each kind of host hook is registered when
/// its first window joins and cleared when its last one leaves.
/// </summary>
public sealed class Island
{
    /// <summary>
    /// DPI at which one DIP is one pixel; at 144 DPI a DIP spans 1.5 pixels.
    /// </summary>
    private const int dip = 96;

    private readonly IIslandHost host;
    private readonly TagLog log;
    /// <summary>
    /// Areas stay in DIPs beside the DPI they were last painted at, so Place can repaint after a
    /// move to a monitor of another DPI and Outside tests at the same scale that was painted.
    /// </summary>
    private readonly Dictionary<string, (List<IslandArea> Rects, int Dpi)> clips = new();
    private readonly HashSet<string> clickWatchers = [];
    private Action<string>? clickedOutside;
    private readonly HashSet<string> escapeWatchers = [];
    private Action<string>? escapePressed;
    private readonly HashSet<string> pointerWatchers = [];
    private Action<string, string>? pointerMoved;
    /// <summary>
    /// 0 until the first Microphone call, then set to 1 atomically and never reset, so the host
    /// microphone hook is registered once.
    /// </summary>
    private int microphoneWatched;

    public const string Automatic = "automatic";

    public Island(IIslandHost host, TagLog log)
    {
        this.host = host;
        this.log = log;
    }

    public Action<string, bool>? Covered { get; set; }
    public Action? MicrophoneChanged { get; set; }

    /// <summary>Sizes, clips and moves every window, then shows it.</summary>
    public IslandPlaced Place(IslandPlaceOp op)
    {
        var all = host.Monitors();
        // Pick reads the pointer monitor only when a display is named, so it is not queried for an
        // empty one.
        var pointer = op.Display == "" ? "" : host.PointerMonitor();
        var monitor = Pick(all, op.Display, pointer, op.Keep);
        if (monitor == null)
        {
            log.Warn("island has no monitor", new Dictionary<string, object?> { ["window"] = op.Window });
            // With no monitor nothing is shown, and the result carries no frame, the base 96 DPI
            // and an empty monitor id.
            return new IslandPlaced(null, dip, "");
        }
        // Repaint before showing so the clip's pixels match the new monitor's scale; the stored
        // DIP areas are reused.
        if (clips.TryGetValue(op.Window, out var clip) && clip.Dpi != monitor.Dpi)
        {
            ApplyClip(op.Window, clip.Rects, monitor.Dpi);
        }
        var frame = host.Show(op.Window, Frame(monitor, op.Width, op.Height));
        var window = op.Window;
        // Passing null clears any watcher left by an earlier Place, so a window placed without
        // HideOnFullScreen, or not shown, stops reporting cover changes.
        host.WatchFullScreen(window, op.HideOnFullScreen && frame is not null ? on =>
        {
            Covered?.Invoke(window, on);
        } : null);
        // Capture is applied only after Show has returned a frame.
        if (frame is not null) host.Capture(op.Window, op.ShowInScreenRecordings);
        return new IslandPlaced(frame, monitor.Dpi, monitor.Id);
    }

    /// <summary>Paints the window-local DIP rectangles that receive clicks; every other pixel
    /// falls through to the desktop, which keeps shadows with their windows.</summary>
    public void Clip(IslandClipOp op)
    {
        // Areas with zero or negative width or height are dropped before they are stored.
        ApplyClip(op.Window, [.. op.Rects.Where(r => r.Width > 0 && r.Height > 0)], host.Dpi(op.Window));
    }

    private void ApplyClip(string window, List<IslandArea> areas, int dpi)
    {
        clips[window] = (areas, dpi);
        host.Clip(window, [.. areas.Select(r => ToPx(r, dpi))]);
    }

    /// <summary>Asks the operating system to deliver the next keystroke to this window.</summary>
    public void Focus(IslandFocusOp op)
    {
        host.Focus(op.Window, op.On);
    }

    /// <summary>Lets an open native menu keep its last pixels while its host window resizes away.</summary>
    public void Rest(IslandWatchClicksOp op)
    {
        host.RestFullScreen(op.Window, op.On);
    }

    /// <summary>Swallows the window forever. Native resources and monitor watchers go with it.</summary>
    public void Hide(string window)
    {
        // Watchers are released before the host hides the window, so a shared hook is cleared when
        // this was its last window.
        host.WatchFullScreen(window, null);
        StopClicks(window);
        StopEscape(window);
        StopPointer(window);
        host.Hide(window);
    }

    public void WatchPointer(IslandWatchClicksOp op, Action<string, string> moved)
    {
        if (!op.On)
        {
            StopPointer(op.Window);
            return;
        }
        // One callback serves every watched window; each call replaces it for all of them.
        pointerMoved = moved;
        // The host hook is registered only when the set grows from empty to one; watching an
        // already watched window adds nothing.
        if (pointerWatchers.Add(op.Window) && pointerWatchers.Count == 1)
            host.WatchPointerMonitor(display =>
            {
                // Iterates a copy so a callback that stops watching cannot change the set
                // mid-loop.
                foreach (var window in pointerWatchers.ToList()) pointerMoved?.Invoke(window, display);
            });
    }

    private void StopPointer(string window)
    {
        // Removing a window that was not watched changes nothing; the hook is cleared only when
        // the set empties.
        if (pointerWatchers.Remove(window) && pointerWatchers.Count == 0) host.WatchPointerMonitor(null);
    }

    /// <summary>Reports any click outside this window; inside clicks reach its content untouched.</summary>
    public void WatchClicks(IslandWatchClicksOp op, Action<string> outside)
    {
        if (!op.On)
        {
            StopClicks(op.Window);
            return;
        }
        clickedOutside = outside;
        if (clickWatchers.Add(op.Window) && clickWatchers.Count == 1) host.WatchClicks(Clicked);
    }

    /// <summary>Reports Escape while this window owns native keyboard focus.</summary>
    public void WatchEscape(IslandWatchClicksOp op, Action<string> pressed)
    {
        if (!op.On)
        {
            StopEscape(op.Window);
            return;
        }
        escapePressed = pressed;
        if (escapeWatchers.Add(op.Window) && escapeWatchers.Count == 1)
            host.WatchEscape(() =>
            {
                foreach (var window in escapeWatchers.ToList()) escapePressed?.Invoke(window);
            });
    }

    private void StopEscape(string window)
    {
        if (escapeWatchers.Remove(window) && escapeWatchers.Count == 0) host.WatchEscape(null);
    }

    private void StopClicks(string window)
    {
        if (clickWatchers.Remove(window) && clickWatchers.Count == 0) host.WatchClicks(null);
    }

    private void Clicked(int x, int y)
    {
        // Iterates a copy so a callback that stops watching cannot change the set mid-loop.
        foreach (var window in clickWatchers.ToList())
            if (Outside(window, x, y)) clickedOutside?.Invoke(window);
    }

    /// <summary>Open chrome and the pixels outside it are one click target.</summary>
    public bool Outside(string window, int x, int y)
    {
        // A window with no frame never counts a click as outside.
        if (host.Frame(window) is not { } rect) return false;
        // Without stored clip areas every click counts as outside, including clicks inside the
        // frame.
        if (!clips.TryGetValue(window, out var clip)) return true;
        // Screen pixels become window-local pixels; areas are half-open, so a click on an area's
        // right or bottom edge pixel is outside.
        var cx = x - rect.X;
        var cy = y - rect.Y;
        return !clip.Rects.Select(r => ToPx(r, clip.Dpi)).Any(r => cx >= r.X && cx < r.Right
                                                                               && cy >= r.Y && cy < r.Bottom);
    }

    public IslandDisplays Displays() => new([.. host.Monitors()
        .Select(m => new IslandDisplay(m.Id, m.Name, m.Primary))]);

    public IslandMicrophone Microphone()
    {
        if (Interlocked.Exchange(ref microphoneWatched, 1) == 0)
            host.WatchMicrophone(() => MicrophoneChanged?.Invoke());
        var apps = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var use in host.MicrophoneUses())
        {
            // Only uses that have started and not yet stopped count.
            if (use.Start <= 0 || use.Stop != 0) continue;
            // Packaged keys are kept whole in lower case; plain paths count only when they name an
            // exe whose process is still running.
            if (use.Packaged) apps.Add(use.Key.ToLowerInvariant());
            else if (ExeName(use.Key) is { Length: > 0 } exe && host.Running(exe)) apps.Add(exe);
        }
        // Playing entries are kept only when they end in an exe name; no running check is made
        // here.
        var playing = new SortedSet<string>(host.Playing()
            .Select(p => p.ToLowerInvariant())
            .Where(p => ExeName(p).Length > 0),
            StringComparer.Ordinal);
        return new IslandMicrophone([.. apps], [.. playing]);
    }

    /// <summary>The executable named at the end of a path or a packaged key ("" when it is not one).</summary>
    public static string ExeName(string key)
    {
        // With no separator, LastIndexOfAny gives -1, so the name starts at 0. "C:\Tools\Rec.EXE"
        // gives "rec.exe"; ".exe" alone gives "" because the name must be longer than four
        // characters.
        var index = key.LastIndexOfAny(['#', '\\', '/']) + 1;
        var name = key[index..].ToLowerInvariant();
        return name.Length > 4 && name.EndsWith(".exe", StringComparison.Ordinal) ? name : "";
    }

    /// <summary>The monitor a request targets.</summary>
    public static IslandMonitor Pick(IReadOnlyList<IslandMonitor> monitors, string display,
        string pointer = "", string keep = "")
    {
        // An explicit monitor id wins, matched ignoring case; "", "all" and automatic never match
        // here.
        if (display is not ("" or "all" or Automatic))
            if (monitors.FirstOrDefault(m => string.Equals(m.Id, display, StringComparison.OrdinalIgnoreCase)) is { } exact)
                return exact;
        // A kept monitor that is still connected wins over the pointer.
        if (keep != "")
            if (monitors.FirstOrDefault(m => string.Equals(m.Id, keep, StringComparison.OrdinalIgnoreCase)) is { } sticky)
                return sticky;
        // Any non-empty display, including "all", automatic or an id no longer connected, falls to
        // the monitor under the pointer.
        if (display != "")
            if (monitors.FirstOrDefault(m => string.Equals(m.Id, pointer, StringComparison.OrdinalIgnoreCase)) is { } under)
                return under;
        // Then the primary, then the first; an empty list yields null, which Place checks.
        return monitors.FirstOrDefault(m => m.Primary) ?? monitors.FirstOrDefault()!;
    }

    /// <summary>
    /// The content frame, DIPs inside the monitor work area, top centered — every window's upper
    /// corners meet the panel's upper sides so they read as one shape. Windows whose natural
    /// height reaches past the bottom use the whole work area instead of vanishing.
    /// </summary>
    public static IslandRect Frame(IslandMonitor monitor, int width, int height)
    {
        // At least 1 DIP, converted to pixels and capped at the work area; 400 DIPs at 144 DPI
        // gives 600 pixels.
        var cols = Math.Min(Px(Math.Max(width, 1), monitor.Dpi), Math.Max(monitor.Work.Width, 1));
        var rows = Math.Min(Px(Math.Max(height, 1), monitor.Dpi), Math.Max(monitor.Work.Height, 1));
        // Centred on the full monitor bounds, then clamped into the work area; Max keeps the upper
        // limit valid when the window fills the work width. Bounds X 0, width 1920 and 600 columns
        // give x 660. The top always sits at the work area's top.
        return new(Math.Clamp(monitor.Bounds.X + (monitor.Bounds.Width - cols) / 2,
                monitor.Work.X, Math.Max(monitor.Work.X, monitor.Work.Right - cols)),
            monitor.Work.Y, cols, rows);
    }

    /// <summary>DIP rectangle covering <paramref name="r"/> when every DIP spans <paramref name="dpi"/> pixels.</summary>
    public static IslandRect ToPx(IslandArea r, int dpi)
    {
        var ratio = dpi / (double)Island.dip;
        // Origins round down and far edges round up, so the pixel rectangle always covers the DIP
        // one: X 10, width 5 at 120 DPI gives x 12 and width 7.
        int x = (int)Math.Floor(r.X * ratio);
        int y = (int)Math.Floor(r.Y * ratio);
        int right = (int)Math.Ceiling((r.X + r.Width) * ratio);
        int bottom = (int)Math.Ceiling((r.Y + r.Height) * ratio);
        return new(x, y, right - x, bottom - y);
    }

    /// <summary>
    /// Rounds to the nearest pixel, halves up: 101 DIPs at 144 DPI is 151.5, giving 152.
    /// </summary>
    private static int Px(int dips, int dpi) => (dips * dpi + Island.dip / 2) / Island.dip;
}
