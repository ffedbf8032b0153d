namespace Talvelor.Shell.Core.App;

using System.Security.Cryptography;

using System.Text;

using System.Xml;

using System.Xml.Linq;



/// <summary>Pure logic of the WinRT toast path: the XML Windows expects, the launch arguments it carries back,
/// and the unique-id rules. The COM half — RoActivateInstance, the ToastNotifier narrowing, the
/// handler delegates — stays in the app.</summary>
public static class Toasts {

    /// <summary>The shell's toast group — every post adopts it.</summary>


    public const string Group = "talvelor";



    /// <summary>At most three buttons are kept.</summary>


    public const int MaxButtons = 3;



    /// <summary>The longest tag passed to Windows as given; a longer one is digested.</summary>


    public const int TagLimit = 64;



    /// <summary>Unusable actions dropped — title/id both non-empty, and the id is not the reserved
    /// body-press routing id — then the first three kept; count
    /// equality with the host's list is how the plugin knows its buttons delivered.</summary>


    public static List<NotifyAction> Buttons(IEnumerable<NotifyAction> actions) {

        var buttons = new List<NotifyAction>();

        // A null action list is treated as no buttons.
        foreach (var action in actions ?? []) {

            // The cap counts kept buttons, not inputs, so skipped or duplicate actions never use
            // up a slot.
            if (buttons.Count == MaxButtons) break;

            // "default" is the body press in Arguments, so a button with that id could not be told
            // apart from a body click.
            if (action.Id == "" || action.Title == "" || action.Id == "default") continue;

            // The first action with a given id wins. A click reports only the id, so a second
            // button with it would be ambiguous.
            if (buttons.All(b => b.Id != action.Id)) buttons.Add(action);

        }

        return buttons;

    }



    /// <summary>A joined toast's tag fits as given; a longer one becomes its digest — kept, since
    /// the alternative is a placement with no identity the host could match on click.</summary>


    public static string WindowsTag(string tag)

        => tag.Length > TagLimit

            ? "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tag))).Substring(0, TagLimit - 7)

            : tag;



    /// <summary>
    /// `tag=<uri>&action=<uri>`: the click's action carries the two values back through Windows, so
    /// the answer path stays stateless; `default` is the body/title press.
    /// </summary>
    public static string Arguments(string tag, string action) => $"tag={Uri.EscapeDataString(tag)}&action={Uri.EscapeDataString(action)}";



    /// <summary>The click's arguments, split back into (tag, action); an empty or missing action
    /// means the body press.</summary>


    public static (string Tag, string Action) Clicked(string? arguments) {

        var tag = "";

        var action = "default";

        // Null or empty arguments give ("", "default"). Pairs without '=' and unknown keys are
        // ignored, and a repeated key keeps its last value.
        foreach (var pair in (arguments ?? "").Split('&')) {

            var cut = pair.IndexOf('=');

            if (cut < 0) continue;

            var key = pair[..cut];

            // Only the text after the first '=' is unescaped, so an escaped '&' or '=' inside a
            // value survives the round trip from Arguments.
            var value = Uri.UnescapeDataString(pair[(cut + 1)..]);

            switch (key) {

                case "tag": tag = value; break;

                // An empty action keeps "default", so "action=" reads as a body press.
                case "action": if (value != "") action = value; break;

            }

        }

        return (tag, action);

    }



    /// <summary>The toast XML: title and body as two lines, or a lone title as the only line; null
    /// when both are empty. A non-empty tag adds the launch arguments and the buttons.</summary>


    public static string? Xml(string title, string body, string tag, IEnumerable<NotifyAction> actions) {

        // Cleaning runs before the emptiness test, so a title made only of invalid characters
        // counts as empty. Balloon then moves a lone title into the body slot.
        var (t, b) = TrayMenu.Balloon(Clean(title), Clean(body));

        if (t.Length == 0 && b.Length == 0) return null;

        // t is empty only when the title is, so one line carries the single value. For example,
        // ("Hi", "") gives the one line "Hi".
        var lines = t.Length > 0 ? new[] { t, b } : new[] { b };

        var binding = new XElement("binding", new XAttribute("template", "ToastGeneric"));

        foreach (var line in lines) binding.Add(new XElement("text", line));

        var toast = new XElement("toast", new XElement("visual", binding));

        // Without a tag there is nothing for a click to carry back, so neither launch arguments
        // nor buttons are added.
        if (tag is { Length: > 0 }) {

            toast.SetAttributeValue("launch", Arguments(tag, "default"));

            var buttons = Buttons(actions);

            if (buttons is { Count: > 0 })

                toast.Add(new XElement("actions", buttons.Select(

                    b => new XElement("action",

                        new XAttribute("content", Clean(b.Title)),

                        new XAttribute("arguments", Arguments(tag, b.Id)),

                        new XAttribute("activationType", "foreground")))));

        }

        return toast.ToString(SaveOptions.DisableFormatting);

    }



    /// <summary>
    /// XElement and XAttribute escape markup characters but cannot write non-XML characters, so
    /// those are removed here first.
    /// </summary>
    private static string Clean(string s) {

        var sb = new StringBuilder(s.Length);

        for (var i = 0; i < s.Length; i++) {

            // An unpaired surrogate is not XML 1.0 Char and the WinRT parser rejects the
            // document; a high surrogate followed by a valid low one is a whole codepoint.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) {

                // Copies both halves of the pair; i++ skips the low surrogate on the next pass.
                sb.Append(s, i++, 2);

                continue;

            }

            // Any other character outside XML 1.0 Char, including a lone surrogate and most
            // control characters, is dropped rather than escaped.
            if (XmlConvert.IsXmlChar(s[i])) sb.Append(s[i]);

        }

        return sb.ToString();

    }

}
