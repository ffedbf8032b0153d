using System.Globalization;
using System.Text.Json;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>Decisions about running scripts in, and taking snapshots of, the
/// side panel's pages, made without a browser.
///
/// Everything here works on the replies of the browser's debugging protocol,
/// so it can be checked without a web view.</summary>
public static partial class SidePanelPagePolicy
{
    /// <summary>The prefix every scripting command's run name carries.</summary>
    public const string Prefix = "talvelor-page:";

    /// <summary>The isolated-world name integrated pages route their saved
    /// code through. Unrelated to the run-name prefix above.</summary>
    public const string World = "talvelor-side-panel";

    /// <summary>Re-check interval while a run waits for attached and visible.</summary>
    public const int RetryMs = 250;
    /// <summary>Outer ceiling on a scripting-command dispatch.</summary>
    public const int RunLimitMs = 30_000;
    /// <summary>Patience with a screenshot taken while a load is in flight.</summary>
    public const int SnapshotWaitMs = 3_000;
    /// <summary>The longest a screenshot is kept waiting.</summary>
    public const int SnapshotLimitMs = 10_000;

    /// <summary>Whether a script name is a scripting command's: it carries the
    /// prefix, has something after it, and is at most 100 text elements
    /// long.</summary>
    public static bool IsName(string? name) =>
        name is not null
        && name.StartsWith(Prefix, StringComparison.Ordinal)
        && name.Length > Prefix.Length
        && new StringInfo(name).LengthInTextElements <= 100;

    /// <summary>How long the side panel may stay invisible before a run
    /// fails: the requested time clamped to 0 to 30000 ms, or 8000 ms when
    /// none is given.</summary>
    public static double Wait(double? waitMs)
    {
        // Examples: NaN gives 8000, 45000 gives 30000, and -5 gives 0.
        return waitMs is double ms && !double.IsNaN(ms) ? Math.Clamp(ms, 0, 30000) : 8000;
    }

    /// <summary>The expression that runs an editor-supplied JS function.
    ///
    /// The body only ever gets its arguments as parameters. Keys are
    /// interpolated as identifiers, which is why a non-identifier key is
    /// rejected rather than escaped. Values cross as JSON and are applied as
    /// the arguments.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z_$][A-Za-z0-9_$]*$")]
    private static partial System.Text.RegularExpressions.Regex Identifier();

    public static string? Expression(string body, IReadOnlyDictionary<string, JsonElement>? args)
    {
        var names = new List<string>();
        var values = new List<JsonElement>();
        foreach (var (key, value) in args ?? new Dictionary<string, JsonElement>())
        {
            // One bad key makes the whole result null rather than dropping that key, so the caller
            // has nothing to run.
            if (!Identifier().IsMatch(key))
                return null!;
            names.Add(key);
            values.Add(value);
        }
        // The body sits on lines of its own, so a trailing // comment in it cannot swallow the
        // closing brace.
        var fn = $"(async function({string.Join(", ", names)}) {{\n{body}\n}})";
        // Serialized as a JSON array in the same order as names, so each value lands on its own
        // parameter.
        var json = JsonSerializer.Serialize(values);
        // Any non-string result comes back as ''. A throw or a rejection is caught, so the
        // evaluation itself always resolves to an { ok } object.
        return "(async () => { try { const v = await " + fn + ".apply(undefined, " + json
            + "); return { ok: true, value: typeof v === 'string' ? v : '' }; }"
            + " catch (e) { return { ok: false, message: String((e && e.message) || e) }; } })()";
    }

    /// <summary>The id of the top frame in the browser's frame tree.</summary>
    public static string MainFrame(string tree)
    {
        using var json = JsonDocument.Parse(tree);
        // GetProperty throws when the reply has no frameTree.
        return Frame(json.RootElement.GetProperty("frameTree"), "id")!;
    }

    /// <summary>The id of the child frame with the given name, kept only
    /// while it holds a loaded page rather than nothing or about:blank.</summary>
    public static string? ChildFrame(string tree, string name)
    {
        using var json = JsonDocument.Parse(tree);
        var root = json.RootElement.GetProperty("frameTree");
        if (!root.TryGetProperty("childFrames", out var kids))
            return null;
        // Only direct children of the top frame are searched, and the first loaded one with the
        // name wins.
        foreach (var kid in kids.EnumerateArray())
        {
            if (Frame(kid, "name") == name && Loaded(Frame(kid, "url")))
                return Frame(kid, "id");
        }
        return null;
    }

    /// <summary>The id of a frame tree's frame when it has the given name,
    /// is a child of the main frame and holds a loaded page.</summary>
    public static string? TargetFrame(string tree, string name, string mainFrame)
    {
        using var json = JsonDocument.Parse(tree);
        var frame = json.RootElement.GetProperty("frameTree");
        // Here the tree's root is the frame itself, so its parent has to be the main frame.
        return Frame(frame, "name") == name && Frame(frame, "parentId") == mainFrame && Loaded(Frame(frame, "url"))
            ? Frame(frame, "id")
            : null;
    }

    /// <summary>Whether an attached target is a child frame, and the session
    /// its commands flow through.</summary>
    public static bool IsFrameTarget(string attached, out string session)
    {
        // Assigned first so every false return leaves an empty session.
        session = "";
        using var json = JsonDocument.Parse(attached);
        if (!json.RootElement.TryGetProperty("targetInfo", out var target))
            return false;
        if (!target.TryGetProperty("type", out var type) || type.GetString() is not "iframe")
            return false;
        // An empty session id is refused, so "" never stands for a held frame.
        if (!json.RootElement.TryGetProperty("sessionId", out var s) || s.GetString() is not { Length: > 0 } id)
            return false;
        session = id;
        return true;
    }

    /// <summary>The session that went away; empty when the shape is unknown,
    /// which cannot be any session a frame is held under.</summary>
    public static string DetachedSession(string detached)
    {
        using var json = JsonDocument.Parse(detached);
        return !json.RootElement.TryGetProperty("sessionId", out var s) ? "" : s.GetString() ?? "";
    }

    private static bool Loaded(string? url) => !string.IsNullOrEmpty(url) && url != "about:blank";

    /// <summary>
    /// A field that is present but not a string reads as absent.
    /// </summary>
    private static string? Frame(JsonElement node, string field) =>
        node.TryGetProperty("frame", out var f) && f.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>Which execution context an answer belongs to, by its
    /// number.</summary>
    public static int WorldContext(string answer)
    {
        using var json = JsonDocument.Parse(answer);
        // Throws when the id is missing or not an integer.
        return json.RootElement.GetProperty("executionContextId").GetInt32();
    }

    /// <summary>What a scripting command's evaluation came to.
    ///
    /// A thrown exception, a rejected result and an unreadable answer all come
    /// back as the same failure; a message is carried where one was
    /// given.</summary>
    public static Dictionary<string, object?> Outcome(string answer)
    {
        using var json = JsonDocument.Parse(answer);
        var root = json.RootElement;
        if (root.TryGetProperty("exceptionDetails", out var ex))
        {
            // The exception's description is preferred, and the details' own text is the fallback.
            var text = ex.TryGetProperty("exception", out var exc) && exc.TryGetProperty("description", out var d)
                ? d.GetString()
                : null;
            text ??= ex.TryGetProperty("text", out var t) ? t.GetString() : null;
            return Failure("script_failed", text ?? "");
        }
        if (root.TryGetProperty("result", out var result)
            && result.TryGetProperty("value", out var value)
            && value.ValueKind == JsonValueKind.Object)
        {
            // Only a JSON true counts as success. A truthy number or string does not.
            if (value.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var text = value.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : "";
                return new Dictionary<string, object?> { ["ok"] = true, ["value"] = text };
            }
            var message = value.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : "";
            return Failure("script_failed", message!);
        }
        return Failure("script_failed", "");
    }

    /// <summary>A failed scripting command's result.
    ///
    /// One shape for every way an evaluation can fail, so the caller can branch
    /// on what it is rather than on which of the places it can come from. A
    /// message is only carried when one is not empty.</summary>
    public static Dictionary<string, object?> Failure(string error, string message = "")
    {
        var fail = new Dictionary<string, object?> { ["ok"] = false, ["error"] = error };
        // An empty message is left out entirely rather than sent as "".
        if (message != "")
            fail["message"] = message;
        return fail;
    }

    /// <summary>Everything a snapshot needs to know about how the page is laid
    /// out, read from one reply rather than two.</summary>
    public readonly record struct Viewport(int Width, int Height, double PageX, double PageY, double Scale);

    public static Viewport Metrics(string answer)
    {
        using var json = JsonDocument.Parse(answer);
        var root = json.RootElement;
        var css = root.GetProperty("cssLayoutViewport");
        // Scale from the two viewports rather than a dedicated field: their
        // ratio is the factor between a CSS pixel and a device one.
        double scale = 1;
        // Example: a visual clientWidth of 800 over a CSS clientWidth of 400 gives scale 2. A zero
        // CSS width keeps scale 1.
        if (root.TryGetProperty("visualViewport", out var visual) &&
            root.TryGetProperty("cssVisualViewport", out var cssVisual))
        {
            var cssWidth = cssVisual.GetProperty("clientWidth").GetDouble();
            if (cssWidth > 0)
                scale = visual.GetProperty("clientWidth").GetDouble() / cssWidth;
        }
        return new(
            css.GetProperty("clientWidth").GetInt32(),
            css.GetProperty("clientHeight").GetInt32(),
            css.TryGetProperty("pageX", out var x) ? x.GetDouble() : 0,
            css.TryGetProperty("pageY", out var y) ? y.GetDouble() : 0,
            scale > 0 ? scale : 1);
    }

    /// <summary>Which whole pixels a region of the viewport covers.
    ///
    /// Rounded outwards so not one bit of the element is left out, and clamped
    /// to the image. <c>null</c> when nothing of the region is in the image,
    /// which is a failure rather than an empty picture. Anything not finite is
    /// refused too.</summary>
    public static (int X, int Y, int Width, int Height)? SnapshotArea(CssRect rect, int width, int height)
    {
        // Rejected before rounding, because Floor and Ceiling would carry NaN or infinity through
        // to the int casts.
        if (new[] { rect.X, rect.Y, rect.Width, rect.Height }.Any(v => double.IsNaN(v) || double.IsInfinity(v))
            || rect.Width <= 0 || rect.Height <= 0)
            return null;
        // Example: X 10.4 and Width 20.2 give left 10 and right ceil(30.6) = 31, so the width is
        // 21.
        var left = Math.Max(Math.Floor(rect.X), 0);
        var top = Math.Max(Math.Floor(rect.Y), 0);
        var right = Math.Min(Math.Ceiling(rect.X + rect.Width), width);
        var bottom = Math.Min(Math.Ceiling(rect.Y + rect.Height), height);
        // A region lying wholly off the image clamps to less than one pixel and is refused.
        if (right - left < 1 || bottom - top < 1)
            return null;
        return ((int)left, (int)top, (int)(right - left), (int)(bottom - top));
    }

    /// <summary>The parameters a screenshot of a region is requested with.</summary>
    /// <remarks>Written in the protocol's terms, so it does not depend on the
    /// web view's own types.</remarks>
    public static object Screenshot((int X, int Y, int Width, int Height) area, Viewport viewport) =>
        new
        {
            format = "png",
            // The region is offset by the page's scroll position, and the
            // clip's scale undoes the page zoom.
            clip = new
            {
                x = area.X + viewport.PageX,
                y = area.Y + viewport.PageY,
                width = area.Width,
                height = area.Height,
                scale = 1 / viewport.Scale,
            },
        };

    /// <summary>What a snapshot's answer turns into.
    ///
    /// The width and height are taken out of the PNG rather than asserted, so
    /// what the caller is given is what the image actually is. A reply that is
    /// not base64 at all, or whose header does not read as a PNG, is said not
    /// to be one.</summary>
    public static Dictionary<string, object?>? Snapshot(string answer)
    {
        using var json = JsonDocument.Parse(answer);
        if (!json.RootElement.TryGetProperty("data", out var data) || data.GetString() is not { } b64)
            return null;
        byte[] png;
        try
        {
            png = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return null;
        }
        // The reply's base64 is passed on as given, not re-encoded from the decoded bytes.
        if (PngSize(png) is not (int width, int height))
            return null;
        return new() { ["ok"] = true, ["image"] = b64, ["format"] = "png", ["width"] = width, ["height"] = height };
    }

    /// <summary>Width and height read out of a PNG's IHDR block, or <c>null</c>
    /// when the bytes are not one.</summary>
    public static (int Width, int Height)? PngSize(byte[] png)
    {
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // 24 bytes are the 8-byte signature, the 4-byte chunk length, the 4-byte type, and then
        // width and height at 16 and 20.
        if (png.Length < 24
            || !png.AsSpan(0, 8).SequenceEqual(signature)
            || png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
            return null;
        // Big-endian, as PNG stores it. A value with the top bit set reads as negative and is
        // refused below.
        static int At(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        int width = At(png, 16), height = At(png, 20);
        return width <= 0 || height <= 0 ? null : (width, height);
    }
}
