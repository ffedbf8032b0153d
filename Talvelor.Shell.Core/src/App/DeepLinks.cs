namespace Talvelor.Shell.Core.App;

using System.Text;



/// <summary>Pure logic of the URL-scheme deep-link path: a second instance's copy-data payload


/// and what the running instance does with it. Testable with no window or VM in sight.</summary>


public static class DeepLinks {

    /// <summary>Copy-data payload limit: 1 MB.</summary>


    public const int CopyDataLimit = 1_048_576;



    /// <summary>The talvelor:// links in argv — protocol activation passes the URL as an argument.</summary>


    public static List<string> Filter(IEnumerable<string> args)

        => args.Where(a => a.StartsWith("talvelor://", StringComparison.OrdinalIgnoreCase)).ToList();



    /// <summary>The copy-data payload: links joined by newlines, UTF-8.</summary>


    public static byte[] Payload(IEnumerable<string> links) => Encoding.UTF8.GetBytes(string.Join('\n', links));



    /// <summary>
    /// What the IPC window does with a received payload: empty when it's empty or oversized,
    /// else its talvelor:// links.
    /// </summary>
    public static List<string> Received(ReadOnlySpan<byte> payload) {
        var size = payload.Length;
        // An empty payload yields no links, and so does one at or above the 1 MB limit. Span
        // length is never negative, so "<= 0" only catches the empty case.
        if (size <= 0 || size >= CopyDataLimit) return [];
        return Filter(Encoding.UTF8.GetString(payload).Split('\n'));
    }
}
