/*
 * Same shape as IIslandViewHost: a Native flag and a Render call that takes a PopBarLook for a
 * named window.
 */
namespace Talvelor.Shell.Core.Native;

public interface IPopBarViewHost
{
    bool Native { get; }
    void Render(string window, PopBarLook look);
}
