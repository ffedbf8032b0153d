/*
 * Defines the display shapes for an avatar screen, with tabs, a center status, blocks, quick
 * buttons and tiles, and for an ask dialog, with options and an optional field. IslandAskFit
 * supplies the dialog's default maximum height and the floor for its options area. Every type
 * except IslandAskFit is a plain settable holder with no logic. IslandAskLook.MaxHeight starts
 * from IslandAskFit.DefaultMaxHeight, so changing that constant changes every new dialog.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandAvatarLook
{
   public string Back { get; set; } = "";
   public List<IslandAvatarTabLook> Tabs { get; set; } = [];
   /// <summary>
   /// Count and Center are nullable. Leaving them null keeps them distinct from an empty text.
   /// </summary>
   public string? Count { get; set; }
   public bool Spinner { get; set; }
   public IslandAvatarCenterLook? Center { get; set; }
   public bool Inset { get; set; }
   public string Key { get; set; } = "";
   public List<IslandAvatarBlockLook> Blocks { get; set; } = [];
   public string Remove { get; set; } = "";
}

public sealed class IslandAvatarCenterLook
{
   public bool Spinner { get; set; }
   public string? Retry { get; set; }
   public string Text { get; set; } = "";
}

/// <summary>
/// One flat shape carries the fields for every block kind, selected by the Kind string. The list
/// fields stay null unless a caller fills them.
/// </summary>
public sealed class IslandAvatarBlockLook
{
   public string Kind { get; set; } = "";
   public string Id { get; set; } = "";
   public List<IslandAvatarQuickLook>? Left { get; set; }
   public List<IslandAvatarQuickLook>? Right { get; set; }
   public string Text { get; set; } = "";
   public string Placeholder { get; set; } = "";
   /// <summary>
   /// CanSend and Disabled are independent flags here. Nothing in this type keeps them consistent
   /// with each other.
   /// </summary>
   public bool CanSend { get; set; }
   public bool Disabled { get; set; }
   public string Send { get; set; } = "";
   public List<IslandAvatarPillLook>? Buttons { get; set; }
   public string Title { get; set; } = "";
   public bool Ok { get; set; }
   public bool Lifted { get; set; }
   public List<IslandAvatarTileLook>? Tiles { get; set; }
   public List<IslandAvatarCardLook>? Cards { get; set; }
   public List<IslandAvatarChipLook>? Chips { get; set; }
   public string? Empty { get; set; }
}

/// <summary>
/// Title and D are nullable, while Tip and Icon default to empty strings.
/// </summary>
public sealed class IslandAvatarQuickLook
{
   public string Id { get; set; } = "";
   public string Tip { get; set; } = "";
   public string? Title { get; set; }
   public string Icon { get; set; } = "";
   public string? D { get; set; }
   public bool Disabled { get; set; }
}

/// <summary>
/// In this tile, D is a non-null string that defaults to empty, unlike the nullable D on
/// IslandAvatarQuickLook.
/// </summary>
public sealed class IslandAvatarTileLook
{
   public string Id { get; set; } = "";
   public string Tip { get; set; } = "";
   public string D { get; set; } = "";
   public bool Flip { get; set; }
}

public sealed class IslandAskLook
{
   public string Id { get; set; } = "";
   public bool CanSubmit { get; set; }
   public bool Multiple { get; set; }
   public string Approval { get; set; } = "";
   public string Title { get; set; } = "";
   public string Message { get; set; } = "";
   public string Detail { get; set; } = "";
   public string Cancel { get; set; } = "";
   public string Submit { get; set; } = "";
   public List<IslandAskOptionLook> Options { get; set; } = [];
   public IslandFieldLook? Field { get; set; }
   public string Footer { get; set; } = "";
   /// <summary>
   /// The default comes from IslandAskFit, which gives 706 for the default chat height.
   /// </summary>
   public double MaxHeight { get; set; } = IslandAskFit.DefaultMaxHeight;
}

public static class IslandAskFit
{
   public const double DefaultChatHeight = 380;
   /// <summary>
   /// 380 * 0.5 + 516 = 706.
   /// </summary>
   public const double DefaultMaxHeight = DefaultChatHeight * 0.5 + 516;
   /// <summary>
   /// Subtracts the space used by everything else and floors the result, with at least 34 left for
   /// the options. For example, 706 minus 500 gives 206, while 706 minus 690.5 floors to 15 and is
   /// raised to 34.
   /// </summary>
   public static double OptionsHeight(double maxHeight, double rest) =>
      Math.Max(34, Math.Floor(maxHeight - rest));
}
