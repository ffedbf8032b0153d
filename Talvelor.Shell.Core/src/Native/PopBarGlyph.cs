/*
 * Immutable records describe a glyph as a sized set of parts, each with its data string, stroke,
 * fill, opacity settings and optional replay tracks that step a named property from a start value
 * through timed frames.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Only Data is required; a part given nothing else has zero stroke, no paints, full opacity and no
/// replay.
/// </summary>
public sealed record PopBarGlyphPart(
    string Data,
    double Stroke = 0,
    PopBarPaint? StrokePaint = null,
    PopBarPaint? Fill = null,
    bool FillInk = false,
    double Opacity = 1,
    double? RestOpacity = null,
    double RestShift = 0,
    double LitDelay = 0,
    IReadOnlyList<PopBarTrack>? Replay = null,
    double Length = 0);

public sealed record PopBarTrack(string Property, double From, IReadOnlyList<PopBarFrame> Frames);

public sealed record PopBarFrame(double Value, double Ms, string Ease = "linear");

public sealed record PopBarGlyph(
    double Width,
    double Height,
    IReadOnlyList<PopBarGlyphPart> Parts,
    double Opacity = 1,
    bool Spins = false,
    double? RestOpacity = null,
    double Fit = 1);
