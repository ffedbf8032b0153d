using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvelor.Shell.Core.Windows;

/// <summary>A script to evaluate in a frame of a side-panel page, with its named arguments.</summary>
public sealed class FrameEvalOp
{
    public string Frame { get; set; } = "";
    public string Body { get; set; } = "";
    public Dictionary<string, JsonElement>? Args { get; set; }
    public double? WaitMs { get; set; }
}

public sealed class FrameSnapshotOp
{
    public string Frame { get; set; } = "";
    public CssRect Rect { get; set; } = new();
}

/// <summary>An iframe's box on the page, in CSS pixels like everything else a side-panel page is asked for.</summary>
public sealed class CssRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>
/// Reaches into the page of an open side panel.
///
/// The name is the address: `talvelor-page:` plus what to find there.
/// </summary>
public static partial class SidePanelPagePolicy
{
    /// <summary>A page is asked for by the name it was given on its address.</summary>
    public const string Prefix = "talvelor-page:";

    /// <summary>
    /// Name of the isolated world whose context WorldContext reads back.
    /// </summary>
    public const string World = "talvelor-side-panel";
    public const int RetryMs = 250;
    public const int RunLimitMs = 30_000;
    public const int SnapshotWaitMs = 3000;
    public const int SnapshotLimitMs = 10_000;

    /// <summary>
    /// At least one character must follow the prefix. The 100 limit counts text elements of the
    /// whole name, prefix included, so 86 remain for the rest.
    /// </summary>
    public static bool IsName(string? name) =>
        name is { } n
        && n.StartsWith(Prefix, StringComparison.Ordinal)
        && n.Length > Prefix.Length
        && new System.Globalization.StringInfo(n).LengthInTextElements <= 100;

    /// <summary>How long a loading page is waited out — absent or NaN means 8000, otherwise clamped to 0–30000.</summary>
    public static double Wait(double? waitMs) =>
        waitMs is { } ms && !double.IsNaN(ms) ? Math.Clamp(ms, 0, 30000) : 8000;

    /// <summary>
    /// Keys are spliced verbatim into the parameter list, so only plain ASCII identifiers pass.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_$][A-Za-z0-9_$]*$")]
    private static partial Regex Identifier();

    /// <summary>The evaluate argument: invoke the body as an async function of the named arguments — awaited, so a promise-returning body is dispatched whole. Nothing when an argument's name is not an identifier.</summary>
    public static string? Expression(string? body, IReadOnlyDictionary<string, JsonElement>? args)
    {
        var names = new List<string>();
        var values = new List<JsonElement>();
        // Null args gives a function with no parameters.
        foreach (var (key, value) in args ?? new Dictionary<string, JsonElement>())
        {
            // One bad key rejects the whole expression rather than being dropped.
            if (!Identifier().IsMatch(key)) return null;
            names.Add(key);
            values.Add(value);
        }
        // Values go in as one JSON array, matched to names by position. The body sits on its own
        // lines so a trailing // comment cannot swallow the closing brace. Errors thrown by the
        // body come back as ok false with a message; a non-string result becomes ''.
        return $"(async () => {{ try {{ const v = await (async function({string.Join(", ", names)}) {{\n{body}\n}}).apply(undefined, {JsonSerializer.Serialize(values)}); return {{ ok: true, value: typeof v === 'string' ? v : '' }}; }} catch (e) {{ return {{ ok: false, message: String((e && e.message) || e) }}; }} }})()";
    }

    /// <summary>The page frame's id in that FrameTree.</summary>
    public static string? MainFrame(string tree)
    {
        using var doc = JsonDocument.Parse(tree);
        // Throws when the answer has no frameTree.
        return Frame(doc.RootElement.GetProperty("frameTree"), "id");
    }

    /// <summary>The page frame's child frame with a given name, loaded past about:blank.</summary>
    public static string? ChildFrame(string tree, string? name)
    {
        using var doc = JsonDocument.Parse(tree);
        // Only direct children of the main frame are searched; a tree without childFrames gives
        // nothing.
        if (!doc.RootElement.GetProperty("frameTree").TryGetProperty("childFrames", out var children)) return null;
        foreach (var entry in children.EnumerateArray())
            if (Frame(entry, "name") == name && Loaded(Frame(entry, "url")))
                return Frame(entry, "id");
        return null;
    }

    /// <summary>The tree's own frame, when it has the given name, is a child of the main frame and is loaded past about:blank.</summary>
    public static string? TargetFrame(string tree, string? name, string mainFrame)
    {
        using var doc = JsonDocument.Parse(tree);
        var frame = doc.RootElement.GetProperty("frameTree");
        // All three must hold; a frame still at about:blank, or parented elsewhere, gives nothing.
        return Frame(frame, "name") == name && Frame(frame, "parentId") == mainFrame && Loaded(Frame(frame, "url"))
            ? Frame(frame, "id") : null;
    }

    /// <summary>An Attached event's target and session, when it is a frame target — the one a page rides on.</summary>
    public static bool IsFrameTarget(string attached, out string session)
    {
        session = "";
        using var doc = JsonDocument.Parse(attached);
        // An empty or missing sessionId is not a match, and session stays "".
        if (doc.RootElement.TryGetProperty("targetInfo", out var target) &&
            target.TryGetProperty("type", out var type) && type.GetString() == "iframe" &&
            doc.RootElement.TryGetProperty("sessionId", out var sid) &&
            sid.GetString() is { Length: > 0 } s) { session = s; return true; }
        return false;
    }

    /// <summary>The session a Detached event closes; `""` when it carries none.</summary>
    public static string DetachedSession(string detached)
    {
        using var doc = JsonDocument.Parse(detached);
        return doc.RootElement.TryGetProperty("sessionId", out var sid) ? sid.GetString() ?? "" : "";
    }

    /// <summary>
    /// Null, "" and about:blank all count as not loaded.
    /// </summary>
    private static bool Loaded(string? url) => !string.IsNullOrEmpty(url) && url != "about:blank";

    /// <summary>
    /// Null when the field is absent or not a string.
    /// </summary>
    private static string? Frame(JsonElement node, string field) =>
        node.TryGetProperty("frame", out var frame) && frame.TryGetProperty(field, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The shell-world context's id, from Page.createIsolatedWorld's answer.</summary>
    public static int WorldContext(string answer)
    {
        using var doc = JsonDocument.Parse(answer);
        return doc.RootElement.GetProperty("executionContextId").GetInt32();
    }

    /// <summary>
    /// An evaluation's answer: a thrown exception's description, else the
    /// script's own `{ ok, value | message }` result.
    /// </summary>
    public static Dictionary<string, object> Outcome(string answer)
    {
        using var doc = JsonDocument.Parse(answer);
        var root = doc.RootElement;
        if (root.TryGetProperty("exceptionDetails", out var thrown))
        {
            // The thrown value's description is preferred, then the detail's text, else an empty
            // message.
            var described = thrown.TryGetProperty("exception", out var exception) && exception.TryGetProperty("description", out var desc)
                ? desc.GetString() : null;
            described ??= thrown.TryGetProperty("text", out var text) ? text.GetString() : null;
            return Failure("script_failed", described ?? "");
        }
        if (root.TryGetProperty("result", out var result) &&
            result.TryGetProperty("value", out var ret) && ret.ValueKind == JsonValueKind.Object)
        {
            // Only JSON true counts as success; truthy values do not.
            var ok = ret.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            var message = ret.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "";
            return ok
                ? new Dictionary<string, object> { ["ok"] = true, ["value"] = ret.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "" }
                : Failure("script_failed", message!);
        }
        // A result that is not an object is a failure with no message.
        return Failure("script_failed", "");
    }

    public static Dictionary<string, object> Failure(string error, string message = "")
    {
        var r = new Dictionary<string, object> { ["ok"] = false, ["error"] = error };
        // An empty message is left out rather than stored as "".
        if (message != "") r["message"] = message;
        return r;
    }

    public readonly record struct Viewport(int Width, int Height, double PageX, double PageY, double Scale);

    /// <summary>The page's viewport in CSS pixels, and how far that is zoomed in: a screenshot whose CSS-pixel rect is clipped comes back at device resolution.</summary>
    public static Viewport Metrics(string answer)
    {
        using var doc = JsonDocument.Parse(answer);
        var content = doc.RootElement.GetProperty("cssLayoutViewport");
        // The visual viewport's width over its width in CSS pixels.
        double scale;
        // For example, a visual width of 1600 over a CSS visual width of 800 gives scale 2. If
        // either viewport is missing, or the CSS width is not positive, scale is 1.
        if (doc.RootElement.TryGetProperty("visualViewport", out var visual) &&
            doc.RootElement.TryGetProperty("cssVisualViewport", out var cssVisual) &&
            cssVisual.GetProperty("clientWidth").GetDouble() is { } cssWidth and > 0)
            scale = visual.GetProperty("clientWidth").GetDouble() / cssWidth;
        else
            scale = 1;
        // A non-positive scale falls back to 1, so Screenshot never divides by zero.
        return new Viewport(
            content.GetProperty("clientWidth").GetInt32(),
            content.GetProperty("clientHeight").GetInt32(),
            content.TryGetProperty("pageX", out var px) ? px.GetDouble() : 0,
            content.TryGetProperty("pageY", out var py) ? py.GetDouble() : 0,
            scale > 0 ? scale : 1);
    }

    /// <summary>
    /// An iframe's box in pixels of the viewport's top-left, clamped to it.
    /// Nothing once the frame has scrolled out of view or has no box at all.
    /// </summary>
    public static (int X, int Y, int W, int H)? SnapshotArea(CssRect rect, int width, int height)
    {
        // NaN, infinite, zero or negative sizes give nothing.
        if (new[] { rect.X, rect.Y, rect.Width, rect.Height }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ||
            rect.Width <= 0 || rect.Height <= 0) return null;
        // Edges are rounded outward so a fractional box is covered whole. For example, X -10.5 and
        // Width 100.2 give left max(-11, 0) = 0 and right ceil(89.7) = 90, so W is 90.
        var left = Math.Max(Math.Floor(rect.X), 0);
        var top = Math.Max(Math.Floor(rect.Y), 0);
        var right = Math.Min(Math.Ceiling(rect.X + rect.Width), width);
        var bottom = Math.Min(Math.Ceiling(rect.Y + rect.Height), height);
        // Less than one pixel left after clamping means the frame is out of view.
        return right - left < 1 || bottom - top < 1
            ? null : ((int)left, (int)top, (int)(right - left), (int)(bottom - top));
    }

    /// <summary>Page.captureScreenshot's parameters for that area, offset by the page's scroll and scaled back to CSS pixels.</summary>
    public static object Screenshot((int X, int Y, int W, int H) area, Viewport viewport) =>
        new { format = "png", clip = new { x = area.X + viewport.PageX, y = area.Y + viewport.PageY,
                  width = area.W, height = area.H, scale = 1 / viewport.Scale } };

    /// <summary>Page.captureScreenshot's answer, checked down to a readable PNG.</summary>
    public static Dictionary<string, object>? Snapshot(string answer)
    {
        using var doc = JsonDocument.Parse(answer);
        // No data, or JSON null data, gives nothing.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.GetString() is not { } base64) return null;
        byte[] png;
        // Bad base64 gives nothing instead of throwing.
        try { png = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        // The image is returned as the original base64 text; only its size comes from the decoded
        // header.
        return PngSize(png) is { } size
            ? new Dictionary<string, object> { ["ok"] = true, ["image"] = base64, ["format"] = "png",
                ["width"] = size.Width, ["height"] = size.Height }
            : null;
    }

    /// <summary>The pixel size in a PNG's IHDR, or nothing if these bytes are not one.</summary>
    public static (int Width, int Height)? PngSize(byte[] png)
    {
        // Reads a big-endian 32-bit value. A set high bit makes it negative, which the w > 0 check
        // rejects.
        static int At(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        // 24 bytes cover the signature, the first chunk's length and type, and the width and
        // height. IHDR must be the first chunk.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(signature) ||
            png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R') return null;
        var w = At(png, 16); var h = At(png, 20);
        return w > 0 && h > 0 ? (w, h) : null;
    }
}
