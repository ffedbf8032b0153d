namespace Talvelor.Shell.Core.Proxy;

/// <summary>
/// The IE-style system proxy configuration as Windows reports it: the auto-detect switch, a
/// proxy-auto-config (PAC) file URL, a manual proxy and a semicolon bypass list. Held as plain
/// strings, since this is the Win32 DTO the interop layer fills in.
/// </summary>
public sealed record IeProxyConfig(bool AutoDetect, string AutoConfigUrl, string Proxy, string ProxyBypass);
