using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.Win32;
using static Talvelor.Shell.Native.NativeMethods;
using static Talvelor.Shell.Native.Com;

namespace Talvelor.Shell;

/// The controllable windows on Windows, behind the shell window-manager interface. Landing
/// polls the real frame instead of sleeping a fixed time, since windows animate into place.
internal sealed partial class WindowManager(Paste paste, Action<Action> runOnUi) : IWindowManager
{
    /// How long a window has to settle before the read-back is taken as its resting size.
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(30);

    public WmTarget? Target()
    {
        var hwnd = Ui(paste.Target);
        if (hwnd == 0 || !IsWindow(hwnd)) return null;
        hwnd = GetAncestor(hwnd, GaRoot);
        if (hwnd == 0 || IsIconic(hwnd) || Cloaked(hwnd) || Frame(hwnd) is not { } frame) return null;

        long style = GetWindowLongPtr(hwnd, GwlStyle);
        var screens = Screens();
        bool fixedFrame = (style & WsCaption) != WsCaption
            && !IsZoomed(hwnd) && screens.Any(s => s.Frame == frame);
        return new WmTarget(hwnd, frame, fixedFrame, !fixedFrame, (style & WsThickFrame) != 0, screens);
    }

    public WmRect? Place(long window, WmRect frame, bool resize)
    {
        var hwnd = (nint)window;
        if (!IsWindow(hwnd)) return null;
        if (IsZoomed(hwnd))
        {
            ShowWindowAsync(hwnd, SwShowNoActivate);
            Wait(() => !IsZoomed(hwnd));
        }

        WmRect? landed = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (!GetWindowRect(hwnd, out var raw) || Frame(hwnd) is not { } actual) return null;
            int le = actual.X - raw.Left, te = actual.Y - raw.Top;
            int re = raw.Right - actual.X - actual.Width, be = raw.Bottom - actual.Y - actual.Height;
            uint flags = SwpNoZOrder | SwpNoActivate | SwpAsyncWindowPos | (resize ? 0u : SwpNoSize);
            SetWindowPos(hwnd, 0, frame.X - le, frame.Y - te,
                frame.Width + le + re, frame.Height + te + be, flags);

            landed = Land(hwnd, frame, resize, actual);
            if (landed is null || Matches(landed, frame, resize)) break;
        }
        return landed;
    }

    public bool Fullscreen(long window)
    {
        var hwnd = (nint)window;
        if (!IsWindow(hwnd)) return false;
        bool zoomed = IsZoomed(hwnd);
        ShowWindowAsync(hwnd, zoomed ? SwRestore : SwShowMaximized);
        Wait(() => IsZoomed(hwnd) != zoomed);
        return true;
    }

    public bool Desktop(int step)
    {
        var (count, index, ids) = VirtualDesktops();
        if (count is > 0 and < 2)
            // A single desktop has nowhere to switch to; say so instead of going silent.
            throw new Core.App.ShellException("unsupported");
        if (index < 0 && ids is not null) index = Ui(() => ForegroundDesktop(ids));

        if (index >= 0 && (index + step < 0 || index + step >= count)) return false;

        // Ctrl+Win+Left/Right is the switch Explorer itself listens for across releases.
        Paste.SendKeys(step > 0 ? VkRight : VkLeft, VkControl, VkLWin);
        return true;
    }

    public int Apps(string action)
    {
        // Hide leaves the app the user is working in alone.
        var target = Ui(paste.Target);
        uint targetPid = 0;
        if (target != 0) GetWindowThreadProcessId(GetAncestor(target, GaRoot), out targetPid);

        int count = 0;
        foreach (var (hwnd, pid) in AppWindows())
        {
            switch (action)
            {
                case "hide":
                    if (pid != targetPid && !IsIconic(hwnd))
                    { ShowWindowAsync(hwnd, SwShowMinNoActive); count++; }
                    break;
                case "show":
                    if (IsIconic(hwnd))
                    { ShowWindowAsync(hwnd, SwShowNoActivate); count++; }
                    break;
                case "close":
                    PostMessageW(hwnd, WmClose, 0, 0);
                    count++;
                    break;
            }
        }
        return count;
    }

    public IReadOnlyList<FrontApp> OpenApps()
    {
        var byPid = new Dictionary<uint, FrontApp?>();
        var seen = new HashSet<(string, string)>();
        var apps = new List<FrontApp>();
        foreach (var (hwnd, pid) in AppWindows())
        {
            if (byPid.ContainsKey(pid) || ScreenCapture.WindowTitle(hwnd).Trim() == "") continue;
            var app = byPid[pid] = Paste.AppOf(pid);
            if (app is not null && seen.Add((app.BundleId, app.Name))) apps.Add(app);
        }
        return apps;
    }

    /// Every app window on screen with its process, leaving out our own.
    private static List<(nint Hwnd, uint Pid)> AppWindows()
    {
        var handles = new List<nint>();
        EnumWindowsProc collect = (hwnd, _) => { handles.Add(hwnd); return true; };
        EnumWindows(collect, 0);
        GC.KeepAlive(collect);

        uint own = (uint)Environment.ProcessId;
        var windows = new List<(nint, uint)>();
        foreach (var hwnd in handles)
        {
            if (!WindowReader.IsAppWindow(hwnd)) continue;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid != own) windows.Add((hwnd, pid));
        }
        return windows;
    }

    /// Keeps polling until the window stops moving or the settle budget runs out. A rect that
    /// differs from `before` and then holds still is a resting position, and trusting it keeps
    /// the loop from re-requesting the size the window clamped itself below.
    private static WmRect? Land(nint hwnd, WmRect frame, bool resize, WmRect before)
    {
        var deadline = DateTime.UtcNow + Settle;
        WmRect? last = null;
        while (true)
        {
            Thread.Sleep(Poll);
            var actual = Frame(hwnd);
            if (actual is null || Matches(actual, frame, resize) || DateTime.UtcNow >= deadline) return actual;
            if (actual == last && actual != before) return actual;
            last = actual;
        }
    }

    /// Compare against what was asked where the window honours it; where the window can't be
    /// resized, only the position has to land.
    private static bool Matches(WmRect landed, WmRect frame, bool resize)
        => resize ? landed == frame : landed.X == frame.X && landed.Y == frame.Y;

    private static void Wait(Func<bool> done)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(300);
        while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(Poll);
    }

    private T Ui<T>(Func<T> fn)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        runOnUi(() =>
        {
            try { done.SetResult(fn()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
    }
}
