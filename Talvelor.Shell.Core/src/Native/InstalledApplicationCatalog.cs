/*
 * Describes installed applications and finds the catalog entry whose executable is a given
 * program, comparing environment-expanded, fully qualified, normalized paths case-insensitively; a
 * path that cannot be normalized matches nothing.
 */
namespace Talvelor.Shell.Core.Native;

public sealed record InstalledApplication(
    string Name,
    string Path,
    string BundleId,
    string ExecutablePath = "",
    string WindowClass = "");

public sealed record InstalledApplicationCatalog(
    IReadOnlyList<InstalledApplication> Applications,
    bool Complete)
{
    /// Installed entry whose launch path is this program's executable, or null.
    public InstalledApplication? ProgramEntry(string path)
    {
        var full = FullPath(path);
        return full == null ? null : Applications.FirstOrDefault(app =>
        {
            var canonical = FullPath(app.ExecutablePath);
            return canonical != null && canonical.Equals(full, StringComparison.OrdinalIgnoreCase);
        });
    }

    static string? FullPath(string path)
    {
        // Empty or NUL-containing paths, and paths still relative after expansion, are rejected,
        // so a relative ExecutablePath is never resolved against the current directory.
        if (string.IsNullOrEmpty(path) || path.Contains('\0')) return null;
        path = Environment.ExpandEnvironmentVariables(path);
        if (!System.IO.Path.IsPathFullyQualified(path)) return null;
        try
        {
            return System.IO.Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // Malformed paths yield null, which ProgramEntry treats as no match instead of an
            // error.
            return null;
        }
    }
}
