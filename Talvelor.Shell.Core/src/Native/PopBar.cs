using System.Text.Json;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The pop bar's ops: the selection watch, placing, resizing, focusing and hiding the bar
/// window, and reading what is selected. Frames come from PopBarPlacement; the host only
/// carries them out, and is told where the bar stands so its gestures can skip it.
/// </summary>
public sealed class PopBar
{
    private readonly IPopBarHost host;
    private readonly Selection selection;
    private readonly TagLog log;
    private readonly object gate = new();
    private Action<PopBarOutput>? output;
    private bool watching;
    // The window that shows the bar, whose frame the host last heard of.
    private string? barWindow;

    public PopBar(IPopBarHost host, Selection selection, TagLog log)
    {
        this.host = host;
        this.selection = selection;
        this.log = log;
    }

    /// <summary>
    /// The host can't stop a watch, so it is started once and off only stops the forwarding.
    /// </summary>
    public void Watch(bool on, Action<PopBarOutput> output)
    {
        bool start;
        lock (gate)
        {
            this.output = on ? output : null;
            start = on && !watching;
            watching |= on;
        }
        if (start) host.Watch(Forward);
        log.Info("popbar watch", new Dictionary<string, object?> { ["on"] = on });
    }

    private void Forward(PopBarOutput value)
    {
        Action<PopBarOutput>? to;
        lock (gate) to = output;
        to?.Invoke(value);
    }

    public void Show(PopBarShowOp op)
    {
        var frame = PopBarPlacement.Place(op, host.Monitor(op.X, op.Y));
        barWindow = op.Window;
        // The host is told the frame the window really got, when it reports one.
        host.Bar(host.Show(op.Window, frame) ?? frame);
    }

    /// <summary>A window with no frame, not shown, is left as it is.</summary>
    public void Resize(PopBarResizeOp op)
    {
        if (host.Frame(op.Window) is not { } frame) return;
        var next = PopBarPlacement.Resize(frame, op.Width, op.Height, host.Monitor(frame.Left, frame.Top),
            keepBottom: op.Keep == "bottom");
        var shown = host.Reshape(op.Window, next) ?? next;
        if (op.Window == barWindow) host.Bar(shown);
    }

    public void Focus(PopBarFocusOp op) => host.Focus(op.Window, op.On);

    public void Hide(string window)
    {
        host.Hide(window);
        if (window != barWindow) return;
        barWindow = null;
        host.Bar(null);
    }

    /// <summary>The bar window was dragged somewhere else: the host learns its new frame.</summary>
    public void Moved(string window)
    {
        if (window != barWindow) return;
        host.Bar(host.Frame(window));
    }

    /// <summary>
    /// One of the shell's own windows (own) is read by the host at the start point. Otherwise
    /// the accessibility read goes first; only when it finds nothing, and copy is set, the
    /// selection is copied out of the front app, objects left out.
    /// </summary>
    public PopBarRead Read(bool copy, (int X, int Y)? start, bool own)
    {
        var started = DateTime.UtcNow;
        PopBarRead read;
        if (own && start is { } at && host.ReadOwn(at.X, at.Y) is { } mine)
            read = new PopBarRead(mine, "own", at.X, at.Y, Scale: Scale(at.X, at.Y));
        else
        {
            var found = host.ReadSelection();
            if (found.Text is { Length: > 0 })
                read = new PopBarRead(found.Text, "accessibility", found.X, found.Y, found.Editable, found.Bounds,
                    found.Formatting, Scale(found.X, found.Y), found.App ?? "");
            else if (copy)
            {
                var (x, y) = start ?? (found.X, found.Y);
                read = new PopBarRead(selection.Read(objects: false), "copy", x, y, found.Editable, found.Bounds,
                    found.Formatting, Scale(x, y), found.App ?? "");
            }
            else
                read = new PopBarRead("", "none", found.X, found.Y, App: found.App ?? "");
        }
        // The log takes the length, never the text.
        log.Info("popbar read", new Dictionary<string, object?>
        {
            ["via"] = read.Via,
            ["length"] = read.Text.Length,
            ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds
        });
        return read;
    }

    /// <summary>The focused page's identity, or null when there is no browser page.</summary>
    public PopBarSite? Site() => host.ReadSite() is { } address ? new PopBarSite(address) : null;

    public void Menu(PopBarMenuOp op, Action<string> done) => host.Menu(op.Window, op.Items, done);

    /// <summary>
    /// The text a page script gave back: the script's result arrives as JSON, and only a string
    /// is text. Anything else, or no JSON at all, is null.
    /// </summary>
    public static string? OwnText(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    // The monitor's scale at a point; 1 where it reports no dpi.
    private double Scale(int x, int y) => host.Monitor(x, y).Dpi is > 0 and var dpi ? dpi / 96.0 : 1;
}
