/*
 * Parses a request made of the flag, a home directory and comma-separated process ids, then waits
 * for those processes and deletes the directory with retries. Paths that are relative, too
 * shallow, or the user's home or above it are refused. All waiting, deleting, checking and
 * sleeping comes through delegates.
 */
namespace Talvelor.Shell.Core.Shared;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static class ResetSettings
{
    public const string Flag = "--reset-settings";

    public sealed record Request(string Home, IReadOnlyList<int> Pids);

    public static Request? Parse(IReadOnlyList<string> args)
    {
        if (args.Count != 3 || args[0] != Flag)
        {
            return null;
        }
        var pids = new List<int>();
        // Empty entries are skipped, so "12,,34" gives two pids. Any sign, space or zero rejects
        // the whole request.
        foreach (var raw in args[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
            {
                return null;
            }
            pids.Add(pid);
        }
        return new Request(args[1], pids);
    }

    public static bool Deletable(string dir, string userHome)
    {
        if (!Path.IsPathFullyQualified(dir))
        {
            return false;
        }
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        // "C:\" or "/tmp" gives one segment and is refused; "C:\data" gives two.
        if (full.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Length < 2)
        {
            return false;
        }
        var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(userHome));
        // Case is ignored. With home "C:\Users\ann", "C:\Users" is refused, but "C:\Users\an" is
        // not, because of the separator suffix.
        return !home.Equals(full, StringComparison.OrdinalIgnoreCase)
            && !home.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Waits for <paramref name="pids"/>, then deletes <paramref name="home"/>
    /// unless it is not fully qualified, has no parent, or is the user's home or
    /// an ancestor of it. Returns whether the directory is gone afterwards.
    /// </summary>
    public static bool Run(Request r, string userHome,
        Action<int> waitForExit, Action<string> delete, Func<string, bool> exists, Action<int> sleep)
    {
        foreach (var pid in r.Pids)
        {
            waitForExit(pid);
        }
        if (!Deletable(r.Home, userHome))
        {
            return false;
        }
        // At most 60 tries, sleeping 500 ms after each IO or access failure. Other exceptions
        // propagate.
        for (var i = 0; i < 60 && exists(r.Home); i++)
        {
            try
            {
                delete(r.Home);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                sleep(500);
            }
        }
        return !exists(r.Home);
    }
}
