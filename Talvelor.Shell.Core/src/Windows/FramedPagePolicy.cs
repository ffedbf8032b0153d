using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Navigation, download and framing rules for a framed page, and the
/// script calls that report them to the page.
/// </summary>
public static class FramedPagePolicy
{
    public const int DownloadReportMs = 500;

    /// <summary>
    /// Empty and shell addresses never count as web, even when they parse.
    /// </summary>
    public static bool IsWeb(string? raw) =>
        raw is { Length: > 0 } && !ShellScheme.IsShellUrl(raw)
        && GoUrl.Parse(raw) is { Scheme: "http" or "https", Host: not "" };

    /// <summary>
    /// Documents whose content the page wrote itself, matched case-insensitively.
    /// </summary>
    public static bool IsWritten(string? raw) =>
        raw is { Length: > 0 } &&
        (raw.StartsWith("about:srcdoc", System.StringComparison.OrdinalIgnoreCase) ||
         raw.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase) ||
         raw.StartsWith("blob:", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Order matters: a foreign shell page is blocked before the reload check, so even a reload of
    /// it is refused. Non-link moves between two web pages are told to the page; other non-link
    /// moves stay. A link to an external web page asks first, with a leave-frame variant when the
    /// frame is already on the web.
    /// </summary>
    public static FrameNavigation Frame(string? from, string to, bool link, bool reload, string origin,
        string opened = "") =>
        NavigationPolicy.ShellOwnPage(to) && !NavigationPolicy.HostLocalPage(to, opened)
            ? FrameNavigation.Block
            : reload ? FrameNavigation.Stay
            : !link
                ? NavigationPolicy.Decide(to, origin) == Navigation.Block ? FrameNavigation.Block
                    // a written document may not navigate to a real address
                  : IsWritten(from) && !IsWritten(to)
                        && !to.StartsWith("about:", System.StringComparison.OrdinalIgnoreCase)
                    ? FrameNavigation.Block
                  : !IsWeb(from) || !IsWeb(to) ? FrameNavigation.Stay : FrameNavigation.Tell
            : NavigationPolicy.Decide(to, origin) switch
                {
                    Navigation.Link => FrameNavigation.Link,
                    Navigation.External when IsWeb(to) =>
                        IsWeb(from) ? FrameNavigation.ConfirmLeaveFrame : FrameNavigation.Confirm,
                    _ => FrameNavigation.Stay,
                };

    public static Dictionary<string, string> Navigate(string from, string to) =>
        new() { ["kind"] = "navigate", ["from"] = from, ["to"] = to };

    /// <summary>
    /// Main-frame opens and any non-web side give null, which means nothing is reported.
    /// </summary>
    public static Dictionary<string, string>? Open(string from, bool mainFrame, string to) =>
        mainFrame || !IsWeb(from) || !IsWeb(to) ? null
            : new Dictionary<string, string> { ["kind"] = "open", ["from"] = from, ["to"] = to };

    /// <summary>
    /// The frame key is present only when a frame is given.
    /// </summary>
    public static Dictionary<string, string> Refused(string url, string? frame = null) =>
        string.IsNullOrEmpty(frame)
            ? new() { ["kind"] = "refused", ["url"] = url }
            : new() { ["kind"] = "refused", ["url"] = url, ["frame"] = frame };

    /// <summary>
    /// True only when the handler exists and returns exactly true. A missing handler yields
    /// undefined, which Taken reads as false.
    /// </summary>
    public static string Question(Dictionary<string, string> ev) =>
        "window.talvelorFramedPage?.(" + JsonSerializer.Serialize(ev) + ") === true";

    public static bool Taken(string answer) => answer == "true";

    // a value quoted for the page
    public static string Go(string to) => "location.href = " + JsonSerializer.Serialize(to);

    public static Dictionary<string, string>? Download(string uri)
    {
        if (IsWeb(uri))
            return new Dictionary<string, string> { ["kind"] = "download", ["url"] = uri };
        if (uri.StartsWith("blob:", System.StringComparison.OrdinalIgnoreCase)
            && IsWeb(uri["blob:".Length..]))
            return new Dictionary<string, string> { ["kind"] = "download", ["from"] = uri["blob:".Length..] };
        return null;
    }

    /// total is present only when it is known.
    public static string DownloadUpdate(string id, string path, string state,
        long received, long total)
    {
        // A negative received count is reported as 0.
        var ev = new Dictionary<string, object?>
        {
            ["kind"] = "download_update", ["id"] = id,
            ["name"] = Path.GetFileName(path), ["state"] = state,
            ["received"] = System.Math.Max(0, received), ["path"] = path,
        };
        // A negative total means unknown and leaves the key out.
        if (total >= 0) ev["total"] = total;
        return "window.talvelorFramedPage?.(" + JsonSerializer.Serialize(ev) + ")";
    }

    /// The first free path in the folder, numbering copies as "name (n).ext";
    /// an existing or running download is never overwritten.
    public static string DownloadPath(string folder, string name,
        System.Collections.Generic.ISet<string> running, System.Func<string, bool> exists)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // "report.pdf", then "report (1).pdf", "report (2).pdf" and so on.
        for (var copy = 0; ; copy++)
        {
            var candidate = Path.Combine(folder, copy == 0 ? name : $"{stem} ({copy}){ext}");
            if (!running.Contains(candidate) && !exists(candidate)) return candidate;
        }
    }

    /// Any CSP frame-ancestors directive without a wildcard refuses framing.
    /// X-Frame-Options is used only when no CSP frame-ancestors is present.
    public static bool RefusesFraming(IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> headers)
    {
        var csps = new List<string>();
        var xfos = new List<string>();
        foreach (var (name, value) in headers)
        {
            if (name.Equals("Content-Security-Policy", System.StringComparison.OrdinalIgnoreCase)) csps.Add(value);
            else if (name.Equals("X-Frame-Options", System.StringComparison.OrdinalIgnoreCase)) xfos.Add(value);
        }
        // Policies split on ';' and ','; each directive is split on whitespace and lower-cased,
        // and only frame-ancestors directives are kept.
        var tokens = csps.SelectMany(v => v.Split(';', ','))
            .Select(d => d.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.ToLowerInvariant()).ToArray())
            .Where(t => t.Length > 0 && t[0] == "frame-ancestors").ToList();
        // Any one directive without "*" refuses. "frame-ancestors *" allows, and a bare
        // "frame-ancestors" refuses.
        if (tokens.Count > 0) return tokens.Any(t => !t.Skip(1).Contains("*"));
        // Substring match over all X-Frame-Options values; none, or any other value, allows
        // framing.
        var xfo = string.Join(",", xfos).ToLowerInvariant();
        return xfo.Contains("deny") || xfo.Contains("sameorigin");
    }

    /// A request that carries a Content-Type header is taken for a form post.
    public static bool IsFormPost(IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> requestHeaders) =>
        requestHeaders.Any(h => h.Key.Equals("Content-Type", System.StringComparison.OrdinalIgnoreCase));
}
