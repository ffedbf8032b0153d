using System.Text.Json.Serialization;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>The file manager's answer: the application the selection is shown in, with the
/// paths shown.</summary>
public sealed record FileManagerAnswer(string App, IReadOnlyList<string> Paths) {
    /// <summary>The window's directory — Finder's path bar, Explorer's address bar — for an
    /// app that has one; omitted from the JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Directory {get;init;}
}

/// <summary>The file manager item: reads the selection of the application in the
/// foreground, or the directory it is looking into; never a write. Reads on demand,
/// caching nothing.</summary>
public sealed class FileManager {
    private IFileManagerReader reader;
    private TagLog log;

    public FileManager(IFileManagerReader reader, TagLog log) {
        this.reader = reader;
        this.log = log;
    }

    public FileManagerAnswer Read(string what) {
        // Only these two readings exist; "selected" asks the reader for the selection, and
        // anything else is rejected before the reader is touched.
        if (what != "selected" && what != "directory")
            throw new ShellException("unknown what \""+what+"\"");
        // The log takes counts and timing, never the paths.
        var started = DateTime.UtcNow;
        // A null from the reader means no file manager is in front, which reaches the asker as
        // "no_target_app".
        var result = reader.Read(what == "selected") ?? throw new ShellException("no_target_app");
        log.Info("file manager read", new Dictionary<string, object?> {
            ["what"] = what,
            ["files"] = result.Paths.Count,
            ["directory"] = result.Directory != null,
            ["ms"] = (int)(DateTime.UtcNow-started).TotalMilliseconds
        });
        return result;
    }
}
