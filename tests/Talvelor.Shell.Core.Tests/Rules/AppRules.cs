using System.Text;
using System.Xml.Linq;
using Talvelor.Shell.Core.App;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public class AppRules
{
    // the payload a second instance sends, padded with newlines to size; links joined by |
    [Theory]
    [InlineData("talvelor://a\nhttp://b\nTALVELOR://c", 0, "talvelor://a|TALVELOR://c")]
    [InlineData("", 0, "")]
    [InlineData("talvelor://a", DeepLinks.CopyDataLimit - 1, "talvelor://a")]
    [InlineData("talvelor://a", DeepLinks.CopyDataLimit, "")]
    public void DeepLinks_Received(string text, int size, string links)
    {
        var payload = DeepLinks.Payload(text.Split('\n')).ToList();
        while (payload.Count < size) payload.Add((byte)'\n');
        Assert.Equal(links, string.Join("|", DeepLinks.Received(payload.ToArray())));
    }

    // actions as "id:title,..."; lines joined by |, null for no toast; buttons as "id:content|..."
    [Theory]
    [InlineData("T", "B", "", "a:A", "T|B", "")]
    [InlineData("Hi", "", "t", "", "Hi", "")]
    [InlineData("\u0001", "", "t", "", null, "")]
    [InlineData("T\u0007", "B\U0001F600", "a&b=c", "a:A,:X,y:,default:D,a:A2,b:B,c:C,d:D", "T|B\U0001F600", "a:A|b:B|c:C")]
    public void Toasts_XmlCarriesLinesAndButtons(string title, string body, string tag, string actions,
        string? lines, string buttons)
    {
        // In the long row, these actions drop out: one with an empty id, one with an empty title,
        // the id default, the repeated a (A2 loses to the first A), and d after three buttons.
        var list = actions == "" ? [] : actions.Split(',').Select(p => p.Split(':'))
            .Select(p => new NotifyAction { Id = p[0], Title = p[1] }).ToList();
        var xml = Toasts.Xml(title, body, tag, list);
        if (lines is null) { Assert.Null(xml); return; }

        var toast = XElement.Parse(xml!);
        Assert.Equal(lines, string.Join("|", toast.Descendants("text").Select(t => t.Value)));
        var launch = (string?)toast.Attribute("launch");
        // Without a tag the toast carries no launch arguments; with one, launch decodes to the tag
        // and the action default.
        if (tag == "") Assert.Null(launch);
        else Assert.Equal((tag, "default"), Toasts.Clicked(launch));
        Assert.Equal(buttons, string.Join("|", toast.Descendants("action").Select(a =>
        {
            // Each button's arguments decode back to the same tag, even when the tag holds & and
            // =, so a click can be matched to its toast.
            var (clickedTag, id) = Toasts.Clicked((string?)a.Attribute("arguments"));
            Assert.Equal(tag, clickedTag);
            return id + ":" + (string?)a.Attribute("content");
        })));
    }

    // a click's arguments back to "tag|action"; "tag" cases give a tag of that length
    [Theory]
    [InlineData("click", null, "|default")]
    [InlineData("click", "tag=t&action=", "t|default")]
    [InlineData("click", "junk&tag=1&x=y&tag=a%3Db&action=go", "a=b|go")]
    [InlineData("tag", "64", "same")]
    [InlineData("tag", "65", "digest")]
    public void Toasts_ClickedAndWindowsTag(string kind, string? input, string expected)
    {
        if (kind == "click")
        {
            // Clicked takes the last tag, percent-decoded (a%3Db to a=b), and ignores a piece
            // without =, other keys and a null input. A missing or empty action becomes default.
            var (tag, action) = Toasts.Clicked(input);
            Assert.Equal(expected, tag + "|" + action);
            return;
        }
        // A tag of 64 characters passes unchanged. At 65 it becomes a sha256: form exactly
        // TagLimit long, and one added character gives a different one.
        var raw = new string('x', int.Parse(input!));
        var windows = Toasts.WindowsTag(raw);
        if (expected == "same") { Assert.Equal(raw, windows); return; }
        Assert.StartsWith("sha256:", windows);
        Assert.Equal(Toasts.TagLimit, windows.Length);
        Assert.NotEqual(windows, Toasts.WindowsTag(raw + "y"));
    }

    // 1-based commands over [a, separator, folder{b, c}, d, e with no children]
    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "a")]
    [InlineData(2, "")]
    [InlineData(3, "")]
    [InlineData(7, "e")]
    [InlineData(8, "")]
    public void TrayMenu_Chosen(int command, string id)
    {
        // Every node takes a number in order, separators and children included, so e is 7. The
        // separator (2), the folder with children (3), 0 and 8 choose nothing; an empty Children
        // list leaves e an ordinary item.
        List<TrayItem> items =
        [
            new() { Id = "a" },
            new() { Id = "s", Separator = true },
            new() { Id = "f", Children = [new() { Id = "b" }, new() { Id = "c" }] },
            new() { Id = "d", Badge = true },
            new() { Id = "e", Children = [] },
        ];
        Assert.Equal(id, TrayMenu.Chosen(command, items));
    }

    // shown at 5000 ms; gone at goneAt; a click then answers for clicked, and only once
    [Theory]
    [InlineData("t", 5999, "t")]
    [InlineData("t", 6000, "")]
    [InlineData(null, 5400, "")]
    public void BalloonTags_GraceAndOneClick(string? tag, long goneAt, string clicked)
    {
        var tags = new BalloonTags();
        // Shown at 5000, a Gone at 5999 still lets the click count and 6000 does not; a null tag
        // is never answered.
        tags.Shown(tag, 5000);
        tags.Gone(goneAt);
        Assert.Equal(clicked != "", tags.Shows(tag ?? ""));
        Assert.Equal(clicked, tags.Clicked());
        Assert.Equal("", tags.Clicked());
    }

    [Theory]
    [InlineData("C:/b/x.exe", true)]          // quoted command, slashes normalised
    [InlineData("C:\\c\\y.exe", false)]       // http and https from two clients
    [InlineData("C:\\d e\\z.exe", true)]      // unclosed quote
    [InlineData("C:\\f\\v.exe", true)]        // path cut at the first .exe
    [InlineData("w --flag", true)]            // no .exe: the whole command
    [InlineData(" ", false)]
    public void Browsers_IsBrowser(string exe, bool browser)
    {
        // Protocols compare without regard to case, as does the path cut from the command. A blank
        // exe matches nothing, not even the blank command.
        BrowserClient[] clients =
        [
            new("\"C:\\b\\x.exe\" --single %1", ["http", "https"]),
            new("C:\\c\\y.exe %1", ["HTTP"]),
            new("C:\\c\\y.exe", ["https"]),
            new("\"C:\\d e\\z.exe", ["http", "HTTPS"]),
            new("C:\\f\\v.EXE.exe -url %1", ["http", "https"]),
            new("w --flag", ["http", "https"]),
            new("  ", ["http", "https"]),
        ];
        Assert.Equal(browser, Browsers.IsBrowser(exe, clients));
    }

    // a field check's value, or "!" and part of its refusal; {tmp} is the temp folder, {n} n x's;
    // "free" takes "existing,...|replace" and gives the free shortcut's file name
    [Theory]
    [InlineData("name", "{120}", "{120}")]
    [InlineData("name", "{121}", "!longer than 120")]
    [InlineData("name", " ", "!name is empty")]
    [InlineData("name", "a:b", "!can't have")]
    [InlineData("name", "a\tb", "!can't have")]
    [InlineData("name", "App.", "!ends with a dot")]
    [InlineData("name", "con .txt", "!device")]
    [InlineData("text", null, "")]
    [InlineData("required", "  ", "!is empty")]
    [InlineData("text", " @res ", "\u200B@res")]
    [InlineData("text", "a\nb", "!control")]
    [InlineData("text", "{261}", "!longer than 260")]
    [InlineData("args", "talvelor://installed-app/0123456789abcdef", "talvelor://installed-app/0123456789abcdef")]
    [InlineData("args", "talvelor://installed-app/0123456789abcdef/uninstall", "talvelor://installed-app/0123456789abcdef/uninstall")]
    [InlineData("args", "talvelor://installed-app/0123456789abcdef\n", "!link")]
    [InlineData("appId", "com.alroria.talvelor.app.0123456789abcdef", "com.alroria.talvelor.app.0123456789abcdef")]
    [InlineData("appId", "com.alroria.talvelor.app.0123456789abcde", "!installed app's id")]
    [InlineData("icon", "{tmp}a.ICO", "{tmp}a.ICO")]
    [InlineData("icon", "{tmp}a.png", "!not an .ico")]
    [InlineData("icon", "a.ico", "!not an .ico")]
    [InlineData("icon", "//srv/share/a.ico", "!not an .ico")]
    [InlineData("icon", "{tmp}a\"b.ico", "!not an .ico")]
    [InlineData("icon", "{tmp}missing.ico", "!does not exist")]
    [InlineData("replace", "", "")]
    [InlineData("replace", " ", "!not a shortcut")]
    [InlineData("replace", "{tmp}x.lnk", "{tmp}x.lnk")]
    [InlineData("replace", "{tmp}x.txt", "!not a shortcut")]
    [InlineData("free", "", "App.lnk")]
    [InlineData("free", "App.lnk", "App (2).lnk")]
    [InlineData("free", "App.lnk,App (2).lnk|App.lnk", "App.lnk")]
    public void InstalledApps_FieldChecks(string kind, string? value, string expected)
    {
        var tmp = Path.GetTempPath();
        // {n} becomes n x's. {tmp} also starts with { but fails int.TryParse, so it falls through
        // to the replace. Expected values go through the same expansion.
        string? Expand(string? s) => s is null ? null
            : s.StartsWith('{') && int.TryParse(s[1..^1], out var n) ? new string('x', n) : s.Replace("{tmp}", tmp);
        value = Expand(value);
        // A name is up to 120 characters, with no : or tab, no trailing dot, and no device name
        // even with a space before the extension. Text is trimmed, up to 260 characters, with no
        // control characters; null reads as empty, and a leading @ gets a zero-width space in
        // front. An appId needs 16 characters after the prefix, and 15 are refused. An icon must
        // be an absolute local .ico in any case, without quotes, that exists.
        Func<string?> check = kind switch
        {
            "name" => () => InstalledApps.Name(value, "name"),
            "text" => () => InstalledApps.Text(value, "text"),
            "required" => () => InstalledApps.Text(value, "text", required: true),
            "args" => () => InstalledApps.Args(value),
            "appId" => () => InstalledApps.AppId(value, "appId"),
            "icon" => () => InstalledApps.Icon(value, p => !p.Contains("missing"), "icon"),
            "replace" => () => InstalledApps.Replace(value) ?? "",
            _ => () =>
            {
                var parts = value!.Split('|');
                var existing = parts[0].Split(',').Select(n => Path.Combine(tmp, n)).ToHashSet();
                var replace = parts.Length > 1 ? Path.Combine(tmp, parts[1]) : "";
                // existing.Contains is the taken test: App.lnk taken gives App (2).lnk, but a
                // taken path equal to replace counts as free.
                return Path.GetFileName(InstalledApps.FreePath(tmp, "App", replace, existing.Contains));
            },
        };
        // A ! row expects a ShellException whose message holds the rest of the text.
        if (expected.StartsWith('!'))
            Assert.Contains(expected[1..], Assert.Throws<ShellException>(() => check()).Message);
        else
            Assert.Equal(Expand(expected), check());
    }
}
