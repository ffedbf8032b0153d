/*
 * Pairs a Native flag with a Render call that draws an IslandLook into a named window.
 */
namespace Talvelor.Shell.Core.Native;

public interface IIslandViewHost
{
    bool Native { get; }
    void Render(string window, IslandLook look);
}
