using System.Security.Cryptography;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Frames;

namespace Talvelor.Shell.Core.Native;

/// Moving and resizing arbitrary windows, desktop switching, and pointer-driven selection.
/// Frames are global top-left coordinates. The ordinary "success" shapes stay here; policy errors
/// and the missing-window guard belong to the session.
public sealed record WmRect(int X, int Y, int Width, int Height);

/// A display as the system describes it. Frame is the whole screen, Visible leaves out what the
/// menu bar and the Dock take; both in global top-left coordinates and never empty.
public sealed record WmScreen(int Id, WmRect Frame, WmRect Visible);

/// What the system says about the window behind the pointer. The limit flags say what a move or
/// resize would fail against, that is why a request is refused before the system sees it. Id is
/// zero when the frame had to stand in for the window.
public sealed record WmTarget(long Id, WmRect Frame, bool Fullscreen, bool Movable, bool Resizable, IReadOnlyList<WmScreen> Screens);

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

public sealed class WindowManagement
{
	/// <summary>
	/// The only actions Apps accepts; anything else is refused before the manager sees it.
	/// </summary>
	public static readonly IReadOnlySet<string> AppActions = new HashSet<string> { "hide", "show", "close" };

	private IWindowManager manager;
	private TagLog log;

	public WindowManagement(IWindowManager manager, TagLog log)
	{
		this.manager = manager;
		this.log = log;
	}

	/// "no_window" unless a window's title bar is under the pointer.
	public WmTarget Target() => manager.Target() ?? throw new ShellException("no_window");

	/// The new frame. "no_window" when the window cannot be acted on.
	public Dictionary<string, object?> Place(long window, WmRect frame, bool resize)
	{
		// Null or non-positive sizes never reach the system, so a 0-wide frame fails here as "bad
		// frame".
		if (frame is null || frame.Width <= 0 || frame.Height <= 0) throw new ShellException("bad frame");
		// A null from the manager means the window cannot be acted on; the result holds the frame
		// the manager reported back.
		var accepted = manager.Place(window, frame, resize) ?? throw new ShellException("no_window");
		return new() { ["frame"] = accepted };
	}

	public bool Fullscreen(long window)
	{
		// A refused fullscreen becomes "no_window", so this only ever returns true.
		if (!manager.Fullscreen(window)) throw new ShellException("no_window");
		return true;
	}

	/// Synthesises the desktop-switching chord. Returns whether the system accepted the nudge.
	public bool Desktop(int step)
	{
		// Only single steps are allowed: 0 or 2 are refused before any chord is sent.
		if (step != 1 && step != -1) throw new ShellException("bad step");
		return manager.Desktop(step);
	}

	/// Every other app's windows act together. Returns how many this touched, logging changes.
	public int Apps(string action)
	{
		if (!AppActions.Contains(action)) throw new ShellException($"unknown window.apps action {action}");
		var count = manager.Apps(action);
		// Logged even when no window changed, with a count of zero.
		log.Info("app windows changed", new() { ["action"] = action, ["windows"] = count });
		return count;
	}

	/// Regular apps that still have a visible window, told apart for a taskbar. The frontmost of
	/// those is key; nothing visible comes back as an empty list rather than an error.
	public IReadOnlyList<FrontApp> OpenApps() => manager.OpenApps();
}
