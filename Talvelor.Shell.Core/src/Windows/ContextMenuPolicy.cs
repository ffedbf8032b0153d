using System.Collections.Generic;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Trims a page's context menu: browser chrome items go, inspectElement
/// goes outside debug, and separators that lead, repeat or trail go too.
/// </summary>
public static class ContextMenuPolicy
{
    public readonly record struct Item(string Name, bool Separator);

    // Browser chrome items the menu never shows.
    private static readonly HashSet<string> Chrome = new(System.StringComparer.Ordinal)
    {
        "back", "forward", "reload", "saveAs", "print", "share", "createQrCode",
        "webCapture", "copyLinkToHighlight", "moreTools",
    };

    /// Positions of the items to drop.
    public static List<int> Drop(IReadOnlyList<Item> items, bool debug)
    {
        var drop = new List<int>();
        var keep = new List<int>();
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Separators are kept here and judged in the second pass, against the items that
            // survive.
            if (!it.Separator &&
                    (Chrome.Contains(it.Name) || it.Name == "inspectElement" && !debug))
                drop.Add(i);
            else
                keep.Add(i);
        }
        // True at the start and right after a kept separator; a separator seen then is leading or
        // repeated.
        var first = true;
        var last = -1;
        foreach (var i in keep)
        {
            if (items[i].Separator)
            {
                if (first) { drop.Add(i); continue; }
                else first = true;
            }
            else first = false;
            last = i;
        }
        // [sep, back, copy, sep, sep] drops 1, then 0 and 4 in the loop, then 3 here as trailing.
        if (last >= 0 && items[last].Separator) drop.Add(last);
        // Unsorted: chrome items come first, then separators.
        return drop;
    }
}
