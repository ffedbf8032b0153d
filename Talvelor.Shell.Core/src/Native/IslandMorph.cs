using System;

namespace Talvelor.Shell.Core.Native;

/// The pill's morph curves: a spring and a smooth critically damped curve, with their
/// settle times and the state of an interrupted morph.
public static class IslandMorph
{
    private const double SpringSeconds = 0.5;
    private const double SmoothSeconds = 0.22;
    /// <summary>
    /// Computed once when the type is first used, by stepping the smooth curve a millisecond at a
    /// time.
    /// </summary>
    private static readonly double SmoothSettleMs = Settle(Smooth);

    /// Progress `ms` after the morph started; 1 once it has settled.
    public static double At(double ms, bool smooth, double extraBounce)
    {
        // Past the settle time this returns exactly 1, so a finished morph lands on the target.
        if (ms >= SettleMs(smooth, extraBounce)) return 1;
        var seconds = Math.Max(0, ms) / 1000;
        return smooth ? Smooth(seconds) : Spring(seconds, extraBounce);
    }

    /// How long until the curve is within 0.2% of 1: for the spring, solved from the
    /// angular frequency and damping ratio; smooth: (1+an)e^-an = 0.002, searched.
    public static double SettleMs(bool smooth, double extraBounce)
    {
        if (smooth) return SmoothSettleMs;
        var (damping, omega, omegaD) = SpringShape(extraBounce);
        // With extraBounce 0: damping 0.85, omega ≈ 12.57, omegaD ≈ 6.62, so ln(2.61/0.002)/10.68
        // ≈ 0.672 s, about 672 ms.
        return 1000 * Math.Log((1 + damping * omega / omegaD) / 0.002) / (damping * omega);
    }

    /// Where an interrupted morph is `seconds` later: `offset` is how far from the
    /// target, `speed` how fast that changes per second.
    public static (double offset, double speed) Run(double offset, double speed, double seconds, bool smooth, double extraBounce)
    {
        double damping, omega, omegaD;
        // The smooth curve runs as a critically damped spring, so omegaD is never used on that
        // path.
        if (smooth) (damping, omega, omegaD) = (1, 28.559933214452666 /* 2π / 0.22 */, 0);
        else (damping, omega, omegaD) = SpringShape(extraBounce);

        var at = Math.Max(0, seconds);
        var envelope = Math.Exp(-damping * omega * at);

        // Critical or over damping: offset and speed follow (offset + b·t)·e^(-ωt), with b chosen
        // so the starting speed matches.
        if (damping >= 1)
        {
            var b = speed + omega * offset;
            return (envelope * (offset + b * at), envelope * b - omega * envelope * (offset + b * at));
        }

        // Underdamped case: b2 is chosen so the speed at time zero equals the given speed.
        var b2 = (speed + damping * omega * offset) / omegaD;
        var cos = Math.Cos(omegaD * at);
        var sin = Math.Sin(omegaD * at);
        var o = envelope * (offset * cos + b2 * sin);
        return (o, -damping * omega * o + envelope * omegaD * (b2 * cos - offset * sin));
    }

    private static double Spring(double seconds, double extraBounce)
    {
        var (damping, omega, omegaD) = SpringShape(extraBounce);
        var envelope = Math.Exp(-damping * omega * seconds);
        return 1 - envelope * (Math.Cos(omegaD * seconds) + damping * omega / omegaD * Math.Sin(omegaD * seconds));
    }

    private static double Smooth(double seconds)
    {
        var a = 28.559933214452666 /* 2π / 0.22 */ * seconds;
        return 1 - (1 + a) * Math.Exp(-a);
    }

    /// First millisecond the curve is within 0.2% of 1, at most 2000.
    private static double Settle(Func<double, double> curve)
    {
        // Capped at 2000 so the search always ends, even for a curve that never gets within 0.2%.
        var ms = 0;
        while (ms < 2000 && 1 - curve(ms / 1000.0) > 0.002) ms++;
        return ms;
    }

    /// The spring's damping ratio, angular frequency and damped angular frequency.
    private static (double damping, double omega, double omegaD) SpringShape(double extraBounce)
    {
        // Base damping 0.85; each unit of extraBounce lowers it, which adds overshoot.
        var damping = 1 - (0.15 + extraBounce);
        var omega = 4 * Math.PI;                        // 2π · 1/0.50
        return (damping, omega, omega * Math.Sqrt(1 - damping * damping));
    }
}
