using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// Low-level mouse hook for outside-click detection.
//
// It watches every mouse‑down and ignores injected clicks and clicks on our
// own popup/menu windows; every other click is handed to the caller.
internal sealed class ClickWatch {
    public ClickWatch(string name, Action<TimeSpan, Action> after, TagLog log, bool others = true) {
        this.name = name; this.after = after; this.log = log; this.others = others;
    }

    // Invoked once after every hook-thread mouse-down; null stops the hook.
    // The consumer decides what an outside click means; the watcher only
    // recognizes the click.
    public void On(Action<int, int>? click) {
        if (click != null) { if (hook != null) { hook.To = click; return; } }
        if (click != null) {
            var h = new Hook { To = click };
            var started = new ManualResetEventSlim();
            var t = new Thread(() => Run(h, started)) { IsBackground = true, Name = name + " clicks" };
            t.Start();
            started.Wait(TimeSpan.FromSeconds(2));
            hook = h;
        }
        else if (hook is { } current) {
            hook = null;
            current.Stopped = true;
            PostThreadMessageW(current.Thread, WmQuit, 0, 0);
        }
    }

    private void Run(Hook h, ManualResetEventSlim started) {
        h.Thread = GetCurrentThreadId();
        PeekMessageW(out _, 0, 0, 0, PmNoRemove);               // create the queue before the caller posts
        h.Proc = (code, wp, lp) => Pressed(h, code, wp, lp);
        var hook = SetWindowsHookExW(WhMouseLl, h.Proc, NativeMethods.GetModuleHandleW(null), 0);
        started.Set();
        if (hook == 0) log.Warn(name + " cannot watch clicks", new() { ["error"] = Marshal.GetLastPInvokeError() });
        // The hook is served by this thread's message loop until stopped.
        while (!h.Stopped && GetMessageW(out _, 0, 0, 0) > 0) { }
        if (hook != 0) UnhookWindowsHookEx(hook);
    }

    private unsafe nint Pressed(Hook h, int code, nint wp, nint lp) {
        bool down = code >= 0 && ((uint)wp == WmLButtonDown || (uint)wp == WmRButtonDown ||
                                  (others && ((uint)wp == WmMButtonDown || (uint)wp == WmXButtonDown)));
        if (down) {
            var s = Marshal.PtrToStructure<MsLlHookStruct>(lp);
            if ((s.Flags & LlmhfInjected) == 0 && !OwnPopup(s.Pt) && !PopupMenu.Showing) {
                int x = s.Pt.X, y = s.Pt.Y;
                after(TimeSpan.Zero, () => { if (!h.Stopped) h.To?.Invoke(x, y); });
            }
        }
        return CallNextHookEx(0, code, wp, lp);
    }

    // Our own popup (a menu #32768 or a dialog #32770). Such clicks don't
    // reach the caller.
    private static readonly uint CurrentPid = (uint)Environment.ProcessId;

    private static bool OwnPopup(NativeMethods.Point pt) {
        var h = GetAncestor(WindowFromPoint(pt), GaRoot);
        NativeMethods.GetWindowThreadProcessId(h, out var pid);
        return h != 0 && pid == CurrentPid && NativeMethods.ClassName(h) is "#32768" or "#32770";
    }

    // Mutable across start/stop; written on the UI thread and read by the hook
    // thread every click, hence one small allocation to make the hand‑off atomic.
    private sealed class Hook { public uint Thread; public volatile bool Stopped; public HookProc? Proc; public Action<int, int>? To; }
    // ------------------------------------------------------------- low-level hook

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]      // MSLLHOOKSTRUCT
    private struct MsLlHookStruct { public NativeMethods.Point Pt; public uint MouseData, Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Sequential)]      // MSG
    private struct Msg { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public NativeMethods.Point Pt; public uint Private; }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint min, uint max, uint remove);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    private static extern bool PostThreadMessageW(uint thread, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    private static extern nint WindowFromPoint(NativeMethods.Point pt);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    private const uint GaRoot = 2;                        // GET_ANCESTOR_FLAGS: GA_ROOT

    private const int WhMouseLl = 14;
    private const uint WmQuit = 0x0012;
    private const uint WmLButtonDown = 0x0201;
    private const uint WmRButtonDown = 0x0204;
    private const uint WmMButtonDown = 0x0207;            // middle (wheel) button
    private const uint WmXButtonDown = 0x020B;            // extra buttons, e.g. thumb back/forward
    private const uint LlmhfInjected = 0x1;
    private const uint PmNoRemove = 0x0000;

    private readonly string name;
    private readonly Action<TimeSpan, Action> after;
    private readonly TagLog log;
    private readonly bool others;                         // also watch middle/extra buttons
    private Hook? hook;
}
