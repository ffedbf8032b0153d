using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// Hands pop bar looks to a window's native renderer; off when `TALVELOR_POPBAR_NATIVE=0`.
internal sealed class PopBarViewHost : IPopBarViewHost
{
    Func<string, ShellWindow?> find;
    public PopBarViewHost(Func<string, ShellWindow?> find)
    {
        this.find = find;
        // Only exactly "0" turns this off; unset or "false" leave it on.
        this.Native = Environment.GetEnvironmentVariable("TALVELOR_POPBAR_NATIVE") != "0";
    }

    public bool Native { get; }

    /// <summary>
    /// Does nothing when the window or its pop bar is missing.
    /// </summary>
    public void Render(string window, PopBarLook look) => this.find(window)?.PopBar?.Render(look);
}
