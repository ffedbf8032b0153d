/*
 * Holds the display state for a shortcuts panel: a page of cells with paging numbers, and optional
 * empty, weather and widget sections. The widget section holds tiles with rows, menus and state,
 * plus an optional confirm prompt. Weather carries its own kind, texts and optional high and low
 * lists. All types here are plain settable holders with no logic. The few constants set widget
 * tile spacing, height, radius, ring size and the opacity used for stale tiles.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandShortcutsLook
{
   public List<IslandCellLook> Cells { get; set; } = [];
   /// <summary>
   /// Page, Pages and PerPage are plain integers that default to 0. No bounds or relation between
   /// them is enforced here.
   /// </summary>
   public int Page { get; set; }
   public int Pages { get; set; }
   public int PerPage { get; set; }
   /// <summary>
   /// Empty, Weather and Widgets stay null unless a caller sets them, so any of the three sections
   /// can be absent.
   /// </summary>
   public IslandEmptyLook? Empty { get; set; }
   public IslandWeatherLook? Weather { get; set; }
   public IslandWidgetsLook? Widgets { get; set; }
}

public sealed class IslandEmptyLook
{
   public string Title { get; set; } = "";
   public string Subtitle { get; set; } = "";
}

public sealed class IslandWidgetsLook
{
   public const double Spacing = 6, Padding = 6;
   /// <summary>
   /// StaleOpacity is a constant next to the tile sizes. Nothing in this type ties it to a tile's
   /// Stale flag.
   /// </summary>
   public const double TileHeight = 56, TileRadius = 12, StaleOpacity = 0.72;
   public const double RingSize = 24, RingWidth = 3.5;
   public List<IslandWidgetTileLook> Tiles { get; set; } = [];
   public string Placeholder { get; set; } = "";
   public string Notice { get; set; } = "";
   /// <summary>
   /// Confirm is nullable, so a widgets section can exist without a pending prompt.
   /// </summary>
   public IslandWidgetConfirmLook? Confirm { get; set; }
}

public sealed class IslandWidgetTileLook
{
   public string Id { get; set; } = "";
   public string Click { get; set; } = "";
   public string Header { get; set; } = "";
   public string Accent { get; set; } = "gray";
   public bool Live { get; set; }
   /// <summary>
   /// Kind is a free string starting as "text". The same tile shape also carries Rows, Fraction and
   /// State, whatever the Kind.
   /// </summary>
   public string Kind { get; set; } = "text";
   public string Main { get; set; } = "";
   public string Detail { get; set; } = "";
   public string Trend { get; set; } = "";
   public List<IslandWidgetRowLook> Rows { get; set; } = [];
   public string Empty { get; set; } = "";
   public bool Busy { get; set; }
   public bool Stale { get; set; }
   /// <summary>
   /// State is nullable, unlike the tile's string fields.
   /// </summary>
   public IslandWidgetStateLook? State { get; set; }
   public List<IslandMenuRowLook> Menu { get; set; } = [];
   /// <summary>
   /// Fraction is stored as given, with no range check here.
   /// </summary>
   public double Fraction { get; set; }
}

public sealed class IslandWidgetStateLook
{
   public string? Icon { get; set; }
   public string Text { get; set; } = "";
}

public sealed class IslandWidgetRowLook
{
   public string Text { get; set; } = "";
   public string Trailing { get; set; } = "";
   public string Accent { get; set; } = "gray";
}

public sealed class IslandMenuRowLook
{
   public string Title { get; set; } = "";
   public string Click { get; set; } = "";
   public string Icon { get; set; } = "";
   public bool Destructive { get; set; }
   /// <summary>
   /// Divider and Destructive are independent flags on the same row shape. A row can carry both,
   /// along with a title and icon.
   /// </summary>
   public bool Divider { get; set; }
}

public sealed class IslandWidgetConfirmLook
{
   public string Message { get; set; } = "";
   public string Cancel { get; set; } = "";
   public string Ok { get; set; } = "";
   public bool Destructive { get; set; }
}

public sealed class IslandWeatherLook
{
   /// <summary>
   /// Kind starts as "loading". High and Low are nullable string lists that stay null until set.
   /// </summary>
   public string Kind { get; set; } = "loading";
   public string Title { get; set; } = "";
   public string Detail { get; set; } = "";
   public string Icon { get; set; } = "";
   public List<string>? High { get; set; }
   public List<string>? Low { get; set; }
   public string Place { get; set; } = "";
   public string Button { get; set; } = "";
}
