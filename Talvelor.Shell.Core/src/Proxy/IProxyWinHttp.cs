using System.Runtime.Versioning;

namespace Talvelor.Shell.Core.Proxy;

/// <summary>
/// The platform analyzer warns on calls from code not guarded for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public interface IProxyWinHttp
{
    IeProxyConfig IeConfig();
    string Pac(string url, bool autoDetect, string pacUrl);
    // The system proxy ("host:port") WinHttp chose for this load, empty
    // meaning a direct connection.
    string SystemProxy();
}
