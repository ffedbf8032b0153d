namespace Talvelor.Shell.Core.Native;

/// <summary>
/// How far the transcribing fill has climbed: it takes its full width over the expected span of a
/// transcription, and stays full past it.
/// </summary>
public static class TranscribingProgress
{
    /// <summary>The span a transcription is expected to take.</summary>
    public const double ExpectedSeconds = 4;

    /// <summary>The share of the width, 0 to 1, after <paramref name="seconds"/>.</summary>
    public static double At(double seconds) => Math.Clamp(seconds / ExpectedSeconds, 0, 1);
}
