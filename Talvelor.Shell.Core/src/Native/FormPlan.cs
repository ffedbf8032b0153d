using System.Runtime.InteropServices;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The form dialog's plan: buttons, title, default button and the answer read back, all decided
/// here rather than in the native host.
/// </summary>
public static class FormPlan {
    public static IReadOnlyList<string> Buttons(FormSpec o) {
        if (o.Buttons.Count != 0)
            return o.Buttons;
        // A form with no buttons of its own gets OK and Cancel, unlike a message dialog's single
        // OK.
        List<string> buttons = ["OK", "Cancel"];
        return buttons;
    }

    /// <summary>The title bar's text: the asker's, or this product's name.</summary>
    public static string Title(FormSpec o) => o.Title == "" ? "Talvelor" : o.Title;

    /// <summary>
    /// An index outside the buttons is no default at all. DefaultId 2 with the two stock buttons
    /// gives null.
    /// </summary>
    public static int? DefaultButton(FormSpec o) => o.DefaultId < 0 || o.DefaultId >= Buttons(o).Count ? null : o.DefaultId;

    /// <summary>selectedIndex's initial value: the first choice when the form offers any, -1 when it offers none.</summary>
    public static int InitialChoice(FormSpec o) => o.Choices.Count == 0 ? -1 : 0;

    /// <summary>What a drawn form answers, values in the asker's order: the pressed
    /// button's index, or the cancel default for a closed window or an id the form gave
    /// no button for; the chosen option's index, or -1 for a form that gave no options;
    /// every field's text out of the drawer's row, an empty string for one it gave none.</summary>
    /// <param name="o">What was asked.</param>
    /// <param name="button">The pressed button's index, or null for a closed window or a press out of range.</param>
    /// <param name="choice">The chosen option's index.</param>
    /// <param name="values">The fields' strings in the drawer's order.</param>
    public static FormAnswer Answer(FormSpec o, int? button, int choice, IReadOnlyList<string> values) =>
        new(button is int i && i >= 0 && i < Buttons(o).Count ? i : o.CancelId,
            o.Choices.Count == 0 || choice < 0 || choice >= o.Choices.Count ? -1 : choice,
            o.Fields.Select((_, i) => i < values.Count ? values[i] : "").ToList());
}
