/*
 * Moves a window each timer tick so it keeps a fixed offset from a host top-level window's
 * top-left corner. Start picks the host: the foreground root window, unless it belongs to this
 * process, in which case it uses the root of the target. It then records the offset and starts the
 * timer. Each Tick builds an InlineHost snapshot and asks InlinePlan.Follow for a step, then
 * parks, stops or repositions the window. The shown and onTop fields remember what was last
 * applied, so SetWindowPos runs only when something changed.
 */
using System;
using Talvelor.Shell.Core.Frames;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI.Dispatching;
using static Talvelor.Shell.Native.NativeMethods;

namespace Talvelor.Shell;

/// <summary>
/// Keeps a window positioned at a fixed offset from a host top-level window,
/// re-checking the host on a 16 ms timer. The window is parked while the host
/// is hidden or minimized, and tracking stops when the plan says so.
/// </summary>
internal sealed class InlineFollower
{
	private DispatcherQueue dispatcher;

	public InlineFollower(DispatcherQueue queue)
	{
		dispatcher = queue;
		shown = true;
	}

	public nint Host { get; private set; }

	public void Start(ShellWindow window, nint target, WmRect frame)
	{
		// Stopping first halts any earlier timer before the host, window and offsets are
		// rewritten.
		Stop();
		var foreground = GetAncestor(Talvelor.Shell.Native.NativeMethods.GetForegroundWindow(), GaRoot);
		host = foreground != 0 && !Ours(foreground)
			? foreground
			: target != 0 ? GetAncestor(target, GaRoot) : 0;
		Host = host;
		// Host is set before this check, so it keeps the chosen handle even when tracking does not
		// start.
		if (host == 0 || !GetWindowRect(host, out var rect)) { host = 0; return; }
		pill = window;
		// Example: frame at (1200, 300) with the host at (1000, 100) gives an offset of (200,
		// 100).
		offsetX = frame.X - rect.Left;
		offsetY = frame.Y - rect.Top;
		shown = true;
		onTop = true;
		// The timer is created once and reused across Start calls, so the Tick handler is attached
		// only once.
		if (timer == null)
		{
			timer = dispatcher.CreateTimer();
			timer.Interval = TimeSpan.FromMilliseconds(16);
			timer.Tick += (_, _) => Tick();
		}
		timer.Start();
	}

	public void Stop()
	{
		timer?.Stop();
		pill = null;
		host = 0;
	}

	private void Tick()
	{
		var window = pill;
		if (window == null) { Stop(); return; }
		// A destroyed host yields a zero rectangle with attached false.
		var attached = IsWindow(host);
		NativeMethods.Rect raw;
		var hostRect = attached && GetWindowRect(host, out raw)
			? new WmRect(raw.Left, raw.Top, raw.Right - raw.Left, raw.Bottom - raw.Top)
			: new WmRect(0, 0, 0, 0);
		var foreground = GetAncestor(Talvelor.Shell.Native.NativeMethods.GetForegroundWindow(), GaRoot);
		var state = new Talvelor.Shell.Core.Native.InlineHost(
			attached,
			attached && IsWindowVisible(host) && !IsIconic(host),
			hostRect,
			foreground == host || (foreground != 0 && Ours(foreground))
		);
		Talvelor.Shell.Native.NativeMethods.Rect outer; GetWindowRect(window.Hwnd, out outer);
		var width = outer.Right - outer.Left;
		var height = outer.Bottom - outer.Top;
		// The work area is looked up at the window's centre: host at (1000, 100), offset (200,
		// 100) and size 80x40 give the point (1240, 120).
		FrameRect? area = Screens.WorkAreaAt(hostRect.X + offsetX + width / 2, hostRect.Y + offsetY + height / 2)?.Item1;
		var step = Talvelor.Shell.Core.Native.InlinePlan.Follow(state, offsetX, offsetY, width, height,
			area.HasValue ? new WmRect(area.Value.X, area.Value.Y, area.Value.Width, area.Value.Height)
			: new WmRect(-1073741824, -1073741824, int.MaxValue, int.MaxValue));
		if (!step.Visible)
		{
			if (shown) { window.Park(); shown = false; }
			if (step.Stop) Stop();
			return;
		}
		// Reappearing after a park always counts as a move, so the position is reapplied.
		var moved = !shown || outer.Left != step.X || outer.Top != step.Y;
		shown = true;
		if (step.OnTop)
		{
			if (moved || onTop != true) SetWindowPos(window.Hwnd, HwndTopmost, step.X, step.Y, 0, 0, SwpNoSize | SwpNoActivate);
		}
		else
		{
			if (onTop != false) SetWindowPos(window.Hwnd, HwndNoTopmost, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
			// With GW_HWNDPREV this is the window just above the host in z-order; if that is
			// already our window, the z-order is left alone.
			var child = GetWindow(host, GwHwndPrev);
			if (moved || child != window.Hwnd)
			{
				// Our window goes just below that neighbour, and so directly above the host, only
				// when the neighbour is not topmost; otherwise 0 is passed.
				var order = child != 0 && (GetWindowLongPtr(child, GwlExStyle) & ExTopmost) == 0
					? child : 0;
				SetWindowPos(window.Hwnd, order, step.X, step.Y, 0, 0,
					SwpNoSize | SwpNoActivate | (child == window.Hwnd ? SwpNoZOrder : 0));
			}
		}
		onTop = step.OnTop;
	}

	private static bool Ours(nint hwnd)
	{
		// Any window whose owning process id matches this process counts as ours.
		GetWindowThreadProcessId(hwnd, out var pid);
		return pid == Environment.ProcessId;
	}

	private static readonly nint HwndNoTopmost = unchecked(-2);
	private DispatcherQueueTimer timer;
	private ShellWindow pill;
	private nint host;
	private int offsetX;
	private int offsetY;
	private bool shown;
	private bool? onTop;
	private const uint GaRoot = 2, GwHwndPrev = 3;
	private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
	private const int GwlExStyle = -20;
	private const long ExTopmost = 0x8;
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern nint GetAncestor(nint hwnd, uint flags);
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern nint GetWindow(nint hwnd, uint cmd);
}
