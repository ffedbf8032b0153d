namespace Talvelor.Shell.Core.Native;

public sealed record PopBarGesture(string Kind, int X, int Y, int StartX, int StartY, nint Window, bool Text, bool Own = false) : PopBarOutput;
public sealed record PopBarDismiss(string Reason) : PopBarOutput;

// PopBarGestures keeps only the overlay's own state, and decides a drag when
// the left button is released: at least three move samples, and the drag
// distance on either axis. A press that only wobbles is a click or a double
// click. A gesture comes out only once its delay has passed and the window
// has not moved.
public sealed class PopBarGestures(IPopBarScreen screen)
{
    /// <summary>
    /// DragDelayMs applies to drags and shift presses, ClickDelayMs to double and triple presses.
    /// MoveTolerance is in pixels, and ScrollDismiss is in summed wheel units.
    /// </summary>
    public const int DragDelayMs = 180;
    public const int ClickDelayMs = 200;
    public const int MinDragMoves = 3;
    public const int MoveTolerance = 3;
    public const int ScrollDismiss = 240;
    public const int ReadWaitMs = 3000;

    private PopBarRect? bar;
    private int scrolled;
    private long? asked;

    private bool leftDown;
    private int downX, downY;
    private int moves;
    private PopBarWindow? downWindow;
    private long? lastDownMs;
    private int lastDownX, lastDownY;
    private int clicks;
    private Pending? pending;

    /// <summary>
    /// While the left button is held nothing is due, as in Tick, so a gesture never fires mid-press
    /// and only runs after the release.
    /// </summary>
    public long? NextDue => pending is null || leftDown ? null : pending.DueMs;

    public bool Showing => bar is not null;

    public IReadOnlyList<PopBarOutput> Feed(PopBarInput input)
    {
        var outputs = new List<PopBarOutput>();

        switch (input.Kind)
        {
            case PopBarInputKind.Shown:
                bar = input.Bar;
                scrolled = 0;
                asked = null;
                break;
            case PopBarInputKind.Hidden:
                bar = null;
                break;
            case PopBarInputKind.LeftDown:
                LeftDown(input, outputs);
                break;
            case PopBarInputKind.Move:
                // Any change from the press point counts as a sample, however small. Distance is
                // judged only at release, so a wobble adds samples but makes no drag.
                if (leftDown && (Math.Abs(input.X - downX) > 0 || Math.Abs(input.Y - downY) > 0))
                {
                    moves += 1;
                }
                break;
            case PopBarInputKind.LeftUp:
                LeftUp(input);
                break;
            case PopBarInputKind.RightDown:
                if (!InBar(input) && !OverOwn(input))
                {
                    pending = null;
                    Dismiss("rightClick", input.Ms, outputs);
                }
                break;
            case PopBarInputKind.Wheel:
                if ((bar is not null || Reading(input.Ms)) && !InBar(input) && !OverOwn(input))
                {
                    // Wheel amounts are signed and summed, so scrolling back cancels scrolling
                    // forward. For example, +120 then +120 reaches 240 and dismisses, but +120
                    // then -120 does not.
                    scrolled += input.Wheel;
                    if (Math.Abs(scrolled) >= ScrollDismiss)
                    {
                        Dismiss("scroll", input.Ms, outputs);
                    }
                }
                break;
            case PopBarInputKind.Key:
                Dismiss("key", input.Ms, outputs);
                break;
            case PopBarInputKind.CopyKey:
                pending = null;
                Dismiss("copy", input.Ms, outputs);
                break;
        }

        return outputs;
    }

    public IReadOnlyList<PopBarOutput> Tick(long nowMs)
    {
        if (pending is null || leftDown || pending.DueMs > nowMs)
        {
            return Array.Empty<PopBarOutput>();
        }

        var work = pending;
        // Cleared before the checks below, so a rejected gesture is dropped, not retried on the
        // next tick.
        pending = null;
        var window = work.Window;

        if (window is null || Ours(window) || window.Frame)
        {
            return Array.Empty<PopBarOutput>();
        }

        // A window being dragged: the gesture never ran.
        if (work.Kind == "drag" && window.Drag)
        {
            return Array.Empty<PopBarOutput>();
        }

        var bounds = screen.Bounds(window.Handle);
        // A window with no bounds, or one moved beyond MoveTolerance pixels since the press,
        // cancels the gesture.
        if (bounds is not { } current || current.Moved(window.Bounds, MoveTolerance))
        {
            return Array.Empty<PopBarOutput>();
        }

        // Starts the ReadWaitMs span in which the bar counts as showing before Shown arrives, and
        // restarts scroll counting.
        asked = nowMs;
        scrolled = 0;

        return new[] { new PopBarGesture(work.Kind, work.X, work.Y, work.StartX, work.StartY, window.Handle, window.Text, window.Own) };
    }

    private bool InBar(PopBarInput input) => bar is { } rect && rect.Contains(input.X, input.Y);

    // A press inside one of the overlay's own windows is never a gesture.
    private bool OverOwn(PopBarInput input) => Ours(screen.At(input.X, input.Y));

    /// <summary>
    /// An overlay window that itself shows the bar is handled like any other window.
    /// </summary>
    private static bool Ours(PopBarWindow? window) => window is not null && window.Own && !window.ShowsBar;

    private bool Reading(long ms)
    {
        if (asked is not { } since)
        {
            return false;
        }

        // Inclusive. With asked at 1000, input at 4000 is still reading and input at 4001 is not.
        return ms - since <= ReadWaitMs;
    }

    private void Dismiss(string reason, long ms, List<PopBarOutput> outputs)
    {
        // Exactly one dismissal for anything that closes the bar, nothing when
        // there is nothing to close.
        if (bar is not null || Reading(ms))
        {
            outputs.Add(new PopBarDismiss(reason));
        }

        // Ends the reading span even when nothing was emitted.
        asked = null;
    }

    private void LeftDown(PopBarInput input, List<PopBarOutput> outputs)
    {
        var window = InBar(input) ? null : screen.At(input.X, input.Y);

        // A press on the bar, or on one of the overlay's own windows: neither
        // swallowed nor treated as a click away, and it starts no streak.
        if (InBar(input) || Ours(window))
        {
            lastDownMs = null;
            return;
        }

        // Successive presses at the same place within the double-click time and area.
        var doubled = lastDownMs is { } last
            && input.Ms - last <= screen.DoubleClickMs
            && Math.Abs(input.X - lastDownX) <= screen.DoubleClickWidth / 2
            && Math.Abs(input.Y - lastDownY) <= screen.DoubleClickHeight / 2;
        // A fourth quick press falls to the default branch and schedules nothing. The count keeps
        // rising until a press lands outside the time or area; a DoubleClickWidth of 4 allows 2
        // pixels either side.
        clicks = doubled ? clicks + 1 : 1;

        (lastDownMs, lastDownX, lastDownY) = (input.Ms, input.X, input.Y);
        (leftDown, downX, downY) = (true, input.X, input.Y);
        moves = 0;
        downWindow = window;

        switch (clicks)
        {
            case 2:
                pending = new Pending("double", input.Ms + ClickDelayMs, input.X, input.Y, input.X, input.Y, downWindow);
                break;
            case 3:
                pending = new Pending("triple", input.Ms + ClickDelayMs, input.X, input.Y, input.X, input.Y, downWindow);
                break;
            case 1:
                // A shift press over a real window is scheduled and leaves the
                // bar alone; without a window, or on a frame, it still dismisses.
                if (input.Shift)
                {
                    pending = new Pending("shift", input.Ms + DragDelayMs, input.X, input.Y, input.X, input.Y, downWindow);
                    if (downWindow is not null && !downWindow.Frame)
                    {
                        return;
                    }
                }
                else
                {
                    // A plain single press cancels whatever was scheduled before it dismisses.
                    pending = null;
                }
                break;
            default:
                pending = null;
                break;
        }

        // Double and triple presses reach here too, so they close the bar and schedule their
        // gesture at once.
        Dismiss("click", input.Ms, outputs);
    }

    private void LeftUp(PopBarInput input)
    {
        if (!leftDown)
        {
            return;
        }

        leftDown = false;

        // Decided here, before anything asks about the window: a drag away
        // from the press replaces the click-shaped gesture (if any). It takes
        // three samples and the drag distance, horizontal or vertical.
        if (moves >= MinDragMoves
            && (Math.Abs(input.X - downX) >= screen.DragWidth
                || Math.Abs(input.Y - downY) >= screen.DragHeight))
        {
            // Start is the press point and position is the release point. It is due DragDelayMs
            // after the release.
            pending = new Pending("drag", input.Ms + DragDelayMs, input.X, input.Y, downX, downY, downWindow);
            return;
        }

        // Otherwise keep the pending gesture, and let the release keep the site.
        if (pending is { } previous)
        {
            // Due no earlier than the release. A double press at 1000 is due at 1200, but if it is
            // released at 1500 it becomes due at 1500.
            pending = previous with { X = input.X, Y = input.Y, DueMs = Math.Max(previous.DueMs, input.Ms) };
        }
    }

    private sealed record Pending(string Kind, long DueMs, int X, int Y, int StartX, int StartY, PopBarWindow? Window);
}
