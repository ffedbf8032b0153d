namespace Talvelor.Shell.Core.App;



/// <summary>Pure logic of the tray's extension-url opener — which links it will open.</summary>


public static class ExternalLinks {

    /// <summary>Only these schemes reach ShellExecute: a link comes from the server's tray list,
    /// and nothing else validates it. The lowercasing matters: schemes match case-insensitively.</summary>


    /// <returns>Whether the link may be opened — false = dropped unopened.</returns>


    public static bool Allowed(string raw) {

        var link = raw.ToLowerInvariant();

        return link.StartsWith("https://", StringComparison.Ordinal) ||

               link.StartsWith("http://", StringComparison.Ordinal) ||

               link.StartsWith("mailto:", StringComparison.Ordinal);

    }

}
