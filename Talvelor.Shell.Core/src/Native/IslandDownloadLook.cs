/*
 * Holds the display state for a download notice: form, phase, progress fraction, elapsed
 * milliseconds, labels and detail text, and texts for its action buttons. It has no logic and does
 * not check its values.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandDownloadLook
{
   public string Form { get; set; } = "surface";
   public string Phase { get; set; } = "preparing";
   public string Label { get; set; } = "";
   public string Title { get; set; } = "";
   /// <summary>
   /// Fraction and ElapsedMs are stored as given. No range is enforced here.
   /// </summary>
   public double Fraction { get; set; }
   public double ElapsedMs { get; set; }
   public string CompactLabel { get; set; } = "";
   /// <summary>
   /// CompactLabels is a list kept beside the single CompactLabel string. The two are not tied
   /// together here.
   /// </summary>
   public List<string> CompactLabels { get; set; } = [];
   public string Detail { get; set; } = "";
   public string Trailing { get; set; } = "";
   public string Message { get; set; } = "";
   public string Cancel { get; set; } = "";
   public string Copy { get; set; } = "";
   public string Reveal { get; set; } = "";
   public string Open { get; set; } = "";
   public string Retry { get; set; } = "";
   public string Dismiss { get; set; } = "";
}
