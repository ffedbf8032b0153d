namespace Talvelor.Shell.Core.Native;

public sealed class IslandGlyphLook
{
    public List<List<double>> Frames { get; set; } = [];
    public string Color { get; set; } = "#FFFFFF";   // "" keeps the icon's own areas
    public double Width { get; set; }
    public double Height { get; set; }
    public double Glow { get; set; }
    public double Duration { get; set; }             // seconds
    public bool Once { get; set; }                   // play once and stop
}

public sealed class IslandButtonLook
{
    public string Id { get; set; } = "";
    public string Glyph { get; set; } = "";
    public string Tip { get; set; } = "";
    public bool Selected { get; set; }
    public string? Tint { get; set; }                 // null keeps the unselected CSS colour
    public string? Text { get; set; }                 // a Model button's words instead of a glyph
    public bool Loading { get; set; }                 // pinned to the working ring
}
public sealed class IslandCellMenuLook
{
    public string Title { get; set; } = "";
    public string Id { get; set; } = "";
}

public sealed class IslandFieldLook
{
    public string Text { get; set; } = "";
    public string Placeholder { get; set; } = "";
    /// <summary>Caret offset in UTF-16 units.</summary>
    public int? Caret { get; set; }
    public string Send { get; set; } = "";        // send | stop
    public string SendTitle { get; set; } = "";
    public List<IslandContextLook>? Contexts { get; set; }
    public IslandComposerToolsLook? Tools { get; set; }
    public IslandFollowUpActionsLook? Actions { get; set; }
    public IslandResultsLook? Results { get; set; }
    public IslandToolButtonLook? Stop { get; set; }
    public IslandHistoryKeysLook? History { get; set; }
}

/// <summary>
/// Every dimension of the native action results, in DIPs, divided by its own cell (where the
/// window borrows the composer's) or by main-ui App.css (where it presents alone). A restyle
/// changes this table and nothing else.
/// </summary>
public sealed class IslandResultsLook
{
    /// <summary>The keystrokes, Command-stripped like history's: ↩ perform, ⎋ back from actions to results, always.</summary>
    public string Key { get; set; } = "";
    /// <summary>The header, localized by the host on McpPage's useActions page word.</summary>
    public string Title { get; set; } = "";
    public bool Open { get; set; }
    public IslandResultsListLook? List { get; set; }
    public List<IslandResultLook> Actions { get; set; } = [];
}

public sealed class IslandResultLook
{
    public string Title { get; set; } = "";
    public string Keys { get; set; } = "";
    public bool AutoFocus { get; set; }
}

/// <summary>The results page keeps its cell's row rectangles, selection treatment, footer
/// divider, popup shadow and all-rounded radii — the App.css rules the act picker borrows too
/// (.form__cell-menu-list::after inside 16px, list 30px). SetUp says exactly RowsRect +
/// SearchRect + 1 DIP; the later-added Box and Search extents are its additive companion.</summary>
public sealed class IslandResultsListLook
{
    /// <summary>
    /// Left at zero size, this area would be dropped by Island.Clip, which keeps only areas of
    /// positive width and height.
    /// </summary>
    public IslandArea Box { get; set; } = new(0, 0, 0, 0);
    /// <summary>
    /// Constants here are compile-time values, not instance properties: serializers that write
    /// properties leave them out, and code in other assemblies keeps the old value until it is
    /// rebuilt.
    /// </summary>
    public const double Radius = 16;        // cell menu: list 30px; row 10px
    public string Name { get; set; } = "";      // the rect's window, so clicks report the list
    public IslandModelSearchLook Search { get; set; } = new();
    public List<IslandResultsListRowLook> Rows { get; set; } = [];
    public const double SearchSide = 12;               // .form__cell-menu-list:has(input)
    public const double SearchTop = 12;                //   padding 12 4px 8px
    public const double SearchBottom = 8;
    public const double SearchRadius = 10;             //   radius 30px - 2 x 4px
    public const double SearchHeight = 33;             //   FilterBox CSS min-height
    public const double Row = 38;                      // .cell-menu__item min-height
    public const double RowRadius = 10;                //   radius 30px - 2 x 2px
    public const double RowSide = 10;                  //   form-cell-menu-option: padding 0 10px
    public const double Tile = 20;
    public string Selected { get; set; } = "";         // the highlighted row, always an action
    // Tile 20 = the launcher's own .qsv-act-fallback / .qsv-act-item__icon rule.
}

public sealed class IslandFollowUpActionsLook
{
    public const double Height = 35;                    // .qsv-row: calc(28px + 2 x 2px + 1px divider)
    public const double Button = 28;
    public const double Icon = 16.5;
    public const double Gap = 3;
    public const double Divider = 2;
    public const double TrailingGap = 6;                // composer tools/settings strip
    public IslandPermissionsButtonLook? Permissions { get; set; }
    public IslandLiveScreenLook? LiveScreen { get; set; }
    public IslandToolButtonLook? Doodle { get; set; }
    public IslandPlayAudioLook? Audio { get; set; }
    public IslandModelButtonLook? Model { get; set; }
    public IslandToolButtonLook? Voice { get; set; }
    public IslandVoiceInputLook? VoiceInput { get; set; }
    /// <summary>
    /// More starts as a fresh instance, unlike the nullable buttons above, so it is never null
    /// unless set so.
    /// </summary>
    public IslandToolButtonLook More { get; set; } = new();
}

public sealed class IslandLiveScreenLook
{
    public bool On { get; set; }
    public string Tip { get; set; } = "";                      // native adds the shortcut
    public SmartBarLiveScreenTarget Target { get; set; }       // AI Bar asks the host for a picker
    public Dictionary<string, string> Words { get; set; } = [];
}

public sealed class IslandPlayAudioLook
{
    public string Icon { get; set; } = "off";                 // "off" | "on"
    public string Tip { get; set; } = "";
}

/// <summary>Below the composer row, left to right: a cell menu's own group —
/// Permissions · Live · Doodle? · Voice? · Audio?. Runtime controls share one
/// advanced button, and atomic MCP tool rows stay in the block above the composer.</summary>
public sealed class IslandComposerToolsLook
{
    public const double Button = 28;
    public const double Gap = 8;
    public IslandToolButtonLook? Bound { get; set; }
    public IslandToolButtonLook? Agent { get; set; }
    public IslandPermissionsButtonLook? Permissions { get; set; }
    public IslandLiveScreenLook? LiveScreen { get; set; }
    public IslandToolButtonLook? Doodle { get; set; }
    public IslandPlayAudioLook? Audio { get; set; }
    public IslandModelButtonLook? Model { get; set; }
    public IslandToolButtonLook? Voice { get; set; }
    public IslandVoiceInputLook? VoiceInput { get; set; }
    /// <summary>
    /// As in the follow-up strip, More starts as a fresh instance while the other buttons start
    /// null.
    /// </summary>
    public IslandToolButtonLook More { get; set; } = new();
}

public sealed class IslandPermissionsButtonLook
{
    public const double Icon = 14;
    public string Tip { get; set; } = "";
    public bool Sandbox { get; set; }
    public bool Full { get; set; }
    public bool Open { get; set; }
}

/// <summary>Which keys the history fills get — ChatInput's own ArrowUp/Down/VimKey settings.</summary>
public sealed class IslandHistoryKeysLook
{
    public bool Up { get; set; }
    public bool Down { get; set; }
    public bool Vim { get; set; }
}

/// <summary>The model button itself: a centered chip fans out — no caret — when the picker has a
/// home Island with a composer to sit beside, else it is the composer's trailing cluster.</summary>
public sealed class IslandModelButtonLook
{
    public const double Height = 28;                       // quick-access triggers, bare or split
    public const double Radius = 12;                       // n-sm
    public const double Side = 8;
    public const double Gap = 5;
    public const double Font = 13;
    public const double Glyph = 10.5;
    public const double HomeMaxWidth = 140;
    public string Title { get; set; } = "";
    public string Fast { get; set; } = "";                 // the attached fast service, or ""
    public string Reasoning { get; set; } = "";
    public bool Placeholder { get; set; }                  // the dashed quick-model picker
    public bool Open { get; set; }
    // HomeMaxWidth is the same 140px cap every Island uses for its home window's titles — the app's own max-width:140px.
}
/// <summary>Every dimension the native model picker, composer Models page, and Mini Plugins search use,
/// in DIPs, divided by its own cell — a restyle changes this table and nothing else.</summary>
public sealed class IslandModelsLook
{
    public IslandArea Box { get; set; } = new(0, 0, 0, 0);   // the whole header + results window
    public string Name { get; set; } = "";
    public IslandModelSearchLook Search { get; set; } = new();
    public IslandModelUseDefaultLook UseDefault { get; set; } = new();
    public List<IslandModelSectionLook> Sections { get; set; } = [];
    public IslandModelEmptyLook? Empty { get; set; }
    public int Opened { get; set; }                          // providers with their model block open above
    public List<IslandModelRowLook> Models { get; set; } = [];
    public IslandModelProviderHeaderLook? Provider { get; set; }
    public IslandModelsAgentLook? Agent { get; set; }
    public string? Loading { get; set; }                     // built-in services before their first answer
    public int Reveal { get; set; }                          // model rows on screen while the shape is growing
    public IslandModelBarLook? Bar { get; set; }
    public const double HeaderTop = 12;                      // .form__cell-menu-list:has(button) padding 12px 4px 0
    public const double HeaderSide = 12;                     //   + .model-quick-picker min-width 8px
    public const double HeaderBottom = 10;                   // the body rule's own 10px below the search
    public const double SearchHeight = 34;                   // .model-quick-picker__search height: 36px - 2px border
    public const double Providers = 232;                     // form-cell-menu-level's width in the main window
    public const double ProviderRow = 34;                    // .model-picker-popover__providers: min-height 30 + 2 + 2
    public const double ModelRow = 38;                       // .cell-menu__item min-height
    public const double ProviderHeader = 56;                 // .model-picker-popover__provider-header: height 54 + 1 + 1
    public const double MeterGap = 8;                        // .models-header__meters gap 0.5em at 13px
    public const double MetersBottom = 12;                   // .models-header__meters-container:not(empty)
    /// <summary>
    /// 30 + 6 + 2 + 10 sums to 48; the measured 47.5 rounds up to it.
    /// </summary>
    public const double BarHeight = 48;                      // .model-picker-bar: 30 + 6 padding + 2 segment border + 10 gap (measured 47.5)
    public const double BarSide = 14;                        // .model-picker-bar padding: 0 14px 10px
    public const double Chip = 30;                           // .model-picker-bar__chip
    public const double Segment = 26;                        // and its segments
    /// <summary>
    /// With the gap below, the split and its spacing take 262 DIPs.
    /// </summary>
    public const double FastMenu = 256;                      // --services-menu-width fixed split
    public const double FastMenuGap = 6;                     // --services-menu-gap between split and trigger
}
public sealed class IslandModelSearchLook
{
    public string Text { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public string Clear { get; set; } = "";
}

public sealed class IslandModelUseDefaultLook
{
    public string Text { get; set; } = "";
    public string Tip { get; set; } = "";
}

public sealed class IslandModelEmptyLook
{
    public string Title { get; set; } = "";
    public string Note { get; set; } = "";
    public string Retry { get; set; } = "";
}

public sealed class IslandModelSectionLook
{
    public string Title { get; set; } = "";
    public List<IslandModelProviderLook> Rows { get; set; } = [];
}

public sealed class IslandModelMeterLook
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public int Left { get; set; }                            // percent that is left
    public string LeftText { get; set; } = "";               // its own label's wording; the bar is a picture
    public string Reset { get; set; } = "";
    /// <summary>
    /// Left 21 or more reads "", 1 to 20 reads "low", and 0 or below reads "out".
    /// </summary>
    public string Tone => Left <= 0 ? "out" : Left <= 20 ? "low" : "";   // css thresholds 21 / 5; this one is 20 / 0
}

public sealed class IslandModelCredentialLook
{
    public string Label { get; set; } = "";
    public string Identity { get; set; } = "";               // the account, or the key's unchangeable tail
    public string Plan { get; set; } = "";
    public bool Warn { get; set; }
    public bool Mono { get; set; }
    public string Note { get; set; } = "";
    public string CredentialTitle { get; set; } = "";        // the tile's state sentence, for surfaces without its modifier icon
}

public sealed class IslandModelManageLook
{
    public string Text { get; set; } = "";
    public string Tip { get; set; } = "";
    public bool SetUp { get; set; }
}

public sealed class IslandModelFastMarkLook
{
    public bool On { get; set; }
    public string Tip { get; set; } = "";
}
