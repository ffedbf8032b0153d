/*
 * Describes an animated or still character avatar and does the small pieces of math for drawing
 * it. SpriteWidth scales a cell to the fixed slot height, HeadCrop picks a square from a source
 * image, and Cell maps a frame index to an atlas position. IslandPlayLook turns elapsed time into
 * a frame index, which Cell can then place in the 12 by 4 default atlas. IslandRingLook holds the
 * ring's color, arc and animation settings.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandCharacterLook
{
   public const double SlotHeight = 22, StillInset = 2.5, RingWidth = 1.6;
   public const int AtlasColumns = 12, AtlasRows = 4, IconSide = 96;
   public string Id { get; set; } = "";
   public string Kind { get; set; } = "still";
   public string Path { get; set; } = "";
   public string? Cover { get; set; }
   /// <summary>
   /// Columns and Rows start at the atlas defaults and are not validated here. Cell guards against
   /// zero or negative values.
   /// </summary>
   public int Columns { get; set; } = AtlasColumns;
   public int Rows { get; set; } = AtlasRows;
   public string Phase { get; set; } = "idle";
   public IslandPlayLook Play { get; set; } = new();
   public IslandRingLook Ring { get; set; } = new();
   public bool Lifelike { get; set; }
   public bool Icon { get; set; }

   /// <summary>
   /// Keeps the aspect ratio at SlotHeight 22. For example, a 64 by 96 cell gives 22 * 64 / 96 =
   /// 14.67, which rounds to 15. A zero or negative dimension falls back to 22.
   /// </summary>
   public static double SpriteWidth(double cellWidth, double cellHeight) =>
      cellWidth > 0 && cellHeight > 0
         ? Math.Round(SlotHeight * cellWidth / cellHeight, MidpointRounding.AwayFromZero)
         : SlotHeight;

   // Source-pixel square center-cropped to the avatar: a figure for a lifelike head,
   // the upper half of a full-body cell (face slightly below center) for a still one.
   public static (int X, int Y, int Side) HeadCrop(bool lifelike, double width, double height)
   {
      // For example, a still 200 by 400 source gives side min(200, 200) = 200 and top 32, so the
      // crop is (0, 32, 200). A lifelike one gives side 144 at (28, 0).
      double side = Math.Min(width, height * (lifelike ? 0.36 : 0.5));
      double top = lifelike ? 0 : height * 0.08;
      return ((int)Math.Round((width - side) / 2, MidpointRounding.AwayFromZero),
         (int)Math.Round(top, MidpointRounding.AwayFromZero),
         (int)Math.Round(side, MidpointRounding.AwayFromZero));
   }

   /// <summary>
   /// Raises columns and rows to at least 1 and clamps the index into the grid. For example, index
   /// 13 on 12 columns gives (1, 1), index 100 on 12 by 4 clamps to 47 and gives (11, 3), and a
   /// negative index gives (0, 0).
   /// </summary>
   public static (int Column, int Row) Cell(int index, int columns = AtlasColumns, int rows = AtlasRows)
   {
      columns = Math.Max(1, columns);
      int i = Math.Clamp(index, 0, columns * Math.Max(1, rows) - 1);
      return (i % columns, i / columns);
   }
}

public sealed class IslandPlayLook
{
   public string Kind { get; set; } = "still";
   public double Fps { get; set; }
   public List<int> Frames { get; set; } = [];
   public int Rest { get; set; }

   /// <summary>
   /// Still kinds or an empty frame list report complete at once with the first frame, or Rest when
   /// the list is empty. Fps below 1 counts as 1, so elapsed 0.35 at 10 fps gives i = 3. "loop"
   /// wraps around with modulo and never completes. Any other kind plays once, then returns Rest as
   /// complete.
   /// </summary>
   public (int Frame, bool Complete) Frame(double elapsed)
   {
      if (Kind == "still" || Frames.Count == 0) return (Frames.Count > 0 ? Frames[0] : Rest, true);
      int i = Math.Max(0, (int)Math.Floor(elapsed * Math.Max(Fps, 1)));
      if (Kind == "loop") return (Frames[i % Frames.Count], false);
      return i < Frames.Count ? (Frames[i], false) : (Rest, true);
   }
}

public sealed class IslandRingLook
{
   public string Color { get; set; } = "#2EFFFFFF";
   public double Arc { get; set; } = 1;
   public string Animation { get; set; } = "none";
}
