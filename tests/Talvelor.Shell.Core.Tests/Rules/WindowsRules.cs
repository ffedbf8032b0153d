using System.Globalization;
using Talvelor.Shell.Core.Windows;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

/// <summary>
/// The cases in these theories act as the specification of the Windows policies, so changing an
/// expected value changes a rule.
/// </summary>
public class WindowsRules
{
    private const string Remote = "http://talvelor_remote.talvelor.localhost";
    private const string App = "http://app.talvelor.localhost";

    [Theory]
    [InlineData("TALVELOR://x", "", "", Navigation.Link)]
    [InlineData("about:blank", "", "", Navigation.Allow)]
    [InlineData("data:text/html,x", "", "", Navigation.Allow)]
    [InlineData("http://app.talvelor.localhost/x", "", "", Navigation.Allow)]
    [InlineData("http://local.talvelor.localhost/s1/x.html", "", "talvelor:///S1/x.html", Navigation.Allow)]
    [InlineData("http://local.talvelor.localhost/s1/x.html", "", "talvelor:///s2/x.html", Navigation.Block)]
    [InlineData("http://local.talvelor.localhost/s1/x.html", "", "", Navigation.Block)]
    [InlineData("http://shell.talvelor.localhost/x", "", "", Navigation.Block)]
    [InlineData("https://site.com/a", "https://site.com", "", Navigation.Allow)]
    [InlineData("https://other.com/", "https://site.com", "", Navigation.External)]
    [InlineData("HTTPS://x.com/", "", "", Navigation.External)]
    [InlineData("http://talvelor_remote.talvelor.localhost/x", "", "", Navigation.Block)]
    [InlineData("http://127.0.0.1:3001/x", "http://127.0.0.1:3001", "", Navigation.Block)]
    [InlineData("about:srcdoc", "", "", Navigation.Block)]
    public void NavigationPolicy_Decide(string raw, string origin, string opened, Navigation expected)
    {
        // A page on the given origin is allowed and any other https page goes External. Loopback
        // is blocked even when it is the origin.
        Assert.Equal(expected, NavigationPolicy.Decide(raw, origin, opened));
    }

    /// <summary>
    /// A null source blocks even on reload. Only a link leads to the confirm outcomes:
    /// ConfirmLeaveFrame when the frame has a page, Confirm when from is empty. Moves between
    /// about:, data: and blob: stay, whatever the scheme's case.
    /// </summary>
    [Theory]
    [InlineData(null, "http://local.talvelor.localhost/x", false, true, FrameNavigation.Block)]
    [InlineData("https://a.com/", "https://a.com/", false, true, FrameNavigation.Stay)]
    [InlineData("https://a.com/", "https://b.com/", false, false, FrameNavigation.Tell)]
    [InlineData("about:srcdoc", "https://b.com/", false, false, FrameNavigation.Block)]
    [InlineData("data:x", "about:blank", false, false, FrameNavigation.Stay)]
    [InlineData("BLOB:https://a/x", "data:y", false, false, FrameNavigation.Stay)]
    [InlineData("https://a.com/", "http://127.0.0.1:3000/", false, false, FrameNavigation.Block)]
    [InlineData("https://a.com/", "talvelor://x", true, false, FrameNavigation.Link)]
    [InlineData("https://a.com/", "https://b.com/", true, false, FrameNavigation.ConfirmLeaveFrame)]
    [InlineData("", "https://b.com/", true, false, FrameNavigation.Confirm)]
    [InlineData("https://a.com/", "about:blank", true, false, FrameNavigation.Stay)]
    public void FramedPagePolicy_Frame(string? from, string to, bool link, bool reload, FrameNavigation expected)
    {
        Assert.Equal(expected, FramedPagePolicy.Frame(from, to, link, reload, ""));
    }

    // framing: RefusesFraming(a CSP, b X-Frame-Options; null for none) as "True"/"False";
    // download: Download(a) as "key=value", "-" for null;
    // path: the file name DownloadPath gives a, with existing b and running c (comma lists)
    [Theory]
    [InlineData("framing", "frame-ancestors *", "DENY", "False")]
    [InlineData("framing", "default-src *; FRAME-ANCESTORS", null, "True")]
    [InlineData("framing", "frame-ancestors *, frame-ancestors 'none'", null, "True")]
    [InlineData("framing", "default-src 'self'", "deny", "True")]
    [InlineData("framing", null, "SAMEORIGIN", "True")]
    [InlineData("framing", null, "ALLOW-FROM https://x", "False")]
    [InlineData("download", "https://a.com/f.zip", null, "url=https://a.com/f.zip")]
    [InlineData("download", "BLOB:https://a.com/uuid", null, "from=https://a.com/uuid")]
    [InlineData("download", "blob:null/uuid", null, "-")]
    [InlineData("download", "http://app.talvelor.localhost/f", null, "-")]
    [InlineData("download", "data:x", null, "-")]
    [InlineData("path", "report.pdf", "", "report.pdf")]
    [InlineData("path", "report.pdf", "report.pdf", "report (1).pdf")]
    [InlineData("path", "report.pdf", "report.pdf|report (1).pdf", "report (2).pdf")]
    public void FramedPagePolicy_FramingAndDownloads(string kind, string? a, string? b, string expected)
    {
        if (kind == "framing")
        {
            // Content-Type is included so the framing headers have to be picked out from others.
            // The names are spelled in mixed case, so the lookup must ignore case.
            var headers = new List<KeyValuePair<string, string>> { new("Content-Type", "text/html") };
            // A frame-ancestors directive is expected to decide over X-Frame-Options. An empty
            // list, or any 'none' among comma-joined policies, refuses. default-src has no say,
            // and ALLOW-FROM counts as no refusal.
            if (a is not null) headers.Add(new("content-security-policy", a));
            if (b is not null) headers.Add(new("X-FRAME-OPTIONS", b));
            Assert.Equal(expected, FramedPagePolicy.RefusesFraming(headers).ToString());
            return;
        }
        if (kind == "download")
        {
            // A blob URL reports its inner URL as from. blob:null, app-host and data: URLs give no
            // download event.
            var ev = FramedPagePolicy.Download(a!);
            // The kind entry is left out so that only the URL fields are compared.
            Assert.Equal(expected, ev is null ? "-" : string.Join(",", ev.Where(kv => kv.Key != "kind").Select(kv => kv.Key + "=" + kv.Value)));
            return;
        }
        var folder = Path.GetTempPath();
        // Before the first '|' is a comma list of existing names. Each later '|' part is one name
        // a running download holds, and it counts as taken too: with report (1).pdf running, the
        // result is report (2).pdf.
        var names = b!.Split('|');
        // Existence is answered from this set, not the disk, so the temp folder only supplies full
        // paths to compare.
        var exists = names[0].Split(',').Select(n => Path.Combine(folder, n)).ToHashSet();
        var running = names.Skip(1).Select(n => Path.Combine(folder, n)).ToHashSet();
        Assert.Equal(Path.Combine(folder, expected), FramedPagePolicy.DownloadPath(folder, a!, running, exists.Contains));
    }

    /// <summary>
    /// Remote origins and remote referers are refused. Loopback depends on the port (3005 refused,
    /// 3010 allowed). The app host is allowed only when holds is set and the origin matches page,
    /// ignoring case, surrounding spaces, path and query. When no origin is sent, the referer's
    /// origin is used instead.
    /// </summary>
    [Theory]
    [InlineData(Remote, null, "", false, false)]
    [InlineData(null, Remote + "/p", "", false, false)]
    [InlineData("http://127.0.0.1:3005", null, "", false, false)]
    [InlineData("http://127.0.0.1:3010", null, "", false, true)]
    [InlineData(" HTTP://APP.talvelor.localhost ", null, App, true, true)]
    [InlineData(null, App + "/x?y", " HTTP://App.talvelor.localhost ", true, true)]
    [InlineData("http://other.talvelor.localhost", null, App, true, false)]
    [InlineData(App, null, "", true, false)]
    public void RemotePagePolicy_LocalRequestAllowed(string? origin, string? referer, string page, bool holds, bool allowed)
    {
        Assert.Equal(allowed, RemotePagePolicy.LocalRequestAllowed(origin, referer, page, holds));
    }

    /// <summary>
    /// A remote source, or inRemote true, counts as remote whatever holds says; inRemote false does
    /// not. When inRemote is null, only a subframe whose page holds counts.
    /// </summary>
    [Theory]
    [InlineData(Remote + "/p", true, false, false, true)]
    [InlineData("https://a/", true, true, false, true)]
    [InlineData("https://a/", false, false, true, false)]
    [InlineData("https://a/", true, null, true, false)]
    [InlineData("https://a/", false, null, true, true)]
    [InlineData(null, true, null, false, false)]
    public void RemotePagePolicy_PopupFromRemote(string? source, bool mainFrame, bool? inRemote, bool holds, bool remote)
    {
        Assert.Equal(remote, RemotePagePolicy.PopupFromRemote(source, mainFrame, inRemote, holds));
    }

    // five opens at 0..4 ms already allowed
    [Theory]
    [InlineData(29_999, false, 5)]
    [InlineData(30_000, true, 5)]
    public void RemotePagePolicy_AllowsOpen(long now, bool allowed, int kept)
    {
        // The list is changed in place. At 30,000 the open at 0 has aged out, so it is dropped and
        // now is added, keeping five. At 29,999 nothing ages out, and the sixth open is refused
        // and not recorded.
        var opens = new List<long> { 0, 1, 2, 3, 4 };
        Assert.Equal(allowed, RemotePagePolicy.AllowsOpen(opens, now));
        Assert.Equal(kept, opens.Count);
        Assert.Equal(allowed, opens.Contains(now));
    }

    // "null" when the policy has no say
    [Theory]
    [InlineData(App + "/p.html?host=a+b", "http://APP.talvelor.localhost/p?host=a%20b", false, false, true, false, "Stay")]
    [InlineData(App + "/p.html?host=a+b", App + "/p/?host=a+b&host=x", false, false, true, false, "Stay")]
    [InlineData(App + "/p.html?host=a+b", App + "/p?host", false, false, true, false, "Block")]
    [InlineData(App + "/p", App + "/p?host", false, false, true, false, "Block")]
    [InlineData(App + "/p", "https://app.talvelor.localhost/p", false, false, true, false, "Block")]
    [InlineData(App + "/a", App + "/a.html/", false, false, true, false, "Block")]
    [InlineData(App + "/p", App + "/q", false, true, true, false, "Stay")]
    [InlineData(App + "/p", "https://b.com/", true, false, true, false, "External")]
    [InlineData(App + "/p", "talvelor://x", true, false, true, false, "Block")]
    [InlineData(App + "/p", "https://b.com/", false, false, true, false, "Block")]
    [InlineData("https://a/", "https://b/", true, false, false, false, "null")]
    [InlineData("https://a/", "mailto:x", true, false, false, true, "External")]
    [InlineData("https://a/", "file:///x", true, false, false, true, "Block")]
    [InlineData("https://a/", "https://b/", false, true, false, true, "Stay")]
    [InlineData("data:x", "https://b/", false, false, false, true, "Block")]
    [InlineData("data:x", "about:blank", false, false, false, true, "Allow")]
    [InlineData("https://a/", "Talvelor://x", false, false, false, true, "Block")]
    [InlineData("https://a/", "https://b/", false, false, false, true, "Allow")]
    public void RemotePagePolicy_Frame(string from, string to, bool link, bool reload, bool pageFrame, bool inside, string expected)
    {
        Assert.Equal(expected, RemotePagePolicy.Frame(from, to, link, reload, pageFrame, inside)?.ToString() ?? "null");
    }

    // area: SnapshotArea of "x,y,w,h" on a 100x50 image; outcome: Outcome(answer) as k=v pairs;
    // png: PngSize of hex bytes; frame: ChildFrame(tree, "side"); wait: Wait(ms); name: IsName;
    // expr: whether Expression takes the comma-separated argument names; "-" for null
    [Theory]
    [InlineData("area", "10.4,5,20.2,10", "10,5,21,10")]
    [InlineData("area", "-5,-5,20,20", "0,0,15,15")]
    [InlineData("area", "90,40,30,30", "90,40,10,10")]
    [InlineData("area", "100,0,5,5", "-")]
    [InlineData("area", "0,0,0,5", "-")]
    [InlineData("area", "NaN,0,5,5", "-")]
    [InlineData("area", "0,0,Infinity,5", "-")]
    [InlineData("outcome", """{"result":{"value":{"ok":true,"value":"hi"}}}""", "ok=True,value=hi")]
    [InlineData("outcome", """{"result":{"value":{"ok":true,"value":5}}}""", "ok=True,value=")]
    [InlineData("outcome", """{"result":{"value":{"ok":1,"message":"m"}}}""", "ok=False,error=script_failed,message=m")]
    [InlineData("outcome", """{"result":{"value":"x"}}""", "ok=False,error=script_failed")]
    [InlineData("outcome", """{"exceptionDetails":{"text":"Uncaught","exception":{"description":"Error: boom"}}}""", "ok=False,error=script_failed,message=Error: boom")]
    [InlineData("outcome", """{"exceptionDetails":{"text":"Uncaught"}}""", "ok=False,error=script_failed,message=Uncaught")]
    [InlineData("png", "89504E470D0A1A0A0000000D494844520000001000000020", "16,32")]
    [InlineData("png", "89504E470D0A1A0A0000000D494844528000001000000020", "-")]
    [InlineData("png", "89504E470D0A1A0A0000000D494441540000001000000020", "-")]
    [InlineData("png", "89504E470D0A1A0A0000000D4948445200000010000000", "-")]
    [InlineData("frame", """{"frameTree":{"frame":{"id":"0"},"childFrames":[{"frame":{"id":"1","name":"side","url":"about:blank"}},{"frame":{"id":"2","name":"other","url":"https://x"}},{"frame":{"id":"3","name":"side","url":"https://y"}},{"frame":{"id":"4","name":"side","url":"https://z"}}]}}""", "3")]
    [InlineData("frame", """{"frameTree":{"frame":{"id":"0"},"childFrames":[{"frame":{"id":"1","name":"side"}},{"frame":{"id":"2","name":5,"url":"https://x"}}]}}""", "-")]
    [InlineData("frame", """{"frameTree":{"frame":{"id":"0","name":"side","url":"https://x"}}}""", "-")]
    [InlineData("wait", null, "8000")]
    [InlineData("wait", "NaN", "8000")]
    [InlineData("wait", "45000", "30000")]
    [InlineData("wait", "-5", "0")]
    [InlineData("wait", "12.5", "12.5")]
    [InlineData("name", "talvelor-page:x", "True")]
    [InlineData("name", "talvelor-page:", "False")]
    [InlineData("name", "page:x", "False")]
    [InlineData("expr", "a,_b$", "True")]
    [InlineData("expr", "a,1b", "False")]
    public void SidePanelPagePolicy_Replies(string kind, string? input, string expected)
    {
        var inv = CultureInfo.InvariantCulture;
        string actual;
        switch (kind)
        {
            case "area":
                // Invariant culture makes "10.4", "NaN" and "Infinity" parse the same under any
                // locale.
                var n = input!.Split(',').Select(v => double.Parse(v, inv)).ToArray();
                // Edges snap outward to whole pixels, then clip to the 100x50 image. For example,
                // x 10.4 and right edge 30.6 become 10 and 31, giving width 21. An area that is
                // empty after clipping, or holds NaN or an infinity, gives null.
                var area = SidePanelPagePolicy.SnapshotArea(new CssRect { X = n[0], Y = n[1], Width = n[2], Height = n[3] }, 100, 50);
                actual = area is { } r ? $"{r.X},{r.Y},{r.Width},{r.Height}" : "-";
                break;
            case "outcome":
                // Success needs ok to be true and value to be a string; a number reads as empty.
                // Anything else is script_failed, and exception.description is preferred over text
                // as the message.
                actual = string.Join(",", SidePanelPagePolicy.Outcome(input!).Select(kv => kv.Key + "=" + kv.Value));
                break;
            case "png":
                // Each null case breaks one field of an otherwise valid header: a width with the
                // top bit set, a first chunk other than IHDR, or a height one byte short.
                actual = SidePanelPagePolicy.PngSize(Convert.FromHexString(input!)) is { } size ? $"{size.Width},{size.Height}" : "-";
                break;
            case "frame":
                // The first child named side with a real URL wins. Id 1 is about:blank and id 4
                // comes later, so the answer is 3. A child with no url or a non-string name is
                // skipped, and the root frame is not a candidate.
                actual = SidePanelPagePolicy.ChildFrame(input!, "side") ?? "-";
                break;
            case "wait":
                // A null or NaN wait falls back to 8000; other values clamp to 0..30000 and keep
                // their fractions. Invariant formatting keeps 12.5 from printing as "12,5".
                actual = SidePanelPagePolicy.Wait(input is null ? null : double.Parse(input, inv)).ToString(inv);
                break;
            case "name":
                // A name needs the talvelor-page: prefix and at least one character after it.
                actual = SidePanelPagePolicy.IsName(input).ToString();
                break;
            default:
                // Each argument maps to the JSON value 1; only the names are under test.
                var args = input!.Split(',').ToDictionary(k => k, k => System.Text.Json.JsonDocument.Parse("1").RootElement);
                var expression = SidePanelPagePolicy.Expression("return 1;", args);
                actual = (expression is not null).ToString();
                // An accepted expression wraps the body, on its own lines, in an async function
                // that takes the names in order. One name that is not an identifier, like 1b,
                // refuses the whole set.
                if (expression is not null) Assert.Contains($"(async function({string.Join(", ", args.Keys)}) {{\nreturn 1;\n}})", expression);
                break;
        }
        Assert.Equal(expected, actual);
    }

    // the host opened the app's page; site is who the question would name
    [Theory]
    [InlineData(App + "/a", "http://APP.talvelor.localhost/b", FrameMedia.Allow, "")]
    [InlineData(App + "/a", "https://Meet.com/x", FrameMedia.Ask, "meet.com")]
    [InlineData("https://a.com/", "https://b.com/", FrameMedia.Ask, "a.com")]
    [InlineData(App + "/a", "data:x", FrameMedia.Deny, "")]
    [InlineData(App + "/a", "http://other.talvelor.localhost/", FrameMedia.Deny, "")]
    [InlineData("ftp://x/", "about:blank", FrameMedia.Deny, "")]
    [InlineData(Remote + "/", App + "/", FrameMedia.Deny, "")]
    [InlineData(App + "/", "http://127.0.0.1:3002/", FrameMedia.Deny, "")]
    public void PermissionPolicy_FrameRequest(string uri, string frame, FrameMedia expected, string site)
    {
        // Frames on the app host are allowed. Another site's frame on the app page, or any frame
        // on a plain https page, asks, naming the frame's or the page's host in lower case. data:,
        // other talvelor.localhost hosts, loopback, remote pages and non-http pages are denied.
        const string opened = "talvelor://app/index";
        Assert.Equal(expected, PermissionPolicy.FrameRequest(uri, frame, opened));
        if (expected != FrameMedia.Ask) return;
        Assert.Equal(site, PermissionPolicy.FrameSite(uri, frame, opened));
        // The camera text comes from the word table with %@ replaced by the site. The empty Allow
        // once entry still shows the English label.
        var words = new Dictionary<string, string> { [PermissionPolicy.CameraPhrase] = "%@ will die Kamera", [PermissionPolicy.AllowOncePhrase] = "" };
        var prompt = PermissionPolicy.FramePrompt(true, site, words);
        Assert.Equal(site + " will die Kamera", prompt.Message);
        Assert.Equal(["Allow once", "Don't allow"], prompt.Buttons);
        // Both default and cancel point at Don't allow, so pressing Enter and dismissing the
        // prompt both decline.
        Assert.Equal((1, 1), (prompt.DefaultId, prompt.CancelId));
    }

    // "-" is a separator; the drop list sorted
    [Theory]
    [InlineData("-,back,copy,-,-", false, "0,1,3,4")]
    [InlineData("copy,-,inspectElement,-,paste", false, "2,3")]
    [InlineData("copy,-,inspectElement,-,paste", true, "")]
    [InlineData("-", false, "0")]
    public void ContextMenuPolicy_Drop(string items, bool debug, string drop)
    {
        // A separator is an item with an empty name and the flag set.
        var list = items.Split(',').Select(n => new ContextMenuPolicy.Item(n == "-" ? "" : n, n == "-")).ToList();
        // Leading, trailing and doubled separators are dropped, as are back and inspectElement
        // outside debug, along with any separator they leave doubled. Debug drops nothing. Order()
        // makes the comparison independent of the order Drop returns.
        Assert.Equal(drop, string.Join(",", ContextMenuPolicy.Drop(list, debug).Order()));
    }

    // held actions run once, whether the page gets ready or the wait runs out first
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void ContextGate_HoldsWhileNavigating(bool timerFirst, int lateCalls)
    {
        // Timers are collected instead of run, so the test chooses whether the wait or Ready comes
        // first.
        var timers = new List<(TimeSpan Wait, Action Fire)>();
        var late = 0;
        var ran = new List<string>();
        // The second callback counts how often the wait ran out before the page was ready.
        var gate = new ContextGate((wait, fire) => timers.Add((wait, fire)), () => late++);

        // Before any navigation, an action runs at once.
        gate.When(() => ran.Add("now"));
        gate.Navigating();
        gate.When(() => ran.Add("a"));
        gate.When(() => ran.Add("b"));
        Assert.Equal(["now"], ran);
        // Navigating arms exactly one timer, lasting ContextGate.Wait.
        Assert.Equal(ContextGate.Wait, Assert.Single(timers).Wait);

        // Whichever comes first releases the held actions, and the one after must not run them
        // again. Only a timer that fires first counts as late.
        if (timerFirst) { timers[0].Fire(); gate.Ready(); }
        else { gate.Ready(); timers[0].Fire(); }
        gate.When(() => ran.Add("c"));

        Assert.Equal(["now", "a", "b", "c"], ran);
        Assert.Equal(lateCalls, late);
        // Once released, the gate is not stale and runs new actions at once.
        Assert.False(gate.Stale);
    }

    // the first navigation's timer fires while a second navigation holds an action
    [Fact]
    public void ContextGate_EarlierTimerLeavesALaterNavigationHeld()
    {
        var timers = new List<Action>();
        var late = 0;
        var ran = new List<string>();
        var gate = new ContextGate((_, fire) => timers.Add(fire), () => late++);

        gate.Navigating();
        gate.When(() => ran.Add("a"));
        gate.Ready();
        gate.Navigating();
        gate.When(() => ran.Add("b"));
        // The first navigation's timer must not release b or count as late, because a second
        // navigation now holds the gate.
        timers[0]();
        Assert.Equal(["a"], ran);
        Assert.Equal(0, late);

        // Only the timer armed by the second Navigating releases b.
        timers[1]();
        Assert.Equal(["a", "b"], ran);
        Assert.Equal(1, late);
    }

    /// <summary>
    /// Left is true only for c fieldLeft with b.frame the JSON true. A string, a missing b or a
    /// non-object b give false. A message whose c is not the first property, or that is cut off,
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"c":"fieldLeft","b":{"frame":true}}""", true)]
    [InlineData("""{"c":"fieldLeft","b":{"frame":"true"}}""", false)]
    [InlineData("""{"c":"fieldLeft"}""", false)]
    [InlineData("""{"c":"fieldLeft","b":1}""", false)]
    [InlineData("""{"b":{"frame":true},"c":"fieldLeft"}""", null)]
    [InlineData("""{"c":"fieldLeft",""", null)]
    public void PageFieldFocus_Left(string message, bool? left)
    {
        Assert.Equal(left, PageFieldFocus.Left(message));
    }

    // a menu opened at 1000 ms on "", u1 and u2
    [Theory]
    [InlineData("u1", 61_000, true)]
    [InlineData("u2", 61_001, false)]
    [InlineData("U1", 2_000, false)]
    [InlineData("", 2_000, false)]
    public void MenuDownload_ChoseOnce(string uri, long at, bool chosen)
    {
        var menu = new MenuDownload();
        // URIs are matched exactly: U1 differs from u1, and the empty entry is not chosen.
        menu.Opened(["", "u1", "u2"], 1_000);
        // A choice counts up to 60,000 ms after the menu opened (61,000 here, with the open at
        // 1,000), but not one ms later.
        Assert.Equal(chosen, menu.Chose(uri, at));
        // A URI is chosen at most once, so the repeat call is false.
        Assert.False(menu.Chose(uri, at));
    }
}
