/*
 * Registers one callback that receives ClipboardRead values; reached through
 * IShellPlatform.ClipboardWatcher.
 */
namespace Talvelor.Shell.Core.Native;

public interface IClipboardWatcher
{
    void Watch(Action<ClipboardRead> copied);
}
