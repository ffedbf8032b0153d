namespace Talvelor.Shell.Core.Windows;

/// <summary>Pending links from a native download menu, forgotten after a timeout.</summary>
public sealed class MenuDownload {
    // 60 seconds measured from when the menu opened.
    public const long ForMs = 60000;
    List<string> targets = [];
    long openedAt;
    public void Opened(IEnumerable<string> on, long nowMs) {
        // Empty links are discarded, and each opening replaces the previous set.
        targets = on.Where(u => !string.IsNullOrEmpty(u)).Select(u => u).ToList();
        openedAt = nowMs;
    }
    /// <summary>Consumes the pending menu when it has not expired and holds the chosen link.</summary>
    public bool Chose(string uri, long nowMs) {
        // A choice exactly ForMs after opening still counts. A successful choice clears the set,
        // so each menu allows one choice.
        if (targets.Count == 0 || nowMs - openedAt > ForMs || !targets.Contains(uri)) return false;
        targets = [];
        return true;
    }
}
