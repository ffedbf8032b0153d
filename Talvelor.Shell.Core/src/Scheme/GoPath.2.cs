using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talvelor.Shell.Core.Scheme;

/// <summary>
/// Lexical path helpers in the manner of Go's path/filepath.
///
/// `Clean` is not `Path.GetFullPath`: it never resolves against the current directory —
/// `Clean("")` is "." and `Clean("component/..")` is cleaned lexically.
/// </summary>
public static class GoPath
{
    /// <summary>The separator on the path's own platform.</summary>
    public static char Separator => Path.DirectorySeparatorChar;

    /// <summary>
    /// Elsewhere, slashes are already the separator and the path is unchanged.
    /// </summary>
    public static string FromSlash(string p) => WindowsPaths ? p.Replace('/', '\\') : p;

    public static string Join(params string[] elements)
    {
        // Empty elements are dropped, so ("a", "", "b") joins to "a/b". All-empty input gives "",
        // not "." as Clean would.
        var joined = string.Join(Separator, elements.Where(e => e != ""));
        return joined == "" ? "" : Clean(joined);
    }

    public static string Clean(string p)
    {
        // The drive is split off and put back in front of the cleaned rest.
        var volume = "";
        if (WindowsPaths && p.Length >= 2 && char.IsAsciiLetter(p[0]) && p[1] == ':')
        {
            volume = p[..2];
            p = p[2..];
        }
        if (WindowsPaths) p = p.Replace('/', '\\');
        // "C:" cleans to "C:.", keeping the drive.
        if (p == "") return volume + ".";
        var rooted = p[0] == Separator;
        var kept = new List<string>();
        foreach (var element in p.Split(Separator))
        {
            // "" is a separator run — a leading one is the root and a doubled one collapses.
            if (element is not ("" or "."))
            {
                // ".." pops the last real element. At the root it is dropped ("/.." is "/"). With
                // nothing to pop in a relative path it is kept, so "a/../.." is "..".
                if (element == "..") { if (kept.Count > 0 && kept[^1] != "..") kept.RemoveAt(kept.Count - 1); else if (!rooted) kept.Add(".."); }
                else kept.Add(element);
            }
        }
        var cleaned = string.Join(Separator, kept);
        if (rooted) cleaned = Separator + cleaned;
        // A lone root leaves nothing kept and cleans to the separator itself.
        return volume + (cleaned == "" ? "." : cleaned);
    }

    public static string Dir(string p)
    {
        var i = LastSeparator(p);
        // The slice keeps its trailing separator, so Dir("/a") cleans to the root, not "."; with
        // no separator, only the drive or "." remains.
        return Clean(i < 0 ? VolumeOf(p) : p[..(i + 1)]);
    }

    public static string Base(string p)
    {
        if (p == "") return ".";
        // On Windows the leaf is found whichever separator reaches it.
        p = p.TrimEnd(Separator, WindowsPaths ? '/' : Separator);
        // A bare drive strips to "" here and so returns the separator.
        p = p[VolumeOf(p).Length..];
        var i = LastSeparator(p);
        if (i >= 0) p = p[(i + 1)..];
        // A bare separator is the root, and its leaf is itself.
        return p == "" ? Separator.ToString() : p;
    }

    /// <summary>The drive ("C:") a Windows path begins with, else "".</summary>
    private static string VolumeOf(string p) =>
        WindowsPaths && p.Length >= 2 && char.IsAsciiLetter(p[0]) && p[1] == ':' ? p[..2] : "";

    private static int LastSeparator(string p) => WindowsPaths ? p.LastIndexOfAny(['\\', '/']) : p.LastIndexOf('/');

    /// <summary>
    /// Decided once from the running platform's separator.
    /// </summary>
    public static bool WindowsPaths { get; } = Path.DirectorySeparatorChar == '\\';
}
