// Global hotkey spec parser, DOM-KeyboardEvent flavoured: "Alt+Space",
// "Option+Command+Escape". macOS "Option" is Alt on Windows. Letters,
// digits, punctuation, named keys and F1..F24 map to virtual-key codes;
// anything outside that table is a real failure, not a guess.

namespace Talvelor.Shell.Core;

/// <summary>
/// Parse returns the modifier flags, with ModNoRepeat always added, plus a virtual-key code, and
/// throws FormatException for any spec it cannot map.
/// </summary>
public static class Accelerator
{
    /// <summary>
    /// Each flag is a distinct bit so Parse can OR them together; naming a modifier twice, as in
    /// "Ctrl+Ctrl+A", just sets the same bit again.
    /// </summary>
    public const uint ModAlt = 0x1;
    public const uint ModControl = 0x2;
    public const uint ModShift = 0x4;
    public const uint ModWin = 0x8;
    public const uint ModNoRepeat = 0x4000;

    /// <summary>
    /// Keys are lowercase because Parse looks up the lowercased key name; the "++" rewrite relies
    /// on the "plus" entry.
    /// </summary>
    static readonly Dictionary<string, uint> Named = new()
    {
        ["space"] = 0x20, ["enter"] = 0x0D, ["return"] = 0x0D, ["tab"] = 0x09,
        ["escape"] = 0x1B, ["esc"] = 0x1B, ["backspace"] = 0x08, ["delete"] = 0x2E,
        ["insert"] = 0x2D, ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21,
        ["pagedown"] = 0x22, ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27,
        ["down"] = 0x28, ["plus"] = 0xBB, ["="] = 0xBB,
        ["-"] = 0xBD, [","] = 0xBC, ["."] = 0xBE, ["/"] = 0xBF, [";"] = 0xBA,
        ["`"] = 0xC0, ["["] = 0xDB, ["\\"] = 0xDC, ["]"] = 0xDD, ["'"] = 0xDE,
    };

    public static (uint ModsWithNoRepeat, uint Vk) Parse(string accelerator)
    {
        // "Cmd++" style: a trailing "++" means the key is plus itself.
        // Rewritten before splitting, since splitting would leave empty tokens.
        var spec = accelerator.Trim();
        if (spec.EndsWith("++", StringComparison.Ordinal)) {
            spec = spec[..^2] + "+Plus";
        }

        if (spec == "") {
            throw new FormatException("empty accelerator");
        }

        uint mods = 0;
        string keyName = "";
        // Modifiers may come in any order, even after the key ("A+Ctrl"), and spaces around each
        // part are trimmed away.
        foreach (var raw in spec.Split('+')) {
            var tok = raw.Trim();
            switch (tok.ToLowerInvariant()) {
                case "control" or "ctrl" or "commandorcontrol" or "cmdorctrl":
                    mods |= ModControl;
                    break;
                case "alt" or "option":
                    mods |= ModAlt;
                    break;
                case "shift":
                    mods |= ModShift;
                    break;
                case "command" or "meta" or "cmd" or "win" or "super":
                    mods |= ModWin;
                    break;
                default:
                    // An empty token comes from a doubled separator, e.g. "Ctrl++A" splits into
                    // "Ctrl", "", "A" and fails here.
                    if (keyName != "" || tok == "") {
                        throw new FormatException(
                            $"accelerator \"{accelerator}\" needs exactly one key");
                    }
                    keyName = tok;
                    break;
            }
        }

        // Reached when every token was a modifier, e.g. "Ctrl+Shift".
        if (keyName == "") {
            throw new FormatException($"accelerator \"{accelerator}\" has no key");
        }

        string lower = keyName.ToLowerInvariant();
        uint vk = 0;
        if (Named.TryGetValue(lower, out var code)) {
            vk = code;
        } else if (keyName.Length == 1 && keyName[0] is >= 'a' and <= 'z') {
            // Letter virtual-key codes equal uppercase ASCII, so 'a' becomes 0x41.
            vk = (uint)(keyName[0] - 'a' + 'A');
        } else if (keyName.Length == 1 && keyName[0] is (>= 'A' and <= 'Z') or (>= '0' and <= '9')) {
            // Uppercase letters and digits already equal their codes, e.g. '7' is 0x37.
            vk = keyName[0];
        } else if (lower.Length >= 2 && lower[0] == 'f' && FunctionKey(lower[1..]) is { } n) {
            vk = (uint)(0x70 + n - 1);
        }

        // No branch yields 0, so zero marks a key that matched nothing.
        if (vk == 0) {
            throw new FormatException($"accelerator \"{accelerator}\": unsupported key \"{keyName}\"");
        }

        // NOREPEAT so a held hotkey doesn't stack a burst of toggles.
        return (mods | ModNoRepeat, vk);
    }

    static int? FunctionKey(string digits)
    {
        // Rejects leading zeros ("F01"), more than two digits and non-digits, so int.Parse below
        // always succeeds.
        if (digits.Length is < 1 or > 2 || digits[0] == '0' || !digits.All(char.IsAsciiDigit)) {
            return null;
        }

        var n = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
        // Only F1 to F24 are accepted; "F25" returns null.
        return n is >= 1 and <= 24 ? n : null;
    }
}
