namespace Talvelor.Shell.Core.Windows;

/// <summary>Defers actions while a navigation is pending. The first deferred action starts a timeout; if the navigation is still pending when it fires, the late callback runs and the queue is flushed.</summary>
public sealed class ContextGate(Action<TimeSpan, Action> after, Action late) {
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(1);
    private readonly Action<TimeSpan, Action> schedule = after;
    private readonly Action onLate = late;
    private List<Action> waiters = [];

    public bool Stale { get; private set; }

    public void Navigating() { Stale = true; }

    public void When(Action fn) {
        if (!Stale) { fn(); return; }
        waiters.Add(fn);
        // Only the first deferred action starts the timer; later ones wait on that same timer.
        if (waiters.Count == 1) {
            var mine = waiters;
            schedule(Wait, () => { if (Stale && ReferenceEquals(waiters, mine) && waiters.Count > 0) { onLate(); Ready(); } });
        }
    }

    public void Ready() {
        Stale = false;
        // The queue is swapped out before running, so an action that calls Navigating and then
        // When again queues on the fresh list.
        var ready = waiters;
        waiters = [];
        foreach (var f in ready) f();
    }
}
