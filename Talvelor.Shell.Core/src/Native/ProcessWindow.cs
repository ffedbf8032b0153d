namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Which window a command came from, read off the parent ids rather than whoever owns the
/// foreground window: the walk goes up from the command's process until a process, or a console
/// host it started, owns a visible top-level window.
/// </summary>
public static class ProcessWindow
{
    /// <summary>
    /// Just enough to reach a shell a tab was started from and stop, without wandering through
    /// the whole process parentage.
    /// </summary>
    public const int MaxDepth = 24;

    public sealed record Process(int Pid, int ParentPid, string Exe, long Created);

    public sealed record TopWindow(nint Hwnd, int Pid);

    /// <summary>
    /// A console host started by the process being walked holds that process's window, so its
    /// windows count as the process's own.
    /// </summary>
    private static readonly HashSet<string> ConsoleHosts = new(StringComparer.OrdinalIgnoreCase)
    { "conhost.exe", "openconsole.exe" };

    /// <summary>
    /// The window that belongs to the command <paramref name="pid"/> came from, or none when no
    /// process up its parentage owns one. <paramref name="self"/> is never picked: the walk stops
    /// at this program's own process, and at the desktop shell.
    /// </summary>
    public static TopWindow? Pick(
        IReadOnlyList<Process> processes,
        IReadOnlyList<TopWindow> windows,
        int pid,
        int self)
    {
        // When a pid appears more than once, the first entry is kept.
        var byPid = new Dictionary<int, Process>();
        foreach (var process in processes)
        {
            byPid.TryAdd(process.Pid, process);
        }

        if (!byPid.TryGetValue(pid, out var here))
        {
            return null;
        }

        // The depth cap ends the walk even if the parent ids loop back on themselves.
        for (var depth = 0; depth < MaxDepth; depth++)
        {
            if (here.Pid == self ||
                here.Exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // These are the process itself and the console hosts it started, skipping hosts
            // created before it.
            var chain = new HashSet<int> { here.Pid };
            foreach (var process in processes)
            {
                if (process.ParentPid == here.Pid && ConsoleHosts.Contains(process.Exe) &&
                    !Older(process, here))
                {
                    chain.Add(process.Pid);
                }
            }

            // The first matching window in the given order wins.
            foreach (var window in windows)
            {
                if (chain.Contains(window.Pid))
                {
                    return window;
                }
            }

            // The walk ends at a parent id of 4 or below, at a parent that is missing from the
            // list, or at a parent created after its child, which means the id was reused.
            if (here.ParentPid <= 4 || !byPid.TryGetValue(here.ParentPid, out var parent) || Older(here, parent))
            {
                return null;
            }

            here = parent;
        }

        return null;
    }

    /// <summary>
    /// A child created before its parent means the parent's id was reused by another process; a
    /// zero creation time is unknown and never counts.
    /// </summary>
    private static bool Older(Process child, Process parent) =>
        child.Created != 0 && parent.Created != 0 && child.Created < parent.Created;
}
