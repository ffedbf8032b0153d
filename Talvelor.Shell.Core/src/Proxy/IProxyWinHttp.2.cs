/*
 * WinHTTP proxy lookups: the IE proxy configuration, a PAC evaluation for a URL, and the system
 * proxy string.
 */
namespace Talvelor.Shell.Core.Proxy;

public interface IProxyWinHttp
{
    IeProxyConfig IeConfig();
    string Pac(string url, bool autoDetect, string pacUrl);
    string SystemProxy();
}
