/*
 * Computes each frame of the animation that takes a shortcut's snapshot to its landing spot, as
 * pure functions of a plan and the milliseconds since the start. Snapshot first shrinks the
 * picture in place to its Gathered size for GatherMs. It then moves it along a path from Along
 * while springs resize it toward half the target, and it fades as it arrives. Chip places a chip
 * at the Landing point that grows and rises to the target, while Land grows a picture straight
 * onto its target. The slot methods choose targets and keep them inside a box, and Ease and Spring
 * give every timing curve. The timings add up: GatherMs 500 + TravelMs 450 = DoneMs 950,
 * CrossfadeMs 747.5 + CrossfadeLength 202.5 = 950, ChipInMs 828.5 + FadeLength 121.5 = 950, and
 * SettleAtMs 870 + SettleMs 360 = DoneMs + 280 = EndMs 1230.
 */
using System;

namespace Talvelor.Shell.Core.Native;

// The snapshot taken for a shortcut gathers, travels along a curve to
// where it lands and fades while a chip settles there.
public static partial class CaptureFly
{
    public const double DelayMs = 500;
    public const double GatherMs = 500;
    public const double TravelMs = 450;
    public const double SettleMs = 360;
    public const double SettleOverlapMs = 80;
    public const double Opacity = 0.94;
    public const double ChipWidth = 124;
    public const double ChipHeight = 32;
    public const double ChipRadius = 16;
    public const double SlotWidth = 168;
    public const double SlotHeight = 32;
    public const double SlotSpacing = 8;
    public const double LandingScale = 0.5;
    public const double ChipOpacity = 0.5;

    // Gathered corners are this share of the gathered height.
    public const double EdgeAlpha = 0.16;
    public const double DoneMs = 950;
    public const double EndMs = 1230;
    public const double CrossfadeMs = 747.5;
    const double CrossfadeLength = 202.5;
    const double FadeLength = 121.5;
    public const double ChipInMs = 828.5;
    public const double SettleAtMs = 870;
    public const double LandMs = 460;
    public const double LandFadeMs = 120;

    public const double TileWidth = 154;
    public const double TileHeight = 96;
    public const double TileRadius = 10;

    public const double MarkWidth = 48;
    public const double MarkHeight = 30;
    public const double MarkRadius = 4;

    static readonly (double X1, double Y1, double X2, double Y2) LandEase = (0.32, 0, 0.16, 1);
    static readonly (double X1, double Y1, double X2, double Y2) GatherEase = (0.32, 0, 0.2, 1);
    static readonly (double X1, double Y1, double X2, double Y2) TravelEase = (0.45, 0.05, 0.25, 1);
    static readonly (double X1, double Y1, double X2, double Y2) SettleEase = (0.2, 0.3, 0.25, 1);
    static readonly (double X1, double Y1, double X2, double Y2) InOut = (0.42, 0, 0.58, 1);

    // Grows the picture onto its target, then fades it out.
    public static CaptureFlyFrame Land(CaptureLandPlan plan, double ms)
    {
        double eased = Ease(Math.Clamp(ms / LandMs, 0, 1), LandEase);
        // Opacity stays 1 through LandMs and then falls linearly over LandFadeMs. At ms = 520 it
        // is 1 - 60/120 = 0.5, and it reaches 0 at 580.
        double opacity = ms <= LandMs
            ? 1
            : Math.Max(0, 1 - (ms - LandMs) / LandFadeMs);
        // Its edge shape at this size, in the resized views' own coordinates.
        double start = (StartRadius(plan.Height / plan.Scale) * plan.Scale);
        return new(Lerp(plan.X, plan.TargetX, eased),
                   Lerp(plan.Y, plan.TargetY, eased),
                   Lerp(plan.Width, plan.TargetWidth, eased),
                   Lerp(plan.Height, plan.TargetHeight, eased),
                   Lerp(start, plan.TargetRadius, eased),
                   opacity);
    }

    // The image's own shape, fitted inside width by height.
    public static (double Width, double Height) Fit(
        double imageWidth, double imageHeight, double width, double height)
    {
        // The smaller ratio makes both sides fit. A 1920×1080 image in 154×96 uses 154/1920 ≈
        // 0.080 and gives about 154×86.6. A zero or negative image side returns the image size
        // unchanged.
        double scale = imageWidth > 0 && imageHeight > 0
            ? Math.Min(width / imageWidth, height / imageHeight)
            : 1;
        return (imageWidth * scale, imageHeight * scale);
    }

    public static CaptureFlyFrame Snapshot(CaptureFlyPlan plan, double ms)
    {
        double scale = plan.Scale;
        double width = plan.Width;
        double height = plan.Height;
        double start = StartRadius(height / scale) * scale;

        // Sizes are computed in unscaled points so the clamps in Gathered and GatheredRadius apply
        // there, and the results are multiplied back by scale.
        var gathered = Gathered(width / scale, height / scale);
        double gatherWidth = gathered.Width;
        double gatherHeight = gathered.Height;
        gatherWidth *= scale;
        gatherHeight *= scale;
        double gatherRadius = GatheredRadius(gatherHeight / scale) * scale;
        if (ms < GatherMs)
        {
            // Negative ms counts as 0, so before the start the frame is the full picture at
            // Opacity.
            double t = Ease(Math.Max(0, ms) / GatherMs, GatherEase);
            return new(plan.X, plan.Y,
                       Lerp(width, gatherWidth, t),
                       Lerp(height, gatherHeight, t),
                       Lerp(start, gatherRadius, t), Opacity);
        }

        double landX, landY;
        (landX, landY) = Landing(plan);
        double arriveWidth = plan.TargetWidth * LandingScale * scale;
        double arriveHeight = plan.TargetHeight * LandingScale * scale;
        double arriveRadius = plan.TargetRadius * LandingScale * scale;
        // Ease gives 0 before CrossfadeMs, so the picture keeps Opacity until 747.5 and fades to 0
        // at 869.
        double arriveOpacity = Opacity * (
            1 - Ease((ms - CrossfadeMs) / FadeLength, InOut));
        // From DoneMs on, the frame is held at the landing point with half the target size and
        // opacity 0.
        if (ms >= DoneMs)
        {
            return new(landX, landY, arriveWidth, arriveHeight,
                       arriveRadius, 0);
        }

        // travelT runs from 0 at 500 ms to 1 at 950 ms, and Ease clamps it outside that range.
        double travelT = (ms - GatherMs) / TravelMs;
        double x, y;
        (x, y) = Along(plan.X, plan.Y, landX, landY, Ease(travelT, TravelEase),
                       scale);

        // The resize arrives on its own springs rather than a declared
        // curve.
        var s = (ms - GatherMs) / 1000;
        // With damping 20 and stiffness 240, w0 ≈ 15.5 and zeta ≈ 0.65, so the size can overshoot
        // past the arrival size before it settles.
        var arriveT = Spring(s, 20, 240, 0.30);
        var radiusT = Spring(s, 20, 240, 0.2);
        double w = Lerp(gatherWidth, arriveWidth, arriveT);
        double h = Lerp(gatherHeight, arriveHeight, arriveT);
        // Overshoot past 1 would take the radius below arriveRadius, so it is floored at 0.
        double r = Math.Max(0, Lerp(gatherRadius, arriveRadius, radiusT));
        return new(x, y, w, h, r, arriveOpacity);
    }

    // The chip settling where the picture lands, fading in to
    // ChipOpacity and growing from half size.
    public static CaptureFlyChip Chip(CaptureFlyPlan plan, double ms)
    {
        double x, y;
        (x, y) = Landing(plan);
        // t runs from 870 to 1230 ms. It lifts the chip from the Landing point to TargetY and
        // grows its scale from 0.5 to 1.
        double t = Ease((ms - SettleAtMs) / SettleMs, SettleEase);
        // The chip fades in to ChipOpacity from 828.5 to 950 ms, then out over 280 ms, and it is
        // forced to 0 from EndMs.
        double opacity = ms < DoneMs
            ? ChipOpacity * Ease((ms - ChipInMs) / FadeLength, InOut)
            : ChipOpacity * (1 - Ease((ms - DoneMs) / (280), SettleEase));
        return new(x, Lerp(y, plan.TargetY, t), Lerp(0.5, 1, t),
                   ms >= EndMs ? 0 : opacity);
    }

    // The middle of the target's bottom edge.
    public static (double X, double Y) Landing(CaptureFlyPlan plan) =>
        (plan.TargetX,
         (plan.TargetY + plan.TargetHeight / 2 * plan.Scale));

    // The chip's slot in the chat window, kept inside it.
    public static (double X, double Y) ChatSlot(
        CaptureFlyBox window, double scale)
    {
        return Inside(window,
            window.Left + (366*scale),
            (window.Top + window.Height - 128*scale), 
            ChipWidth*scale, ChipHeight*scale);
    }

    // The next item's slot in the row's grid, or a fixed spot in the
    // panel when there is no row big enough for one.
    public static (double X, double Y) ContextSlot(
        CaptureFlyBox? row, CaptureFlyBox panel, int count, double scale)
    {
        double w = SlotWidth * scale;
        double h = SlotHeight * scale;
        double gap = SlotSpacing * scale;
        if (row is not { } r || r.Width < w || r.Height < h)
        {
            return Inside(panel,
                panel.Left + 156 * scale,
                panel.Top + 24 * scale, w, h);
        }

        // Columns that fit the row's width.
        int columns = Math.Max(1, (int)((r.Width + gap) / (w + gap)));
        // A negative count is treated as the first slot.
        int index = Math.Max(count, 0);
        return Inside(panel,
            r.Left + w / 2 + (index % columns) * (w + gap),
            r.Top + h / 2 + (index / columns) * (h + gap), w, h);
    }

    /// <summary>
    /// Clamps a centre so a w×h box stays inside. If the box is narrower than w, the outer Min wins
    /// and the centre sits at the right or bottom limit.
    /// </summary>
    static (double X, double Y) Inside(
        CaptureFlyBox box, double x, double y, double w, double h) =>
        (Math.Min(Math.Max(x, box.Left + w / 2),
                  box.Left + box.Width - w / 2),
         Math.Min(Math.Max(y, box.Top + h / 2),
                  box.Top + box.Height - h / 2));

    /// <summary>
    /// 3.5% of the height, kept between TileRadius 10 and 24. A height of 1000 gives 35, which is
    /// capped to 24.
    /// </summary>
    public static double StartRadius(double height) =>
        Math.Clamp(height * 0.035, TileRadius, 24);

    /// <summary>
    /// A gathered height of 64 gives 10.24, and the result is always kept within 8..18.
    /// </summary>
    public static double GatheredRadius(double height) =>
        Math.Clamp(height*EdgeAlpha, 8, 18);

    // A tenth of the picture, at least 72 by 44 and at most 260 by 180,
    // keeping its shape.
    public static (double Width, double Height) Gathered(
        double width, double height)
    {
        // A missing size gathers to a fixed 96×64. A 400×300 picture gives 40×30 at a tenth, is
        // raised to 72 wide, and becomes 72×54.
        if (width <= 0 || height <= 0)
        {
            return (96, 64);
        }
        var aspect = width / height;
        double w = width * 0.1;
        double h = height * 0.1;
        if (w < 72)
        {
            w = 72;
            h = w / aspect;
        }
        if (h < 44)
        {
            h = 44;
            w = h * aspect;
        }
        if (w > 260 || h > 180)
        {
            double f = Math.Min(260 / w, 180 / h);
            w *= f;
            h *= f;
        }
        return (w, h);
    }

    // The handle is 22% of the chord out, perpendicular to it, and is
    // capped at 110 scaled points.
    public static (double X, double Y) Control(double x0, double y0,
        double x1, double y1, double scale)
    {
        var dx = x1 - x0;
        // y is flipped here, so the normal is turned in a y-up sense. side keeps the handle on one
        // consistent side of the chord.
        var dy = y0 - y1;
        // The length is floored at 1 so equal end points do not divide by zero. A 300-point chord
        // bulges 66 points.
        var len = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1);
        var nx = -dy / len;
        var ny = dx / len;
        var side = ny >= 0 ? 1 : -1;
        var bulge = Math.Min(len * 0.22, 110 * scale);
        return ((x0 + x1) / 2 + nx * bulge * side,
                (y0 + y1) / 2 - ny * bulge * side);
    }

    // A damped spring going from 0 to 1, with starting velocity v0.
    public static double Spring(double t, double damping,
        double stiffness, double v0)
    {
        double w0 = Math.Sqrt(stiffness);
        // zeta is capped below 1 so wd stays real. Stronger damping is treated as nearly critical,
        // and at t = 0 the result is 0.
        double zeta = Math.Min(damping / (2 * w0), 0.999);
        double wd = w0 * Math.Sqrt(1 - zeta * zeta);
        double c = (zeta * w0 - v0) / wd;
        return 1 - Math.Exp(-zeta * w0 * t) * (Math.Cos(wd * t) + c * Math.Sin(wd * t));
    }

    // A cubic bezier ease anchored at (0,0) and (1,1), solved for t by
    // bisection.
    public static double Ease(double t,
        (double X1, double Y1, double X2, double Y2) c)
    {
        if (t <= 0)
        {
            return 0;
        }
        if (t >= 1)
        {
            return 1;
        }
        double low = 0;
        double high = 1;
        // Bisection needs x to rise with s, which holds while X1 and X2 lie in 0..1, as in every
        // curve here. Twenty-four halvings leave an interval of about 6e-8.
        for (int i = 0; i < 24; i++)
        {
            double mid = (low + high) / 2;
            if (Bezier(mid, c.X1, c.X2) < t)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        double solved = (low + high) / 2;
        return Bezier(solved, c.Y1, c.Y2);
    }

    /// <summary>
    /// One coordinate of a cubic bezier whose end points are 0 and 1.
    /// </summary>
    static double Bezier(double s, double p1, double p2) =>
        3 * (1 - s) * (1 - s) * s * p1
        + 3 * (1 - s) * s * s * p2 + s * s * s;

    /// <summary>
    /// k outside 0..1 extrapolates, which is how spring overshoot passes through.
    /// </summary>
    static double Lerp(double a, double b, double k) => a + (b - a) * k;
}
