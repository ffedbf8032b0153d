using Microsoft.UI.Xaml.Controls;

namespace Talvelor.Shell;

/// <summary>
/// How a field's mention chips look: the run of text a chip holds in the field, and the face
/// drawn over that run.
/// </summary>
internal abstract class MentionChips
{
    /// <summary>The placeholder characters a chip takes in the text, wide enough for its face.</summary>
    public abstract string Span(string title, string icon, string commandType);

    /// <summary>
    /// Draws one chip's face onto the layer, over its run: <paramref name="left"/> and
    /// <paramref name="top"/> in the layer's space, <paramref name="line"/> the text line's height.
    /// </summary>
    public abstract void Draw(Canvas layer, MentionField.Chip chip,
        double left, double top, double width, double line);
}
