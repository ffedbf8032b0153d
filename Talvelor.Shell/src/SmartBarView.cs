using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using Windows.UI;
using Windows.System;
using Windows.UI.ViewManagement;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
namespace Talvelor.Shell;

using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using LinearGradientBrush = Microsoft.UI.Xaml.Media.LinearGradientBrush;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;
using Binding = Microsoft.UI.Xaml.Data.Binding;
using EaseMode = Microsoft.UI.Xaml.Media.Animation.EasingMode;
using NativeMethods = Talvelor.Shell.Native.NativeMethods;

/*
 * The floating bar: a 40pt composer with actions, a trailing-aligned column
 * holding the commands/permissions/Opt chip glyph rows, the grid and the
 * hint, a slide-up prompts panel opened by Quick Actions, and the live
 * window tint.
 */
/// <summary>
/// Owns the SmartBar UI. The frame is fixed: an always-there toolbar and a
/// fixed-height composer. The panel between them is an overlay that floats
/// over the page; it is sized by its content, capped by the window, so it
/// can grow to the top or the bottom.
/// </summary>
internal sealed partial class SmartBarView
{
    /// <summary>
    /// One-dimensional icons on a 24pt grid, in the project language: rounded
    /// caps and joins, a 1.6 round stroke that reads at 20pt and 16pt alpha.
    /// </summary>
    private const string ActionClock = "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 Z M12 6 V12 L16 14";
    private const string ActionHouse = "M3 11.6 L11 3.9 A1.5 1.5 0 0 1 13 3.9 L21 11.6 M5.4 9.6 V18.4 A2 2 0 0 0 7.4 20.4 H16.6 A2 2 0 0 0 18.6 18.4 V9.6 M9.6 20.4 V15 A.8 .8 0 0 1 10.4 14.2 H13.6 A.8 .8 0 0 1 14.4 15 V20.4 M16.4 6.1 V4 H18.6 V8.6";
    private const string ActionScribble = "M3.3 17.4 C5.6 14.4 7.8 10.6 9.6 7.6 C11 5.2 12.8 2.2 14.4 2.6 C16 3 15 6 13.4 8.8 C11.6 12 9 15.4 9 18.4 C9 20.4 10.4 21 11.6 19.8 C13 18.4 13.8 15.6 15.2 14.8 C16.4 14.2 16.6 15.4 16.2 16.8 C15.8 18.2 16 19.8 17.2 19.8 C18.4 19.8 19.6 18.8 20.7 17.8";
    private const string ActionDisplay = "M5.5 3.5 H18.5 A2.5 2.5 0 0 1 21 6 V14.5 A2.5 2.5 0 0 1 18.5 17 H5.5 A2.5 2.5 0 0 1 3 14.5 V6 A2.5 2.5 0 0 1 5.5 3.5 Z M11 17 V20 M13 17 V20 M8.5 20.5 H15.5";
    private const string ActionBars = "M8.06 3 V21 M15.94 3 V21";
    private const string ActionSpeakerSlash = "M2 2 L22 22 M7 7 l-.587 .587 A1.4 1.4 0 0 1 5.416 8 H3 a1 1 0 0 0 -1 1 v6 a1 1 0 0 0 1 1 h2.416 a1.4 1.4 0 0 1 .997 .413 l3.383 3.384 A.705 .705 0 0 0 11 19.298 V11 M9.828 4.172 A.686 .686 0 0 1 11 4.657 v.686";
    // CoreGlyphs U+E722, the macOS SF Symbols camera.viewfinder mapping, read
    // solid at this 0.75 scale while Screenshot Space's stroke disappeared.
    private const string ScreenShotGlyph = "\uE722";
    // CoreGlyphs U+E898, the macOS SF Symbols mapping for
    // square.and.arrow.up, the Collections import button glyph.
    private const string UploadGlyph = "\uE898";

    private Grid actions;
    private ActionButton moreAction;
    private Border permissionsGroup;
    private ActionButton permissionsAction;
    private Border liveScreenGroup;
    private ActionButton liveScreenAction;
    private Border doodleGroup;
    private Border audioGroup;
    private Border homeGroup;
    private ActionButton homeAction;
    private ActionButton audioAction;
    private ActionButton tasksAction;
    private ActionButton modelAction;
    private TextBlock modelTitle;
    private FrameworkElement modelBolt;
    private Viewbox modelChevron;
    private bool chevronDown;
    private Storyboard chevronTurn;
    private MenuFlyout moreMenu;
    private Flyout permissionsPanel;
    private SmartBarPermissions shownPermissions;
    private ScrollViewer glyphScroll;
    private FrameworkElement glyphRow;
    private StackPanel trailingRow;
    private const double GlyphFade = 28;

    // The overflow fades on the composited layer: a window Region would step
    // and spill past the capsule's ends, a mask throws the source off at the
    // sides, and a layout rectangle inherits the theme's corners.
    private Grid glyphRoom;
    // windows-migration: Microsoft.UI.Composition.CompositionVisualSurface
    private CompositionVisualSurface glyphSurface;
    // windows-migration: Microsoft.UI.Composition.SpriteVisual
    private SpriteVisual glyphFade;
    // windows-migration: Microsoft.UI.Composition.CompositionLinearGradientBrush
    private CompositionLinearGradientBrush glyphRamp;
    private bool glyphFading;

    /// <summary>One mouse-wheel notch, the 48pt step the iOS nub scrolls.</summary>
    private const double GlyphWheelStep = 48;

    /// <summary>The capped pill width, for the idle end flash.</summary>
    private double modelPillWidth;
    private const double SystemMenuPadding = 4;
    private const double SystemMenuRadius = 12;
    // Popover widths the native app measures from the live system (repriced
    // static source review). The glass sits a corner radius plus a 4pt pad
    // wider than the content inside it.
    private const double AgentPickerWidth = 368;
    private const double AgentPickerHeader = 56;
    private const double AgentPickerBar = 48;
    private const double AgentPickerBarSide = 14;
    private const double AgentPickerRow = 38;
    // The picker header's segmented control's visual pill: a modelScale
    // 0.8125 removal, its baked flex and a min 26.19348 round its 27.4792
    // layout height to, and 13pt circles either side of it.
    private const double AgentPickerSegment = 26;
    private const double PanelRadius = 18;
    private Flyout agentPanel;
    private StackPanel agentRows;
    private Border agentBar;
    private GlassBackdrop effortsGlass;
    private MenuFlyout effortsMenu;
    private int agentPickerOpened;
    private string agentRowsKey;
    private string agentBarKey;
    private Grid alertOverlay;
    private TextBlock alertTitle;
    private TextBlock alertMessage;
    private TextBlock alertCancel;
    private TextBlock alertConfirm;
    private ButtonBox alertCancelBox;
    private ButtonBox alertConfirmBox;
    private ScrollViewer alertScroll;
    private StackPanel alertButtons;
    private const string ReturnGlyph = "\uE751";
    private StackPanel calculator;
    private Border calculatorCard;
    private TextBlock calculatorExpression;
    private TextBlock calculatorOperation;
    private TextBlock calculatorResult;
    private TextBlock calculatorResultLabel;
    private Border copyAnswer;
    private Grid copyAnswerBar;
    private const double ChipSpringResponse = 0.2;
    private const double ChipSpringDamping = 0.84;
    private const double ToolbarHeight = 40;
    private const double LineHeight = 26;
    private const double InputPad = 9;
    private const double PlaceholderFont = 17;
    private const int MaxLines = 10;

    private readonly string id;
    private readonly SmartBar bar;
    private readonly Func<nint> hwnd;
    private readonly TagLog log;
    private readonly LiveScreenTargets liveTargets;
    private readonly Grid root;
    private readonly Grid toolbar;
    private readonly Grid homeButton;
    private readonly Grid closeButton;
    private readonly Grid pinButton;
    private readonly Grid settingsButton;
    private readonly Grid pageMoreButton;
    private readonly Border spacer;
    private readonly Border web;
    private readonly Border actionsDivider;
    private readonly Grid inputRow;
    private readonly ChipFlow contextRow;
    private readonly Border pickerBack;
    private const string SettingsGlyph = "\uE713";
    private readonly Border agentButton;
    private readonly Grid agentSlot;
    private readonly TextBox input;
    private readonly Border note;
    private readonly TextBlock noteText;
    private readonly MentionField field;
    private bool settingText;
    private readonly Grid stop;
    private readonly Border divider;
    private readonly ScrollViewer scroller;
    private readonly Grid listArea;    // list, leading action and top fade within
    private readonly Border overlay;

    // The window shadow reads inside any content the bar does not paint, so
    // chrome that owns its visible edge carries a 20pt DROP-SHADOW, the
    // same treatment as the panel and the chat popup: the input demand
    // views, help and the quit dialog. The overlay keeps its own; the task
    // view card keeps the system's.
    private const double WindowRadius = 20;

    // The bar's backdrop: a tint over the native acrylic backdrop, one per
    // theme, the color ioslike .colorful derives, plus a faint gradient
    // border whose strength is set per the border travel estate and whose
    // colors are theme picked, the travel estate's teal gradient for the
    // agent menu. macOS colors both by hand.
    private readonly Border barTint;
    private readonly Border barEdge;
    private readonly LinearGradientBrush[] barEdges;
    private bool barIsSmall;                   // the surface the edge gradient was drawn for

    private readonly Border overlayGlass;      // the backdrop material on the overlay surface
    private readonly Popup overlayPopup;       // the open owner the backdrop wraps
    private readonly Grid overlayFoot;         // the panel's action bar at its foot
    private readonly Grid listHeader;          // the manage view header
    private readonly TextBlock listTitle;      // the manage view title
    private readonly InvokeBorder dismiss;     // the manage view's close target
    private readonly StackPanel list;
    private readonly StackPanel hint;
    private readonly TextBlock hintText;
    private readonly Grid promptsPanel;
    private readonly StackPanel promptTabs;
    private readonly StackPanel promptList;
    private readonly ScrollViewer promptScroller;
    private readonly ProgressRing promptsLoading;
    private readonly Border switcher;          // the segmented switcher pill
    private readonly InvokeBorder switchRecommended;
    private readonly InvokeBorder switchCommands;
    private SmartBarLook look;
    private IReadOnlyList<SmartBarRow> shownRows;
    private IReadOnlyList<SmartBarPromptGroup> shownGroups;
    private (int cx, int cy, int w, int h)? dragFrom;
    private bool dragMoved;
    private UIElement dragSurface;
    private const double DragSlop = 4;
    private const double ButtonEaseSeconds = 0.15;
    // The armed pad's cursor out point, when the next pointer event is the one
    // the native menu cut off moments ago.
    // The native pointer edge tolerates the slop of crossing the toolbar's
    // separators, a 42pt hit area around the 36pt circle.
    private NativeMethods.Point? hoverGate;
    private const int SmSwapButton = 23;
    private const int VkLButton = 1;
    private const int VkRButton = 2;
    // The strip drop outline: the entering edge light with the lifted pin.
    private Border dropOutline;
    private bool dragLogged;
    private const string ChipDragMark = "TalvelorSmartBarChip";
    private const double ToolbarCapsule = 34;  // a 36pt circle inside its 40pt button
    private const double BottomCapsule = 40;   // a 44pt circle inside its 48pt button
    private const double BottomBarHeight = 44; // the action bar inside its 48pt footer
    private const double BarKeycap = 22;
    private const double BarKeycapFont = 12;
    private const double KeycapGap = 4;        // inside the 2pt cap's edges
    // The column gap minus the pad's internal margin: a 12pt cap meets the
    // fitted-size label with its own reading room.
    private const double TitleKeyGap = 8;
    private const double SwitchSpringResponse = 0.3;
    private const double SwitchSpringDamping = 0.8;
    private Grid listLayer;
    private Border listBand;
    private double bandY;
    private bool bandPending;
    private Grid switchLayer;
    private Border switchThumb;
    private double thumbX;
    private double thumbWidth;
    private Storyboard thumbSlide;
    private bool thumbPending;
    private const string ArrowUp = "M12 19 V5 M5 12 L12 5 L19 12";
    // The nub's tool glyph: the material weight 36 ms-tools Image the
    // Footer's default button renders at 16pt inside a 28pt circle.
    private const string ToolCross = "M18 6 L6 18 M6 6 L18 18";
    private const string ToolHome = "M9.7 2.9 Q12 1.3 14.3 2.9 L20.3 7.2 Q22.4 8.7 22 11.2 L20.9 17.9 Q20.2 22 16.4 22 H7.6 Q3.8 22 3.1 17.9 L2 11.2 Q1.6 8.7 3.7 7.2 Z M9 17 Q12 19.4 15 17";
    private const string ToolBack = "M15.8 18.65 L8.2 12 L15.8 5.35";
    private const string ToolMore = "M2.8 12 h.01 M12 12 h.01 M21.2 12 h.01";
    // The Footer's pin: 13pt and weight 520 at 14pt, the same family as the
    // open pill's lit pin.
    private const string ToolCog = "M10 3.00739C9.76805 3.00739 9.55145 3.12331 9.42279 3.3163L9.09861 3.80257C8.44606 4.7814 7.25572 5.25408 6.10944 4.98955L5.78966 4.91576C5.54484 4.85926 5.28819 4.93287 5.11053 5.11053C4.93287 5.28819 4.85926 5.54484 4.91576 5.78966L4.98955 6.10944C5.25408 7.25572 4.78141 8.44606 3.80257 9.09861L3.3163 9.42279C3.12331 9.55145 3.00739 9.76805 3.00739 10C3.00739 10.2319 3.12331 10.4485 3.3163 10.5772L3.80257 10.9014C4.78141 11.5539 5.25408 12.7443 4.98955 13.8906L4.91576 14.2103C4.85926 14.4552 4.93287 14.7118 5.11053 14.8895C5.28819 15.0671 5.54484 15.1407 5.78966 15.0842L6.10944 15.0104C7.25572 14.7459 8.44606 15.2186 9.09861 16.1974L9.42279 16.6837C9.55145 16.8767 9.76805 16.9926 10 16.9926C10.2319 16.9926 10.4485 16.8767 10.5772 16.6837L10.9014 16.1974C11.5539 15.2186 12.7443 14.7459 13.8906 15.0104L14.2103 15.0842C14.4552 15.1407 14.7118 15.0671 14.8895 14.8895C15.0671 14.7118 15.1407 14.4552 15.0842 14.2103L15.0104 13.8906C14.7459 12.7443 15.2186 11.5539 16.1974 10.9014L16.6837 10.5772C16.8767 10.4485 16.9926 10.2319 16.9926 10C16.9926 9.76805 16.8767 9.55145 16.6837 9.42279L16.1974 9.09861C15.2186 8.44606 14.7459 7.25572 15.0104 6.10944L15.0842 5.78966C15.1407 5.54484 15.0671 5.28819 14.8895 5.11053C14.7118 4.93287 14.4552 4.85926 14.2103 4.91576L13.8906 4.98955C12.7443 5.25408 11.5539 4.78141 10.9014 3.80257L10.5772 3.3163C10.4485 3.12331 10.2319 3.00739 10 3.00739ZM8.16857 2.48015C8.5768 1.86781 9.26405 1.5 10 1.5C10.7359 1.5 11.4232 1.86781 11.8314 2.48015L12.1556 2.96642C12.4604 3.42356 13.0163 3.6443 13.5516 3.52076L13.8714 3.44697C14.6226 3.27361 15.4102 3.49948 15.9554 4.04464C16.5005 4.58981 16.7264 5.37737 16.553 6.12861L16.4792 6.44839C16.3557 6.98373 16.5764 7.53963 17.0336 7.84439L17.5198 8.16857C18.1322 8.5768 18.5 9.26405 18.5 10C18.5 10.7359 18.1322 11.4232 17.5198 11.8314L17.0336 12.1556C16.5764 12.4604 16.3557 13.0163 16.4792 13.5516L16.553 13.8714C16.7264 14.6226 16.5005 15.4102 15.9554 15.9554C15.4102 16.5005 14.6226 16.7264 13.8714 16.553L13.5516 16.4792C13.0163 16.3557 12.4604 16.5764 12.1556 17.0336L11.8314 17.5198C11.4232 18.1322 10.7359 18.5 10 18.5C9.26405 18.5 8.5768 18.1322 8.16857 17.5198L7.84439 17.0336C7.53963 16.5764 6.98373 16.3557 6.44839 16.4792L6.12861 16.553C5.37737 16.7264 4.58981 16.5005 4.04464 15.9554C3.49948 15.4102 3.27361 14.6226 3.44697 13.8714L3.52076 13.5516C3.6443 13.0163 3.42356 12.4604 2.96642 12.1556L2.48015 11.8314C1.86781 11.4232 1.5 10.7359 1.5 10C1.5 9.26405 1.86781 8.5768 2.48015 8.16857L2.96642 7.84439C3.42356 7.53963 3.6443 6.98373 3.52076 6.44839L3.44697 6.12861C3.27361 5.37737 3.49947 4.58981 4.04464 4.04464C4.58981 3.49947 5.37737 3.27361 6.12861 3.44697L6.44839 3.52076C6.98373 3.6443 7.53963 3.42356 7.84439 2.96642L8.16857 2.48015ZM10 8.45074C9.14437 8.45074 8.45074 9.14437 8.45074 10C8.45074 10.8556 9.14437 11.5493 10 11.5493C10.8556 11.5493 11.5493 10.8556 11.5493 10C11.5493 9.14437 10.8556 8.45074 10 8.45074ZM6.94335 10C6.94335 8.31186 8.31186 6.94335 10 6.94335C11.6881 6.94335 13.0567 8.31186 13.0567 10C13.0567 11.6881 11.6881 13.0567 10 13.0567C8.31186 13.0567 6.94335 11.6881 6.94335 10Z";
    private Microsoft.UI.Xaml.Shapes.Path toolPinShape;
    private bool homeIsBack;
    private const string XGlyph = "M18 6 L6 18 M6 6 L18 18";
    private const string CheckGlyph = "M5 12.5 L10 17.5 L19 7";
    // The Footer ListButton's `clock.arrow.trianglehead.counterclockwise.
    // rotate.90` size-400 medium weight monochrome at 16pt, which CoreGlyphs
    // has no single glyph for, so the CoreGlyphs clock is swapped for the
    // rotate glyph `SystemGlyphs.history`'s own ligature reads, with its
    // regular-to-medium weight ratio on the stroke.
    private const string HistoryGlyph = "\uE81C";

    // Dictation: one toolbar capsule that holds the live bars and then
    // becomes the transcript band, the one Button feathering the macOS
    // element between the grid and the radius, settling to the full input.
    private ActionButton voiceAction;
    private GlassCapsule voiceCapsule;
    private ButtonBox voiceCancel;
    private ButtonBox voiceStop;
    private StackPanel voiceBars;
    private long voiceStart;
    private long? voiceNext;
    private bool voiceFrames;    // a macOS microphone level turns the bars
    private bool voiceStill;
    private Grid miniAppBar;
    private Border miniAppLeading;
    private StackPanel miniAppButtons;
    private GlassCapsule miniAppButtonsCapsule;
    private SmartBarMiniApp shownMiniApp;
    private Grid miniAppSearch;
    private Fade miniAppSearchFade;
    private TextBox miniAppField;
    private TextBlock miniAppPlaceholder;
    private Border miniAppFilter;
    private TextBlock miniAppFilterTitle;
    private const double LoadingGlow = 12;
    private const double LoadingLine = 1;
    private Grid miniAppLoading;
    private Compositor loadingCompositor;
    // windows-migration: Microsoft.UI.Composition.SpriteVisual
    private SpriteVisual loadingHalo;
    // windows-migration: Microsoft.UI.Composition.SpriteVisual
    private SpriteVisual loadingShine;
    private CompositionLinearGradientBrush loadingHaloColors;
    private CompositionLinearGradientBrush loadingCoreColors;
    private CompositionLinearGradientBrush loadingShineColors;
    private double loadingWidth;
    private bool loadingShown;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer loadingWait;
    private Storyboard loadingFade;
    private bool miniAppFilterHovered;
    private bool miniAppFilterOpen;
    // The moment the panel last closed, for the anchor's open gap,
    // priced like the tasks panel's own.
    private long miniAppFilterClosed;
    private bool settingMiniAppText;
    private bool miniAppComposing;
    private const double ModelPickerWidth = 680;
    // windows-migration: Microsoft.UI.Xaml.Controls.Flyout
    private Flyout modelsFlyout;
    private ModelsPanel modelsView;
    private int modelsOpened;
    private bool modelsComposing;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer leaveWatch;
    private Storyboard listFade;
    private (bool small, bool manage) listFadeTo;
    private LiveScreenPicker livePicker;
    private Grid options;                  // the chip Options panel
    private Border optionsIcon;
    private TextBlock optionsName;
    private TextBlock optionsSubtitle;
    private StackPanel optionsRows;
    private TextBlock optionsError;
    // Held once the core reports the agent ready though the daemon takes
    // longer than a second to bind its port (cold Codex/Claude): the swap was
    // a loose field and the manager was waited on a worker thread rather than
    // a continuation claimed by CAS, so a fast dismiss could let the panel
    // open once without ever un-holding and one manage per open land in the
    // diagnostic log.
    private ProgressRing optionsStarting;      // the launch affordance the screenshot Image holds bare
    private StackPanel optionsNextField;
    private SmartBarOptions shownOptions;
    private bool light;
    // windows-migration: Microsoft.UI.Xaml.Controls.Flyout
    private Flyout previewCard;
    private SmartBarPreview shownPreview;
    private bool parking;                      // restoring the size the live toggle dropped
    private Grid quitOverlay;                  // the confirmation over a live task
    private bool quitAsked;                    // the re-presented Cmd+Q owes the system's default
    private Fade quitFade;                     // its appearance
    private const int EdgeLeft = 1, EdgeTop = 2, EdgeRight = 4, EdgeBottom = 8;
    private const double EdgeGrip = 5, CornerGrip = 12; // 5pt cursor, 12pt corner
    private (int cx, int cy, NativeMethods.Rect rc, int mask, NativeMethods.Rect work)? resizeFrom;
    private (int cx, int cy, int w, int h)? resizedTo; // our last resize, for shunt owner loop
    private StackPanel results;
    private IReadOnlyList<SmartBarRowAction> shownResults;
    private bool shownResultsSmall;
    private Grid footer;         // the input's bottom bar
    private Grid footerPin;
    private Grid footerGear;
    // windows-migration: Microsoft.UI.Xaml.Shapes.Path
    private Microsoft.UI.Xaml.Shapes.Path footerPinShape;
    // Native ListButton's badge of four 24pt glyphs: a gear, halfwidth katakana
    // in macOS, the Hangul Jamo CoreGlyphs maps it to here, and a numbered list,
    // in the toolbar's one one-dimensional stroke.
    private const string ActionGear = "M10.25 4.71 L10.69 2.25 L13.31 2.25 L13.75 4.71 L15.92 5.61 L17.97 4.18 L19.82 6.03 L18.39 8.08 L19.29 10.25 L21.75 10.69 L21.75 13.31 L19.29 13.75 L18.39 15.92 L19.82 17.97 L17.97 19.82 L15.92 18.39 L13.75 19.29 L13.31 21.75 L10.69 21.75 L10.25 19.29 L8.08 18.39 L6.03 19.82 L4.18 17.97 L5.61 15.92 L4.71 13.75 L2.25 13.31 L2.25 10.69 L4.71 10.25 L5.61 8.08 L4.18 6.03 L6.03 4.18 L8.08 5.61 Z M14.88 12 A2.88 2.88 0 1 1 9.12 12 A2.88 2.88 0 1 1 14.88 12 Z";
    // The stock SF Symbols pin.fill: the capsule's, and the footer pin's as
    // one vector region for the theme to ink with one brush.
    private const string ActionPin = "M9.6 2.6 H14.4 V7.8 C14.4 10 18 10.8 18 14.6 H6 C6 10.8 9.6 10 9.6 7.8 Z M8.4 2.3 H15.6 M12 14.6 V22";
    private Grid footerUpdate;      // 1pt left divider + the macOS update note
    private FrameworkElement footerControls;  // pin + divider + gear, the note's other side
    private StackPanel footerIndicator;       // holds roaming output during a session
    private Border footerIndicatorIcon;
    private TextBlock footerIndicatorText;
    private TextBlock footerUpdateTitle;
    private Border actionsButton;         // the `/` unsent command draft, one 36pt backing
    private Grid actionsButtonBox;        // the native key-plus-name ListButtonLook capsule
    private GlassCapsule actionsCapsule;  // the native slow glass-scale press
    private StackPanel actionsButtonKeys;
    private Popup rowActionsPopup;        // the row's secondary list panel
    private Grid rowActions;
    private Grid rowActionsPanel;         // space-plus-primary list and native pressed-item feedback
    private bool rowActionsOverChat;
    private TextBox actionsSearch;
    private StackPanel actionsList;
    private ScrollViewer actionsScroller;
    private SmartBarRowActions shownRowActions;
    private Border selectPanel;               // a primitive Select card over the grid area
    private TextBlock selectTitle;
    private StackPanel selectRows;
    private SmartBarSelect shownSelect;
    private const int WebRows = 7;          // about eight rows on screen: a partial eighth invites the scroll

    private bool sidePanelWatched;
    private Grid signInSlot;    // the input row var end: hugs its content, top aligned
    private Border signInCard;  // the white card only, not its transparent layout slot
    private const double SignInInset = 12;   // macOS's inner HStack .padding(12)
    private const double SuggestionSeconds = 0.18;
    // windows-migration: Microsoft.UI.Xaml.Controls.StackPanel
    private StackPanel suggestions;        // the picker's own list, pinned to the grid area
    // windows-migration: Microsoft.UI.Xaml.Controls.StackPanel
    private StackPanel suggestionRows;
    private Storyboard suggestionsRun;
    private bool suggestionsLeaving;
    private Grid help;
    private Grid helpColumns;
    private SmartBarHelp shownHelp;

    // The composer's send button, which carries dictation on a quiet field:
    // the shared-contract composer's toolbar send, its idle track and lit
    // glyph before anything is typed.
    private ButtonBox sendButton;
    private ButtonBox sendToAi;
    // The emphasized fade between the two buttons, firing at this
    // toolbar's reveal rather than the native local show's occasion.
    private Storyboard sendToAiFade;
    private bool sendToAiShown;

    // The grid's inline toggle Native InlineCommandButton: a runlabel SF
    // Symbol above a tinted value, pinned to the event panel's trailing end
    // in a separator-bordered lane, present only while Inline Mode relay is on — the band
    // Native InlineCommandButton; Magic Mode renders nothing. The tinted symbol
    // is the load-bearing signal: primary when OFF, "On" green when ON.
    private InvokeBorder inlineButton;
    private Border inlineRest;
    private Border inlineLit;
    private (bool on, bool lit)? inlineShown;
    private Storyboard inlineRun;
    private bool inlineHovered;
    private const string InlineTip = "Inline Mode: run this command without a result window. A compact indicator appears at your selection and the result is pasted in place";
    // The slide-up intro over nothing typed, its icon-name-description
    // first line tracking the macOS InlineCommandButton's.
    private Grid intro;
    private TextBlock introTitle;
    private TextBlock introDescription;
    private StackPanel introTyped;
    private TextBlock introHint;

    // The inline indicator face: the bolt keycap rail quicklookable at master
    // 1993. Both frames are derived there (WindowQuickLook): the hover LIT
    // frame the machine-verified cyan raster, and the resting frame the lit
    // pixels recolored to the system-rendered secondary's 49.3% alpha —
    // macOS colors the symbol itself, the quicklook ink scaled by the
    // measured .secondary opacity.
    private const double LiveSpringResponse = 0.15;
    private const double LiveSpringDamping = 1;
    private Grid liveFace;
    private Border liveLit;      // the cyan bolt: present while .on || hover
    private Border liveTint;     // the condensed keycap's flood
    private bool? liveShownOn;
    private Storyboard liveRun;
    // The return jog, the one SF Symbol macOS also ships: a corner glyph
    // and the same one horizontally mirrored for the flat prompt row, its
    // weight a 36pt stroke where the rest of the footer rides a 32pt one.
    private const string ReturnTall = "M12.6 4 H18.2 A3 3 0 0 1 21.2 7 V11.4 A3 3 0 0 1 18.2 14.4 H2 M8 8.4 L2 14.4 L8 20.4";
    private const string ReturnFlat = "M12.6 5 H18.2 A3 3 0 0 1 21.2 8 V11.3 A3 3 0 0 1 18.2 14.3 H2 M7.5 8.95 L2 14.3 L7.5 19.65";
    private const string MarkBackward = "M22.3 12 H1.9 M9.8 4.2 L1.9 12 L9.8 19.8";
    // The native model chevron: 15pt secondary at weight 600, the menu
    // Popover chevrons' own style.
    internal const string MarkModelChevron = "M8.3 4.8 L15.7 12 L8.3 19.2";

    // Rounded one-dimensional row/menu marks: line-width 32 minus a small
    // open corner cut across every 24pt grid.
    private const string MarkCheck = "M4.4 12.9 L9.2 20.2 L19.6 3.8";
    private const string MarkRowMore = "M2.8 12 h.01 M12 12 h.01 M21.2 12 h.01";
    private const string MarkArrowRight = "M1.2 12 H22.7 M13.9 3.6 L22.7 12 L13.9 20.4";

    // Native 20pt visual mark: a full-circle magnifier rather than the
    // SF chip's quarter loupe, which macOS renders only via its own SearchField.
    private const string MarkMagnifier = "M2 9.1 A7.1 7.1 0 1 1 16.2 9.1 A7.1 7.1 0 1 1 2 9.1 Z M14.4 14.1 L22 20.6";
    // Native SF xmark, the chip cancel mark.
    private const string MarkEscX = "M5.9 6.25 L18.1 17.75 M18.1 6.25 L5.9 17.75";

    // The chip cancel mark, the capsule's own vocabulary: a 13pt bold glyph
    // on a 22pt keycap, where macOS beside the name renders an SF xmark.
    private const string MarkChipX = "M5.15 6.3 L18.85 17.7 M18.85 6.3 L5.15 17.7";
    private const string MarkPlus = "M12 4.15 V19.85 M3.6 12 H20.4";
    // The Quick Actions more-actions model-menu chevron, the same glyph
    // capsule's MarkSelectChevron carries (see MarkModelChevron).
    internal const string MarkSelectChevron = "M8.25 4.25 L15.75 12 L8.25 19.75";

    // A filled warning triangle, kept succinct and flat on a 24pt grid.
    private const string MarkQuitWarning = "M10.186 4.057 L3.586 18.257 A2 2 0 0 0 5.4 21.1 H18.6 A2 2 0 0 0 20.414 18.257 L13.814 4.057 A2 2 0 0 0 10.186 4.057 Z M12 9.2 V13.6 M12 17.1 h.01";
    // Circles inline a solid circle plus its cut; residual strokes for checks
    // and X cuts, macOS filling the circles and leaving Pasted untinted.
    private const string SolidCircle = "M22.5 12 A10.5 10.5 0 1 1 1.5 12 A10.5 10.5 0 1 1 22.5 12 Z ";
    private const string SolidCheckCircle = "M22.5 12 A10.5 10.5 0 1 1 1.5 12 A10.5 10.5 0 1 1 22.5 12 Z M7.81 13.06 L9.78 15.48 L16.58 6.63 A0.85 0.85 0 0 1 17.92 7.67 L9.82 18.22 L6.49 14.14 A0.85 0.85 0 0 1 7.81 13.06 Z";
    private const string SolidXCircle = "M22.5 12 A10.5 10.5 0 1 1 1.5 12 A10.5 10.5 0 1 1 22.5 12 Z M12 10.98 L15.74 7.24 A0.72 0.72 0 0 1 16.76 8.26 L13.02 12 L16.76 15.74 A0.72 0.72 0 0 1 15.74 16.76 L12 13.02 L8.26 16.76 A0.72 0.72 0 0 1 7.24 15.74 L10.98 12 L7.24 8.26 A0.72 0.72 0 0 1 8.26 7.24 L12 10.98 Z";
    // Tasks filter chevron, a disclosure proportioned to the pill's chevron and
    // Refresh glyph, not the full-size Select-pill chevron.
    private const string MarkFilterChevron = "M4.75 7.9 L12 16.1 L19.25 7.9";
}
