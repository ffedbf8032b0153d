using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Talvelor.Shell;

// The host surface the SmartBar reads and drives: window placement, focus hand-back,
// selection capture, click/Escape/Enter watches and popup menus.
sealed class SmartBarHost(
    System.Func<string, ShellWindow?> window,
    IslandHost monitors,
    Paste paste,
    System.Action<System.TimeSpan, System.Action> after,
    System.Func<System.Action, PopBarSelection> read,
    System.Func<nint, (string? address, string title)> readTab,
    System.Action<System.Action> runOnUi,
    System.Action<string, int, int> clicked,
    System.Action<string> escaped,
    System.Action<string> entered,
    TagLog log) : ISmartBarHost
{
    static readonly System.TimeSpan HoldWait = System.TimeSpan.FromMilliseconds(120);
    static readonly uint CurrentPid = (uint)System.Environment.ProcessId;

    const uint GaRoot = 2, GaRootOwner = 3;
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(NativeMethods.Point pt);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(
        nint hwnd, [Out] char[] text, int max);

    System.Func<string, ShellWindow?> window = window;
    IslandHost monitors = monitors;
    Paste paste = paste;
    System.Action<System.TimeSpan, System.Action> after = after;
    System.Func<System.Action, PopBarSelection> read = read;
    System.Func<nint, (string? address, string title)> readTab = readTab;
    System.Action<System.Action> runOnUi = runOnUi;
    System.Action<string, int, int> clicked = clicked;
    System.Action<string> escaped = escaped;
    System.Action<string> entered = entered;
    TagLog log = log;
    readonly Dictionary<string, ClickWatch> clicks = [];
    readonly Dictionary<string, KeyWatch> escapes = [];
    // The app that owned focus before a key-taking open; focus goes back to it when the bar hides.
    nint ownFront;

    public System.Collections.Generic.IReadOnlyList<IslandMonitor> Monitors() => monitors.Monitors();
    public string PointerMonitor() => monitors.PointerMonitor();

    public bool Show(string id, IslandRect frame, bool keyboard = true, bool clickTakesKeyboard = false)
    {
        if (!(window(id) is { } win && win.SmartBar is not null)) return false;
        if (!keyboard)
        {
            // A click-shown bar takes keys only while it is on its own taking face (PageTakes);
            // re-shown for a new face it goes back to hover-only.
            win.Focusable = clickTakesKeyboard;
            win.PageTakesKeyboard = clickTakesKeyboard;
            return win.PlaceAt(frame.X, frame.Y, frame.Width, frame.Height) != null;
        }
        if (win.PlaceAt(frame.X, frame.Y, frame.Width, frame.Height) == null) return false;
        nint prior = GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot);
        if (prior != win.Hwnd) ownFront = AppWindow(prior) ? prior : 0;
        win.Focusable = true;
        win.PageTakesKeyboard = false;
        SelectionHost.Raise(win.Hwnd);
        if (win.SmartBar is { HasInput: true } bar) bar.TakeKeys();
        return true;
    }

    // Smart-select capture: read the front app's selection. Holds the UI thread a few ms for
    // the clipboard round trip, bounded like the paste hold (Paste.cs).
    public void CaptureSelection(System.Action<string> done)
    {
        uint pid;
        NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out pid);
        if (pid == 0 || pid == CurrentPid) return;
        var held = new System.Threading.ManualResetEventSlim();
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            string text = read(held.Set).Text ?? "";
            runOnUi(() => done(text));
        });
        held.Wait(HoldWait);
    }

    // The file-manager smart-select pass: the front file manager's selected paths, read off the
    // UI thread and delivered only when any are selected.
    public void CaptureFiles(System.Action<System.Collections.Generic.IReadOnlyList<string>> done)
    {
        nint front = GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot);
        uint pid;
        NativeMethods.GetWindowThreadProcessId(front, out pid);
        if (front == 0 || pid == 0 || pid == CurrentPid || !FileManagerReader.Reads(front)) return;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            var paths = FileManagerReader.SelectedIn(front);
            if (paths.Count > 0) runOnUi(() => done(paths));
        });
    }

    public void CaptureTab(System.Action<string, string> done)
    {
        nint front = GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot);
        uint pid;
        NativeMethods.GetWindowThreadProcessId(front, out pid);
        if (front == 0 || pid == 0 || pid == CurrentPid) return;
        var buf = new char[512];
        string windowText = new string(buf, 0, Math.Max(GetWindowText(front, buf, buf.Length), 0));
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            var (address, title) = readTab(front);
            if (string.IsNullOrWhiteSpace(address)) return;
            string name = Core.Native.SmartBar.TabTitle(title ?? "", windowText);
            runOnUi(() => done(address.Trim(), name));
        });
    }

    public IslandRect? Frame(string id)
    {
        if (window(id) is not { } win || !NativeMethods.GetWindowRect(win.Hwnd, out var r)) return null;
        return new IslandRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    public bool Shown(string id) => window(id) is { } win
        && NativeMethods.IsWindowVisible(win.Hwnd)
        && !NativeMethods.IsIconic(win.Hwnd)
        && NativeMethods.GetWindowRect(win.Hwnd, out var r) && r.Left > -30000;

    public bool HasKeyboard(string id) => window(id) is { } win
        && GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) == win.Hwnd;

    public string InputSource() => KeyboardProfiles.Current();

    public bool SelectInputSource(string id) => KeyboardProfiles.Select(id);

    public void Resize(string id, int width, int height)
    {
        if (window(id) is not { } win) return;
        int dpi = NativeMethods.DpiOf(win.Hwnd);
        // SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE
        NativeMethods.SetWindowPos(win.Hwnd, 0, 0, 0,
            NativeMethods.ToPx(width, dpi), NativeMethods.ToPx(height, dpi),
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    // Windows has no hide verb: parking is the whole mechanism.
    public void Hide(string id)
    {
        if (window(id) is not { } win) return;
        bool fronting = GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) == win.Hwnd;
        nint prior = ownFront;
        ownFront = 0;
        win.Focusable = false;
        win.PageTakesKeyboard = false;
        win.SmartBar?.Parked();
        win.Park();
        if (!fronting) return;
        // The taker is losing the foreground: hand it back to whoever owned it — this window's
        // previous app if a click stole it, or the paste target.
        if (AppWindow(prior)) { SelectionHost.Raise(prior); return; }
        nint target = paste.Target();
        if (target != 0) SelectionHost.Raise(target);
    }

    static bool AppWindow(nint hwnd)
    {
        if (hwnd == 0 || !NativeMethods.IsWindow(hwnd) || !NativeMethods.IsWindowVisible(hwnd)
            || NativeMethods.IsIconic(hwnd)) return false;
        uint pid;
        NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
        long ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        return pid == CurrentPid && (ex & (NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW)) == 0
            && NativeMethods.GetWindowRect(hwnd, out var r) && r.Left > -30000;
    }

    // Click-watch: a left-down outside the bar flips SmartBarView.onClickOutside. The window
    // boundary is the whole question: anything outside the bar window floats it.
    public void WatchClicks(string id, bool on)
    {
        if (!clicks.TryGetValue(id, out var watch)) { if (!on) return; clicks[id] = watch = new("small smart bar", after, log, false); }
        watch.On(on ? (x, y) =>
        {
            nint root = GetAncestor(WindowFromPoint(new NativeMethods.Point { X = x, Y = y }), GaRootOwner);
            // Clicks over the island's own keyless surfaces stay inside.
            if (window(id) is { } mine && root != mine.Hwnd && !KeylessWindow(root)) clicked(id, x, y);
        } : null);
    }

    // A keyless island surface in this process: WS_EX_NOACTIVATE set, WS_EX_TRANSPARENT clear.
    static bool KeylessWindow(nint hwnd)
    {
        if (hwnd == 0) return false;
        uint pid;
        NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
        long ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
        return pid == CurrentPid && (ex & NativeMethods.WS_EX_NOACTIVATE) != 0 && (ex & NativeMethods.WS_EX_TRANSPARENT) == 0;
    }

    // Dismissal Escape: a watch per bar, fed while on.
    public void WatchEscape(string id, bool on)
    {
        if (!escapes.TryGetValue(id, out var watch)) { if (!on) return; escapes[id] = watch = new("small smart bar", after, log, false); }
        watch.On(on ? () => escaped(id) : null);
    }

    // Enter rides the bar's Escape watch, fed only while on.
    public void WatchEnter(string id, bool on) =>
        escapes.GetValueOrDefault(id)?.Enter(on ? () => entered(id) : null);

    // The page's container drag.
    public void Drag(string id) => window(id)?.SmartBar?.PageDrag();

    public void Render(string id, SmartBarLook look) => window(id)?.SmartBar?.Render(look);

    // The avatar popup: positioned from the cursor when offsets are given, otherwise from the
    // page point below the anchor.
    public void Menu(string id, System.Collections.Generic.IReadOnlyList<AvatarMenuItem> items,
        double left, double bottom, double? dx, double? dy, System.Action<string> done)
    {
        if (window(id) is not { } win || win.SmartBar is not { } view) { done(""); return; }
        int x, y;
        if (dx is { } rx && dy is { } ry && NativeMethods.GetCursorPos(out var p))
        {
            double scale = view.Scale;
            x = p.X - (int)Math.Round(rx * scale);
            y = p.Y + (int)Math.Round(ry * scale);
        }
        else if (view.PagePoint(left, bottom) is ({ } sx, { } sy)) { x = sx; y = sy; }
        else { done(""); return; }
        log.Info("smart bar menu", new System.Collections.Generic.Dictionary<string, object?> { ["window"] = id, ["x"] = x, ["y"] = y, ["items"] = items.Count });
        view.Menu(items, x, y + Drop(view), done);
    }

    // A named control's popup menu, anchored below the control itself.
    public void ControlMenu(string id, System.Collections.Generic.IReadOnlyList<AvatarMenuItem> items,
        string control, System.Action<string> done)
    {
        if (window(id) is not { } win || win.SmartBar is not { } view || view.ControlPoint(control) is not (var x, var y))
        { done(""); return; }
        log.Info("smart bar menu", new System.Collections.Generic.Dictionary<string, object?> { ["window"] = id, ["control"] = control, ["items"] = items.Count });
        view.Menu(items, x, y + Drop(view), done);
    }

    // The gap beneath an anchor point, in native pixels.
    static int Drop(SmartBarView view) => (int)Math.Round(4 * view.Scale);

    public void SetText(string id, string text)
        => window(id)?.SmartBar?.SetText(text);

    public void SetText(string id, string text, int caret)
        => window(id)?.SmartBar?.SetText(text, caret);

    public (int Location, int Length)? InputSelection(string id)
        => window(id)?.SmartBar?.InputSelection();

    public void After(System.TimeSpan delay, System.Action run) => after(delay, run);
}
