/*
 * Builds the events the view reports as string-keyed dictionaries: each static factory fills a
 * "kind" entry naming the event plus the fields that kind carries, and hands the dictionary to the
 * private constructor. Callers read the result only through Fields. Drop and Paste share Files to
 * turn dropped files into plain dictionaries. Key and Files add boolean entries only when they are
 * true, so a missing key stands for false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Talvelor.Shell.Core.Native;

// an event from the view, as a kind plus its fields
public sealed class IslandAction
{
    /// <summary>
    /// Filled once by a factory and never changed afterwards, since nothing here writes to it after
    /// construction.
    /// </summary>
    private readonly Dictionary<string, object?> fields;

    /// <summary>
    /// Private so every instance comes from a factory and so carries a "kind" entry.
    /// </summary>
    private IslandAction(Dictionary<string, object?> fields) { this.fields = fields; }

    /// <summary>
    /// Exposes the same dictionary read-only; no copy is made.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Fields => fields;

    public static IslandAction Click(string id)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "click", ["id"] = id });
    }

    public static IslandAction Click(string id, IReadOnlyList<string> modifiers)
    {
        // ToList takes a snapshot, so later changes to the caller's list do not reach the event.
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "click", ["id"] = id, ["modifiers"] = modifiers.ToList() });
    }

    public static IslandAction Click(string id, IslandArea anchor)
    {
        // The anchor area is flattened into a nested dictionary of x, y, width and height rather
        // than stored as the IslandArea itself.
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "click", ["id"] = id, ["anchor"] = new Dictionary<string, object?> { ["x"] = anchor.X, ["y"] = anchor.Y, ["width"] = anchor.Width, ["height"] = anchor.Height } });
    }

    public static IslandAction Enter()
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "enter" });
    }

    public static IslandAction Leave()
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "leave" });
    }

    public static IslandAction PointerDown()
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "pointerDown" });
    }

    public static IslandAction Text(string id, string text)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "text", ["id"] = id, ["text"] = text });
    }

    public static IslandAction Selection(string id, int start, int end)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "selection", ["id"] = id, ["start"] = start, ["end"] = end });
    }

    public static IslandAction Lines(string id, IEnumerable<int> ids)
    {
        // The sequence is enumerated here, once, so a lazy query runs at creation time.
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "lines", ["id"] = id, ["ids"] = ids.ToList() });
    }

    public static IslandAction Zoom(string id, double zoom)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "zoom", ["id"] = id, ["zoom"] = zoom });
    }

    public static IslandAction Hover(string id)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "hover", ["id"] = id });
    }

    public static IslandAction Wheel(string id, double delta)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "wheel", ["id"] = id, ["delta"] = delta });
    }

    public static IslandAction Drag(string phase)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "drag", ["phase"] = phase });
    }

    public static IslandAction Drop(IEnumerable<IslandDroppedFile> files, string uriList, string text)
    {
        return new IslandAction(new Dictionary<string, object?>
        {
            ["kind"] = "drop",
            ["files"] = Files(files),
            ["uriList"] = uriList,
            ["text"] = text,
        });
    }

    public static IslandAction Paste(IEnumerable<IslandDroppedFile> files)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "paste", ["files"] = Files(files) });
    }

    internal static List<Dictionary<string, object?>> Files(IEnumerable<IslandDroppedFile> files)
    {
        // Each file becomes a dictionary of path, name, type and size; "copied" is added only when
        // Copied is true, so a file with Copied false has four entries and one with it true has
        // five.
        return files.Select<IslandDroppedFile, Dictionary<string, object?>>(f =>
        {
            var entry = new Dictionary<string, object?> { ["path"] = f.Path, ["name"] = f.Name, ["type"] = f.Type, ["size"] = f.Size };
            if (f.Copied) entry["copied"] = true;
            return entry;
        }).ToList();
    }

    public static IslandAction Height(string id, double height)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "height", ["id"] = id, ["height"] = height });
    }

    /// <summary>
    /// Same as the two-argument form plus a "session" entry; the string overload below adds "ref"
    /// instead.
    /// </summary>
    public static IslandAction Height(string id, double height, long session)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "height", ["id"] = id, ["height"] = height, ["session"] = session });
    }

    public static IslandAction Height(string id, double height, string reference)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "height", ["id"] = id, ["height"] = height, ["ref"] = reference });
    }

    public static IslandAction Size(string id, double width, double height)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "size", ["id"] = id, ["width"] = width, ["height"] = height });
    }

    /// <summary>
    /// The longer form adds "scale" and "ref" to the width and height entries.
    /// </summary>
    public static IslandAction Size(string id, double width, double height, double scale, string reference)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "size", ["id"] = id, ["width"] = width, ["height"] = height, ["scale"] = scale, ["ref"] = reference });
    }

    public static IslandAction Icon(string id, string png)
    {
        return new IslandAction(new Dictionary<string, object?> { ["kind"] = "icon", ["id"] = id, ["png"] = png });
    }

    public static IslandAction Key(string key, bool ctrl, bool shift, bool alt, string? field = null)
    {
        // Modifiers appear only when set and field only when non-empty, stored under "id":
        // Key("a", true, false, false) yields kind, key and ctrl, with no shift, alt or id
        // entries.
        var f = new Dictionary<string, object?> { ["kind"] = "key", ["key"] = key };
        if (ctrl) f["ctrl"] = true;
        if (shift) f["shift"] = true;
        if (alt) f["alt"] = true;
        if (!String.IsNullOrEmpty(field)) f["id"] = field;
        return new IslandAction(f);
    }

}
