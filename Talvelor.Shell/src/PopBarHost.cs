using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// The pop bar host on Windows. Low-level mouse and keyboard hooks feed PopBarGestures, which
/// decides the gestures and dismissals; the bar windows (the shell windows that show the bar) are
/// placed, focused and parked here; and the focused app's selection is read through UI Automation.
/// </summary>
internal sealed class PopBarHost : IPopBarHost
{
    private const int WhKeyboardLl = 13, WhMouseLl = 14;
    private const uint WmKeyDown = 0x0100, WmSysKeyDown = 0x0104, WmMouseMove = 0x0200, WmLButtonDown = 0x0201,
        WmLButtonUp = 0x0202, WmRButtonDown = 0x0204, WmMouseWheel = 0x020A, WmNcHitTest = 0x0084;
    private const uint LlmhfInjected = 0x1, GaRoot = 2, GuiInMoveSize = 0x2, SmtoAbortIfHung = 0x2;
    private const int HtClient = 1;
    private const int SmCxDoubleClk = 36, SmCyDoubleClk = 37, SmCxDrag = 68, SmCyDrag = 69;
    private const ushort VkShift = 0x10, VkControl = 0x11, VkInsert = 0x2D, VkC = 0x43;
    private static readonly uint CurrentPid = (uint)Environment.ProcessId;

    private readonly TagLog log;
    private readonly DispatcherQueue? ui;
    private readonly object gate = new();
    // The windows that show the bar, by id.
    private readonly Dictionary<string, ShellWindow> bars = [];
    private readonly BlockingCollection<PopBarInput> inputs = new();
    private readonly PopBarGestures gestures;
    private Action<PopBarOutput>? output;
    private bool watching;
    private volatile bool leftDown;
    // The app that had the foreground before a bar took it; it gets it back when the bar lets go.
    private nint prior;
    // Held in fields so the delegates outlive the hooks that call them.
    private KeyWatch.HookProc? mouse, keys;

    private PopBarHost(TagLog log, DispatcherQueue? ui)
    {
        this.log = log;
        this.ui = ui;
        gestures = new PopBarGestures(new Screen(this));
    }

    /// <summary>The host for the running shell; made on the UI thread, whose queue gets the outputs.</summary>
    public static PopBarHost Live(TagLog log) => new(log, DispatcherQueue.GetForCurrentThread());

    /// <summary>The window shows the bar: the bar ops find it by its id.</summary>
    public void ShowsBar(ShellWindow w)
    {
        lock (gate) bars[w.Id] = w;
    }

    public void Forget(ShellWindow w)
    {
        lock (gate)
            if (bars.TryGetValue(w.Id, out var known) && known == w) bars.Remove(w.Id);
    }

    private ShellWindow? Known(string id)
    {
        lock (gate) return bars.GetValueOrDefault(id);
    }

    private bool IsBar(nint hwnd)
    {
        lock (gate) return bars.Values.Any(w => w.Hwnd == hwnd);
    }

    // ------------------------------------------------------------------ the watch

    /// <summary>Starts the hooks once; later calls only change where the outputs go.</summary>
    public void Watch(Action<PopBarOutput> output)
    {
        lock (gate)
        {
            this.output = output;
            if (watching) return;
            watching = true;
        }
        mouse = Mouse;
        keys = Keys;
        new Thread(() => Hooks(mouse, keys, log, "cannot watch for the pop bar")) { IsBackground = true, Name = "pop bar hooks" }.Start();
        new Thread(Gestures) { IsBackground = true, Name = "pop bar gestures" }.Start();
    }

    public void Bar(PopBarRect? frame) =>
        inputs.Add(frame is { } shown
            ? new PopBarInput(PopBarInputKind.Shown, Ms: Environment.TickCount64, Bar: shown)
            : new PopBarInput(PopBarInputKind.Hidden, Ms: Environment.TickCount64));

    /// <summary>
    /// Sets low-level mouse and keyboard hooks and serves them with the calling thread's message loop
    /// for the life of the app; a hook that can't be set is logged with <paramref name="failed"/>.
    /// </summary>
    internal static void Hooks(KeyWatch.HookProc mouse, KeyWatch.HookProc keys, TagLog log, string failed)
    {
        var module = NativeMethods.GetModuleHandleW(null);
        var mouseHook = KeyWatch.SetWindowsHookExW(WhMouseLl, mouse, module, 0);
        var keyHook = KeyWatch.SetWindowsHookExW(WhKeyboardLl, keys, module, 0);
        if (mouseHook == 0 || keyHook == 0) log.Warn(failed, new() { ["error"] = Marshal.GetLastPInvokeError() });
        while (KeyWatch.GetMessageW(out _, 0, 0, 0) > 0) { }
        if (mouseHook != 0) KeyWatch.UnhookWindowsHookEx(mouseHook);
        if (keyHook != 0) KeyWatch.UnhookWindowsHookEx(keyHook);
    }

    private nint Mouse(int code, nint wp, nint lp)
    {
        if (code >= 0)
        {
            var m = Marshal.PtrToStructure<MsLlHookStruct>(lp);
            if ((m.Flags & LlmhfInjected) == 0)
            {
                long ms = Environment.TickCount64;
                int x = m.Pt.X, y = m.Pt.Y;
                switch ((uint)wp)
                {
                    case WmLButtonDown:
                        leftDown = true;
                        inputs.Add(new PopBarInput(PopBarInputKind.LeftDown, x, y, ms, Shift: KeyWatch.Held(VkShift)));
                        break;
                    case WmLButtonUp:
                        leftDown = false;
                        inputs.Add(new PopBarInput(PopBarInputKind.LeftUp, x, y, ms));
                        break;
                    // Moves count only while the button is held.
                    case WmMouseMove when leftDown:
                        inputs.Add(new PopBarInput(PopBarInputKind.Move, x, y, ms));
                        break;
                    case WmRButtonDown:
                        inputs.Add(new PopBarInput(PopBarInputKind.RightDown, x, y, ms));
                        break;
                    case WmMouseWheel:
                        inputs.Add(new PopBarInput(PopBarInputKind.Wheel, x, y, ms, Wheel: (short)(m.MouseData >> 16)));
                        break;
                }
            }
        }
        return KeyWatch.CallNextHookEx(0, code, wp, lp);
    }

    private nint Keys(int code, nint wp, nint lp)
    {
        if (code >= 0 && (uint)wp is WmKeyDown or WmSysKeyDown)
        {
            var k = Marshal.PtrToStructure<KeyWatch.KbdLlHookStruct>(lp);
            // Our own keystrokes (a copy, a paste), modifiers alone and typing into the shell's own
            // windows (the bar's own field among them) close nothing.
            NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out var pid);
            if (k.Extra != NativeMethods.OwnKeystroke && pid != CurrentPid
                && k.VkCode is not (0x10 or 0x11 or 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5))
            {
                var copy = KeyWatch.Held(VkControl) && k.VkCode is VkC or VkInsert;
                inputs.Add(new PopBarInput(copy ? PopBarInputKind.CopyKey : PopBarInputKind.Key, Ms: Environment.TickCount64));
            }
        }
        return KeyWatch.CallNextHookEx(0, code, wp, lp);
    }

    // Feeds the gestures and ticks them when something is due; outputs go to the UI thread.
    private void Gestures()
    {
        NativeMethods.CoInitializeEx(0, 0);
        while (true)
        {
            var due = gestures.NextDue;
            var wait = due is { } d ? (int)Math.Clamp(d - Environment.TickCount64, 0, int.MaxValue) : Timeout.Infinite;
            try
            {
                if (inputs.TryTake(out var input, wait)) Emit(gestures.Feed(input));
                Emit(gestures.Tick(Environment.TickCount64));
            }
            // A failed read drops the one input; the watch lives on.
            catch (Exception e)
            {
                log.Warn("pop bar input dropped", new() { ["error"] = e.Message });
            }
        }
    }

    private void Emit(IReadOnlyList<PopBarOutput> outs)
    {
        Action<PopBarOutput>? to;
        lock (gate) to = output;
        if (to is null) return;
        foreach (var o in outs)
            if (ui is null || !ui.TryEnqueue(() => to(o))) to(o);
    }

    /// <summary>The screen as the gestures see it: top-level windows under points, and the system's pointer metrics.</summary>
    private sealed class Screen(PopBarHost host) : IPopBarScreen
    {
        public PopBarWindow At(int x, int y)
        {
            var pt = new NativeMethods.Point { X = x, Y = y };
            var root = NativeMethods.GetAncestor(WindowFromPoint(pt), GaRoot);
            if (root == 0 || !NativeMethods.GetWindowRect(root, out var r)) return null!;
            var thread = NativeMethods.GetWindowThreadProcessId(root, out var pid);
            var own = pid == CurrentPid;
            // Only the client area is content; a timeout or a hung window counts as content.
            var frame = SendMessageTimeoutW(root, WmNcHitTest, 0, (nint)((y << 16) | (x & 0xFFFF)), SmtoAbortIfHung, 50, out var hit) != 0
                && hit != HtClient;
            var info = new NativeMethods.GuiThreadInfo { Size = Marshal.SizeOf<NativeMethods.GuiThreadInfo>() };
            var drag = NativeMethods.GetGUIThreadInfo(thread, ref info) && (info.Flags & GuiInMoveSize) != 0;
            // The shell's own pages are read in the page, so they count as text.
            var text = own || (TextAt(x, y) ?? true);
            return new PopBarWindow(root, new PopBarRect(r.Left, r.Top, r.Right, r.Bottom), text,
                own, own && host.IsBar(root), frame, drag);
        }

        public PopBarRect? Bounds(nint handle) =>
            NativeMethods.GetWindowRect(handle, out var r) ? new PopBarRect(r.Left, r.Top, r.Right, r.Bottom) : null;

        public int DoubleClickMs => (int)GetDoubleClickTime();
        public int DoubleClickWidth => NativeMethods.GetSystemMetrics(SmCxDoubleClk);
        public int DoubleClickHeight => NativeMethods.GetSystemMetrics(SmCyDoubleClk);
        public int DragWidth => NativeMethods.GetSystemMetrics(SmCxDrag);
        public int DragHeight => NativeMethods.GetSystemMetrics(SmCyDrag);
    }

    // ------------------------------------------------------------------ the bar windows

    public PopBarMonitor Monitor(int x, int y)
    {
        var monitor = NativeMethods.MonitorFromPoint(new NativeMethods.Point { X = x, Y = y }, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        var work = NativeMethods.GetMonitorInfoW(monitor, ref info)
            ? new PopBarRect(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom) : default;
        var dpi = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dx, out _) >= 0 ? (int)dx : 96;
        return new PopBarMonitor(work, dpi);
    }

    public PopBarRect? Show(string window, PopBarRect frame)
    {
        if (Known(window) is not { } w) return null;
        return w.PlaceAt(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top) is { } r
            ? new PopBarRect(r.Left, r.Top, r.Right, r.Bottom) : null;
    }

    /// <summary>The frame of a bar window that is shown; null for one parked or hidden.</summary>
    public PopBarRect? Frame(string window)
    {
        if (Known(window) is not { } w || !NativeMethods.IsWindowVisible(w.Hwnd)
            || !NativeMethods.GetWindowRect(w.Hwnd, out var r) || r.Left <= -30000) return null;
        return new PopBarRect(r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>On: the bar takes the keyboard, its input focused. Off: it gives the keyboard back.</summary>
    public void Focus(string window, bool on)
    {
        if (Known(window) is not { } w) return;
        if (!on)
        {
            w.Focusable = false;
            HandBack(w);
            return;
        }
        var front = NativeMethods.GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot);
        if (front != w.Hwnd) prior = front;
        w.Focusable = true;
        SelectionHost.Raise(w.Hwnd);
        w.PopBar?.FocusInput();
    }

    /// <summary>Windows has no hide verb for these windows: the bar is parked off-screen.</summary>
    public void Hide(string window)
    {
        if (Known(window) is not { } w) return;
        w.Focusable = false;
        HandBack(w);
        w.Park();
    }

    // The app the bar took the foreground from gets it back, if the bar still has it.
    private void HandBack(ShellWindow w)
    {
        var back = prior;
        prior = 0;
        if (back != 0 && NativeMethods.GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) == w.Hwnd) SelectionHost.Raise(back);
    }

    /// <summary>The bar's native menu at the pointer; "" when dismissed or when the window is unknown.</summary>
    public void Menu(string window, IReadOnlyList<AvatarMenuItem> items, Action<string> done)
    {
        if (Known(window) is not { } w || !NativeMethods.GetCursorPos(out var p)) { done(""); return; }
        done(PopupMenu.Show(w.Hwnd, items, p.X, p.Y, w.Theme is "light" or "dark" ? w.Theme : SystemQueries.Theme()));
    }

    // ------------------------------------------------------------------ reads

    public PopBarSelection ReadSelection() => ReadSelection(null);

    /// <summary>The read the smart bar makes: held is called once the focused element is taken, or when the read ends.</summary>
    public PopBarSelection Read(Action held)
    {
        try { return ReadSelection(held); }
        finally { held(); }
    }

    // The focused element's selected text, its screen extent and whether it can be edited, through UI Automation.
    private unsafe PopBarSelection ReadSelection(Action? held)
    {
        NativeMethods.GetCursorPos(out var cursor);
        nint uia = Uia.Create(), element = 0, pattern = 0, ranges = 0;
        try
        {
            if (uia == 0 || Native.Com.Call(uia, 8, (nint)(&element)) < 0 || element == 0)  // GetFocusedElement
                return new PopBarSelection("", "", cursor.X, cursor.Y);
            held?.Invoke();
            int pid = 0, type = 0, password = 0;
            Native.Com.Call(element, 20, (nint)(&pid));       // get_CurrentProcessId
            Native.Com.Call(element, 21, (nint)(&type));      // get_CurrentControlType
            Native.Com.Call(element, 35, (nint)(&password));  // get_CurrentIsPassword
            var app = Paste.AppOf((uint)pid)?.Name ?? "";
            var editable = Editable(element, type);
            if (password != 0 || (pattern = WindowReader.Pattern(element, Uia.TextPattern, ComputerUseHost.TextIid)) == 0
                || Native.Com.Call(pattern, 5, (nint)(&ranges)) < 0 || ranges == 0)  // GetSelection
                return new PopBarSelection("", app, cursor.X, cursor.Y, editable);
            int count = 0;
            Native.Com.Call(ranges, 3, (nint)(&count));       // get_Length
            var text = new System.Text.StringBuilder();
            var quads = new List<double>();
            for (var i = 0; i < count; i++)
            {
                nint range = 0;
                if (Native.Com.Call(ranges, 4, i, (nint)(&range)) < 0 || range == 0) continue;  // GetElement
                try
                {
                    nint bstr = 0, rects = 0;
                    if (Native.Com.Call(range, 12, -1, (nint)(&bstr)) >= 0) text.Append(WindowReader.TakeBstr(bstr));  // GetText
                    if (Native.Com.Call(range, 10, (nint)(&rects)) >= 0) quads.AddRange(Uia.Doubles(rects));  // GetBoundingRectangles
                }
                finally { Native.Com.Release(range); }
            }
            var bounds = PopBarPlacement.Bounds(quads);
            return new PopBarSelection(text.ToString(), app, bounds?.Left ?? cursor.X, bounds?.Top ?? cursor.Y, editable, bounds);
        }
        finally
        {
            Native.Com.Release(ranges);
            Native.Com.Release(pattern);
            Native.Com.Release(element);
            Native.Com.Release(uia);
        }
    }

    // A value that can be written is editable; an edit control without the value pattern is too.
    private static unsafe bool? Editable(nint element, int type)
    {
        var value = WindowReader.Pattern(element, Uia.ValuePattern, ComputerUseHost.ValueIid);
        if (value == 0) return type == Uia.Edit ? true : null;
        try
        {
            int readOnly = 0;
            return Native.Com.Call(value, 5, (nint)(&readOnly)) >= 0 ? readOnly == 0 : null;  // get_CurrentIsReadOnly
        }
        finally { Native.Com.Release(value); }
    }

    /// <summary>The front window's page address when it is a browser; null otherwise.</summary>
    public string? ReadSite()
    {
        var front = NativeMethods.GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot);
        return front == 0 ? null : ReadTab(front).address;
    }

    /// <summary>
    /// A browser window's address and title. The address is the window's first edit field (the
    /// address bar) when its value reads as a web address; a window without one has none.
    /// </summary>
    public unsafe (string? address, string title) ReadTab(nint hwnd)
    {
        var title = ScreenCapture.WindowTitle(hwnd);
        nint uia = Uia.Create(), root = 0, condition = 0, edit = 0, value = 0, bstr = 0;
        try
        {
            var variant = stackalloc long[3];
            *(ushort*)variant = 3;                         // VT_I4
            *(int*)(variant + 1) = Uia.Edit;
            if (uia == 0 || Native.Com.Call(uia, 6, hwnd, (nint)(&root)) < 0 || root == 0    // ElementFromHandle
                || Native.Com.Call(uia, 23, Uia.ControlTypeProperty, (nint)variant, (nint)(&condition)) < 0  // CreatePropertyCondition
                || Native.Com.Call(root, 5, Uia.Descendants, condition, (nint)(&edit)) < 0 || edit == 0     // FindFirst
                || (value = WindowReader.Pattern(edit, Uia.ValuePattern, ComputerUseHost.ValueIid)) == 0
                || Native.Com.Call(value, 4, (nint)(&bstr)) < 0)                                  // get_CurrentValue
                return (null, title);
            var address = WindowReader.TakeBstr(bstr).Trim();
            return (WebAddress(address) ? address : null, title);
        }
        finally
        {
            Native.Com.Release(value);
            Native.Com.Release(edit);
            Native.Com.Release(condition);
            Native.Com.Release(root);
            Native.Com.Release(uia);
        }
    }

    // Whether the text reads as a web address: "https://example.com/a", or the scheme-less "example.com/a" a browser shows.
    private static bool WebAddress(string text) =>
        text.Length > 0 && !text.Any(char.IsWhiteSpace)
        && (Uri.TryCreate(text, UriKind.Absolute, out var full) && full.Scheme is "http" or "https" or "file"
            || Uri.TryCreate("https://" + text, UriKind.Absolute, out var bare) && bare.Host.Contains('.'));

    public bool NonTextAt(int x, int y) => TextAt(x, y) == false;

    /// <summary>The selection in the shell's own window at the point, read in its page on the UI thread.</summary>
    public string? ReadOwn(int x, int y)
    {
        var root = NativeMethods.GetAncestor(WindowFromPoint(new NativeMethods.Point { X = x, Y = y }), GaRoot);
        ShellWindow? w;
        lock (gate) w = bars.Values.FirstOrDefault(b => b.Hwnd == root);
        // The page read awaits the UI thread, so it can't be waited for there.
        if (w is null || ui is null || ui.HasThreadAccess) return null;
        string? text = null;
        using var done = new ManualResetEventSlim();
        if (!ui.TryEnqueue(async () =>
            {
                try { text = await w.PageSelection(); }
                finally { done.Set(); }
            })) return null;
        return done.Wait(TimeSpan.FromSeconds(2)) ? text : null;
    }

    // Whether UI Automation finds text at the point: an edit, a document, a text element or
    // Anything with the text pattern; null when it finds nothing.
    private static unsafe bool? TextAt(int x, int y)
    {
        nint uia = Uia.Create(), element = 0;
        try
        {
            var point = (nint)(((long)y << 32) | (uint)x);
            if (uia == 0 || Native.Com.Call(uia, 7, point, (nint)(&element)) < 0 || element == 0) return null;  // ElementFromPoint
            int type = 0;
            Native.Com.Call(element, 21, (nint)(&type));
            if (type is Uia.Edit or Uia.Document or Uia.Text) return true;
            var text = WindowReader.Pattern(element, Uia.TextPattern, ComputerUseHost.TextIid);
            Native.Com.Release(text);
            return text != 0;
        }
        finally
        {
            Native.Com.Release(element);
            Native.Com.Release(uia);
        }
    }

    /// <summary>UI Automation through its COM vtables: the client object and arrays.</summary>
    private static class Uia
    {
        public const int TextPattern = 10014, ValuePattern = 10002, ControlTypeProperty = 30003;
        public const int Edit = 50004, Text = 50020, Document = 50030, Descendants = 4;

        public static nint Create()
        {
            NativeMethods.CoInitializeEx(0, 0);
            return WindowReader.Automation();
        }

        // A SAFEARRAY of doubles, destroyed once read.
        public static double[] Doubles(nint array)
        {
            if (array == 0) return [];
            try
            {
                if (SafeArrayGetUBound(array, 1, out var upper) < 0 || upper < 0
                    || SafeArrayAccessData(array, out var data) < 0) return [];
                var values = new double[upper + 1];
                Marshal.Copy(data, values, 0, values.Length);
                SafeArrayUnaccessData(array);
                return values;
            }
            finally { SafeArrayDestroy(array); }
        }
    }

    [StructLayout(LayoutKind.Sequential)]      // MSLLHOOKSTRUCT
    private struct MsLlHookStruct { public NativeMethods.Point Pt; public uint MouseData, Flags, Time; public nint Extra; }

    [DllImport("user32.dll")] private static extern nint WindowFromPoint(NativeMethods.Point pt);
    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeoutW(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    [DllImport("oleaut32.dll")] private static extern int SafeArrayGetUBound(nint array, uint dim, out int upper);
    [DllImport("oleaut32.dll")] private static extern int SafeArrayAccessData(nint array, out nint data);
    [DllImport("oleaut32.dll")] private static extern int SafeArrayUnaccessData(nint array);
    [DllImport("oleaut32.dll")] private static extern int SafeArrayDestroy(nint array);
}
