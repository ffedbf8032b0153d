/*
 * A saved clipboard state, produced by IPasteClipboard.Snapshot, that Restore puts back.
 */
namespace Talvelor.Shell.Core.Native;

public interface IClipboardSnapshot
{
    void Restore();
}
