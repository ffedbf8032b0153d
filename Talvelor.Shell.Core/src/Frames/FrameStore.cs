using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvelor.Shell.Core.Frames;

// Where a panel window was last seen.
public readonly record struct SavedFrame(
    int X,
    int Y,
    int Width,
    int Height,
    bool Maximized)
{
    public SavedFrame(FrameRect r, bool maximized) : this(r.X, r.Y, r.Width, r.Height, maximized) { }

    [JsonIgnore]
    public FrameRect Rect => new(X, Y, Width, Height);
}

// Whether a saved frame is still somewhere the user can reach, and where to open it
// if so.
public static class FrameRestore
{
    // Width of the titlebar's own strip that has to stay on a monitor for the window
    // to still be usable, whatever else is off-screen.
    private const int MinVisibleWidth = 64;

    // Titlebar height in pixels.
    private const int TitleBarHeight = 32;

    /// <summary>
    /// Needs at least 64px of horizontal overlap and the whole 32px titlebar inside the area
    /// vertically. With no overlap, shown goes negative and fails. Example: a frame at X=1900 on an
    /// area 1920 wide shows 20px, so it is not visible.
    /// </summary>
    internal static bool TitleBarVisibleOn(FrameRect f, FrameRect area)
    {
        var left = Math.Max(f.X, area.X);
        var shown = Math.Min(f.X + f.Width, area.X + area.Width) - left;

        return shown >= MinVisibleWidth
            && f.Y >= area.Y
            && f.Y + TitleBarHeight <= area.Y + area.Height;
    }

    // null for a zero-sized frame too, and when no work area shows its titlebar.
    public static FrameRect? Restore(SavedFrame saved, IEnumerable<FrameRect> works, int minWidth, int minHeight)
    {
        var f = saved.Rect;

        if (f.Width <= 0 || f.Height <= 0) return null;

        // The first area in the given order that shows the titlebar is used.
        foreach (var area in works)
        {
            if (!TitleBarVisibleOn(f, area)) continue;

            // The minimum grows the frame first and the area then caps it, so an area narrower
            // than minWidth wins.
            var w = Math.Min(Math.Max(f.Width, minWidth), area.Width);
            var h = Math.Min(Math.Max(f.Height, minHeight), area.Height);

            // Max then Min: when w equals the area width, the right-edge cap wins and pulls X back
            // to area.X.
            return new FrameRect(
                Math.Min(Math.Max(f.X, area.X), area.X + area.Width - w),
                Math.Min(Math.Max(f.Y, area.Y), area.Y + area.Height - h),
                w, h);
        }

        return null;
    }
}

// Frames keyed per monitor rather than only per app.
//
// The app-only key is kept as a fallback, so a frame saved before this was
// per-monitor still restores somewhere rather than starting from its default.
public static class ScreenFrames
{
    public static string Key(string id, string monitor) => $"{id}@{monitor}";

    public static SavedFrame? Saved(FrameStore store, string id, string monitor, FrameRect work)
    {
        if (store.Get(Key(id, monitor)) is { } exact) return exact;

        // Only the legacy frame is checked against this monitor; an exact per-monitor frame is
        // returned as saved.
        if (store.Get(id) is not { } legacy || !FrameRestore.TitleBarVisibleOn(legacy.Rect, work))
        {
            return null;
        }

        return legacy;
    }

    public static FrameRect Place(FrameRect work, FrameRect? saved, int width, int height, double share, int minWidth, int minHeight)
    {
        // A zero-sized saved frame is no size at all; trusting it would open a 1px window.
        if (saved is not { Width: > 0, Height: > 0 }) saved = null;

        // E.g. work 1920 wide, share 0.8, width 1200: min(1200, 1536) gives 1200. The cast
        // truncates.
        var w = saved?.Width ?? Math.Min(width, (int)(work.Width * share));
        var h = saved?.Height ?? Math.Min(height, (int)(work.Height * share));

        w = Math.Min(Math.Max(w, minWidth), work.Width);
        h = Math.Min(Math.Max(h, minHeight), work.Height);

        if (saved is not { } s)
        {
            return new FrameRect(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h);
        }

        // The cap above keeps w within work.Width, so Clamp's upper bound is never below its lower
        // bound.
        return new FrameRect(
            Math.Clamp(s.X, work.X, work.X + work.Width - w),
            Math.Clamp(s.Y, work.Y, work.Y + work.Height - h),
            w, h);
    }
}

// Tracks whether a window is maximized from its size observations.
public sealed class MaximizeWatch
{
    // What one size observation means: return to normal, shrink to the titlebar, or
    // fill the work area. Minimized leaves the current answer as it is.
    public const int Restored = 0;
    public const int Minimized = 1;
    public const int Maximized = 2;

    public bool IsMaximized { get; private set; }

    // True only when the observation changed the answer.
    public bool Sized(int kind)
    {
        // Minimized and any other value leave the answer untouched.
        if (kind is not (Restored or Maximized)) return false;

        var next = kind == Maximized;
        if (next == IsMaximized) return false;

        IsMaximized = next;
        return true;
    }
}

// Last window placement and state per window, kept in a JSON file.
public sealed class FrameStore
{
    private readonly object gate = new();
    private string file;

    public FrameStore(string file)
    {
        this.file = file;
    }

    public SavedFrame? Get(string id)
    {
        lock (gate)
        {
            // A stored zero-sized frame reads as absent.
            return ReadAll().TryGetValue(id, out var f) && f.Width > 0 && f.Height > 0
                ? f
                : null;
        }
    }

    // Write-if-changed.
    public void Save(string id, SavedFrame f)
    {
        if (file == "") return;

        lock (gate)
        {
            var all = ReadAll();
            // Record equality compares all five fields, so an unchanged frame never rewrites the
            // file.
            if (all.TryGetValue(id, out var old) && old == f) return;

            all[id] = f;
            var body = JsonSerializer.Serialize(all, ShellJson.Indented);
            // GetFullPath gives a bare file name a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);

            // The temp name carries the pid, so two processes don't share one temp file.
            var tmp = file + "." + Environment.ProcessId + ".tmp";
            // The file is replaced by a move rather than rewritten in place.
            File.WriteAllText(tmp, body);
            try
            {
                File.Move(tmp, file, overwrite: true);
            }
            catch
            {
                // A failed move leaves no temp file behind before rethrowing.
                File.Delete(tmp);
                throw;
            }
        }
    }

    // Ordinal, not the runtime default culture, so the keys' order is the same from
    // one launch to the next.
    private SortedDictionary<string, SavedFrame> ReadAll()
    {
        var all = new SortedDictionary<string, SavedFrame>(StringComparer.Ordinal);
        if (file == "") return all;

        string text;
        // A missing or unreadable file reads as empty.
        try { text = File.ReadAllText(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return all; }

        // One malformed frame costs only itself.
        Dictionary<string, JsonElement>? raw;
        try { raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text, ShellJson.Options); }
        catch (JsonException) { return all; }

        foreach (var (id, el) in raw ?? new Dictionary<string, JsonElement>())
        {
            // A skipped entry is also dropped from the file on the next Save, which writes only
            // what was read.
            try { all[id] = el.Deserialize<SavedFrame>(ShellJson.Options); }
            catch (JsonException) { }
        }

        return all;
    }
}
