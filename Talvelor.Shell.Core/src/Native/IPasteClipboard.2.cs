/*
 * Clipboard calls used around a paste: a sequence number, a restorable snapshot, and a temporary
 * write of text with optional HTML and RTF.
 */
namespace Talvelor.Shell.Core.Native;

public interface IPasteClipboard
{
    uint Sequence();
    IClipboardSnapshot Snapshot();
    void WriteTemporary(string text, string? html = null, string? rtf = null);
}
