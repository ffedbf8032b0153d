using System.Security.Cryptography;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Ax;
using Talvelor.Shell.Core.Capture;
using Talvelor.Shell.Core.Frames;
using Talvelor.Shell.Core.Input;
using Talvelor.Shell.Core.Scroll;
using Talvelor.Shell.Core.Selection;
using Talvelor.Shell.Core.Session;
using Talvelor.Shell.Core.Wm;

namespace Talvelor.Shell.Core.Native;

/// One window's identity. Name is the owning app, the match key for window_bundle_ids.
public sealed record ContextWindow(long Window, string Title, string Name, string BundleId, bool Focused);

/// Window title and accessibility text. Window zero is the focused one.
public sealed record WindowText(string App, string BundleId, string Title, string Text);

/// Reads other apps' windows through the accessibility tree. A read can take seconds against a
/// busy app, so every caller runs it off the interactive path.
public sealed class WindowContext
{
	private readonly IWindowReader reader;
	private readonly TagLog log;
	public const int MaxChars = 100_000;
	private int listed;

	public WindowContext(IWindowReader reader, TagLog log)
	{
		this.reader = reader;
		this.log = log;
		// Starts at -1, which no count can equal, so the first listing always logs.
		listed = -1;
	}

	/// Lists the on-screen normal-layer windows, focused first. Each line a shift+hold prints
	/// runs this, so the count is logged only when it changes.
	public IReadOnlyList<ContextWindow> Windows()
	{
		var windows = reader.Windows();
		// Exchange stores the new count and hands back the old one, so concurrent callers each
		// compare against the value they replaced.
		if (Interlocked.Exchange(ref listed, windows.Count) != windows.Count)
			log.Info("windows listed", new() { ["count"] = windows.Count });
		return windows;
	}

	/// Window zero is the frontmost, read off the main thread. Throws when the window is gone.
	public WindowText Content(long window)
	{
		var started = DateTime.UtcNow;
		var result = reader.Read(window, MaxChars) ?? throw Context(window, started);
		// Trimmed here as well as passed to the reader: 120,000 chars come back as the first
		// 100,000.
		var text = result.Text.Length > MaxChars ? result.Text[..MaxChars] : result.Text;
		log.Info("window content read", new() { ["chars"] = text.Length, ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds });
		return result with { Text = text };
	}

	/// <summary>
	/// Returns the exception instead of throwing it so it can sit in the throw expression above;
	/// window zero means no focused window rather than a vanished one.
	/// </summary>
	private ShellException Context(long window, DateTime started)
	{
		log.Info("window content gone", new() { ["focused"] = window == 0 });
		return new ShellException(window == 0 ? "no_window" : "window_gone");
	}
}
