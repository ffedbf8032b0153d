using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// One result row of the bar's list. Strings start empty and flags false; Tags and Indicator
/// stay null until set.
/// </summary>
public sealed class SmartBarRow
{
    public string Id { get; set; } = "";
    /// <summary>"settings" rows draw the smaller icon.</summary>
    public string Kind { get; set; } = "";
    /// <summary>The section header the row sits under; "" for none.</summary>
    public string Group { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>An icon drawn after the title.</summary>
    public string Mark { get; set; } = "";
    /// <summary>A run's state, drawn as a dot.</summary>
    public string Status { get; set; } = "";
    public List<string>? Tags { get; set; }
    /// <summary>Trailing text.</summary>
    public string Label { get; set; } = "";
    /// <summary>The row is the one in use: it gets a tick.</summary>
    public bool Current { get; set; }
    /// <summary>"" hides the row's gear.</summary>
    public string Settings { get; set; } = "";
    /// <summary>The first action is the same as choosing the row.</summary>
    public List<SmartBarRowAction> Actions { get; set; } = new();
    /// <summary>Hides the row's more button though it has actions.</summary>
    public bool NoMore { get; set; }
    /// <summary>The row shows its actions, so RowActionAt may run the first two.</summary>
    public bool ShowActions { get; set; }
    public SmartBarIndicator? Indicator { get; set; }
}

/// <summary>An action of a row, of an answer's results or of a page.</summary>
public sealed class SmartBarRowAction
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The chord that runs it, spelled "Ctrl+Shift+C", or "Enter".</summary>
    public string Keys { get; set; } = "";
    public bool AutoFocus { get; set; }
}

/// <summary>The command or agent the bar talks to. An empty Key means none.</summary>
public sealed class SmartBarCommand
{
    public string Key { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Runs from search without leaving it: the field clears.</summary>
    public bool Background { get; set; }
    /// <summary>Null when the command has no inline switch.</summary>
    public bool? InlineMode { get; set; }
}

/// <summary>One context chip.</summary>
public sealed class SmartBarContext
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>"loading" or "failed" draws an emblem over the icon.</summary>
    public string Badge { get; set; } = "";
    /// <summary>Stays when the bar owns its contexts.</summary>
    public bool Keep { get; set; }
    /// <summary>What dragging the chip out carries; null when it drags nothing.</summary>
    public SmartBarDrag? Drag { get; set; }
}

/// <summary>A chip's drag-out payload.</summary>
public sealed class SmartBarDrag
{
    public string? File { get; set; }
    public string? Url { get; set; }
    public string? Text { get; set; }
}

/// <summary>A transient AI or history suggestion.</summary>
public sealed class SmartBarSuggestion
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>Still being added: not pickable.</summary>
    public bool Loading { get; set; }
}

/// <summary>A select question; the answer is an item's index.</summary>
public sealed class SmartBarSelect
{
    public List<string> Items { get; set; } = new();
}

/// <summary>One tab of the prompt list.</summary>
public sealed class SmartBarPromptGroup
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public List<string> Prompts { get; set; } = new();
}

/// <summary>
/// The preview card of one context chip. Strings start empty; Rows starts as an empty list.
/// </summary>
public sealed class SmartBarPreview
{
    /// <summary>The context chip's id.</summary>
    public string Context { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>"", "loading", "fetching", "failed" or "unreadable".</summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string Image { get; set; } = "";
    public string Text { get; set; } = "";
    public string Media { get; set; } = "";
    public string Document { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Text holds only part of the page.</summary>
    public bool Partial { get; set; }
    public List<SmartBarPreviewRow> Rows { get; set; } = new();
}

/// <summary>One field of a command's options form.</summary>
public sealed class SmartBarOptionsField
{
    public string Name { get; set; } = "";
    /// <summary>"boolean" fields carry On; every other type carries Text.</summary>
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
    public bool On { get; set; }
}
