namespace Talvelor.Shell.Core.Scheme;

/// <summary>Path helpers written the way Go's <c>path</c> package is.
/// .NET's <c>Path</c> differs on two points that matter: a non-empty path always comes back absolute, and a null or empty input en route to <c>Combine</c> throws.</summary>
public static class GoPath
{
    /// <summary>Whether the host uses <c>\</c> as its directory separator.</summary>
    public static bool WindowsPaths { get; } = Path.DirectorySeparatorChar == '\\';

    /// <summary>The host's separator, for Go's OS-specific constant of the same name.</summary>
    public static char Separator => Path.DirectorySeparatorChar;

    /// <summary>Converts <c>/</c> to the host's separator; on non-Windows hosts the path is returned as it is.</summary>
    public static string FromSlash(string p) => WindowsPaths ? p.Replace('/', '\\') : p;

    /// <summary>The textual join of the non-empty elements with <c>.</c> and <c>..</c> resolved; <c>""</c> when none is left.</summary>
    public static string Join(params string[] elements)
    {
        // Empty elements are dropped first, so Join("", "a") is "a" rather than a rooted path.
        var kept = elements.Where(e => e != "").ToArray();
        return kept.Length == 0 ? "" : Clean(string.Join(Separator, kept));
    }

    /// <summary>The lexically cleaned path, with Go's edge rules: <c>""</c> is <c>"."</c>, a rooted path stays rooted, and a clean path is returned unchanged.</summary>
    public static string Clean(string p)
    {
        // Only a drive letter that is a drive is split off: ":" is an ordinary name character
        // on POSIX, so the guard is what keeps Clean to its Go meaning off Windows.
        var volume = "";
        // Only the two-character drive is split off. The rest is cleaned and the drive is put back
        // in front.
        if (WindowsPaths && p.Length >= 2 && char.IsAsciiLetter(p[0]) && p[1] == ':')
        {
            volume = p[..2];
            p = p[2..];
        }
        if (WindowsPaths) p = p.Replace('/', '\\');  // Go's Clean treats / as a separator on Windows.
        if (p == "") return volume + ".";

        var rooted = p[0] == Separator;
        var stack = new List<string>();
        foreach (var seg in p.Split(Separator))
        {
            // Repeated separators and "." segments vanish, so "a//./b" becomes "a/b".
            if (seg is "" or ".") continue;
            // ".." removes a real parent. A rooted path drops ".." at the top, so "/../a" becomes
            // "/a", while a relative one keeps it, so "a/../../b" becomes "../b".
            if (seg != "..")
                stack.Add(seg);
            else if (stack.Count > 0 && stack[^1] != "..")
                stack.RemoveAt(stack.Count - 1);
            else if (!rooted)
                stack.Add("..");
        }
        var body = string.Join(Separator, stack);
        if (rooted) body = Separator + body;
        return volume + (body == "" ? "." : body);
    }

    /// <summary>The directory part of a cleaned path: everything before the last separator, cleaned.</summary>
    public static string Dir(string p)
    {
        // On Windows either separator ends the directory part, and a drive is all
        // there is of a volume-rooted path.
        var cut = LastSeparator(p);
        // With no separator only the drive is left. Clean then turns "" into ".", so Dir("a") is
        // ".".
        var head = cut < 0 ? VolumeOf(p) : p[..(cut + 1)];
        return Clean(head);
    }

    /// <summary>The last element of a path: <c>"."</c> for an empty path, and the separator when nothing but separators and a drive is there.</summary>
    public static string Base(string p)
    {
        if (p == "") return ".";
        // Trailing separators go first, so Base("a/b/") is "b". If only separators were there, the
        // separator itself is returned.
        p = p.TrimEnd(Separator, WindowsPaths ? '/' : Separator);  // on Windows both are path separators to Go
        var volume = VolumeOf(p);
        p = p[volume.Length..];
        var cut = LastSeparator(p);
        if (cut >= 0) p = p[(cut + 1)..];
        return p == "" ? Separator.ToString() : p;
    }

    private static string VolumeOf(string p) => WindowsPaths && p.Length >= 2 && char.IsAsciiLetter(p[0]) && p[1] == ':' ? p[..2] : "";
    private static int LastSeparator(string p) => WindowsPaths ? p.LastIndexOfAny(['\\', '/']) : p.LastIndexOf('/');
}
