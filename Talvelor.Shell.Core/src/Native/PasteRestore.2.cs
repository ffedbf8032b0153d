/*
 * Four numbered outcomes, starting at zero, for putting the clipboard back after a paste.
 */
namespace Talvelor.Shell.Core.Native;

public enum PasteRestore
{
    Restored = 0,
    KeptNewerClipboard = 1,
    Superseded = 2,
    NotHeld = 3
}
