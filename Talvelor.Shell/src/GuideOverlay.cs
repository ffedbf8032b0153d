/*
 * Shows a guide arrow and an optional hint bubble as two click-through, never-activated layered
 * popup windows, all owned by one background thread that pumps Win32 messages and a queue of
 * delegates. Other threads reach that thread through Post, which does not wait, or Run, which
 * waits up to two seconds and turns a timeout into ShellException. Guide computes a plan, paints
 * the arrow bitmap when the monitor scale changes, pre-renders the bubble, and starts a phase
 * machine (Idle, Glide, Hold, Back) that Step advances on every loop pass. Step also returns how
 * long the loop may sleep. All showing and hiding goes through Sync, which compares the wanted
 * flags with what is on screen and hides both windows while any Hidden capture is running. Phase
 * and visibility fields are changed only inside delegates that run on the overlay thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Point = Talvelor.Shell.Native.NativeMethods.Point;
using Rect = Talvelor.Shell.Native.NativeMethods.Rect;

namespace Talvelor.Shell;

// Runs the guide arrow and its hint bubble as layered, click-through windows on their own UI
// thread. The arrow glides from the pointer to a target, the hint shows while it holds there,
// then the arrow glides back to wherever the pointer is.
internal sealed class GuideOverlay
{
    /// <summary>
    /// Hidden always works through this instance.
    /// </summary>
    public static GuideOverlay Shared { get; } = new();
    public GuideOverlay() { }

    private const string ClassName = "TalvelorGuideOverlay";
    private const uint WmNcHitTest = 0x0084, WmDpiChanged = 0x02E0;
    private const int HtTransparent = -1;
    /// <summary>
    /// FrameMs is the wait between animation frames while gliding; Infinite is the wait value
    /// meaning no timeout.
    /// </summary>
    private const uint FrameMs = 8, Infinite = 0xFFFFFFFF;
    private const long WsExLayered = 0x00080000, WsExTransparent = 0x00000020;
    private const uint PmNoRemove = 0, PmRemove = 1;
    private const uint QsAllInput = 0x04FF, MwmoInputAvailable = 0x0004;
    private const int MdtEffectiveDpi = 0;
    private const byte AcSrcOver = 0, AcSrcAlpha = 1;
    private const uint UlwAlpha = 2;
    private const int FwSemibold = 600;
    private const uint DefaultCharset = 1, AntialiasedQuality = 4;
    private const int Transparent = 1;
    private const uint DtWordBreak = 0x0010, DtSingleLine = 0x0020, DtCalcRect = 0x0400, DtNoPrefix = 0x0800, DtEditControl = 0x2000;
    /// <summary>
    /// Bounds both the thread startup in Start and every Run call; exceeding it surfaces as
    /// ShellException("unavailable").
    /// </summary>
    private static readonly TimeSpan RunWait = TimeSpan.FromSeconds(2);
    private static NativeMethods.WndProc? classProc; // kept reachable: native callback

    /// <summary>
    /// Filled from any thread and drained by the loop after pending window messages; the WmApp
    /// thread message only wakes the wait.
    /// </summary>
    private readonly ConcurrentQueue<Action> queue = new();
    private readonly object startLock = new();
    private Task? ready;            // created under startLock, awaited without holding it
    /// <summary>
    /// Set only after the thread came up, so HideHint and Hidden can skip work without starting the
    /// thread themselves.
    /// </summary>
    private volatile bool started;
    /// <summary>
    /// Written by the loop thread before it completes the startup task, so any Post made after
    /// Start sees it.
    /// </summary>
    private uint threadId;
    private nint arrow, bubble;

    /// <summary>
    /// Idle sleeps forever, Glide moves to the target, Hold keeps the arrow and hint still, Back
    /// returns to the pointer and then hides.
    /// </summary>
    private enum Phase { Idle, Glide, Hold, Back }
    private Phase phase = Phase.Idle;
    private long phaseStart;
    private int glideMs;
    /// <summary>
    /// from, control and to describe the curve fed to CuGuidePlan.At; tip is the last point the
    /// arrow window was moved to.
    /// </summary>
    private (double X, double Y) from, control, to, tip;
    private CuGuidePlan? plan;
    /// <summary>
    /// Scale the arrow bitmap was last painted for; it starts at 0 and Scale never returns 0, so
    /// the first Begin always paints.
    /// </summary>
    private double artScale;
    /// <summary>
    /// Position of the arrow's tip inside its bitmap, subtracted so the tip rather than the
    /// top-left corner lands on the point.
    /// </summary>
    private (int X, int Y) tipOffset;
    /// <summary>
    /// Pre-rendered bubble plus the work area of the target monitor, kept until the arrow arrives.
    /// </summary>
    private (Pixels Image, WmRect Work)? hint;
    /// <summary>
    /// What the phase machine wants shown; Sync decides what actually appears.
    /// </summary>
    private bool arrowShown, bubbleShown;
    private bool arrowOn, bubbleOn;   // what is actually on screen
    private int grabs;                // capture callers; nested

    public CuGuidePlan Guide(CuGuideTarget target)
    {
        // Blocks up to RunWait on the first call; the plan returns as soon as the glide starts,
        // and the animation continues afterwards.
        Start();
        return Run(() => Begin(target));
    }

    public void HideHint()
    {
        if (started) Run(() => { bubbleShown = false; Sync(); return true; });
    }

    // Runs `grab` (a screen capture) with both overlays hidden, letting DWM present the hidden
    // state first so the capture shows the desktop instead of the overlay.
    public static T Hidden<T>(Func<T> grab)
    {
        var overlay = Shared;
        if (!overlay.started) return grab();
        bool displayed = false;
        // Raises grabs and hides in one hop, returning whether anything was visible before; if the
        // thread does not answer in time, displayed stays false and the capture runs without
        // waiting.
        try { displayed = overlay.Run(() => { overlay.grabs++; var was = overlay.arrowOn || overlay.bubbleOn; overlay.Sync(); return was; }); }
        catch (ShellException) { }
        // The decrement is posted so the caller doesn't wait for it; it runs even if grab throws,
        // and the overlays return once grabs is back to zero.
        try
        {
            if (displayed) { DwmFlush(); DwmFlush(); } // let frames without the overlays reach the screen
            return grab();
        }
        finally { overlay.Post(() => { overlay.grabs--; overlay.Sync(); }); }
    }

    // Failure is cached and rethrown, so callers never respawn the thread.
    private void Start()
    {
        TaskCompletionSource up;
        lock (startLock)
        {
            // Only the first caller spawns the thread; later callers, including those after a
            // failure, wait on the same task.
            if (ready is null)
            {
                up = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // A background thread, so it does not keep the process alive.
                new Thread(() => Loop(up)) { IsBackground = true, Name = "guide overlay" }.Start();
                ready = up.Task;
            }
        }
        // A failure inside Loop is rethrown through GetResult; started is set only on success.
        try { ready.WaitAsync(RunWait).GetAwaiter().GetResult(); }
        catch (TimeoutException) { throw new ShellException("unavailable"); }
        started = true;
    }

    private T Run<T>(Func<T> fn)
    {
        // Keeps waiter continuations from running inline on the overlay thread when the result is
        // set.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Exceptions from fn are carried back to the caller instead of ending the overlay loop.
        Post(() => { try { done.SetResult(fn()); } catch (Exception e) { done.SetException(e); } });
        // On timeout the delegate stays queued and may still run later; only the caller gives up.
        try { return done.Task.WaitAsync(RunWait).GetAwaiter().GetResult(); }
        catch (TimeoutException) { throw new ShellException("unavailable"); }
    }

    /// <summary>
    /// Enqueues before posting, so the wake-up always finds the item; the message itself carries no
    /// data.
    /// </summary>
    private void Post(Action fn) { queue.Enqueue(fn); PostThreadMessageW(threadId, NativeMethods.WmApp, nint.Zero, nint.Zero); }

    private void Loop(TaskCompletionSource up)
    {
        try
        {
            PeekMessageW(out _, nint.Zero, 0, 0, PmNoRemove); // create the thread message queue
            // Recorded after the queue exists, so posts never target a thread without one.
            threadId = GetCurrentThreadId();
            Register();
            // Both windows start hidden at 1x1; Paint later sets their size and image.
            arrow = Create(); bubble = Create();
        }
        catch (Exception e) { up.SetException(e); return; }
        // Start is released only after both windows exist.
        up.SetResult();

        while (true)
        {
            // Drains every pending message, including the WmApp wake-ups, before running queued
            // delegates.
            while (PeekMessageW(out var m, nint.Zero, 0, 0, PmRemove))
            {
                TranslateMessage(ref m);
                DispatchMessageW(ref m);
            }
            while (queue.TryDequeue(out var fn)) fn();
            // Step runs before each wait, so the animation advances every pass; the wait ends on
            // new input, a posted message or Step's timeout, and MwmoInputAvailable also wakes for
            // input already seen by a peek.
            MsgWaitForMultipleObjectsEx(0, nint.Zero, Step(), QsAllInput, MwmoInputAvailable);
        }
    }

    private static void Register()
    {
        // HtTransparent lets clicks fall through, MaNoActivate keeps focus elsewhere, and
        // WmDpiChanged returns 0 without DefWindowProcW because sizes come from Paint.
        classProc = (h, msg, wp, lp) => msg switch
        {
            WmNcHitTest => HtTransparent,
            NativeMethods.WmMouseActivate => NativeMethods.MaNoActivate,
            WmDpiChanged => 0,
            _ => NativeMethods.DefWindowProcW(h, msg, wp, lp),
        };
        var cls = new NativeMethods.WndClassEx
        {
            WndProc = Marshal.GetFunctionPointerForDelegate(classProc),
            Instance = NativeMethods.Instance, ClassName = ClassName,
        };
        cls.Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>();
        // A zero atom means failure; Loop's catch hands the exception to Start.
        if (NativeMethods.RegisterClassExW(ref cls) == 0) throw new ShellException("unavailable");
    }

    private static nint Create()
    {
        // Topmost, absent from the taskbar, click-through, never activated and layered.
        const uint ToolViewExLayered = (uint)(NativeMethods.WsExTopmost | NativeMethods.WsExToolWindow
            | WsExTransparent | NativeMethods.WsExNoActivate | WsExLayered);
        var hwnd = NativeMethods.CreateWindowExW(ToolViewExLayered, ClassName, "",
            NativeMethods.WsPopup, 0, 0, 1, 1, 0, 0, NativeMethods.Instance, 0);
        if (hwnd == 0) throw new ShellException("unavailable");
        return hwnd;
    }

    private CuGuidePlan Begin(CuGuideTarget target)
    {
        // While the arrow is already shown, a new guide starts from its current tip instead of
        // jumping to the pointer.
        var origin = arrowShown ? tip : PointerTip();
        var monitor = NativeMethods.MonitorFromPoint(new Point { X = target.X, Y = target.Y }, NativeMethods.MonitorDefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        var tx = target.X;
        var ty = target.Y;
        WmRect bounds = new(target.X, target.Y, 1, 1);
        if (monitor != 0 && NativeMethods.GetMonitorInfoW(monitor, ref info))
        {
            Rect r = info.Monitor;
            // Right and Bottom are exclusive: on a monitor spanning 0..1920, a target X of 2000
            // becomes 1919.
            tx = Math.Clamp(tx, r.Left, r.Right - 1);
            ty = Math.Clamp(ty, r.Top, r.Bottom - 1);
            // Without monitor info, bounds stays a 1x1 rectangle at the target.
            bounds = new(info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
        }
        var scale = Scale(monitor);

        var current = target.Plan(origin.X, origin.Y, tx, ty, scale);
        // The bitmap stays in the layered window between guides, so it is repainted only when the
        // target monitor's scale differs.
        if (scale != artScale)
        {
            artScale = scale;
            tipOffset = GuideArt.ArrowTip(scale);
            Paint(arrow, GuideArt.Arrow(scale), (int)Math.Round(origin.X) - tipOffset.X, (int)Math.Round(origin.Y) - tipOffset.Y);
        }
        // Null when the plan has no text or the bubble bitmap could not be created.
        hint = current.Hint is { } text && Bubble(text, scale) is { } image ? (image, bounds) : null;
        plan = current;
        // Hides a bubble left over from a guide that was still holding.
        bubbleShown = false;
        arrowShown = true;
        // Moves the window to origin before Sync shows it, so it never appears at a stale
        // position.
        MoveArrow(origin);
        Sync();
        Glide(Phase.Glide, origin, (tx, ty), current.GlideMs);
        return current;
    }

    private void Glide(Phase next, (double X, double Y) a, (double X, double Y) b, int ms)
    {
        phase = next;
        phaseStart = Stopwatch.GetTimestamp();
        (from, to, glideMs) = (a, b, ms);
        // The control point uses artScale, the scale the arrow is drawn at.
        control = CuGuidePlan.Control(a.X, a.Y, b.X, b.Y, artScale);
    }

    // Drives the phase machine; called only on our thread, returns how long the loop may wait.
    private uint Step()
    {
        // plan is null until the first Begin.
        if (phase == Phase.Idle || plan is null) return Infinite;
        var elapsed = Stopwatch.GetElapsedTime(phaseStart).TotalMilliseconds;
        switch (phase)
        {
            case Phase.Glide:
            case Phase.Back:
                // Example: glideMs 400 and elapsed 200 give 0.5, halfway along the curve.
                var fraction = elapsed / glideMs;
                MoveArrow(CuGuidePlan.At(from, control, to, fraction));
                if (fraction < 1) return FrameMs;
                // End of Back: the arrow hides and the loop sleeps until new work arrives.
                if (phase == Phase.Back) { phase = Phase.Idle; arrowShown = false; Sync(); return Infinite; }
                // Hint first, if any: its kept bitmap moves and shows at arrival.
                phase = Phase.Hold;
                phaseStart = Stopwatch.GetTimestamp();
                if (hint is { } centered)
                {
                    // Positions the kept bitmap around the plan's target point within the target
                    // monitor's work area.
                    var (x, y) = GuideArt.BubbleAt(plan.ToX, plan.ToY, centered.Image.Width, centered.Image.Height, centered.Work, plan.Scale);
                    Paint(bubble, centered.Image, x, y);
                    bubbleShown = true;
                    Sync();
                }
                // Lets the loop sleep through the whole hold unless a message wakes it first.
                return (uint)plan.HoldMs;
            case Phase.Hold:
                // After an early wake-up only the remainder is waited, rounded up so the loop does
                // not wake just short.
                if (elapsed < plan.HoldMs) return (uint)Math.Ceiling(plan.HoldMs - elapsed);
                // The pointer is re-tracked: it may have moved since arrival.
                bubbleShown = false;
                Sync();
                var pointer = PointerTip();
                // Returning 0 makes the next pass start moving at once.
                Glide(Phase.Back, tip, pointer, CuGuidePlan.GlideFor(tip.X, tip.Y, pointer.X, pointer.Y, plan.Scale));
                return 0;
            default:
                return Infinite;
        }
    }

    private static (double X, double Y) PointerTip()
    {
        NativeMethods.GetCursorPos(out var p);
        var scale = Scale(NativeMethods.MonitorFromPoint(p, NativeMethods.MonitorDefaultToNearest));
        // The tip sits a scaled 5 and 6 pixels from the hotspot: at 1.5 that gives p.X + 7.5 and
        // p.Y + 9.
        return (p.X + 5 * scale, p.Y + 6 * scale);
    }

    // Scale of the display itself; effective: what the app draws on that display.
    private static double Scale(nint monitor) =>
        monitor != 0 && NativeMethods.GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpiX, out _) == 0 && dpiX > 0
            ? dpiX / 96.0
            : 1;

    private void MoveArrow((double X, double Y) p) // window only; the image is already composited
    {
        tip = p;
        // SwpNoSize keeps the size set by Paint; HwndTopmost re-asserts the z-order on every
        // frame.
        NativeMethods.SetWindowPos(arrow, NativeMethods.HwndTopmost,
            (int)Math.Round(p.X) - tipOffset.X, (int)Math.Round(p.Y) - tipOffset.Y, 0, 0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
    }

    // Hidden while a capture grabs, so the overlays can't reach a frame.
    private void Sync()
    {
        // While grabs is above zero both are forced hidden, but the shown flags survive so the
        // next Sync restores them.
        bool wanted = arrowShown && grabs == 0, bubbleWanted = bubbleShown && grabs == 0;
        // ShowWindow is called only on a change.
        if (wanted != arrowOn)
        {
            arrowOn = wanted;
            NativeMethods.ShowWindow(arrow, wanted ? NativeMethods.SwShowNoActivate : NativeMethods.SwHide);
        }
        if (bubbleWanted != bubbleOn)
        {
            bubbleOn = bubbleWanted;
            NativeMethods.ShowWindow(bubble, bubbleWanted ? NativeMethods.SwShowNoActivate : NativeMethods.SwHide);
        }
        // With both shown, the bubble is placed directly below the arrow so the arrow draws over
        // it; otherwise it is just topmost.
        if (bubbleOn)
            NativeMethods.SetWindowPos(bubble, arrowOn ? arrow : NativeMethods.HwndTopmost, 0, 0, 0, 0,
                NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
    }

    // Re-composites one of our DIB images and presents it at the given screen position.
    private static void Paint(nint hwnd, Pixels image, int x, int y)
    {
        // The screen DC is the reference for the DIB and the destination for UpdateLayeredWindow;
        // the memory DC holds the source bitmap.
        var screen = ScreenCapture.GetDC(0);
        var mem = ScreenCapture.CreateCompatibleDC(screen);
        try
        {
            IntPtr bits;
            var bitmap = ScreenCapture.CreateDib(screen, image.Width, image.Height, out bits);
            // If the DIB cannot be created, the window keeps its previous image; the finally still
            // releases both DCs.
            if (bitmap == 0) return;
            // With AcSrcAlpha, UpdateLayeredWindow reads these bytes as premultiplied BGRA.
            Marshal.Copy(image.Bgra, 0, bits, image.Bgra.Length);
            var previous = ScreenCapture.SelectObject(mem, bitmap);
            try
            {
                Point at = new() { X = x, Y = y };
                Size size = new() { Width = image.Width, Height = image.Height };
                Point src = default;
                BlendFunction blend = new() { Op = AcSrcOver, Alpha = 255, Format = AcSrcAlpha };
                // Sets the image, position and size in one call, so Paint also moves and resizes
                // the window.
                UpdateLayeredWindow(hwnd, screen, ref at, ref size, mem, ref src, 0, ref blend, UlwAlpha);
            }
            finally { ScreenCapture.SelectObject(mem, previous); ScreenCapture.DeleteObject(bitmap); }
        }
        finally { ScreenCapture.DeleteDC(mem); ScreenCapture.ReleaseDC(0, screen); }
    }

    /// <summary>
    /// Field order must match the Win32 BLENDFUNCTION, SIZE and MSG layouts for marshalling.
    /// </summary>
    private struct BlendFunction { public byte Op, Flags, Alpha, Format; }
    private struct Size { public int Width, Height; }
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam, LParam;
        public uint Time;
        public Point Pt;
        public uint Private;
    }

    // Measures the hint text (at most six lines within the usable width), draws it white on a
    // black bitmap with greyscale antialiasing and takes the brightest channel as glyph coverage
    // for the bubble image.
    private static Pixels? Bubble(string text, double scale)
    {
        // A negative height asks for character height, not cell height; the 40/3 base size goes
        // through GuideArt.Px with the scale.
        var face = CreateFontW(-GuideArt.Px(40 / 3.0, scale), 0, 0, 0,
            FwSemibold, 0, 0, 0, DefaultCharset, 0, 0,
            AntialiasedQuality, 0, "Segoe UI");
        var screen = ScreenCapture.GetDC(0);
        var mem = ScreenCapture.CreateCompatibleDC(screen);
        var previousFont = ScreenCapture.SelectObject(mem, face);
        try
        {
            // Wrap width is 360 base units scaled by GuideArt.Px.
            var limit = GuideArt.Px(360, scale);
            Rect line = new() { Right = limit }, ascent = new() { Right = limit };
            // DtCalcRect only measures, wrapping at the limit and updating line.
            DrawTextW(mem, text, -1, ref line, DtWordBreak | DtEditControl | DtNoPrefix | DtCalcRect);
            // "Ag" measures one line's height, which multiplied by six caps the text height.
            DrawTextW(mem, "Ag", -1, ref ascent, DtSingleLine | DtNoPrefix | DtCalcRect);
            var textW = Math.Clamp(line.Right - line.Left, 1, limit);
            var lineH = Math.Clamp(line.Bottom - line.Top, 1, Math.Max(1, ascent.Bottom - ascent.Top) * 6);
            var (w, h) = GuideArt.BubbleSize(textW, lineH, scale);
            var image = ScreenCapture.CreateDib(screen, w, h, out var bits);
            if (image == 0) return null;
            var previousBitmap = ScreenCapture.SelectObject(mem, image);
            try
            {
                // The same buffer later receives the rendered pixels.
                var black = new byte[w * h * 4]; // clears the bitmap to black
                Marshal.Copy(black, 0, bits, black.Length);
                // White text on a transparent background, so only glyph pixels change.
                SetTextColor(mem, 0x00FFFFFF);
                SetBkMode(mem, Transparent);
                var (textX, textY) = GuideArt.BubbleText(scale);
                Rect draw = new() { Left = textX, Top = textY, Right = textX + textW, Bottom = textY + lineH };
                DrawTextW(mem, text, -1, ref draw, DtWordBreak | DtNoPrefix | DtEditControl);
                // Makes sure GDI has finished writing into the DIB before its bits are read back.
                GdiFlush();
                Marshal.Copy(bits, black, 0, black.Length);
                var alpha = new byte[w * h];
                for (var i = 0; i < alpha.Length; i++)
                    alpha[i] = Math.Max(black[i * 4], Math.Max(black[i * 4 + 1], black[i * 4 + 2]));
                // GuideArt.Bubble turns the coverage map into the final bubble image.
                return GuideArt.Bubble(w, h, scale, alpha);
            }
            finally { ScreenCapture.SelectObject(mem, previousBitmap); ScreenCapture.DeleteObject(image); }
        }
        finally { ScreenCapture.SelectObject(mem, previousFont); ScreenCapture.DeleteObject(face); ScreenCapture.DeleteDC(mem); ScreenCapture.ReleaseDC(0, screen); }
    }

    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref Msg msg);
    /// <summary>
    /// With a count of 0 it waits only for messages, input or the timeout.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint MsgWaitForMultipleObjectsEx(uint count, nint handles, uint ms, uint wake, uint flags);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint thread, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(nint hwnd, nint dst, ref Point pos, ref Size size, nint src, ref Point srcPos, uint key, ref BlendFunction blend, uint flags);
    /// <summary>
    /// Blocks until DWM finishes its next composition pass, which Hidden relies on.
    /// </summary>
    [DllImport("dwmapi.dll")] internal static extern int DwmFlush();
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strikeOut, uint charset, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int mode);
    [DllImport("gdi32.dll")] internal static extern bool GdiFlush();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawTextW(nint dc, string text, int length, ref Rect rect, uint format);
}
