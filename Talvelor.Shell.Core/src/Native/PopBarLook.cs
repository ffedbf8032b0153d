// The pop bar's state as plain data, so a window and its tests read the same picture. Painted by
// the native window as-is.

namespace Talvelor.Shell.Core.Native;

/// The whole create sheet.
public sealed class PopBarCreateFormLook
{
    public string Icon { get; set; } = "";
    public string ChangeIcon { get; set; } = "";
    public string Name { get; set; } = "";
    public string NamePlaceholder { get; set; } = "";
    public int NameLimit { get; set; } = 100;
    public string Summary { get; set; } = "";
    public string SummaryPlaceholder { get; set; } = "";
    public string InstructionsLabel { get; set; } = "";
    public string Instructions { get; set; } = "";
    public string InstructionsPlaceholder { get; set; } = "";
    public bool FocusName { get; set; }
    public string TryLabel { get; set; } = "";
    public string TryButton { get; set; } = "";
    public string TryGlyph { get; set; } = "play";
    public string Trying { get; set; } = "";
    public string Result { get; set; } = "";
    public string TryError { get; set; } = "";
    public string TryHint { get; set; } = "";
    public bool Revising { get; set; }
    public PopBarCreateChangesLook? Changes { get; set; }
    public string FollowUp { get; set; } = "";
    public string FollowUpPlaceholder { get; set; } = "";
    public string Redraft { get; set; } = "";
    public bool CanTry { get; set; }
    public bool ResultStale { get; set; }
    public bool CanRevise { get; set; }
    public PopBarCreateToggleLook AddToPopBar { get; set; } = new();
    public PopBarCreateHotkeyLook Hotkey { get; set; } = new();
    public string DescribeInstead { get; set; } = "";
    public string Cancel { get; set; } = "";
    public string Save { get; set; } = "";
    public bool Saving { get; set; }
    public bool CanSave { get; set; }
}

/// <summary>
/// The prompt diff shown after a rewrite, one line per entry in order.
/// </summary>
public sealed class PopBarCreateChangesLook
{
    /// "Rewrote the prompt" / "Rewrote the prompt with your changes".
    public string Note { get; set; } = "";
    public string Undo { get; set; } = "";
    public string Edit { get; set; } = "";
    public List<PopBarPromptLine> Lines { get; set; } = new();
}

public sealed class PopBarPromptLine
{
    public string Text { get; set; } = "";
    /// "same", "add", "remove".
    public string Kind { get; set; } = "same";
}

/// <summary>
/// One on/off row of the create sheet, with its title and caption.
/// </summary>
public sealed class PopBarCreateToggleLook
{
    public string Title { get; set; } = "";
    public string Caption { get; set; } = "";
    public bool On { get; set; }
}

// =============================================================
// Menus + hint bars + result: small views painted into the bar window's own surface instead of
// their own floating panels, so they inherit the glass shape and never need another window.
// =============================================================

/// A popup menu's entry: a normal item, a section header, or a separator.
public sealed class PopBarMenuEntryLook
{
    public string Kind { get; set; } = "item";
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool? Checked { get; set; }
    public bool Destructive { get; set; }
}

/// <summary>
/// Width defaults to 240. Lit names the entry drawn highlighted, and null highlights none.
/// </summary>
public sealed class PopBarMenuLook
{
    public double Width { get; set; } = 240;
    public bool Checks { get; set; }
    public string? Lit { get; set; }
    public List<PopBarMenuEntryLook> Entries { get; set; } = new();
}

/// The footer's keyboard hints and a menu's, which share one look for what they mean. A disabled
/// hint means what it says: that key does nothing right now.
public sealed class PopBarHintLook
{
    public string Id { get; set; } = "";
    public string Keys { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Disabled { get; set; }
}

/// <summary>
/// A result card. Close and Actions use the same hint look as the footers, so a disabled one tells
/// the user its key does nothing right now.
/// </summary>
public sealed class PopBarResultLook
{
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Editing { get; set; }
    public string Label { get; set; } = "";
    public PopBarHintLook Close { get; set; } = new();
    public List<PopBarHintLook> Actions { get; set; } = new();
}

/// One ask-bar row: the query at the top, recent prompts under it; a click runs the row.
public sealed class PopBarAskRowLook
{
    public string Id { get; set; } = "";
    /// "best", "command", "recent".
    public string Kind { get; set; } = "recent";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public int[]? Match { get; set; }
    public string? Section { get; set; }
    public bool Enter { get; set; }
    public string? Note { get; set; }
}

/// A plain icon-and-title toolbox cell.
public sealed class PopBarAskCellLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
}

/// How one ask/edit dropdown reads; `X` pins its left edge under the anchor (the ask bar passes
/// the segment's), so the view can ignore the width it laid out at.
public sealed class PopBarAskMenuLook
{
    public double MinWidth { get; set; } = 200;
    public double MaxHeight { get; set; } = 340;
    public List<PopBarMenuEntryLook> Entries { get; set; } = new();
    public bool Checks { get; set; }
    public string? Lit { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class PopBarAskSegmentLook
{
    public string Ask { get; set; } = "";
    public string Edit { get; set; } = "";
    public string Tip { get; set; } = "";
}

/// The bar's send button, disabled while empty.
public sealed class PopBarAskSendLook
{
    public bool Enabled { get; set; }
    public string Tip { get; set; } = "";
}

/// Your `+` creates one; an existing one opens its editor. One view for both.
public sealed class PopBarAskAddLook
{
    public string Id { get; set; } = "a:add";
    public string Title { get; set; } = "";
    public string Tip { get; set; } = "";
}

public sealed class PopBarAskFooterLook
{
    public List<PopBarHintLook> Left { get; set; } = new();
    public List<PopBarHintLook> Middle { get; set; } = new();
    public List<PopBarHintLook> Right { get; set; } = new();
}

/// <summary>
/// Rows and Tools are read alongside Footer. An empty Rows list also makes the window leave
/// ArrowDown to the focused app while typing, unless a Menu is open.
/// </summary>
public sealed class PopBarAskLook
{
    public double Width { get; set; } = 480;

    public string Text { get; set; } = "";

    public string Placeholder { get; set; } = "";

    public bool Edit { get; set; }
    public PopBarAskSegmentLook? Segment { get; set; }
    public PopBarAskSendLook Send { get; set; } = new();

    public string RowsTitle { get; set; } = "";

    // MARK: Recents

    public List<PopBarAskRowLook> Rows { get; set; } = new();

    public string Empty { get; set; } = "";

    public List<PopBarAskCellLook> Tools { get; set; } = new();

    // MARK: Yours

    public string YoursTitle { get; set; } = "";

    public List<PopBarAskCellLook> Yours { get; set; } = new();

    public string RemoveTip { get; set; } = "";
    public PopBarAskAddLook Add { get; set; } = new();

    // MARK: Footer

    public PopBarAskFooterLook Footer { get; set; } = new();
    public bool Finding { get; set; }
    public string? Lit { get; set; }
    public string? Dragging { get; set; }
    public PopBarAskMenuLook? Menu { get; set; }
}

/// One command on the bar in edit mode. An `inline` one shows its own title; a `round` one
/// replaces its cell with a half-circle that carries the title over the earned width beside it.
public sealed class PopBarEditChipLook
{
    public string Id { get; set; } = "";
    /// "bar" or "more".
    public string Place { get; set; } = "bar";
    /// "icon", "item", or "inline" - the cell's layout (`CommandLook.Style`).
    public string Style { get; set; } = "item";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Round { get; set; }
    /// The width of that title, when it's hover-revealed rather than inline.
    public double? TitleWidth { get; set; }
    /// The half-circle's fixed leading edge, held through its own grow animation.
    public double Lead { get; set; }
    public bool Selected { get; set; }
    public string Tip { get; set; } = "";
    public bool Inline { get; set; }
}

/// The Show-as menu: a title over radio rows, framed like the settings menu.
public sealed class PopBarEditShowAsLook
{
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    /// The row's command name when it has one (the app's own name, taken from itself).
    public string Name { get; set; } = "";
    /// "icon" | "name" | "icon_name" | "compact", the same words the bar's settings store uses.
    public string Value { get; set; } = "icon_name";
}

public sealed class PopBarEditInlineLook
{
    public string Title { get; set; } = "";
    public string Caption { get; set; } = "";
    public bool On { get; set; }
}

/// A per-command submenu's move rows.
public sealed class PopBarEditMoveLook
{
    public string Title { get; set; } = "";
    public bool ToBar { get; set; }
}

public sealed class PopBarEditOptionsLook
{
    public PopBarEditShowAsLook? Look { get; set; }
    public PopBarEditInlineLook? Inline { get; set; }
    public string Settings { get; set; } = "";
    public string Done { get; set; } = "";
    public PopBarEditMoveLook? Move { get; set; }
}

public sealed class PopBarEditFooterLook
{
    public string Message { get; set; } = "";
    /// The Undo chip's own title (it changes once a "Reset" is pending to revert to).
    public string Undo { get; set; } = "";
    public string Settings { get; set; } = "";
    public string Done { get; set; } = "";
    public bool Removed { get; set; }
}

/// <summary>
/// Width defaults to 480, the same as the ask bar, for when the sender leaves it unset.
/// </summary>
public sealed class PopBarEditLook
{
    /// The pill's width and count while this is set, so the layout can ignore what it last laid
    /// out (it doesn't re-lay out while editing).
    public double Width { get; set; } = 480;

    public List<PopBarEditChipLook> Chips { get; set; } = new();

    public int Shown { get; set; }
    public string? Mark { get; set; }
    public PopBarEditFooterLook? Footer { get; set; }
    public string RemoveTip { get; set; } = "";
    public PopBarEditOptionsLook? Options { get; set; }
}

/// Everything the native glass window paints.
public sealed class PopBarLook
{
    /// Changes whenever the content changes; the window repaints on a new value.
    public long Seq { get; set; }

    /// "bar" | "menu" | "more" | "typing" | "result" | "editing" | "create".
    public string Mode { get; set; } = "bar";

    /// Vertical layout: rows instead of a wrapping strip.
    public bool Vertical { get; set; }

    /// Keyboard control is up: the cursor shows, and whatever it touches gets a ring.
    public bool Keyboard { get; set; }

    /// The active tool's id, ringed while keyboard control is up.
    public string? Ring { get; set; }

    /// <summary>
    /// Which of these are filled depends on Mode. Takes reads Result, Create, Ask, More, Submenu
    /// and Toast only in the modes that use them.
    /// </summary>
    public PopBarBarLook? Bar { get; set; }
    public PopBarMoreLook? More { get; set; }
    public PopBarSubmenuLook? Submenu { get; set; }
    public PopBarMenuLook? Menu { get; set; }
    public PopBarResultLook? Result { get; set; }
    public PopBarAskLook? Ask { get; set; }
    public PopBarEditLook? Edit { get; set; }
    public PopBarCreateLook? Create { get; set; }
    public PopBarToastLook? Toast { get; set; }
}

// MARK: Ops and actions, both directions

/// A view push: the whole look, and the window it belongs to, so one socket can serve any number
/// of main windows.
public sealed class PopBarViewOp
{
    public string Window { get; set; } = "";
    public PopBarLook? View { get; set; }
}

/// What the window sends back: the action's name and its fields.
public sealed class PopBarAction
{
    /// <summary>
    /// The action's name sits in the same dictionary as its fields, under "action", so Fields is
    /// the whole message the window sends.
    /// </summary>
    private readonly Dictionary<string, object> _fields;

    private PopBarAction(string action)
    {
        _fields = new Dictionary<string, object> { ["action"] = action };
    }

    /// <summary>
    /// The cast holds because the constructor always stores a string under "action" and no method
    /// here writes that key again.
    /// </summary>
    public string Action => (string)_fields["action"];

    public IReadOnlyDictionary<string, object> Fields => _fields;

    public static PopBarAction Click(string id, string? part = null, bool ctrl = false, bool shift = false, bool alt = false) =>
        new PopBarAction("click").Set("id", id).Set("part", part).Modifiers(ctrl, shift, alt);

    public static PopBarAction ContextMenu(string id) => new PopBarAction("contextMenu").Set("id", id);

    /// <summary>
    /// Coordinates round to whole points using .NET's default to-even rounding, so 12.5 sends 12
    /// and 13.5 sends 14.
    /// </summary>
    public PopBarAction At(double x, double y)
    {
        _fields["x"] = Math.Round(x);
        _fields["y"] = Math.Round(y);
        return this;
    }

    public static PopBarAction Drag(string id, int index)
    {
        var action = new PopBarAction("drag").Set("id", id);
        action._fields["index"] = index;
        return action;
    }

    public static PopBarAction Drop(string id) => new PopBarAction("drop").Set("id", id);

    /// <summary>
    /// Only the direction of the step is kept: 7 sends 1, -3 sends -1, and 0 sends 0. The center
    /// and each span's ends round to one decimal, so 103.46 sends 103.5. The ids are copied into an
    /// array, so later changes to the caller's list don't reach the action.
    /// </summary>
    public static PopBarAction EditDrag(string id, double center, int step, IReadOnlyList<(double from, double to)> spans, IReadOnlyList<string> ids, int shown)
    {
        var action = new PopBarAction("editDrag").Set("id", id);
        action._fields["center"] = Math.Round(center, 1);
        action._fields["step"] = Math.Sign(step);
        action._fields["spans"] = spans.Select(span => new[] { Math.Round(span.from, 1), Math.Round(span.to, 1) }).ToArray();
        action._fields["ids"] = ids.ToArray();
        action._fields["shown"] = shown;
        return action;
    }

    public static PopBarAction Hover(string id, bool on)
    {
        var action = new PopBarAction("hover").Set("id", id);
        action._fields["on"] = on;
        return action;
    }

    public static PopBarAction Point(string id) => new PopBarAction("point").Set("id", id);

    public static PopBarAction Key(string key, bool ctrl = false, bool shift = false, bool alt = false, bool selection = false)
    {
        var action = new PopBarAction("key").Set("key", key).Modifiers(ctrl, shift, alt);
        // Selection is sent only when true. If it is false, the key is left out rather than sent
        // as false.
        if (selection) action._fields["selection"] = true;
        return action;
    }

    public static PopBarAction Text(string field, string value) =>
        new PopBarAction("text").Set("field", field).Set("value", value);

    public static PopBarAction Hotkey(string key, IReadOnlyList<string> modifiers)
    {
        var action = new PopBarAction("hotkey").Set("key", key);
        action._fields["modifiers"] = modifiers.ToArray();
        return action;
    }

    /// <summary>
    /// The object initializer adds to the dictionary the constructor already made, so "action"
    /// stays beside "modifiers".
    /// </summary>
    public static PopBarAction HotkeyHeld(IReadOnlyList<string> modifiers) =>
        new PopBarAction("hotkeyHeld") { _fields = { ["modifiers"] = modifiers.ToArray() } };

    /// <summary>
    /// A null value leaves the key out rather than storing null. For example, a Click without a
    /// part has no "part" field at all.
    /// </summary>
    private PopBarAction Set(string name, string? value)
    {
        if (value != null) _fields[name] = value;
        return this;
    }

    /// <summary>
    /// Only pressed modifiers appear, each as true. An unpressed one is absent, not false.
    /// </summary>
    private PopBarAction Modifiers(bool ctrl, bool shift, bool alt)
    {
        foreach (var (name, on) in new[] { ("ctrl", ctrl), ("shift", shift), ("alt", alt) })
        {
            if (on) _fields[name] = true;
        }
        return this;
    }
}

/// Keyboard control on the glass window, and which keys it takes. The window takes only the keys
/// this layout wants, so the rest of the keyboard stays with the focused app.
/// The same rule as which keys the view takes, over the same look.
public static class PopBarKeys
{
    public static bool Takes(PopBarLook look, string key, bool ctrl, bool shift, bool alt, bool selection = false, string? query = null)
    {
        // This check runs before the Escape rule, so not even Escape is taken until a look with a
        // nonzero Seq has arrived.
        if (look.Seq == 0) return false; // nothing painted yet: don't know what's on screen
        if (key == "Escape") return true; // always, the same as the view
        switch (look.Mode)
        {
            case "result":
                {
                    // This counts as the edit chord only with Ctrl and neither Alt nor Shift.
                    // Ctrl+Shift+E, for example, is left to the focused app.
                    var edit = ctrl && !alt && !shift;
                    // Enter is always taken while the result is not being edited. During editing,
                    // only Ctrl+Enter is taken, and a bare Enter stays in the text.
                    if (key == "Enter") return look.Result?.Editing != true || edit;
                    if (!edit) return false;
                    // Keys longer than one character, such as "Enter", become empty here, so they
                    // match neither "c" nor "e".
                    var letter = key.Length == 1 ? key.ToLowerInvariant() : "";
                    // Ctrl+C is left alone while text is selected, so a plain copy of that
                    // selection still works.
                    if (letter == "c") return !selection;
                    return letter == "e" && look.Result?.Editing != true;
                }
            case "menu":
                return key is "ArrowUp" or "ArrowDown" or "Enter";
            case "editing":
                return key == "Enter";
            case "create":
                // Alt+Enter and every key other than Enter always go to the focused app in this
                // mode.
                if (key != "Enter" || alt) return false;
                // When Describe is set, both plain Enter and Ctrl+Enter are taken, and only a bare
                // Shift+Enter is left. Without it, only Ctrl+Enter (without Shift) is taken.
                if (look.Create?.Describe != null) return ctrl || !shift;
                return ctrl && !shift;
            // Enter is taken with Ctrl, or with no Shift or Alt, so Shift+Enter and Alt+Enter pass
            // through. ArrowDown is taken only when a dropdown is open or there are rows to move
            // into. A null Ask matches neither pattern.
            case "typing":
                {
                    return key switch
                    {
                        "Enter" => ctrl || (!shift && !alt),
                        "ArrowUp" or "Tab" => true,
                        "ArrowDown" => look.Ask is { Menu: not null } or { Rows.Count: > 0 },
                        _ => false,
                    };
                }
            // Left and Right are taken only while the query is empty, so they move the text cursor
            // once something is typed. A passed-in query overrides the look's, and a null one
            // falls back to it.
            case "more":
                return key switch
                {
                    "ArrowUp" or "ArrowDown" or "Enter" => true,
                    "ArrowLeft" or "ArrowRight" => (query ?? look.More?.Query ?? "") == "",
                    _ => false,
                };
        }
        // Modes not handled above land here and take nothing unless they are "bar". A toast, or a
        // held Ctrl or Alt, also sends the key to the focused app.
        if (look.Mode != "bar" || look.Toast != null || ctrl || alt) return false;
        // Any key is taken at this point, even one with no meaning, because it only switches
        // keyboard control on.
        if (!look.Keyboard) return true; // the first press turns it on, shape held, action dropped
        // Inside a submenu, ArrowUp is always taken and Space is not, since TypedChar rejects
        // whitespace. On the plain bar it is the other way around.
        if (look.Submenu != null)
        {
            if (key is "ArrowUp" or "ArrowDown" or "Tab" or "ArrowLeft" or "ArrowRight" or "Enter") return true;
            return TypedChar(key);
        }
        // ArrowUp has somewhere to go only in rows, so a horizontal strip leaves it to the focused
        // app.
        return key switch
        {
            "ArrowLeft" or "ArrowDown" or "ArrowRight" or "Tab" or "Enter" or " " => true,
            "ArrowUp" => look.Vertical,
            _ => TypedChar(key),
        };
    }

    /// One printable character: starts a search, so the window takes it.
    public static bool TypedChar(string key) =>
        key.Length == 1 && !char.IsWhiteSpace(key[0]) && !char.IsControl(key[0]) && !char.IsSurrogate(key[0]);
}
