/*
 * Lists displays, grabs the pixels of one display or one window, and Select hands its Pixels to a
 * callback.
 */
namespace Talvelor.Shell.Core.Native;

public interface IScreenCapture
{
    IReadOnlyList<ScreenDisplay> Displays();
    Pixels Screen(bool withoutTalvelor, string display);
    WindowShot Window(long window);
    void Select(Action<Pixels> done);
}
