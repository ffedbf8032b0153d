using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

// Native is on unless TALVELOR_ISLAND_NATIVE is "0"; Render hands the look to the named
// window's island.
internal sealed class IslandViewHost(Func<string, ShellWindow> find) : IIslandViewHost
{
    public bool Native { get; } = Environment.GetEnvironmentVariable("TALVELOR_ISLAND_NATIVE") != "0";

    /// <summary>
    /// A missing window, or one without an island, is skipped silently.
    /// </summary>
    public void Render(string window, IslandLook look) => find(window)?.Island?.Render(look);
}
