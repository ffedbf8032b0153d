using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// The app's hidden top-level window. The tray callback, hotkeys, timers, clipboard updates, raw
/// input, power and setting broadcasts, display changes, session end and a second instance's links
/// (WM_COPYDATA) arrive here and go to the handler; a null answer falls through to DefWindowProc.
/// A top-level window rather than a message-only one, so broadcasts reach it and FindWindow finds it.
/// </summary>
internal sealed class MessageWindow
{
    /// <summary>The window class a second instance finds the running one by.</summary>
    public const string ClassName = ShellIds.AppClass;

    private const uint MsgfltAllow = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint msg, uint action, nint changeInfo);

    private readonly Func<uint, nint, nint, nint?> handler;
    private readonly Action<Action> runOnUi;
    private readonly NativeMethods.WndProc proc; // kept reachable: native callback

    public nint Hwnd { get; }

    /// <summary>Explorer's broadcast after it restarts, when the tray icon has to be added again.</summary>
    public uint TaskbarCreated { get; }

    /// <summary>
    /// The Win32 error from letting WM_COPYDATA and TaskbarCreated through to an elevated window
    /// (UIPI drops them otherwise); 0 when both went through.
    /// </summary>
    public int FilterError { get; }

    public MessageWindow(Func<uint, nint, nint, nint?> handler, Action<Action> runOnUi)
    {
        this.handler = handler;
        this.runOnUi = runOnUi;
        proc = Message;
        var cls = new NativeMethods.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(proc),
            Instance = NativeMethods.Instance,
            ClassName = ClassName,
        };
        if (NativeMethods.RegisterClassExW(ref cls) == 0) throw Failure();
        // The window is never shown, and a tool window gets no taskbar button.
        Hwnd = NativeMethods.CreateWindowExW((uint)NativeMethods.WsExToolWindow, ClassName, ClassName,
            NativeMethods.WsPopup, 0, 0, 0, 0, 0, 0, NativeMethods.Instance, 0);
        if (Hwnd == 0) throw Failure();

        TaskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        foreach (var msg in new[] { NativeMethods.WM_COPYDATA, TaskbarCreated })
        {
            if (!ChangeWindowMessageFilterEx(Hwnd, msg, MsgfltAllow, 0) && FilterError == 0)
                FilterError = Marshal.GetLastPInvokeError();
        }
    }

    private static Core.App.ShellException Failure() =>
        new(new Win32Exception(Marshal.GetLastPInvokeError()).Message);

    private nint Message(nint hwnd, uint msg, nint wp, nint lp)
    {
        try
        {
            if (handler(msg, wp, lp) is { } answer) return answer;
        }
        catch (Exception e)
        {
            // An exception may not unwind through the native caller, so it is thrown again on the UI queue.
            var thrown = ExceptionDispatchInfo.Capture(e);
            runOnUi(thrown.Throw);
        }
        return NativeMethods.DefWindowProcW(hwnd, msg, wp, lp);
    }
}
