namespace Talvelor.Shell.Core.Native;

/// <summary>A keyword the user just typed, in the window it was typed in; Serial tells the
/// matches apart.</summary>
public sealed record SnippetKeywordMatch(string Keyword, long Serial, nint Window);

/// <summary>What the keyword host puts out: a typed keyword, or a call for the keyword set
/// to be sent again (Refresh).</summary>
public sealed record SnippetKeywordOutput(SnippetKeywordMatch? Match, bool Refresh = false);

/// <summary>The keywords to watch for; an empty list watches for none.</summary>
public sealed class SnippetWatchOp
{
    public List<string> Keywords { get; set; } = new();
}

/// <summary>Expand the match with this serial into text, the cursor left CursorFromEnd
/// characters before its end.</summary>
public sealed class SnippetExpandOp
{
    public long Serial { get; set; }
    public string Text { get; set; } = "";
    public int CursorFromEnd { get; set; }
}

/// <summary>
/// Snippet keywords: the host watches the keyboard for the keywords and reports each one typed;
/// an expansion erases the keyword and types the snippet in its place, but only while the match
/// is still the latest and still current where it was typed.
/// </summary>
public sealed class SnippetKeywords
{
    private readonly ISnippetKeywordHost host;
    private readonly TagLog log;
    private readonly object gate = new();
    private SnippetKeywordMatch? last;

    public SnippetKeywords(ISnippetKeywordHost host, TagLog log)
    {
        this.host = host;
        this.log = log;
    }

    public void Watch(SnippetWatchOp op, Action<SnippetKeywordMatch> keyword, Action refresh)
    {
        host.Watch(op.Keywords, output =>
        {
            if (output.Match is { } match)
            {
                lock (gate) last = match;
                keyword(match);
            }
            if (output.Refresh) refresh();
        });
        log.Info("snippet keywords watched", new Dictionary<string, object?> { ["count"] = op.Keywords.Count });
    }

    /// <summary>
    /// A serial that isn't the latest match, or a match the user has typed past, answers false
    /// and types nothing.
    /// </summary>
    public void Expand(SnippetExpandOp op, Action<object?, string?> answer)
    {
        SnippetKeywordMatch? match;
        lock (gate) match = last;
        if (match is null || match.Serial != op.Serial || !host.Current(match))
        {
            log.Info("snippet not expanded: the match is stale");
            answer(false, null);
            return;
        }
        lock (gate) if (last == match) last = null; // One expansion per match.
        host.Replace(match.Window, match.Keyword.Length, op.Text, op.CursorFromEnd, answer);
    }
}
