namespace Talvelor.Shell.Core.Native;

/// <summary>What a finished recording amounted to: where it stands and how long it ran.</summary>
public sealed record RecordingResult(string Path, long Bytes, long DurationMs);
