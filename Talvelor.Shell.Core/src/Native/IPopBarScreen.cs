namespace Talvelor.Shell.Core.Native;

// The screen layout and system pointer metrics the PopBar needs.
public interface IPopBarScreen
{
    PopBarWindow At(int x, int y);
    PopBarRect? Bounds(nint handle);
    /// <summary>
    /// DoubleClickMs is in milliseconds, unlike the width and height pairs.
    /// </summary>
    int DoubleClickMs { get; }
    int DoubleClickWidth { get; }
    int DoubleClickHeight { get; }
    int DragWidth { get; }
    int DragHeight { get; }
}
