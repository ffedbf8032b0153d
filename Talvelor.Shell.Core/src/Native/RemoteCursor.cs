using System.Buffers.Binary;
namespace Talvelor.Shell.Core.Native;

/// What the local system is showing right now. Handle tells two shapes apart
/// that may write the same pixels.
public sealed record CursorSample(int X, int Y, bool Shown, nint Handle);

/// The shape id, its PNG, hot spot and dimensions (CODEC-WISE.md §Mirror's
/// cursor answer). Dimensions ride beside the pixels rather than being
/// decoded out of them.
public sealed record CursorShape(string Id, string Png, int HotX, int HotY, int Width, int Height);

/// CODEC-WISE.md §Mirror's remote cursor. Asks the OS for the cursor shape
/// and position on a timer and reports a change. Everything
/// OS-specific is behind <see cref="IRemoteCursorReader"/>; this type owns
/// the loop, <see cref="CursorTracker.Next"/> owns the decision.
public sealed class RemoteCursor
{
    private IRemoteCursorReader reader;
    private TagLog log;

    public RemoteCursor(IRemoteCursorReader reader, TagLog log) { this.reader = reader; this.log = log; }

    /// (sample, shape, id). Unset is valid: changes are then dropped.
    public Action<CursorSample, CursorShape?, string>? Changed { get; set; }

    public void Watch(bool watch)
    {
        lock (gate)
        {
            if (on == watch) return;
            on = watch;
            if (!watch) return;
            // A new thread replaces the reference. An older loop still sleeping then fails the
            // ReferenceEquals check and exits, so a quick off/on never leaves two loops polling.
            var t = new Thread(Run) { IsBackground = true, Name = "remote-cursor" };
            thread = t;
            t.Start();
        }
        // Logged outside the lock, and only when the state actually changes.
        log.Info("remote cursor watch", new Dictionary<string, object?> { ["on"] = watch });
    }

    private bool Running(Thread me) { lock (gate) return on && ReferenceEquals(thread, me); }

    private void Run()
    {
        var me = Thread.CurrentThread;
        // Tracker state lives for one run and starts over each time watching turns on.
        var tracker = new CursorTracker();
        while (Running(me))
        {
            try
            {
                var s = reader.Read();
                if (s is not null)
                {
                    var change = tracker.Next(s, reader.Shape);
                    // Handlers run on the poll thread, so a slow one delays the next read.
                    if (change is not null) Changed?.Invoke(change.Sample, change.NewShape, change.ShapeId);
                }
            }
            catch (Exception e)
            {
                log.Warn("remote cursor read failed", new Dictionary<string, object?> { ["error"] = e.Message });
                // After a failure, the loop waits 500ms plus the tick, about half a second, before
                // retrying.
                Thread.Sleep(500);
            }
            Thread.Sleep(TickMs);
        }
    }

    private readonly object gate = new();
    private Thread? thread;
    private bool on;
    public const int MaxPngBytes = 49152;
    private const int TickMs = 15;
}
