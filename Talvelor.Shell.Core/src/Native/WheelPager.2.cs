namespace Talvelor.Shell.Core.Native;

/// Discrete wheel clicks to pager turns: one step per wheel gesture, 500 ms cooldown. Trackpads
/// produce a column of small deltas with timing identical to mouse wheels, so sub-threshold
/// deltas accumulate into one gesture and a gap pauses it rather than ending it.
public sealed class WheelPager
{
	public const double Threshold = 40;
	public const long CooldownMs = 500;
	public const long PauseMs = 250;

	private double across;
	private double down;
	private long? last;
	private long? turned;

	/// Returns -1, 0 or +1 and advances the state. Positive is what a wheel click pages forward.
	public int Step(double delta, bool horizontal, long ms)
	{
		// A gap over 250 ms discards partial sums, so small deltas only add up within one unbroken
		// run.
		if (last is { } previous && ms - previous > PauseMs) { across = 0; down = 0; }
		last = ms;
		// Deltas inside the cooldown are dropped, not saved; last still advances, so steady
		// scrolling never counts as a gap.
		if (turned is { } at && ms - at < CooldownMs) return 0;
		if (horizontal) across += delta; else down += delta;
		// Horizontal wins when both pass: across 45 with down -60 turns +1.
		var turn = Math.Abs(across) >= Threshold ? across : Math.Abs(down) >= Threshold ? down : 0;
		if (turn == 0) return 0;
		across = 0;
		down = 0;
		this.turned = ms;
		return turn > 0 ? 1 : -1;
	}
}
