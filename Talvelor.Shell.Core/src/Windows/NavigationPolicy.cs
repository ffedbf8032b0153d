using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Top-level navigation must not leave the shell; about:blank and data:
/// URLs are inert, and a web page may stay on its own origin.
/// </summary>
public static class NavigationPolicy
{
    public static string Origin(string url)
    {
        var u = GoUrl.Parse(url);
        // Empty when the address does not parse. Allowed treats an empty origin as never matching.
        return u is null ? "" : $"{u.Scheme}://{u.Host}";
    }

    /// Remote pages never load; the shell's own pages only when they are the
    /// local page this host opened; shell URLs, about:blank, data: and the
    /// current origin otherwise.
    public static bool Allowed(string raw, string origin, string opened = "") =>
        !RemotePagePolicy.IsRemotePage(raw)
        && (ShellOwnPage(raw)
            ? HostLocalPage(raw, opened)
        : ShellScheme.IsShellUrl(raw) || raw is "about:blank" || raw.StartsWith("data:", System.StringComparison.Ordinal)
            || GoUrl.Parse(raw) is { } u && origin != "" && $"{u.Scheme}://{u.Host}" == origin);

    // A shell address of the local or shell kind.
    public static bool ShellOwnPage(string raw) =>
        (ShellScheme.Split(raw, out var scheme, out _) ||
         ShellScheme.SplitTalvelor(raw, out scheme, out _)) && scheme is "local" or "shell";

    /// A local page that carries the same secret as the page this host opened.
    public static bool HostLocalPage(string raw, string opened) =>
        opened != ""
        && ShellScheme.Split(ShellScheme.ToShellUrl(raw), out var scheme, out var secret)
        && scheme == "local"
        && ShellScheme.Split(ShellScheme.ToShellUrl(opened), out var currentScheme, out var current)
        && currentScheme == "local"
        && string.Equals(secret, current, System.StringComparison.OrdinalIgnoreCase);

    /// talvelor:// is a link; allowed pages stay; remote pages and other
    /// shell addresses are blocked; other http(s) pages are external.
    public static Navigation Decide(string raw, string origin, string opened = "")
    {
        // Lower-cased once so the prefix tests ignore case.
        var lower = raw.ToLowerInvariant();
        if (lower.StartsWith("talvelor://", System.StringComparison.Ordinal)) return Navigation.Link;
        if (Allowed(raw, origin, opened)) return Navigation.Allow;
        // Remote pages and shell addresses are blocked before the http test, so they never become
        // External.
        return RemotePagePolicy.IsRemotePage(raw) || ShellScheme.IsShellUrl(raw)
            ? Navigation.Block
            : lower.StartsWith("http://", System.StringComparison.Ordinal) || lower.StartsWith("https://", System.StringComparison.Ordinal)
                ? Navigation.External
                : Navigation.Block;
    }

    /// <summary>
    /// Text before the first colon, lower-cased; with no colon, the whole string.
    /// </summary>
    public static string SchemeOf(string raw) =>
        raw.ToLowerInvariant().Split(':', 2)[0];
}
