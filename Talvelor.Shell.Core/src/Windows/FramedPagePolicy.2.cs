using System.Text.Json;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>Decisions for web content navigation, opening, and an embedding page.</summary>
public static class FramedPagePolicy {
    public const int DownloadReportMs = 500;

    /// <summary>Whether a URL is a request for standalone web content.</summary>
    public static bool IsWeb(string raw) {
        // Shell URLs never count as web, whatever their scheme.
        if (string.IsNullOrEmpty(raw) || ShellScheme.IsShellUrl(raw)) return false;
        var u = GoUrl.Parse(raw);
        // The URL needs an http or https scheme and a non-empty host; one that does not parse is
        // not web.
        return u is { Scheme: "http" or "https", Host: not "" };
    }

    /// <summary>Whether a main-frame destination writes its own document.</summary>
    public static bool IsWritten(string raw) =>
        !string.IsNullOrEmpty(raw) && (raw.StartsWith("about:srcdoc", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("blob:", StringComparison.OrdinalIgnoreCase));

    /// <summary>What a frame navigation does, and whether a link must first be decided by FramedPage.</summary>
    public static FrameNavigation Frame(string from, string to, bool link, bool reload, string origin) {
        // A reload always stays, before any other rule applies.
        if (reload) return FrameNavigation.Stay;
        if (!link) {
            // A srcdoc, data or blob document may not leave for an ordinary address. about:
            // targets and other written documents are still reachable.
            if (IsWritten(from) && !IsWritten(to) && !to.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                return FrameNavigation.Block;
            // Non-link moves between two web pages are reported, and everything else stays.
            return IsWeb(from) && IsWeb(to) ? FrameNavigation.Tell : FrameNavigation.Stay;
        }
        // An external web link becomes Link from a web page and LinkWeb otherwise. Allowed or
        // blocked targets stay.
        return NavigationPolicy.Decide(to, origin) switch {
            Navigation.Link => FrameNavigation.Link,
            Navigation.External when IsWeb(to) => IsWeb(from) ? FrameNavigation.Link : FrameNavigation.LinkWeb,
            _ => FrameNavigation.Stay,
        };
    }

    /// <summary>The JSON a navigation ask carries.</summary>
    public static Dictionary<string, string>? Navigate(string from, string to) =>
        new() { ["kind"] = "navigate", ["from"] = from, ["to"] = to };

    /// <summary>The JSON the open ask carries, or null when it is not a sub-frame open between web pages.</summary>
    public static Dictionary<string, string>? Open(string from, bool mainFrame, string to) =>
        mainFrame || !IsWeb(from) || !IsWeb(to) ? null : new() { ["kind"] = "open", ["from"] = from, ["to"] = to };

    /// <summary>The JSON a refused navigation carries.</summary>
    public static Dictionary<string, string> Refused(string url) => new() { ["kind"] = "refused", ["url"] = url };

    /// <summary>Script that reports whether FramedPage claimed a navigation.</summary>
    public static string Question(Dictionary<string, string> ev) =>
        "window.talvelorFramedPage?.(" + JsonSerializer.Serialize(ev) + ") === true";
    /// <summary>Whether the script answered true.</summary>
    public static bool Taken(string answer) => answer == "true";
    /// <summary>Script that sends the frame to a link.</summary>
    public static string Go(string to) => "location.href = " + JsonSerializer.Serialize(to);

    /// <summary>The download report for a link, or null when it is neither a web link nor a blob of a web page.</summary>
    public static Dictionary<string, string>? Download(string uri) {
        if (IsWeb(uri)) return new() { ["kind"] = "download", ["url"] = uri };
        return uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && IsWeb(uri["blob:".Length..])
            ? new() { ["kind"] = "download", ["from"] = uri["blob:".Length..] } : null;
    }

    /// <summary>Script that reports a frame download's progress.</summary>
    public static string DownloadUpdate(string id, string path, string state,
        long received, long total) {
        // A negative received value is reported as 0.
        var ev = new Dictionary<string, object> {
            ["kind"] = "download_update", ["id"] = id, ["name"] = Path.GetFileName(path),
            ["state"] = state, ["received"] = Math.Max(0L, received), ["path"] = path,
        };
        // `total` is omitted while the transfer has no known length.
        if (total >= 0) ev["total"] = total;
        // Nothing is read back, and the call is skipped when no listener is defined.
        return "window.talvelorFramedPage?.(" + JsonSerializer.Serialize(ev) + ")";
    }

    /// <summary>The first save path for name that neither a running transfer nor an existing file owns; "name (n)ext" after the first.</summary>
    public static string DownloadPath(string folder, string name,
        ISet<string> running, Func<string, bool> exists) {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var n = 0;; n++) {
            // For "report.pdf" the candidates are report.pdf, then "report (1).pdf", then "report
            // (2).pdf". running is matched by exact path string.
            var path = Path.Combine(folder, n == 0 ? name : $"{stem} ({n}){ext}");
            if (!running.Contains(path) && !exists(path)) return path;
        }
    }

    /// <summary>Whether a document's policy headers refuse being framed, whichever the header name's case.</summary>
    public static bool RefusesFraming(IEnumerable<KeyValuePair<string, string>> headers) {
        var csps = new List<string>();
        var xfo = new List<string>();
        foreach (var (name, v) in headers) {
            if (name.Equals("Content-Security-Policy", StringComparison.OrdinalIgnoreCase)) csps.Add(v);
            else if (name.Equals("X-Frame-Options", StringComparison.OrdinalIgnoreCase)) xfo.Add(v);
        }
        // A CSP without a frame-ancestors directive governs nothing about embedding.
        var directives = csps.SelectMany(v => v.Split([';', ','])).Select(d => d.Split(null as char[],
            StringSplitOptions.RemoveEmptyEntries).Select(t => t.ToLowerInvariant()).ToArray())
            .Where(t => t is ["frame-ancestors", ..]).ToList();
        // Any frame-ancestors directive that does not allow "*" refuses framing.
        if (directives.Count > 0) return directives.Any(t => !t.Skip(1).Contains("*"));
        // This is reached only when no frame-ancestors directive exists, so "frame-ancestors *"
        // alongside "DENY" still allows framing. Here any value containing deny or sameorigin
        // refuses, matched as substrings across all values joined.
        var xfoValue = string.Join(",", xfo).ToLowerInvariant();
        return xfoValue.Contains("deny") || xfoValue.Contains("sameorigin");
    }

    /// <summary>Whether a request carries a Content-Type header, whichever the header name's case.</summary>
    public static bool IsFormPost(IEnumerable<KeyValuePair<string, string>> requestHeaders) =>
        requestHeaders.Any(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
}
/// <summary>What FramedPage's listener is told a frame is about to do.</summary>
public enum FrameNavigation {
    Stay,
    Block,
    Link,
    LinkWeb,
    NewWindow,
    Tell,
}
/// <summary>Navigation and external-open policy decisions.</summary>
public static class NavigationPolicy {
    /// <summary>The scheme and host of a URL, or empty when it does not parse.</summary>
    public static string Origin(string url) {
        var u = GoUrl.Parse(url);
        // Only the scheme and host are joined; a URL that does not parse gives "".
        return u is null ? "" : u.Scheme + "://" + u.Host;
    }
    /// <summary>Whether a navigation target is one the window may continue to.</summary>
    public static bool Allowed(string raw, string origin) {
        // These targets pass regardless of origin. The data: prefix is matched case-sensitively
        // here.
        if (ShellScheme.IsShellUrl(raw) || raw == "about:blank" || raw.StartsWith("data:", StringComparison.Ordinal))
            return true;
        var u = GoUrl.Parse(raw);
        // An empty origin admits nothing beyond those targets.
        return u is not null && origin != "" && u.Scheme + "://" + u.Host == origin;
    }
    /// <summary>What the navigation policy does with a target.</summary>
    public static Navigation Decide(string raw, string origin) {
        var lower = raw.ToLowerInvariant();
        if (lower.StartsWith("talvelor://", StringComparison.Ordinal)) return Navigation.Link;
        if (Allowed(raw, origin)) return Navigation.Allow;
        // Any other target that is not allowed becomes External for http or https and Block for
        // every other scheme.
        return lower.StartsWith("http://", StringComparison.Ordinal) || lower.StartsWith("https://", StringComparison.Ordinal)
            ? Navigation.External : Navigation.Block;
    }
    /// <summary>The lower-case scheme of a raw URL.</summary>
    public static string SchemeOf(string raw) => raw.ToLowerInvariant().Split(':', 2)[0];
}
