using System.Text.Json;

namespace Talvelor.Shell.Core.Windows;

/// <summary>A request to evaluate a function body in a frame.</summary>
public sealed class FrameEvalOp
{
    /// <summary>
    /// Keys have to be JS identifiers. Expression turns any other key into a null expression.
    /// </summary>
    public Dictionary<string, JsonElement>? Args { get; set; }

    /// <summary>
    /// Null or NaN means 8000 ms. Other values are clamped to 0 to 30000.
    /// </summary>
    public double? WaitMs { get; set; }

    public string Frame { get; set; } = "";

    public string Body { get; set; } = "";
}

/// <summary>A request to take a snapshot of a region of a frame.</summary>
public sealed class FrameSnapshotOp
{
    public string Frame { get; set; } = "";

    /// <summary>
    /// In CSS pixels of the viewport, before scroll offset or zoom are applied.
    /// </summary>
    public CssRect Rect { get; set; } = new CssRect();
}

/// <summary>A rectangle in CSS pixels.</summary>
public sealed class CssRect
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}
