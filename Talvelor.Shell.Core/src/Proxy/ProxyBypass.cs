using static System.Globalization.CultureInfo;

namespace Talvelor.Shell.Core.Proxy;

// Whether a host skips the proxy under a bypass list: `<local>` matches a host with no
// dot or colon, any other entry is a glob pattern with its scheme prefix ignored.
public static class ProxyBypass
{
    public static bool Bypassed(string host, string list)
    {
        // Brackets come off so an IPv6 literal is matched bare, and its colons then keep it from
        // counting as `<local>`.
        host = host.Trim('[', ']').ToLowerInvariant();
        // Entries may be separated by semicolon, comma or space; repeated separators leave no
        // empty entry.
        foreach (var spec in list.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var p = spec.ToLowerInvariant();
            if (p == "<local>") { if (!host.Contains('.') && !host.Contains(':')) return true; continue; }
            var i = p.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0) p = p[(i + 3)..];
            // A malformed pattern gives null, which counts as no match, and later entries are
            // still tried.
            if (Match(p, host)) return true;
        }
        return false;
    }

    // Host patterns glob: * is any run within a host, ? is one character, [...] is a
    // class and a backslash escapes the next character. A malformed pattern is null.
    public static bool Match(string pattern, string name) => Match(pattern, 0, name, 0) == true;

    /// <summary>
    /// True on a match, false on none, null when the pattern is malformed; a null ends any
    /// backtracking and is returned as is.
    /// </summary>
    private static bool? Match(string p, int pi, string n, int ni)
    {
        while (pi < p.Length)
        {
            switch (p[pi])
            {
                case '*':
                    while (pi < p.Length && p[pi] == '*') pi++;
                    // Each star is tried against ever longer spans of the name but never past a
                    // slash, and a run of stars acts as one.
                    for (var j = ni; ; j++)
                    {
                        var ok = Match(p, pi, n, j);
                        if (ok != false) return ok;
                        if (j >= n.Length || n[j] == '/') return false;
                    }
                case '?':
                    if (ni >= n.Length || n[ni] == '/') return false;
                    pi++; ni++;
                    continue;
                case '[':
                    if (ni >= n.Length) return false;
                    var end = ClassEnd(p, pi + 1);
                    if (end < 0) return null;
                    // A class never matches a slash, even when negated.
                    if (!InClass(p[(pi + 1)..end], n[ni]) || n[ni] == '/') return false;
                    pi = end + 1; ni++;
                    continue;
                case '\\':
                    if (ni >= n.Length) return false;
                    if (pi + 1 >= p.Length) return null;
                    if (p[pi + 1] != n[ni]) return false;
                    pi += 2; ni++;
                    continue;
                default:
                    if (ni >= n.Length || p[pi] != n[ni]) return false;
                    pi++; ni++;
                    continue;
            }
        }
        // The pattern is spent, so the name must be spent too.
        return ni == n.Length;
    }

    // The closing bracket of a class, an escaped character skipped whole; -1 when the
    // class has no closing ].
    private static int ClassEnd(string p, int i)
    {
        // A ']' first in the class, after any '^', is a member, not the end.
        if (i < p.Length && p[i] == '^') i++;
        for (var first = true; i < p.Length; i++, first = false)
        {
            if (p[i] == ']' && !first) return i;
            if (p[i] == '\\') i++;
        }
        return -1;
    }

    // The interior of a bracket expression: negation, backslash escapes and ranges,
    // including a range bound by an escape. A '-' that fails to join two members
    // stands alone, so `[0-\\]` spans a backslash and `[a-b-n]` adds the dash.
    private static bool InClass(string cls, char c)
    {
        var neg = cls.StartsWith('^');
        if (neg) cls = cls[1..];
        var hit = false;
        for (var i = 0; i < cls.Length; i++)
        {
            var lo = cls[i] == '\\' && i + 1 < cls.Length ? cls[++i] : cls[i];
            var hi = lo;
            // A range needs a character after the dash, so the '-' in `[a-]` is a literal member.
            if (i + 2 < cls.Length && cls[i + 1] == '-')
            {
                i += 2;
                hi = cls[i] == '\\' && i + 1 < cls.Length ? cls[++i] : cls[i];
            }
            if (lo <= c && c <= hi) hit = true;
        }
        return hit != neg;
    }
}
