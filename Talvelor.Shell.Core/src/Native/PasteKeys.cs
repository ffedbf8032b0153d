namespace Talvelor.Shell.Core.Native;

/// <summary>One synthesised keystroke: the virtual key, up or down, and whether it is extended.</summary>
public readonly record struct PasteKey(ushort Vk, bool Up, bool Extended);

/// <summary>
/// The keystrokes of a paste. A held Shift, Alt or Windows key would turn Ctrl+V into another
/// chord, so each is let go first and pressed again after; a held Control is used as it is.
/// </summary>
public static class PasteKeys
{
    private const ushort Control = 0x11, V = 0x56;

    /// <summary>Shift, Alt, left and right Windows; the Windows keys are extended.</summary>
    private static readonly ushort[] Others = [0x10, 0x12, 0x5B, 0x5C];

    public static List<PasteKey> CtrlV(Func<ushort, bool> down)
    {
        var held = Others.Where(down).ToList();
        var keys = held.Select(vk => new PasteKey(vk, true, vk >= 0x5B)).ToList();
        var control = down(Control);
        if (!control) keys.Add(new PasteKey(Control, false, false));
        keys.Add(new PasteKey(V, false, false));
        keys.Add(new PasteKey(V, true, false));
        if (!control) keys.Add(new PasteKey(Control, true, false));
        // Pressed again in the reverse order they were let go.
        for (var i = held.Count - 1; i >= 0; i--) keys.Add(new PasteKey(held[i], false, held[i] >= 0x5B));
        return keys;
    }
}
