using System;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Whether a page's origin is the shell:// origin of the url it was opened for,
/// and so earns a permission without asking. Compared by origin, case-insensitively.
/// </summary>
public static class PermissionPolicy
{
    public static bool Allows(string uri, string url)
    {
        // An empty origin means url gave no shell origin. Without this check, an originless page
        // would match it.
        var origin = NavigationPolicy.Origin(ShellScheme.ToShellUrl(url));
        return origin != "" && string.Equals(NavigationPolicy.Origin(uri), origin, StringComparison.OrdinalIgnoreCase);
    }
}
