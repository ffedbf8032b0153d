using System.Collections.Generic;
using System.Linq;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Remembers the addresses a context menu opened on, so that a download
/// chosen from it within a minute is recognised once.
/// </summary>
public sealed class MenuDownload
{
    public const long ForMs = 60_000;
    private long openedAt;
    private List<string> targets = new();

    /// non-empty addresses only
    public void Opened(IEnumerable<string> on, long nowMs)
    {
        // A new menu replaces the previous targets.
        this.targets = on.Where(u => !string.IsNullOrEmpty(u)).Select(u => u).ToList();
        this.openedAt = nowMs;
    }

    public bool Chose(string uri, long nowMs)
    {
        // Exactly 60,000 ms after opening still matches; matching is exact and case-sensitive.
        if (this.targets.Count == 0 || nowMs - this.openedAt > ForMs || !this.targets.Contains(uri))
            return false;
        // Cleared so a menu matches one download only.
        this.targets = new List<string>();
        return true;
    }
}
