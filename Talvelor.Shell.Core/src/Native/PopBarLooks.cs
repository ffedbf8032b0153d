/*
 * Plain mutable classes that describe what the pop bar and its panels should show: bar items
 * grouped into runs, the more panel with its choices and columns, submenus, toasts and the pages
 * of the create flow. Apart from FixedWidth they hold no logic; the controller fills them and the
 * view reads them. Every string starts empty and every list starts as a new empty list, so readers
 * need no null checks there. Nullable members mark parts that may be absent, such as a suggested
 * item, a recalled choice or a create-flow page.
 */
namespace Talvelor.Shell.Core.Native;

// State handed to one bar item by the controller.
public sealed class PopBarItemLook
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A new item starts with the "item" style until the controller sets another one.
    /// </summary>
    public string Style { get; set; } = "item";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public double? Width { get; set; }
    public double? Padding { get; set; }
    /// <summary>
    /// Width is passed on only when it is positive. For example, Width 120 gives 120, while Width
    /// 0, a negative width or null all give null.
    /// </summary>
    public double? FixedWidth => Width is { } w && w > 0 ? Width : null;
    public string Tip { get; set; } = "";
    public bool Muted { get; set; }
    public bool Folder { get; set; }
    public bool Split { get; set; }
    public bool Open { get; set; }
    public bool Busy { get; set; }
    public bool Copy { get; set; }
    /// <summary>
    /// Unlike Copy, this is a nullable string, so null means the item has no undo value at all.
    /// </summary>
    public string? Undo { get; set; }
    public bool Highlighted { get; set; }
    public bool Hover { get; set; }
}

// A pill or a group.
public sealed class PopBarRunLook
{
    public string Id { get; set; } = "";
    public bool Group { get; set; }
    public bool Round { get; set; }
    /// <summary>
    /// Items starts as an empty list, so a run built without items is valid and simply holds
    /// nothing.
    /// </summary>
    public List<PopBarItemLook> Items { get; set; } = new();
}

public sealed class PopBarBarLook
{
    /// <summary>
    /// Null when there is no suggested item; Runs and Rows are still lists even when they are
    /// empty.
    /// </summary>
    public PopBarItemLook? Suggested { get; set; }
    public List<PopBarRunLook> Runs { get; set; } = new();
    public List<PopBarItemLook> Rows { get; set; } = new();
    public bool Separator { get; set; }
    public bool MoreDot { get; set; }
    public string More { get; set; } = "";
    public string SplitTip { get; set; } = "";
}

public sealed class PopBarChoiceLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Tip { get; set; } = "";
    public string? Tone { get; set; }
    /// <summary>
    /// Null means no match data was supplied for this choice.
    /// </summary>
    public int[]? Match { get; set; }
    public string? Add { get; set; }
    public string? Preview { get; set; }
    public string? Badge { get; set; }
}

public sealed class PopBarColumnLook
{
    public string Title { get; set; } = "";
    public List<PopBarChoiceLook> Choices { get; set; } = new();
}

public sealed class PopBarFooterLook
{
    public string Back { get; set; } = "";
    public string Choose { get; set; } = "";
    public string Run { get; set; } = "";
}

public sealed class PopBarMoreLook
{
    public string Query { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public bool Searching { get; set; }
    public List<PopBarChoiceLook> Results { get; set; } = new();
    public string Empty { get; set; } = "";
    /// <summary>
    /// Null when there is nothing to recall. Results and Grid are separate lists, and nothing here
    /// links one to the other.
    /// </summary>
    public PopBarChoiceLook? Recall { get; set; }
    public List<PopBarChoiceLook> Grid { get; set; } = new();
    /// <summary>
    /// Customize, LessOften and Footer are created together with the look, so these members are
    /// never null unless a caller assigns null.
    /// </summary>
    public PopBarColumnLook Customize { get; set; } = new();
    public PopBarColumnLook LessOften { get; set; } = new();
    public PopBarFooterLook Footer { get; set; } = new();
    public string? Highlight { get; set; }
}

public sealed class PopBarSubmenuLook
{
    public bool Inline { get; set; }
    public string Owner { get; set; } = "";
    public string Back { get; set; } = "";
    public string BackLabel { get; set; } = "";
    /// <summary>
    /// A new submenu starts in the "ready" state until the controller sets another.
    /// </summary>
    public string State { get; set; } = "ready";
    public List<PopBarItemLook> Rows { get; set; } = new();
    public string Message { get; set; } = "";
    public string SplitTip { get; set; } = "";
}

public sealed class PopBarToastLook
{
    public string Message { get; set; } = "";
    public bool Error { get; set; }
    public string Undo { get; set; } = "";
    public string Edit { get; set; } = "";
    public bool Closes { get; set; }
}

public sealed class PopBarCreateLook
{
    public string Title { get; set; } = "";
    /// <summary>
    /// The class does not require only one page to be set, so Describe, Form, Recorder and Icon can
    /// each be null or set independently.
    /// </summary>
    public PopBarCreateDescribeLook? Describe { get; set; }
    public string Error { get; set; } = "";
    public PopBarCreateFormLook? Form { get; set; }
    public PopBarCreateRecorderLook? Recorder { get; set; }
    public PopBarCreateIconLook? Icon { get; set; }
}

public sealed class PopBarCreateIconLook
{
    public string Back { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class PopBarCreateRecorderLook
{
    public string Hint { get; set; } = "";
    public List<string> Keys { get; set; } = new();
    /// <summary>
    /// Status is created with its own defaults, including the "none" kind, so a fresh recorder
    /// always has a status object.
    /// </summary>
    public PopBarRecorderStatus Status { get; set; } = new();
    public int Empty { get; set; }
    public bool Refused { get; set; }
    public bool CanSave { get; set; }
    public string SuggestionsLabel { get; set; } = "";
    public List<PopBarHotkeySuggestion> Suggestions { get; set; } = new();
    public string Cancel { get; set; } = "";
    public string Save { get; set; } = "";
}

public sealed class PopBarRecorderStatus
{
    /// <summary>
    /// A new status starts with the "none" kind and empty text until it is filled in.
    /// </summary>
    public string Kind { get; set; } = "none";
    public string Text { get; set; } = "";
    public string Bold { get; set; } = "";
    public string After { get; set; } = "";
}

public sealed class PopBarHotkeySuggestion
{
    public string Label { get; set; } = "";
    public bool On { get; set; }
}

public sealed class PopBarCreateHotkeyLook
{
    public string Title { get; set; } = "";
    public string Caption { get; set; } = "";
    public List<string> Keys { get; set; } = new();
    public string Add { get; set; } = "";
    public string Change { get; set; } = "";
    public string Remove { get; set; } = "";
}

// Look of the create flow's intent page: prepared content, never raw fields.
public sealed class PopBarCreateDescribeLook
{
    public string Hint { get; set; } = "";
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public List<string> Examples { get; set; } = new();
    /// <summary>
    /// CanDraft and Drafting are independent flags, and nothing in this class keeps them consistent
    /// with each other.
    /// </summary>
    public bool CanDraft { get; set; }
    public bool Drafting { get; set; }
    public string WriteMyself { get; set; } = "";
    public string Cancel { get; set; } = "";
    public string Draft { get; set; } = "";
}
