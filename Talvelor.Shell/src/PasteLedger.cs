using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// <summary>
/// The host's own paste journal: the user's clipboard is held before the first temporary text
/// goes in and given back when the newest paste finishes, unless something newer was copied
/// since. A paste that begins while another is still open takes over the restore.
/// </summary>
internal sealed class PasteLedger(IPasteClipboard clipboard)
{
    private int last;
    // The newest paste not yet finished, 0 when none is open.
    private int open;
    // The user's clipboard from before the first open paste; null when it could not be held.
    private IClipboardSnapshot? held;
    // The sequence number right after the newest temporary write.
    private uint written;

    /// <summary>Whether a paste still owes the user their clipboard back.</summary>
    public bool Pending => open != 0 && held is not null;

    /// <summary>
    /// Writes the temporary text and returns the paste's id, with whether the user's clipboard is
    /// held to be given back. A write that throws changes nothing.
    /// </summary>
    public (int Id, bool Held) Begin(string text, string? html = null, string? rtf = null)
    {
        // While a paste is open the clipboard holds its temporary text, and the user's is held
        // already.
        var snapshot = open != 0 ? held : clipboard.Snapshot();
        clipboard.WriteTemporary(text, html, rtf);
        held = snapshot;
        written = clipboard.Sequence();
        open = last = last == int.MaxValue ? 1 : last + 1;
        return (open, held is not null);
    }

    /// <summary>
    /// Ends a paste: the newest one gives the user's clipboard back when the clipboard still holds
    /// the temporary text; an older one leaves that to the newer.
    /// </summary>
    public PasteRestore Finish(int id)
    {
        if (id == 0 || id != open) return PasteRestore.Superseded;
        var snapshot = held;
        open = 0;
        held = null;
        if (snapshot is null) return PasteRestore.NotHeld;
        if (clipboard.Sequence() != written) return PasteRestore.KeptNewerClipboard;
        snapshot.Restore();
        return PasteRestore.Restored;
    }
}
