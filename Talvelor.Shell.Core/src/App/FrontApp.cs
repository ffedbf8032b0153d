namespace Talvelor.Shell.Core.App;

/// <summary>
/// The app that was frontmost when a panel popped — its id for matching, its name for the panel's
/// header.
/// </summary>
public sealed record FrontApp(string Name, string LocalizedName, string Path, string BundleId, int Pid, bool Browser = false, string? WindowTitle = null) {
    /// <summary>
    /// The display name is the file description when it is not just the executable's file name
    /// (OrdinalIgnoreCase), else the product name, else the file name without its extension;
    /// whitespace-only values are skipped. The id is the lowercased file name.
    /// </summary>
    public static FrontApp From(string exePath, string? fileDescription, string? productName, int pid) {
        // Turning '/' into '\' first makes the last segment the file name under either separator,
        // so "C:/Apps/Foo.exe" gives "Foo.exe".
        var parts = exePath.Replace('/', '\\').Split('\\');
        var file = System.IO.Path.GetFileName(parts[^1]);
        // A description that only repeats the file name, such as "FOO.EXE" for Foo.exe, adds
        // nothing, so the product name is tried next.
        if (string.Equals(fileDescription?.Trim(), file, StringComparison.OrdinalIgnoreCase)) fileDescription = null;
        var display = !string.IsNullOrWhiteSpace(fileDescription) ? fileDescription.Trim()
            : !string.IsNullOrWhiteSpace(productName) ? productName.Trim()
            : System.IO.Path.GetFileNameWithoutExtension(file);
        // Name and LocalizedName both get the display name. BundleId is the lowercased file name,
        // for example "foo.exe".
        return new FrontApp(display, display, exePath, file.ToLowerInvariant(), pid);
    }
}
