namespace Talvelor.Shell.Core;

/// <summary>
/// One write to the clipboard, then the OS's own paste keystroke (Cmd+V on macOS,
/// Ctrl+V on Windows).
/// </summary>
public sealed class PasteSpec
{
    // --- Formats. Empty or null = no such flavor on the pasteboard. ---
    public string Text { get; set; }

    public string Html { get; set; }

    public string Rtf { get; set; }

    public string Image { get; set; }

    public string ImageBase64 { get; set; }

    // --- File list and inline text. ---
    public List<string> Files { get; set; } = [];

    public string Inline { get; set; } = "";

    public bool Keep { get; set; }

    public bool Below { get; set; }

    // Park the caret before the last N characters.
    public int CursorFromEnd { get; set; }
}
