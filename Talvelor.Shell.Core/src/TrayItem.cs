namespace Talvelor.Shell.Core;

/// <summary>
/// The tray menu tree: items with a command id and label, optional badge and
/// checkbox state, nested children, or a separator.
/// </summary>
public sealed class TrayItem
{
    // Dispatched command id.
    public string Id { get; set; } = "";

    public string Label { get; set; } = "";

    // NEW marker.
    public bool Badge { get; set; }

    // Checkbox state.
    public bool? Checked { get; set; }

    public List<TrayItem>? Children { get; set; }

    public bool Separator { get; set; }
}
