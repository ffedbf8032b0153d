using System.Text.RegularExpressions;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>What may be asked of the app's own content, and what a remote page
/// is allowed to do about it.
///
/// From the page's side, every request the agent API serves is refused when
/// its <c>Origin</c> or <c>Referer</c> names a public page origin. From the
/// agent's side, while a remote page is held open the API answers only that
/// page.</summary>
public static partial class RemotePagePolicy
{
    /// <summary>The one public origin the app serves remote pages from.</summary>
    public const string Origin = "http://talvelor_remote.talvelor.localhost";

    /// <summary>How many pages may be opened within one window.
    ///
    /// The cap is checked before a page is handed to the browser, so a page
    /// that opens in a loop hits the ceiling rather than the heap.</summary>
    public const int OpensMax = 5;

    /// <summary>The length of the window the opens are counted over.
    ///
    /// Counted in a window rather than against a fixed total so a long session
    /// is not capped at the same five pages as a short one.</summary>
    public const long OpensWindowMs = 30_000;

    /// <summary>A loopback development origin: <c>127.0.0.1</c> on ports
    /// 3000 to 3009.</summary>
    [GeneratedRegex(@"^http://127\.0\.0\.1:300\d$")]
    private static partial Regex DevOrigin();

    /// <summary>Whether an origin is the app's public one or a loopback
    /// development one.</summary>
    public static bool IsRemoteOrigin(string? origin)
    {
        var o = (origin ?? "").Trim().ToLowerInvariant();
        return o == Origin || DevOrigin().IsMatch(o);
    }

    /// <summary>Whether a page itself came from the app's public origin or a
    /// development one, judged from the address it was loaded at rather than
    /// from anything it asked to be answered with.</summary>
    public static bool IsRemotePage(string? raw) =>
        !string.IsNullOrEmpty(raw) && IsRemoteOrigin(OriginPolicy.PageOrigin(raw));

    /// <summary>Whether either side of a request is one of the app's public
    /// page origins.
    ///
    /// Both are taken because a browser puts the page in one of them, but a
    /// non-browser client is free to send neither.</summary>
    public static bool FromRemotePage(string? origin, string? referer) =>
        IsRemoteOrigin(origin) || IsRemotePage(referer);

    /// <summary>Whether a request to the agent API may be served, given who
    /// holds the remote page open.
    ///
    /// Two things hold at once. A request that names one of the app's public
    /// pages in its origin or referer is refused in any case. And while a
    /// remote page is open, the agent API answers only the page that asked,
    /// matched on its origin or on the origin of its referer.</summary>
    public static bool LocalRequestAllowed(string? origin, string? referer, string pageOrigin, bool holdsRemote)
    {
        // This refusal comes before the held-page check, so a public page is turned away even when
        // no remote page is held open.
        if (FromRemotePage(origin, referer))
            return false;
        // With no remote page held, anything not from a public page is answered, including a
        // request with neither header.
        if (!holdsRemote)
            return true;

        // An empty page origin can match nothing, so while a page is held every request is then
        // refused.
        string page = pageOrigin.Trim().ToLowerInvariant();
        // Either header is enough. The referer is reduced to its origin before comparing, while
        // the origin header is compared as sent, after trimming and lowercasing.
        return page != "" && (Matches(origin, page)
            || !string.IsNullOrEmpty(referer) && Matches(OriginPolicy.PageOrigin(referer), page));
    }

    /// <summary>Whether a popup is to be treated as coming from the remote
    /// page.
    ///
    /// Its source being a public page answers it. Otherwise whether the
    /// requesting frame is known to be the remote one answers it. With neither
    /// known, a main-frame popup with a source is not remote, and anything
    /// else is remote whenever a remote page is held open.</summary>
    public static bool PopupFromRemote(string? source, bool mainFrame, bool? inRemote, bool holdsRemote) =>
        IsRemotePage(source)
        || (inRemote ?? (mainFrame && source is not null ? false : holdsRemote));

    /// <summary>Whether a page may be sent to the browser at all: web
    /// addresses and <c>mailto:</c> links.</summary>
    public static bool Openable(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return false;
        if (raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return true;
        return FramedPagePolicy.IsWeb(raw);
    }

    /// <summary>Whether one more page may be opened in the current window,
    /// recording it when it may.
    ///
    /// A caller passes in the timestamps of the opens it has already allowed
    /// and keeps the list on return; the window is aged out here so nothing
    /// else has to know how it is kept.</summary>
    public static bool AllowsOpen(List<long> opens, long nowMs)
    {
        // An open exactly 30000 ms old has aged out. With opens at 0, 1, 2, 3 and 4 ms, one at
        // 29999 is refused, but one at 30000 drops the open at 0 and is allowed.
        opens.RemoveAll(at => nowMs - at >= OpensWindowMs);
        // A refused open is not recorded, so refusals never extend the window.
        if (opens.Count >= OpensMax)
            return false;
        opens.Add(nowMs);
        return true;
    }

    /// <summary>Whether a navigation target is the same page as the one a
    /// frame is confined to.
    ///
    /// Scheme and host have to match, the paths have to match once a trailing
    /// <c>.html</c> or slash is dropped, and the <c>host</c> query parameter
    /// has to be the same.</summary>
    public static bool IsConfinedPage(string to, string page)
    {
        // Only one trailing piece is dropped. "/index.html" and "/index/" both become "/index",
        // but "/a.html/" only becomes "/a.html".
        static string PathOf(GoUrl u) => TrailingPage().Replace(u.Path, "");
        var a = GoUrl.Parse(to);
        var b = GoUrl.Parse(page);
        // An address that fails to parse never counts as the confined page. The scheme is compared
        // case-sensitively and the host is not.
        if (a is null || b is null || a.Scheme != b.Scheme || !a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase))
            return false;
        // A missing host parameter (null) differs from an empty one (""), so "?host" and no query
        // are different pages.
        return PathOf(a) == PathOf(b) && HostOf(a) == HostOf(b);
    }

    [GeneratedRegex(@"(\.html|/)$")]
    private static partial Regex TrailingPage();

    private static string? HostOf(GoUrl u)
    {
        // The first host parameter wins. Later duplicates are ignored.
        foreach (var kv in u.RawQuery.Split('&'))
        {
            int i = kv.IndexOf('=');
            var key = i < 0 ? kv : kv[..i];
            if (key == "host")
            {
                // '+' is turned into a space before unescaping, so an escaped "%2B" still comes
                // out as a literal plus.
                return i < 0 ? "" : Uri.UnescapeDataString(kv[(i + 1)..].Replace('+', ' '));
            }
        }
        return null;
    }

    /// <summary>What may happen when a frame navigates, or <c>null</c> where
    /// there is nothing to say.</summary>
    /// <param name="inside">This frame shares the window with the app's UI
    /// rather than owning it.</param>
    public static FrameNavigation? Frame(string from, string to, bool link, bool reload, bool pageFrame, bool inside)
    {
        // A page frame may only reload or stay on its own page. Any other navigation either leaves
        // as an external open, when it is a link the browser may take, or is blocked.
        if (pageFrame)
        {
            return (reload || IsConfinedPage(to, from))
                ? FrameNavigation.Stay
                : (link && Openable(to) ? FrameNavigation.External : FrameNavigation.Block);
        }
        // Null means this policy has no say over frames that own their window.
        if (!inside) return null;
        if (link)
            return Openable(to) ? FrameNavigation.External : FrameNavigation.Block;
        if (reload) return FrameNavigation.Stay;
        // A written frame may not leave for an address that is not written, except for about:
        // pages.
        if (FramedPagePolicy.IsWritten(from) && !FramedPagePolicy.IsWritten(to) && !to.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            return FrameNavigation.Block;
        // An inside frame is never let onto the app's own scheme.
        return to.StartsWith("talvelor://", StringComparison.OrdinalIgnoreCase)
            ? FrameNavigation.Block
            : FrameNavigation.Allow;
    }

    private static bool Matches(string? o, string page)
    {
        return !string.IsNullOrEmpty(o) && o.Trim().ToLowerInvariant() == page;
    }
}
