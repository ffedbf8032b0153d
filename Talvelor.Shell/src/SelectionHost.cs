using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// The selection read's platform half: the copy chord sent to the app a paste would land in, the
/// clipboard held and read around it, and the raise every shell window uses to take or hand back
/// the foreground.
/// </summary>
internal sealed class SelectionHost(ShellClipboard clipboard, Paste paste) : ISelectionHost
{
    // The most a held clipboard snapshot may take, as for a paste.
    private const long MaxHeldBytes = 64L << 20;
    private const ushort VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;
    private const uint GaRoot = 2;

    public bool HasTarget => paste.Target() != 0;

    public bool ModifiersHeld() =>
        new[] { VkShift, VkControl, VkMenu, VkLWin, VkRWin }.Any(vk => KeyWatch.Held(vk));

    public uint Sequence() => NativeMethods.GetClipboardSequenceNumber();

    public IClipboardSnapshot? Snapshot() => clipboard.Hold(MaxHeldBytes);

    /// <summary>Ctrl+C, or Ctrl+Insert in a terminal, sent to the target once it is in front.</summary>
    public void Copy()
    {
        var target = paste.Target();
        if (target == 0) return;
        if (NativeMethods.GetAncestor(NativeMethods.GetForegroundWindow(), GaRoot) != target) Raise(target);
        Paste.SendKeys(Selection.CopyKey(NativeMethods.ClassName(target)), VkControl);
    }

    public string ReadText() => clipboard.ReadText();

    public bool ClipboardRestorePending => paste.ClipboardRestorePending;

    public IDisposable? HoldHistory() => clipboard.HoldHistory();

    public bool CopiedObject() => clipboard.HoldsObject();

    public bool SelectAllInFocusedField() => FocusedField.SelectAll();

    /// <summary>
    /// Puts hwnd frontmost, restored when minimised, through WindowManager.Foreground.
    /// </summary>
    public static void Raise(nint hwnd)
    {
        if (hwnd == 0 || !NativeMethods.IsWindow(hwnd)) return;
        if (NativeMethods.IsIconic(hwnd)) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        if (NativeMethods.GetForegroundWindow() != hwnd) WindowManager.Foreground(hwnd);
    }
}
