using System.Collections.Generic;
using System.Threading;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Looks into other programs — what windows are on screen, and what a window says.
/// </summary>
public sealed class WindowContext
{
    readonly IWindowReader reader;
    readonly TagLog log;

    /// <summary>What a window is asked for is this many characters at most.</summary>
    public const int MaxChars = 100000;

    /// <summary>How many windows the last listing held. A listing that changes the count is worth
    /// writing down; one that does not is only a poll.</summary>
    int listed;

    public WindowContext(IWindowReader reader, TagLog log) {
        this.reader = reader;
        this.log = log;
        // -1 matches no count, so the first listing is always logged, even an empty one.
        listed = -1;
    }

    public IReadOnlyList<ContextWindow> Windows() {
        var found = reader.Windows();
        // Swap and compare happen in one step; a listing is logged only when its count differs
        // from the previous one.
        if (Interlocked.Exchange(ref listed, found.Count) != found.Count) {
            log.Info("windows listed", new Dictionary<string, object?> { ["count"] = found.Count });
        }
        return found;
    }

    /// <summary>
    /// Throws when the window is not there to read.
    /// </summary>
    public WindowText Content(long window) {
        var at = System.DateTime.UtcNow;
        var text = reader.Read(window, MaxChars);
        // Window 0 is logged as focused and reported as no_window.
        if (text == null) {
            log.Info("window content gone", new Dictionary<string, object?> {
                ["focused"] = window == 0,
            });
            throw new ShellException(window == 0 ? "no_window" : "window_gone");
        }
        // The reader may return more than asked; e.g. 100005 characters are cut to 100000.
        var kept = text.Text.Length > MaxChars ? text.Text[..MaxChars] : text.Text;
        log.Info("window content read", new Dictionary<string, object?> {
            ["chars"] = kept.Length,
            ["ms"] = (int)(System.DateTime.UtcNow - at).TotalMilliseconds,
        });
        return text with { Text = kept };
    }
}
