/*
 * Formats diagnostic entries as single JSON lines and appends them to `tag-windows-shell.jsonl`
 * inside a directory that the caller usually gets from `Dir`. `Info`, `Warn` and `Error` all go
 * through `Write`, which builds the text with `Line` and then appends it under a lock. `Now` can
 * be swapped out so timestamps are predictable. A failure anywhere in formatting or writing is
 * dropped, so logging never throws to its caller.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;

namespace Talvelor.Shell.Core;

// Appends JSON-lines diagnostics under the windows-shell tag.
public sealed class TagLog
{
    public const string Tag = "windows-shell";
    public const string Source = "windows-native";
    /// <summary>
    /// `Line` looks up its label here, so calling `Line` directly with any label other than these
    /// three keys throws `KeyNotFoundException`.
    /// </summary>
    private static readonly Dictionary<string, int> Levels =
        new() { ["info"] = 30, ["warn"] = 40, ["error"] = 50 };

    /// <summary>
    /// Serializes directory creation and appends among threads that share this instance. Other
    /// processes are handled by the share flags in `Open`.
    /// </summary>
    private readonly object gate = new();
    public string File { get; }
    /// <summary>
    /// Whatever this returns is converted to UTC in `Line`, so a delegate that returns local time
    /// still produces a Z timestamp.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// For example, dir `logs` gives `logs/tag-windows-shell.jsonl`.
    /// </summary>
    public TagLog(string dir) { File = Path.Combine(dir, $"tag-{Tag}.jsonl"); }

    /// <summary>
    /// A non-empty TALVELOR_LOG_DIR is used as is. Otherwise the result is TALVELOR_HOME plus
    /// .support/logs, or the profile's .config/talvelor plus .support/logs when TALVELOR_HOME is
    /// empty.
    /// </summary>
    public static string Dir(Func<string, string?>? getenv = null) {
        getenv ??= Environment.GetEnvironmentVariable;
        var custom = getenv("TALVELOR_LOG_DIR");
        // An empty `TALVELOR_LOG_DIR` counts as unset and falls through to the home-based path.
        if (custom is { Length: > 0 }) return custom;
        var home = getenv("TALVELOR_HOME");
        // With `TALVELOR_HOME` unset, the result is `<profile>/.config/talvelor/.support/logs`.
        if (string.IsNullOrEmpty(home)) home = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "talvelor");
        return Path.Combine(home, ".support", "logs");
    }

    public void Info(string msg, Dictionary<string, object?>? data = null) => Write("info", msg, data);
    public void Warn(string msg, Dictionary<string, object?>? data = null) => Write("warn", msg, data);
    public void Error(string msg, Dictionary<string, object?>? data = null) => Write("error", msg, data);

    // Data keys are emitted in ordinal order; a caller key overrides the
    // default source and tag fields of the same name.
    public string Line(string label, string msg, Dictionary<string, object?>? data) {
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal) {
            ["source"] = Source,
            ["tag"] = Tag,
        };
        var text = msg;
        if (data is { Count: > 0 }) {
            // Sorting the caller's data on its own, in addition to merging it, gives the suffix
            // appended to `msg` a stable key order.
            var sorted = new SortedDictionary<string, object?>(data, StringComparer.Ordinal);
            foreach (var (key, value) in sorted) fields[key] = value;
            // The message text becomes `msg`, a space, and the sorted data as JSON. With no data,
            // or empty data, `msg` is left exactly as passed.
            text = msg + " " + JsonSerializer.Serialize(sorted, ShellJson.Options);
        }
        // Ordinal sorting fixes the top-level key order as data, level, levelLabel, msg, source,
        // tag, tags, time.
        var projection = new SortedDictionary<string, object?>(StringComparer.Ordinal) {
            ["level"] = Levels[label],
            ["levelLabel"] = label,
            ["time"] = Now().ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["tag"] = Tag,
            ["tags"] = new[] { Tag },
            ["source"] = Source,
            ["data"] = fields,
            ["msg"] = text,
        };
        // The trailing newline ends each record, so every write adds exactly one line.
        return JsonSerializer.Serialize(projection, ShellJson.Options) + "\n";
    }

    // Every write outcome is swallowed.
    private void Write(string label, string msg, Dictionary<string, object?>? data) {
        try {
            // Encoding happens before the lock is taken, so the lock covers only file work.
            var bytes = Encoding.UTF8.GetBytes(Line(label, msg, data));
            lock (gate) {
                // The directory is recreated on every write, so removing the log folder between
                // entries does not stop logging.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // The file is opened and closed for each entry, so no handle stays open between
                // writes.
                using var fs = Open();
                fs.Write(bytes);
            }
        } catch (Exception) {}
    }

    private FileStream Open() {
        // On Windows the file is opened with append-data rights only, through the
        // `FileSystemAclExtensions` overload.
        if (OperatingSystem.IsWindows())
            return new FileInfo(File).Create(FileMode.Append,
                FileSystemRights.AppendData | FileSystemRights.Synchronize,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                4096, FileOptions.None, null);
        // The share flags let other processes read, append to or delete the file while it is open.
        return new FileStream(File, FileMode.Append, FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }
}
