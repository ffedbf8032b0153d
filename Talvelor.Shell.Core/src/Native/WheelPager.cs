using System;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Turns the scroll wheel — typed by the model, a step per tick — into one paging step. A tick
/// only counts once it has carried on past the threshold along one axis, so one tick becomes one
/// step: the rest of its momentum, and the ticks after it, are dropped.
/// </summary>
public sealed class WheelPager
{
    /// <summary>
    /// How far a wheel has to turn before it counts as a scroll and not a nudge or a drift.
    /// </summary>
    public const double Threshold = 40;

    /// <summary>
    /// A tick inside this long of the last step is one more notch of the same scroll. A silence
    /// longer than <see cref="PauseMs"/> means the model is pausing to look, and the next tick a
    /// new one.
    /// </summary>
    public const long CooldownMs = 500;

    public const long PauseMs = 250;

    double across;
    double down;
    long? last;
    long? turned;

    /// <summary>
    /// Call for every tick the model types, <paramref name="ms"/> when the tick was queued.
    /// A tick that does not finish the step carries on later calls; one that turns the step
    /// restarts from zero. Returns 1 to scroll forward, -1 back, 0 for nothing.
    /// </summary>
    public int Step(double delta, bool horizontal, long ms) {
        // A gap longer than PauseMs drops any partial turn, so slow drift never adds up to a step.
        if (last is {} prior && ms - prior > PauseMs) { across = 0; down = 0; }
        last = ms;
        // Ticks within CooldownMs of a step are dropped unsummed, but still reset the pause clock.
        if (turned is {} at && ms - at < CooldownMs) return 0;
        if (horizontal) across += delta; else down += delta;
        // Across wins when both pass. E.g. down 30 then 15 within PauseMs gives 45, so 1.
        var value = Math.Abs(across) >= Threshold ? across
            : Math.Abs(down) >= Threshold ? down : 0;
        if (value == 0) return 0;
        across = 0;
        down = 0;
        turned = ms;
        return value > 0 ? 1 : -1;
    }
}
