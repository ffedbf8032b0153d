/*
 * Holds the display state for a capture notice: a status starting as "saving", short and long
 * variants of the label and detail, an optional picture, and button texts.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandCaptureLook
{
   public string Status { get; set; } = "saving";
   public string Label { get; set; } = "";
   /// <summary>
   /// LabelLong and DetailLong are stored alongside Label and Detail. Neither pair is derived from
   /// the other here.
   /// </summary>
   public string LabelLong { get; set; } = "";
   public bool HasPicture { get; set; }
   public string Image { get; set; } = "";
   public string Title { get; set; } = "";
   public string Detail { get; set; } = "";
   public string DetailLong { get; set; } = "";
   public string Summary { get; set; } = "";
   public string Message { get; set; } = "";
   public string Undo { get; set; } = "";
   public string Open { get; set; } = "";
   public string Retry { get; set; } = "";
   public string Dismiss { get; set; } = "";
   /// <summary>
   /// Landing and VoiceNote are independent flags that default to false.
   /// </summary>
   public bool Landing { get; set; }
   public bool VoiceNote { get; set; }
}
