using Talvelor.Shell.Core.Proxy;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

#pragma warning disable CA1416 // the WinHTTP boundary is a stand-in here
public class ProxyRules
{
    [Theory]
    [InlineData("intranet", "<local>", true)]
    [InlineData("a.b", "<LOCAL>", false)]
    [InlineData("[::1]", "<local>", false)]
    [InlineData("[fe80::1]", "fe80::*", true)]
    [InlineData("corp.com", "*.corp.com", false)]
    [InlineData("WWW.Corp.COM", "http://*.CORP.com", true)]
    [InlineData("10.1.2.3", "x.com;10.*", true)]
    [InlineData("h1", "h?", true)]
    [InlineData("h12", "h?", false)]
    [InlineData("hb", "h[a-c]", true)]
    [InlineData("hd", "h[^a-c]", true)]
    [InlineData("hb", "h[^a-c]", false)]
    [InlineData("h-", "h[a-b-n]", true)]
    [InlineData("ha", "h[]a]", true)]
    [InlineData("h5", "h[0-\\\\]", true)]
    [InlineData("h[", "h[", false)]
    [InlineData("a.b", "a\\.b", true)]
    [InlineData("a.b", "a\\", false)]
    public void ProxyBypass_Bypassed(string host, string list, bool bypassed)
    {
        // <local> takes a dotless name but not [::1], and brackets are stripped before matching
        // (fe80::*). *.corp.com skips the bare corp.com; a scheme on an entry is ignored, case
        // doesn't count, and ; separates entries. ? is one character. [...] takes ranges and ^ to
        // negate, with ] first and - after a range read literally; a backslash escapes the next
        // character. An unclosed [ or a trailing backslash matches nothing.
        Assert.Equal(bypassed, ProxyBypass.Bypassed(host, list));
    }

    // no settings at all when detect is null; pac is the PAC answer (null: none)
    [Theory]
    [InlineData(null, "", null, "http://x.corp/", "sys:1")]
    [InlineData(false, "", null, "http://x.corp/", "")]
    [InlineData(false, "", null, "http://y.com/", "p:80")]
    [InlineData(false, "", null, "::bad", "p:80")]
    [InlineData(false, "http://pac/", "PROXY a", "http://x.corp/", "PROXY a")]
    [InlineData(false, "http://pac/", null, "http://y.com/", "p:80")]
    [InlineData(true, "", "DIRECT", "http://y.com/", "DIRECT")]
    public void ProxyResolver_Resolve(bool? detect, string pacUrl, string? pac, string target, string proxy)
    {
        // With a config, x.corp is on the bypass list and gets an empty answer. Other targets use
        // p:80, even one that doesn't parse. A PAC answer wins when there is one, and a null
        // answer falls back to p:80. Without a config the system proxy answers.
        var winhttp = new WinHttp(detect is { } d ? new IeProxyConfig(d, pacUrl, "p:80", "*.corp;<local>") : null, pac);
        Assert.Equal(proxy, new ProxyResolver(winhttp).Resolve(target));
        // The PAC query runs only when detection is on or a PAC URL is set.
        Assert.Equal(detect is true || pacUrl != "" ? [(detect is true, pacUrl)] : [], winhttp.Asked);
    }

    // failed discovery waits five minutes; a configured PAC URL is tried regardless
    [Fact]
    public void ProxyResolver_RationsFailedDetection()
    {
        var now = new DateTime(2025, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var winhttp = new WinHttp(new IeProxyConfig(true, "", "p:80", ""), null);
        var resolver = new ProxyResolver(winhttp, () => now);
        var tried = new List<bool>();
        foreach (var minutes in new[] { 0, 3, 6, 9, 12 })
        {
            now = new DateTime(2025, 1, 1, 10, minutes, 0, DateTimeKind.Utc);
            winhttp.Asked.Clear();
            // Each failed detection still answers with the static proxy.
            Assert.Equal("p:80", resolver.Resolve("http://y.com/"));
            tried.Add(winhttp.Asked.Count == 1);
        }
        Assert.Equal([true, false, true, false, true], tried);

        winhttp.Config = new IeProxyConfig(true, "http://pac/", "p:80", "");
        winhttp.Asked.Clear();
        resolver.Resolve("http://y.com/");
        Assert.Equal([(true, "http://pac/")], winhttp.Asked);
    }

    private sealed class WinHttp(IeProxyConfig? config, string? pac) : IProxyWinHttp
    {
        public IeProxyConfig? Config { get; set; } = config;
        public List<(bool Detect, string Url)> Asked { get; } = [];
        public IeProxyConfig IeConfig() => Config!;
        public string Pac(string url, bool autoDetect, string pacUrl) { Asked.Add((autoDetect, pacUrl)); return pac!; }
        public string SystemProxy() => "sys:1";
    }
}
