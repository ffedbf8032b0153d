namespace Talvelor.Shell.Core.Native;

public static class InputHistory
{
    public const int Limit = 100;     // newest-wins cap
    public const int MaxEntryLength = 10000;

    /// Dedupe to most-recent-last, cap at
    /// Limit; drops blank text, any entry carrying a pill ([[{) and
    /// too-long text. Returns `entries` unchanged when nothing was recorded.
    public static List<string> Append(string text, List<string> entries)
    {
        var entry = text.Trim();
        if (entry == "" || entry.Length > MaxEntryLength || entry.Contains("[[{", StringComparison.Ordinal))
            return entries;
        // Removing the earlier copy moves a repeated entry to the newest slot. Matching is exact
        // on the trimmed text.
        var updated = entries.Where(e => e != entry).Append(entry).ToList();
        // Keeps the newest Limit entries. With 101 entries, GetRange(1, 100) drops only the
        // oldest.
        return updated.Count <= Limit ? updated : updated.GetRange(updated.Count - Limit, Limit);
    }

    /// What walking does — the result of one history step.
    public sealed record Outcome(string Text, Position? Position, bool MoveCaret = false);

    /// A position survives only while it still
    /// points at the exact entry that was recalled; any edit discards it.
    public static Position? Active(Position? position, IReadOnlyList<string> entries, string text)
        => position != null && position.Recalled == text
           && position.Index >= 0 && position.Index < entries.Count
           && entries[position.Index] == text
            ? position : null;

    /// One Up/Down decision: null means
    /// Up/Down belongs to the list (or caret movement) instead of history.
    /// Unwalking past the newest entry restores the saved draft; the
    /// recalled-text fence keeps it out of a filled composer.
    public static Outcome? Walk(bool up, IReadOnlyList<string> entries, Position? position,
        string text, bool hasListRows, bool isListAtTop, bool caretOnEdgeLine)
    {
        var active = Active(position, entries, text);
        if (active != null)
        {
            // First or last LINE keeps Up/Down for caret movement; the
            // recalled text is identical so no visible flash.
            if (!caretOnEdgeLine) return new Outcome(text, active, MoveCaret: true);
            // Up on the oldest entry stays at index 0 and recalls it again. Down can step past the
            // end, which ends the walk.
            var next = up ? Math.Max(active.Index - 1, 0) : active.Index + 1;
            return next < entries.Count
                ? new Outcome(entries[next], active with { Index = next, Recalled = entries[next] })
                : new Outcome(active.Draft, null); // walked past newest → draft
        }
        // Down never starts a walk.
        if (!up || entries.Count == 0) return null;
        // An empty composer enters history only when the list is at its top. A filled one needs no
        // list rows and the caret on an edge line.
        var eligible = text == "" ? isListAtTop : !hasListRows && caretOnEdgeLine;
        if (!eligible) return null; // enter the history only from an eligible start
        var recalled = entries[^1];
        // The current text is kept as Draft so walking past the newest entry restores it.
        return new Outcome(recalled, new Position(entries.Count - 1, recalled, text));
    }

    /// Where the user is in the past.
    public sealed record Position(int Index, string Recalled, string Draft);
}
