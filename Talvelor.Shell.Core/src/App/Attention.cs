namespace Talvelor.Shell.Core.App;

/// <summary>
/// Whether the machine's owner is here: input idle time, time since the last key, and what
/// forecloses attention — locked, screensaver, display asleep, a session that has switched away,
/// a fullscreen window covering the monitor the overlay is on.
/// </summary>
public sealed record Attention(double IdleSeconds, double? SinceKeySeconds, bool Locked, bool Screensaver, bool DisplayAsleep, bool SessionActive, bool Fullscreen);
