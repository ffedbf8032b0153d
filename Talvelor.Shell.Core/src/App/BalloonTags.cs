namespace Talvelor.Shell.Core.App;

/// <summary>What a balloon's click may still answer for.</summary>

public sealed class BalloonTags {
	/// <summary>A recreated icon re-announces the same visible generation; shorter than any orderly replacement.</summary>

	public static readonly TimeSpan Grace = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Empty means no known balloon; Shows never matches an empty tag.
	/// </summary>
	private string tag = "";
	/// <summary>
	/// In the caller's millisecond clock. Gone clears the tag only once Grace (1000 ms) has passed
	/// since Shown: Shown at 5000 then Gone at 5400 keeps it, while Gone at 6000 clears it.
	/// </summary>
	private long shownAt;

	/// <summary>The single known-visible Windows balloon.</summary>

	public string Current => tag;

	/// <summary>Windows placed this balloon at the given time.</summary>
	public void Shown(string? tag, long nowMs) { this.tag = tag ?? ""; shownAt = nowMs; }

	/// <summary>Windows removed it. Immediate forget is wrong here: the tray delivers NIN_BALLOONHIDE before a standard recreation's NIM_ADD, and clearing then would arm a live balloon.</summary>
	public void Gone(long nowMs) { if (nowMs - shownAt >= Grace.TotalMilliseconds) tag = ""; }

	/// <summary>Returns the tag and forgets it: one balloon, one click.</summary>
	public string Clicked() { var t = tag; tag = ""; return t; }

	/// <summary>Whether this tag's balloon is the visible one.</summary>
	public bool Shows(string tag) => tag != "" && this.tag == tag;

	/// <summary>NIM_DELETE and shutdown cannot retract an already-posted callback.</summary>
	public void Cleared() => tag = "";
}
