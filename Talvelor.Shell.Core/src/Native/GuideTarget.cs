using System.Text.Json.Serialization;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>The asker's guide options as they arrive.</summary>
public sealed class CuGuide {
    public bool Hide {get;set;}
    public double? X {get;set;}
    public double? Y {get;set;}
    public string? Hint {get;set;}
    /// <summary>
    /// Only the hold is renamed in JSON; the other properties keep their default names.
    /// </summary>
    [JsonPropertyName("hold_ms")]
    public double? HoldMs {get;set;}
}

/// <summary>The asker's guide in the native unit, validated once: where the pointer goes and
/// how long the glow holds it there — 500 to 15000 milliseconds, 2.8 seconds by default.</summary>
/// <param name="X">The point's x in device pixels.</param>
/// <param name="Y">The point's y in device pixels.</param>
/// <param name="Hint">What to tell the user next to it, trimmed and shortened for the
/// card the flash paints — null for no card.</param>
/// <param name="HoldMs">How long the flash lasts, clamped to 500 to 15000.</param>
public sealed record CuGuideTarget(int X, int Y, string? Hint, int HoldMs) {
    public const int MinHoldMs = 500, MaxHoldMs = 15000, DefaultHoldMs = 2800, MaxHintChars = 240;
    // Anything farther is no point on any desk, and rounding it to an int could wrap.
    const double Reach = 1e6;

    /// <summary>The guide options read: coordinates must be present, finite and in reach;
    /// the hold is the asker's number clamped, or the default when absent.</summary>
    public static CuGuideTarget From(CuGuide g) {
        // Both coordinates are required. NaN, infinity and anything beyond 1e6 are rejected before
        // rounding, so the int cast always fits.
        if (g.X is not {} vbsX || g.Y is not {} vbsY || !double.IsFinite(vbsX) || !double.IsFinite(vbsY)
            || Math.Abs(vbsX) > Reach || Math.Abs(vbsY) > Reach)
            throw new ShellException("bad coordinates");
        // An infinite or NaN hold counts as absent. 100 becomes 500, 20000 becomes 15000, and null
        // becomes 2800.
        var holdMs = g.HoldMs is {} h && double.IsFinite(h) ? (int)Math.Round(Math.Clamp(h, MinHoldMs, MaxHoldMs)) : DefaultHoldMs;
        // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        return new((int)Math.Round(vbsX), (int)Math.Round(vbsY), CleanHint(g.Hint), holdMs);
    }

    /// <summary>The hint's text, trimmed: absent or blank is no hint; a long one is cut
    /// short with an ellipsis, never splitting a surrogate pair.</summary>
    public static string? CleanHint(string? hint) {
        var text = hint?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        if (text.Length > MaxHintChars) {
            // Keeping 239 characters and adding the ellipsis makes at most 240. A 300-character
            // hint keeps its first 239, with trailing blanks dropped.
            var at = MaxHintChars-1;
            // text[at-1] is the last character kept, so a lead surrogate there is dropped along
            // with its tail.
            if (char.IsHighSurrogate(text[at-1]))
                at--; // never keep a lead unit without its tail
            text = text[..at].TrimEnd()+"…";
        }
        return text;
    }

    /// <summary>The guide's plan: both endpoints, the glide time for the distance, and this
    /// target's hold and hint.</summary>
    public CuGuidePlan Plan(double fromX, double fromY, int toX, int toY, double scale) =>
        new((int)Math.Round(fromX), (int)Math.Round(fromY), toX, toY, scale, CuGuidePlan.GlideFor(fromX, fromY, toX, toY, scale), HoldMs, Hint);
}
