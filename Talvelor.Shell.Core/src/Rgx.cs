/*
 * Source-generated regexes for URL scheme prefixes, Windows drive paths with or without a leading
 * slash, and identifier-style names.
 */
using System.Text.RegularExpressions;

namespace Talvelor.Shell.Core;

// Patterns are source-generated at compile time.
static partial class Rgx
{
    /// <summary>
    /// Needs two or more scheme characters, so a drive prefix like "C:" is not a scheme.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z][A-Za-z0-9+.-]+):")]
    internal static partial Regex UrlScheme();

    [GeneratedRegex(@"^/?([A-Za-z]:[\\/].*)$")]
    internal static partial Regex WindowsFilePath();

    [GeneratedRegex(@"^[A-Za-z]:[\\/]")]
    internal static partial Regex BareWindowsPath();

    [GeneratedRegex(@"^/?[A-Za-z]:[\\/]")]
    internal static partial Regex SloppyWindowsUrlPath();

    // Identifier-style method names.
    [GeneratedRegex(@"^[A-Za-z_$][A-Za-z0-9_$]*$")]
    internal static partial Regex MethodName();
}
