namespace Talvelor.Shell.Core.Native;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core.App;

/// The last window captured for a fly preview, matched against its path. A
/// second capture replaces the first; taking removes it.
public sealed record WindowShot(Pixels Image, string App, string Title = "", WmRect? Frame = null, string AppPath = "");

/// One display the screen capture can target.
public sealed record ScreenDisplay(string Id, string Name, bool Current, WmRect Frame);

/// The capture service: a whole display ("screen"), one window, or a region
/// dragged out with the area picker. The response carries the saved path and
/// the width is an optional downscale. withoutTalvelor is passed through to the
/// capture backend.
public sealed partial class Screenshots
{
    private IScreenCapture capture;
    private TagLog log;
    private readonly string dir;
    private readonly Func<long> now;
    /// <summary>
    /// Guards last; Window and Taken can run on different threads.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// 1 while an area pick is open, 0 otherwise; changed only atomically.
    /// </summary>
    private int selecting;
    private (string path, WindowShot shot)? last;

    public Screenshots(IScreenCapture capture, TagLog log, string? dir = null, Func<long>? now = null)
    {
        this.capture = capture;
        this.log = log;
        this.dir = dir ?? DefaultDir;
        this.now = now ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// The window behind a flyPreview path, once; null when the file isn't the
    /// one the last capture wrote, or the window has already been taken.
    public WindowShot? Taken(string path)
    {
        lock (this.gate)
        {
            // A different path leaves the stored window in place for its own path.
            if (this.last is not (var written, var shot) || written != path) { return null; }
            // Cleared so each capture is handed out at most once.
            this.last = null;
            return shot;
        }
    }

    public static string DefaultDir => Path.Combine(Path.GetTempPath(), "talvelor-screenshots");

    public IReadOnlyList<ScreenDisplay> Displays() => this.capture.Displays();

    public string Screen(bool withoutTalvelor = false, string display = "", int width = 0)
    {
        Pixels full = this.capture.Screen(withoutTalvelor, display) ?? throw new ShellException("unavailable");
        // Any width above zero is named a thumbnail, even when Fit leaves the image at full size.
        return this.Save(Fit(full, width), width > 0 ? "thumbnail" : "screen");
    }

    public System.Collections.Generic.Dictionary<string, object?> Window(long window = 0, int width = 0, bool fly = false)
    {
        WindowShot shot = this.capture.Window(window) ?? throw new ShellException("no_window");
        string path = this.Save(Fit(shot.Image, width), width > 0 ? "thumbnail" : "window");
        // A capture without fly clears the stored one. The stored shot keeps the unscaled image
        // even when the saved file was downscaled.
        lock (this.gate) { this.last = fly ? (path, shot) : null; }
        var result = new System.Collections.Generic.Dictionary<string, object?> { ["path"] = path, ["app"] = shot.App };
        if (!string.IsNullOrWhiteSpace(shot.Title)) { result["title"] = shot.Title.Trim(); }
        return result;
    }

    /// Only one area pick runs at a time; a second call says so rather than
    /// stacking overlays over the screen. `answer(path, error)` is the whole
    /// response: at most one of the two. A cancel answers (null, null) without
    /// writing anything.
    public void Select(Action<object?, string?> answer)
    {
        if (Interlocked.Exchange(ref this.selecting, 1) == 1)
        {
            answer(null, "busy");
            return;
        }
        try
        {
            this.capture.Select(image => {
                // Cleared before answering, so a new pick can start while this one saves.
                Volatile.Write(ref this.selecting, 0);
                if (image is null) { this.log.Info("screenshot cancelled"); answer(null, null); return; }
                // The save runs on the thread pool so the picker's callback doesn't wait on the
                // file write.
                _ = Task.Run(() => { try { answer(this.Save(image, "area"), null); } catch (ShellException e) { answer(null, e.Message); } });
            });
        }
        catch (ShellException e)
        {
            // The picker never opened, so the flag is cleared here or later calls would be refused
            // as busy.
            Volatile.Write(ref this.selecting, 0);
            this.log.Warn("area picker unavailable", new Dictionary<string, object?> { ["error"] = e.Message });
            answer(null, e.Message);
        }
    }

    /// Only ever scaled down; the aspect is kept.
    public static Pixels Fit(Pixels image, int width) =>
        width > 0 && image.Width > width
            ? ComputerUse.Scale(image, width, Math.Max(1, (int)Math.Round(image.Height * (double)width / image.Width)))
            : image;
}
