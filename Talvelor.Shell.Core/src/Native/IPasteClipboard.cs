/*
 * Lets paste text replace the clipboard briefly, with a snapshot to restore afterwards.
 */
namespace Talvelor.Shell.Core.Native;

// The shell's temporary clipboard usage.
public interface IPasteClipboard
{
    uint Sequence();
    IClipboardSnapshot Snapshot();
    void WriteTemporary(string text, string? html = null, string? rtf = null);
}

public interface IClipboardSnapshot
{
    void Restore();
}
