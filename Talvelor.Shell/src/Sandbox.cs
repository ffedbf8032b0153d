using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Talvelor.Shell;

/// <summary>
/// The sandbox command's words and the pure parts of a launch: the request read from the
/// arguments, the child's command line, the C runtime's inherited handles and the drive
/// letter bookkeeping. SandboxLauncher does the Win32 side.
/// </summary>
internal static class Sandbox
{
    public enum Mode { Check, Delete, Run }

    /// <summary>
    /// One sandbox request. Argv[0] is the program; Read, Write and Shared are folders the
    /// container may read, change, or every container may read; Drive is a folder the child sees
    /// as a drive letter of its own.
    /// </summary>
    public sealed record Request(
        Mode Mode,
        string Name,
        IReadOnlyList<string> Argv,
        IReadOnlyList<string> Read,
        IReadOnlyList<string> Write,
        IReadOnlyList<string> Shared,
        bool Net,
        string? Drive);

    /// <summary>
    /// Reads <c>--check</c>, <c>--delete NAME</c>, or
    /// <c>--name NAME [--read DIR] [--write DIR] [--shared DIR] [--net] [--drive DIR] [--] PROGRAM ARGS</c>.
    /// A leading <c>~</c> in a folder stands for <paramref name="home"/>. Anything else is an
    /// ArgumentException.
    /// </summary>
    public static Request Parse(IReadOnlyList<string> args, string home)
    {
        string? name = null, drive = null;
        var read = new List<string>();
        var write = new List<string>();
        var shared = new List<string>();
        var net = false;
        var i = 0;

        string Value(string option)
        {
            if (i + 1 >= args.Count || args[i + 1] == "") throw new ArgumentException(option + " needs a value");
            return args[++i];
        }
        string Folder(string option) => Expand(Value(option), home);

        if (args.Count > 0 && args[0] == "--check")
        {
            if (args.Count > 1) throw new ArgumentException("--check takes nothing more");
            return new Request(Mode.Check, "", [], [], [], [], false, null);
        }
        if (args.Count > 0 && args[0] == "--delete")
        {
            var gone = Value("--delete");
            if (args.Count > 2) throw new ArgumentException("--delete takes one name");
            return new Request(Mode.Delete, gone, [], [], [], [], false, null);
        }

        for (; i < args.Count; i++)
        {
            var arg = args[i];
            if (arg == "--") { i++; break; }
            if (!arg.StartsWith("--", StringComparison.Ordinal)) break;
            switch (arg)
            {
                case "--name": name = Value(arg); break;
                case "--read": read.Add(Folder(arg)); break;
                case "--write": write.Add(Folder(arg)); break;
                case "--shared": shared.Add(Folder(arg)); break;
                case "--drive": drive = Folder(arg); break;
                case "--net": net = true; break;
                default: throw new ArgumentException("unknown option " + arg);
            }
        }
        if (name is null) throw new ArgumentException("--name is missing");
        if (i >= args.Count) throw new ArgumentException("no program to run");
        var argv = new List<string> { Expand(args[i], home) };
        for (i++; i < args.Count; i++) argv.Add(args[i]);
        return new Request(Mode.Run, name, argv, read, write, shared, net, drive);
    }

    /// <summary>"~" and "~\..." are the home folder; the rest is taken as given.</summary>
    private static string Expand(string path, string home) =>
        path == "~" ? home
        : path.StartsWith("~\\", StringComparison.Ordinal) || path.StartsWith("~/", StringComparison.Ordinal)
            ? Path.Join(home, path[2..])
            : path;

    /// <summary>
    /// The arguments as one Windows command line, quoted so CommandLineToArgvW and the C
    /// runtime read back the same list.
    /// </summary>
    public static string CommandLine(IReadOnlyList<string> argv)
    {
        var line = new StringBuilder();
        foreach (var arg in argv)
        {
            if (line.Length > 0) line.Append(' ');
            if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
            {
                line.Append(arg);
                continue;
            }
            line.Append('"');
            var slashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled, and the quote is escaped.
                line.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                line.Append(c);
            }
            // Before the closing quote every backslash is doubled.
            line.Append('\\', slashes * 2);
            line.Append('"');
        }
        return line.ToString();
    }

    /// <summary>
    /// The open handles in the C runtime's inherited block (STARTUPINFO's lpReserved2): a
    /// 32-bit count, one flag byte per handle, then the handles, each a pointer wide.
    /// </summary>
    public static IEnumerable<long> CrtHandles(byte[] buffer, int pointerSize)
    {
        const byte Open = 0x01; // FOPEN
        if (buffer.Length < 4) yield break;
        var count = BitConverter.ToInt32(buffer, 0);
        // A count past the block's end is cut to what it holds.
        count = Math.Min(Math.Max(count, 0), (buffer.Length - 4) / (1 + pointerSize));
        var handles = 4 + count;
        for (var n = 0; n < count; n++)
        {
            if ((buffer[4 + n] & Open) == 0) continue;
            var at = handles + n * pointerSize;
            var handle = pointerSize == 8 ? BitConverter.ToInt64(buffer, at) : BitConverter.ToInt32(buffer, at);
            if (handle != 0 && handle != -1) yield return handle;
        }
    }

    /// <summary>
    /// The working folder as the child sees it through the drive letter: <paramref name="current"/>
    /// inside <paramref name="drive"/> moved onto <paramref name="mapped"/>; null when it is not
    /// inside.
    /// </summary>
    public static string? DriveDirectory(string drive, string current, string mapped)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(drive));
        var here = Path.TrimEndingDirectorySeparator(Path.GetFullPath(current));
        if (string.Equals(here, root, StringComparison.OrdinalIgnoreCase)) return mapped + "\\";
        if (!here.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        return mapped + here[root.Length..];
    }

    /// <summary>
    /// The folder of a letter left behind: one mapped onto this same <paramref name="drive"/>, or
    /// one whose folder has gone away. <paramref name="target"/> is the letter's QueryDosDevice
    /// answer; a letter that is not a folder mapping is never stale.
    /// </summary>
    public static string? StaleDrive(string target, string drive, Func<string, bool> exists)
    {
        const string Mapped = "\\??\\";
        if (!target.StartsWith(Mapped, StringComparison.Ordinal)) return null;
        var folder = target[Mapped.Length..];
        if (folder == "") return null;
        var same = string.Equals(Path.TrimEndingDirectorySeparator(folder),
            Path.TrimEndingDirectorySeparator(drive), StringComparison.OrdinalIgnoreCase);
        return same || !exists(folder) ? folder : null;
    }

    /// <summary>The highest letter from Z: down to D: that names nothing, or null.</summary>
    public static string? FreeLetter(Func<string, bool> exists)
    {
        for (var c = 'Z'; c >= 'D'; c--)
        {
            var letter = c + ":";
            if (!exists(letter)) return letter;
        }
        return null;
    }
}
