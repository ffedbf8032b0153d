using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Protocol;

namespace Talvelor.Shell;

/// <summary>
/// Names what is on screen, so message injection has a question to ask.
///
/// `UIPI` is the real boundary: `Windows` delivers input only to windows at an
/// integrity level the sender actually holds. So a click over an elevated
/// window is reported the way it is.
///
/// Known processes are kept for a few seconds after they close, so a window
/// already on its way out is still described.
/// </summary>
internal static partial class Uipi
{
    /// <summary>
    /// Mandatory integrity levels as they appear in a token's label SID.
    /// </summary>
    public const int Medium = 0x2000, High = 0x3000, SystemLevel = 0x4000;

    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(2);
    private static readonly object Gate = new();
    private static readonly Dictionary<int, (int? Level, string Id, DateTime Seen)> Seen = new();
    private static int? own;

    /// <summary>
    /// Read once and cached. A token that cannot be read counts as Medium.
    /// </summary>
    public static int Own => own ??= LevelOf(Environment.ProcessId) ?? Medium;

    // query information only
    private const uint ProcessQueryLimitedInformation = 0x0000_1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevationType = 18; // 1 default, 2 full, 3 limited
    private const int TokenIntegrityLevel = 25;
    private const uint GaRoot = 2;

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = false)] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int infoClass, out int value, int length, out int returned);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int infoClass, nint buffer, int length, out int returned);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthority(nint sid, uint index);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthorityCount(nint sid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] path, ref int size);
    [DllImport("user32.dll", SetLastError = false)] private static extern nint WindowFromPoint(PointI point);
    [DllImport("user32.dll", SetLastError = false)] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [StructLayout(LayoutKind.Sequential)]
    private struct PointI { public int X, Y; }

    /// <summary>
    /// How this process' token was elevated. <c>default</c> means it was not
    /// split at all, which is the answer that matters: an administrator client's
    /// process sits at Medium, so <see cref="Own"/> alone cannot tell it from one
    /// that can really send input to elevated windows.
    /// </summary>
    public static string Elevation()
    {
        // An unreadable token of this process counts as "default".
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return "default";
        try
        {
            // 4 is the size of the int the elevation type is returned in. A failed read counts as
            // "default".
            return GetTokenInformation(token, TokenElevationType, out var type, 4, out _)
                ? type switch { 2 => "full", 3 => "limited", _ => "default" }
                : "default";
        }
        finally { _ = CloseHandle(token); }
    }

    /// (0, null, "") when there is no window or it has no process.
    public static (int Pid, int? Level, string Id) Window(nint hwnd)
    {
        if (hwnd == 0) return (0, null, "");
        // GA_ROOT maps a child window to its top-level window, whose process owns it. The handle
        // itself is used when no root is found.
        var top = GetAncestor(hwnd, GaRoot);
        GetWindowThreadProcessId(top != 0 ? top : hwnd, out var pid);
        // A pid of 0 means the window is gone or its owner could not be read.
        if (pid == 0) return (0, null, "");
        var (level, id) = Describe((int)pid);
        return ((int)pid, level, id);
    }
    /// A process's integrity level and image, read now; a process that can no longer be read is
    /// described as it was last seen, for up to Keep.
    private static (int? Level, string Id) Describe(int pid)
    {
        var now = DateTime.UtcNow;
        var level = LevelOf(pid);
        var id = ImagePath(pid);
        lock (Gate)
        {
            foreach (var old in Seen.Where(entry => now - entry.Value.Seen > Keep).Select(entry => entry.Key).ToList())
                Seen.Remove(old);
            if (level is null && id == "" && Seen.TryGetValue(pid, out var known)) return (known.Level, known.Id);
            Seen[pid] = (level, id, now);
        }
        return (level, id);
    }

    public static (int Pid, int? Level, string Id) Under(int x, int y)
    {
        return Window(WindowFromPoint(new PointI { X = x, Y = y }));
    }

    /// The integrity level of a process, or null when it cannot be opened or
    /// its token cannot be read.
    public static int? LevelOf(int pid)
    {
        // Limited-information access is all the token query and image name need.
        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);
        if (process == 0) return null;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token)) return null;
            try
            {
                // 256 bytes holds the TOKEN_MANDATORY_LABEL, whose first field points at the SID
                // stored after it in the same buffer.
                var buffer = Marshal.AllocHGlobal(256);
                try
                {
                    if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, 256, out _)) return null;
                    var sid = Marshal.ReadIntPtr(buffer);
                    var authorities = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    // The integrity level is the label SID's last sub-authority. For example,
                    // S-1-16-8192 gives 8192 = 0x2000, Medium. A SID with no sub-authorities gives
                    // null.
                    return authorities == 0 ? null : Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)authorities - 1));
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { _ = CloseHandle(token); }
        }
        finally { _ = CloseHandle(process); }
    }

    /// The executable a process is running as, or "" when it cannot be opened.
    public static string ImagePath(int pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);
        if (process == 0) return "";
        try
        {
            // Size goes in as the buffer length in characters and comes back as the characters
            // written. A longer path makes the call fail and gives "".
            var path = new char[1024];
            var size = path.Length;
            return QueryFullProcessImageNameW(process, 0, path, ref size)
                ? new string(path, 0, size) : "";
        }
        finally { _ = CloseHandle(process); }
    }
}
