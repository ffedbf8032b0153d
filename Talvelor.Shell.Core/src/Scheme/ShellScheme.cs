using System.Globalization;
using System.Text.RegularExpressions;
using static System.Globalization.CultureInfo;

namespace Talvelor.Shell.Core.Scheme;

public sealed record SchemeResponse(int Status, Dictionary<string, string> Header, byte[] Body)
{
    /// <summary>
    /// The body is empty for any status outside ReasonPhrase's list.
    /// </summary>
    public static SchemeResponse Plain(int status) =>
        new(status, new Dictionary<string, string> { ["Content-Type"] = "text/plain; charset=utf-8" },
            System.Text.Encoding.UTF8.GetBytes(ShellScheme.ReasonPhrase(status)));

    public string ReasonPhrase => ShellScheme.ReasonPhrase(Status);

    /// <summary>
    /// Entries are joined as "Key: Value" lines with CRLF between them and no trailing CRLF.
    /// </summary>
    public string Headers => string.Join("\r\n", Header.Select(h => h.Key + ": " + h.Value));
}

public static partial class ShellScheme
{
    public const string Domain = "talvelor.localhost";
    public const string ControlHost = "shell";
    public const string LocalHost = "local";
    public const string Filter = "http://*." + Domain + "/*";

    private static readonly Dictionary<string, string> Mime = new()
    {
        ["html"] = "text/html",
        ["js"] = "text/javascript",
        ["mjs"] = "text/javascript",
        ["css"] = "text/css",
        ["json"] = "application/json",
        ["svg"] = "image/svg+xml",
        ["png"] = "image/png",
        ["jpg"] = "image/jpeg",
        ["jpeg"] = "image/jpeg",
        ["gif"] = "image/gif",
        ["webp"] = "image/webp",
        ["ico"] = "image/x-icon",
        ["woff"] = "font/woff",
        ["woff2"] = "font/woff2",
        ["ttf"] = "font/ttf",
        ["txt"] = "text/plain",
        ["md"] = "text/markdown",
        ["pdf"] = "application/pdf",
        ["mp3"] = "audio/mpeg",
        ["wav"] = "audio/wav",
        ["m4a"] = "audio/mp4",
        ["mp4"] = "video/mp4",
        ["mov"] = "video/quicktime",
        ["m4v"] = "video/mp4",
        ["webm"] = "video/webm",
        ["wasm"] = "application/wasm",
    };

    /// <summary>
    /// Matches a drive prefix such as C:\ or /C:/, with at most one leading slash.
    /// </summary>
    [GeneratedRegex(@"^/?[A-Za-z]:[\\/]")]
    private static partial Regex DrivePath();

    // By extension from the fixed table above; anything else is application/octet-stream.
    public static string MimeType(string name)
    {
        var normalized = name.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        var ext = normalized.LastIndexOf('.');
        // Only a dot after the last slash counts, so "dir.v2/readme" has no extension and
        // "a/b.TAR.GZ" looks up "gz".
        var key = ext > slash ? normalized[(ext + 1)..].ToLowerInvariant() : "";
        return Mime.TryGetValue(key, out var m) ? m : "application/octet-stream";
    }

    // An http URL under Domain: host is what precedes the domain, path the decoded path.
    public static bool Split(string raw, out string host, out string path)
    {
        host = path = "";
        var u = GoUrl.Parse(raw);
        if (u == null || u.Scheme != "http") return false;
        var h = u.Hostname.ToLowerInvariant();
        if (!h.EndsWith("." + Domain, StringComparison.Ordinal)) return false;
        // Cuts the domain and its dot, so "x.y.talvelor.localhost" gives host "x.y"; a bare
        // "talvelor.localhost" already failed the check above for lacking the leading dot.
        host = h[..^(Domain.Length + 1)];
        path = u.Path;
        return true;
    }

    public static bool IsShellUrl(string raw) => Split(raw, out _, out _);

    // talvelor://<host>/<path> becomes http://<host>.talvelor.localhost/<path>; a rooted or
    // drive path goes to the local host. A string with no talvelor scheme passes through
    // unchanged.
    public static string ToShellUrl(string raw)
    {
        if (raw.Length < 11 || !raw[..11].Equals("talvelor://", StringComparison.OrdinalIgnoreCase))
            return raw;
        var rest = raw[11..];
        if (rest.StartsWith('/'))
            return "http://" + LocalHost + "." + Domain + rest;
        if (DrivePath().IsMatch(rest))
            return "http://" + LocalHost + "." + Domain + "/" + rest.Replace('\\', '/');
        var i = rest.IndexOfAny(['/', '?', '#']);
        var (host, keep) = i < 0 ? (rest, "/") : (rest[..i], rest[i..]);
        return "http://" + host.ToLowerInvariant() + "." + Domain +
               (keep.StartsWith('/') ? keep : "/" + keep);
    }

    // talvelor://local/<path>          -> partition local,   path /<path>
    // talvelor://<uuid>/<path>         -> partition <uuid>,  path /<path>
    // An empty host is the local partition.
    public static bool SplitTalvelor(string raw, out string host, out string path)
    {
        host = path = "";
        var u = GoUrl.Parse(raw);
        if (u == null || !u.Scheme.Equals("talvelor", StringComparison.OrdinalIgnoreCase)) return false;
        host = u.Host.ToLowerInvariant();
        if (host == "") host = LocalHost;
        path = u.Path;
        return true;
    }

    // The local host maps the path straight to a file path. Any other host must be a
    // single segment, and its files live under <root>/<host>/assets/<host>; a path
    // that would leave that folder resolves to "".
    public static string Resolve(string root, string host, string p)
    {
        if (host == LocalHost)
        {
            // A drive path arrives from the URL as /C:/dir/f.txt, so the leading slash is dropped
            // to leave C:/dir/f.txt.
            if (DrivePath().IsMatch(p) && p.StartsWith('/')) p = p[1..];
            return GoPath.FromSlash(p);
        }
        // The host becomes a folder name in the joins below, so an empty name, a separator, "." or
        // ".." is refused.
        if (host == "" || host.IndexOfAny(['/', '\\']) >= 0 || host is "." or "..") return "";
        var rel = p.TrimStart('/');
        // "" or "docs/" gets index.html and "about" gets about.html; "v1.2/page" already holds a
        // dot, so it is left as is.
        if (rel == "" || rel.EndsWith('/')) rel += "index.html";
        else if (!rel.Contains('.')) rel += ".html";
        var assets = GoPath.Join(root, host, "assets", host);
        var resolved = GoPath.Join(assets, GoPath.FromSlash(rel));
        // Requiring the separator after assets stops a sibling folder whose name merely begins
        // with the same text from passing as inside.
        return resolved != assets && !resolved.StartsWith(assets + GoPath.Separator, StringComparison.Ordinal) ? "" : resolved;
    }

    public static bool ByteRange(string header, long size, out long start, out long end)
    {
        start = end = 0;
        // Only the first range of a list is used, and a zero-size file never yields a range.
        if (header.Length < 6 || !header[..6].Equals("bytes=", StringComparison.OrdinalIgnoreCase) || size <= 0) return false;
        var spec = header[6..].Split(',', 2)[0].Trim();
        var dash = spec.IndexOf('-');
        if (dash < 0) return false;
        var from = spec[..dash]; var to = spec[(dash + 1)..];
        if (from == "")
        {
            if (!ParseInt(to, out var suffix) || suffix <= 0) return false;
            // For size 1000, "bytes=-200" gives 800-999 and "bytes=-5000" is clamped to 0-999.
            start = Math.Max(0, size - suffix); end = size - 1;
            return true;
        }
        if (!ParseInt(from, out var s) || s < 0) return false;
        var e = size - 1;
        if (to != "" && !ParseInt(to, out e)) return false;
        if (s >= size || e < s) return false;
        // For size 1000, "bytes=500-" gives 500-999, "bytes=500-5000" is clamped to 999, and
        // "bytes=1000-" fails because it starts past the end.
        start = s; end = Math.Min(e, size - 1);
        return true;
    }

    private static bool ParseInt(string s, out long value) => long.TryParse(s, NumberStyles.AllowLeadingSign, InvariantCulture, out value);

    public static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        206 => "Partial Content",
        403 => "Forbidden",
        404 => "Not Found",
        416 => "Requested Range Not Satisfiable",
        500 => "Internal Server Error",
        _ => "",
    };

    public static SchemeResponse Serve(string root, string rawUrl, string rangeHeader)
    {
        return Split(rawUrl, out string host, out string p) ? ServePath(root, host, p, rangeHeader) : SchemeResponse.Plain(404);
    }

    public static SchemeResponse ServePath(string root, string host, string p, string rangeHeader)
    {
        var path = Resolve(root, host, p);
        if (path == "") return SchemeResponse.Plain(403);
        FileStream stream;
        try
        {
            if (Directory.Exists(path)) return SchemeResponse.Plain(404);
            // The share flags let other processes keep writing or deleting the file while it is
            // read.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return SchemeResponse.Plain(404);
        }
        using (stream)
        {
            var size = stream.Length;
            var header = new Dictionary<string, string>
            {
                ["Content-Type"] = MimeType(path),
                ["Accept-Ranges"] = "bytes",
            };
            var ranged = ByteRange(rangeHeader, size, out var start, out var end);
            if (rangeHeader != "" && !ranged)
            {
                header["Content-Range"] = "bytes */" + size;
                return new SchemeResponse(416, header, []);
            }
            // For an empty file end becomes -1, but the size check below keeps the body empty.
            if (!ranged) { start = 0; end = size - 1; }

            var body = Array.Empty<byte>();
            if (size > 0)
            {
                body = new byte[end - start + 1];
                // A file that shrank after Length was read makes ReadExactly throw
                // EndOfStreamException, an IOException, so it answers 500.
                try { stream.Position = start; stream.ReadExactly(body); }
                catch (IOException) { return SchemeResponse.Plain(500); }
            }
            header["Content-Length"] = body.Length.ToString(InvariantCulture);
            var st = 200;
            if (ranged) { st = 206; header["Content-Range"] = $"bytes {start}-{end}/{size}"; }
            return new SchemeResponse(st, header, body);
        }
    }
}
