/*
 * Plays two short animations over the desktop for a captured window: Fly shrinks its snapshot
 * toward a target tile and shows a floating card with the app's icon and title, and Land folds the
 * snapshot into the pill tile or toward the top of the window's monitor. Both start by ending any
 * animation still running, then build a plan, upload the full-size image to a GDI surface, and
 * start a 10 ms timer on the snapshot window. Each tick reads the elapsed time, picks up smaller
 * copies of the image once a background task has made them, and repaints through
 * UpdateLayeredWindow. The done callback fires once with true when the animation reaches its drop
 * point, or with false if it fails or is replaced, and End then frees every surface.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// Animates a captured window into the pill. One layered window carries the shrinking snapshot,
/// and a second carries a small card with the source app's icon and title.
/// </summary>
internal sealed class FlyOverlay
{
    /// <summary>
    /// Both layered windows are created from this one registered class and share the Message
    /// procedure.
    /// </summary>
    private const string ClassName = "TalvelorCaptureFly";
    /// <summary>
    /// Win32 message, style, blend and GDI flag values, passed straight to the native calls below.
    /// </summary>
    private const uint WmNcHitTest = 0x0084, WmDpiChanged = 0x02E0;
    private const int HtTransparent = -1;
    private const nuint FrameTimer = 1;
    /// <summary>
    /// Only the tick rate: the animation position comes from Stopwatch time, so late ticks do not
    /// slow the motion.
    /// </summary>
    private const uint FrameMs = 10;
    private const long WsExLayered = 0x8_0000, WsExTransparent = 0x20;
    private const byte AcSrcOver = 0, AcSrcAlpha = 1;
    private const uint UlwAlpha = 2;
    private const int Halftone = 4, ColorOnColor = 3;
    private const uint SrcCopy = 0x00CC_0020;
    private const int FwMedium = 500, FwSemibold = 600;
    private const uint DefaultCharset = 1, AntialiasedQuality = 4;
    private const int Transparent = 1;
    private const uint DtSingleLine = 0x20, DtCalcRect = 0x400, DtNoPrefix = 0x800, DtEndEllipsis = 0x8000;

    private readonly Core.TagLog log;
    /// <summary>
    /// Returns the pill tile's screen position and scale, or null when there is no tile. Only Land
    /// calls it.
    /// </summary>
    private readonly Func<(double X, double Y, double Scale)?> pillTile;
    private NativeMethods.WndProc? proc;
    private IntPtr snapshotWindow, chipWindow;
    private CaptureFlyPlan? plan;
    private CaptureLandPlan? landPlan;
    /// <summary>
    /// Index 0 is always the full-size upload. Halved copies are appended after it in decreasing
    /// size, and PaintSnapshot relies on that order.
    /// </summary>
    private List<Surface> copies = [];
    private Task<List<Pixels>>? halving;
    private Surface? frame, chipSurface;
    private Pixels? chipArt;
    private Task<Pixels?>? icon;
    private string title = "", subtitle = "";
    /// <summary>
    /// Cleared before each call, so the caller hears back at most once per animation.
    /// </summary>
    private Action<bool>? done;
    private long startedAt;
    private bool snapshotShown, chipShown;

    public FlyOverlay(Core.TagLog log, Func<(double X, double Y, double Scale)?> pillTile)
    {
        this.log = log;
        this.pillTile = pillTile;
    }

    /// Flies the captured window's image to its tile in the pill; done reports whether it landed.
    public void Fly(WindowShot shot, CaptureFlyTarget? target, Action<bool> done)
    {
        // Ends any animation still running, which reports false to its caller before this one
        // takes over.
        End(false);
        // An empty frame or a failed window creation reports false at once, before any state is
        // set.
        if (shot.Frame is not { } b || b.Width <= 0 || b.Height <= 0 || !Ensure())
        {
            done(false);
            return;
        }

        var scale = ScaleAt(b);
        // Without a target the chip flies to the top centre of the window's monitor, as computed
        // by Fallback.
        var (tileX, tileY) = target is { } t ? (t.X, t.Y) : Fallback(b, scale);
        plan = new CaptureFlyPlan(b.X + b.Width / 2.0, b.Y + b.Height / 2.0, b.Width, b.Height,
            tileX, tileY, scale, target?.Width ?? CaptureFly.ChipWidth, target?.Height ?? CaptureFly.ChipHeight, target?.Radius ?? CaptureFly.ChipRadius);
        var app = shot.App.Trim();
        // Falls back to the app name when the window title is blank. The subtitle falls back to
        // "Window" when the app name is blank too.
        title = shot.Title.Trim() is { Length: > 0 } window ? window : app;
        subtitle = app.Length > 0 ? app : "Window";
        this.done = done;

        var image = shot.Image;
        // 20 logical pixels, so at scale 1.5 the icon is 30 px square.
        var iconEdge = (int)Math.Round(20 * scale);
        // Halving and icon loading run off the UI thread. Frame and PaintChip only read their
        // results once the tasks have finished successfully.
        halving = Task.Run(() => Halves(image));
        icon = shot.AppPath.Length > 0
            ? Task.Run(() => InstalledApplicationIcon.Premultiplied(shot.AppPath, iconEdge) is { } raw
                ? CaptureFlyArt.Scale(raw, iconEdge, iconEdge) : (Pixels?)null)
            : Task.FromResult<Pixels?>(null);
        copies = [Upload(image)];
        frame = NewSurface(b.Width, b.Height);
        // done is already set here, so End(false) is what reports the failure to the caller.
        if (copies[0].Dib == 0 || frame.Dib == 0)
        {
            log.Warn("capture fly art failed");
            End(false);
            return;
        }

        startedAt = Stopwatch.GetTimestamp();
        // No frame is painted here. The first tick paints it, and Frame still waits out
        // CaptureFly.DelayMs before anything moves.
        NativeMethods.SetTimer(snapshotWindow, FrameTimer, FrameMs, 0);
        log.Info("capture fly started", new Dictionary<string, object?>
        {
            ["width"] = b.Width,
            ["height"] = b.Height,
            ["scale"] = scale,
            ["x"] = tileX,
            ["y"] = tileY,
            ["target"] = target is not null
        });
    }

    /// Folds the captured window into the pill's tile, or toward the top of its monitor when
    /// there is no pill tile or the pill sits on another monitor.
    public void Land(WindowShot shot, bool toPill, Action<bool> done)
    {
        End(false);
        if (shot.Frame is not { } b || b.Width <= 0 || b.Height <= 0 || !Ensure())
        {
            done(false);
            return;
        }

        var scale = ScaleAt(b);
        var image = shot.Image;
        // The pill is consulted only when toPill is set. A null tile sends the fold toward the
        // monitor top instead.
        var pill = toPill ? pillTile() : null;
        double tileW, tileH;
        // A tile on a different monitor from the window is ignored, so the fold never crosses
        // screens.
        if (pill is { } tile && OnMonitorOf(b, tile.X, tile.Y))
        {
            (tileW, tileH) = CaptureFly.Fit(image.Width, image.Height, CaptureFly.TileWidth * tile.Scale, CaptureFly.TileHeight * tile.Scale);
            landPlan = new CaptureLandPlan(b.X + b.Width / 2.0, b.Y + b.Height / 2.0, b.Width, b.Height,
                tile.X, tile.Y, tileW, tileH, CaptureFly.TileRadius * tile.Scale, scale);
        }
        else
        {
            (tileW, tileH) = CaptureFly.Fit(image.Width, image.Height, CaptureFly.MarkWidth * scale, CaptureFly.MarkHeight * scale);
            var (centerX, baseY) = Fallback(b, scale);
            landPlan = new CaptureLandPlan(b.X + b.Width / 2.0, b.Y + b.Height / 2.0, b.Width, b.Height,
                centerX, baseY - 57 * scale, tileW, tileH, CaptureFly.MarkRadius * scale, scale);
        }

        this.done = done;
        halving = Task.Run(() => Halves(image));
        copies = [Upload(image)];
        // Sized for the larger of the window and the tile, so every size the fold passes through
        // fits the surface.
        frame = NewSurface(Math.Max(b.Width, (int)Math.Ceiling(tileW)),
            Math.Max(b.Height, (int)Math.Ceiling(tileH)));
        if (copies[0].Dib == 0 || frame.Dib == 0)
        {
            log.Warn("capture fly art failed");
            End(false);
            return;
        }

        startedAt = Stopwatch.GetTimestamp();
        // Paints the first frame straight away, because Land has no start delay.
        FrameLand();
        NativeMethods.SetTimer(snapshotWindow, FrameTimer, FrameMs, 0);
        log.Info("capture land started", new Dictionary<string, object?>
        {
            ["width"] = b.Width,
            ["height"] = b.Height,
            ["scale"] = scale,
            ["pill"] = pill is not null
        });
    }

    /// <summary>
    /// Compares the monitor nearest the window with the monitor nearest a 1×1 rectangle at the
    /// point. Both use nearest-monitor fallback, so a point off every screen still matches some
    /// monitor.
    /// </summary>
    private static bool OnMonitorOf(WmRect window, double x, double y)
    {
        var rect = new NativeMethods.Rect
        {
            Left = window.X, Top = window.Y, Right = window.X + window.Width, Bottom = window.Y + window.Height
        };
        var point = new NativeMethods.Rect { Left = (int)x, Top = (int)y, Right = (int)x + 1, Bottom = (int)y + 1 };
        return NativeMethods.MonitorFromRect(ref rect, NativeMethods.MonitorDefaultToNearest)
            == NativeMethods.MonitorFromRect(ref point, NativeMethods.MonitorDefaultToNearest);
    }

    /// <summary>
    /// Each halved copy feeds the next call. The loop stops once the width is at most 160 or the
    /// height is at most 64, so a 170×60 image yields an empty list.
    /// </summary>
    private static List<Pixels> Halves(Pixels image)
    {
        var result = new List<Pixels>();
        var current = image;
        while (current.Width > 160 && current.Height > 64)
        {
            current = CaptureFlyArt.Half(current);
            result.Add(current);
        }

        return result;
    }

    /// <summary>
    /// On a monitor spanning 0 to 1920 with its top at 0 and scale 1.5, this gives (960, 108). If
    /// the monitor lookup fails, it gives the centre of the window's top edge.
    /// </summary>
    private static (double X, double Y) Fallback(WmRect window, double scale)
    {
        var rect = new NativeMethods.Rect
        {
            Left = window.X, Top = window.Y, Right = window.X + window.Width, Bottom = window.Y + window.Height
        };
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        var monitor = NativeMethods.MonitorFromRect(ref rect, NativeMethods.MonitorDefaultToNearest);
        return monitor != 0 && NativeMethods.GetMonitorInfoW(monitor, ref info)
            ? ((info.Monitor.Left + info.Monitor.Right) / 2.0, info.Monitor.Top + 72 * scale)
            : (window.X + window.Width / 2.0, window.Y);
    }

    /// <summary>
    /// Effective DPI over 96, so 144 DPI gives 1.5. Any failure, or a DPI of 0, gives 1.
    /// </summary>
    private static double ScaleAt(WmRect window)
    {
        var rect = new NativeMethods.Rect
        {
            Left = window.X, Top = window.Y, Right = window.X + window.Width, Bottom = window.Y + window.Height
        };
        var monitor = NativeMethods.MonitorFromRect(ref rect, NativeMethods.MonitorDefaultToNearest);
        return monitor != 0 && NativeMethods.GetDpiForMonitor(monitor, NativeMethods.DpiTypeEffective, out var x, out _) == 0 && x > 0
            ? x / 96.0 : 1;
    }

    // ---------------------------------------------------------------------- window

    private bool Ensure()
    {
        IntPtr Make() => NativeMethods.CreateWindowExW(
            (uint)(NativeMethods.WsExNoActivate | WsExLayered | WsExTransparent | NativeMethods.WsExToolWindow | NativeMethods.WsExTopmost), ClassName, "",
            NativeMethods.WsPopup, 0, 0, 1, 1, 0, 0, NativeMethods.Instance, 0);

        if (snapshotWindow != 0 && chipWindow != 0)
        {
            return true;
        }

        // The delegate is held in a field so it stays alive while native code holds the function
        // pointer made from it.
        proc ??= Message;
        var cls = new NativeMethods.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(proc),
            Instance = NativeMethods.Instance,
            ClassName = ClassName
        };
        NativeMethods.RegisterClassExW(ref cls);
        snapshotWindow = snapshotWindow == 0 ? Make() : snapshotWindow;
        chipWindow = chipWindow == 0 ? Make() : chipWindow;
        if (snapshotWindow == 0 || chipWindow == 0)
        {
            log.Warn("capture fly window failed", new Dictionary<string, object?>
            { ["error"] = Marshal.GetLastPInvokeError() });
        }

        return snapshotWindow != 0 && chipWindow != 0;
    }

    private nint Message(nint h, uint msg, nint wp, nint lp)
    {
        switch (msg)
        {
            // Only the snapshot window's timer drives frames, so one tick repaints both windows.
            case NativeMethods.WmTimer when (nuint)wp == FrameTimer && h == snapshotWindow:
                Frame();
                return 0;
            // Hit tests report transparent, so clicks go to whatever lies underneath.
            case WmNcHitTest:
                return HtTransparent;
            case NativeMethods.WmMouseActivate:
                return NativeMethods.MaNoactivate;
            // Swallowed so default handling does not run. Sizes come from the scale read when the
            // animation starts.
            case WmDpiChanged:
                return 0;
            default:
                return NativeMethods.DefWindowProcW(h, msg, wp, lp);
        }
    }

    /// <summary>
    /// Land takes precedence when its plan is set. With no plan at all, a stray tick just stops the
    /// timer.
    /// </summary>
    private void Frame()
    {
        if (landPlan is not null)
        {
            FrameLand();
            return;
        }

        if (plan is not { } p)
        {
            NativeMethods.KillTimer(snapshotWindow, FrameTimer);
            return;
        }

        // Time is counted from the end of the start delay, so negative values mean the flight has
        // not begun yet.
        var elapsed = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds - CaptureFly.DelayMs;
        if (elapsed < 0)
        {
            return;
        }

        // The smaller copies join once their decode has finished, so the flight never waits on it.
        if (halving is { IsCompletedSuccessfully: true } ready)
        {
            halving = null;
            // Select is lazy, so TakeWhile stops uploading at the first failed surface. The list
            // then stays contiguous and in decreasing size.
            copies.AddRange(ready.Result.Select(Upload).TakeWhile(copy => copy.Dib != 0));
        }

        var snapshot = CaptureFly.Snapshot(p, elapsed);
        if (snapshot.Opacity > 0)
        {
            PaintSnapshot(snapshot, p.Scale);
        }
        else
        {
            Hide(snapshotWindow, ref snapshotShown);
        }

        var chip = CaptureFly.Chip(p, elapsed);
        if (chip.Opacity > 0)
        {
            PaintChip(chip, p.Scale);
        }
        else
        {
            Hide(chipWindow, ref chipShown);
        }

        // Completion is the caller's cue to drop the real window.
        if (elapsed >= CaptureFly.DoneMs && done is { } drop)
        {
            done = null;
            drop(true);
        }

        if (elapsed >= CaptureFly.EndMs)
        {
            End(true);
        }
    }

    /// <summary>
    /// Unlike Frame, there is no start delay and no chip. Only the snapshot is painted.
    /// </summary>
    private void FrameLand()
    {
        if (landPlan is not { } p)
        {
            return;
        }

        var elapsed = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
        if (halving is { IsCompletedSuccessfully: true } ready)
        {
            halving = null;
            copies.AddRange(ready.Result.Select(Upload).TakeWhile(copy => copy.Dib != 0));
        }

        PaintSnapshot(CaptureFly.Land(p, elapsed), p.Scale);

        // The caller drops the real window shortly before the fold ends.
        if (elapsed >= CaptureFly.LandMs && done is { } drop)
        {
            done = null;
            drop(true);
        }

        // The fold ends at a fixed time rather than at a CaptureFly constant.
        if (elapsed >= 580)
        {
            End(true);
        }
    }

    /// <summary>
    /// Renders one snapshot frame into the top-left w×h of the shared frame surface, then rounds
    /// its corners and pushes it to the window.
    /// </summary>
    private unsafe void PaintSnapshot(CaptureFlyFrame s, double scale)
    {
        if (frame is not { } surface)
        {
            return;
        }

        // Sizes are clamped to at least 1 pixel and to the surface, so the blit and the corner
        // pass stay inside the DIB.
        var w = Math.Clamp((int)Math.Round(s.Width), 1, surface.Width);
        var h = Math.Clamp((int)Math.Round(s.Height), 1, surface.Height);
        var copy = copies[0];
        // Because the copies shrink in order, the last one that still covers w×h is the smallest
        // usable one. For example, with copies of 1600×900, 800×450 and 400×225, a 500×280 frame
        // picks the 800×450 copy.
        foreach (var size in copies)
        {
            if (size.Width >= w && size.Height >= h)
            {
                copy = size;
            }
        }

        var shrinking = copy.Width != w || copy.Height != h;
        // Halftone gives smooth downscaling, and the cheaper COLORONCOLOR is used when the copy
        // already matches the target size.
        SetStretchBltMode(surface.Dc, shrinking ? Halftone : ColorOnColor);
        if (shrinking)
        {
            // HALFTONE needs the brush origin reset after the mode is set.
            SetBrushOrgEx(surface.Dc, 0, 0, 0);
        }

        StretchBlt(surface.Dc, 0, 0, w, h, copy.Dc, 0, 0, copy.Width, copy.Height, SrcCopy);
        // Completes pending GDI drawing before the raw bits are touched directly.
        GdiFlush();
        // Round works on the w×h region only, stepping rows by the full surface stride.
        CaptureFlyArt.Round(new Span<byte>((void*)surface.Bits, surface.Width * surface.Height * 4),
            w, h, s.Radius, scale, surface.Width * 4);
        Show(snapshotWindow, surface.Dc, (int)Math.Round(s.X - w / 2.0), (int)Math.Round(s.Y - h / 2.0),
            w, h, s.Opacity, ref snapshotShown);
    }

    /// <summary>
    /// The chip art is built once, on its first visible frame. The icon appears only if its task
    /// has finished by then.
    /// </summary>
    private void PaintChip(CaptureFlyChip c, double scale)
    {
        if (chipArt is null)
        {
            var (w, h) = CaptureFlyArt.ChipSize(scale);
            var (titleAlpha, subtitleAlpha) = Text(w, h, scale);
            chipArt = CaptureFlyArt.Chip(scale, titleAlpha, subtitleAlpha, icon is { IsCompletedSuccessfully: true } iconTask ? iconTask.Result : null);
            chipSurface = NewSurface(w, h);
            if (chipSurface.Dib == 0)
            {
                return;
            }
        }

        // When the chip surface failed, chipArt is already set, so creation is not retried and
        // every later chip frame is skipped.
        if (chipSurface is not { Dib: not 0 } surface)
        {
            return;
        }

        var width = Math.Clamp((int)Math.Round(chipArt.Width * c.Scale), 1, surface.Width);
        var height = Math.Clamp((int)Math.Round(chipArt.Height * c.Scale), 1, surface.Height);
        var shrunk = width == chipArt.Width && height == chipArt.Height
            ? chipArt : CaptureFlyArt.Scale(chipArt, width, height);
        for (var row = 0; row < height; row++)
        {
            // Copies row by row because the shrunk art is packed at width*4 bytes per row while
            // the surface stride is surface.Width*4.
            Marshal.Copy(shrunk.Bgra, row * width * 4, surface.Bits + row * surface.Width * 4, width * 4);
        }

        Show(chipWindow, surface.Dc, (int)Math.Round(c.X - width / 2.0), (int)Math.Round(c.Y - height / 2.0),
            width, height, c.Opacity, ref chipShown);
    }

    private (byte[] Title, byte[] Subtitle) Text(int w, int h, double scale)
    {
        // Build 22000 and later is Windows 11, where the Variable face is used.
        var family = Environment.OSVersion.Version.Build >= 22000 ? "Segoe UI Variable Text" : "Segoe UI";
        // A negative GDI font height asks for the character height in pixels: 10.5*scale for the
        // title and 8.5*scale for the subtitle.
        var titleFont = CreateFontW(-(int)Math.Round(10.5 * scale), 0, 0, 0, FwSemibold,
            0, 0, 0, DefaultCharset, 0, 0, AntialiasedQuality, 0, family);
        var subtitleFont = CreateFontW(-(int)Math.Round(8.5 * scale), 0, 0, 0, FwMedium,
            0, 0, 0, DefaultCharset, 0, 0, AntialiasedQuality, 0, family);
        var screen = ScreenCapture.GetDC(0);
        var dc = ScreenCapture.CreateCompatibleDC(screen);
        int left, right;
        try
        {
            var titleHeight = Measure(titleFont);
            var subtitleHeight = Measure(subtitleFont);
            var gap = (int)Math.Round(1 * scale);
            // Centres both lines vertically. For example, h = 40, title 14, gap 1 and subtitle 11
            // give top = 7.
            var top = (h - titleHeight - gap - subtitleHeight) / 2;
            // The text column starts at 34*scale, after the icon, and is 81*scale wide. Both
            // Render calls use these bounds.
            left = (int)Math.Round(34 * scale);
            right = left + (int)Math.Round(81 * scale);
            return (Render(titleFont, title, top, titleHeight),
                Render(subtitleFont, subtitle, top + titleHeight + gap, subtitleHeight));
        }
        finally
        {
            ScreenCapture.DeleteDC(dc);
            ScreenCapture.ReleaseDC(0, screen);
            ScreenCapture.DeleteObject(titleFont);
            ScreenCapture.DeleteObject(subtitleFont);
        }

        // Measures "Ag" so the line height covers ascenders and descenders, with a floor of 1
        // pixel.
        int Measure(IntPtr font)
        {
            var old = ScreenCapture.SelectObject(dc, font);
            var rect = new NativeMethods.Rect { Right = w };
            DrawTextW(dc, "Ag", -1, ref rect, DtSingleLine | DtCalcRect | DtNoPrefix);
            ScreenCapture.SelectObject(dc, old);
            return Math.Max(1, rect.Bottom - rect.Top);
        }

        // Draws white text on a zeroed DIB and keeps each pixel's brightest channel as coverage.
        // It returns null for empty text or when the DIB cannot be made.
        byte[]? Render(IntPtr font, string text, int y, int lineHeight)
        {
            if (text.Length == 0)
            {
                return null;
            }

            var dib = ScreenCapture.CreateDib(screen, w, h, out var bits);
            if (dib == 0)
            {
                return null;
            }

            var previous = ScreenCapture.SelectObject(dc, dib);
            var oldFont = ScreenCapture.SelectObject(dc, font);
            try
            {
                var pixels = new byte[w * h * 4];
                // Zeroes the DIB so only pixels the text touches end up with nonzero coverage.
                Marshal.Copy(pixels, 0, bits, pixels.Length);
                SetTextColor(dc, 0xFFFFFF);
                SetBkMode(dc, Transparent);
                var rect = new NativeMethods.Rect { Left = left, Top = y, Right = right, Bottom = y + lineHeight };
                DrawTextW(dc, text, -1, ref rect, DtSingleLine | DtEndEllipsis | DtNoPrefix);
                GdiFlush();
                // Reads the bits only after GdiFlush, so the copy sees the finished text.
                Marshal.Copy(bits, pixels, 0, pixels.Length);
                var alpha = new byte[w * h];
                for (var i = 0; i < alpha.Length; i++)
                {
                    alpha[i] = Math.Max(pixels[i * 4], Math.Max(pixels[i * 4 + 1], pixels[i * 4 + 2]));
                }

                return alpha;
            }
            finally
            {
                ScreenCapture.SelectObject(dc, oldFont);
                ScreenCapture.SelectObject(dc, previous);
                ScreenCapture.DeleteObject(dib);
            }
        }
    }

    // ---------------------------------------------------------------------- show / end

    private static void Show(nint window, nint dc, int x, int y, int w, int h, double opacity, ref bool shown)
    {
        var at = new NativeMethods.Point { X = x, Y = y };
        var size = new Size { Width = w, Height = h };
        var source = new NativeMethods.Point();
        var blend = new BlendFunction
        {
            Op = AcSrcOver,
            Alpha = (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255),
            Format = AcSrcAlpha
        };
        UpdateLayeredWindow(window, 0, ref at, ref size, dc, ref source, 0, ref blend, UlwAlpha);
        if (!shown)
        {
            shown = true;
            NativeMethods.ShowWindow(window, NativeMethods.SwShowNoactivate);
            NativeMethods.SetWindowPos(window, NativeMethods.HwndTopmost, 0, 0, 0, 0,
                NativeMethods.SwpNoactivate | NativeMethods.SwpNomove | NativeMethods.SwpNosize);
        }
    }

    /// <summary>
    /// Hides the window only if it is shown, so repeated calls cost nothing.
    /// </summary>
    private static void Hide(nint window, ref bool shown)
    {
        if (shown)
        {
            shown = false;
            NativeMethods.ShowWindow(window, NativeMethods.SwHide);
        }
    }

    /// <summary>
    /// Releases every surface and drops all plan and task state. The background tasks are not
    /// cancelled; their results are just ignored.
    /// </summary>
    private void End(bool landed)
    {
        if (snapshotWindow != 0)
        {
            NativeMethods.KillTimer(snapshotWindow, FrameTimer);
        }

        Hide(snapshotWindow, ref snapshotShown);
        Hide(chipWindow, ref chipShown);
        foreach (var copy in copies)
        {
            Free(copy);
        }

        copies = [];
        Free(frame);
        Free(chipSurface);
        frame = null;
        chipSurface = null;
        chipArt = null;
        plan = null;
        landPlan = null;
        halving = null;
        icon = null;
        // Once, so the caller's drop can never arrive twice when a Frame beat its own End.
        if (done is { } finish)
        {
            // Cleared before invoking, so a callback that starts a new animation sets a fresh done
            // that this call cannot clear.
            done = null;
            finish(landed);
        }
    }

    // ---------------------------------------------------------------------- surfaces

    private sealed class Surface
    {
        public nint Dc, Dib, Old, Bits;
        public int Width, Height;
    }

    /// <summary>
    /// Copies the whole image in one block. This works because 32-bit DIB rows are always packed at
    /// width*4 bytes.
    /// </summary>
    private static Surface Upload(Pixels image)
    {
        var surface = NewSurface(image.Width, image.Height);
        if (surface.Dib != 0)
        {
            Marshal.Copy(image.Bgra, 0, surface.Bits, image.Width * image.Height * 4);
        }

        return surface;
    }

    /// <summary>
    /// If DIB creation fails, it returns an empty Surface with Dib 0, and callers check that field.
    /// </summary>
    private static Surface NewSurface(int w, int h)
    {
        var screen = ScreenCapture.GetDC(0);
        try
        {
            var dib = ScreenCapture.CreateDib(screen, w, h, out var bits);
            if (dib == 0)
            {
                return new Surface();
            }

            var dc = ScreenCapture.CreateCompatibleDC(screen);
            return new Surface { Dc = dc, Dib = dib, Old = ScreenCapture.SelectObject(dc, dib), Bits = bits, Width = w, Height = h };
        }
        finally
        {
            ScreenCapture.ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// Restores the old bitmap before deleting the DC and DIB, then zeroes Dib so a second Free
    /// does nothing.
    /// </summary>
    private static void Free(Surface? surface)
    {
        if (surface is not { Dib: not 0 })
        {
            return;
        }

        ScreenCapture.SelectObject(surface.Dc, surface.Old);
        ScreenCapture.DeleteDC(surface.Dc);
        ScreenCapture.DeleteObject(surface.Dib);
        surface.Dib = 0;
    }

    // ---------------------------------------------------------------------- imports

    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(nint hwnd, nint dst, ref NativeMethods.Point pos, ref Size size,
        nint src, ref NativeMethods.Point srcPos, uint key, ref BlendFunction blend, uint flags);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(nint dc, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(nint dest, int x, int y, int w, int h,
        nint src, int sx, int sy, int sw, int sh, uint rop);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charset, uint outPrecision, uint clipPrecision,
        uint quality, uint pitchAndFamily, string face);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(nint dc, uint color);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(nint dc, string text, int length, ref NativeMethods.Rect rect, uint format);

    /// <summary>
    /// The field order follows the Win32 BLENDFUNCTION struct: operation, flags, constant alpha,
    /// alpha format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlendFunction
    {
        public byte Op, Flags, Alpha, Format;
    }

    /// <summary>
    /// Matches the Win32 SIZE struct that UpdateLayeredWindow takes by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size
    {
        public int Width, Height;
    }
}
