namespace Talvelor.Shell.Core.Native;

using System;
using System.Collections.Generic;
using System.Threading;

/// The clipboard write and the optional select-all belong to the host's
/// adapter; the defaults below suit hosts that have nothing to offer.
public interface ISelectionHost
{
    /// <summary>
    /// When false, Read returns an empty string without touching the clipboard.
    /// </summary>
    bool HasTarget { get; }

    /// Keys the user is still holding; copying while they are down would
    /// produce a different chord.
    bool ModifiersHeld();

    /// Changes only when something is written.
    uint Sequence();

    /// The clipboard's contents, held for restoring. null when it can't be
    /// read, which means the read is refused outright.
    IClipboardSnapshot? Snapshot();

    /// Sends the copy shortcut to the foreground application.
    void Copy();

    /// The text the copy wrote; an empty string when it wrote nothing readable.
    string ReadText();

    public bool ClipboardRestorePending => false;

    /// Pauses clipboard history while the read and its restore run. null where
    /// there's no history to pause.
    public IDisposable? HoldHistory() => null;

    /// Held around the copy. null where there's nothing to hold.
    public IDisposable? HoldFront() => null;

    /// Returns whether the foreground application accepted select-all.
    public bool SelectAllInFocusedField() => false;

    /// Whether the copy wrote an object rather than text.
    public bool CopiedObject() => false;
}

/// Reads the selection by copying it once the keys are released, waiting on
/// bounded intervals, then restoring the clipboard. If the copy arrives after
/// the wait, the snapshot is restored when its change arrives so the chord's
/// copy never stays on the clipboard.
public sealed class Selection
{
    public const int ReleaseWaitMs = 1000;
    public const int CopyWaitMs = 500;
    public const int LateWaitMs = 1500;
    private const int PollMs = 20;
    private const int SettleMs = 40;
    /// Virtual keys for the copy chord: C, or Insert in terminal windows.
    public const ushort VkC = 67, VkInsert = 45;

    private ISelectionHost host;
    private TagLog log;
    private readonly Action<int> sleep;
    private readonly Action<Action> background;
    /// <summary>
    /// One permit: reads never overlap. When a late-copy watch is scheduled, the permit is held
    /// until that watch ends.
    /// </summary>
    private readonly SemaphoreSlim gate;

    public Selection(ISelectionHost host, TagLog log, Action<int>? sleep = null, Action<Action>? background = null)
    {
        this.host = host;
        this.log = log;
        this.sleep = sleep ?? Thread.Sleep;
        this.background = background ?? (work => ThreadPool.QueueUserWorkItem(_ => work()));
        this.gate = new SemaphoreSlim(1, 1);
    }

    public string Read() => this.Read(objects: true);

    public string Read(bool objects, bool selectAllInField = false)
    {
        this.gate.Wait();
        // Set once the late-copy watch owns the history pause and the gate, so the finally blocks
        // below leave both alone.
        bool handedOff = false;
        try
        {
        if (!this.host.HasTarget) { return ""; }
        // Waits at most about one second, then copies even if keys are still down.
        for (int waited = 0; waited < ReleaseWaitMs && this.host.ModifiersHeld(); waited += PollMs)
        {
            this.sleep(PollMs);
        }
        if (selectAllInField && this.host.SelectAllInFocusedField())
        {
            this.log.Info("selection field selected all");
        }
        // An earlier read's restore may still be pending; wait for it, and give
        // up rather than take a snapshot of a clipboard that isn't the user's.
        for (int waited = 0; waited < 2500 && this.host.ClipboardRestorePending; waited += PollMs)
        {
            this.sleep(PollMs);
        }
        if (this.host.ClipboardRestorePending)
        {
            return "";
        }
        // Taken before the copy so the user's contents can be put back.
        IClipboardSnapshot? snapshot = this.host.Snapshot();
        if (snapshot is null)
        {
            this.log.Warn("selection not read: the clipboard can't be held");
            return "";
        }
        IDisposable? pause = this.host.HoldHistory();
        try
        {
        // Read before Copy, so any later write, even one not made by the copy, counts as the
        // copy's arrival.
        uint before = this.host.Sequence();
        string text = "";
        bool isObject = false;
        int waited;
        using (this.host.HoldFront())
        {
            this.host.Copy();
            waited = this.WaitForCopy(before, CopyWaitMs);
            if (waited >= 0)
            {
                // Lets the writer finish before the text is read.
                this.sleep(SettleMs);
                text = this.host.ReadText();
                // CopiedObject is asked only when objects are excluded and some text arrived.
                isObject = !objects && text.Length > 0 && this.host.CopiedObject();
                // Restored whenever the copy arrived, including when an object yields an empty
                // result.
                snapshot.Restore();
            }
        }
        if (waited >= 0)
        {
            if (isObject)
            {
                this.log.Info("selection read", new Dictionary<string, object?> { ["copied"] = true, ["object"] = true, ["waitedMs"] = waited });
                return "";
            }
            this.log.Info("selection read", new Dictionary<string, object?> { ["copied"] = true, ["length"] = text.Length, ["waitedMs"] = waited });
            return text;
        }
        this.log.Info("selection read", new Dictionary<string, object?> { ["copied"] = false });
        // The next Read blocks at the gate until this watch finishes, up to LateWaitMs plus
        // SettleMs.
        this.background(() => {
            try
            {
                this.RestoreOverLateCopy(before, snapshot);
            }
            catch (Exception e)
            {
                this.log.Warn("selection late copy not watched", new Dictionary<string, object?> { ["error"] = e.GetType().Name });
            }
            finally
            {
                pause?.Dispose();
                // The read itself skipped the release, so it happens here exactly once.
                this.gate.Release();
            }
        });
        handedOff = true;
        return "";
        }
        finally
        {
            if (!handedOff)
            {
                pause?.Dispose();
            }
        }
        }
        finally
        {
            if (!handedOff)
            {
                this.gate.Release();
            }
        }
    }

    /// Terminal windows copy with Insert rather than C.
    public static ushort CopyKey(string windowClass) =>
        TerminalClasses.Contains(windowClass) ? VkInsert : VkC;

    /// <summary>
    /// Ordinal: class names must match exactly, including case.
    /// </summary>
    public static readonly IReadOnlySet<string> TerminalClasses = new HashSet<string>(StringComparer.Ordinal)
    {
        "ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS", "mintty",
    };

    /// Milliseconds until the clipboard changed, or -1 when it didn't in time.
    private int WaitForCopy(uint before, int ms)
    {
        for (int waited = 0; waited < ms;)
        {
            // The last poll is shortened so the total never passes ms; 500 ms is 25 polls of 20.
            int poll = Math.Min(PollMs, ms - waited);
            this.sleep(poll);
            waited += poll;
            if (this.host.Sequence() != before)
            {
                // At least one poll has passed, so a detected change never returns 0 or less; only
                // -1 means no change.
                return waited;
            }
        }
        return -1;
    }

    /// After a read that timed out, a copy that still arrives within the late
    /// wait is overwritten with the snapshot.
    private void RestoreOverLateCopy(uint before, IClipboardSnapshot snapshot)
    {
        // Still compared against the sequence from before the copy, so any write in this window is
        // overwritten with the snapshot.
        int waited = WaitForCopy(before, LateWaitMs);
        if (waited < 0)
        {
            return;
        }
        this.sleep(SettleMs);
        snapshot.Restore();
        // Counts the wait already spent in Read: a change 300 ms into this wait reports 800.
        this.log.Info("selection copied late", new Dictionary<string, object?> { ["restored"] = true, ["waitedMs"] = CopyWaitMs + waited });
    }
}
