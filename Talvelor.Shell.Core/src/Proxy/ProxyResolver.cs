using System;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Proxy;

/// <summary>
/// The proxy a shell subprocess should be handed, from Windows' system proxy configuration —
/// the IE settings, falling back to WinHTTP's system proxy. A PAC result is returned as it stands.
/// </summary>
public sealed class ProxyResolver
{
    /// <summary>How long a failed PAC discovery waits before it is tried again.</summary>
    public static readonly TimeSpan DetectRetry = TimeSpan.FromMinutes(5);

    private IProxyWinHttp winhttp;
    private readonly Func<DateTime> now;
    private readonly object gate;
    private DateTime detectFailed;

    /// <param name="winhttp">The WinHTTP boundary, injected so resolution is testable.</param>
    /// <param name="now">The clock that rations failed discovery; wall-clock time by default.</param>
    public ProxyResolver(IProxyWinHttp winhttp, Func<DateTime> now = null)
    {
        this.winhttp = winhttp;
        this.now = now ?? (() => DateTime.UtcNow);
        gate = new object();
        detectFailed = DateTime.MinValue;
    }

    /// <summary>
    /// The proxy for `raw`: the system PAC script's answer when one is configured or detected, then
    /// the manual proxy the IE settings name. A target on the bypass list resolves to "".
    /// </summary>
    public string Resolve(string raw)
    {
        IeProxyConfig cfg = winhttp.IeConfig();
        // Without IE settings the WinHTTP system proxy is the whole answer, and no bypass check
        // applies.
        if (cfg == null) return winhttp.SystemProxy();

        bool detect = cfg.AutoDetect;
        // Only bare auto-detect is rationed. After a failure at 10:00, a call at 10:03 skips
        // detection and one at 10:06 tries again. detectFailed starting at MinValue lets the very
        // first call try.
        if (detect && cfg.AutoConfigUrl == "")
        {
            lock (gate) detect = now() - detectFailed > DetectRetry;
        }
        // A configured PAC URL is always tried, even while detection is being held back.
        if (detect || cfg.AutoConfigUrl != "")
        {
            string script = winhttp.Pac(raw, detect, cfg.AutoConfigUrl);
            if (script != null) return script;

            // A failing explicit PAC URL does not start the wait; only failed discovery does.
            if (detect && cfg.AutoConfigUrl == "")
            {
                lock (gate) detectFailed = now();
            }
        }

        GoUrl parsed = GoUrl.Parse(raw);
        // A target that does not parse skips the bypass check and gets the manual proxy.
        if (parsed != null && ProxyBypass.Bypassed(parsed.Hostname, cfg.ProxyBypass)) return "";

        return cfg.Proxy;
    }
}
