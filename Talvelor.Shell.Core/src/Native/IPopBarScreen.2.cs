/*
 * Screen queries for the pop bar: the window at a point, a nullable rectangle for a handle, and
 * the system's double-click and drag sizes.
 */
namespace Talvelor.Shell.Core.Native;

public interface IPopBarScreen
{
    PopBarWindow At(int x, int y);
    PopBarRect? Bounds(nint handle);
    int DoubleClickMs { get; }
    int DoubleClickWidth { get; }
    int DoubleClickHeight { get; }
    int DragWidth { get; }
    int DragHeight { get; }
}
