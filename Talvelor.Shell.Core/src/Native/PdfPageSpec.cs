namespace Talvelor.Shell.Core.Native;

/// <summary>One page to draw: its zero-based index, and the size it is fitted into.</summary>
public sealed class PdfPageSpec
{
    public int Index { get; set; }
    public int Size { get; set; }
}
