/*
 * Shows a short text hint on the monitor under the cursor in a topmost, click-through layered
 * window, then slides it in, holds it and slides it out with a window timer. Show creates the
 * window on first use and resets any running hint. It then reads the monitor's DPI scale, draws
 * the text once through GDI into a coverage mask that HudArt turns into the final image, and
 * starts the Rise phase. Each timer tick runs Frame, which moves through Rise, Hold and Drop using
 * HudPlan offsets and repaints with UpdateLayeredWindow. The memory DC, DIB, size, rest position
 * and phase are shared between these calls. End releases them but keeps the window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TagLog = Talvelor.Shell.Core.TagLog;
using HudArt = Talvelor.Shell.Core.Native.HudArt;
using HudPlan = Talvelor.Shell.Core.Native.HudPlan;
using HudStyle = Talvelor.Shell.Core.Native.HudStyle;
using N = Talvelor.Shell.Native.NativeMethods;
using W = Talvelor.Shell.Core.Native.WmRect;

namespace Talvelor.Shell;

// Topmost hint that slides in and out: no focus, no taskbar, click-through.
// Every frame is produced by the shared drawing code and composed by the OS per-pixel.
sealed class HudOverlay
{
    readonly TagLog log;

    public HudOverlay(TagLog log)
    {
        this.log = log;
        // Scaling starts at a neutral factor of 1; Show replaces it for each hint.
        scale = 1;
    }

    // The layered window is composed from a GDI bitmap.
    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(nint hwnd, nint dst,
        ref N.Point pos, ref Size size, nint src, ref N.Point srcPos,
        uint key, ref BlendFunction blend, uint flags);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int height, int width, int escapement,
        int orientation, int weight, uint italic, uint underline, uint strikeOut,
        uint charset, uint outPrecision, uint clipPrecision, uint quality,
        uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int mode);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(nint dc, string text, int length, ref N.Rect rect, uint format);

    const string ClassName = "TalvelorHud";
    const uint WmNcHitTest = 132, WmDpiChanged = 736;
    const int HtTransparent = -1;
    const nuint FrameTimer = 1;
    const uint FrameMs = 10;
    const long WsExLayered = 0x00080000, WsExTransparent = 0x00000020;
    const byte AcSrcOver = 0, AcSrcAlpha = 1;
    const uint UlwAlpha = 0x2;
    const int FwNormal = 400, FwMedium = 500;
    const uint DefaultCharset = 1, AntialiasedQuality = 4;
    const int Transparent = 1;
    const uint DtWordBreak = 0x0010, DtSingleLine = 0x0020, DtCalcRect = 0x0400,
        DtNoPrefix = 0x0800, DtEditControl = 0x2000;

    /// <summary>
    /// Kept in a field so the delegate behind the registered window-procedure pointer stays
    /// reachable while the window exists.
    /// </summary>
    N.WndProc proc;
    nint hwnd;
    /// <summary>
    /// dc keeps dib selected for the whole hint so UpdateLayeredWindow can read it; oldBitmap is
    /// the DC's first bitmap, which Free restores before deleting.
    /// </summary>
    nint dc, dib, oldBitmap;
    /// <summary>
    /// width and height are the bitmap size from Draw; restX and restY are the settled screen
    /// position that animation offsets are added to.
    /// </summary>
    int width, height, restX, restY;
    double scale;
    bool shown;
    Phase phase = Phase.Idle;
    /// <summary>
    /// shownAt marks Show and times the whole visible span for Hold; phaseAt marks the start of the
    /// current Rise or Drop and feeds HudPlan.
    /// </summary>
    long shownAt, phaseAt;

    public void Show(string text, bool dark, HudStyle style = default)
    {
        if (!Ensure()) return;

        End(); // a new hint restarts the animation before the old frame is replaced
        N.Point cursor;
        _ = N.GetCursorPos(out cursor);
        // The nearest-monitor flag lets a point outside every display still resolve to a monitor.
        var monitor = N.MonitorFromPoint(cursor, N.MonitorDefaultToNearest);
        var display = new N.MonitorInfo { Size = (uint)Marshal.SizeOf<N.MonitorInfo>() };
        if (monitor == 0 || !N.GetMonitorInfoW(monitor, ref display)) return;
        // A failing call or a zero DPI falls back to 1; for example, 144 effective DPI gives 144 /
        // 96 = 1.5, which every later HudArt size uses.
        scale = N.GetDpiForMonitor(monitor, N.DpiTypeEffective, out uint x, out _) == 0 && x > 0 ? x / 96d : 1;

        // Draw must follow the scale, because font size, wrap width and image size depend on it;
        // on failure the phase stays Idle and no timer runs.
        if (!Draw(text, dark, style)) { log.Warn("hud art failed", null); return; }
        var bounds = display.Monitor;
        // Anchored to the monitor's full bounds rather than the work area.
        (restX, restY) = HudArt.At(new W(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top), width, scale);
        phase = Phase.Rise;
        // Rise measures from phaseAt, while the three-second total in Hold measures from shownAt.
        shownAt = phaseAt = Stopwatch.GetTimestamp();
        _ = N.SetTimer(hwnd, FrameTimer, FrameMs, 0);
    }

    bool Ensure()
    {
        // The window is created once and reused; a failed creation is tried again on the next
        // Show.
        if (hwnd != 0) return true;
        proc ??= Message;
        N.WndClassEx c = new() {
            WndProc = Marshal.GetFunctionPointerForDelegate(proc),
            Instance = N.Instance, ClassName = ClassName
        };
        c.Size = (uint)Marshal.SizeOf<N.WndClassEx>();
        // The result is ignored, so a class already registered by an earlier attempt does not
        // block window creation.
        _ = N.RegisterClassExW(ref c);
        // Layered plus transparent gives per-pixel alpha and click-through, tool window keeps it
        // off the taskbar, and no-activate leaves focus alone; the 1x1 size and origin are
        // replaced by the first UpdateLayeredWindow.
        hwnd = N.CreateWindowExW((uint)(WsExLayered | WsExTransparent | N.WsExTopmost | N.WsExToolWindow | N.WsExNoActivate), ClassName, "",
            N.WsPopup, 0, 0, 1, 1, 0, 0, N.Instance, 0);
        if (hwnd == 0) log.Warn("hud window failed", new() { ["error"] = Marshal.GetLastPInvokeError() });
        return hwnd != 0;
    }

    nint Message(nint h, uint msg, nint wp, nint lp)
    {
        switch (msg)
        {
            // Only the frame timer id drives the animation; other timers fall through to default
            // handling.
            case N.WmTimer when (nuint)wp == FrameTimer: Frame(); return 0;
            // A HUD must never steal input from the window beneath it.
            case WmNcHitTest: return HtTransparent;
            case N.WmMouseActivate: return N.MaNoActivate;
            // Moving between displays changes DPI but not the pixels already finished.
            case WmDpiChanged: return 0;
        }
        return N.DefWindowProcW(h, msg, wp, lp);
    }

    void Frame()
    {
        // Time is measured from the start of the current phase, so Rise and Drop each begin their
        // curve at zero.
        double elapsedMs = Stopwatch.GetElapsedTime(phaseAt).TotalMilliseconds;
        switch (phase)
        {
            case Phase.Rise:
                // When Rise settles, the resting frame is placed with offset 0 rather than the
                // last curve value.
                if (HudPlan.Settled(elapsedMs)) { Place(0); phase = Phase.Hold; Hold(); break; }
                Place(HudPlan.Offset(elapsedMs, true)); break;
            case Phase.Hold: Hold(); break;
            case Phase.Drop:
                if (HudPlan.Settled(elapsedMs)) { End(); break; }
                Place(HudPlan.Offset(elapsedMs, false)); break;
            // Because End sets Idle first, a tick that still arrives afterwards only stops the
            // timer and never places a freed bitmap.
            default: _ = N.KillTimer(hwnd, FrameTimer); break;
        }
    }

    void Hold()
    {
        // The three seconds count from Show, so they include the Rise time.
        double remaining = 3000 - Stopwatch.GetElapsedTime(shownAt).TotalMilliseconds;
        // Instead of 10 ms ticks, one tick is scheduled for when the hold runs out, never sooner
        // than 10 ms; for example, 2599.3 ms left gives a 2600 ms timer.
        if (remaining > 0) { _ = N.SetTimer(hwnd, FrameTimer, (uint)Math.Max(10, Math.Ceiling(remaining)), 0); return; }
        // The time is up, so the phase becomes Drop, the phase clock restarts and frames return to
        // 10 ms.
        phase = Phase.Drop;
        phaseAt = Stopwatch.GetTimestamp();
        _ = N.SetTimer(hwnd, FrameTimer, FrameMs, 0);
    }

    void Place(double offset)
    {
        // Zero visible rows leaves nothing to compose, so the window is hidden instead of updated.
        int rows = HudArt.Visible(height, offset, scale);
        if (rows == 0) { Hide(); return; }
        var position = new N.Point { X = restX, Y = restY + HudArt.Px(offset, scale) };
        // The window is sized to the visible rows, so only the top rows of the bitmap, read from
        // source origin (0,0), appear.
        var size = new Size { Width = width, Height = rows };
        N.Point origin = default;
        // Source alpha is premultiplied; DC and window position share Win32 screen coordinates.
        var blend = new BlendFunction { Op = AcSrcOver, Alpha = 255, Format = AcSrcAlpha };
        _ = UpdateLayeredWindow(hwnd, 0, ref position, ref size, dc, ref origin, 0, ref blend, UlwAlpha);
        // The window is shown once per visible span, after the first update has given it content
        // and a position; later frames only update it.
        if (!shown)
        {
            shown = true;
            _ = N.ShowWindow(hwnd, N.SwShowNoActivate);
            // Reasserts topmost order without moving, resizing or activating.
            _ = N.SetWindowPos(hwnd, N.HwndTopmost, 0, 0, 0, 0, N.SwpNoActivate | N.SwpNoSize | N.SwpNoMove);
        }
    }

    void Hide()
    {
        // Guarded so End can call it on an already hidden window without effect.
        if (!shown) return;
        shown = false;
        _ = N.ShowWindow(hwnd, N.SwHide);
    }

    // Back to idle, dropping the bitmap; the window stays for the next hint.
    void End()
    {
        phase = Phase.Idle;
        _ = N.KillTimer(hwnd, FrameTimer);
        Hide();
        Free();
    }

    void Free()
    {
        // The original bitmap goes back in before DeleteDC, so the DIB is no longer selected when
        // DeleteObject releases it.
        if (dc != 0) { _ = ScreenCapture.SelectObject(dc, oldBitmap); _ = ScreenCapture.DeleteDC(dc); dc = 0; }
        if (dib != 0) { _ = ScreenCapture.DeleteObject(dib); dib = 0; }
    }

    bool Draw(string text, bool dark, HudStyle style)
    {
        bool medium = Environment.OSVersion.Version.Build >= 22000;
        // A negative height asks GDI for a character height in pixels, here 14 scaled by DPI; the
        // weight and face depend on the build check above.
        nint font = CreateFontW(-HudArt.Px(14, scale), 0, 0, 0,
            medium ? FwMedium : FwNormal, 0, 0, 0, DefaultCharset, 0, 0,
            AntialiasedQuality, 0, medium ? "Segoe UI Variable Text" : "Segoe UI");
        // The screen DC only supplies compatibility for the memory DCs and the DIB; the outer
        // finally releases it on every return path.
        nint screen = ScreenCapture.GetDC(0);
        nint memory = ScreenCapture.CreateCompatibleDC(screen);
        nint oldFont = ScreenCapture.SelectObject(memory, font);
        try
        {
            int maxWidth = HudArt.Px(749, scale);
            N.Rect line = new() { Right = maxWidth },
                one = new() { Right = maxWidth };
            // With DT_CALCRECT nothing is drawn: line receives the wrapped extent within maxWidth,
            // and the single-line "Ag" measure gives one line height.
            _ = DrawTextW(memory, text, -1, ref line, DtNoPrefix | DtWordBreak | DtEditControl | DtCalcRect);
            _ = DrawTextW(memory, "Ag", -1, ref one, DtCalcRect | DtNoPrefix | DtSingleLine);
            // The wrapped text is limited to three single-line heights.
            int textWidth = Math.Clamp(line.Right - line.Left, 1, maxWidth);
            // Example: a line height of 19 and six wrapped lines measuring 114 clamp to 57, so the
            // clipped draw rect holds three lines; edit-control mode skips a partially visible
            // last line.
            int textHeight = Math.Clamp(line.Bottom - line.Top, 1, Math.Max(1, one.Bottom - one.Top) * 3);
            var (imageWidth, imageHeight) = HudArt.Size(textWidth, textHeight, scale);
            nint image = ScreenCapture.CreateDib(screen, imageWidth, imageHeight, out var bits);
            // Returning here still runs the outer cleanup, and no state fields have been changed
            // yet.
            if (image == 0) return false;
            nint previous = ScreenCapture.SelectObject(memory, image);
            byte[] glyphs;
            try
            {
                var zero = new byte[imageWidth * imageHeight * 4];
                // Zeroing makes the whole image black, so only the drawn text is non-zero; the
                // same array later receives the pixels read back.
                Marshal.Copy(zero, 0, bits, zero.Length);
                _ = SetTextColor(memory, 0x00FFFFFF);
                _ = SetBkMode(memory, Transparent);
                (int textX, int textY) = HudArt.TextAt(scale);
                var textArea = new N.Rect { Left = textX, Top = textY, Right = textX + textWidth, Bottom = textY + textHeight };
                _ = DrawTextW(memory, text, -1, ref textArea, DtWordBreak | DtEditControl | DtNoPrefix);
                // Queued GDI drawing must reach the DIB memory before the bits are copied out.
                _ = GdiFlush();
                Marshal.Copy(bits, zero, 0, zero.Length);
                // White text on black: the brightest channel is the glyph coverage.
                glyphs = new byte[imageWidth * imageHeight];
                // Each pixel takes 4 bytes, and taking the largest of the first three keeps the
                // coverage even if antialiasing weights the channels unevenly.
                for (int i = 0; i < glyphs.Length; i++) glyphs[i] = (byte)Math.Max(zero[i * 4], Math.Max(zero[i * 4 + 1], zero[i * 4 + 2]));
            }
            finally { _ = ScreenCapture.SelectObject(memory, previous); }
            // Pill turns the coverage into the final BGRA image, which then overwrites the DIB's
            // bits in place.
            var art = HudArt.Pill(imageWidth, imageHeight, scale, glyphs, dark, style);
            Marshal.Copy(art.Bgra, 0, bits, art.Bgra.Length);
            dib = image;
            // A separate DC holds the finished DIB until Free, because the temporary memory DC is
            // deleted in the finally below.
            dc = ScreenCapture.CreateCompatibleDC(screen);
            oldBitmap = ScreenCapture.SelectObject(dc, dib);
            (width, height) = (imageWidth, imageHeight);
            return true;
        }
        finally { _ = ScreenCapture.SelectObject(memory, oldFont); _ = ScreenCapture.DeleteObject(font); _ = ScreenCapture.DeleteDC(memory); _ = ScreenCapture.ReleaseDC(0, screen); }
    }

    // Field names and memory order are fixed by the Win32 BLENDFUNCTION layout.
    [StructLayout(LayoutKind.Sequential)] struct BlendFunction
    {
        public byte Op, Flags, Alpha, Format;
    }
    /// <summary>
    /// Matches the Win32 SIZE layout that is passed by reference to UpdateLayeredWindow.
    /// </summary>
    struct Size { public int Width, Height; }
    /// <summary>
    /// Idle runs no timer, Rise and Drop tick every 10 ms, and Hold waits on one long timer.
    /// </summary>
    enum Phase { Idle, Rise, Hold, Drop }
}
