using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// An avatar. The interactive window that stands in for the agent: where it
/// shows, which of its pixels take clicks, and where the pointer is relative
/// to it.
/// <para>
/// The window reports its draw rectangle, its silhouette and any extra
/// regions; the shell turns them into the window's click region, polls the
/// pointer while a window is placed, and raises <see cref="Signal"/> when the
/// pointer reaches the body, moves near it or leaves its reach.
/// </para>
/// </summary>
public sealed class Avatar
{
	public const double Grow = 3;

	/// <summary>
	/// The least distance in DIPs the pointer must move before Feed reports again.
	/// </summary>
	private const double FeedStep = 3;

	/// <summary>The poll's cadence, thirty times a second.</summary>
	public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(1000.0 / 30);

	private readonly IAvatarHost host;
	private readonly TagLog log;
	private readonly Dictionary<string, Shown> windows = new();
	private bool polling;

	/// <param name="host">The avatar's doors on the shell and its clocks.</param>
	/// <param name="log">The shell's log.</param>
	public Avatar(IAvatarHost host, TagLog log)
	{
		this.host = host;
		this.log = log;
	}

	/// <summary>Raised when the pointer reaches the avatar's body, moves near
	/// it or leaves the reach the window stated.</summary>
	public Action<AvatarSignal>? Signal { get; set; }

	/// <summary>
	/// Shows an avatar's window on the chosen monitor, at that monitor's
	/// scale, and reports its frame, scale and refresh rate. A window that
	/// cannot be shown comes back without a frame.
	/// </summary>
	public AvatarPlaced Place(AvatarPlaceOp op)
	{
		// An empty display name asks for the automatic choice.
		IslandMonitor? target =
		   Island.Pick(
			  host.Monitors(),
			  op.Display == "" ? "automatic" : op.Display,
			  host.PointerMonitor(),
			  "");
		if (target is null)
		{
			log.Warn("avatar has no monitor", new Dictionary<string, object?> { ["window"] = op.Window });
			// Without a monitor, 96 DPI is reported as the unscaled baseline.
			return new AvatarPlaced(Frame: null, Dpi: 96, Display: "", Width: 0, Height: 0, Hz: 0);
		}
		Shown s = Get(op.Window);
		// A window the host cannot show is marked unplaced, so the poll skips it.
		if (host.Show(op.Window, target.Work) is not { } frame)
		{
			s.Placed = false;
			return new AvatarPlaced(Frame: null, Dpi: target.Dpi, Display: target.Id, Width: 0, Height: 0, Hz: 0);
		}
		// Whether the window shows in screen recordings is settled before it
		// is clipped and polled.
		host.Capture(op.Window, op.ShowInScreenRecordings);
		s.Frame = frame;
		s.Dpi = target.Dpi;
		s.Placed = true;
		Update(op.Window, s, pointer: null);
		Start();
		// At 144 DPI the scale is 1.5, so a 300 px wide frame reports Width 200.
		double scale = target.Dpi / 96.0;
		return new AvatarPlaced(
		   Frame: frame,
		   Dpi: target.Dpi,
		   Display: target.Id,
		   Width: frame.Width / scale,
		   Height: frame.Height / scale,
		   Hz: host.RefreshRate(target.Id));
	}

	/// <summary>Stores the avatar's draw rectangle and up to sixteen extra
	/// regions, dropping invalid ones, and reclips the window.</summary>
	public void Frame(AvatarFrameOp op)
	{
		Shown s = Get(op.Window);
		// An invalid draw rectangle is stored as none, which leaves only the regions in the clip.
		s.Rect = op.Rect is not null && op.Rect.Valid ? op.Rect : null;
		s.Regions = op.Regions.Where(a => a.Valid).Take(16).ToList();
		Update(op.Window, s, pointer: null);
	}

	/// <summary>The avatar's silhouette. Once pushed, within the avatar's
	/// footprint only pixels covered by it answer on behalf of the window, so
	/// the ears take their own clicks and the transparent canvas around them
	/// lets clicks fall through onto what is behind.</summary>
	public void Mask(AvatarMaskOp op)
	{
		Shown s = Get(op.Window);
		// Logs only when a silhouette arrives where none was held.
		bool first = s.Mask is null;
		s.Mask = AvatarMask.From(op.Mask);
		if (first && s.Mask is not null)
		{
			log.Info("avatar silhouette hit testing ready", new Dictionary<string, object?> { ["window"] = op.Window });
		}
		Update(op.Window, s, pointer: null);
	}

	/// <summary>Turns the pointer feed on or off and sets how far outside the
	/// window it reaches.</summary>
	public void Pointer(AvatarPointerOp op)
	{
		Shown s = Get(op.Window);
		// Reach is clamped to 0..2000 DIPs. Turning the feed off leaves it null, which Feed treats
		// as no feed.
		s.Reach = op.On ? Math.Clamp(op.Reach, 0, 2000) : null;
		// Clearing Sent makes the next tick inside the reach report at once. No Gone is sent for a
		// feed that was switched off.
		s.Sent = null;
	}

	/// <summary>Who has the avatar's keyboard. On the shell's behalf, which
	/// does not get focused itself.</summary>
	public void Focus(AvatarFocusOp op) => host.Focus(op.Window, op.On);

	/// <summary>The avatar's native menu, the one the browser's
	/// <c>contextmenu</c> is blocked to stand in for. Its chosen path comes
	/// back.</summary>
	public AvatarMenuChoice Menu(AvatarMenuOp op) => new(host.Menu(op.Window, Clean(op.Items, 0)));

	/// <summary>Takes an avatar's clip and pointer state down, and hides its
	/// window.</summary>
	public void Hide(string window)
	{
		// A window with no kept state is still hidden by the host.
		if (windows.TryGetValue(window, out Shown? s))
		{
			s.Placed = false;
			// Clearing Clipped forces the next Update to push a clip even if it equals the last
			// one.
			s.Clipped = null;
			s.Last = null;
			s.OnHer = false;
			s.Sent = null;
		}
		host.Hide(window);
	}

	/// <summary>Drops an avatar's state when its window is gone, so a recreated
	/// window does not inherit a clip and a feed it has no knowledge of.</summary>
	public void Forget(string window) => windows.Remove(window);

	/// <summary>The state kept for a window, made on first use.</summary>
	private Shown Get(string window)
	{
		if (!windows.TryGetValue(window, out Shown? s))
		{
			windows[window] = s = new Shown();
		}
		return s;
	}

	// Caps the menu at six levels and perLevel items a level, and trims
	// labels and tooltips.
	public static List<AvatarMenuItem> Clean(IEnumerable<AvatarMenuItem> items, int depth, int perLevel = 150) =>
	   depth >= 6
		  ? new List<AvatarMenuItem>()
		  : items.Take(perLevel).Select(i => new AvatarMenuItem
		  {
			  Label = i.Label.Length > 120 ? i.Label[..120] : i.Label,
			  Action = i.Action,
			  Type = i.Type,
			  Enabled = i.Enabled,
			  Checked = i.Checked,
			  Destructive = i.Destructive,
			  ToolTip = i.ToolTip.Length > 200 ? i.ToolTip[..200] : i.ToolTip,
			  Submenu = i.Submenu is null ? null : Clean(i.Submenu, depth + 1, perLevel),
		  }).ToList();

	private void Start()
	{
		// Keeps a second timer from being armed while one is pending.
		if (polling)
		{
			return;
		}

		polling = true;
		host.After(Poll, Tick);
	}

	/// <summary>Reads the pointer once for each placed window and lets what was
	/// read drive the clip and the feeds, then waits for the next tick only while a
	/// window still needs it. Ticks are serialised by the timer re-arming after
	/// this returns, so two reads can never overlap.</summary>
	public void Tick()
	{
		bool keep = false;
		// Iterates a copy, because a Signal handler raised inside Update may forget a window and
		// change the dictionary mid-loop.
		foreach ((string id, Shown s) in windows.ToList())
		{
			if (!s.Placed)
			{
				continue;
			}

			keep = true;
			if (host.Pointer(out int x, out int y, out bool down))
			{
				Update(id, s, (x, y, down));
			}
		}
		// With no placed window the timer is not re-armed. The next Place restarts it through
		// Start.
		polling = keep;
		if (keep)
		{
			host.After(Poll, Tick);
		}
	}

	/// <summary>Acts on one window's pointer: swaps its clip when the cursor
	/// crosses onto or off the body, and decides whether an approach has
	/// arrived.</summary>
	private void Update(string id, Shown s, (int X, int Y, bool Down)? pointer)
	{
		if (!s.Placed)
		{
			return;
		}

		double scale = s.Dpi / 96.0;
		bool moved = false;
		// Stays NaN until a pointer position has been read for this window.
		double cx = double.NaN;
		double cy = double.NaN;
		if (pointer is (int px, int py, bool down))
		{
			// The first reading never counts as movement, since there is nothing to compare it
			// with.
			moved = s.Last is (int lx, int ly) && (lx != px || ly != py);
			s.Last = (px, py);
			// Offsets are converted to the window's DIPs. At 120 DPI the scale is 1.25, so a
			// pointer 100 px right of the frame's left edge gives cx = 80.
			cx = (px - s.Frame.X) / scale;
			cy = (py - s.Frame.Y) / scale;
			// While a button is down nothing changes: the clip stays as it
			// was until the button is released.
			if (down)
			{
				// Returns before the clip and the signals, but after Last is stored, so movement
				// made while the button was down is not counted again on release.
				return;
			}
		}
		else if (s.Last is (int lastX, int lastY))
		{
			cx = (lastX - s.Frame.X) / scale;
			cy = (lastY - s.Frame.Y) / scale;
		}

		// The silhouette alone says whether the pointer is on the body;
		// until it is known, nothing is on the body yet.
		bool on = s.Mask?.Contains(cx, cy) ?? false;

		// The clip is the interactive rectangles in pixels, so the
		// transparent pixels around an avatar fall through to the desktop.
		List<IslandRect> areas = Rects(s, Decide(s.Rect, s.Mask, s.Regions, cx, cy))
		   .Select(r => Island.ToPx(
			  new IslandArea(r.X, r.Y, r.Width, r.Height),
			  s.Dpi))
		   .ToList();
		// The host is told only when the clip actually changes, not on every tick.
		if (s.Clipped is null || !s.Clipped.SequenceEqual(areas))
		{
			s.Clipped = areas;
			host.Clip(id, areas);
		}
		// Without a fresh reading only the clip is refreshed. Body signals and the feed wait for
		// the poll.
		if (pointer is null)
		{
			return;
		}

		if (on != s.OnHer)
		{
			s.OnHer = on;
			// Leaving the body clears OnHer and Reached without raising a signal.
			s.Reached = on && moved;
			if (on)
			{
				Signal?.Invoke(new AvatarSignal(Window: id, Hover: true, Moved: moved));
			}
		}
		else if (on && moved && !s.Reached)
		{
			s.Reached = true;
			Signal?.Invoke(new AvatarSignal(Window: id, Hover: true, Moved: true));
		}

		Feed(id, s, cx, cy);
	}

	/// <summary>Whether the whole draw rectangle stays clickable: yes until
	/// both the rectangle and the silhouette are known or while the pointer is
	/// outside the rectangle, and otherwise only while the pointer is on the
	/// silhouette or on one of the named regions.</summary>
	public static bool Decide(AvatarArea? rect, AvatarMask? mask, IReadOnlyList<AvatarArea> regions, double x, double y)
	{
		// True means the whole draw rectangle goes into the clip.
		if (rect is null || mask is null || !rect.Contains(x, y))
		{
			return true;
		}

		return mask.Contains(x, y) || regions.Any(r => r.Contains(x, y));
	}

	/// <summary>What the avatar takes: the rectangle it draws, or the cells
	/// of its silhouette - and always the regions it names.</summary>
	private static IEnumerable<AvatarArea> Rects(Shown s, bool full)
	{
		// Without a draw rectangle only the named regions are clickable, which may be nothing.
		if (s.Rect is null)
		{
			return s.Regions;
		}
		if (!full && s.Mask is { } mask)
		{
			return mask.Areas(Grow).Concat(s.Regions);
		}
		return new[] { s.Rect }.Concat(s.Regions);
	}

	/// <summary>Hands over the pointer's place on the avatar. Only inside the
	/// reach the window stated, and only once it has moved at least a step
	/// since the last report; leaving the reach is reported once.</summary>
	private void Feed(string id, Shown s, double x, double y)
	{
		if (s.Reach is not { } reach)
		{
			return;
		}
		double scale = s.Dpi / 96.0;
		double width = s.Frame.Width / scale;
		double height = s.Frame.Height / scale;
		// The reach extends every side. A 200 by 100 DIP window with reach 50 spans x -50..250 and
		// y -50..150.
		bool near = x >= -reach && y >= -reach && x <= width + reach && y <= height + reach;
		if (!near)
		{
			if (s.Sent is not null)
			{
				s.Sent = null;
				Signal?.Invoke(new AvatarSignal(id, Hover: false, Moved: false, Away: true));
			}
			return;
		}
		// A move under three DIPs from the last report is dropped without updating Sent, so slow
		// drift is still reported once it adds up to a step.
		if (s.Sent is (double lx, double ly) && Math.Sqrt(((x - lx) * (x - lx)) + ((y - ly) * (y - ly))) < FeedStep)
		{
			return;
		}
		s.Sent = (x, y);
		Signal?.Invoke(new AvatarSignal(
		   id,
		   Hover: false,
		   Moved: false,
		   Away: false,
		   X: Math.Round(x, 1),
		   Y: Math.Round(y, 1)));
	}

	/// <summary>One avatar window's standing state.</summary>
	private sealed class Shown
	{
		public int Dpi = 96;
		public IslandRect Frame;

		/// <summary>Set once the window itself is up, which is what the
		/// pointer read is gated on.</summary>
		public bool Placed;

		/// <summary>The draw rectangle the window reported, in its own
		/// DIPs.</summary>
		public AvatarArea? Rect;

		/// <summary>The silhouette the window reported.</summary>
		public AvatarMask? Mask;

		public List<IslandRect>? Clipped;

		/// <summary>Where the window said the avatar's pixels are outside its
		/// own draw rectangle. A cursor on any of them is at the body.</summary>
		public List<AvatarArea> Regions = new();

		/// <summary>
		/// The last pointer reading in physical screen pixels, kept so a reclip without a fresh
		/// reading can reuse it.
		/// </summary>
		public (int X, int Y)? Last;

		/// <summary>How far outside the window the pointer is fed, in DIPs;
		/// unset while the feed is off.</summary>
		public double? Reach;

		public bool OnHer;
		public bool Reached;
		/// <summary>
		/// The last fed position in DIPs. It is null until the first report after the feed starts
		/// or after the pointer leaves the reach.
		/// </summary>
		public (double X, double Y)? Sent;
	}
}

/// <summary>
/// A music player the shell recognises, by its executable or by its package.
/// </summary>
public sealed record MusicApp(string Kind, string Exe, IReadOnlyList<string> Packages, bool Songs)
{
	/// <summary>The players recognised out of the box.</summary>
	public static readonly IReadOnlyList<MusicApp> Known = new[]
	{
		new MusicApp("spotify", "spotify.exe", new[] { "SpotifyAB.SpotifyMusic_" }, false),
		new MusicApp("apple_music", "applemusic.exe", new[] { "AppleInc.AppleMusicWin_" }, true),
		new MusicApp("itunes", "itunes.exe", new[] { "AppleInc.iTunes_" }, false),
	};

	/// <summary>The known players, plus a test entry for each comma-separated
	/// executable in <paramref name="extra"/>.</summary>
	public static IReadOnlyList<MusicApp> With(string? extra) =>
	   Known
	   .Concat((extra ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
		  .Select(exe => new MusicApp("test", exe, Array.Empty<string>(), true)))
	   .ToList();

	/// <summary>Whether a reported session was reported by this player: a desktop
	/// player by its executable, a packaged player by its package prefix.</summary>
	public bool Session(string id) =>
	   id.Equals(Exe, StringComparison.OrdinalIgnoreCase)
	   || id.EndsWith("\\" + Exe, StringComparison.OrdinalIgnoreCase)
	   || Packages.Any(p => id.StartsWith(p, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One row of the running-process listing: enough of it to tell an app's
/// own tree from a lookalike that happens to carry its name.</summary>
public sealed record MusicProcess(int Pid, int Parent, string Exe)
{
	/// <summary>The lowest pid whose parent lies outside the set of processes
	/// with this executable name.</summary>
	public static int? Root(IReadOnlyList<MusicProcess> processes, string exe)
	{
		List<MusicProcess> mine = processes.Where(p => p.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase)).ToList();
		HashSet<int> ids = mine.Select(p => p.Pid).ToHashSet();
		// For example, pids 10 (parent 4), 12 and 14 (parent 10) give 10. The result is null when
		// no process matches or every match has a matching parent.
		return mine.Where(p => !ids.Contains(p.Parent)).OrderBy(p => p.Pid).FirstOrDefault()?.Pid;
	}
}

/// <summary>One media session as reported by the system.</summary>
/// <param name="App">The executable that reports it, if any.</param>
/// <param name="Status">The session's playback status.</param>
public sealed record MusicSession(string App, string Status);
