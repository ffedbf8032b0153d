using System;
using System.Collections.Generic;
using System.Threading;
namespace Talvelor.Shell.Core.Native
{
    /// <summary>
    /// Finds what's selected by sending a copy to the app in front, and gives
    /// the user's clipboard back when it is done. A copy that lands inside the
    /// short wait is read at once; one that lands later is watched on the pool
    /// and the clipboard is put back over it. Terminals take Ctrl+Insert
    /// instead of Ctrl+C.
    /// </summary>
    public sealed class Selection
    {
        private ISelectionHost host;
        private TagLog log;

        /// <summary>
        /// Upper bound on waiting for the modifiers to be let go; after it the copy is sent even if
        /// a key is still down.
        /// </summary>
        public const int ReleaseWaitMs = 1000;



        public const int CopyWaitMs = 500;



        /// <summary>
        /// How long the pool watch looks for a copy after Read has returned, so a copy is caught up
        /// to 2000 ms after sending.
        /// </summary>
        public const int LateWaitMs = 1500;

        private const int PollMs = 20;

        /// <summary>
        /// Pause after the clipboard changes, before it is read or put back.
        /// </summary>
        private const int SettleMs = 40;



        public const ushort VkC = 0x43;



        public const ushort VkInsert = 0x2D;

        /// <summary>
        /// Window classes are matched exactly, case included.
        /// </summary>
        public static readonly IReadOnlySet<string> TerminalClasses = new HashSet<string>(StringComparer.Ordinal)
        {
            "ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS", "mintty"
        };

        /// <summary>
        /// Default to Thread.Sleep and the thread pool; each wait and the late watch go through
        /// these.
        /// </summary>
        private readonly Action<int> sleep;
        private readonly Action<Action> background;

        // One read at a time
        private readonly SemaphoreSlim gate;

        public Selection(ISelectionHost host, TagLog log, Action<int>? sleep = null, Action<Action>? background = null)
        {
            this.host = host;
            this.log = log;
            this.sleep = sleep ?? Thread.Sleep;
            this.background = background ?? (work => System.Threading.ThreadPool.QueueUserWorkItem(_ => work()));
            gate = new SemaphoreSlim(1, 1);
        }






        public static ushort CopyKey(string windowClass) => TerminalClasses.Contains(windowClass) ? VkInsert : VkC;






        public string Read() => Read(true, selectAllInField: false);






        /// <summary>
        /// Returns "" when there is no target, the clipboard can't be held, no copy lands in time,
        /// or an object was copied and objects is false.
        /// </summary>
        public string Read(bool objects, bool selectAllInField = false)
        {
            // Two calls at once would interleave on the one keyboard, the one
            // held history, and the one clipboard this saves.
            gate.Wait();
            var handedOff = false;
            try
            {
                return ReadHeld(objects, selectAllInField, out handedOff);
            }
            finally
            {
                // Once the late-copy watch has started, the gate is its to release
                if (!handedOff)
                {
                    gate.Release();
                }
            }
        }





        private string ReadHeld(bool objects, bool selectAllInField, out bool handedOff)
        {
            handedOff = false;
            if (!host.HasTarget)
            {
                return "";
            }

            // Waits for the user to let go of the modifiers, so the copy isn't
            // read as another chord
            for (var waited = 0; waited < ReleaseWaitMs && host.ModifiersHeld(); waited += PollMs)
            {
                sleep(PollMs);
            }

            if (selectAllInField && host.SelectAllInFocusedField())
            {
                log.Info("selection field selected all");
            }

            var snapshot = host.Snapshot();
            // Nothing has been sent yet, so the user's clipboard is untouched.
            if (snapshot is null)
            {
                log.Warn("selection not read: the clipboard can't be held");
                return "";
            }

            // The copy would land in the clipboard history, so that's held
            // until the copy has been read and put back
            var held = host.HoldHistory();
            try
            {
                // Taken before the copy is sent, so any later change to the sequence counts as the
                // copy.
                var before = host.Sequence();
                var text = "";
                var asObject = false;
                int waited;
                using (host.HoldFront())
                {
                    host.Copy();

                    // Returns as soon as the copy lands
                    waited = WaitForCopy(before, CopyWaitMs);
                    if (waited >= 0)
                    {
                        sleep(SettleMs);
                        text = host.ReadText();
                        // Only asked when objects weren't wanted and some text came back.
                        asObject = !objects && text.Length > 0 && host.CopiedObject();
                        snapshot.Restore();
                    }
                }

                if (waited >= 0)
                {
                    if (asObject)
                    {
                        // What was copied is an object, not words, and objects
                        // weren't asked for
                        log.Info("selection read", new Dictionary<string, object?>
                        {
                            ["copied"] = true,
                            ["object"] = true,
                            ["waitedMs"] = waited
                        });
                        return "";
                    }

                    log.Info("selection read", new Dictionary<string, object?>
                    {
                        ["copied"] = true,
                        ["length"] = text.Length,
                        ["waitedMs"] = waited
                    });
                    return text;
                }

                log.Info("selection read", new Dictionary<string, object?> { ["copied"] = false });

                // No copy inside the wait. One that lands later would replace
                // the user's clipboard, so a watch on the pool puts it back.
                // The call returns below, before it finishes, so the caller
                // doesn't wait it out. The gate, the history hold and the
                // clipboard snapshot all belong to that watch now.
                background(() =>
                {
                    try
                    {
                        RestoreOverLateCopy(before, snapshot);
                    }
                    catch (Exception ex)
                    {
                        log.Warn("selection late copy not watched", new Dictionary<string, object?>
                        {
                            ["error"] = ex.GetType().Name
                        });
                    }
                    finally
                    {
                        held?.Dispose();
                        gate.Release();
                    }
                });
                handedOff = true;
                return "";
            }
            finally
            {
                if (!handedOff)
                {
                    held?.Dispose();
                }
            }
        }







        /// <summary>
        /// Polls in PollMs steps, the last one cut short, and returns the ms waited at the first
        /// change, or -1. With ms 500 and a change seen on the third poll, it returns 60. Zero or
        /// less never polls.
        /// </summary>
        private int WaitForCopy(uint before, int ms)
        {
            var waited = 0;
            while (waited < ms)
            {
                var step = Math.Min(PollMs, ms - waited);
                sleep(step);
                waited += step;
                if (host.Sequence() != before)
                {
                    return waited;
                }
            }

            return -1;
        }




        /// <summary>
        /// Compares with the sequence from before the copy, so any change in the window, from any
        /// app, gets the snapshot put back.
        /// </summary>
        private void RestoreOverLateCopy(uint before, IClipboardSnapshot snapshot)
        {
            var more = WaitForCopy(before, LateWaitMs);
            if (more < 0)
            {
                return;
            }

            sleep(SettleMs);
            snapshot.Restore();
            // A change 300 ms into this watch logs 800.
            log.Info("selection copied late", new Dictionary<string, object?>
            {
                ["restored"] = true,
                ["waitedMs"] = CopyWaitMs + more
            });
        }
    }
}
