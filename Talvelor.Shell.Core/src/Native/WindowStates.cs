using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native;

/// <summary>A rectangle on the desktop, its top left at its own corner.</summary>
public sealed record WmRect(int X, int Y, int Width, int Height);

/// <summary>
/// A display and the part of it not taken by a permanent bar.
/// </summary>
public sealed record WmScreen(int Id, WmRect Frame, WmRect Visible);

/// <summary>
/// A window's own words about where it sits: how it is shown, and the place it goes back to.
/// </summary>
public sealed record WmPlacement(int ShowCmd, int Flags, int MinX, int MinY, int MaxX, int MaxY,
    WmRect Normal);

/// <summary>
/// What the window says about its state, along with the screens and the window's own
/// rectangle.
/// </summary>
public sealed record WmWindowState(WmPlacement Placement, WmRect Frame, bool Minimized,
    bool Maximized, bool Front, IReadOnlyList<WmScreen> Screens);
