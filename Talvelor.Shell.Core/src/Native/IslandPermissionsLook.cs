/*
 * Holds the display state for a permissions menu: a box, a reference string, an optional sandbox
 * section, title texts and option rows. Its padding and radius sizes are constants.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandPermissionsLook
{
   /// <summary>
   /// Header, row and icon spacings are grouped by the part they apply to, with the outer row
   /// insets separate from the inner ones.
   /// </summary>
   public const double Inset = 8, HeaderSide = 16, HeaderEnd = 12, HeaderGap = 4;
   public const double RowSide = 16, RowEnd = 8, RowOutSide = 10, RowOutEnd = 4, RowRadius = 8;
   public const double IconSlot = 18, IconGap = 10, Radius = 10;
   public IslandArea Box { get; set; } = new(0, 0, 0, 0);
   public string Ref { get; set; } = "";
   public IslandSandboxLook? Sandbox { get; set; }
   public string Name { get; set; } = "";
   public string Title { get; set; } = "";
   public List<IslandPermissionOptionLook> Options { get; set; } = [];
   public string LearnMore { get; set; } = "";
}
