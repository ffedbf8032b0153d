/*
 * Holds a tool button's icon, tooltip text and open flag.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandToolButtonLook
{
   public string Icon { get; set; } = "";
   public string Tip { get; set; } = "";
   public bool Open { get; set; }
}
