/*
 * Holds the display state for a save notice: form, phase starting as "saving", text with a line
 * count and clamp flag, undo availability and button texts.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandSaveLook
{
   public string Form { get; set; } = "surface";
   public string Phase { get; set; } = "saving";
   public string Label { get; set; } = "";
   public string Text { get; set; } = "";
   /// <summary>
   /// Lines starts at 1 and is not checked against Text or Clamped here.
   /// </summary>
   public int Lines { get; set; } = 1;
   public bool Clamped { get; set; }
   public bool CanUndo { get; set; }
   public string Undo { get; set; } = "";
   public string Open { get; set; } = "";
   public string Retry { get; set; } = "";
   public string Settings { get; set; } = "";
   /// <summary>
   /// Layout sizes for the save text area and its line heights, shared by every instance.
   /// </summary>
   public const double TextWidth = 456, ContentTop = 38, LineHeight = 24, MessageLineHeight = 20;
}
