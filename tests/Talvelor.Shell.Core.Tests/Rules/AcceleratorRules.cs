using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public class AcceleratorRules
{
    /// <summary>
    /// Consts so the InlineData rows can combine them with |; attribute arguments have to be
    /// compile-time constants.
    /// </summary>
    const uint A = Accelerator.ModAlt, C = Accelerator.ModControl, S = Accelerator.ModShift, W = Accelerator.ModWin;

    // mods and virtual key of a spec; vk 0 means the spec is refused
    [Theory]
    [InlineData("Alt+Space", A, 0x20u)]
    [InlineData("Option+Command+Escape", A | W, 0x1Bu)]
    [InlineData("CmdOrCtrl+Shift+a", C | S, 0x41u)]
    [InlineData(" ctrl + 5 ", C, 0x35u)]
    [InlineData("Ctrl++", C, 0xBBu)]
    [InlineData("Super+/", W, 0xBFu)]
    [InlineData("F1", 0u, 0x70u)]
    [InlineData("Shift+F24", S, 0x87u)]
    [InlineData("", 0u, 0u)]
    [InlineData("Ctrl+Shift", 0u, 0u)]
    [InlineData("A+B", 0u, 0u)]
    [InlineData("Ctrl+", 0u, 0u)]
    [InlineData("F0", 0u, 0u)]
    [InlineData("F25", 0u, 0u)]
    [InlineData("Alt+é", 0u, 0u)]
    [InlineData("Ctrl+Foo", 0u, 0u)]
    public void Accelerator_Parse(string spec, uint mods, uint vk)
    {
        if (vk == 0) { Assert.Throws<FormatException>(() => Accelerator.Parse(spec)); return; }
        // Every accepted spec also carries ModNoRepeat, so the rows list only the modifiers the
        // spec names.
        Assert.Equal((mods | Accelerator.ModNoRepeat, vk), Accelerator.Parse(spec));
    }
}
