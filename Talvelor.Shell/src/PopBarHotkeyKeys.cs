namespace Talvelor.Shell;

/// The hotkey recorder's names for keys, in the accelerator's own spelling ("Ctrl+Alt+Space"),
/// so a recorded chord parses back as it was pressed.
internal static class PopBarHotkeyKeys
{
    /// The modifiers held, in the order Ctrl, Alt, Shift, Win.
    public static IReadOnlyList<string> Modifiers(bool ctrl, bool alt, bool shift, bool win)
    {
        var held = new List<string>();
        if (ctrl) held.Add("Ctrl");
        if (alt) held.Add("Alt");
        if (shift) held.Add("Shift");
        if (win) held.Add("Win");
        return held;
    }

    /// The key's name, or null for a key a hotkey can't use.
    public static string? Name(int vk) => vk switch
    {
        >= 0x41 and <= 0x5a or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6f),
        0x20 => "Space",
        0x0d => "Enter",
        0x09 => "Tab",
        0x1b => "Escape",
        0x08 => "Backspace",
        0x2e => "Delete",
        0x2d => "Insert",
        0x24 => "Home",
        0x23 => "End",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0xba => ";",
        0xbb => "=",
        0xbc => ",",
        0xbd => "-",
        0xbe => ".",
        0xbf => "/",
        0xc0 => "`",
        0xdb => "[",
        0xdc => "\\",
        0xdd => "]",
        0xde => "'",
        _ => null,
    };
}
