using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// An app that user input can't reach — one running with more rights than the shell — and
/// what would let the input through (Fix).
/// </summary>
public sealed record CuBlocked(string App, string Fix);

/// <summary>The check every computer-use call passes before the host is asked to act.</summary>
public static class CuAccess
{
    /// <summary>
    /// Window 0 is the front window and always passes; any other window must still be listed,
    /// else the call answers "window_gone" and the host does nothing. Hide is what the call
    /// keeps out of the way and takes no part in the check.
    /// </summary>
    public static void Guard(IComputerUseHost host, long window, IReadOnlyCollection<int>? hide)
    {
        if (window == 0) return;
        if (!host.Windows().Any(w => w.Window == window)) throw new ShellException("window_gone");
    }
}
