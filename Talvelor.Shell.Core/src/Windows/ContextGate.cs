using System.Collections.Generic;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Holds actions back while a navigation is under way.  Held actions run
/// once the page is ready, or after a fixed wait, when the late callback
/// fires first.
/// </summary>
public sealed class ContextGate
{
    public static readonly System.TimeSpan Wait = System.TimeSpan.FromSeconds(1);
    private System.Action<System.TimeSpan, System.Action> after;
    private System.Action late;
    private List<System.Action> waiters;

    public ContextGate(System.Action<System.TimeSpan, System.Action> after, System.Action late)
    {
        this.after = after;
        this.late = late;
        this.waiters = new();
    }

    public bool Stale { get; private set; }

    public void Navigating() => this.Stale = true;

    public void When(System.Action fn)
    {
        // Not navigating, so the action runs at once and is never queued.
        if (!this.Stale) { fn(); return; }
        this.waiters.Add(fn);
        var held = this.waiters;
        // Only the first held action starts the timer, and later ones share it.
        if (this.waiters.Count == 1)
            this.after(Wait, () =>
            {
                // Nothing to do if Ready already ran or the queue is empty.
                if (!this.Stale || !ReferenceEquals(this.waiters, held) || this.waiters.Count == 0) return;
                this.late();
                this.Ready();
            });
    }

    public void Ready()
    {
        this.Stale = false;
        // Swapped before running so a released action that calls When or Ready cannot change the
        // list being walked.
        var released = this.waiters;
        this.waiters = new();
        foreach (var fn in released) fn();
    }
}
