/*
 * Wraps WinHTTP to read the current user's proxy settings and to resolve the proxy for a single
 * URL by auto-detection and/or a PAC script URL. Both queries return native strings that Take
 * converts to managed strings and frees with GlobalFree. Pac uses one lazily opened session shared
 * by all later calls. A null result means a WinHTTP call failed, while an empty string means no
 * proxy.
 */
using System;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Proxy;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// Windows system-proxy PAC evaluation via WinHTTP:
/// <list type="bullet">
///   <item><c>WinHttpOpen</c> (offline session)</item>
///   <item><c>WinHttpGetIEProxyConfigForCurrentUser</c> (read current user's IE proxy settings)</item>
///   <item><c>WinHttpGetProxyForUrl</c> (runs the full WPAD/AutoDetect + PAC path)</item>
/// </list>
/// </summary>
internal sealed class WinHttpProxy : IProxyWinHttp
{
    /// <summary>
    /// Lazy keeps whatever WinHttpOpen returns, so a failed open (0) is never retried and every
    /// later Pac call returns null.
    /// </summary>
    private readonly Lazy<nint> session = new(() => WinHttpOpen("Talvelor", AccessTypeNoProxy, 0, 0, 0));

    public IeProxyConfig? IeConfig()
    {
        if (!WinHttpGetIEProxyConfigForCurrentUser(out var data))
        {
            return null;
        }
        return new IeProxyConfig(
            AutoDetect: data.AutoDetect != 0,
            AutoConfigUrl: Take(data.AutoConfigUrl),
            Proxy: Take(data.Proxy),
            ProxyBypass: Take(data.ProxyBypass));
    }

    public string? Pac(string url, bool autoDetect, string pacUrl)
    {
        if (session.Value == 0)
        {
            return null;
        }

        var opts = new AutoproxyOptions
        {
            AutoLogonIfChallenged = 1,
        };

        // An empty pacUrl means no config URL is sent. Otherwise the unmanaged copy must stay
        // alive through WinHttpGetProxyForUrl, so it is freed only in the finally block.
        nint pacUrlPtr = pacUrl == "" ? 0 : Marshal.StringToHGlobalUni(pacUrl);
        try
        {
            if (pacUrlPtr != 0)
            {
                opts.Flags |= AutoproxyConfigUrl;
                opts.AutoConfigUrl = pacUrlPtr;
            }

            if (autoDetect)
            {
                opts.Flags |= AutoproxyAutoDetect;
                // With autoDetect true and a PAC URL given, Flags becomes 1|2 = 3 and
                // AutoDetectFlags 1|2 = 3, so both DHCP and DNS discovery are tried alongside the
                // URL.
                opts.AutoDetectFlags = AutoDetectTypeDhcp | AutoDetectTypeDnsA;
            }

            if (!WinHttpGetProxyForUrl(session.Value, url, ref opts, out var info))
            {
                return null;
            }

            var result = Take(info.Proxy);
            // The bypass list is not used, but it is still taken so that its native buffer gets
            // freed.
            Take(info.ProxyBypass);
            // Any access type other than named proxy (3) is reported as "" (direct), even if a
            // proxy string came back.
            return info.AccessType == AccessTypeNamedProxy ? result : "";
        }
        finally
        {
            if (pacUrlPtr != 0)
            {
                Marshal.FreeHGlobal(pacUrlPtr);
            }
        }
    }

    public string SystemProxy() => SystemQueries.SystemProxy();

    /// <summary>
    /// Only for strings allocated with GlobalAlloc, as WinHTTP returns them. A zero pointer yields
    /// "" and nothing is freed.
    /// </summary>
    internal static string Take(nint p)
    {
        if (p == 0)
        {
            return "";
        }

        var s = Marshal.PtrToStringUni(p) ?? "";
        NativeMethods.GlobalFree(p);
        return s;
    }

    private const uint AccessTypeNoProxy = 1;
    internal const uint AccessTypeNamedProxy = 3;
    private const uint AutoproxyAutoDetect = 1;
    private const uint AutoproxyConfigUrl = 2;
    private const uint AutoDetectTypeDhcp = 1;
    private const uint AutoDetectTypeDnsA = 2;

    /// <summary>
    /// The field order and types must match the native struct exactly, because it is passed by
    /// reference to WinHTTP.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AutoproxyOptions
    {
        public uint Flags;
        public uint AutoDetectFlags;
        public nint AutoConfigUrl;
        public nint Reserved;
        public uint ReservedDword;
        public int AutoLogonIfChallenged;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IeConfigData
    {
        public int AutoDetect;
        public nint AutoConfigUrl;
        public nint Proxy;
        public nint ProxyBypass;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ProxyInfo
    {
        public uint AccessType;
        public nint Proxy;
        public nint ProxyBypass;
    }

    [DllImport("winhttp.dll", CharSet = CharSet.Unicode)]
    private static extern nint WinHttpOpen(string agent, uint accessType, nint proxy, nint bypass, uint flags);

    [DllImport("winhttp.dll")]
    private static extern bool WinHttpGetIEProxyConfigForCurrentUser(out IeConfigData config);

    [DllImport("winhttp.dll", CharSet = CharSet.Unicode)]
    private static extern bool WinHttpGetProxyForUrl(
        nint session,
        string url,
        ref AutoproxyOptions options,
        out ProxyInfo info);
}
