namespace Talvelor.Shell.Core.Native;

public readonly record struct InlineHost(bool Exists, bool Shown, WmRect Frame, bool Front);

public readonly record struct InlineFollowStep(bool Visible, int X, int Y, bool OnTop, bool Stop);

public static class InlinePlan
{
    public const int WindowWidth = 290;  // DIPs
    public const int WindowHeight = 116;
    public const int PillWidth = 220;
    public const int PillHeight = 36;
    public const int PillTop = 20;
    const int Gap = 12;
    const int Margin = 8;

    /// Place the panel so the pill sits just below the cursor point (physical
    /// px) at the given scale; fall back above the cursor if it overflows the
    /// bottom of the work area, then clamp.
    public static WmRect Place(int x, int y, WmRect work, double scale)
    {
        int Px(double dips) => (int)Math.Round(dips * scale);
        var windowWidth = Px(WindowWidth);
        var windowHeight = Px(WindowHeight);
        var margin = Px(Margin);
        var left = x - windowWidth / 2;
        // Window top sits PillTop above the pill, so the pill starts Gap below the cursor. At
        // scale 1 with y = 500, top = 500 + 12 - 20 = 492 and the pill top lands at 512.
        var topBelowCursor = y + Px(Gap) - Px(PillTop);
        // Mirror case: the pill's bottom edge ends Gap above the cursor.
        var topAboveCursor = y - Px(Gap) - Px(PillTop + PillHeight);
        var top = topBelowCursor + windowHeight <= work.Y + work.Height - margin
            ? topBelowCursor : topAboveCursor;
        // Math.Max keeps the upper bound at or above the lower one when the work area is narrower
        // than the panel. Math.Clamp throws if min exceeds max.
        var maxX = Math.Max(work.X + margin, work.X + work.Width - windowWidth - margin);
        var maxY = Math.Max(work.Y + margin, work.Y + work.Height - windowHeight - margin);
        return new WmRect(
            Math.Clamp(left, work.X + margin, maxX),
            Math.Clamp(top, work.Y + margin, maxY),
            windowWidth,
            windowHeight);
    }

    /// The follower's per-tick move/hide decision.
    /// `host` is the focused chat window & pill offset within it (physical px).
    public static InlineFollowStep Follow(InlineHost host, int offsetX, int offsetY, int width, int height, WmRect work)
    {
        // Only a missing host stops following. A hidden host just hides the panel and keeps the
        // follower running.
        if (!host.Exists) return new(false, 0, 0, false, true);
        if (!host.Shown) return new(false, 0, 0, false, false);
        // The raised upper bound keeps Math.Clamp from throwing when the panel is larger than the
        // work area.
        int Clamp(int v, int lo, int hi) => Math.Clamp(v, lo, Math.Max(lo, hi));
        return new(
            true,
            Clamp(host.Frame.X + offsetX, work.X, work.X + work.Width - width),
            Clamp(host.Frame.Y + offsetY, work.Y, work.Y + work.Height - height),
            host.Front,
            false);
    }

    /// Status text — first '-'-segment trimmed, "…".
    public static string Title(string title)
    {
        // Split always yields at least one segment, so an empty or leading-'-' title falls back to
        // "Running".
        var first = title.Split('-')[0].Trim();
        return (first == "" ? "Running" : first) + "…";
    }
}
