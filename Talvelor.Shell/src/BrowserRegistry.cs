using Microsoft.Win32;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell;

/// <summary>
/// Whether an executable is a web browser, by the browsers registered under StartMenuInternet
/// (machine and user) and the web schemes each claims, as the core's <see cref="Browsers"/> judges.
/// </summary>
internal static class BrowserRegistry
{
    // Every paste asks, and browsers are seldom installed, so the registry is read at most once a minute.
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(1);
    private static readonly object Gate = new();
    private static IReadOnlyList<BrowserClient> clients = [];
    private static DateTime read = DateTime.MinValue;

    public static bool Contains(string exePath) => Browsers.IsBrowser(exePath, Clients());

    private static IReadOnlyList<BrowserClient> Clients()
    {
        lock (Gate)
        {
            if (DateTime.UtcNow - read < Keep) return clients;
            var found = new List<BrowserClient>();
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var list = root.OpenSubKey(@"Software\Clients\StartMenuInternet");
                foreach (var name in list?.GetSubKeyNames() ?? [])
                {
                    using var command = list!.OpenSubKey(name + @"\shell\open\command");
                    using var schemes = list.OpenSubKey(name + @"\Capabilities\URLAssociations");
                    if (command?.GetValue(null) is string text)
                        found.Add(new(text, schemes?.GetValueNames() ?? []));
                }
            }
            (clients, read) = (found, DateTime.UtcNow);
            return clients;
        }
    }
}
