/*
 * Holds the state for a compact voice input control: a processing flag, audio level values and
 * cancel and send texts. Its fixed sizes are constants.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandVoiceInputLook
{
   /// <summary>
   /// Width and Height fix the control's size. Gap, the two disc sizes and BarBox are separate
   /// constants inside it.
   /// </summary>
   public const double Width = 108, Height = 30, Gap = 6;
   public const double CancelDisc = 22, SendDisc = 21, BarBox = 17;
   public bool Processing { get; set; }
   public List<double> Levels { get; set; } = [];
   public string Cancel { get; set; } = "";
   public string Send { get; set; } = "";
}
