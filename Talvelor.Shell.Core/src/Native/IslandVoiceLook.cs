/*
 * Holds the display state for voice capture, through IslandVoiceLook, and for voice replies,
 * through IslandVoiceReplyLook with its list of IslandVoiceReplyDelivery items. Both outer types
 * share the Form default "surface" and carry separate phase or tone strings, labels, words and
 * tooltip texts. None of the types has logic, and the heights are stored as given rather than
 * computed here.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandVoiceLook
{
   public string Form { get; set; } = "surface";
   public string Phase { get; set; } = "listening";
   public string Label { get; set; } = "";
   /// <summary>
   /// Levels holds doubles while Spectrum holds integers. The two lists are not linked, and either
   /// can be empty.
   /// </summary>
   public List<double> Levels { get; set; } = [];
   public List<int> Spectrum { get; set; } = [];
   public string Name { get; set; } = "";
   public string Word { get; set; } = "";
   public string StopTip { get; set; } = "";
   public string Transcript { get; set; } = "";
   public string Settings { get; set; } = "";
}

/// <summary>
/// Working and Tone are separate fields. Tone starts as "working" while Working starts as false, so
/// the defaults do not agree.
/// </summary>
public sealed class IslandVoiceReplyLook
{
   public string Form { get; set; } = "surface";
   /// <summary>
   /// ReplyId is a long that defaults to 0.
   /// </summary>
   public long ReplyId { get; set; }
   public string Glyph { get; set; } = "none";
   public string Label { get; set; } = "";
   public bool Working { get; set; }
   public string Tone { get; set; } = "working";
   public string Word { get; set; } = "";
   public string UserText { get; set; } = "";
   public string Reply { get; set; } = "";
   public List<IslandVoiceReplyDelivery> Deliveries { get; set; } = [];
   /// <summary>
   /// ListHeight is stored as set and is not computed from the heights of the Deliveries.
   /// </summary>
   public double ListHeight { get; set; }
   public string Tip { get; set; } = "";
   public string FoldTip { get; set; } = "";
   public string EndTip { get; set; } = "";
   public string FollowUpTip { get; set; } = "";
   public string Name { get; set; } = "";
   public string EndName { get; set; } = "";
   public string FoldName { get; set; } = "";
   public string Open { get; set; } = "";
   public bool Stops { get; set; }
}

public sealed class IslandVoiceReplyDelivery
{
   /// <summary>
   /// Kind defaults to "file", and Path and Name start empty.
   /// </summary>
   public string Kind { get; set; } = "file";
   public string Path { get; set; } = "";
   public string Name { get; set; } = "";
   /// <summary>
   /// Height is per delivery and is independent of the reply's ListHeight.
   /// </summary>
   public double Height { get; set; }
}
