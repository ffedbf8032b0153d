using System;

namespace Talvelor.Shell;

/// <summary>Dictation level bars: heights that follow the voice's level, tallest in the middle,
/// each one jittered so the row moves like speech.</summary>
internal static class IslandVoiceBars
{
    /// <summary>How many bars the row holds.</summary>
    public const int Count = 5;

    /// <summary>Each bar's share of the full height: the middle one reaches highest.</summary>
    private static readonly double[] Envelope = [0.55, 0.8, 1, 0.8, 0.55];

    /// <summary>The bars' heights for a level from 0 to 1, between least and height.</summary>
    public static double[] Speech(double level, double height, Func<double> random, double least)
    {
        var bars = new double[Count];
        for (var i = 0; i < Count; i++)
            bars[i] = least + Math.Max(0, height - least) * level * Envelope[i] * (0.6 + 0.4 * random());
        return bars;
    }
}
