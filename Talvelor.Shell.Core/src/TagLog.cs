using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Talvelor.Shell.Core;

/// <summary>
/// Appends one JSON line per message to the shell's tag log file.
/// </summary>
public sealed class TagLog
{
    public const string Tag = "windows-shell";
    public const string Source = "windows-native";
    /// <summary>
    /// Maps each label to its numeric level. Line throws on any other label, and Write swallows
    /// that, so an unknown label writes nothing.
    /// </summary>
    private static readonly Dictionary<string, int> Levels = new() { ["info"] = 30, ["warn"] = 40, ["error"] = 50 };
    private readonly object gate = new();
    /// <summary>
    /// Replaceable clock. Line converts its value to UTC, so a local time is shifted to UTC and a
    /// UTC time is left unchanged.
    /// </summary>
    public System.Func<System.DateTime> Now { get; set; } = () => System.DateTime.UtcNow;

    public TagLog(string dir) => File = Path.Combine(dir, $"tag-{Tag}.jsonl");

    public string File { get; }

    /// TALVELOR_LOG_DIR, else TALVELOR_HOME's .support/logs.
    public static string Dir(System.Func<string, string?>? getenv = null)
    {
        getenv ??= System.Environment.GetEnvironmentVariable;
        // An empty TALVELOR_LOG_DIR counts as unset and falls through to the home folder.
        if (getenv("TALVELOR_LOG_DIR") is { Length: > 0 } overridePath) return overridePath;
        var home = getenv("TALVELOR_HOME");
        if (string.IsNullOrEmpty(home))
            home = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".config", "talvelor");
        return Path.Combine(home, ".support", "logs");
    }

    public void Info(string msg, Dictionary<string, object?>? data = null) => Write("info", msg, data);
    public void Warn(string msg, Dictionary<string, object?>? data = null) => Write("warn", msg, data);
    public void Error(string msg, Dictionary<string, object?>? data = null) => Write("error", msg, data);

    public string Line(string label, string msg, Dictionary<string, object?>? data)
    {
        // Starts with source and tag, but caller data with the same key overwrites them.
        var merged = new SortedDictionary<string, object?>(System.StringComparer.Ordinal) { ["source"] = Source, ["tag"] = Tag };
        var text = msg;
        if (data is { Count: > 0 })
        {
            var json = new SortedDictionary<string, object?>(data, System.StringComparer.Ordinal);
            foreach (var (key, value) in json) merged[key] = value;
            // Only non-empty data is appended to msg, keys sorted, e.g. "saved" with {b:1,a:2}
            // becomes "saved {"a":2,"b":1}".
            text = msg + " " + JsonSerializer.Serialize(json, ShellJson.Options);
        }
        // Sorted ordinal keys keep field order the same on every line.
        return JsonSerializer.Serialize(new SortedDictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["level"] = Levels[label], ["time"] = this.Now().ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["levelLabel"] = label, ["tag"] = Tag, ["tags"] = new[] { Tag }, ["source"] = Source, ["data"] = merged, ["msg"] = text,
        }, ShellJson.Options) + "\n";
    }

    private void Write(string label, string msg, Dictionary<string, object?>? data)
    {
        try
        {
            // Serialized outside the lock. The lock orders writes from this instance only, not
            // from other instances or processes.
            var line = Encoding.UTF8.GetBytes(Line(label, msg, data));
            lock (gate)
            {
                // Recreated on every write, so the log survives its folder being deleted while
                // running.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // Opened and closed per line, so no handle stays open between messages.
                using var stream = Open();
                stream.Write(line);
            }
        }
        catch (System.Exception)
        {
            // a log line must never take the shell down with it
        }
    }

    /// Opens the file for appending, shared with other readers and writers.
    private FileStream Open() =>
        !System.OperatingSystem.IsWindows()
            ? new FileStream(this.File, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete)
            : new FileInfo(this.File).Create(
                FileMode.Append,
                System.Security.AccessControl.FileSystemRights.AppendData
                    | System.Security.AccessControl.FileSystemRights.Synchronize,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096, FileOptions.None, null);
}
