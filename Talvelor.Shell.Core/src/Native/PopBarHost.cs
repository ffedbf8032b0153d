using System;
using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native;

// The pop bar host: the boundary between the cross-platform core and the
// platform window system.
//
// It produces:
//   * **output** — one `PopBarOutput` per detected text selection, pushed
//     to the callback given to `Watch`;
//   * a **read** per request — the synchronous accessibility read of the
//     focused application's selection (`ReadSelection`).
//
// It consumes frames decided by the pure core (`PopBarPlacement`) and
// orders, focuses, hides and reshapes the bar window accordingly.
//
// Tests stub this with an in-process host.
public interface IPopBarHost
{
    // Start watching text selections; outputs arrive via `Watch`'s
    // callback.
    void Watch(Action<PopBarOutput> output);

    void Bar(PopBarRect? frame);

    PopBarMonitor Monitor(int x, int y);

    // Order the panel front without stealing focus (show). Returns the
    // frame the panel actually got.
    PopBarRect? Show(string window, PopBarRect frame);

    // The window's current frame.
    PopBarRect? Frame(string window);

    void Focus(string window, bool on);
    void Hide(string window);

    // The synchronous accessibility read: the focused application's
    // current selection.
    PopBarSelection ReadSelection();

    // A stable identity for the frontmost app's focused page — `null` when
    // there is no browser target.
    string? ReadSite();

    // Whether the pointer currently rests over a non-text element.
    bool NonTextAt(int x, int y);

    // Reshape — content changed the size. Returns the re-clamped frame.
    // The default forwards to `Show` (so in-process test hosts need not
    // implement it).
    PopBarRect? Reshape(string window, PopBarRect frame) => Show(window, frame);

    // Native menu ordered for `window` with `items`. `done` receives the
    // chosen item's id, or "" on dismissal. The default answers "" (tests
    // need not implement it).
    void Menu(
        string window,
        IReadOnlyList<AvatarMenuItem> items,
        Action<string> done
    ) => done("");

    // Read an arbitrary application's focused text at the point, kept
    // separate from `ReadSelection`. The default answers `null`.
    string? ReadOwn(int x, int y) => null;
}

// The monitor's working area and scale.
public readonly record struct PopBarMonitor(PopBarRect Work, int Dpi);

// One detected text selection.
public readonly record struct PopBarSelection(
    string Text,
    string App,
    int X = 0,
    int Y = 0,
    bool? Editable = null,
    // Selection screen extent — absent when the application reports none.
    PopBarBounds? Bounds = null,
    // App detected as a formatting host.
    bool Formatting = false
);

// The normalized screen extent of a surface: top-left origin, integral.
public sealed record PopBarBounds(int Left, int Top, int Right, int Bottom);

// A request to show the bar window.
public sealed class PopBarShowOp
{
    // Window: which panel.
    public string Window { get; set; } = "";
    /// <summary>
    /// Place tests for "hotkey" and "selection". Any other value takes the pointer-relative path
    /// and never the below shortcut.
    /// </summary>
    public string Mode { get; set; } = "selection";
    public int X { get; set; }
    public int Y { get; set; }
    public int StartX { get; set; }
    public int StartY { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// The offsets are in dips. OffsetX is added to the left, while OffsetY is subtracted from the
    /// top.
    /// </summary>
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    /// <summary>
    /// This is read only in "hotkey" mode.
    /// </summary>
    public PopBarBounds Bounds { get; set; }
    public bool Again { get; set; }
    /// <summary>
    /// This is consulted only in "selection" mode.
    /// </summary>
    public bool Below { get; set; }
    public string Keep { get; set; } = "top";
}

public sealed class PopBarResizeOp
{
    public string Window { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string Keep { get; set; } = "top";
}

public sealed class PopBarMenuOp
{
    public string Window { get; set; } = "";
    public List<AvatarMenuItem> Items { get; set; } = new();
}

public sealed class PopBarFocusOp
{
    public string Window { get; set; } = "";
    public bool On { get; set; }
}

public sealed class PopBarWatchOp
{
    public bool On { get; set; }
}

public sealed class PopBarReadOp
{
    public bool Copy { get; set; }
    public int? StartX { get; set; }
    public int? StartY { get; set; }
    public bool Own { get; set; }
}

// The host's answer to a read: text together with how it was obtained
// (`Via`), its origin, the selection's screen extent, the display scale
// and the focused application's name.
public sealed record PopBarRead(
    string Text,
    string Via,
    int X = 0,
    int Y = 0,
    bool? Editable = null,
    PopBarBounds Bounds = null,
    bool Formatting = false,
    double Scale = 1,
    string App = ""
);

// The focused page's stable identity.
public sealed record PopBarSite(string Address);

// Circle placement — the pure core of the host's frame math, kept apart
// from the window calls so it is unit-testable.
public static class PopBarPlacement
{
    // Distance from the pointer to the circle's left edge.
    public const int Left = 100;
    /// <summary>
    /// Both gaps are in dips and are converted with Px before use.
    /// </summary>
    public const int Gap = 22;
    public const int TextGap = 8;

    // A dip length at a monitor's pixel scale (96 dpi = 1×).
    public static int Px(int dip, int dpi) => (int)Math.Round(dip * dpi / 96.0);

    // The screen extent of a quad sequence (x, y, width, height per quad;
    // any trailing partial quad ignored) — normalized to top-left origin
    // integers, `null` when the quads represent no real surface.
    public static PopBarBounds Bounds(IReadOnlyList<double> quads)
    {
        double l = double.MaxValue, t = double.MaxValue,
               r = double.MinValue, b = double.MinValue;
        for (int i = 0; i + 3 < quads.Count; i += 4)
        {
            double qx = quads[i], qy = quads[i + 1], qw = quads[i + 2], qh = quads[i + 3];
            // Zero or negative sizes are skipped, and the sum catches any NaN or infinite
            // component in a single test.
            if (qw <= 0 || qh <= 0 || !double.IsFinite(qx + qy + qw + qh)) continue;
            l = Math.Min(l, qx); t = Math.Min(t, qy);
            r = Math.Max(r, qx + qw); b = Math.Max(b, qy + qh);
        }
        // The seeds start inverted, so an empty list or one with only skipped quads leaves this
        // difference hugely negative and yields null, as does a surface one pixel thin or less.
        if (r - l <= 1 || b - t <= 1) return null;
        // Floor and ceiling make the integer extent cover the fractional one, e.g. a quad (10.4,
        // 20.6, 5.2, 3) gives 10, 20, 16, 24.
        return new PopBarBounds(
            (int)Math.Floor(l), (int)Math.Floor(t), (int)Math.Ceiling(r), (int)Math.Ceiling(b));
    }

    // The window frame for a show op on `monitor`.
    //
    // The circle is placed relative to the pointer and the selection start,
    // kept on the working area. Below-placement puts the frame under the
    // selection while it fits.
    public static PopBarRect Place(PopBarShowOp op, PopBarMonitor monitor)
    {
        // A zero or negative dpi falls back to 1× so the sizes are never scaled to nothing.
        int dpi = monitor.Dpi > 0 ? monitor.Dpi : 96;
        // Zero or negative sizes still give a frame of at least one dip.
        int w = Px(Math.Max(op.Width, 1), dpi);
        int h = Px(Math.Max(op.Height, 1), dpi);
        int gap = Px(Gap, dpi);
        int offsetX = Px(op.OffsetX, dpi);
        int offsetY = Px(op.OffsetY, dpi);

        // These bounds are used as screen pixels without dpi conversion, and the offsets are
        // ignored on this path.
        if (op.Mode == "hotkey" && op.Bounds is { } b)
        {
            // The hotkey summon is pointer-independent: it hangs beneath the
            // selection rect (already screen coords). A short working area
            // flips it above the rect.
            int gapPx = Px(TextGap, dpi);
            int below = b.Bottom + gapPx;
            // An empty working area never flips the bar above the selection.
            if (below + h > monitor.Work.Bottom && !monitor.Work.Empty)
                below = b.Top - gapPx - h;
            return Clamp(
                new PopBarRect(b.Left, below, b.Left + w, below + h),
                monitor.Work
            );
        }

        // The lower of the pointer and the selection start, since a larger Y is further down.
        int topAnchor = Math.Max(op.Y, op.StartY);
        if (op.Mode == "selection" && op.Below)
        {
            int under = topAnchor + gap - offsetY;
            // Place below the selection while that fits; otherwise fall
            // through to the regular placement.
            if (monitor.Work.Empty || under + h <= monitor.Work.Bottom)
            {
                int onLeft = Math.Min(op.X, op.StartX) + offsetX;
                return Clamp(
                    new PopBarRect(onLeft, under, onLeft + w, under + h),
                    monitor.Work
                );
            }
        }

        int left;
        int top;
        bool belowSelection;
        if (op.Mode == "hotkey")
        {
            // The summon is pointer-independent: the circle hangs beneath
            // the selection's left edge.
            left = Math.Min(op.X, op.StartX);
            top = topAnchor + gap;
            belowSelection = true;
        }
        else
        {
            left = op.X - Px(Left, dpi) + offsetX;
            // The bar goes below when the pointer ended more than one gap under the selection
            // start. At 96 dpi, Y 300 and StartY 270 give 30 > 22, so top is 322 minus offsetY.
            belowSelection = op.Y - op.StartY > gap;
            top = (belowSelection ? op.Y + gap : op.Y - gap - h) - offsetY;
        }

        // The chosen side preferred: flip when it overflows the working
        // area.
        var work = monitor.Work;
        // A flip drops offsetY and is not re-checked against the other edge; Clamp settles any
        // remaining overflow.
        if (belowSelection && top + h > work.Bottom)
            top = Math.Min(op.Y, op.StartY) - gap - h;
        else if (!belowSelection && top < work.Top)
            top = topAnchor + gap;

        return Clamp(new PopBarRect(left, top, left + w, top + h), work);
    }

    // The frame for a resize: the frame keeps its top — or, with
    // `keepBottom`, its bottom — at the dpi-converted size. The left is
    // kept, clamped on-screen.
    public static PopBarRect Resize(PopBarRect frame, int width, int height, PopBarMonitor monitor, bool keepBottom = false)
    {
        int dpi = monitor.Dpi > 0 ? monitor.Dpi : 96;
        int w = Px(Math.Max(width, 1), dpi);
        int h = Px(Math.Max(height, 1), dpi);
        // With keepBottom the top moves by the height change. A frame with bottom 500 and a new
        // height of 120 px gets top 380.
        int top = keepBottom ? frame.Bottom - h : frame.Top;
        return Clamp(new PopBarRect(frame.Left, top, frame.Left + w, top + h), monitor.Work);
    }

    public static PopBarRect Clamp(PopBarRect r, PopBarRect work)
    {
        // With an empty working area the frame passes through unclamped.
        if (work.Empty) return r;
        // Width and height are first cut to the working area so that Math.Clamp's upper bound
        // never falls below its lower bound, since Math.Clamp throws when min exceeds max.
        int w = Math.Min(r.Right - r.Left, work.Right - work.Left);
        int h = Math.Min(r.Bottom - r.Top, work.Bottom - work.Top);
        int left = Math.Clamp(r.Left, work.Left, work.Right - w);
        int top = Math.Clamp(r.Top, work.Top, work.Bottom - h);
        return new PopBarRect(left, top, left + w, top + h);
    }
}
