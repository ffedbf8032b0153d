/*
 * Holds the display state for an agent picker: a layout box, an optional search field, a list of
 * rows and several text slots. The shared layout sizes sit in one constant group on the type.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandAgentPickerLook
{
   /// <summary>
   /// Pixel sizes shared by every picker. Rows use RowHeight, or DescribedRowHeight when they carry
   /// a description line.
   /// </summary>
   public const double Radius = 18, Padding = 10, SearchHeight = 33, RowHeight = 42, DescribedRowHeight = 45, RowGap = 4, Icon = 28;
   public IslandArea Box { get; set; } = new(0, 0, 0, 0);
   public IslandAgentSearchLook? Search { get; set; }
   public string Name { get; set; } = "";
   public List<IslandAgentRowLook> Rows { get; set; } = [];
   public string Configure { get; set; } = "";
   /// <summary>
   /// Empty and Hint are nullable while Configure defaults to an empty string, so a caller can
   /// leave them unset as null.
   /// </summary>
   public string? Empty { get; set; }
   public IslandAgentHintLook? Hint { get; set; }
}

public sealed class IslandAgentSearchLook
{
   public string Text { get; set; } = "";
   public string Placeholder { get; set; } = "";
}
