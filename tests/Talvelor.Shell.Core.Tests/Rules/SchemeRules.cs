using System.Text;
using Talvelor.Shell.Core.Scheme;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public sealed class SchemeRules : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "testsC-scheme-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    // scheme null means the reference is refused
    [Theory]
    [InlineData("http://u@h:80/a%20b?q=1#f", "http", "h:80", "h", "/a b", "", "q=1")]
    [InlineData("mailto:x@y?s=1", "mailto", "", "", "", "x@y", "s=1")]
    [InlineData("HTTP://H/", "http", "H", "H", "/", "", "")]
    [InlineData("1x:y", "", "", "", "1x:y", "", "")]
    [InlineData("http://[::1]:8080/p", "http", "[::1]:8080", "::1", "/p", "", "")]
    [InlineData("http://nas:445", "http", "nas:445", "nas", "", "", "")]
    [InlineData("http:///x", "http", "", "", "/x", "", "")]
    [InlineData("///x", "", "", "", "///x", "", "")]
    [InlineData(":x", null, "", "", "", "", "")]
    [InlineData("http://h:8a/", null, "", "", "", "", "")]
    [InlineData("http://[::1/p", null, "", "", "", "", "")]
    [InlineData("a\tb", null, "", "", "", "", "")]
    [InlineData("/p%zz", null, "", "", "", "", "")]
    [InlineData("/p%4", null, "", "", "", "", "")]
    public void GoUrl_Parse(string raw, string? scheme, string host, string hostname, string path, string opaque, string query)
    {
        // The scheme is lower-cased but the host keeps its case. User info is left out of Host,
        // brackets out of Hostname, and the path is percent-decoded. A scheme must start with a
        // letter, so 1x:y is all path. Refused: an empty scheme, a non-numeric port, an unclosed
        // bracket, a control character, and a bad or short percent escape.
        var url = GoUrl.Parse(raw);
        if (scheme is null) { Assert.Null(url); return; }
        Assert.NotNull(url);
        Assert.Equal((scheme, host, hostname, path, opaque, query),
            (url.Scheme, url.Host, url.Hostname, url.Path, url.Opaque, url.RawQuery));
    }

    // join takes |-separated elements
    [Theory]
    [InlineData("clean", "", ".")]
    [InlineData("clean", "a//./b/", "a/b")]
    [InlineData("clean", "/../a", "/a")]
    [InlineData("clean", "a/../../b", "../b")]
    [InlineData("join", "|a|../b", "b")]
    [InlineData("join", "|", "")]
    [InlineData("dir", "a", ".")]
    [InlineData("dir", "/a/b", "/a")]
    [InlineData("base", "", ".")]
    [InlineData("base", "a/b/", "b")]
    [InlineData("base", "///", "/")]
    public void GoPath_Rules(string op, string input, string expected)
    {
        // Inputs and expected paths both pass through FromSlash, so the rows hold with either
        // separator.
        input = GoPath.FromSlash(input);
        // Join skips empty elements and gives an empty string when all are empty. Clean of nothing
        // is ., and .. above the root is dropped but kept at the front of a relative path.
        var actual = op switch
        {
            "clean" => GoPath.Clean(input),
            "join" => GoPath.Join(input.Split('|')),
            "dir" => GoPath.Dir(input),
            _ => GoPath.Base(input),
        };
        Assert.Equal(GoPath.FromSlash(expected), actual);
    }

    // reader: FileReaderOrigin(a page, b opened, c "yes" when allowed);
    // sandbox: the CSP after SandboxLocalDocument(a url, b content type, c opened) on "default-src x";
    // control: ControlAnswer(a body, b reader) as status|allow-origin|body
    [Theory]
    [InlineData("reader", "DATA:x", "DATA:x", "no", "null")]
    [InlineData("reader", "data:text/html,x", "data:text/html,y", "yes", "")]
    [InlineData("reader", "HTTPS://App.Example:8/p", "", "yes", "https://app.example:8")]
    [InlineData("reader", "https://app.example/p", "", "no", "")]
    [InlineData("sandbox", "http://local.talvelor.localhost/s1/x.html", "Text/HTML; charset=utf-8", "", "sandbox")]
    [InlineData("sandbox", "http://local.talvelor.localhost/s1/x.svg", "image/svg+xml", "talvelor:///s2/x.svg", "sandbox")]
    [InlineData("sandbox", "http://local.talvelor.localhost/s1/x.html", "text/html", "talvelor:///S1/x.html", "default-src x")]
    [InlineData("sandbox", "http://local.talvelor.localhost/s1/x.png", "image/png", "", "default-src x")]
    [InlineData("sandbox", "http://app.talvelor.localhost/x.html", "text/html", "", "default-src x")]
    [InlineData("sandbox", "http://local.talvelor.localhost/s1/x.html", null, "", "default-src x")]
    [InlineData("control", "{\"a\":1}", "https://x", "", "200|https://x|{\"a\":1}")]
    [InlineData("control", null, "https://x", "", "404||null")]
    [InlineData("control", "{}", "", "", "404||null")]
    public void OriginPolicy_Rules(string kind, string? a, string? b, string c, string expected)
    {
        if (kind == "reader")
        {
            // A data page opened as itself gets null, and an allowed data page opened elsewhere
            // gets empty. An allowed https page gets its origin lower-cased with the port; a
            // refused one gets empty.
            Assert.Equal(expected, OriginPolicy.FileReaderOrigin(a!, b!, _ => c == "yes"));
            return;
        }
        if (kind == "sandbox")
        {
            var header = new Dictionary<string, string> { ["Content-Security-Policy"] = "default-src x" };
            if (b is not null) header["Content-Type"] = b;
            // Only HTML or SVG from the local host gets sandbox, matched regardless of case and
            // parameters. It doesn't when the opened talvelor address names the same file, and S1
            // against s1 still counts as the same. A missing Content-Type keeps the policy.
            var res = OriginPolicy.SandboxLocalDocument(new SchemeResponse(200, header, []), a!, c);
            Assert.Equal(expected, res.Header["Content-Security-Policy"]);
            return;
        }
        // Only a body together with a non-empty reader origin gives 200 with that origin allowed.
        // Otherwise the answer is 404 with the body null and no allow header.
        var answer = OriginPolicy.ControlAnswer(a, b!);
        Assert.Equal(expected, $"{answer.Status}|{answer.Header.GetValueOrDefault("Access-Control-Allow-Origin")}|{Encoding.UTF8.GetString(answer.Body)}");
    }

    [Theory]
    [InlineData(@"\\nas\share", true)]
    [InlineData(@"\\nas@SSL@8080\s", true)]
    [InlineData(@"\\NAS.Local.\s", true)]
    [InlineData(@"\\files.corp.example\s", true)]     // from the network's suffixes
    [InlineData(@"\\corp.example\s", true)]
    [InlineData(@"\\xcorp.example\s", false)]
    [InlineData(@"\\näs\s", false)]
    [InlineData(@"\\1234\s", false)]
    [InlineData(@"\\nas@99999999\s", false)]
    [InlineData(@"\\10.0.0.2\s", true)]
    [InlineData(@"\\172.31.0.1\s", true)]
    [InlineData(@"\\172.32.0.1\s", false)]
    [InlineData(@"\\192.168.1.5\s", true)]
    [InlineData(@"\\169.254.0.9\s", true)]
    [InlineData(@"\\100.64.0.1\s", true)]
    [InlineData(@"\\100.128.0.1\s", false)]
    [InlineData(@"\\127.0.0.1\s", true)]
    [InlineData(@"\\fd00::1\s", true)]
    [InlineData(@"\\fe80::1\s", true)]
    [InlineData(@"\\::ffff:192.168.0.1\s", true)]
    [InlineData(@"\\2001:db8::1\s", false)]
    [InlineData(@"\\nas", false)]
    [InlineData(@"\\nas\\share", false)]
    [InlineData(@"\\nas\IPC$", false)]
    [InlineData(@"\\nas\PIPE\x", false)]
    [InlineData(@"\\nas\MailSlot", false)]
    [InlineData(@"\\nas\share\..\x", false)]
    [InlineData(@"C:\share", false)]
    public void LocalShares_Allowed(string path, bool allowed)
    {
        Assert.Equal(allowed, LocalShares.Allowed(path, () => ["corp.example.", null!, " "]));
    }

    // shell: ToShellUrl; split: Split as host|path ("-" when not one); talvelor: SplitTalvelor;
    // resolve: Resolve("/r", host, path) from "host|path"
    [Theory]
    [InlineData("shell", "talvelor://Foo/a?b#c", "http://foo.talvelor.localhost/a?b#c")]
    [InlineData("shell", "talvelor://abc", "http://abc.talvelor.localhost/")]
    [InlineData("shell", "TALVELOR://abc?x", "http://abc.talvelor.localhost/?x")]
    [InlineData("shell", "talvelor:///s/x.html", "http://local.talvelor.localhost/s/x.html")]
    [InlineData("shell", "talvelor://C:\\x\\y.txt", "http://local.talvelor.localhost/C:/x/y.txt")]
    [InlineData("shell", "https://x/", "https://x/")]
    [InlineData("split", "http://App.talvelor.localhost/a%20b", "app|/a b")]
    [InlineData("split", "https://app.talvelor.localhost/a", "-")]
    [InlineData("split", "http://talvelor.localhost/a", "-")]
    [InlineData("talvelor", "talvelor:///C:/x", "local|/C:/x")]
    [InlineData("talvelor", "Talvelor://UUID-1/p", "uuid-1|/p")]
    [InlineData("talvelor", "http://x/", "-")]
    [InlineData("resolve", "app|/", "/r/app/assets/app/index.html")]
    [InlineData("resolve", "app|/dir/", "/r/app/assets/app/dir/index.html")]
    [InlineData("resolve", "app|/page", "/r/app/assets/app/page.html")]
    [InlineData("resolve", "app|/x.js", "/r/app/assets/app/x.js")]
    [InlineData("resolve", "app|/../app2/x.js", "")]
    [InlineData("resolve", "..|/x", "")]
    [InlineData("resolve", "a\\b|/x", "")]
    [InlineData("resolve", "|/x", "")]
    [InlineData("resolve", "local|/C:/x/y", "C:/x/y")]
    [InlineData("resolve", "local|/home/x", "/home/x")]
    public void ShellScheme_Addresses(string kind, string input, string expected)
    {
        string host, path;
        // ToShellUrl lower-cases the host and adds / to an empty path; an empty host or a drive
        // path goes to local, with slashes. Split takes http only, under a subdomain, and decodes
        // the path. Resolve maps / and a trailing / to index.html and a page without an extension
        // to .html. It gives empty for anything leaving the app folder, or for a host that is
        // empty, .. or holds a backslash. The local host returns the path itself, minus the slash
        // before a drive.
        var actual = kind switch
        {
            "shell" => ShellScheme.ToShellUrl(input),
            "split" => ShellScheme.Split(input, out host, out path) ? host + "|" + path : "-",
            "talvelor" => ShellScheme.SplitTalvelor(input, out host, out path) ? host + "|" + path : "-",
            _ => ShellScheme.Resolve(GoPath.FromSlash("/r"), input.Split('|')[0], input.Split('|')[1]),
        };
        Assert.Equal(kind == "resolve" ? GoPath.FromSlash(expected) : expected, actual);
    }

    // app's assets hold index.html ("0123456789"), Up.JS, empty.bin, v1.0/data and a folder d.x
    [Theory]
    [InlineData("/", "", 200, null, "0123456789", "text/html")]
    [InlineData("/index", "bytes=2-4", 206, "bytes 2-4/10", "234", "text/html")]
    [InlineData("/index", "bytes=-3", 206, "bytes 7-9/10", "789", "text/html")]
    [InlineData("/index", "bytes=-30", 206, "bytes 0-9/10", "0123456789", "text/html")]
    [InlineData("/index", "bytes=8-", 206, "bytes 8-9/10", "89", "text/html")]
    [InlineData("/index", "BYTES=5-200, 0-1", 206, "bytes 5-9/10", "56789", "text/html")]
    [InlineData("/index", "bytes=10-", 416, "bytes */10", "", "text/html")]
    [InlineData("/index", "bytes=5-4", 416, "bytes */10", "", "text/html")]
    [InlineData("/index", "bytes=-0", 416, "bytes */10", "", "text/html")]
    [InlineData("/index", "items=0-1", 416, "bytes */10", "", "text/html")]
    [InlineData("/empty.bin", "", 200, null, "", "application/octet-stream")]
    [InlineData("/empty.bin", "bytes=0-", 416, "bytes */0", "", "application/octet-stream")]
    [InlineData("/v1.0/data", "", 200, null, "d", "application/octet-stream")]
    [InlineData("/missing.js", "", 404, null, "Not Found", "text/plain; charset=utf-8")]
    [InlineData("/d.x", "", 404, null, "Not Found", "text/plain; charset=utf-8")]
    [InlineData("/../../x.js", "", 403, null, "Forbidden", "text/plain; charset=utf-8")]
    public void ShellScheme_Serve(string path, string range, int status, string? contentRange, string body, string type)
    {
        var assets = Path.Combine(root, "app", "assets", "app");
        Directory.CreateDirectory(Path.Combine(assets, "d.x"));
        Directory.CreateDirectory(Path.Combine(assets, "v1.0"));
        File.WriteAllText(Path.Combine(assets, "index.html"), "0123456789");
        File.WriteAllText(Path.Combine(assets, "Up.JS"), "js");
        File.WriteAllText(Path.Combine(assets, "empty.bin"), "");
        File.WriteAllText(Path.Combine(assets, "v1.0", "data"), "d");

        var res = ShellScheme.Serve(root, "http://app.talvelor.localhost" + path, range);
        Assert.Equal(status, res.Status);
        Assert.Equal(contentRange, res.Header.GetValueOrDefault("Content-Range"));
        Assert.Equal(body, Encoding.UTF8.GetString(res.Body));
        Assert.Equal(type, res.Header["Content-Type"]);
    }
}
