namespace Talvelor.Shell.Core.Native;

// How the shell's temporary paste text ended.
public enum PasteRestore { Restored, KeptNewerClipboard, Superseded, NotHeld }
