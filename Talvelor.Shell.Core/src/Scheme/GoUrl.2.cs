using System.Text;

namespace Talvelor.Shell.Core.Scheme;

// The shell's two URL forms: the `talvelor://` page protocol and its
// `http://<id>.talvelor.localhost/*` twin. The `talvelor://` form is parsed the way Go's
// net/url does, because that is not byte-compatible with System.Uri:
// `talvelor://8x8ghhd://page/x` yields host `8x8ghhd:` and path `//page/x`.
// OriginPolicy is the scheme-independent security decision.
public sealed record GoUrl(string Scheme, string Host, string Path, string Opaque, string RawQuery)
{
    // Hostname strips the port, and the brackets off an IP literal.
    public string Hostname
    {
        get
        {
            if (Host.StartsWith('['))
            {
                var i = Host.IndexOf(']');
                // An unclosed bracket yields everything after it.
                return i >= 0 ? Host[1..i] : Host[1..];
            }
            // Without brackets the last colon starts the port, so "h:8080" gives "h".
            var p = Host.LastIndexOf(':');
            return p >= 0 ? Host[..p] : Host;
        }
    }

    // net/url.Parse's shape: refuse control bytes and an unmatched bracket, cut the
    // fragment, scheme, query, authority, then descape the path (as a whole, so %2F
    // does not split it). Any failure returns null, never a half-parsed value.
    public static GoUrl? Parse(string raw)
    {
        // Any C0 control or DEL rejects the whole string, tab and newline included.
        foreach (var c in raw)
            if (c < 0x20 || c == 0x7f) return null;
        var rest = raw;
        var ci = rest.IndexOf('#');
        // The fragment is cut first, so a '?' or ':' inside it counts for nothing.
        if (ci >= 0) rest = rest[..ci];

        var scheme = "";
        for (var i = 0; i < rest.Length; i++)
        {
            var c = rest[i];
            if (char.IsAsciiLetter(c)) continue;
            if (i > 0 && (char.IsAsciiDigit(c) || c is '+' or '-' or '.')) continue;
            // A non-scheme character before any colon means no scheme at all; "8x8:/x" starts with
            // a digit and is read as a path.
            if (c != ':') break;
            if (i == 0) return null; // missing scheme
            scheme = rest[..i].ToLowerInvariant();
            rest = rest[(i + 1)..];
            break;
        }

        var raw_query = "";
        var qi = rest.IndexOf('?');
        // The query is cut before the authority, so a '?' also ends the host.
        if (qi >= 0) { raw_query = rest[(qi + 1)..]; rest = rest[..qi]; }

        // A non-empty scheme followed by anything not starting with "/" is opaque.
        if (scheme != "" && !rest.StartsWith('/'))
            return new GoUrl(scheme, "", "", rest, raw_query);

        var authority = "";
        if (rest.StartsWith("//"))
        {
            // "///" after an empty scheme is an empty authority over a rooted path,
            // not an authority that is itself a slash.
            if (scheme != "" || !rest.StartsWith("///"))
            {
                var s = rest[2..];
                var v = s.IndexOf('/');
                rest = v >= 0 ? s[v..] : "";
                var a = v < 0 ? s : s[..v]; // split at the first slash
                // Userinfo is dropped up to the last '@', so "a@b@h" gives host "h".
                var at = a.LastIndexOf('@');
                authority = at >= 0 ? a[(at + 1)..] : a;
                // For example "h:" and "h:80" pass, "h:x" fails.
                if (!ValidPort(authority)) return null;
            }
        }

        var path = Unescape(rest);
        return path is null ? null : new GoUrl(scheme, authority, path, "", raw_query);
    }

    // net/url's validOptionalPort: empty, or a colon and digits. Applied to the part
    // after the bracketed host, so an IP6 colon does not count.
    private static bool ValidPort(string host)
    {
        // A '[' with no ']' is rejected here.
        var i = host.StartsWith('[') ? host.IndexOf(']') : 0;
        if (i < 0) return false;
        var p = host.IndexOf(':', i);
        if (p < 0) return true;
        for (var j = p + 1; j < host.Length; j++)
            if (!char.IsAsciiDigit(host[j])) return false;
        return true;
    }

    // net/url's unescape of the whole path: valid %XX descodes, a % not followed by
    // two hex digits is rejected, and the resulting bytes are decoded as UTF-8.
    public static string? Unescape(string s)
    {
        // Without a percent sign the text is returned unchanged.
        if (!s.Contains('%')) return s;
        var bytes = new List<byte>(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '%')
            {
                if (i + 2 >= s.Length || !char.IsAsciiHexDigit(s[i + 1]) || !char.IsAsciiHexDigit(s[i + 2]))
                    return null;
                bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                // A raw surrogate pair is one code point, one rune, one copy (Go's []rune).
                var n = char.IsHighSurrogate(c) && i + 1 < s.Length ? 2 : 1;
                // Encoding.UTF8 writes a lone surrogate as the replacement character.
                bytes.AddRange(Encoding.UTF8.GetBytes(s.Substring(i, n)));
                i += n - 1;
            }
        }
        // Bytes that are not valid UTF-8 become replacement characters rather than failing.
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
