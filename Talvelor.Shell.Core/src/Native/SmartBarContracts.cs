using System;
using System.Buffers;
using System.Text;

namespace Talvelor.Shell.Core.Native;

public sealed record SmartBarPrompts(
    System.Collections.Generic.IReadOnlyList<SmartBarPromptGroup> Groups,
    int Group,
    int Selected,
    bool Loading = false);

/// <summary>Input prefixes shared by the search surface and commands pane.</summary>
public sealed class SmartBarTriggers
{
    public string Command { get; set; } = "@";
    public string Context { get; set; } = "#";
    public string Skills { get; set; } = "$";
    public string State { get; set; } = ">";
    public string Inner { get; set; } = "/";
}

public sealed class SmartBarActions
{
    public SmartBarPermissions? Permissions { get; set; }
    public SmartBarLiveScreen? LiveScreen { get; set; }
    public SmartBarAudio? Audio { get; set; }
    public bool Doodle { get; set; }
    public SmartBarModel? Model { get; set; }
    public bool Voice { get; set; }
    public SmartBarDictation? Dictation { get; set; }
    public SmartBarAgentPicker? AgentPicker { get; set; }
    public IslandModelsLook? ModelPicker { get; set; }
}

public sealed class SmartBarAgentPicker
{
    public int Opened { get; set; }
    public string Mark { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public System.Collections.Generic.List<SmartBarAgentPickerRow> Rows { get; set; } = new();
    public System.Collections.Generic.List<SmartBarAgentPickerEffort> Efforts { get; set; } = new();
    public string Note { get; set; } = "";
    public string EffortsName { get; set; } = "";
    public string ReasoningName { get; set; } = "";
    public double Height { get; set; }
    public string? Loading { get; set; }
}

public sealed class SmartBarAgentPickerRow
{
    public bool Checked { get; set; }
    public bool Reasoning { get; set; }
    public string Action { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>One selectable effort level.</summary>
public sealed class SmartBarAgentPickerEffort
{
    public bool Selected { get; set; }
    public string Action { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class SmartBarPermissions
{
    public string Value { get; set; } = "";
    public System.Collections.Generic.List<SmartBarPermissionOption> Options { get; set; } = new();
    public bool Full { get; set; }
    public SmartBarSandbox? Sandbox { get; set; }
}

public sealed class SmartBarSandbox
{
    public bool On { get; set; }
    public bool Failed { get; set; }
    /// <summary>
    /// A new sandbox reports available unless the host sets this to false.
    /// </summary>
    public bool Available { get; set; } = true;
    public string Description { get; set; } = "";
}

public sealed class SmartBarPermissionOption
{
    public string Value { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Full { get; set; }
}

public sealed class SmartBarLiveScreen
{
    public bool On { get; set; }
    public SmartBarLiveScreenTarget? Target { get; set; }
}

public sealed class SmartBarLiveScreenTarget
{
    public string Type { get; set; } = "current_screen";
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public long WindowID { get; set; }
    public string BundleId { get; set; } = "";
    public string Title { get; set; } = "";
    public string AppName { get; set; } = "";
}

public sealed class SmartBarAudio
{
    public string Icon { get; set; } = "off";
}

public sealed class SmartBarModel
{
    public string Title { get; set; } = "";
    public string Reasoning { get; set; } = "";
    public string Fast { get; set; } = "";
}

public sealed class SmartBarDictation
{
    public bool Processing { get; set; }
    public double Level { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>The words a dictation session writes into the search input.
/// Pure — no clock, no UI.</summary>
public sealed class DictationDraft
{
    public DictationDraft(string text, (int, int)? selection = null)
    {
        Base = text;
        // With no selection, the words go at the end of the text.
        var (start, end) = selection ?? (text.Length, text.Length);
        Start = Math.Clamp(start, 0, text.Length);
        // End never falls before Start, so a reversed selection becomes an empty one at Start.
        End = Math.Clamp(end, Start, text.Length);
        // Written starts as the untouched input, so the first Live call only goes ahead while the
        // input still equals it.
        Written = text;
        Caret = End;
    }

    /// <summary>The input when dictation began.</summary>
    public string Base { get; }
    public int Start { get; }
    public int End { get; }
    /// <summary>Text this session has put into the input.</summary>
    public string Written { get; set; }
    /// <summary>The input changed outside this session; from then on the live
    /// words are no longer written into it.</summary>
    public bool Edited { get; set; }
    /// <summary>Where the words ended — and where the caret belongs during the
    /// session.</summary>
    public int Caret { get; private set; }

    /// <summary>Replaces [start, end) with the words, padding with a space where
    /// a Latin letter or digit meets another one.</summary>
    public static (string Text, int Words) Splice(string text, int start, int end, string words)
    {
        // Out-of-range or reversed bounds are clamped instead of throwing.
        start = Math.Clamp(start, 0, text.Length);
        end = Math.Clamp(end, start, text.Length);
        var w = words;
        // Empty words get no padding, so the range is simply removed and the count is 0.
        if (words != "")
        {
            // A space goes before the words only when both sides join. E.g. "hello" + "world"
            // gives "hello world", while "東京" + "タワー" stays unspaced.
            if (Joins(Last(text[..start])) && Joins(First(words))) w = " " + w;
            // The same test after the words, against the text following the replaced range.
            if (Joins(Last(words)) && Joins(First(text[end..]))) w += " ";
        }
        // The count includes padding, so Start + count is just past the inserted text. E.g. "hello
        // world" with "there" at 5 gives "hello there world" and 6.
        return (text[..start] + w + text[end..], w.Length);
    }

    /// <summary>The text for this session as the recognizer speaks it now, or
    /// null when the input was edited or still says what the session last wrote.</summary>
    public string? Live(string value, string words)
    {
        // Edited is sticky. Once the input differs from what was last written, every later Live
        // call returns null, so text changed elsewhere is never overwritten.
        if (Edited || value != Written)
        {
            Edited = true;
            return null;
        }
        words = words.Trim();
        // Before any words arrive, an empty result keeps Base and leaves shown at -1. After words
        // were shown, an empty result splices in nothing, which removes the earlier words and the
        // original selection.
        var (next, count) = words == "" && shown < 0
            ? (Base, -1)
            : Splice(Base, Start, End, words);
        // Records the written span's length, padding included, for Final to find. It stays -1
        // while Base is returned untouched.
        shown = count;
        // The caret stays at the end of the original selection until something is spliced, then
        // sits right after the words and their padding.
        Caret = count < 0 ? End : Start + count;
        // The input already shows this text, so there is nothing to write. Written already equals
        // value here.
        if (next == value) return null;
        Written = next;
        return next;
    }

    /// <summary>The length of the span this session last wrote (<see cref="Splice"/>
    /// padding included), or -1 when nothing was written yet.</summary>
    private int shown = -1;

    /// <summary>The recognizer confirmed. Returns the text to put in the control
    /// and sets the caret where the words ended.</summary>
    public string? Final(string value, string words, (int, int)? selection = null)
    {
        words = words.Trim();
        var at = -1;
        // With nothing shown, or after an empty splice (shown is 0), there is no span text to
        // search for, so only the prefix test can locate it.
        var last = shown > 0 ? Written[Start..(Start + shown)] : "";
        // Find the span this session wrote. If everything up to its end is unchanged, the span is
        // at Start, even when text after it was edited. Otherwise use the last place its exact
        // text appears, which follows edits made before it.
        if (shown >= 0 && value.Length >= Start + shown && string.CompareOrdinal(value, 0, Written, 0, Start + shown) == 0)
            at = Start;
        else if (last != "") at = value.LastIndexOf(last, StringComparison.Ordinal);
        if (at >= 0)
        {
            // The live words are replaced by the confirmed ones, so a revised recognition never
            // leaves both versions in the input.
            var (text, words_) = Splice(value.Remove(at, last.Length), at, at, words);
            // With no selection, or a selection start inside the old span, the caret goes after
            // the new words. A start before the span stays put, and one after it shifts by the
            // change in length. E.g. span "hi" at 4 replaced by " there" (6): a caret at 10 moves
            // to 14.
            var caret = selection?.Item1 is not { } move || move >= at && move <= at + last.Length
                ? at + words_
                : move < at ? move : move + words_ - last.Length;
            Caret = caret;
            return text;
        }
        // The span was not found and there is nothing to add, so the input is returned as it is.
        if (words == "")
        {
            Caret = selection?.Item1 ?? value.Length;
            return value;
        }
        // The span was lost, so the words go in at the given selection, or at the end when none is
        // given.
        var (stand, shown_) = Splice(value, selection?.Item1 ?? value.Length, selection?.Item2 ?? value.Length, words);
        // Clamped the same way Splice clamps its start, so the caret lands just past the inserted
        // words.
        Caret = Math.Clamp(selection?.Item1 ?? value.Length, 0, value.Length) + shown_;
        return stand;
    }

    private static Rune? Last(string text)
    {
        var end = text.Length;
        // Steps back past combining marks, so "e" followed by a combining acute counts as the
        // letter e. Returns null at a malformed surrogate or when only marks remain.
        while (end > 0 && Rune.DecodeLastFromUtf16(text.AsSpan(0, end), out var r, out var n) == OperationStatus.Done)
        {
            if (!IsMark(r)) return r;
            end -= n;
        }
        return null;
    }

    /// <summary>
    /// Only the first rune is read. A malformed or lone surrogate gives null, which never joins.
    /// </summary>
    private static Rune? First(string text) =>
        text != "" && Rune.DecodeFromUtf16(text, out var r, out _) == OperationStatus.Done ? r : null;

    /// <summary>Combining marks, which belong to the letter before them.</summary>
    private static bool IsMark(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return category is System.Globalization.UnicodeCategory.NonSpacingMark
                        or System.Globalization.UnicodeCategory.SpacingCombiningMark
                        or System.Globalization.UnicodeCategory.EnclosingMark;
    }

    /// <summary>A letter or digit outside the CJK ranges: Latin and Cyrillic
    /// words, digits.</summary>
    private static bool Joins(Rune? rune)
    {
        if (rune is not { } r) return false;
        // Digits join too, so "3" before "apples" is spaced like a word. CJK characters never
        // join, so no space is added between them and Latin words.
        return Rune.IsLetter(r) || Rune.IsNumber(r) ? !IsCjk(r.Value) : false;
    }

    /// <summary>
    /// Full-width forms fall in these ranges, so full-width Latin letters and digits get no spaces
    /// either.
    /// </summary>
    private static bool IsCjk(int p) =>
        p is >= 0x2E80 and <= 0x303F   // CJK radicals, symbols and punctuation
          or >= 0x3040 and <= 0x30FF   // Kana
          or >= 0x3130 and <= 0x318F   // Hangul Compatibility Jamo
          or >= 0x3400 and <= 0x4DBF   // CJK Extension A
          or >= 0x4E00 and <= 0x9FFF   // CJK Unified Ideographs
          or >= 0xAC00 and <= 0xD7AF   // Hangul
          or >= 0xF900 and <= 0xFAFF   // CJK Compatibility Ideographs
          or >= 0xFF00 and <= 0xFFEF   // Full-width forms
          or >= 0x20000 and <= 0x2FA1F; // CJK Extensions B and later, Compatibility Supplement
}

public sealed class SmartBarShowOp
{
    /// <summary>Bring over what is open instead of moving it to the cursor.</summary>
    public bool Toggle { get; set; }
    /// <summary>Put the selected text in as the first context.</summary>
    public bool Selection { get; set; }
    public bool Tab { get; set; }
    public bool Files { get; set; }
    public bool Keep { get; set; }
    public string Window { get; set; } = "";
    public SmartBarAnchor? Anchor { get; set; }
    public bool Keyboard { get; set; }
}

/// <summary>The cursor position the host wants the search placed under, at one
/// moment.</summary>
public sealed class SmartBarAnchor
{
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>The gesture's start point.</summary>
    public int StartX { get; set; }
    public int StartY { get; set; }
    public PopBarBounds? Bounds { get; set; }
}

public sealed class SmartBarResultsOp
{
    public string Window { get; set; } = "";
    /// <summary>The submission this answers, so a slower earlier run cannot
    /// overwrite one that finished after it.</summary>
    public long Serial { get; set; }
    public System.Collections.Generic.List<SmartBarRow> Rows { get; set; } = new();
    /// <summary>The action a bare Return runs.</summary>
    public string Default { get; set; } = "";
}

public sealed class SmartBarModelPanel
{
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
    public IslandModelsLook? Picker { get; set; }
}

public sealed class SmartBarMenuOp
{
    public string Window { get; set; } = "";
    public System.Collections.Generic.List<AvatarMenuItem> Items { get; set; } = new();
    /// <summary>Which panel control owns the popup, so the host reports the
    /// pick back to it.</summary>
    public string Control { get; set; } = "";
    /// <summary>Left edge, in view coordinates.</summary>
    public double? Left { get; set; }
    /// <summary>Bottom edge, in view coordinates.</summary>
    public double? Bottom { get; set; }
    /// <summary>Signed displacement from the trigger.</summary>
    public double? Dx { get; set; }
    public double? Dy { get; set; }
}

public sealed class SmartBarCalculator
{
    /// <summary>What was typed.</summary>
    public string Expression { get; set; } = "";
    public string Result { get; set; } = "";
    public string OperationLabel { get; set; } = "";
    public string ResultLabel { get; set; } = "";
}

public sealed class SmartBarCalculatorOp
{
    public string Window { get; set; } = "";
    /// <summary>The keystroke the result answers, so a slower one cannot
    /// overwrite what came after it.</summary>
    public long Serial { get; set; }
    /// <summary>Null for an expression that does not compute.</summary>
    public SmartBarCalculator? Result { get; set; }
}

public sealed class SmartBarSidePanel
{
    public double Width { get; set; }
    public bool Covered { get; set; }
}

/// <summary>One content push.</summary>
public sealed class SmartBarStateOp
{
    /// <summary>Which interaction surface this state belongs to.</summary>
    public string? Mode { get; set; }
    public string Window { get; set; } = "";
    /// <summary>A thinking run is in flight.</summary>
    public bool? Running { get; set; }
    public SmartBarCommand? Command { get; set; }
    public string? Layout { get; set; }
    /// <summary>The text to show.</summary>
    public string? Text { get; set; }
    /// <summary>Change the text only while the input still shows this.</summary>
    public string? IfText { get; set; }
    /// <summary>Character motions. False gives a plain text input.
    /// Null leaves the setting as it is.</summary>
    public bool? Vim { get; set; }
    /// <summary>A surface's own keyboard, for as long as its window is active.</summary>
    public System.Collections.Generic.Dictionary<string, string>? Keys { get; set; }
    public bool? Pinned { get; set; }
    public bool? LoopWait { get; set; }
    /// <summary>The update row's state — "checking", "available", or empty to hide it.</summary>
    public string? Update { get; set; }
    /// <summary>Change the active agent without opening anything.</summary>
    public SmartBarCommand? Agent { get; set; }
    public SmartBarCommand? ChatCommand { get; set; }
    public SmartBarAlert? Alert { get; set; }
    public SmartBarSelect? Select { get; set; }
    public SmartBarSignIn? SignIn { get; set; }
    public SmartBarAccount? Account { get; set; }
    /// <summary>Put these contexts on the view. Null changes nothing.</summary>
    public System.Collections.Generic.List<SmartBarContext>? Contexts { get; set; }
    public bool? OwnContexts { get; set; }
    public System.Collections.Generic.Dictionary<string, SmartBarPosition>? Positions { get; set; }
    public string? EmptyView { get; set; }
    /// <summary>Prompt groups to show. Null leaves what is shown.</summary>
    public System.Collections.Generic.List<SmartBarPromptGroup>? Prompts { get; set; }
    public bool? PromptsLoading { get; set; }
    public SmartBarTriggers? Triggers { get; set; }
    public string? Mention { get; set; }
    public string? Append { get; set; }
    /// <summary>Words the host is speaking, spliced where the dictation began.</summary>
    public string? Dictated { get; set; }
    /// <summary>Send what is in the input.</summary>
    public bool? Send { get; set; }
    /// <summary>The conversation's messages — what Up/Down recall.</summary>
    public System.Collections.Generic.List<string>? History { get; set; }
    public System.Collections.Generic.List<SmartBarContext>? AddContexts { get; set; }
    public System.Collections.Generic.List<SmartBarContext>? UpdateContexts { get; set; }
    public SmartBarActions? Actions { get; set; }
    public SmartBarModelPanel? ModelPanel { get; set; }
    public bool? Stay { get; set; }
    public System.Collections.Generic.List<SmartBarSuggestion>? Suggestions { get; set; }
    public string? Picker { get; set; }
    public SmartBarPreview? Preview { get; set; }
    /// <summary>The commands pane's own side column. Null leaves it as it was.</summary>
    public SmartBarSidePanel? SidePanel { get; set; }
    public SmartBarOptions? Options { get; set; }
    public string? InputSource { get; set; }
    public System.Collections.Generic.List<SmartBarRowAction>? Results { get; set; }
    /// <summary>The mini app to show, or none to close it.</summary>
    public SmartBarMiniApp? MiniApp { get; set; }
    /// <summary>Whether the mini app panel is open.</summary>
    public bool? MiniAppPanel { get; set; }
    /// <summary>A mini app panel's own search field text.</summary>
    public string? MiniAppSearchText { get; set; }
    /// <summary>UI strings the web side renders. Full replace when set.</summary>
    public System.Collections.Generic.Dictionary<string, string>? Words { get; set; }
}
