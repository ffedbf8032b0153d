using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Native;
using static Talvelor.Shell.Native.NativeMethods;

namespace Talvelor.Shell;

/// <summary>
/// Brings forward the window of the command a process id came from: the processes and the visible
/// top-level windows are read here, the core's <see cref="ProcessWindow.Pick"/> chooses.
/// </summary>
internal static class ProcessWindowHost
{
    public static ShownProcess Show(int pid)
    {
        var processes = Processes();
        var window = ProcessWindow.Pick(processes, TopWindows(), pid, Environment.ProcessId);
        if (window is null) return new(false, "");
        if (IsIconic(window.Hwnd)) ShowWindow(window.Hwnd, SW_RESTORE);
        var shown = SetForegroundWindow(window.Hwnd);
        var app = processes.FirstOrDefault(p => p.Pid == window.Pid)?.Exe ?? "";
        return new(shown, app);
    }

    /// <summary>Every running process from a Toolhelp snapshot, with its creation time (0 when it can't be opened).</summary>
    private static List<ProcessWindow.Process> Processes()
    {
        var found = new List<ProcessWindow.Process>();
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == InvalidHandleValue) return found;
        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                found.Add(new((int)entry.ProcessId, (int)entry.ParentProcessId, entry.ExeFile, Created(entry.ProcessId)));
        }
        finally { CloseHandle(snapshot); }
        return found;
    }

    private static long Created(uint pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0) return 0;
        try { return GetProcessTimes(process, out var creation, out _, out _, out _) ? creation : 0; }
        finally { CloseHandle(process); }
    }

    /// <summary>The visible top-level windows in z-order, each with its process id.</summary>
    private static List<ProcessWindow.TopWindow> TopWindows()
    {
        var found = new List<ProcessWindow.TopWindow>();
        EnumWindowsProc collect = (hwnd, _) =>
        {
            if (IsWindowVisible(hwnd))
            {
                GetWindowThreadProcessId(hwnd, out var owner);
                found.Add(new(hwnd, (int)owner));
            }
            return true;
        };
        EnumWindows(collect, 0);
        // This keeps the callback delegate reachable until EnumWindows has returned.
        GC.KeepAlive(collect);
        return found;
    }
}
