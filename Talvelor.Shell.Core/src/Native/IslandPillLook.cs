/*
 * Holds the display state for a status pill: glyph, text, run and idle flags, counts, an optional
 * dot, and an optional character and widget shoulder.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandPillLook
{
   public IslandGlyphLook Glyph { get; set; } = new();
   public string Text { get; set; } = "";
   public bool Running { get; set; }
   public bool Idle { get; set; }
   public int Count { get; set; }
   public bool CountNeedsYou { get; set; }
   /// <summary>
   /// Dot is nullable, with DotLabel and DotCount stored beside it. Nothing here keeps the three in
   /// step.
   /// </summary>
   public string? Dot { get; set; }
   public string DotLabel { get; set; } = "";
   public int DotCount { get; set; }
   public string Name { get; set; } = "";
   public IslandCharacterLook? Character { get; set; }
   public IslandWidgetShoulderLook? Widget { get; set; }
}

public sealed class IslandWidgetShoulderLook
{
   /// <summary>
   /// Accent is a free string that starts as "gray".
   /// </summary>
   public string Accent { get; set; } = "gray";
   public string Value { get; set; } = "";
}
