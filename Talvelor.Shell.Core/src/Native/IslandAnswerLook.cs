/*
 * Holds the display state for an answer panel: phase, label and button texts, image sizes,
 * optional content blocks and language, and a text height with an overflow flag. Fixed typography
 * and layout sizes are constants on the type.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandAnswerLook
{
   /// <summary>
   /// Phase is a free string that starts as "looking". Nothing here checks its value.
   /// </summary>
   public string Phase { get; set; } = "looking";
   public string Label { get; set; } = "";
   public string Close { get; set; } = "";
   public bool Hovered { get; set; }
   public string Image { get; set; } = "";
   public IslandSizeLook Frame { get; set; } = new();
   public IslandSizeLook ImageSize { get; set; } = new();
   public string Note { get; set; } = "";
   public string Hint { get; set; } = "";
   public string Message { get; set; } = "";
   public string Retry { get; set; } = "";
   public string OpenChat { get; set; } = "";
   public string Settings { get; set; } = "";
   /// <summary>
   /// Blocks and Language stay null until a caller sets them, unlike the string fields, which start
   /// empty.
   /// </summary>
   public List<IslandAnswerBlock>? Blocks { get; set; }
   public bool Dot { get; set; }
   public double TextHeight { get; set; }
   public bool Overflow { get; set; }
   public IslandLanguageLook? Language { get; set; }
   /// <summary>
   /// Width and TextWidth are separate constants. Neither is computed from the other or from
   /// Padding, so changing one does not move the others.
   /// </summary>
   public const double Width = 600, TextWidth = 536, Padding = 24, LabelTop = 14, ContentTop = 28;
   public const double LineHeight = 25, CodeLineHeight = 21, FontSize = 15.5, CodeFontSize = 14;
   public const double MessageLineHeight = 24, FadeHeight = 44;
}
