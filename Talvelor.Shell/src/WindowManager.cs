/*
 * Finds, moves, resizes, raises and reports on other applications' top-level windows, switches
 * virtual desktops, and hides, shows or closes app windows in bulk on Windows. Reading the paste
 * target and bringing a window to the front are marshalled to the UI thread through Ui, which
 * blocks for up to five seconds. Other work runs on the calling thread. ShowWindowAsync,
 * SetWindowPos with the async flag and async SetWindowPlacement return before the window changes,
 * so each change is followed by polling: Wait for up to 300 ms, or Land for up to 600 ms.
 * Positions use the visible DWM frame from Frame, and Place converts that frame to and from the
 * full window rectangle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// The Windows SDK's global `Com` namespace would otherwise hide the helper class.
using Com = Talvelor.Shell.Native.Com;

internal sealed class WindowManager : IWindowManager
{
    /// <summary>
    /// Upper bound for Land's polling after each SetWindowPos in Place.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Sleep between polls in both Land and Wait.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(30);
    /// <summary>
    /// GA_ROOT for GetAncestor, so a child control's handle maps to its top-level window.
    /// </summary>
    private const uint GaRoot = 2;
    /// <summary>
    /// SW_SHOWMINIMIZED, compared with the requested ShowCmd to know when a minimise has taken
    /// effect.
    /// </summary>
    private const int SwShowMinimizedCmd = 2;
    /// <summary>
    /// WPF_ASYNCWINDOWPLACEMENT: OR'd into every placement that is set, and masked out of every
    /// placement that is reported, so callers never see it.
    /// </summary>
    private const uint WpfAsyncWindowPlacement = 0x0004;
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;
    private const int SwShowMinNoActive = 7;
    private const uint SwpAsyncWindowPos = 0x4000;
    /// <summary>
    /// Virtual-key codes; Ctrl+Win+Left/Right is the system shortcut for the neighbouring virtual
    /// desktop.
    /// </summary>
    private const ushort VkControl = 17, VkLWin = 91, VkLeft = 37, VkRight = 39;
    private const uint ClsctxLocalServer = 4;

    private readonly Paste _paste;
    /// <summary>
    /// Schedules an action on the UI thread; Ui uses it and waits for the result.
    /// </summary>
    private readonly Action<Action> _runOnUi;

    public WindowManager(Paste paste, Action<Action> runOnUi)
    {
        _paste = paste;
        _runOnUi = runOnUi;
    }

    /// <summary>
    /// Returns null when there is no live target, when its root window is minimised or cloaked, or
    /// when its frame can't be read.
    /// </summary>
    public WmTarget Target()
    {
        var target = Ui(() => _paste.Target());
        if (target == 0 || !NativeMethods.IsWindow(target)) return null;
        var hwnd = GetAncestor(target, GaRoot);
        if (hwnd == 0 || NativeMethods.IsIconic(hwnd) || Cloaked(hwnd)) return null;
        var frame = Frame(hwnd);
        if (frame == null) return null;
        long style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GwlStyle);
        // Monitor list, used here for the fullscreen test and also returned to the caller.
        var screens = Screens();
        // WS_CAPTION missing, not maximised and covering a whole screen.
        var fixedFrame = (style & 0xC00000) != 0xC00000
            && !NativeMethods.IsZoomed(hwnd) && screens.Any(s => s.Frame == frame);
        // WS_THICKFRAME: the window can be resized.
        return new WmTarget(hwnd.ToInt64(), frame, fixedFrame, !fixedFrame,
            (style & 0x40000) != 0, screens);
    }

    /// <summary>
    /// Positions the window so that its visible frame, not its window rectangle, lands on frame,
    /// and returns the frame it settled at. It returns null if the window disappears. With resize
    /// false, only X and Y are applied and compared.
    /// </summary>
    public WmRect Place(long window, WmRect frame, bool resize)
    {
        var hwnd = (nint)window;
        if (!NativeMethods.IsWindow(hwnd)) return null;
        // A maximised window is restored first, because a maximised window keeps its maximised
        // rectangle; the wait is capped at 300 ms.
        if (NativeMethods.IsZoomed(hwnd))
        {
            ShowWindowAsync(hwnd, NativeMethods.SwShowNoactivate);
            Wait(() => !NativeMethods.IsZoomed(hwnd));
        }
        WmRect landed = null;
        // A second pass re-reads the frame and re-aims, since the border inset can change after the first move.
        for (var pass = 0; pass < 2; pass++)
        {
            if (!NativeMethods.GetWindowRect(hwnd, out var rect)) return null;
            var current = Frame(hwnd);
            if (current == null) return null;
            // Example: rect.Left 100 and frame X 107 give dx 7, so aiming at X 0 places the window
            // at -7; a width of 800 with 7-pixel side insets asks for 814.
            var dx = current.X - rect.Left;  // the visible frame's inset from the window rectangle
            var dy = current.Y - rect.Top;
            var right = rect.Right - current.X - current.Width;
            var bottom = rect.Bottom - current.Y - current.Height;
            // Async so a hung owner thread can't block this call; no z-order change and no
            // activation; SwpNoSize leaves the size alone when resize is false.
            var flags = SwpAsyncWindowPos | (NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate
                | (resize ? 0 : NativeMethods.SwpNoSize));
            NativeMethods.SetWindowPos(hwnd, 0, frame.X - dx, frame.Y - dy,
                frame.Width + dx + right, frame.Height + dy + bottom, flags);
            landed = Land(hwnd, frame, resize, current);
            // Stops after a match or a lost window; otherwise the second pass corrects using fresh
            // insets.
            if (landed == null || Matches(landed, frame, resize)) break;
        }
        return landed;
    }

    /// <summary>
    /// Optionally applies a saved placement, optionally brings the window forward, then reads back
    /// its placement, frame, min/max state, focus and monitors. It returns null if the window is
    /// gone or any read fails.
    /// </summary>
    public WmWindowState Placement(long window, WmPlacement set, bool front)
    {
        var hwnd = (nint)window;
        if (!NativeMethods.IsWindow(hwnd)) return null;
        if (set != null)
        {
            var placement = new NativeMethods.WindowPlacement
            {
                Length = (uint)Marshal.SizeOf<NativeMethods.WindowPlacement>(),
                Flags = (uint)(set.Flags | WpfAsyncWindowPlacement),
                ShowCmd = (uint)set.ShowCmd,
                MinPosition = new NativeMethods.Point { X = set.MinX, Y = set.MinY },
                MaxPosition = new NativeMethods.Point { X = set.MaxX, Y = set.MaxY },
                NormalPosition = new NativeMethods.Rect
                {
                    Left = set.Normal.X, Top = set.Normal.Y,
                    Right = set.Normal.X + set.Normal.Width, Bottom = set.Normal.Y + set.Normal.Height,
                },
            };
            if (!NativeMethods.SetWindowPlacement(hwnd, ref placement)) return null;
            // Waits until minimised and maximised states agree with ShowCmd, giving up silently
            // after 300 ms.
            Wait(() => NativeMethods.IsIconic(hwnd) == (set.ShowCmd == SwShowMinimizedCmd)
                && NativeMethods.IsZoomed(hwnd) == (set.ShowCmd == NativeMethods.SwMaximize));
        }
        if (front)
        {
            // A minimised window is restored before raising so it actually becomes visible.
            if (NativeMethods.IsIconic(hwnd))
            {
                ShowWindowAsync(hwnd, NativeMethods.SwRestore);
                Wait(() => !NativeMethods.IsIconic(hwnd));
            }
            Raise(hwnd);
        }
        var cur = new NativeMethods.WindowPlacement { Length = (uint)Marshal.SizeOf<NativeMethods.WindowPlacement>() };
        if (!NativeMethods.IsWindow(hwnd) || !GetWindowPlacement(hwnd, ref cur)) return null;
        var frame = Frame(hwnd);
        if (frame == null) return null;
        var normal = cur.NormalPosition;
        // Normal position is converted from left/top/right/bottom back to x/y/width/height.
        var placementOut = new WmPlacement((int)cur.ShowCmd, (int)cur.Flags & ~(int)WpfAsyncWindowPlacement,
            cur.MinPosition.X, cur.MinPosition.Y, cur.MaxPosition.X, cur.MaxPosition.Y,
            new WmRect(normal.Left, normal.Top, normal.Right - normal.Left, normal.Bottom - normal.Top));
        // Focus is judged on the root of the foreground window, so a focused child still counts.
        var focused = GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) == hwnd;
        return new WmWindowState(placementOut, frame, NativeMethods.IsIconic(hwnd),
            NativeMethods.IsZoomed(hwnd), focused, Screens());
    }

    /// <summary>
    /// Does nothing if the window already owns the foreground; otherwise foregrounds it on the UI
    /// thread and waits up to 300 ms for that to show.
    /// </summary>
    private void Raise(nint hwnd)
    {
        if (GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) == hwnd) return;
        Ui(() =>
        {
            Foreground(hwnd);
            return true;
        });
        Wait(() => GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) == hwnd);
    }

    /// <summary>
    /// Brings the window to the front from the calling thread, joined to the foreground thread's
    /// input for as long as that takes.
    /// </summary>
    internal static void Foreground(nint hwnd)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        var self = GetCurrentThreadId();
        // No foreground window, or one owned by this same thread, means no input attachment.
        var theirThread = foreground != 0
            ? NativeMethods.GetWindowThreadProcessId(foreground, out _) : 0u;
        // Attachment is attempted only for a foreground thread other than the caller.
        var attached = theirThread != 0 && theirThread != self
            && AttachThreadInput(self, theirThread, true);
        try
        {
            NativeMethods.BringWindowToTop(hwnd);
            NativeMethods.SetForegroundWindow(hwnd);
        }
        finally
        {
            // Detaches only when the attach succeeded, so a failed attach is never undone.
            if (attached) AttachThreadInput(self, theirThread, false);
        }
    }

    /// <summary>
    /// Toggles between maximised and restored and returns true for any live window, even if the
    /// state hasn't flipped within the 300 ms wait.
    /// </summary>
    public bool Fullscreen(long window)
    {
        var hwnd = (nint)window;
        if (!NativeMethods.IsWindow(hwnd)) return false;
        var zoomed = NativeMethods.IsZoomed(hwnd);
        ShowWindowAsync(hwnd, zoomed ? NativeMethods.SwRestore : NativeMethods.SwMaximize);
        Wait(() => NativeMethods.IsZoomed(hwnd) != zoomed);
        return true;
    }

    /// <summary>
    /// Reads the desktop list and index, then sends one Ctrl+Win+arrow press in the direction of
    /// step's sign.
    /// </summary>
    public bool Desktop(int step)
    {
        var (count, current, ids) = VirtualDesktops();
        // A count of exactly one throws, which includes a missing or short registry value; a count
        // of zero comes only from a registry access error and skips the bounds check.
        if (count > 0 && count < 2) throw new ShellException("unsupported");
        // If the registry had no current id, the foreground window's desktop is looked up through
        // COM on the UI thread.
        if (current < 0 && ids != null) current = Ui(() => ForegroundDesktop(ids));
        // Example: count 3, current 2, step +1 gives 3, which is out of range, so nothing is sent
        // and false is returned.
        if (current >= 0 && (current + step < 0 || current + step >= count)) return false;
        Paste.SendKeys(step > 0 ? VkRight : VkLeft, [VkControl, VkLWin]);
        return true;
    }

    /// <summary>
    /// Applies hide, show or close to every app window and returns how many windows it acted on;
    /// any other action string returns 0.
    /// </summary>
    public int Apps(string action)
    {
        var target = Ui(() => _paste.Target());
        uint targetPid = 0;
        if (target != 0)
            NativeMethods.GetWindowThreadProcessId(GetAncestor(target, GaRoot), out targetPid);
        var n = 0;
        foreach (var (hwnd, pid) in AppWindows())
        {
            switch (action)
            {
                case "hide":
                    // Windows of the paste target's process are kept visible, and
                    // already-minimised windows aren't counted again.
                    if (pid == targetPid || NativeMethods.IsIconic(hwnd)) break;
                    ShowWindowAsync(hwnd, SwShowMinNoActive);
                    n++;
                    break;
                case "show":
                    if (!NativeMethods.IsIconic(hwnd)) break;
                    ShowWindowAsync(hwnd, NativeMethods.SwShowNoactivate);
                    n++;
                    break;
                case "close":
                    // Close posts WM_CLOSE without waiting and also reaches the target process's
                    // windows.
                    NativeMethods.PostMessageW(hwnd, NativeMethods.WmClose, 0, 0);
                    n++;
                    break;
            }
        }
        return n;
    }

    /// <summary>
    /// One entry per process, taken from its first window with a non-blank title, with duplicates
    /// by BundleId and Name across processes dropped.
    /// </summary>
    public IReadOnlyList<FrontApp> OpenApps()
    {
        var byPid = new Dictionary<uint, FrontApp>();
        var seen = new HashSet<(string Id, string Name)>();
        var result = new List<FrontApp>();
        foreach (var (hwnd, pid) in AppWindows())
        {
            // The pid is recorded even when AppOf returns null, so the process isn't looked up
            // again.
            if (byPid.ContainsKey(pid)) continue;
            if (ScreenCapture.WindowTitle(hwnd).Trim() == "") continue;
            var app = byPid[pid] = Paste.AppOf(pid);
            if (app != null && seen.Add((app.BundleId, app.Name))) result.Add(app);
        }
        return result;
    }

    /// <summary>
    /// Lists top-level app windows in EnumWindows order, paired with their process id, leaving out
    /// this process's own windows.
    /// </summary>
    private static List<(nint Hwnd, uint Pid)> AppWindows()
    {
        var handles = new List<nint>();
        EnumWindowsProc proc = (hwnd, _) => { handles.Add(hwnd); return true; };
        EnumWindows(proc, 0);
        // Keeps the callback delegate reachable until EnumWindows has returned, so the collector
        // can't free it mid-enumeration.
        GC.KeepAlive(proc);
        var self = (uint)Environment.ProcessId;
        var windows = new List<(nint, uint)>();
        foreach (var hwnd in handles)
        {
            if (!WindowReader.IsAppWindow(hwnd)) continue;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != self) windows.Add((hwnd, pid));
        }
        return windows;
    }

    /// <summary>Polls the frame until it reaches the requested one, stops changing, or Settle runs out.</summary>
    private static WmRect Land(nint hwnd, WmRect frame, bool resize, WmRect before)
    {
        var deadline = DateTime.UtcNow + Settle;
        WmRect last = null;
        while (true)
        {
            Thread.Sleep(Poll);
            var now = Frame(hwnd);
            if (now == null) return null;
            if (Matches(now, frame, resize) || DateTime.UtcNow >= deadline) return now;
            // Two equal consecutive reads that differ from the starting frame mean the window
            // stopped short; an unchanged starting frame keeps polling in case the move hasn't
            // begun.
            if (now == last && now != before) return now; // it settled short
            last = now;
        }
    }

    /// <summary>
    /// With resize off only position matters, so a window that refuses resizing still counts as
    /// placed.
    /// </summary>
    private static bool Matches(WmRect landed, WmRect frame, bool resize) =>
        resize ? landed == frame : landed.X == frame.X && landed.Y == frame.Y;

    /// <summary>
    /// Polls until done or 300 ms pass; callers carry on either way.
    /// </summary>
    private static void Wait(Func<bool> done)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(300);
        while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(Poll);
    }

    /// <summary>The frame the user sees — the DWM extended frame, or the GetWindowRect one where DWM gives none.</summary>
    internal static WmRect Frame(nint hwnd)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out var window)) return null;
        NativeMethods.Rect bounds;
        // A nonzero HRESULT means DWM gave no bounds, so the plain window rectangle is used.
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out bounds, Marshal.SizeOf<NativeMethods.Rect>()) != 0)
            bounds = window;
        return new WmRect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
    }

    /// <summary>
    /// A failed query counts as not cloaked.
    /// </summary>
    private static bool Cloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int value, 4) == 0 && value != 0;

    private static List<WmScreen> Screens()
    {
        var list = new List<WmScreen>();
        // Screen indexes follow enumeration order; a monitor whose info can't be read is skipped
        // and takes no index.
        bool Visit(nint mon, nint dc, ref NativeMethods.Rect rect, nint data)
        {
            var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
            if (NativeMethods.GetMonitorInfoW(mon, ref info))
                list.Add(new WmScreen(list.Count, ToWm(info.Monitor), ToWm(info.Work)));
            return true;
        }
        NativeMethods.EnumDisplayMonitors(0, 0, Visit, 0);
        return list;
    }

    internal static WmRect ToWm(NativeMethods.Rect r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

    /// <summary>
    /// The desktop count, the current one's index (-1 when unknown), and the list the index runs against.
    /// The current id comes from the Explorer key, or from the session's own key when that one lacks it.
    /// </summary>
    private static (int Count, int Current, byte[] Ids) VirtualDesktops()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops");
            // The value is a run of 16-byte ids; missing or shorter than one id reports a single
            // desktop.
            if (key?.GetValue("VirtualDesktopIDs") is not byte[] ids || ids.Length < 16)
                return (1, 0, null);
            var current = key.GetValue("CurrentVirtualDesktop") as byte[];
            if (current == null)
            {
                var session = Process.GetCurrentProcess().SessionId;
                using var infoKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionInfo\{session}\VirtualDesktops");
                current = infoKey?.GetValue("CurrentVirtualDesktop") as byte[];
            }
            var index = -1;
            // Example: 48 bytes of ids hold 3 desktops, and a match at offset 32 gives index 2.
            if (current is { Length: 16 })
                for (var i = 0; i + 16 <= ids.Length; i += 16)
                    if (ids.AsSpan(i, 16).SequenceEqual(current)) { index = i / 16; break; }
            return (ids.Length / 16, index, ids);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // Registry access errors report zero desktops and an unknown index.
            return (0, -1, null);
        }
    }

    private static readonly Guid ClsidVirtualDesktopManager = new("AA509086-5CA9-4C25-8F95-589D3C07B48A");
    private static readonly Guid IidVirtualDesktopManager = new("A5CD92FF-29BE-454C-8D04-D82879FB3F1B");

    private static unsafe int ForegroundDesktop(byte[] ids)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        // in-process or local server
        if (foreground == 0 || Com.Failed(Com.CoCreateInstance(ClsidVirtualDesktopManager, 0, ClsctxLocalServer | Com.ClsctxInprocServer,
                IidVirtualDesktopManager, out var manager))) return -1;
        try
        {
            var guid = Guid.Empty;
            // Slot 4 is called with the foreground window and a pointer to guid; its bytes are
            // then matched against each 16-byte id.
            if (Com.Failed(Com.Call(manager, 4, foreground, (nint)(&guid)))) return -1;
            var raw = guid.ToByteArray();
            for (var i = 0; i + 16 <= ids.Length; i += 16)
                if (ids.AsSpan(i, 16).SequenceEqual(raw)) return i / 16;
            return -1;
        }
        finally
        {
            // Released on every path after a successful create, including early returns.
            Com.Release(manager);
        }
    }

    /// <summary>Run work on the STA/UI thread and block for its result, bounded at 5 seconds.</summary>
    private T Ui<T>(Func<T> fn)
    {
        // Continuations run asynchronously so the UI thread never runs the waiting caller's code
        // inline.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _runOnUi(() =>
        {
            try { done.SetResult(fn()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        // Rethrows fn's exception on the calling thread, and throws TimeoutException if the UI
        // thread doesn't finish within 5 seconds.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint param);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint param);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hwnd, ref NativeMethods.WindowPlacement placement);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint to, bool on);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    /// <summary>
    /// Overload for DWMWA_EXTENDED_FRAME_BOUNDS, which returns a rectangle.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeMethods.Rect value, int size);
    /// <summary>
    /// Overload for DWMWA_CLOAKED, which returns a 4-byte integer.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
}
