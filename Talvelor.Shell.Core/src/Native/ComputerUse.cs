using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

public sealed class ComputerUse
{
    private readonly IComputerUseHost host;
    private readonly Func<Pixels, string> save;
    private readonly TagLog log;
    public ComputerUse(IComputerUseHost host, Func<Pixels, string> save, TagLog log) { this.host = host; this.save = save; this.log = log; }

    public const int ShortEdge = 768, LongEdge = 2048;

    public const int MaxEvents = 400, MaxWaitMs = 5000, MaxWheel = 12000, MaxTypeChars = 20000;
    public const int TreeMaxNodes = 600, TreeMaxVisit = 5000, TreeMaxKids = 500, TreeMaxText = 300, TreeMaxActs = 8, MaxPathChars = 32_767;

    public IReadOnlyList<CuWindow> Windows() => host.Windows();

    public Dictionary<string, object?> Capture(long window, IReadOnlyCollection<int>? hide = null)
    {
        CuAccess.Guard(host, window, hide);
        // Window 0 never captures, so it ends in no_capturable_window.
        var shot = window == 0 ? null : hide != null && hide.Count > 0 ? host.Capture(window, hide) : host.Capture(window);
        if (shot == null || shot.Frame.Width <= 0 || shot.Frame.Height <= 0) throw new ShellException("no_capturable_window");
        var image = shot.Image;
        var (w, h) = ModelSize(image.Width, image.Height);
        if (w != image.Width || h != image.Height) image = Scale(image, w, h);
        string path;
        try { path = save(image); }
        catch (ShellException) { throw new ShellException("capture_failed"); }
        log.Info("computer use capture", new()
        {
            ["width"] = image.Width,
            ["height"] = image.Height
        });
        // pointScale maps frame points to image pixels. A frame 2560 points wide saved at 1365
        // pixels gives an x scale of about 0.533.
        return new()
        {
            ["path"] = path,
            ["width"] = image.Width,
            ["height"] = image.Height,
            ["frame"] = shot.Frame,
            ["pointScale"] = new Dictionary<string, double>
            {
                ["x"] = (double)image.Width / shot.Frame.Width,
                ["y"] = (double)image.Height / shot.Frame.Height
            }
        };
    }

    public object Input(long window, List<CuEvent> events, IReadOnlyCollection<int>? hide = null)
    {
        events ??= new();
        // Events are validated before the access guard, so a malformed list fails without reaching
        // the host.
        Check(events);
        CuAccess.Guard(host, window, hide);
        CuBlocked? blocked = null;
        // Only a list made entirely of user events goes through InputUser, the one path that can
        // report a blocking app. A mixed list goes through Input.
        if (events.Count > 0 && events.All(e => e.User)) blocked = host.InputUser(window, events, hide ?? Array.Empty<int>());
        else if (hide is { Count: > 0 }) host.Input(window, events, hide);
        else host.Input(window, events);
        if (blocked != null)
        {
            log.Info("computer use input", new()
            {
                ["events"] = events.Count,
                ["keys"] = events.Count(e => e.Kind == "key"),
                ["blocked"] = blocked.App,
                ["fix"] = blocked.Fix
            });
            return new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["blocked"] = true,
                ["app"] = blocked.App,
                ["fix"] = blocked.Fix
            };
        }
        log.Info("computer use input", new() { ["events"] = events.Count, ["keys"] = events.Count(e => e.Kind == "key") });
        // Unblocked input answers a bare true, while blocked input answers a dictionary.
        return true;
    }

    public object AdminHelper(string action, bool on)
    {
        // A null action is sent as an empty string.
        var answer = host.AdminHelper(action ?? "", on);
        log.Info("admin helper", new()
        {
            ["action"] = action ?? "",
            ["on"] = on,
            ["answer"] = Summary(answer)
        });
        return answer;
    }

    // One readable line of the answer's string, flag and number fields.
    private static string Summary(object? value) => value is not System.Collections.Generic.IDictionary<string, object?> fields
        ? "" : string.Join(" ", fields.Where(f => f.Value is string or bool or int or long).Select(f => $"{f.Key}={f.Value}"));

    public bool Type(long window, string text, IReadOnlyCollection<int>? hide = null)
    {
        if (string.IsNullOrEmpty(text)) throw new ShellException("nothing to type");
        if (text.Length > MaxTypeChars) throw new ShellException($"too_long: at most {MaxTypeChars} characters");
        CuAccess.Guard(host, window, hide);
        if (hide is { Count: > 0 }) host.Type(window, text, hide);
        else host.Type(window, text);
        // Only the length and whether a window was given are logged, never the text.
        log.Info("typed", new()
        {
            ["chars"] = text.Length,
            ["window"] = window != 0
        });
        return true;
    }

    public CuTree Tree(long window, IReadOnlyCollection<int>? hide = null)
    {
        // Window 0 is refused before the guard runs.
        if (window == 0) throw new ShellException("no_target_app");
        CuAccess.Guard(host, window, hide);
        var started = DateTime.UtcNow;
        var tree = host.Tree(window);
        // Role counts go to the log only, and the tree is returned unchanged.
        var roles = tree.Nodes.GroupBy(n => n.Role).ToDictionary(g => g.Key, g => (object?)g.Count());
        log.Info("computer use tree", new()
        {
            ["roles"] = roles,
            ["nodes"] = tree.Nodes.Count,
            ["truncated"] = tree.Truncated,
            ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds
        });
        return tree;
    }

    public bool Act(CuAct act)
    {
        if (act.Window == 0) throw new ShellException("no_target_app");
        CuAccess.Guard(host, act.Window, act.Hide);
        // Any name after "action:" passes here.
        if (act.Action is not ("press" or "focus" or "set_value" or "select_text" or "choose_file") && !act.Action.StartsWith("action:", StringComparison.Ordinal))
            throw new ShellException("unknown action \"" + act.Action + "\"");
        if (act.Action == "set_value" && act.Value == null) throw new ShellException("not_settable");
        // The parse only validates, and host.Act receives act with its raw Value.
        if (act.Action == "select_text") TextSelect(act.Value); // Validated only: the platform owns the decoded value.
        if (act.Action == "choose_file") ChooseFile(act.Value);
        host.Act(act);
        // Named actions are logged as "named", not by their name.
        log.Info("computer use element action", new()
        {
            ["action"] = act.Action.StartsWith("action:", StringComparison.Ordinal) ? "named" : act.Action
        });
        return true;
    }

    // Hides the hint, or has the host schedule an animated cursor glide and
    // reports where its image moves.
    public Dictionary<string, object?> Guide(CuGuide g)
    {
        Dictionary<string, int> At(int x, int y) => new() { ["x"] = x, ["y"] = y };
        if (g.Hide)
        {
            host.HideHint();
            log.Info("computer use guide hint hidden", null);
            return new Dictionary<string, object?> { ["hidden"] = true };
        }
        var plan = host.Guide(CuGuideTarget.From(g));
        // from and to are the image's origin, offset by the arrow tip so that the tip lands on the
        // plan's points. target_tip is the point itself.
        var (pivotX, pivotY) = GuideArt.ArrowTip(plan.Scale);
        log.Info("computer use guide", new()
        {
            ["glideMs"] = plan.GlideMs,
            ["holdMs"] = plan.HoldMs,
            ["hint"] = plan.Hint != null
        });
        return new()
        {
            ["scheduled"] = true,
            ["from"] = At(plan.FromX - pivotX, plan.FromY - pivotY),
            ["to"] = At(plan.ToX - pivotX, plan.ToY - pivotY),
            ["target_tip"] = At(plan.ToX, plan.ToY),
            ["duration_ms"] = plan.GlideMs,
            ["hold_duration_ms"] = plan.HoldMs,
            ["hide_when_complete"] = true,
            ["cursor_visible"] = true
        };
    }

    public static void Check(IReadOnlyList<CuEvent> events)
    {
        if (events.Count == 0) throw new ShellException("no events");
        if (events.Count > MaxEvents) throw new ShellException($"at most {MaxEvents} events");
        var waited = 0;
        foreach (var e in events)
            switch (e.Kind)
            {
                case "move":
                    // Move coordinates only need to be finite. There is no range check here.
                    if (double.IsFinite(e.X) is false || double.IsFinite(e.Y) is false) throw new ShellException("bad coordinates");
                    break;
                case "button":
                    if (e.Button is < 1 or > 9) throw new ShellException($"bad button {e.Button}");
                    // Modifiers may only be held with buttons 1 to 3.
                    if (e.Mods is { Count: > 0 } && e.Button > 3) throw new ShellException($"button {e.Button} can't hold keys");
                    foreach (var m in e.Mods ?? new()) if (!CuKeys.Modifiers.ContainsKey(m)) throw new ShellException("a click can't hold \"" + m + "\"");
                    break;
                case "key":
                    if (CuKeys.Find(e.Key) == null) throw new ShellException("unsupported key \"" + e.Key + "\"");
                    foreach (var m in e.Mods ?? new()) if (!CuKeys.Modifiers.ContainsKey(m)) throw new ShellException("unsupported modifier \"" + m + "\"");
                    break;
                case "text":
                    // A text event carries its text in Key.
                    if (string.IsNullOrEmpty(e.Key) || e.Key.Length > MaxTypeChars) throw new ShellException($"text of 1 to {MaxTypeChars} characters");
                    break;
                case "wheel":
                    if (double.IsFinite(e.X) is false || double.IsFinite(e.Y) is false || Math.Abs(e.X) > MaxWheel || Math.Abs(e.Y) > MaxWheel) throw new ShellException("bad wheel");
                    break;
                case "wait":
                    if (e.Ms < 0) throw new ShellException("negative wait");
                    // Waits add up across the whole list, and the cap applies to their sum rather
                    // than to each wait.
                    waited += e.Ms;
                    break;
                default: throw new ShellException("unknown event \"" + e.Kind + "\"");
            }
        if (waited > MaxWaitMs) throw new ShellException($"at most {MaxWaitMs}ms of waiting");
    }

    /// <summary>The image you look at: no longer than 768 at its short edge, nor 2048 at its long one.</summary>
    public static (int Width, int Height) ModelSize(int w, int h)
    {
        // Non-positive sizes pass through unchanged. Capture rejects empty frames before it calls
        // this.
        if (w <= 0 || h <= 0) return (w, h);
        var shortEdge = Math.Min(w, h);
        var longEdge = Math.Max(w, h);
        var scale = 1.0;
        if (shortEdge > ShortEdge) scale = (double)ShortEdge / shortEdge;
        // This test uses the scale already chosen for the short edge, so this step can only shrink
        // further. Example: 2560x1440 becomes 1365x768. For 4000x800 the first scale is 0.96,
        // which leaves a 3840 long edge, so the image becomes 2048x410.
        if (longEdge * scale > LongEdge) scale = (double)LongEdge / longEdge;
        // Images within both limits keep their size, and nothing is ever enlarged.
        if (scale >= 1) return (w, h);
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }

    /// <summary>Each target pixel is the mean of its source patch.</summary>
    public static Pixels Scale(Pixels image, int w, int h)
    {
        var bgra = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            // Integer bounds give each target row a patch of whole source rows. The Max keeps
            // every patch at least one pixel wide, so n is never zero. Example: 1000 columns into
            // 400 gives patches of 2 and 3 columns in turn (0–2, then 2–5).
            int y0 = y * image.Height / h, y1 = Math.Max(y0 + 1, (y + 1) * image.Height / h);
            for (var x = 0; x < w; x++)
            {
                int x0 = x * image.Width / w, x1 = Math.Max(x0 + 1, (x + 1) * image.Width / w);
                int b = 0, g = 0, r = 0, n = 0;
                for (int sy = y0; sy < y1; sy++)
                {
                    int row = sy * image.Width * 4;
                    for (int sx = x0; sx < x1; sx++)
                    {
                        int at = row + sx * 4;
                        b += image.Bgra[at]; g += image.Bgra[at + 1]; r += image.Bgra[at + 2]; n++;
                    }
                }
                var o = (y * w + x) * 4;
                // Alpha is written opaque whatever the source held.
                bgra[o] = (byte)(b / n); bgra[o + 1] = (byte)(g / n); bgra[o + 2] = (byte)(r / n); bgra[o + 3] = 255;
            }
        }
        return new(w, h, bgra);
    }

    private static readonly HashSet<string> GroupRoles = new()
        { "panel", "grouping", "unknown", "title bar", "header", "tool tip" };

    /// <summary>
    /// Top-level nodes, and anything actionable, editable or settable, are kept. Grouping roles,
    /// including "unknown", are kept only with a name. Other roles are kept with a name, value or
    /// description.
    /// </summary>
    public static bool Keep(CuNode n, bool top) =>
        top || n.Actions is { Count: > 0 } || n.Editable || n.Settable ||
            (GroupRoles.Contains(n.Role)
                ? string.IsNullOrEmpty(n.Name) is false
                : string.IsNullOrEmpty(n.Name) is false || string.IsNullOrEmpty(n.Value) is false || string.IsNullOrEmpty(n.Description) is false);

    /// <summary>A named action matches by its name, an "AX" prefix dropped; press takes the first common activation verb, else the first action.</summary>
    public static int PickAction(IReadOnlyList<string> names, string want)
    {
        if (want.StartsWith("action:", StringComparison.Ordinal))
        {
            var name = want["action:".Length..].Trim();
            // "action:AXPress" matches an action named "Press", ignoring case.
            if (name.StartsWith("AX", StringComparison.Ordinal)) name = name[2..];
            for (var i = 0; i < names.Count; i++)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        // Any other want, such as focus, gets -1. So does press on an element with no actions.
        if (want != "press" || names.Count == 0) return -1;
        // Verbs are tried in this order, so an element offering both "press" and "click" gets
        // "click" wherever it sits in the list.
        foreach (var candidate in new[] { "click", "press", "activate", "toggle", "jump", "open" })
            for (var i = 0; i < names.Count; i++)
                if (string.Equals(names[i], candidate, StringComparison.OrdinalIgnoreCase)) return i;
        // With no common verb, the first action stands in.
        return 0;
    }

    // A value that does not parse fails the action.
    public static CuTextSelect TextSelect(string? value)
    {
        try { return JsonSerializer.Deserialize<CuTextSelect>(value ?? "", ShellJson.Options) ?? throw new ShellException("action_failed"); }
        catch (JsonException) { throw new ShellException("action_failed"); }
    }

    public static CuChooseFile ChooseFile(string? value)
    {
        CuChooseFile? file;
        try { file = JsonSerializer.Deserialize<CuChooseFile>(value ?? "", ShellJson.Options); }
        catch (JsonException) { throw new ShellException("action_failed"); }
        // Forward slashes become backslashes before the check.
        var path = (file?.Path ?? "").Replace('/', '\\');
        if (AbsolutePath(path) is false) throw new ShellException("bad_path");
        // A null file leaves path empty, which AbsolutePath rejects, so file is non-null here.
        return new() { Path = path, Confirm = file!.Confirm };
    }

    // A full path the file panel can open: `C:\…` or `\\host\share\…`, within
    // what Windows accepts. Relative paths, wildcards, and stray colons do
    // not pass.
    public static bool AbsolutePath(string path)
    {
        // C:\ is the shortest path that passes.
        if (path.Length is < 3 or > MaxPathChars || path.Any(char.IsControl) ||
            path.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0) return false;
        // The colon search starts at index 2, past the drive colon, so C:\a:b fails.
        if (char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\') return path.IndexOf(':', 2) < 0;
        var serverEnd = path.StartsWith("\\\\", StringComparison.Ordinal) ? path.IndexOf('\\', 2) : -1;
        // serverEnd is the backslash that ends the server name. It must leave a non-empty server
        // and at least one character after it: \\srv\pub gives 5 and passes, while \\srv\ fails.
        return serverEnd > 2 && serverEnd < path.Length - 1 && path.IndexOf(':') < 0;
    }

    /// <summary>
    /// Finds the one occurrence of <paramref name="text"/> between the prefix
    /// and suffix snippets, compared with whitespace runs folded. A blank text
    /// or a repeated match fails; the span is given in the raw string.
    /// </summary>
    public static (int Start, int End) FindText(string full, string text, string prefix, string suffix)
    {
        var (flat, map) = FoldText(full);
        var before = FoldText(prefix ?? "").Text;
        var target = FoldText((text ?? "").Trim()).Text;
        var after = FoldText(suffix ?? "").Text;
        if (target.Length == 0) throw new ShellException("text_not_found");
        var needle = before + target + after;
        var at = -1;
        // Searching again from hit + 1 also catches overlapping repeats, so "aa" in "aaa" is
        // ambiguous.
        for (var hit = flat.IndexOf(needle, StringComparison.Ordinal); hit >= 0; hit = flat.IndexOf(needle, hit + 1, StringComparison.Ordinal))
        {
            if (at >= 0) throw new ShellException("text_ambiguous");
            at = hit;
        }
        if (at < 0) throw new ShellException("text_not_found");
        var start = at + before.Length;
        // The end is exclusive and comes from the raw index of the target's last folded character,
        // so a whitespace run inside the span is kept whole. Example: for full "a  b c" and text
        // "b", flat is "a b c" and map is [0,1,3,4,5], so folded start 2 gives the raw span (3,
        // 4).
        return (map[start], map[start + target.Length - 1] + 1);
    }

    /// <summary>
    /// Whitespace runs folded to one space and U+FFFC dropped, each folded
    /// index mapped back to the raw one.
    /// </summary>
    private static (string Text, int[] Map) FoldText(string s)
    {
        var sb = new StringBuilder(s.Length);
        var from = new List<int>(s.Length);
        bool white = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // U+FFFC is skipped without resetting the whitespace state, so spaces on both sides of
            // it still fold to one.
            if (c == '\ufffc') continue;
            if (char.IsWhiteSpace(c)) { if (!white) { sb.Append(' '); from.Add(i); } white = true; }
            else { sb.Append(c); from.Add(i); white = false; }
        }
        return (sb.ToString(), from.ToArray());
    }

    // Model-visible text: object replacement characters dropped, trimmed and capped.
    public static string CleanText(string? s)
    {
        s = (s ?? "").Replace("￼", "").Trim();
        // The cut at TreeMaxText characters comes after trimming.
        return s.Length <= TreeMaxText ? s : s[..TreeMaxText];
    }

    /// <summary>
    /// Ids not listed fall to "unknown", which Keep treats as a grouping role that needs a name.
    /// </summary>
    public static string Role(int controlType, bool password) => controlType switch
    {
        50000 => "push button",
        50001 => "calendar",
        50002 => "check box",
        50003 => "combo box",
        50004 => password ? "password text" : "text",
        50005 => "link",
        50006 => "image",
        50007 => "list item",
        50008 => "list",
        50009 => "menu",
        50010 => "menu bar",
        50011 => "menu item",
        50012 => "progress bar",
        50013 => "radio button",
        50014 => "scroll bar",
        50015 => "slider",
        50016 => "spin button",
        50017 => "status bar",
        50018 => "page tab list",
        50019 => "page tab",
        50020 => "label",
        50021 => "tool bar",
        50022 => "tool tip",
        50023 => "tree",
        50024 => "tree item",
        50026 => "grouping",
        50028 => "table",
        50029 => "table row",
        50030 => "document frame",
        50031 => "push button",
        50032 => "frame",
        50033 => "panel",
        50034 => "header",
        50035 => "column header",
        50036 => "table",
        50037 => "title bar",
        50038 => "separator",
        50040 => "tool bar",
        _ => "unknown"
    };

    /// <summary>Round-trip text of a double in the invariant culture.</summary>
    public static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}

/// <summary>Tracks held modifier keys so each is pressed and released once.</summary>
public sealed class CuHold
{
    private readonly List<ushort> held = new();

    public IReadOnlyList<ushort> Press(IEnumerable<string>? mods)
    {
        var fired = new List<ushort>();
        foreach (var name in mods ?? Array.Empty<string>())
        {
            // Names must already be checked, because an unknown name throws here.
            var vk = CuKeys.Modifiers[name];
            // Left and right Control, Alt and Shift share one code, so holding both sends one
            // press.
            if (held.Contains(vk)) continue;
            held.Add(vk);
            fired.Add(vk);
        }
        return fired;
    }

    public IReadOnlyList<ushort> Release(IEnumerable<string>? mods)
    {
        var fired = new List<ushort>();
        // Modifiers are released in reverse of the listed order, and only codes still held fire.
        foreach (var name in (mods ?? Array.Empty<string>()).Reverse())
        {
            var vk = CuKeys.Modifiers[name];
            if (held.Remove(vk)) fired.Add(vk);
        }
        return fired;
    }

    public IReadOnlyList<ushort> Rest()
    {
        // Everything still held comes back last-pressed first, and the hold list empties.
        var down = held.Reverse<ushort>().ToList();
        held.Clear();
        return down;
    }
}

// Key names resolved to virtual-key codes.
public static class CuKeys
{
    public readonly record struct Key(ushort Vk, bool Extended);

    public static readonly IReadOnlyDictionary<string, ushort> Modifiers =
        new Dictionary<string, ushort>
        {
            ["Control_L"] = 0x11, ["Control_R"] = 0x11,
            ["Alt_L"] = 0x12, ["Alt_R"] = 0x12,
            ["Shift_L"] = 0x10, ["Shift_R"] = 0x10,
            ["Super_L"] = 0x5B, ["Super_R"] = 0x5C
        };

    private static readonly Dictionary<string, Key> Named = new()
    {
        ["Return"] = new(0x0D, false), ["Tab"] = new(0x09, false), ["space"] = new(0x20, false),
        ["BackSpace"] = new(0x08, false), ["Escape"] = new(0x1B, false), ["Delete"] = new(0x2E, true),
        ["Insert"] = new(0x2D, true), ["Home"] = new(0x24, true), ["End"] = new(0x23, true),
        ["Prior"] = new(0x21, true), ["Next"] = new(0x22, true), ["Left"] = new(0x25, true),
        ["Up"] = new(0x26, true), ["Right"] = new(0x27, true), ["Down"] = new(0x28, true),
        ["minus"] = new(0xBD, false), ["equal"] = new(0xBB, false), ["bracketleft"] = new(0xDB, false),
        ["bracketright"] = new(0xDD, false), ["semicolon"] = new(0xBA, false), ["apostrophe"] = new(0xDE, false),
        ["comma"] = new(0xBC, false), ["period"] = new(0xBE, false), ["slash"] = new(0xBF, false),
        ["backslash"] = new(0xDC, false), ["grave"] = new(0xC0, false)
    };

    public static Key? Find(string keysym)
    {
        if (Named.TryGetValue(keysym, out var key)) return key;
        // Letters and digits map to the code of their uppercase ASCII character.
        if (keysym.Length == 1 && char.IsAsciiLetterOrDigit(keysym[0])) return new Key((ushort)char.ToUpperInvariant(keysym[0]), false);
        // F1 to F24 map to 0x70 onward. NumberStyles.None rejects signs and spaces, but "F01"
        // still reads as F1.
        if (keysym.Length is 2 or 3 && keysym[0] == 'F' && int.TryParse(keysym[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 24)
            return new Key((ushort)(0x70 + n - 1), false);
        return null;
    }
}
