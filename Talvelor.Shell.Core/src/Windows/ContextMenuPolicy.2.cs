namespace Talvelor.Shell.Core.Windows;

/// <summary>Native context-menu presentation policy with no WebView2 state.</summary>
public static class ContextMenuPolicy {
    /// <summary>Browser commands dropped from every context menu.</summary>
    // inspectElement is dropped as well outside debug builds.
    static readonly HashSet<string> Chrome = new(StringComparer.Ordinal) {
        "back", "forward", "reload", "saveAs", "print", "share", "createQrCode", "webCapture",
        "copyLinkToHighlight", "moreTools",
    };
    /// <summary>Pairs an item name with whether the item is a separator.</summary>
    public readonly record struct Item(string Name, bool Separator);

    /// <summary>Collection indexes to remove from a context menu.</summary>
    public static List<int> Drop(IReadOnlyList<Item> items, bool debug) {
        var drop = new List<int>();
        var named = new List<int>();
        // Separators are never dropped by name; only named rows are matched here.
        foreach (var (item, index) in items.Select((item, index) => (item, index)))
            if (!item.Separator && (Chrome.Contains(item.Name) || (item.Name == "inspectElement" && !debug)))
                drop.Add(index);
            else named.Add(index);

        // Removing rows must not leave a leading or trailing separator or two adjacent separators.
        var start = true;
        int? tail = null;
        // start is true at the top and after a kept separator, so the next separator is dropped.
        // For example, [sep, back, copy, sep, sep, paste, sep] drops 1, 0, 4 and 6.
        foreach (var index in named)
            if (items[index].Separator) { if (start) drop.Add(index); else { start = true; tail = index; } }
            else { start = false; tail = index; }
        if (tail is { } end && items[end].Separator)
            drop.Add(end);
        // The indexes are not sorted: name matches come first, then separators.
        return drop;
    }
}
