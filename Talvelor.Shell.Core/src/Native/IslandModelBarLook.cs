/*
 * Holds the display state for a model bar: a raised flag, an optional fast chip and menu, caption
 * and note texts, and a named list of effort choices.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandModelBarLook
{
   public bool Raised { get; set; }
   /// <summary>
   /// Fast and FastMenu are nullable and independent, so either one can be set without the other.
   /// </summary>
   public IslandModelFastChipLook? Fast { get; set; }
   public IslandModelFastMenuLook? FastMenu { get; set; }
   public string Caption { get; set; } = "";
   public string Note { get; set; } = "";
   public List<IslandModelEffortLook> Efforts { get; set; } = [];
   public string EffortsName { get; set; } = "";
}

public sealed class IslandModelFastMenuLook
{
   public string Title { get; set; } = "";
   public List<IslandModelFastOptionLook> Options { get; set; } = [];
}
