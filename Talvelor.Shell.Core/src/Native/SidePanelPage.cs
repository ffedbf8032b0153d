using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talvelor.Shell.Core.Windows;

namespace Talvelor.Shell.Core.Native;

/// <summary>The page changed while a script ran on it.</summary>
public sealed class SidePanelPageChanged : Exception
{
}

/// <summary>
/// Runs frame ops against the side panel's page, waiting out a frame that
/// hasn't loaded yet.
/// </summary>
public sealed class SidePanelPage(ISidePanelPageHost host, TagLog log)
{
    /// <summary>How long running an op waits, beyond its own wait, for the page to answer.</summary>
    public double RunLimitMs { get; init; } = SidePanelPagePolicy.RunLimitMs;

    /// <summary>How long a snapshot waits for the frame to load.</summary>
    public double SnapshotWaitMs { get; init; } = SidePanelPagePolicy.SnapshotWaitMs;

    /// <summary>How long WebView2 gets to take a snapshot, per try.</summary>
    public double SnapshotLimitMs { get; init; } = SidePanelPagePolicy.SnapshotLimitMs;

    /// <summary>Runs a frame op's script on the panel's page, waiting out a page that's still loading.</summary>
    public async Task<object> Eval(FrameEvalOp op)
    {
        // A bad frame name gets the same reply as a frame that never loaded.
        if (!SidePanelPagePolicy.IsName(op.Frame))
        {
            return SidePanelPagePolicy.Failure("frame_not_loaded");
        }

        var expression = SidePanelPagePolicy.Expression(op.Body, op.Args);
        if (expression is null)
        {
            return SidePanelPagePolicy.Failure("script_failed", "an argument's name is not a script name");
        }

        var wait = SidePanelPagePolicy.Wait(op.WaitMs);
        // The whole op is held to its wait plus RunLimitMs: a wait of 5000 gives 35000 ms.
        var reply = await Within(Run(op.Frame, expression, wait), wait + RunLimitMs);
        return reply.Done ? reply.Value : SidePanelPagePolicy.Failure("timeout", "the page's script didn't finish");
    }

    /// <summary>
    /// A null reply means the frame isn't ready and is tried again every 250 ms. There is always
    /// one try, even with a zero wait. Exceptions end the loop at once.
    /// </summary>
    private async Task<object> Run(string name, string expression, double wait)
    {
        var start = Environment.TickCount64;
        while (true)
        {
            try
            {
                var done = await host.Run(name, expression);
                if (done is not null)
                {
                    return SidePanelPagePolicy.Outcome(done);
                }
            }
            catch (SidePanelPageChanged)
            {
                return SidePanelPagePolicy.Failure("script_failed", "the page changed while the script ran");
            }
            catch (Exception ex)
            {
                log.Error("side panel page script failed", new Dictionary<string, object?> { ["panic"] = ex.Message });
                return SidePanelPagePolicy.Failure("script_failed", ex.Message);
            }

            // Checked after the try, so the last try can start up to 250 ms before the wait ends
            // and run past it.
            if (Environment.TickCount64 - start >= wait)
            {
                return SidePanelPagePolicy.Failure("frame_not_loaded");
            }
            await Task.Delay(SidePanelPagePolicy.RetryMs);
        }
    }

    /// <summary>Returns a frame op's snapshot of a named frame, waiting for its page if it isn't there yet.</summary>
    public async Task<object> Snapshot(FrameSnapshotOp op)
    {
        if (!SidePanelPagePolicy.IsName(op.Frame))
        {
            return SidePanelPagePolicy.Failure("frame_not_loaded");
        }

        var start = Environment.TickCount64;
        while (true)
        {
            try
            {
                // A try that runs past SnapshotLimitMs ends the loop and is not tried again.
                var (done, snapshot) = await Within(host.Snapshot(op.Frame, op.Rect ?? new CssRect()), SnapshotLimitMs);
                if (!done)
                {
                    return SidePanelPagePolicy.Failure("snapshot_failed", "WebView2 didn't finish the snapshot");
                }
                if (snapshot is not null)
                {
                    return snapshot;
                }
            }
            catch (Exception ex)
            {
                log.Error("side panel page snapshot failed", new Dictionary<string, object?> { ["panic"] = ex.Message });
                return SidePanelPagePolicy.Failure("snapshot_failed", ex.Message);
            }

            // Bounds only the retries for a missing frame. One slow try can run well past it.
            if (Environment.TickCount64 - start >= SnapshotWaitMs)
            {
                return SidePanelPagePolicy.Failure("frame_not_loaded");
            }
            await Task.Delay(SidePanelPagePolicy.RetryMs);
        }
    }

    // Races the task against a timer; a task that loses is left running.
    private static async Task<(bool Done, T Value)> Within<T>(Task<T> task, double ms)
    {
        using var cancel = new System.Threading.CancellationTokenSource();
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromMilliseconds(ms), cancel.Token)) != task)
        {
            return (false, default!);
        }
        // Stops the timer once the task has won. A faulted task also wins, and awaiting it
        // rethrows.
        cancel.Cancel();
        return (true, await task);
    }
}
