namespace Talvelor.Shell.Core.Native;

/// <summary>
/// A window the screen has on the desktop — its id, and what it says about where it came from:
/// the full title the window gave itself, and the display name and bundle id of the app
/// that owns it, and whether it holds the focus.
/// </summary>
public sealed record ContextWindow(
    long Window,
    string Title,
    string Name,
    string BundleId,
    bool Focused);

/// <summary>
/// What is in a window: the text the screen reads off it, and where the window came from.
/// </summary>
public sealed record WindowText(
    string App,
    string BundleId,
    string Title,
    string Text);
