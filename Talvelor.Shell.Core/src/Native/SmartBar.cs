using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The free-floating smart bar: per-window state for its field, lists,
/// panels and geometry. The host draws what <see cref="Look"/> describes and
/// reports keys, clicks and text back here.
/// </summary>
public sealed class SmartBar
{
    private ISmartBarHost host;
    private TagLog log;
    /// <summary>
    /// Queries less than this apart are deferred: see Search.
    /// </summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// How long a deferred query waits before it goes, if no newer one replaced it.
    /// </summary>
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(30);
    /// <summary>
    /// Whole words only, any case. A match makes text eligible for the calculator even with no
    /// digit in it.
    /// </summary>
    private static readonly Regex CalculationWords = new Regex(
        @"\b(time|today|tomorrow|yesterday|tonight|next|last|until|till|since|ago|christmas|unix|monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public const int Width = 750;
    public const int ExpandedHeight = 535;
    public const int MinExpandedHeight = 200;
    /// <summary>Narrowest the resize grip goes.</summary>
    public const int MinWidth = 320;
    public const int SmallWidth = 480;
    public const int SmallHeight = 320;
    public const int SmallMinHeight = 200;
    public const int SmallGap = 22;
    public const double MaxScreenShare = 0.55;
    public const int Spacer = 2;
    /// <summary>Longest keyword worth a query: a longer one is not sent and
    /// the rows are cleared instead.</summary>
    public const int MaxQuery = 30;
    public const string SendHint = "Press Enter to send";
    /// <summary>
    /// Lengths are counted in text elements, so an emoji made of several code units counts once.
    /// </summary>
    public const int MinCalculation = 2;
    public const int MaxCalculation = 120;
    /// <summary>
    /// Any one of these anywhere in the text makes it eligible for the calculator.
    /// </summary>
    private const string CurrencySymbols = "$€£¥￥₹₩₽₺₫฿₱₪₦₴";
    /// <summary>
    /// Rotated by the count of shows across all windows, so the placeholder changes every show.
    /// </summary>
    public static readonly IReadOnlyList<string> Tips =
    [
        "Type ? to view help & tips",
        "Type @ to browse commands",
        "Type # to add context",
        "Type / to browse commands",
        "Type > to view recent tasks",
        "Type a math expression to calculate",
    ];
    /// <summary>
    /// Control+Q arms quitting. A second Control+Q within this time confirms; any other key, or the
    /// timer, disarms it.
    /// </summary>
    public static readonly TimeSpan QuitConfirmTime = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Control must be held alone this long before the Control+1-9 digit hints show.
    /// </summary>
    public static readonly TimeSpan DigitsDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// These end a trigger's keyword, as does the start of another trigger symbol.
    /// </summary>
    private static readonly HashSet<char> Delimiters = [' ', '\n', '\t', ',', '.', ';', ':', '!', '?', '(', ')', '[', ']', '{', '}', '"', '\'', '|'];
    public const int VkPageUp = 0x21;
    public const int VkPageDown = 0x22;
    public const int VkBack = 0x08;
    public const int VkTab = 0x09;
    public const int VkEnter = 0x0D;
    public const int VkEscape = 0x1B;
    public const int VkLeft = 0x25;
    public const int VkUp = 0x26;
    public const int VkRight = 0x27;
    public const int VkDown = 0x28;
    public const int VkComma = 0xBC;
    public const int VkGrave = 0xC0;
    /// <summary>
    /// Each quit ask takes a number. A timer from an older ask finds a newer number and does
    /// nothing.
    /// </summary>
    private int quitAsks;
    /// <summary>
    /// Bumped by every modifier change and by deactivation, so a pending digit reveal from before
    /// is dropped.
    /// </summary>
    private int digitAsks;
    private readonly Func<TimeSpan> now;
    /// <summary>
    /// One Bar per window id, made on first use by Get and removed only by Forget.
    /// </summary>
    private readonly Dictionary<string, Bar> bars;
    /// <summary>
    /// Handed by reference to every Bar, so replacing it in State reaches all windows at once.
    /// </summary>
    private Dictionary<string, string> words;
    /// <summary>
    /// Counts shows across all windows to pick the next tip.
    /// </summary>
    private int shows;
    /// <summary>
    /// Shared by all windows, not per bar: one remembered source to restore at a time.
    /// </summary>
    private string? previousInput;
    private string? pendingInput;
    public const int MenuItemsPerLevel = 400;
    /// <summary>
    /// Stands in ActionsRow for the answer's result panel instead of a row id. PanelActions and
    /// RunRowAction check for it before looking rows up.
    /// </summary>
    private const string ResultsPanel = "\x01results";
    /// <summary>
    /// Stands in ActionsRow for a page's action panel, checked the same way as the results panel.
    /// </summary>
    private const string MiniAppPanel = "\x01miniApp";
    /// <summary>Typed at the start of a prompt to take the installed CLI's own
    /// side-question command instead of sending it as a task.</summary>
    public const string SideQuestionCommand = "/btw";

    /// <summary>
    /// Full icon names checked before Glyphs' first-word lookup, for names whose first word would
    /// map elsewhere.
    /// </summary>
    private static readonly Dictionary<string, string> Named = new()
    {
        ["chevron.left.forwardslash.chevron.right"] = "\uE943", // Code
        ["wand.and.stars"] = "\uE790", // Sparkle
    };

    /// <summary>
    /// Keyed by the first dot-separated word of an "sf:" name. A miss gets the document glyph.
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new()
    {
        ["magnifyingglass"] = "\uE721", // Search
        ["gear"] = "\uE713", ["gearshape"] = "\uE713", // Settings
        ["doc"] = "\uE8A5", // Document
        ["folder"] = "\uE8B7", // OpenFolder
        ["safari"] = "\uE774", ["globe"] = "\uE774", // Globe
        ["link"] = "\uE71B", ["Deeplink"] = "\uE71B", // Link
        ["paperplane"] = "\uE724", // Send
        ["clipboard"] = "\uE77F", ["text"] = "\uE8E4", // Copy & TextDocument
        ["macwindow"] = "\uE737", // WindowMedia
        ["bubble"] = "\uE8BD", ["message"] = "\uE8BD", // Chat
        ["terminal"] = "\uE756", // Terminal
        ["photo"] = "\uEB9F", // Picture
        ["camera"] = "\uE722", // Camera
        ["mic"] = "\uE720", ["waveform"] = "\uE720", // Microphone
        ["speaker"] = "\uE767", // Volume
        ["keyboard"] = "\uE765", // Keyboard
        ["clock"] = "\uE823", // Clock
        ["star"] = "\uE734", // FavoriteStar
        ["trash"] = "\uE74D", // Delete
        ["square"] = "\uE72D", // Stop
        ["calendar"] = "\uE787", // Calendar
        ["envelope"] = "\uE715", // Mail
        ["person"] = "\uE77B", // Contact
        ["sparkles"] = "\uE945", ["wand"] = "\uE945", // Sparkle
        ["lightbulb"] = "\uE82F", // Lightbulb
        ["book"] = "\uE82D", // Library
        ["scribble"] = "\uE76D", // Draw
        ["pencil"] = "\uE70F", // Edit
        ["paintbrush"] = "\uE790", // Color
        ["play"] = "\uE768", // Play
        ["music"] = "\uE8D6", // MusicNote
        ["video"] = "\uE714", // Video
        ["app"] = "\uECAA", // AllApps
        ["cpu"] = "\uE950", // CPU, the closest fit for a model
        ["bolt"] = "\uE945", // Sparkle
        ["list"] = "\uEA37", // GlobalNavigationButton
        ["checkmark"] = "\uE73E", // CheckMark
        ["xmark"] = "\uE711", // Cancel
        ["plus"] = "\uE710", // Add
        ["arrow"] = "\uE72A", // Forward
        ["translate"] = "\uF2B7", ["character"] = "\uF2B7", // Font
        ["brain"] = "\uE950", // CPU, for reasoning
        ["house"] = "\uE80F", // Home
        ["cloud"] = "\uE753", // Cloud
        ["lock"] = "\uE72E", // Lock
        ["key"] = "\uE192", // Permissions
        ["bell"] = "\uEA8F", // Ringer
        ["graduationcap"] = "\uE7BE", // Certificate
        ["chart"] = "\uE9D2", // LineChart
    };

    private sealed class Bar
    {
        public bool Running;
        public SmartBarCommand Command;
        public bool Vim;
        public bool Pinned;
        public bool LoopWait;
        public SmartBarCommand Agent;
        public SmartBarCommand ChatCommand;
        public SmartBarAlert Alert;
        public SmartBarSelect Select;
        public SmartBarSignIn SignIn;
        public SmartBarModelPanel ModelPanel;
        public SmartBarAccount Account;
        public bool Keyboard;
        public bool Composing;
        public int Selected;
        /// <summary>Bumped per query, so a stale reply can be told apart.</summary>
        public long Serial;
        public SmartBarSidePanel SidePanel;
        public List<SmartBarRow> EmptyRows;
        public List<SmartBarRow> EmptyOrder;
        public TimeSpan? Typed;
        public int Height;
        public int Width;
        public bool Shown;
        public bool Quitting;
        public bool Digits;
        /// <summary>Last context set sent to the source, in order. Null until
        /// the first query goes out.</summary>
        public string Queried;
        public SmartBarPreview Preview;
        public SmartBarOptions Options;
        public string ActionsRow;
        public int ActionsSelected;
        public int Group;
        public bool PromptsLoading;
        public bool PromptsRead;
        public bool Held;
        public InputHistory.Position Walk;
        public SmartBarCalculator Calculator;
        public long Calculation;
        public bool Stay;
        public DictationDraft Draft;
        public string Suggested;
        public int SuggestionsSerial;
        public bool Small;
        public bool Answered;
        public SmartBarAnchor Anchor;
        public IslandRect? Left;
        public SmartBarMiniApp MiniApp;
        public Dictionary<string, string> Words = new();
        public string Mode = "search";
        public string Layout = "full";
        /// <summary>
        /// Mods bits as KeyName reads them: 2 Ctrl, 1 Alt, 4 Shift. State replaces entries through
        /// LocalKey, and an entry of (0, 0) labels as "".
        /// </summary>
        public Dictionary<string, (uint Mods, uint Key)> Keys = new()
        {
            ["clear"] = (1, 0x4B),
            ["pin"] = (2, 0x50),
            ["settings"] = (2, 0xBC),
        };
        public string Update = "";
        /// <summary>
        /// -1 means no item is highlighted yet: Enter does nothing until an arrow picks one.
        /// </summary>
        public int SelectIndex = -1;
        public string InputSource = "";
        public string Text = "";
        public List<SmartBarRow> Rows = new();
        /// <summary>
        /// The serial of the reply now in Rows. Look compares it with Serial so the send hint waits
        /// for the current query's empty answer.
        /// </summary>
        public long RowsSerial = -1;
        /// <summary>
        /// Starts at -1 so the first reported inset, rounded to 0 or more, always differs by at
        /// least 1 and goes out.
        /// </summary>
        public double SidePanelInset = -1;
        public string EmptyDefault = "";
        /// <summary>
        /// -1 outside an empty plain search; see Search.
        /// </summary>
        public long EmptySerial = -1;
        /// <summary>
        /// Field height in dips until Measured reports the real one.
        /// </summary>
        public double Input = 54;
        /// <summary>
        /// Work-area size in dips until On sets it from a monitor.
        /// </summary>
        public double Work = 1032;
        public double WorkWidth = 1920;
        /// <summary>
        /// Room below the frame's top in dips. MaxValue means no cap.
        /// </summary>
        public double Below = double.MaxValue;
        public string Monitor = "";
        public string Tip = Tips[0];
        public List<SmartBarContext> Contexts = new();
        public string Previewing = "";
        public string OptionFocus = "";
        public string ActionsFilter = "";
        /// <summary>Per monitor, one saved position.</summary>
        public Dictionary<string, SmartBarPosition> Positions = new();
        public string EmptyView = "recommended";
        public List<SmartBarPromptGroup> Groups = new();
        /// <summary>
        /// -1 means no chip is focused; Down moves to 0.
        /// </summary>
        public int Prompt = -1;
        public SmartBarTriggers Triggers = new();
        public string Trigger = "";
        public string Picker = "";
        /// <summary>
        /// -1 while no trigger stands. TriggerEnd is the index just past the keyword.
        /// </summary>
        public int TriggerStart = -1;
        public int TriggerEnd = -1;
        public List<string> History = new();
        public SmartBarActions Actions = new();
        public string Calculated = "";
        public string BeforeTasks = "";
        public List<SmartBarSuggestion> Suggestions = new();
        public List<SmartBarRowAction> Results = new();
        public string MiniAppText = "";
        public Bar()
        {
        }
    }

    public SmartBar(ISmartBarHost host, TagLog log, Func<TimeSpan> clock = null)
    {
        this.host = host;
        this.log = log;
        // Without a clock, a stopwatch started now gives monotonic time for the quiet-time gate.
        now = clock ?? Clock();
        bars = new Dictionary<string, Bar>();
        words = new Dictionary<string, string>();
    }

    /// <summary>Window, text, query serial, trigger symbol, keyword, command key
    /// (empty outside a command), and the chosen contexts in their order.
    /// A keyword over 30 characters is not sent at all.</summary>
    public Action<string, string, long, string, string, string, IReadOnlyList<string>> Query { get; set; }
    /// <summary>Window, text, calculation serial.</summary>
    public Action<string, string, long> Calculate { get; set; }
    /// <summary>Window, row id, field text, how it was chosen, trigger
    /// symbol and its start, and the chosen contexts in their order.</summary>
    public Action<string, string, string, string, string, int, IReadOnlyList<string>> Choose { get; set; }
    /// <summary>Window, text, command key, steer, the chosen contexts in their
    /// order, and where the send came from.</summary>
    public Action<string, string, string, bool, IReadOnlyList<string>, string> Send { get; set; }
    /// <summary>Window and what the user did.</summary>
    public Action<string, string> Act { get; set; }
    public Action<string, string> Selected { get; set; }
    /// <summary>Window, address and tab title captured on show.</summary>
    public Action<string, string, string> Tab { get; set; }
    public Action<string, IReadOnlyList<string>> Files { get; set; }
    /// <summary>Window, dropped items, the drop's uri-list and its plain text.</summary>
    public Action<string, IReadOnlyList<IslandDroppedFile>, string, string> Dropped { get; set; }
    public Action<string, IReadOnlyList<IslandDroppedFile>> Pasted { get; set; }
    /// <summary>Window, monitor and the position saved for it.</summary>
    public Action<string, string, SmartBarPosition> Moved { get; set; }
    /// <summary>Window, context id.</summary>
    public Action<string, string> Previewed { get; set; }
    /// <summary>Window and the side panel's inset.</summary>
    public Action<string, double> SidePanelInsetChanged { get; set; }
    public Action<string, string, string, IReadOnlyDictionary<string, object>> OptionsAction { get; set; }
    /// <summary>Window, row id, action id and the field text.</summary>
    public Action<string, string, string, string> RowAction { get; set; }
    /// <summary>Window and chosen action id.</summary>
    public Action<string, string> Result { get; set; }
    /// <summary>Window and the typed side question.</summary>
    public Action<string, string> SideQuestion { get; set; }
    public Action<string, Dictionary<string, object>> MiniAppSearch { get; set; }

    /// <summary>Shows the bar (or hides it again on a toggle while it has the keyboard).</summary>
    public void Show(SmartBarShowOp op)
    {
        var bar = Get(op.Window);
        // A new anchor makes this a small bar at that point and forgets the frame it had when
        // hidden, so the bar opens next to the anchor.
        if (op.Anchor is { } invoked)
        {
            bar.Small = true;
            bar.Anchor = invoked;
            bar.Left = null;
            bar.Answered = false;
        }
        // A toggle only hides when the bar is both shown and has the keyboard. A shown bar without
        // it is brought up again.
        if (op.Toggle && host.Shown(op.Window) && host.HasKeyboard(op.Window))
        {
            Hide(op.Window, bar);
            return;
        }
        // A full bar ignores any anchor kept from an earlier small show.
        var anchor = bar.Small ? bar.Anchor : null;
        var monitors = host.Monitors();
        var monitor = anchor is not null
            ? monitors.FirstOrDefault(m => Contains(m.Bounds, anchor.X, anchor.Y))
            : null;
        // Otherwise the monitor the pointer is on.
        if (monitor is null)
        {
            // No anchor, or an anchor on no monitor: the monitor under the pointer.
            monitor = Island.Pick(monitors, "automatic", host.PointerMonitor(), "");
        }
        if (monitor is null)
        {
            log.Warn("smart bar has no monitor", new Dictionary<string, object>
            {
                ["window"] = op.Window,
            });
            return;
        }
        On(bar, monitor);
        // Six tips: the seventh show across all windows gets the first tip again.
        bar.Tip = Tips[shows++ % Tips.Count];
        var wasShown = bar.Shown;
        // A fresh show, or a toggle, keeps only contexts marked Keep and drops the suggestions,
        // unless the op asks to keep them.
        if ((!wasShown || op.Toggle) && !op.Keep)
        {
            bar.Contexts = new List<SmartBarContext>(bar.Contexts.Where(c => c.Keep));
            bar.Suggestions = [];
        }
        if (!wasShown || op.Toggle)
        {
            bar.Prompt = -1;
            bar.Suggested = null;
        }
        if (op.Selection && (!wasShown || op.Toggle))
        {
            var window = op.Window;
            // The capture may answer later. It is delivered only if the same Bar is still
            // registered and shown, and an empty selection is dropped.
            host.CaptureSelection(text =>
            {
                if (text != "" && bars.TryGetValue(window, out var live) && ReferenceEquals(live, bar) && live.Shown)
                {
                    Selected?.Invoke(window, text);
                }
            });
        }
        if (op.Tab && (!wasShown || op.Toggle))
        {
            var window = op.Window;
            host.CaptureTab((address, title) =>
            {
                if (address != "" && bars.TryGetValue(window, out var live) && ReferenceEquals(live, bar) && live.Shown)
                {
                    Tab?.Invoke(window, address, title);
                }
            });
        }
        if (op.Files && (!wasShown || op.Toggle))
        {
            var window = op.Window;
            host.CaptureFiles(paths =>
            {
                if (paths.Count > 0 && bars.TryGetValue(window, out var live)
                    && ReferenceEquals(live, bar) && live.Shown)
                {
                    Files?.Invoke(window, paths);
                }
            });
        }
        // Cleared before sizing so the first SizeOf is not capped by the room below an earlier
        // frame.
        bar.Below = double.MaxValue;
        var (width, height) = SizeOf(bar);
        // A small bar with no new anchor stays where it is, or returns to where it was hidden.
        IslandRect? here = bar.Small && op.Anchor is null
            ? (wasShown ? host.Frame(op.Window) : bar.Left)
            : null;
        // The old frame is kept only if its top-left still lies on a connected monitor.
        var frame = here is { } previous && monitors.Any(m => Contains(m.Bounds, previous.X, previous.Y))
            ? previous
            : anchor is null
                ? Frame(monitor, width, height, Tallest(bar), bar.Positions.GetValueOrDefault(monitor.Id))
                : SmallFrame(monitor, width, height, anchor);
        if (anchor is null)
        {
            // Example at 96 dpi: work area bottom 1040 and frame top 700 leave 340 dips below, so
            // a 535-dip bar is sized 340.
            bar.Below = Dips(monitor.Work.Y + monitor.Work.Height - frame.Y, monitor);
            // The room below the frame may cap the height: the frame takes
            // the fitted height.
            var fitted = SizeOf(bar).Height;
            if (fitted != height)
            {
                frame = frame with { Height = Px(fitted, monitor.Dpi) };
            }
        }
        // A full bar always takes the keyboard, a small one only when asked. A failed show leaves
        // the bar marked hidden.
        if (!host.Show(op.Window, frame, !bar.Small || op.Keyboard, bar.Small && bar.Mode == "page"))
        {
            bar.Shown = false;
            return;
        }
        // The outside-click watch starts on the first show only. Hide stops it.
        if (bar.Small && !wasShown)
        {
            host.WatchClicks(op.Window, true);
        }
        // The Escape watch is armed again for every new anchor.
        if (bar.Small && (op.Anchor is not null || !wasShown))
        {
            host.WatchEscape(op.Window, true);
        }
        bar.Shown = true;
        // Record the size the window has now, so Fit only resizes on a real change.
        bar.Height = height;
        bar.Width = width;
        Render(op.Window, bar);
        if (!wasShown)
        {
            Act?.Invoke(op.Window, "shown");
        }
        // An empty full search lists the recommended rows at once, without the quiet-time gate.
        if (Searching(bar) && bar.Text == "" && bar.Layout == "full")
        {
            // An empty field shows the recommended list right away.
            Search(op.Window, bar, true);
        }
    }

    /// <summary>Any thread: the calculator's answer for a calculation serial.</summary>
    public void Calculator(SmartBarCalculatorOp op)
    {
        // A reply for any calculation but the newest is dropped; Calculation bumps the serial on
        // every text change.
        if (!bars.TryGetValue(op.Window, out var bar) || op.Serial != bar.Calculation)
        {
            return;
        }
        // An empty result means there is no answer.
        bar.Calculator = op.Result is null || op.Result.Result == "" ? null : op.Result;
        Render(op.Window, bar);
    }

    /// <summary>Results for the bar's current text, answering request 'serial'.</summary>
    public void Results(SmartBarResultsOp op)
    {
        // A newer query superseded this one: its stale list must not replace
        // the rows the newer query is about to fill.
        if (!bars.TryGetValue(op.Window, out var bar)
            || op.Serial != bar.Serial || !Searches(bar))
        {
            return;
        }
        // An empty plain search keeps the order of rows already on screen. The merged order is
        // also stored back as the order to keep next time.
        bar.Rows = op.Serial == bar.EmptySerial && bar.Text == "" && KeepsEmptyList(bar)
            ? bar.EmptyOrder = KeepingOrder(op.Rows, bar.EmptyOrder)
            : op.Rows;
        bar.RowsSerial = op.Serial;
        // The default row id is only taken from the bare list's reply; typed queries leave it as
        // it was.
        if (Empty(bar))
        {
            bar.EmptyDefault = op.Default;
        }
        bar.Selected = DefaultRow(bar);
        // The held rows are now replaced, so the hold ends.
        bar.Held = false;
        // A trigger whose word matches nothing ends itself. An open picker stays with no rows.
        if (bar.Trigger != "" && bar.Picker == "" && op.Rows.Count == 0)
        {
            EndTrigger(bar);
        }
        Update(op.Window, bar);
    }

    /// <summary>
    /// The row selected first: the empty view's default row when it is there,
    /// otherwise the first row.
    /// </summary>
    private static int DefaultRow(Bar bar)
    {
        // Only the bare list outside a command uses the default row id, and only while that row is
        // present.
        if (Empty(bar) && bar.Command is null && bar.EmptyDefault != "")
        {
            var index = bar.Rows.FindIndex(r => r.Id == bar.EmptyDefault);
            if (index >= 0)
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// The bare list: no text, no picker, no trigger.
    /// </summary>
    private static bool Empty(Bar bar) => bar.Text == "" && bar.Picker == "" && bar.Trigger == "";

    /// <summary>
    /// An accelerator string as a local key: the no-repeat flag is dropped,
    /// and a key using the Windows key has no local meaning.
    /// </summary>
    private static (uint Mods, uint Key) LocalKey(string accelerator)
    {
        try
        {
            var (mods, key) = Accelerator.Parse(accelerator);
            // Example: (2, x) stays (2, x), and (2 | 0x4000, x) becomes (2, x). Any mods with bit
            // 8 give (0, 0).
            mods &= ~0x4000u;
            return (mods & 8) != 0 ? (0, 0) : (mods, key);
        }
        catch (FormatException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// A key's label (Ctrl/Alt/Shift + Space/Tab/Enter/punctuation/F-keys/letters).
    /// </summary>
    private static string KeyName((uint Mods, uint Key) key)
    {
        if (key.Key == 0)
        {
            return "";
        }
        var parts = new List<string>();
        // Labels list modifiers in the order Ctrl, Alt, Shift, whatever the bit order.
        if ((key.Mods & 2) != 0)
        {
            parts.Add("Ctrl");
        }
        if ((key.Mods & 1) != 0)
        {
            parts.Add("Alt");
        }
        if ((key.Mods & 4) != 0)
        {
            parts.Add("Shift");
        }
        parts.Add(key.Key switch
        {
            0x20 => "Space",
            0x0D => "Enter",
            0x09 => "Tab",
            0xBC => ",",
            0xBE => ".",
            0xBF => "/",
            0xBA => ";",
            0xBB => "=",
            0xBD => "-",
            0xC0 => "`",
            0xDB => "[",
            0xDC => "\\",
            0xDD => "]",
            0xDE => "'",
            >= 0x70 and <= 0x87 => "F" + (key.Key - 0x6F),
            _ => ((char)key.Key).ToString(),
        });
        return string.Join("+", parts);
    }

    public void State(SmartBarStateOp op)
    {
        var bar = Get(op.Window);
        // The words go before anything renders, so a placeholder or send
        // button built from them already carries the translations.
        if (op.Words is { } translated)
        {
            // Copied, then shared by reference with every bar, so all windows translate alike from
            // now on.
            words = new Dictionary<string, string>(translated);
            foreach (var other in bars.Values)
            {
                other.Words = words;
            }
        }
        var searching = Searching(bar);
        var geometry = false;
        // Snapshot of the results list, so the Enter hook below is only touched when the list was
        // replaced.
        var kept = bar.Results;
        var keptEnter = PrimaryEnter(bar.Results);
        // A real change of mode clears rows, results and any trigger. Entering a page drops the
        // preview; leaving one drops the page's state.
        if (op.Mode is "search" or "chat" or "page" && op.Mode != bar.Mode)
        {
            bar.Mode = op.Mode;
            bar.Rows = new List<SmartBarRow>();
            bar.Selected = 0;
            bar.Results = new List<SmartBarRowAction>();
            EndTrigger(bar);
            if (bar.Mode == "page")
            {
                bar.Previewing = "";
                bar.Preview = null;
            }
            else
            {
                ClearMiniApp(bar);
            }
        }
        if (op.MiniApp is { } liveApp)
        {
            // A page state outside page mode is dropped, not kept for later.
            if (liveApp.Off || bar.Mode != "page")
            {
                ClearMiniApp(bar);
            }
            else
            {
                bar.MiniApp = liveApp;
                if (liveApp.Search is null)
                {
                    bar.MiniAppText = "";
                }
                // The panel closes when the actions it was listing are gone.
                if (bar.ActionsRow == MiniAppPanel && liveApp.Actions.Count == 0)
                {
                    CloseRowActions(bar);
                }
            }
        }
        // Opens the page's action panel unless another panel is already open.
        if (op.MiniAppPanel == true && bar.Mode == "page"
            && bar.MiniApp is { Actions.Count: > 0 }
            && bar.ActionsRow is null)
        {
            bar.ActionsRow = MiniAppPanel;
            bar.ActionsFilter = "";
            bar.ActionsSelected = 0;
        }
        if (op.MiniAppSearchText is { } searchText
            && bar.MiniApp?.Search is not null)
        {
            bar.MiniAppText = searchText;
        }
        if (op.Running is { } running)
        {
            bar.Running = running;
            // Answered stays true once any run started, until a new anchor resets it.
            bar.Answered |= running;
            if (running)
            {
                // A new run starts a fresh output: the old answer's buttons
                // no longer apply.
                bar.Results = new List<SmartBarRowAction>();
            }
        }
        // Set after Running: results may arrive in the same state as the run.
        if (op.Results is { } results)
        {
            // Actions without an id are dropped.
            bar.Results = [.. results.Where(a => a.Id != "")];
        }
        // The small bar's Enter hook follows whether the answer's first
        // button takes Enter.
        if (bar.Small && bar.Shown && !ReferenceEquals(bar.Results, kept)
            && (keptEnter || PrimaryEnter(bar.Results)))
        {
            host.WatchEnter(op.Window, PrimaryEnter(bar.Results));
        }
        if (op.Command is { } command)
        {
            // An empty command key means no command.
            bar.Command = command.Key == "" ? null : command;
        }
        // Only the three known layouts are taken. A change sets geometry so the bar searches again
        // below.
        if (op.Layout is "full" or "input_toolbar" or "input_only" && op.Layout != bar.Layout)
        {
            bar.Layout = op.Layout;
            geometry = true;
        }
        if (op.Vim.HasValue)
        {
            bar.Vim = op.Vim.Value;
        }
        // The shortcuts name the actions by key: "clear", "pin", "settings".
        if (op.Keys is { } accels)
        {
            foreach (var (action, accel) in accels)
            {
                bar.Keys[action] = LocalKey(accel);
            }
        }
        if (op.InputSource is { } source)
        {
            // "none" turns input switching off; see SwitchInput.
            bar.InputSource = source == "none" ? "" : source;
        }
        if (op.Pinned.HasValue)
        {
            bar.Pinned = op.Pinned.Value;
        }
        if (op.LoopWait.HasValue)
        {
            bar.LoopWait = op.LoopWait.Value;
        }
        if (op.Update is { } update)
        {
            bar.Update = update;
        }
        if (op.Agent is { } agent)
        {
            bar.Agent = agent.Key != "" ? agent : null;
        }
        if (op.ChatCommand is { } chatCommand)
        {
            bar.ChatCommand = chatCommand.Key != "" ? chatCommand : null;
        }
        if (op.Alert is { } alert)
        {
            bar.Alert = alert.Title != "" || alert.Message != "" ? alert : null;
        }
        if (op.Account is { } account)
        {
            bar.Account = account;
        }
        if (op.SignIn is { } signIn)
        {
            bar.SignIn = signIn.Phase != "" ? signIn : null;
        }
        if (op.ModelPanel is { } panel)
        {
            // Opening the model panel takes the keyboard for the window first.
            if (panel.Picker is not null && bar.ModelPanel is null && bar.Shown
                && host.Frame(op.Window) is { } grown)
            {
                host.Show(op.Window, grown, true, false);
            }
            bar.ModelPanel = panel.Picker is not null ? panel : null;
        }
        if (op.Select is { } select)
        {
            // A question with no items is no question. The highlight always resets to none.
            bar.Select = select.Items.Count > 0 ? select : null;
            bar.SelectIndex = -1;
        }
        if (op.Contexts is { } contexts)
        {
            bar.Contexts = new List<SmartBarContext>(contexts);
        }
        // Runs after Contexts, so a new set given in the same op is also cut down to its Keep
        // chips.
        if (op.OwnContexts == true)
        {
            bar.Contexts = new List<SmartBarContext>(bar.Contexts.Where(c => c.Keep));
        }
        if (op.Positions is { } positions)
        {
            bar.Positions = new Dictionary<string, SmartBarPosition>(positions);
        }
        // Anything else would strand the view with no list.
        if (op.EmptyView is "recommended" or "commands")
        {
            bar.EmptyView = op.EmptyView;
        }
        if (op.Prompts is { } prompts)
        {
            bar.PromptsRead = true;
            bar.Groups = new List<SmartBarPromptGroup>(prompts.Where(g => g.Prompts.Count > 0));
            bar.Group = bar.Group < bar.Groups.Count ? bar.Group : 0;
            bar.Prompt = -1;
        }
        if (op.PromptsLoading.HasValue)
        {
            bar.PromptsLoading = op.PromptsLoading.Value;
        }
        if (op.Triggers is { } triggers)
        {
            bar.Triggers = triggers;
        }
        if (op.History is { } history)
        {
            bar.History = new List<string>(history);
        }
        if (op.AddContexts is { } added)
        {
            bar.Contexts.AddRange(added.Where(c => bar.Contexts.All(had => had.Id != c.Id)));
        }
        if (op.UpdateContexts is { } updated)
        {
            foreach (var context in updated)
            {
                // Unknown ids are ignored; a matching chip is replaced in place, keeping its
                // position.
                var index = bar.Contexts.FindIndex(had => had.Id == context.Id);
                if (index >= 0)
                {
                    bar.Contexts[index] = context;
                }
            }
        }
        if (op.Actions is { } actions)
        {
            bar.Actions = actions;
            // While listening, dictation revises the bar's field in place.
            if (actions.Dictation is { } dictation && bar.Mode != "page")
            {
                // The draft is made once per dictation, from the text and selection at its start,
                // and revised with each partial result.
                bar.Draft ??= new DictationDraft(bar.Text, host.InputSelection(op.Window));
                if (bar.Draft.Live(bar.Text, dictation.Text) is { } live)
                {
                    bar.Text = live;
                    host.SetText(op.Window, live, bar.Draft.Caret);
                }
            }
        }
        if (op.Stay.HasValue)
        {
            bar.Stay = op.Stay.Value;
        }
        if (op.Suggestions is { } suggestions)
        {
            Suggest(bar, suggestions);
        }
        if (op.SidePanel is { } side)
        {
            // Widths are rounded and kept at 0 or more. A zero width that is not covered means no
            // side panel.
            bar.SidePanel = side.Width > 0 || side.Covered
                ? new SmartBarSidePanel
                {
                    Width = Math.Max(0, Math.Round(side.Width)),
                    Covered = side.Covered,
                }
                : null;
        }
        if (op.Preview is { } preview && preview.Context != "" && preview.Context == bar.Previewing)
        {
            // A preview only answers the chip still being previewed.
            bar.Preview = preview;
        }
        if (op.Options is { } options)
        {
            // The focus survives only for the same form id, and only while the focused field still
            // exists and is not a boolean.
            var same = bar.Options is { } previous && previous.Id == options.Id && options.Fields.Any(f => f.Name == bar.OptionFocus && f.Type != "boolean");
            if (!same && bar.OptionFocus != "")
            {
                bar.Composing = false;
            }
            bar.OptionFocus = same ? bar.OptionFocus : "";
            // An id of 0 or less closes the form.
            bar.Options = options.Id > 0 ? options : null;
        }
        // While a picker is open the bar searches inside it instead.
        var opened = false;
        // Only these pickers open, and never on a page. An empty picker closes one that is open.
        if (op.Picker is "model" or "reasoning" or "agent"
            && op.Picker != bar.Picker && bar.Mode != "page")
        {
            OpenPicker(op.Window, bar, op.Picker);
            opened = true;
        }
        else if (op.Picker == "" && bar.Picker != "")
        {
            ClosePicker(op.Window, bar, false);
            geometry = true;
        }
        var typed = false;
        // With IfText set the text is only replaced while the field still holds IfText, so a reply
        // cannot overwrite what was typed since.
        if (op.Text is { } given && given != bar.Text
            && (op.IfText is null || op.IfText == bar.Text))
        {
            bar.Text = given;
            host.SetText(op.Window, given);
            typed = true;
        }
        if (op.Mention is { } token && token.Length > 0)
        {
            PutMention(op.Window, bar, token);
            typed = true;
        }
        if (op.Dictated is { } dictated && bar.Draft is { } draft)
        {
            bar.Draft = null;
            // The final text replaces the live draft's, and the caret goes where the draft put it.
            var final = draft.Final(bar.Text, dictated, host.InputSelection(op.Window));
            if (final != bar.Text)
            {
                bar.Text = final;
                host.SetText(op.Window, final, draft.Caret);
                typed = true;
            }
        }
        else if (op.Dictated is { } appended)
        {
            // Dictated text without a live draft.
            if (appended.Trim() != "")
            {
                var fresh = new DictationDraft(bar.Text, null);
                bar.Text = fresh.Final(bar.Text, appended, host.InputSelection(op.Window));
                host.SetText(op.Window, bar.Text, fresh.Caret);
                typed = true;
            }
        }
        else if (op.Append?.Trim() is { Length: > 0 } tail)
        {
            // A space goes between old text and the tail unless the text is empty or ends in
            // whitespace: "hello" + "world" gives "hello world".
            bar.Text = bar.Text == ""
                ? bar.Text + tail
                : char.IsWhiteSpace(bar.Text[^1])
                    ? bar.Text + tail
                    : bar.Text + " " + tail;
            host.SetText(op.Window, bar.Text);
            typed = true;
        }
        // Changed text re-reads the trigger first. Only when no trigger or picker handled it does
        // a plain search run, and then only on new text, a layout change, a picker close, or a
        // switch back into search.
        if (!typed || !bar.Shown || !Retrigger(op.Window, bar, true))
        {
            if (!opened && Searching(bar) && bar.Shown && (geometry || typed || !searching))
            {
                // An empty field in a compact layout shows no list, so it is not queried.
                if (bar.Text != "" || bar.Layout == "full")
                {
                    Search(op.Window, bar, true);
                }
            }
        }
        if (op.Send is true && bar.Shown)
        {
            // SendInput updates the view itself, so the Update below is skipped.
            SendInput(op.Window, bar, false);
            return;
        }
        Update(op.Window, bar);
    }

    /// <summary>Menu bar / global shortcut. Main thread.</summary>
    public void Hide(string window)
    {
        if (bars.TryGetValue(window, out var bar))
        {
            Hide(window, bar);
        }
    }

    /// <summary>Escape for a shown bar. With 'field' set, a chat bar ignores it.</summary>
    public void Escape(string window, bool field = false)
    {
        if (!bars.TryGetValue(window, out var bar) || !bar.Shown)
        {
            return;
        }
        // Escape first disarms a pending quit, then cancels an open alert, before anything else.
        if (bar.Quitting)
        {
            CancelQuit(window, bar);
            return;
        }
        if (bar.Alert is not null)
        {
            AnswerAlert(window, "cancel");
            return;
        }
        if (field && bar.Mode == "chat")
        {
            return;
        }
        Escape(window, bar);
    }

    /// <summary>A key a page handed back, as an accelerator string: the bar's
    /// own shortcuts, side-panel chords and Control+L/N/Q/W reach the bar.</summary>
    public void PageKey(string window, string key)
    {
        if (!bars.TryGetValue(window, out var bar) || !bar.Shown)
        {
            return;
        }
        var (mods, code) = LocalKey(key);
        var ctrl = (mods & 2) != 0;
        var alt = (mods & 1) != 0;
        var shift = (mods & 4) != 0;
        // A code of 0 (an unparseable key or one with the Windows key) never matches the bar's own
        // shortcuts.
        var inSidePanel = code != 0 && bar.Keys.Values.Contains((mods, code))
            || bar.Mode == "chat" && SidePanelKey((int)code, ctrl, shift, alt) is not null;
        if (!inSidePanel && ctrl && !alt && !shift)
        {
            inSidePanel = code is 0x4C or 0x4E or 0x51 or 0x57;
        }
        if (inSidePanel)
        {
            Key(window, (int)code, ctrl, shift, alt, false);
        }
    }

    /// <summary>
    /// A menu at a screen point, or a control's own menu ("pageMore");
    /// 'done' gets the chosen action, empty when nothing was shown or chosen.
    /// </summary>
    public void Menu(SmartBarMenuOp op, Action<AvatarMenuChoice> done)
    {
        var items = Avatar.Clean(op.Items, 0, MenuItemsPerLevel);
        if (op.Control != "")
        {
            if (op.Control == "pageMore" && items.Count > 0 && bars.TryGetValue(op.Window, out var owner) && owner.Shown)
            {
                host.ControlMenu(op.Window, items, op.Control, action => done(new(action)));
                return;
            }
            done(new(""));
            return;
        }
        // Dx and Dy take over when both are finite. Otherwise Left and Bottom must both be finite,
        // or nothing is shown and 'done' gets an empty choice.
        var anchored = op.Dx is { } dx && op.Dy is { } dy && double.IsFinite(dx) && double.IsFinite(dy);
        if (items.Count == 0 || !bars.TryGetValue(op.Window, out var bar) || !bar.Shown
            || !anchored && !(op.Left is { } left && op.Bottom is { } bottom && double.IsFinite(left) && double.IsFinite(bottom)))
        {
            done(new(""));
            return;
        }
        host.Menu(op.Window, items, op.Left.GetValueOrDefault(), op.Bottom.GetValueOrDefault(),
            anchored ? op.Dx : null, anchored ? op.Dy : null, action => done(new(action)));
    }

    /// <summary>
    /// Forget a closed window's state for good.
    /// </summary>
    public void Forget(string window) => bars.Remove(window);

    /// <summary>The host's translations, shared by every bar.</summary>
    public IReadOnlyDictionary<string, string> Words => words;

    /// <summary>The field's text changed.</summary>
    public void TextChanged(string window, string text)
    {
        var bar = Get(window);
        if (text == bar.Text)
        {
            return;
        }
        // The bare list is remembered before the first character lands, so clearing the field can
        // bring it back without waiting for a query.
        if (bar.Text == "" && bar.Rows.Count > 0 && KeepsEmptyList(bar))
        {
            bar.EmptyRows = new List<SmartBarRow>(bar.Rows);
        }
        Typed(bar, text);
        if (text != "" && bar.Mode == "chat")
        {
            Act?.Invoke(window, "typed");
        }
        if (text == "")
        {
            // Clearing the text brings the empty list's rows back.
            if (bar.EmptyRows is { Count: > 0 } kept && KeepsEmptyList(bar))
            {
                bar.Rows = new List<SmartBarRow>(kept);
                bar.Selected = DefaultRow(bar);
            }
        }
        if (!Retrigger(window, bar, false) && Searching(bar))
        {
            Search(window, bar, false);
        }
        Update(window, bar);
    }

    /// <summary>
    /// The field's input-method composition started or ended.
    /// </summary>
    public void Composing(string window, bool on) => Get(window).Composing = on;

    /// <summary>The field's measured height.</summary>
    public void Measured(string window, double height)
    {
        // NaN, infinite, zero and negative heights are ignored.
        if (!double.IsFinite(height) || height <= 0)
        {
            return;
        }
        var bar = Get(window);
        bar.Input = height;
        Update(window, bar);
    }

    /// <summary>A click on a row.</summary>
    public void Click(string window, int index)
    {
        var bar = Get(window);
        if (index < 0 || index >= bar.Rows.Count)
        {
            return;
        }
        // The clicked row becomes the selection and any suggestion focus ends, so ChooseRow picks
        // this row.
        bar.Selected = index;
        bar.Suggested = null;
        Render(window, bar);
        ChooseRow(window, bar, "enter");
    }

    /// <summary>A prompt group tab.</summary>
    public void PromptGroup(string window, int index)
    {
        var bar = Get(window);
        if (index < 0 || index >= bar.Groups.Count || index == bar.Group)
        {
            return;
        }
        bar.Group = index;
        bar.Prompt = -1;
        Render(window, bar);
    }

    /// <summary>A prompt chip click, the same action as Enter on it.</summary>
    public void PromptClick(string window, int index)
    {
        var bar = Get(window);
        if (Prompting(bar))
        {
            UsePrompt(window, bar, index);
        }
    }

    /// <summary>Switches the empty view between "recommended" and "commands".</summary>
    public void SwitchEmptyView(string window, string mode)
    {
        var bar = Get(window);
        if (mode is not ("recommended" or "commands") || mode == bar.EmptyView)
        {
            return;
        }
        bar.EmptyView = mode;
        bar.Held = false;
        bar.Prompt = -1;
        Act?.Invoke(window, mode == "commands" ? "showCommands" : "showRecommended");
        Update(window, bar);
    }

    /// <summary>Dismisses a trigger's own list; ignored without one.</summary>
    public void DismissTrigger(string window)
    {
        if (bars.TryGetValue(window, out var bar) && bar.Trigger != "")
        {
            Escape(window, bar);
        }
    }

    /// <summary>Whether the window takes drops: shown and not on a page.</summary>
    public bool TakesDrop(string window) => bars.TryGetValue(window, out var bar) && bar.Shown && bar.Mode != "page";

    /// <summary>Window, dropped items, uri-list, plain text.</summary>
    public void Drop(string window, IReadOnlyList<IslandDroppedFile> files, string uriList, string text)
    {
        if (TakesDrop(window))
        {
            Dropped?.Invoke(window, files, uriList, text);
        }
    }

    /// <summary>Pasted files.</summary>
    public void Paste(string window, IReadOnlyList<IslandDroppedFile> files)
    {
        if (files.Count > 0 && TakesDrop(window))
        {
            Pasted?.Invoke(window, files);
        }
    }

    /// <summary>
    /// A context chip's preview toggled.
    /// </summary>
    public void PreviewContext(string window, string id)
    {
        var bar = Get(window);
        if (bar.Previewing == id)
        {
            ClosePreview(window, id);
            return;
        }
        if (!bar.Shown || bar.Mode == "page"
            || bar.Contexts.All(c => c.Id != id))
        {
            return;
        }
        var shown = bar.Preview is not null;
        bar.Previewing = id;
        bar.Preview = null;
        if (shown)
        {
            Update(window, bar);
        }
        Previewed?.Invoke(window, id);
    }

    /// <summary>Closes the preview of context 'id'.</summary>
    public void ClosePreview(string window, string id)
    {
        var bar = Get(window);
        if (bar.Previewing == "" || bar.Previewing != id)
        {
            return;
        }
        var shown = bar.Preview is not null;
        bar.Previewing = "";
        bar.Preview = null;
        if (shown)
        {
            Update(window, bar);
        }
    }

    /// <summary>
    /// An options field was edited.
    /// </summary>
    public void OptionChanged(string window, string name, string text = null, bool? on = null)
    {
        var bar = Get(window);
        var field = bar.Options?.Fields.FirstOrDefault(f => f.Name == name);
        // An edit that changes neither text nor switch, including one with both left null, does
        // nothing.
        if (field is null || (text ?? field.Text) == field.Text && (on ?? field.On) == field.On)
        {
            return;
        }
        if (text is not null)
        {
            field.Text = text;
        }
        if (on is { } value)
        {
            field.On = value;
        }
        // Editing the fields clears a start failure.
        if (bar.Options!.Error != "")
        {
            bar.Options.Error = "";
            Render(window, bar);
        }
    }

    /// <summary>
    /// The focused options field; empty means none.
    /// </summary>
    public void OptionFocused(string window, string name)
    {
        var bar = Get(window);
        // An empty name always clears the focus. Boolean fields never take it.
        if (bar.Options is not null && (name == "" || bar.Options.Fields.Any(f => f.Name == name && f.Type != "boolean")))
        {
            bar.OptionFocus = name;
        }
    }

    /// <summary>
    /// The options form's keys: Enter runs (Alt+Enter opens), Tab moves the
    /// focus through the text fields, Escape closes, Backspace on an empty
    /// field with nothing focused closes.
    /// </summary>
    private bool OptionsKey(string window, Bar bar, int vk, bool ctrl, bool shift, bool alt)
    {
        switch (vk)
        {
            case VkEnter when !shift && !ctrl:
                RunOptions(window, bar, alt);
                return true;
            case VkTab when !ctrl && !alt:
                MoveOptionFocus(window, bar, shift);
                return true;
            case VkEscape:
                CloseOptions(window, bar);
                Update(window, bar);
                return true;
            // Backspace closes the form only with no field focused, so it still deletes inside a
            // focused field.
            case VkBack when bar.OptionFocus == "" && bar.Text == "" && !ctrl && !alt:
                CloseOptions(window, bar);
                Update(window, bar);
                return true;
        }
        return false;
    }

    private void RunOptions(string window, Bar bar, bool open)
    {
        if (bar.Options is null || bar.Options.Loading || bar.Options.Starting)
        {
            return;
        }
        var values = new Dictionary<string, object>();
        foreach (var field in bar.Options.Fields)
        {
            // Boolean fields send their switch, every other field its text.
            values[field.Name] = field.Type == "boolean" ? field.On : field.Text;
        }
        OptionsAction?.Invoke(window, open ? "open" : "run", bar.Text, values);
    }

    private void MoveOptionFocus(string window, Bar bar, bool back)
    {
        // The ring starts with "" (the main field). Fields a and b give ["", a, b]; Shift+Tab from
        // "" goes to b.
        var ring = new List<string> { "" };
        ring.AddRange(bar.Options!.Fields.Where(f => f.Type != "boolean").Select(f => f.Name));
        if (ring.Count < 2)
        {
            return;
        }
        // A focus name no longer in the form counts as "".
        var at = Math.Max(0, ring.IndexOf(bar.OptionFocus));
        bar.OptionFocus = ring[(at + (back ? ring.Count - 1 : 1)) % ring.Count];
        Render(window, bar);
    }

    private void CloseOptions(string window, Bar bar)
    {
        if (bar.OptionFocus != "")
        {
            bar.Composing = false;
        }
        bar.Options = null;
        bar.OptionFocus = "";
        OptionsAction?.Invoke(window, "close", bar.Text, new Dictionary<string, object>());
    }

    public void RowMenu(string window, int index)
    {
        var bar = Get(window);
        // The panel opens only on a listed row with actions, outside the options form and the
        // prompt list.
        if (index >= 0 && index < bar.Rows.Count && Lists(bar) && bar.Options is null && !Prompting(bar) && bar.Rows[index].Actions is { Count: > 0 })
        {
            OpenRowActions(window, bar, index);
        }
    }

    /// <summary>Toggles a row's action panel.</summary>
    public void RowMore(string window, int index)
    {
        var bar = Get(window);
        if (bar.ActionsRow is not null)
        {
            CloseRowActions(bar);
            Render(window, bar);
            return;
        }
        RowMenu(window, index);
    }

    /// <summary>
    /// The gear of a list row: its "configure" action.
    /// </summary>
    public void RowSettings(string window, int index)
    {
        var bar = Get(window);
        if (index >= 0 && index < bar.Rows.Count
            && Lists(bar) && bar.Options is null && !Prompting(bar)
            && bar.Rows[index].Settings != "")
        {
            if (bar.ActionsRow is not null)
            {
                CloseRowActions(bar);
                Render(window, bar);
            }
            log.Info("smart bar row action", new Dictionary<string, object>
            {
                ["action"] = "configure",
            });
            RowAction?.Invoke(window, bar.Rows[index].Id, "configure", bar.Text);
        }
    }

    /// <summary>The header's actions button: toggles the selected row's panel.</summary>
    public void ActionsButton(string window)
    {
        var bar = Get(window);
        if (bar.ActionsRow is not null)
        {
            CloseRowActions(bar);
            Render(window, bar);
            return;
        }
        if (ActionRow(bar) is not null)
        {
            OpenRowActions(window, bar, bar.Selected);
        }
    }

    /// <summary>
    /// Typing into the action panel's field filters its own list.
    /// </summary>
    public void RowActionsFilter(string window, string text)
    {
        var bar = Get(window);
        if (bar.ActionsRow is not null && text != bar.ActionsFilter)
        {
            bar.ActionsFilter = text;
            bar.ActionsSelected = 0;
            Render(window, bar);
        }
    }

    /// <summary>
    /// A click on a panel action, through the same path Enter takes.
    /// </summary>
    public void RowActionClick(string window, int index)
    {
        var bar = Get(window);
        if (bar.ActionsRow is { } rowId && PanelActions(bar) is { } panel && index >= 0 && index < panel.Count)
        {
            RunRowAction(window, bar, rowId, panel[index]);
        }
    }

    /// <summary>The panel action under the pointer becomes the highlighted one.</summary>
    public void RowActionHover(string window, int index)
    {
        var bar = Get(window);
        if (bar.ActionsRow is not null && PanelActions(bar) is { } panel
            && index >= 0 && index < panel.Count && bar.ActionsSelected != index)
        {
            bar.ActionsSelected = index;
            Render(window, bar);
        }
    }

    /// <summary>Closes an open action panel.</summary>
    public void CloseRowActions(string window)
    {
        var bar = Get(window);
        if (bar.ActionsRow is not null)
        {
            CloseRowActions(bar);
            Render(window, bar);
        }
    }

    /// <summary>The row the header button and its key act on: a selected one
    /// with actions; the prompt list, the options form, a calculator answer
    /// and a focused suggestion have none.</summary>
    private static SmartBarRow ActionRow(Bar bar) => Lists(bar) && bar.Options is null
        && !Prompting(bar)
        && (!Calculating(bar) || bar.Calculator is null)
        && FocusedSuggestion(bar) < 0
        && bar.Selected >= 0 && bar.Selected < bar.Rows.Count
        && bar.Rows[bar.Selected].Actions is { Count: > 0 } ? bar.Rows[bar.Selected] : null;

    private void OpenRowActions(string window, Bar bar, int index)
    {
        bar.ActionsRow = bar.Rows[index].Id;
        bar.ActionsFilter = "";
        bar.ActionsSelected = 0;
        Render(window, bar);
    }

    private static void CloseRowActions(Bar bar)
    {
        if (bar.ActionsRow is not null)
        {
            // Closing a panel whose field may have been composing ends the composition state.
            bar.Composing = false;
        }
        bar.ActionsRow = null;
        bar.ActionsFilter = "";
        bar.ActionsSelected = 0;
    }

    /// <summary>The actions behind the panel, filtered by its field; empty
    /// when the row is gone.</summary>
    private static List<SmartBarRowAction> PanelActions(Bar bar)
    {
        var all = bar.ActionsRow == ResultsPanel ? bar.Results
            : bar.ActionsRow == MiniAppPanel ? bar.MiniApp?.Actions
            : bar.Rows.FirstOrDefault(r => r.Id == bar.ActionsRow)?.Actions;
        // Filtering is case-insensitive in the current culture. A row that is gone gives an empty
        // list, not null.
        return all?.Where(a => bar.ActionsFilter == "" || a.Title.Contains(bar.ActionsFilter, StringComparison.CurrentCultureIgnoreCase)).ToList()
            ?? [];
    }

    /// <summary>A page leaving takes its panel and search text with it.</summary>
    private static void ClearMiniApp(Bar bar)
    {
        if (bar.ActionsRow == MiniAppPanel)
        {
            CloseRowActions(bar);
        }
        bar.MiniApp = null;
        bar.MiniAppText = "";
    }

    /// <summary>Whether a page's own search input takes the keys.</summary>
    private static bool MiniAppSearching(Bar bar) =>
        bar.Mode == "page" && bar.MiniApp?.Search is { PageHasKeys: false };

    /// <summary>The page's search text changed; a repeat of the standing text is ignored.</summary>
    public void MiniAppSearchChanged(string window, string text)
    {
        var bar = Get(window);
        if (bar.Mode != "page" || bar.MiniApp?.Search is null || text == bar.MiniAppText)
        {
            return;
        }
        bar.MiniAppText = text;
        MiniAppSearch?.Invoke(window, new Dictionary<string, object> { ["text"] = text });
    }

    /// <summary>The page's filter dropdown. A value outside the page's list, and one that
    /// repeats the standing value, are ignored.</summary>
    public void MiniAppFilter(string window, string value)
    {
        var bar = Get(window);
        if (bar.Mode != "page" || bar.MiniApp?.Search?.Filter is not { } filter || filter.Value == value
            || !filter.Items.Any(i => i.Value == value))
        {
            return;
        }
        filter.Value = value;
        Render(window, bar);
        MiniAppSearch?.Invoke(window, new Dictionary<string, object> { ["filter"] = value });
    }

    /// <summary>
    /// The page search input's keys: Enter, arrows and Page Up/Down go to the
    /// page, Escape asks it to clear or leave, Backspace on empty leaves,
    /// Control+K toggles its action panel, and other Control chords on a
    /// letter or digit go to the page. Null leaves the key to the bar.
    /// </summary>
    private bool? MiniAppSearchKey(string window, Bar bar, int vk, bool ctrl, bool shift, bool alt, bool repeat)
    {
        void Key(string key, string code) => MiniAppSearch?.Invoke(window, new Dictionary<string, object>
        {
            ["key"] = new Dictionary<string, object>
            {
                ["key"] = key,
                ["code"] = code,
                ["ctrlKey"] = ctrl,
                ["shiftKey"] = shift,
                ["altKey"] = alt,
                ["metaKey"] = false,
            },
        });
        switch (vk)
        {
            case VkEnter:
                Key("Enter", "Enter");
                return true;
            case VkUp:
                Key("ArrowUp", "ArrowUp");
                return true;
            case VkDown:
                Key("ArrowDown", "ArrowDown");
                return true;
            case VkPageUp:
                Key("PageUp", "PageUp");
                return true;
            case VkPageDown:
                Key("PageDown", "PageDown");
                return true;
            case VkEscape when !ctrl && !shift && !alt:
                MiniAppSearch?.Invoke(window, new Dictionary<string, object> { ["escape"] = true });
                return true;
            case VkBack when !ctrl && !shift && !alt && !repeat && bar.MiniAppText == "":
                MiniAppSearch?.Invoke(window, new Dictionary<string, object> { ["leave"] = true });
                return true;
            case 0x4B when ctrl && !alt && !shift:
                MiniAppActions(window);
                return true;
        }
        // Plain keys, Alt chords and the Control chords the field or the bar
        // owns stay where they are.
        if (!ctrl || alt || vk is not (>= 'A' and <= 'Z' or >= '0' and <= '9')
            || vk is 0x41 or 0x43 or 0x4E or 0x50 or 0x51 or 0x56 or 0x57 or 0x58 or 0x59 or 0x5A)
        {
            return null;
        }
        var c = char.ToLowerInvariant((char)vk);
        // Codes follow the web KeyboardEvent form: '5' gives key "5" and code "Digit5"; 'A' gives
        // key "a" and code "KeyA".
        var code = vk < 'A' ? "Digit" + (char)vk : "Key" + (char)vk;
        Key(c.ToString(), code);
        return true;
    }

    private void MiniAppAction(string window, string id) =>
        Act?.Invoke(window, "miniAppRun " + id);

    /// <summary>Runs a page's first action when it is marked primary.</summary>
    public void MiniAppPrimary(string window)
    {
        var bar = Get(window);
        if (bar.Shown && bar.Mode == "page" && bar.MiniApp is { Primary: true, Actions: { Count: >= 1 } actions })
        {
            MiniAppAction(window, actions[0].Id);
        }
    }

    /// <summary>Toggles a page's action panel. A page without actions opens
    /// nothing, and an open panel closes.</summary>
    public void MiniAppActions(string window)
    {
        var bar = Get(window);
        if (bar.ActionsRow is not null)
        {
            CloseRowActions(bar);
            Render(window, bar);
            return;
        }
        if (bar.Shown && bar.Mode == "page" && bar.MiniApp is { Actions.Count: > 0 })
        {
            bar.ActionsRow = MiniAppPanel;
            bar.ActionsFilter = "";
            bar.ActionsSelected = 0;
            Render(window, bar);
        }
    }

    /// <summary>Whether a finished chat answer shows its result buttons.</summary>
    private static bool ShowsResults(Bar bar) =>
        bar.Mode == "chat" && !bar.Running && bar.Results.Count > 0 && bar.Text.Trim() == ""
            && bar.Actions?.Dictation is null && bar.Picker == "" && bar.Trigger == ""
            && !bar.Quitting;

    private static bool PrimaryEnter(Bar bar) => PrimaryEnter(bar.Results);

    /// <summary>Whether the first result button takes Enter.</summary>
    private static bool PrimaryEnter(List<SmartBarRowAction> results) =>
        results is [{ } first, ..] && first.Keys == "Enter";

    /// <summary>
    /// The keys of a finished answer: Enter runs the first action when it
    /// takes Enter, Control+K opens the panel when there are more than two,
    /// and a chord matching an action's keys runs that action.
    /// </summary>
    private bool ResultKey(string window, Bar bar, int vk, bool ctrl, bool shift, bool alt)
    {
        if (vk == VkEnter)
        {
            // Enter with any modifier, or when the first result does not take Enter, is left to
            // the rest.
            if (ctrl | shift | alt || !PrimaryEnter(bar))
            {
                return false;
            }
            RunResult(window, bar, bar.Results[0]);
            return true;
        }
        // With vim, Control+K moves up, so the panel needs Control+Shift+K. The panel is only for
        // more than two results.
        if (ctrl && vk == 0x4B && !alt && (shift || !bar.Vim) && bar.Results.Count > 2)
        {
            OpenResults(window, bar);
            return true;
        }
        if (!ctrl && !alt || vk is not (>= 'A' and <= 'Z' or >= '0' and <= '9'))
        {
            return false;
        }
        // The chord is spelled Ctrl+, Alt+, Shift+ in that order and must equal the action's keys
        // exactly: Control+Shift+C gives "Ctrl+Shift+C".
        var keys = (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + (char)vk;
        if (bar.Results.FirstOrDefault(a => a.Keys == keys) is not { } action)
        {
            return false;
        }
        RunResult(window, bar, action);
        return true;
    }

    /// <summary>A click on a result button.</summary>
    public void ResultClick(string window, int index)
    {
        var bar = Get(window);
        if (bar.Shown && ShowsResults(bar) && index >= 0 && index < bar.Results.Count)
        {
            RunResult(window, bar, bar.Results[index]);
        }
    }

    /// <summary>Opens the results panel, or closes it when open.</summary>
    public void ResultsButton(string window)
    {
        var bar = Get(window);
        if (bar.ActionsRow == ResultsPanel)
        {
            CloseRowActions(bar);
            Render(window, bar);
            return;
        }
        if (bar.Shown && ShowsResults(bar))
        {
            OpenResults(window, bar);
        }
    }

    /// <summary>
    /// Runs the answer's first action when it takes Enter and no panel is open.
    /// </summary>
    public void PrimaryResult(string window)
    {
        var bar = Get(window);
        if (bar.Shown && bar.ActionsRow is null && ShowsResults(bar) && PrimaryEnter(bar))
        {
            RunResult(window, bar, bar.Results[0]);
        }
    }

    private void OpenResults(string window, Bar bar)
    {
        // The results panel needs the keyboard, so a small bar shows its current frame again with
        // it first.
        if (bar.Small)
        {
            // A small show does not take the keyboard; the panel needs it.
            if (host.Frame(window) is { } frame)
            {
                host.Show(window, frame, true, false);
            }
        }
        bar.ActionsRow = ResultsPanel;
        bar.ActionsFilter = "";
        bar.ActionsSelected = 0;
        Render(window, bar);
    }

    private void RunResult(string window, Bar bar, SmartBarRowAction action) =>
        Result?.Invoke(window, action.Id);

    /// <summary>
    /// Modified Enter on the action row: runs the later action whose keys
    /// match the chord (the first action is plain Enter's).
    /// </summary>
    private bool RowKeys(string window, Bar bar, bool ctrl, bool shift, bool alt)
    {
        if (ActionRow(bar) is not { } row || row.Actions is not { Count: > 0 } actions)
        {
            return false;
        }
        var keys = (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + "Enter";
        // The first action is plain Enter's and is never matched here.
        if (actions.Skip(1).FirstOrDefault(a => a.Keys == keys) is not { } action)
        {
            return false;
        }
        RunRowAction(window, bar, row.Id, action);
        return true;
    }

    /// <summary>
    /// The panel's own keys: up/down move (with vim, Control+K/Control+J),
    /// Enter runs the highlighted action, Escape closes. True when the key
    /// was eaten — including a Tab.
    /// </summary>
    private bool RowActionsKey(string window, Bar bar, int vk, bool ctrl, bool shift, bool alt)
    {
        var prior = vk == VkUp && !ctrl && !alt || vk == 0x4B && ctrl && !shift && !alt && bar.Vim;
        var next = vk == VkDown && !ctrl && !alt || vk == 0x4A && ctrl && !shift && !alt && bar.Vim;
        if (prior || next)
        {
            var count = PanelActions(bar).Count;
            if (count > 0)
            {
                // The highlight is clamped to the list, then wraps: with 3 actions, Up from 0 goes
                // to 2 and Down from 2 goes to 0.
                bar.ActionsSelected = (Math.Min(bar.ActionsSelected, count - 1) + (prior ? -1 : 1) + count) % count;
                Render(window, bar);
            }
            return true;
        }
        switch (vk)
        {
            case VkEnter:
                if (PanelActions(bar) is { Count: > 0 } actions)
                {
                    RunRowAction(window, bar, bar.ActionsRow!, actions[Math.Min(bar.ActionsSelected, actions.Count - 1)]);
                }
                return true;
            case 0x4B: // Control+K, the panel's own toggle
            case VkEscape:
                // Control+K closes the panel only under the same vim rule that opens it. A plain
                // K, or Control+K with vim, falls through.
                if (vk == VkEscape || ctrl && !alt && (shift || !bar.Vim))
                {
                    CloseRowActions(bar);
                    Render(window, bar);
                    return true;
                }
                break;
            case VkTab:
                // Tab is swallowed so it cannot move focus out while the panel is open.
                return true;
        }
        return false;
    }

    private void RunRowAction(string window, Bar bar, string rowId, SmartBarRowAction action)
    {
        // The panel closes before the action runs, whichever panel it was.
        CloseRowActions(bar);
        if (rowId == ResultsPanel)
        {
            Render(window, bar);
            RunResult(window, bar, action);
            return;
        }
        if (rowId == MiniAppPanel)
        {
            Render(window, bar);
            MiniAppAction(window, action.Id);
            return;
        }
        var index = bar.Rows.FindIndex(r => r.Id == rowId);
        // The row may have gone between opening the panel and choosing.
        if (index < 0)
        {
            Render(window, bar);
            return;
        }
        bar.Selected = index;
        bar.Suggested = null;
        Render(window, bar);
        // The row's first action is the same as choosing the row.
        if (bar.Rows[index].Actions is [{ } primary, ..] && primary.Id == action.Id)
        {
            ChooseRow(window, bar, "enter");
            return;
        }
        log.Info("smart bar row action", new Dictionary<string, object>
        {
            ["action"] = action.Id,
        });
        RowAction?.Invoke(window, rowId, action.Id, bar.Text);
    }

    /// <summary>
    /// Removes a context chip, and its preview with it.
    /// </summary>
    public void RemoveContext(string window, string id)
    {
        var bar = Get(window);
        if (bar.Contexts.RemoveAll(c => c.Id == id) > 0)
        {
            if (bar.Previewing == id)
            {
                bar.Previewing = "";
                bar.Preview = null;
            }
            Update(window, bar);
        }
    }

    /// <summary>Starts dragging a shown small or chat bar.</summary>
    public void Drag(string window)
    {
        if (bars.TryGetValue(window, out var bar) && bar.Shown
            && (bar.Small || bar.Mode == "chat"))
        {
            host.Drag(window);
        }
    }

    /// <summary>A page's toolbar button: only close, new chat and pin, on a
    /// full chat bar.</summary>
    public void PageToolbar(string window, string action)
    {
        if (bars.TryGetValue(window, out var bar) && bar.Shown && !bar.Small && bar.Mode == "chat"
            && action is "close" or "newChat" or "pin")
        {
            Toolbar(window, action);
        }
    }

    /// <summary>The window was moved: saves its position for the monitor it is on.</summary>
    public void Dragged(string window)
    {
        if (!bars.TryGetValue(window, out var bar) || !bar.Shown
            || host.Frame(window) is not { } frame)
        {
            return;
        }
        var monitor = MonitorOf(frame);
        if (monitor is null)
        {
            return;
        }
        var saved = bar.Positions.GetValueOrDefault(monitor.Id);
        var origin = new SmartBarPosition
        {
            X = Dips(frame.X - monitor.Work.X, monitor),
            Y = Dips(frame.Y - monitor.Work.Y, monitor),
            List = saved?.List,
            Chat = saved?.Chat,
        };
        // The work-area metrics are only re-read after a move to another monitor.
        if (bar.Monitor != monitor.Id)
        {
            On(bar, monitor);
        }
        bar.Below = Dips(monitor.Work.Y + monitor.Work.Height - frame.Y, monitor);
        // The room below changed with the move, so the height may change too.
        Fit(window, bar);
        // An unchanged position sends no Moved.
        if (saved != null && saved.X == origin.X && saved.Y == origin.Y)
        {
            return;
        }
        bar.Positions[monitor.Id] = origin;
        Moved?.Invoke(window, monitor.Id, origin);
    }

    /// <summary>
    /// The window was resized: the size belongs to the current layout (list
    /// or chat) on the monitor it is now on.
    /// </summary>
    public void Resized(string window)
    {
        if (!bars.TryGetValue(window, out var bar) || !bar.Shown
            || host.Frame(window) is not { } frame)
        {
            return;
        }
        var monitor = MonitorOf(frame);
        if (monitor is null)
        {
            return;
        }
        var previous = bar.Positions.GetValueOrDefault(monitor.Id);
        var chat = bar.Mode == "chat";
        var size = new SmartBarSize
        {
            Width = Math.Max(MinWidth, Dips(frame.Width, monitor)),
            Height = IsExpanded(bar) ? Math.Max(MinExpandedHeight, Dips(frame.Height, monitor)) : (!chat ? previous?.List : previous?.Chat)?.Height ?? 0,
        };
        bar.Positions[monitor.Id] = new SmartBarPosition
        {
            X = Dips(frame.X - monitor.Work.X, monitor),
            Y = Dips(frame.Y - monitor.Work.Y, monitor),
            List = chat ? previous?.List : size,
            Chat = chat ? size : previous?.Chat,
        };
        On(bar, monitor);
        bar.Below = Dips(monitor.Work.Y + monitor.Work.Height - frame.Y, monitor);
        bar.Width = SizeOf(bar).Width;
        bar.Height = SizeOf(bar).Height;
        Moved?.Invoke(window, monitor.Id, bar.Positions[monitor.Id]);
    }

    /// <summary>The monitor a window's top edge belongs to, or the nearest one.</summary>
    private IslandMonitor MonitorOf(IslandRect frame)
    {
        var monitors = host.Monitors();
        // The monitor is judged by a point one pixel below the middle of the top edge. A window
        // hanging off the bottom of a monitor still counts as being on it.
        var top = (X: frame.X + frame.Width / 2, Y: frame.Y + 1);
        return monitors.FirstOrDefault(m => Contains(m.Bounds, top.X, top.Y))
            ?? monitors.MinBy(m => Distance(m.Bounds, top.X, top.Y));
    }

    /// <summary>
    /// Pixels to dips with default rounding; a dpi of 0 or less is treated as 1. 1125 pixels at 144
    /// dpi gives 750.
    /// </summary>
    private static int Dips(int px, IslandMonitor monitor) =>
        (int)Math.Round(px * 96.0 / Math.Max(monitor.Dpi, 1));

    private static void On(Bar bar, IslandMonitor monitor)
    {
        bar.Monitor = monitor.Id;
        bar.Work = monitor.Work.Height * 96.0 / Math.Max(monitor.Dpi, 1);
        bar.WorkWidth = monitor.Work.Width * 96.0 / Math.Max(monitor.Dpi, 1);
    }

    /// <summary>A toolbar button.</summary>
    public void Toolbar(string window, string action)
    {
        var bar = Get(window);
        // These prefixed actions pass through to Act as they are.
        if (action.StartsWith("permission:", StringComparison.Ordinal)
            || action.StartsWith("liveScreen:", StringComparison.Ordinal)
            || action.StartsWith("agentPick:", StringComparison.Ordinal)
            || action.StartsWith("modelPick:", StringComparison.Ordinal)
            || action.StartsWith("modelSearch:", StringComparison.Ordinal)
            || action.StartsWith("modelKey:", StringComparison.Ordinal))
        {
            Act?.Invoke(window, action);
            return;
        }
        switch (action)
        {
            case "close":
                if (bar.Small)
                {
                    Hide(window, bar);
                }
                else
                {
                    Act?.Invoke(window, "closeNewChat");
                    Reset(window, bar);
                    Hide(window, bar);
                }
                break;
            case "newChat":
            case "home":
                Act?.Invoke(window, "newChat");
                Reset(window, bar);
                break;
            case "tasks":
                Tasks(window, bar);
                break;
            case "audio":
            case "model":
            case "screenshot":
            case "liveScreen":
            case "voiceInput":
            case "upload":
            case "doodle":
            case "permissionsLearnMore":
            case "permissionSandbox":
            case "agentPickerClosed":
            case "modelPickerClosed":
            case "voiceStop":
            case "voiceCancel":
                Act?.Invoke(window, action);
                break;
            case "back":
                if (bar.Picker != "")
                {
                    ClosePicker(window, bar, true);
                    Update(window, bar);
                }
                else
                {
                    Back(window, bar);
                }
                break;
            case "pin":
                Pin(window, bar);
                break;
            // Only a small page bar whose command has an inline mode toggles it; the event names
            // the old state's opposite.
            case "inlineMode" when bar is { Small: true, Mode: "page", Command.InlineMode: { } inline }:
                bar.Command.InlineMode = !inline;
                Update(window, bar);
                Act?.Invoke(window, inline ? "inlineMode:off" : "inlineMode:on");
                break;
            case "share":
            case "agent":
            case "sidebar":
            case "update":
            case "settings":
            case "pageMore":
            case "commandSettings":
                Act?.Invoke(window, action);
                break;
            // Expanding is only offered after a run has started in the small bar.
            case "expand" when bar.Small && bar.Answered:
                Act?.Invoke(window, "expand");
                break;
        }
    }

    /// <summary>The window gained or lost the keyboard.</summary>
    public void Keyboard(string window, bool on)
    {
        // Only a real change switches the input source and reports it.
        if (bars.TryGetValue(window, out var bar) && bar.Keyboard != on)
        {
            bar.Keyboard = on;
            if (on)
            {
                SwitchInput(bar);
            }
            else
            {
                RestoreInputLater();
            }
            Act?.Invoke(window, on ? "keyboard" : "keyboardLost");
        }
    }

    /// <summary>
    /// Switches to the bar's configured input source, remembering the one to
    /// restore; only once until it has been restored.
    /// </summary>
    private void SwitchInput(Bar bar)
    {
        if (previousInput is not null || bar.InputSource == "")
        {
            return;
        }
        // A restore still pending counts as the source to come back to. A fast hide and show
        // therefore keeps the user's own source rather than the bar's.
        var current = pendingInput ?? host.InputSource();
        if (current == "")
        {
            return;
        }
        // No switch is made when the bar's source is already current, but the original is still
        // remembered so it is restored later.
        if (host.InputSource() != bar.InputSource && !host.SelectInputSource(bar.InputSource))
        {
            log.Warn("smart bar input source switch failed", new Dictionary<string, object>
            {
                ["target"] = bar.InputSource,
            });
            return;
        }
        // Clearing the pending source cancels the restore scheduled by RestoreInputLater, which
        // checks it when it runs.
        pendingInput = null;
        previousInput = current;
        log.Info("smart bar input source switched", new Dictionary<string, object>
        {
            ["from"] = current,
            ["to"] = bar.InputSource,
        });
    }

    /// <summary>Restores the remembered input source on the next turn, unless
    /// a switch took it over meanwhile.</summary>
    private void RestoreInputLater()
    {
        var source = previousInput;
        if (source is null)
        {
            return;
        }
        // previousInput is cleared at once, so the next gain of the keyboard may switch again
        // before the restore has run.
        previousInput = null;
        pendingInput = source;
        host.After(TimeSpan.Zero, () =>
        {
            var pending = pendingInput;
            if (pending is null)
            {
                return;
            }
            pendingInput = null;
            // No switch when the current source already matches.
            if (host.InputSource() != pending)
            {
                var ok = host.SelectInputSource(pending);
                log.Info("smart bar input source restored", new Dictionary<string, object>
                {
                    ["to"] = pending,
                    ["ok"] = ok,
                });
            }
        });
    }

    /// <summary>The window lost activation: an unpinned bar hides.</summary>
    public void Deactivated(string window)
    {
        if (!bars.TryGetValue(window, out var bar))
        {
            return;
        }
        // Any deactivation drops a pending digit reveal.
        digitAsks++;
        // An unpinned bar that is not told to stay hides on deactivation. Otherwise only the digit
        // hints end.
        if (bar.Shown && !bar.Pinned && !bar.Stay)
        {
            Hide(window, bar);
        }
        // The digit hints end with the activation.
        else if (bar.Digits)
        {
            bar.Digits = false;
            Render(window, bar);
        }
    }

    /// <summary>A press outside a shown, unpinned small bar that does not have
    /// the keyboard hides it.
    /// </summary>
    public void Clicked(string window, int x, int y)
    {
        if (!bars.TryGetValue(window, out var bar) || !bar.Small
            || !bar.Shown || bar.Pinned
            || host.HasKeyboard(window)
            || host.Frame(window) is { } frame && Contains(frame, x, y))
        {
            return;
        }
        Hide(window, bar);
    }

    /// <summary>The alert's answer. A late answer to a closed alert is ignored.</summary>
    public void AnswerAlert(string window, string action)
    {
        if (!bars.TryGetValue(window, out var bar) || bar.Alert is null)
        {
            return;
        }
        bar.Alert = null;
        Render(window, bar);
        Act?.Invoke(window, action == "confirm" ? "alert:confirm" : "alert:cancel");
    }

    /// <summary>
    /// Enter starts the sign-in from the gate; Escape dismisses it everywhere but done.
    /// </summary>
    private bool SignInKey(string window, Bar bar, SmartBarSignIn signIn, int vk)
    {
        if (vk == VkEnter && signIn.Phase == "gate")
        {
            SignInAction(window, "start");
            return true;
        }
        if (vk == VkEscape && signIn.Phase != "done")
        {
            SignInAction(window, "dismiss");
            return true;
        }
        return false;
    }

    /// <summary>The sign-in card's buttons.</summary>
    public void SignInAction(string window, string action)
    {
        if (!bars.TryGetValue(window, out var bar) || bar.SignIn is null)
        {
            return;
        }
        if (action == "dismiss")
        {
            bar.SignIn = null;
            Update(window, bar);
        }
        else if (action == "start" && bar.SignIn.Phase == "gate")
        {
            bar.SignIn.Phase = "waiting";
            Update(window, bar);
        }
        Act?.Invoke(window, "signIn:" + action);
    }

    /// <summary>A select question's answer: an item index, or "cancel". An
    /// index out of range, or no question, is ignored.</summary>
    public void AnswerSelect(string window, string answer)
    {
        if (!bars.TryGetValue(window, out var bar)
            || bar.Select is not { } select)
        {
            return;
        }
        // A non-numeric answer such as "cancel" passes; a number must be an item index.
        if (int.TryParse(answer, out var index)
            && (index < 0 || index >= select.Items.Count))
        {
            return;
        }
        bar.Select = null;
        bar.SelectIndex = -1;
        Render(window, bar);
        Act?.Invoke(window, "select:" + answer);
    }

    private void SelectKey(string window, Bar bar, int vk)
    {
        var count = bar.Select!.Items.Count;
        switch (vk)
        {
            case VkEscape:
                AnswerSelect(window, "cancel");
                return;
            case VkEnter:
                if (bar.SelectIndex >= 0)
                {
                    AnswerSelect(window, bar.SelectIndex.ToString(CultureInfo.InvariantCulture));
                }
                return;
            case VkDown:
                // The first Down picks the first item and the first Up the last. After that the
                // highlight stops at the ends instead of wrapping.
                bar.SelectIndex = bar.SelectIndex < 0 ? 0 : Math.Min(bar.SelectIndex + 1, count - 1);
                break;
            case VkUp:
                bar.SelectIndex = bar.SelectIndex < 0 ? count - 1 : Math.Max(bar.SelectIndex - 1, 0);
                break;
        }
        Render(window, bar);
    }

    /// <summary>
    /// A key for the bar. True when the bar consumed it; everything else
    /// stays with the edit control.
    /// </summary>
    public bool Key(string window, int vk, bool ctrl, bool shift, bool alt, bool repeat, Func<bool, bool> caretOnEdgeLine = null)
    {
        var bar = Get(window);
        // While quitting, every key but a lone modifier is eaten: Control+Q confirms, anything
        // else disarms.
        if (bar.Quitting && !IsModifier(vk))
        {
            if (ctrl && vk == 0x51) // Control+Q again confirms quitting.
            {
                bar.Quitting = false;
                Render(window, bar);
                Act?.Invoke(window, "quit");
            }
            else
            {
                CancelQuit(window, bar);
            }
            return true;
        }
        // The input method takes Enter/Escape/up/down while composing.
        if (bar.Composing && vk is VkEnter or VkEscape or VkUp or VkDown)
        {
            return false;
        }
        // Enter confirms an alert whatever modifiers are held; Escape cancels it only without
        // Control or Alt.
        if (bar.Alert is not null && (vk == VkEnter || vk == VkEscape && !ctrl && !alt))
        {
            AnswerAlert(window, vk == VkEnter ? "confirm" : "cancel");
            return true;
        }
        if (bar.SignIn is { } signIn && !ctrl && !alt && SignInKey(window, bar, signIn, vk))
        {
            return true;
        }
        if (bar.Select is not null && !ctrl && !alt && vk is VkEnter or VkUp or VkDown or VkEscape)
        {
            SelectKey(window, bar, vk);
            return true;
        }
        if (bar.Options is not null)
        {
            // While the form is open the bar handles only its keys. Any other key, and every key
            // while composing, stays with the field.
            return !bar.Composing && OptionsKey(window, bar, vk, ctrl, shift, alt);
        }
        if (bar.ActionsRow is not null)
        {
            // An open panel takes every key; what it does not handle goes to the field, not to the
            // bar's keys below.
            return RowActionsKey(window, bar, vk, ctrl, shift, alt);
        }
        // A page's own search input takes its keys first.
        if (MiniAppSearching(bar) && !bar.Composing
            && MiniAppSearchKey(window, bar, vk, ctrl, shift, alt, repeat) is { } claimed)
        {
            return claimed;
        }
        // A side panel's chord wins over anything below, unless it is one of
        // the bar's own shortcuts.
        if (!bar.Composing && bar.Mode == "chat" && OwnKey(bar, vk, ctrl, shift, alt) == null
            && SidePanelKey(vk, ctrl, shift, alt) is { } sidePanel)
        {
            // A held key fires the side panel once.
            if (!repeat)
            {
                Act?.Invoke(window, "sidePanel:" + sidePanel);
            }
            return true;
        }
        // From here on, earlier handlers win: history, then suggestions, then prompts, then an
        // answer's results.
        if (!bar.Composing && !alt && !shift
            && HistoryKey(window, bar, vk, ctrl, caretOnEdgeLine) is { } history)
        {
            return history;
        }
        if (!bar.Composing && !alt && !shift && SuggestionKey(window, bar, vk, ctrl) is { } suggestion)
        {
            return suggestion;
        }
        // The prompt list's keys, while the field is empty.
        if (!bar.Composing && !alt && bar.Text == "" && Prompting(bar)
            && PromptKey(window, bar, vk, ctrl, shift) is { } prompt)
        {
            return prompt;
        }
        if (!bar.Composing && ShowsResults(bar) && ResultKey(window, bar, vk, ctrl, shift, alt))
        {
            return true;
        }
        // Up, Down, Tab and Control+1-9 work on rows only when there are rows to move through.
        var searching = Searches(bar) && bar.Rows.Count > 0;
        // Control+Enter sends what is typed even with rows above it.
        if (!bar.Composing && vk == VkEnter && ctrl && !shift && !alt && TypedMatches(bar))
        {
            SendInput(window, bar, false, "shortcut");
            return true;
        }
        // Alt+Enter and Control+Shift+Enter run the row's matching action.
        if (!bar.Composing && vk == VkEnter && (alt || ctrl && shift) && RowKeys(window, bar, ctrl, shift, alt))
        {
            return true;
        }
        // Control+K (Control+Shift+K with vim) opens the selected row's actions.
        if (!bar.Composing && vk == 0x4B && ctrl && !alt && (shift || !bar.Vim) && ActionRow(bar) is not null)
        {
            OpenRowActions(window, bar, bar.Selected);
            return true;
        }
        switch (vk)
        {
            case VkEnter:
                // Shift+Enter, and Alt+Enter that no row action took, go to the field.
                if (shift || alt && !ctrl)
                {
                    return false;
                }
                Enter(window, bar, ctrl);
                return true;
            case VkEscape:
                Escape(window, bar);
                return true;
            case VkUp:
                if (searching && !ctrl && !alt)
                {
                    Move(window, bar, -1);
                    return true;
                }
                break;
            case VkDown:
                if (searching && !ctrl && !alt)
                {
                    Move(window, bar, 1);
                    return true;
                }
                break;
            case VkTab:
                // An open picker always keeps Tab.
                if (bar.Picker != "")
                {
                    if (searching && !ctrl && !alt)
                    {
                        ChooseRow(window, bar, "tab");
                    }
                    return true;
                }
                if (searching && !ctrl && !alt)
                {
                    ChooseRow(window, bar, "tab");
                    return true;
                }
                break;
            case VkBack:
                // Shift+Backspace drops the last context chip; Control+Shift+Backspace drops them
                // all, even in a non-empty field.
                if (shift && !alt && !bar.Composing && bar.Mode != "page"
                    && (ctrl || bar.Contexts.Count > 0))
                {
                    if (ctrl)
                    {
                        bar.Contexts.Clear();
                    }
                    else
                    {
                        bar.Contexts.RemoveAt(bar.Contexts.Count - 1);
                    }
                    Update(window, bar);
                    return true;
                }
                if (bar.Text == "" && !alt && !bar.Composing && bar.Picker != "")
                {
                    // Backspace on the empty query closes the picker.
                    ClosePicker(window, bar, true);
                    Update(window, bar);
                    return true;
                }
                // Backspace in an empty field first drops the last chip, and only when none is
                // left clears the command.
                if (bar.Text == "" && !alt && !bar.Composing && bar.Mode != "page"
                    && bar.Contexts.Count > 0)
                {
                    bar.Contexts.RemoveAt(bar.Contexts.Count - 1);
                    Update(window, bar);
                    return true;
                }
                if (bar.Text == "" && !alt && !bar.Composing
                    && bar.Mode == "search" && bar.Command is not null)
                {
                    ClearCommand(window, bar);
                    return true;
                }
                break;
        }
        // The configurable shortcuts come after the built-in keys above.
        switch (OwnKey(bar, vk, ctrl, shift, alt))
        {
            case "clear":
                Act?.Invoke(window, "clear");
                Reset(window, bar);
                return true;
            case "pin":
                Pin(window, bar);
                return true;
            case "settings":
                Act?.Invoke(window, "settings");
                return true;
        }
        // The keys below all need Control without Alt.
        if (!ctrl || alt)
        {
            return false;
        }
        switch (vk)
        {
            case >= '1' and <= '9' when searching:
                // Control+3 chooses the third row (index 2). A digit past the rows is still eaten.
                var number = vk - '1';
                if (number < bar.Rows.Count)
                {
                    bar.Selected = number;
                    Render(window, bar);
                    ChooseRow(window, bar, "enter");
                }
                return true;
            case 0x4A when bar.Vim && searching:
                Move(window, bar, 1);
                return true;
            case 0x4B when bar.Vim && searching:
                Move(window, bar, -1);
                return true;
            case 0x4E:
                Act?.Invoke(window, "newChat");
                Reset(window, bar);
                return true;
            case 0x57:
                Act?.Invoke(window, "closeNewChat");
                Reset(window, bar);
                Hide(window, bar);
                return true;
            // Live screen only where the actions row shows: in chat or a search showing its row.
            case 0x4C when (bar.Mode == "chat" || SearchRow(bar)) && bar.Actions.LiveScreen is not null:
                Act?.Invoke(window, "liveScreen");
                return true;
            case 0x51:
                AskQuit(window, bar);
                return true;
        }
        return false;
    }

    private void AskQuit(string window, Bar bar)
    {
        bar.Quitting = true;
        var ask = ++quitAsks;
        Render(window, bar);
        host.After(QuitConfirmTime, () =>
        {
            // Only the newest ask's timer disarms, and only if quitting was not already confirmed
            // or cancelled.
            if (ask == quitAsks && bar.Quitting)
            {
                CancelQuit(window, bar);
            }
        });
    }

    /// <summary>
    /// Control held alone reveals the digit hints after a short delay; any
    /// other state hides them.
    /// </summary>
    public void Modifiers(string window, bool ctrlAlone)
    {
        if (!bars.TryGetValue(window, out var bar))
        {
            return;
        }
        var ask = ++digitAsks;
        host.After(DigitsDelay, () =>
        {
            // Only the newest modifier change counts, and a render only happens when the hint
            // state would change.
            if (ask != digitAsks || bar.Digits == (ctrlAlone && bar.Shown))
            {
                return;
            }
            // A hidden bar never shows digit hints.
            bar.Digits = ctrlAlone && bar.Shown;
            Render(window, bar);
        });
    }

    /// <summary>Runs one of the first two actions of the action row, when the
    /// row shows its actions.</summary>
    public void RowActionAt(string window, int action)
    {
        var bar = Get(window);
        // Only the first two actions, and only on a row that shows its actions.
        if (ActionRow(bar) is { ShowActions: true } row
            && row.Actions is { } actions
            && action >= 0
            && action < Math.Min(2, actions.Count))
        {
            RunRowAction(window, bar, row.Id, actions[action]);
        }
    }

    /// <summary>Cancels a pending quit confirmation.</summary>
    public void CancelQuit(string window)
    {
        if (bars.TryGetValue(window, out var bar) && bar.Quitting)
        {
            CancelQuit(window, bar);
        }
    }

    private void CancelQuit(string window, Bar bar)
    {
        bar.Quitting = false;
        Render(window, bar);
    }

    /// <summary>Modifier-only keys neither confirm nor cancel quitting.</summary>
    private static bool IsModifier(int vk) => vk is >= 160 and <= 165 or 16 or 17 or 18 or 20 or 91 or 92;

    /// <summary>The own key a chord runs, if any (exact modifier set).</summary>
    private static string OwnKey(Bar bar, int vk, bool ctrl, bool shift, bool alt)
    {
        var mods = (ctrl ? 2u : 0) | (alt ? 1u : 0) | (shift ? 4u : 0);
        // With no match the default pair's key is null, and that is what the method returns.
        return bar.Keys.FirstOrDefault(k => (int)k.Value.Key == vk && k.Value.Mods == mods).Key;
    }

    /// <summary>
    /// Side-panel chords: Control+Shift+G changes, Control+P files,
    /// Control+` terminal, Control+Shift+S side chat.
    /// </summary>
    public static string SidePanelKey(int vk, bool ctrl, bool shift, bool alt)
    {
        switch (vk)
        {
            case 0x47 when ctrl && shift && !alt:
                return "changes";
            case 0x50 when ctrl && !shift && !alt:
                return "files";
            case 0xC0 when ctrl && !shift && !alt:
                return "terminal";
            case 0x53 when ctrl && shift && !alt:
                return "side_chat";
        }
        return null;
    }

    private void Enter(string window, Bar bar, bool steer)
    {
        // The order matters: a calculator answer copies, dictation stops, rows choose, an open
        // picker does nothing, and only then is the text sent.
        if (Calculating(bar) && bar.Calculator is not null)
        {
            CopyAnswer(window, bar);
            return;
        }
        if (bar.Actions?.Dictation is not null && bar.Mode != "page")
        {
            Act?.Invoke(window, "voiceStop");
            return;
        }
        if (Searches(bar) && bar.Rows.Count > 0)
        {
            ChooseRow(window, bar, "enter");
            return;
        }
        if (bar.Picker != "")
        {
            // A picker without rows has nothing to choose.
            return;
        }
        SendInput(window, bar, steer);
    }

    public void SendButton(string window)
    {
        var bar = Get(window);
        // On a search with rows the button only sends in chat; Enter would choose a row there
        // instead.
        if (SendsInput(bar) && (bar.Mode == "chat" || !Searches(bar) || bar.Rows.Count == 0))
        {
            SendInput(window, bar, false);
        }
    }

    /// <summary>
    /// The "Send to AI" button: sends what is typed even with rows above it.
    /// </summary>
    public void SendToAi(string window)
    {
        var bar = Get(window);
        if (TypedMatches(bar))
        {
            SendInput(window, bar, false, "button");
        }
    }

    public void SidePanelInset(string window, double inset)
    {
        var bar = Get(window);
        inset = Math.Max(0, Math.Round(inset));
        // Insets are rounded, and a change under 1 is ignored.
        if (Math.Abs(inset - bar.SidePanelInset) < 1)
        {
            return;
        }
        bar.SidePanelInset = inset;
        SidePanelInsetChanged?.Invoke(window, inset);
    }

    /// <summary>Whether Send does something with the text.</summary>
    private static bool SendsInput(Bar bar) => bar.Mode != "page" && bar.Picker == "" && bar.Text.Trim() != "";

    /// <summary>Whether typed text stands over a plain search's rows.</summary>
    private static bool TypedMatches(Bar bar) => !bar.Small && Searching(bar)
        && bar.Trigger == "" && SendsInput(bar) && bar.Rows.Count > 0;

    /// <summary>Copies the calculator's answer; ignored without one.</summary>
    public void CopyAnswer(string window)
    {
        var bar = Get(window);
        if (Calculating(bar) && bar.Calculator is not null)
        {
            CopyAnswer(window, bar);
        }
    }

    private void CopyAnswer(string window, Bar bar)
    {
        Act?.Invoke(window, "copyAnswer");
        Typed(bar, "");
        // Copying clears the field; the bar then searches again from empty.
        host.SetText(window, "");
        if (Searching(bar))
        {
            Search(window, bar, true);
        }
        Update(window, bar);
    }

    /// <summary>
    /// A tab's title with the window's trailing " - Browser" part cut away:
    /// the cut is the last " - " at or before where the tab title and the
    /// window title stop sharing a prefix.
    /// </summary>
    public static string TabTitle(string tab, string window)
    {
        tab = tab.Trim();
        var shared = 0;
        while (shared < tab.Length && shared < window.Length && tab[shared] == window[shared])
        {
            shared++;
        }
        // A tab that is a prefix of the window title, or empty, comes back as it is. An empty
        // window title leaves the tab uncut, since only a split past 0 is taken.
        if (shared >= tab.Length)
        {
            return tab;
        }
        // A " - " may start at or before the first difference, which the +2 allows for. Example:
        // tab "News - Browser", window "News": shared 4, the separator at 4 gives "News". Tab "A -
        // B - Browser", window "A - B" gives "A - B".
        var split = tab.LastIndexOf(" - ", Math.Min(shared + 2, tab.Length - 1), StringComparison.Ordinal);
        return split > 0 ? tab[..split].Trim() : tab;
    }

    /// <summary>Whether the text may be a calculation worth asking about: of
    /// a fitting length, and holding a digit, a currency symbol or a date or
    /// time word.</summary>
    public static bool MayCalculate(string text)
    {
        var length = new StringInfo(text).LengthInTextElements;
        // "12" passes on length and its digits; "x" is too short; 121 elements are too long.
        if (length is < MinCalculation or > MaxCalculation)
        {
            return false;
        }
        return text.Any(char.IsDigit)
            || text.IndexOfAny(CurrencySymbols.ToCharArray()) >= 0
            || CalculationWords.IsMatch(text);
    }

    private void SendInput(string window, Bar bar, bool steer, string via = null)
    {
        // A command may be sent with an empty field; plain text must hold something besides
        // whitespace.
        if (bar.Mode == "page" || bar.Text.Trim() == "" && bar.Command is null)
        {
            return;
        }
        EndTrigger(bar);
        var text = bar.Text;
        // Side questions are taken in chat, and in search outside a command, and go out through
        // SideQuestion instead of Send.
        if ((bar.Mode == "chat" || bar.Command is null) && IsSideQuestion(text))
        {
            Sent(bar, text);
            SideQuestion?.Invoke(window, text);
            Update(window, bar);
            return;
        }
        // A background command runs from search without leaving it: the
        // field clears and the bar stays on search.
        if (bar.Command is { Background: true } && bar.Mode == "search")
        {
            Sent(bar, text);
            Send?.Invoke(window, text, bar.Command!.Key, false, [], null);
            bar.Text = "";
            host.SetText(window, "");
            Update(window, bar);
            return;
        }
        if (bar.Account is { SignedOut: true })
        {
            // Signed out: the sign-in card opens instead, once.
            if (bar.SignIn is null)
            {
                bar.SignIn = new()
                {
                    Phase = "gate",
                    Expired = bar.Account.Expired,
                    Email = bar.Account.Email,
                    Request = text.Trim(),
                };
                Update(window, bar);
                Act?.Invoke(window, "signIn:gate");
            }
            return;
        }
        Sent(bar, text);
        // Steer is only passed on while a run is going. Contexts go out in chip order, then the
        // chips clear.
        Send?.Invoke(window, text, bar.Command?.Key, steer && bar.Running, [.. bar.Contexts.Select(c => c.Id)], via);
        bar.Contexts = [];
        bar.Results = [];
        bar.Text = "";
        host.SetText(window, "");
        // The bar switches to chat and shows running before the host confirms.
        bar.Mode = "chat";
        bar.Running = true;
        bar.Rows = [];
        Update(window, bar);
    }

    /// <summary>Whether the text starts with the side-question command.</summary>
    public static bool IsSideQuestion(string text)
    {
        var trimmed = text.Trim();
        return trimmed.StartsWith(SideQuestionCommand, StringComparison.OrdinalIgnoreCase)
            && (trimmed.Length == SideQuestionCommand.Length
                || char.IsWhiteSpace(trimmed[SideQuestionCommand.Length]));
    }

    private void Escape(string window, Bar bar)
    {
        // Escape unwinds one thing at a time: run, dictation, page, picker, command, trigger, loop
        // wait, and only then hides.
        if (bar.Running)
        {
            Act?.Invoke(window, "cancel");
            bar.Running = false;
            Render(window, bar);
            return;
        }
        // Escape while dictating cancels the dictation.
        if (bar.Actions?.Dictation is not null && bar.Mode != "page")
        {
            Act?.Invoke(window, "voiceCancel");
            return;
        }
        if (bar.Mode == "page")
        {
            Back(window, bar);
            return;
        }
        if (bar.Picker != "")
        {
            ClosePicker(window, bar, true);
            Update(window, bar);
            return;
        }
        if (bar.Command is not null && bar.Mode == "search")
        {
            bar.Text = "";
            host.SetText(window, "");
            ClearCommand(window, bar);
            return;
        }
        if (bar.Trigger != "")
        {
            EndTrigger(bar);
            bar.Text = "";
            host.SetText(window, "");
            bar.Rows = [];
            if (Searching(bar) && bar.Layout == "full")
            {
                Search(window, bar, true);
            }
            Update(window, bar);
            return;
        }
        if (bar.LoopWait && bar.Mode == "chat")
        {
            bar.LoopWait = false;
            Act?.Invoke(window, "stopLoop");
            return;
        }
        Hide(window, bar);
    }

    /// <summary>Whether a search bar shows its row of actions: no picker, and
    /// something beyond a bare input-only field.</summary>
    private static bool SearchRow(Bar bar) => bar.Mode == "search" && bar.Picker == ""
        && (bar.Layout != "input_only" || bar.Text != "" || bar.Command is not null);

    private void ClearCommand(string window, Bar bar)
    {
        bar.Command = null;
        Act?.Invoke(window, "commandCleared");
        if (bar.Shown && Searching(bar))
        {
            if (bar.Text != "" || bar.Layout == "full")
            {
                Search(window, bar, true);
            }
        }
        Update(window, bar);
    }

    private void Back(string window, Bar bar)
    {
        // "back" is always reported. A page that can go back itself keeps its mode.
        Act?.Invoke(window, "back");
        if (bar.MiniApp is { CanGoBack: true })
        {
            // A page that can go back handles it itself.
            return;
        }
        bar.Mode = "search";
        EndTrigger(bar);
        bar.Rows = [];
        if (bar.Shown && bar.Layout == "full")
        {
            Search(window, bar, true);
        }
        Update(window, bar);
    }

    private void Tasks(string window, Bar bar)
    {
        // Toggles the tasks symbol in the field, restoring the text it replaced.
        if (bar.Mode == "page" || TasksCharacter(bar) is not { Length: > 0 } target)
        {
            return;
        }
        string text;
        // Example: with "foo" typed and ">" as the tasks symbol, the button shows ">"; pressed
        // again it restores "foo".
        if (bar.Text == target)
        {
            text = bar.BeforeTasks;
        }
        else
        {
            bar.BeforeTasks = bar.Text;
            text = target;
        }
        Typed(bar, text);
        host.SetText(window, text);
        if (!Retrigger(window, bar, true) && Searching(bar))
        {
            Search(window, bar, true);
        }
        Update(window, bar);
    }

    private static string TasksCharacter(Bar bar) => Symbol(bar.Triggers.State);

    /// <summary>First user-perceived character.</summary>
    private static string Symbol(string value) =>
        string.IsNullOrEmpty(value) ? "" : StringInfo.GetNextTextElement(value);

    /// <summary>
    /// The configured symbol for a trigger mode.
    /// </summary>
    private static string ModeSymbol(Bar bar, string mode) => Symbol(mode switch
    {
        "state" => bar.Triggers.State,
        "context" => bar.Triggers.Context,
        "command" => bar.Triggers.Command,
        "skills" => bar.Triggers.Skills,
        "inner" => bar.Triggers.Inner,
        _ => "",
    });

    /// <summary>
    /// Clears text, contexts and mode but keeps the window's position.
    /// </summary>
    private void Reset(string window, Bar bar)
    {
        ClearMiniApp(bar);
        bar.Mode = "search";
        bar.Running = false;
        bar.Command = null;
        bar.Contexts = [];
        EndTrigger(bar);
        bar.Rows = [];
        if (bar.Text != "")
        {
            bar.Text = "";
            host.SetText(window, "");
        }
        if (bar.Shown && bar.Layout == "full")
        {
            Search(window, bar, true);
        }
        Update(window, bar);
    }

    private void Pin(string window, Bar bar)
    {
        bar.Pinned = !bar.Pinned;
        Act?.Invoke(window, bar.Pinned ? "pin" : "unpin");
        Render(window, bar);
    }

    private void Hide(string window, Bar bar)
    {
        // "hidden" goes out only for a bar that was actually shown.
        var fired = bar.Shown || host.Shown(window);
        if (bar.Small && bar.Shown)
        {
            host.WatchClicks(window, false);
            host.WatchEscape(window, false);
            // A small bar remembers its frame so the next show without an anchor returns there.
            bar.Left = host.Frame(window);
        }
        bar.Shown = false;
        bar.Composing = false;
        bar.Quitting = false;
        bar.EmptyOrder = null;
        bar.Digits = false;
        bar.Previewing = "";
        bar.Preview = null;
        // An open alert or select is answered as cancelled, so the host is not left waiting.
        if (bar.Alert is not null)
        {
            bar.Alert = null;
            Act?.Invoke(window, "alert:cancel");
        }
        if (bar.Select is not null)
        {
            bar.Select = null;
            Act?.Invoke(window, "select:cancel");
        }
        // Hiding dismisses a sign-in card still at its gate.
        if (bar.SignIn is { Phase: "gate" })
        {
            bar.SignIn = null;
            Act?.Invoke(window, "signIn:dismiss");
        }
        CloseRowActions(bar);
        if (bar.Keyboard)
        {
            RestoreInputLater();
        }
        bar.Keyboard = false;
        host.Hide(window);
        if (fired)
        {
            Act?.Invoke(window, "hidden");
        }
    }

    private void Move(string window, Bar bar, int by)
    {
        var count = bar.Rows.Count;
        // Wraps both ways: with 3 rows, -1 from 0 gives 2. Callers only call this with rows; an
        // empty list would divide by zero.
        bar.Selected = ((bar.Selected + by) % count + count) % count;
        Render(window, bar);
    }

    /// <param name="how">The gesture: "enter" or "tab".</param>
    private void ChooseRow(string window, Bar bar, string how)
    {
        // The selection may point past rows that have since shrunk; then nothing is chosen.
        if (bar.Selected < bar.Rows.Count)
        {
            // Tab completes rather than sends, and a trigger's pick is part of the text, so
            // neither counts for history.
            if (how != "tab" && bar.Trigger == "")
            {
                // Choosing a row outside a trigger counts as a send for history.
                Sent(bar, bar.Text);
            }
            Choose?.Invoke(window, bar.Rows[bar.Selected].Id, bar.Text, how, bar.Trigger,
                bar.Trigger != "" ? bar.TriggerStart : -1, [.. bar.Contexts.Select(c => c.Id)]);
        }
    }

    /// <summary>
    /// Records a sent text in the history and ends any history walk.
    /// </summary>
    private static void Sent(Bar bar, string text)
    {
        bar.History = InputHistory.Append(text, bar.History);
        bar.Walk = null;
    }

    /// <summary>
    /// Up/Down (or Control+K/J with vim) walking the sent texts. Null leaves
    /// the key to the rest; false leaves it to the field to move the caret.
    /// </summary>
    private bool? HistoryKey(string window, Bar bar, int vk, bool ctrl, Func<bool, bool> caretOnEdgeLine)
    {
        // Arrows need no Control; with vim, Control+J and Control+K walk too.
        var arrows = (vk == VkUp || vk == VkDown) && !ctrl;
        var vim = ctrl && bar.Vim && vk is 0x4A or 0x4B;
        if (!arrows && !vim
            || bar.Mode == "page"
            || bar.Trigger != "")
        {
            return null;
        }
        var back = vk == VkUp || vk == 0x4B;
        var prompting = Prompting(bar);
        var searches = Searches(bar) && bar.Rows.Count > 0;
        var suggested = FocusedSuggestion(bar);
        // History starts only at the top of what is listed: the first suggestion, no chip focused,
        // or the first row. A collapsed bar counts as at the top.
        var atStart = suggested >= 0 ? suggested == 0 : !FocusesSuggestions(bar)
            && (!IsExpanded(bar) || (prompting
                ? bar.Prompt < 0
                : !searches || !(bar.Selected > 0)));
        // Vim chords always count as on the edge line. Arrows ask the field whether the caret sits
        // on its first or last line.
        var atLine = !arrows || caretOnEdgeLine is null || caretOnEdgeLine(back);
        var step = InputHistory.Walk(back, bar.History, bar.Walk, bar.Text, searches || prompting, atStart, atLine);
        if (step is null)
        {
            return null;
        }
        if (step.MoveCaret)
        {
            // The caret still has lines to move through, so the key goes to the field.
            return false;
        }
        bar.Walk = step.Position;
        Typed(bar, step.Text);
        host.SetText(window, step.Text);
        if (!Retrigger(window, bar, true) && Searching(bar))
        {
            Search(window, bar, true);
        }
        Update(window, bar);
        return true;
    }

    /// <summary>Sets the field text; the first character typed over the prompt
    /// list holds it while its results are on their way.</summary>
    private static void Typed(Bar bar, string text)
    {
        // The first character over the prompt list holds the view and clears the rows until the
        // typed query answers.
        if (bar.Text == "" && text != "" && Prompting(bar))
        {
            bar.Held = true;
            bar.Rows = [];
            bar.Selected = 0;
        }
        bar.Text = text;
        bar.Prompt = -1;
        bar.Suggested = null;
    }

    /// <summary>Puts a prompt into the field and searches it. An invalid index
    /// is ignored.</summary>
    private void UsePrompt(string window, Bar bar, int index)
    {
        if (bar.Group >= bar.Groups.Count || bar.Groups[bar.Group].Prompts is not { } prompts
            || index < 0 || index >= prompts.Count)
        {
            return;
        }
        var text = prompts[index];
        Typed(bar, text);
        host.SetText(window, text);
        Search(window, bar, true);
        Update(window, bar);
    }

    /// <summary>
    /// The prompt list's keys: Left/Right change the group, Up/Down (with vim
    /// also Control+K/J) the chip, Enter uses it, Tab and Control+1-9 are held.
    /// Null defers to the bar's ordinary keys.
    /// </summary>
    private bool? PromptKey(string window, Bar bar, int vk, bool ctrl, bool shift)
    {
        // No groups or no prompts make count 0, so Down leaves the chip at -1.
        var count = bar.Group < bar.Groups.Count ? bar.Groups[bar.Group].Prompts?.Count ?? 0 : 0;
        switch (vk)
        {
            case VkLeft or VkRight when !ctrl && !shift:
                var groups = bar.Groups.Count;
                if (groups == 0)
                {
                    return true;
                }
                // Left and Right wrap through the groups: Left from the first group goes to the
                // last.
                bar.Group = ((bar.Group + (vk == VkRight ? 1 : -1)) % groups + groups) % groups;
                bar.Prompt = -1;
                Render(window, bar);
                return true;
            case VkDown when !ctrl:
            case 0x4A when ctrl && bar.Vim:
                // Down from -1 focuses the first chip and stops at the last.
                bar.Prompt = Math.Min(bar.Prompt + 1, count - 1);
                Render(window, bar);
                return true;
            case VkUp when !ctrl:
            case 0x4B when ctrl && bar.Vim:
                // Up stops at -1, back in the field.
                bar.Prompt = Math.Max(bar.Prompt - 1, -1);
                Render(window, bar);
                return true;
            case VkEnter when !ctrl && !shift:
                UsePrompt(window, bar, bar.Prompt);
                return true;
            case >= '1' and <= '9' when ctrl:
            // Tab and Control+1-9 do nothing over the prompt list but are eaten.
            case VkTab:
                return true;
        }
        return null;
    }

    /// <summary>
    /// Adds a suggestion; one still loading is not asked for again.
    /// </summary>
    public void AddSuggestion(string window, string id)
    {
        if (bars.TryGetValue(window, out var bar) && ShowsSuggestions(bar)
            && bar.Suggestions.FirstOrDefault(s => s.Id == id) is { Loading: false })
        {
            Act?.Invoke(window, "suggestion:" + id);
        }
    }

    /// <summary>
    /// Takes a new suggestion list; a focused suggestion that is gone moves
    /// the focus to the one now at its place.
    /// </summary>
    private static void Suggest(Bar bar, List<SmartBarSuggestion> suggestions)
    {
        var was = bar.Suggested;
        var at = was is null ? -1 : bar.Suggestions.FindIndex(s => s.Id == was);
        bar.Suggestions = [.. suggestions.Where(s => s.Id != "")];
        bar.SuggestionsSerial++;
        // A focused suggestion that is gone passes the focus to the one at its old index, clamped.
        // Index 2 in a new list of 2 gives index 1.
        if (was is { } kept && bar.Suggestions.All(s => s.Id != kept))
        {
            bar.Suggested = at >= 0 && bar.Suggestions.Count > 0
                ? bar.Suggestions[Math.Min(at, bar.Suggestions.Count - 1)].Id
                : null;
        }
    }

    /// <summary>
    /// The suggestions' keys: Tab or Enter adds the focused one, Up/Down move
    /// between the suggestions and the rows or prompts. Null defers to the
    /// bar's own keys.
    /// </summary>
    private bool? SuggestionKey(string window, Bar bar, int vk, bool ctrl)
    {
        if (!FocusesSuggestions(bar))
        {
            return null;
        }
        var at = FocusedSuggestion(bar);
        if (at >= 0 && !ctrl && (vk == VkTab || vk == VkEnter))
        {
            AddSuggestion(window, bar.Suggestions[at].Id);
            return true;
        }
        var up = vk == VkUp && !ctrl || vk == 0x4B && ctrl && bar.Vim;
        var down = vk == VkDown && !ctrl || vk == 0x4A && ctrl && bar.Vim;
        if (!up && !down)
        {
            return null;
        }
        var prompting = Prompting(bar);
        var rows = prompting ? 0 : bar.Rows.Count;
        var count = bar.Suggestions.Count;
        if (at >= 0)
        {
            var moved = at + (up ? -1 : 1);
            if (moved >= 0 && moved < count)
            {
                bar.Suggested = bar.Suggestions[moved].Id;
            }
            else if (up)
            {
                // Up past the first suggestion goes to the last row, but over prompts or with no
                // rows it stays.
                if (prompting || rows == 0)
                {
                    return true;
                }
                bar.Suggested = null;
                bar.Selected = rows - 1;
            }
            else
            {
                bar.Suggested = null;
                if (prompting)
                {
                    bar.Prompt = 0;
                }
                else
                {
                    bar.Selected = 0;
                }
            }
            Render(window, bar);
            return true;
        }
        if (prompting)
        {
            // From the prompts only Up on the first chip, or with none focused, enters the
            // suggestions.
            if (!up || bar.Prompt > 0)
            {
                return null;
            }
            bar.Prompt = -1;
            bar.Suggested = bar.Suggestions[^1].Id;
        }
        else
        {
            // From the rows only Up on the first row enters the last suggestion, and Down on the
            // last row the first one.
            if (rows > 0 && (up ? bar.Selected > 0 : bar.Selected < rows - 1))
            {
                return null;
            }
            bar.Suggested = up ? bar.Suggestions[^1].Id : bar.Suggestions[0].Id;
        }
        Render(window, bar);
        return true;
    }

    /// <summary>Whether the suggestions show: a plain, expanded search with an
    /// empty (or held) field and no trigger.</summary>
    private static bool ShowsSuggestions(Bar bar) => bar.Suggestions.Count > 0
        && Searching(bar) && bar.Trigger == "" && IsExpanded(bar)
        && (bar.Text == "" || bar.Held);

    /// <summary>
    /// Whether the suggestions take keyboard focus: shown, with an empty field
    /// in the full layout.
    /// </summary>
    private static bool FocusesSuggestions(Bar bar) => ShowsSuggestions(bar)
        && bar.Text == "" && bar.Layout == "full";

    /// <summary>The focused suggestion's index, or -1.</summary>
    private static int FocusedSuggestion(Bar bar)
    {
        if (bar.Suggested is not { } id || !FocusesSuggestions(bar))
        {
            return -1;
        }
        return bar.Suggestions.FindIndex(s => s.Id == id);
    }

    /// <summary>Whether the prompt list stands in the results area.</summary>
    private static bool Prompting(Bar bar) => Searching(bar) && bar.Trigger == "" && IsExpanded(bar)
        && (bar.Text == "" || bar.Held) && bar.EmptyView == "recommended"
        && (bar.Groups.Count > 0 || bar.PromptsLoading || bar.PromptsRead);

    /// <summary>
    /// Queries the current text. 'atOnce' sends the query now; otherwise a query
    /// within the quiet time of the last one waits for the settle delay and
    /// goes only if no newer query replaced it.
    /// </summary>
    private void Search(string window, Bar bar, bool atOnce)
    {
        // Every call takes a new serial, so a reply or a deferred query from an earlier call no
        // longer matches bar.Serial and is dropped.
        var serial = ++bar.Serial;
        // Only an empty plain search records its serial here, so Results can tell the recommended
        // list's reply from a typed query's reply.
        bar.EmptySerial = bar.Text == "" && KeepsEmptyList(bar) ? serial : -1;
        var now = this.now();
        // The gate compares with the previous query's time, not the previous keystroke. With
        // keystrokes at 0, 100, 250 and 500 ms, the first goes at once. The next two wait the 30
        // ms settle because they come 100 and 150 ms after the last query. The one at 500 ms goes
        // at once (250 ms).
        var immediate = atOnce || bar.Typed is not { } notBefore || now - notBefore >= Quiet;
        // Stamped on every call, immediate or not, so a steady stream of typing keeps deferring.
        bar.Typed = now;
        var keyword = bar.Trigger != "" ? Keyword(bar) : bar.Text;
        // Too long a keyword is not sent: the rows clear instead.
        if (keyword.Length > MaxQuery)
        {
            // The serial was already bumped, so a reply still on its way for the previous text is
            // dropped as well.
            bar.Rows = [];
            bar.Held = false;
            return;
        }
        if (immediate)
        {
            Query?.Invoke(window, bar.Text, serial, bar.Trigger, Keyword(bar), bar.Command?.Key ?? "", [.. QueriedContexts(bar)]);
            return;
        }
        // The deferred query reads the text, trigger and command as they are when it fires, and
        // only if this serial is still the newest and the bar still searches.
        host.After(Settle, () =>
        {
            // ReferenceEquals rejects a Bar that was forgotten and recreated under the same window
            // id in the meantime.
            if (bars.TryGetValue(window, out var live) && ReferenceEquals(live, bar)
                && live.Serial == serial && Searches(live))
            {
                Query?.Invoke(window, live.Text, serial, live.Trigger, Keyword(live), live.Command?.Key ?? "", [.. QueriedContexts(live)]);
            }
        });
    }

    private static List<string> QueriedContexts(Bar bar)
    {
        // Side effect: remembers the context ids sent, newline-joined, so Update can tell when the
        // chips changed since the last query.
        var ids = bar.Contexts.Select(c => c.Id).ToList();
        bar.Queried = string.Join("\n", ids);
        return ids;
    }

    /// <summary>Re-reads the trigger in the text after a change and searches
    /// its list.</summary>
    /// <returns>Whether a picker or trigger handled the text.</returns>
    private bool Retrigger(string window, Bar bar, bool atOnce)
    {
        // An open picker searches its whole text as the keyword and never looks for trigger
        // symbols.
        if (bar.Picker != "")
        {
            bar.Selected = 0;
            Search(window, bar, atOnce);
            return true;
        }
        // While a run is going only the tasks symbol opens a list.
        var match = (bar.Mode is "search" or "chat") ? FindTrigger(bar, bar.Running) : null;
        if (match is not { } found)
        {
            EndTrigger(bar);
            return false;
        }
        var (mode, start, word, empty) = found;
        bar.Held = false;
        if (empty)
        {
            EndTrigger(bar);
            bar.Rows = [];
            bar.Selected = 0;
            // The serial bump makes a reply still on its way for the ended trigger stale.
            bar.Serial++;
            return true;
        }
        // Only a change of mode clears the rows and searches at once; typing more of the same word
        // takes the quiet-time gate.
        var changed = bar.Trigger != mode;
        if (changed)
        {
            bar.Rows = [];
            bar.Selected = 0;
        }
        bar.Trigger = mode;
        bar.TriggerStart = start;
        // The end covers symbol and word in UTF-16 units. A one-char symbol at 3 with word "ab"
        // gives TriggerEnd 6.
        bar.TriggerEnd = start + ModeSymbol(bar, mode).Length + word.Length;
        Search(window, bar, atOnce || changed);
        return true;
    }

    /// <summary>
    /// The trigger in the text: for each configured symbol in order, its last
    /// occurrence outside [[{...}]] tokens, where it starts the text, follows
    /// whitespace, ends the text or is the standing trigger. Whitespace after
    /// it marks the list as ended (Empty). With 'onlyState' only the tasks
    /// symbol counts.
    /// </summary>
    private static (string Mode, int At, string Text, bool Empty)? FindTrigger(Bar bar, bool onlyState)
    {
        var text = bar.Text;
        if (text == "")
        {
            return null;
        }
        var tokens = TokenRanges(text);
        var ordered = new (string Mode, string Symbol)[]
        {
            ("state", bar.Triggers.State),
            ("context", bar.Triggers.Context),
            ("command", bar.Triggers.Command),
            ("skills", bar.Triggers.Skills),
            ("inner", bar.Triggers.Inner),
        };
        // The modes are tried in this fixed order. The first mode whose symbol qualifies wins,
        // even if another symbol occurs later in the text.
        foreach (var (mode, raw) in ordered)
        {
            var symbol = Symbol(raw);
            if (symbol == "" || onlyState && mode != "state")
            {
                continue;
            }
            var at = LastTrigger(text, symbol, tokens);
            // The last occurrence must start the text, follow whitespace, end the text, or sit
            // where the standing trigger already sits. An "@" glued to a word, as in "a@b", does
            // not start a list.
            if (at < 0
                || !(at == 0 || char.IsWhiteSpace(text[at - 1]) || at + symbol.Length == text.Length
                    || bar.Trigger == mode && bar.TriggerStart == at))
            {
                continue;
            }
            var rest = text[(at + symbol.Length)..];
            // Any whitespace after the symbol ends its list. Retrigger then clears the rows
            // instead of searching.
            if (rest.Any(char.IsWhiteSpace))
            {
                return (mode, at, "", true);
            }
            var end = 0;
            // The word stops at a delimiter or where another configured symbol begins. With "@"
            // and "#" configured, "@ab#c" gives the word "ab".
            while (end < rest.Length && !Delimiters.Contains(rest[end]) && !StartsTrigger(bar.Triggers, rest, end))
            {
                end++;
            }
            return (mode, at, rest[..end], false);
        }
        return null;
    }

    /// <summary>Whether 'text' at 'at' begins any configured trigger symbol.</summary>
    private static bool StartsTrigger(SmartBarTriggers t, string text, int at) =>
        new[] { t.Command, t.Context, t.Skills, t.State, t.Inner }
            .Any(value => Symbol(value) is { Length: > 0 } symbol && string.CompareOrdinal(text, at, symbol, 0, symbol.Length) == 0);

    /// <summary>The last index of 'symbol' outside the tokens, or -1.</summary>
    private static int LastTrigger(string text, string symbol, List<(int Start, int End)> tokens)
    {
        // Scans from the right and skips positions inside a [[{...}]] token, so a symbol within a
        // mention is never taken for a trigger.
        for (var i = text.Length - symbol.Length; i >= 0; i--)
        {
            if (string.CompareOrdinal(text, i, symbol, 0, symbol.Length) == 0
                && !tokens.Any(r => i >= r.Start && i < r.End))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Every [[{...}]] token's [start, end) span, nested braces included.
    /// </summary>
    internal static List<(int, int)> TokenRanges(string text)
    {
        var ranges = new List<(int, int)>();
        var start = 0;
        // Ranges come out in text order and do not overlap. After a complete token the scan
        // resumes at its end.
        while ((start = text.IndexOf("[[{", start, StringComparison.Ordinal)) >= 0)
        {
            var level = 0;
            var end = -1;
            // Counting starts at the token's '{' (start + 2), so that brace raises the level to 1.
            // The token closes when the level returns to 0 and "]]" follows. Example: "[[{a{b}}]]"
            // gives (0, 10).
            for (var index = start + 2; index < text.Length; index++)
            {
                if (text[index] == '{')
                {
                    level++;
                }
                else if (text[index] == '}' && --level == 0)
                {
                    if (index + 2 >= text.Length || text[index + 1] != ']' || text[index + 2] != ']')
                    {
                        // A close brace at level 0 that lacks "]]" abandons this start. The scan
                        // then retries one character later, so a later "[[{" can still form a
                        // token.
                        break;
                    }
                    end = index + 3;
                    break;
                }
            }
            if (end < 0)
            {
                start += 1;
                continue;
            }
            ranges.Add((start, end));
            start = end;
        }
        return ranges;
    }

    /// <summary>The word after the trigger, or the whole text while a picker is up.</summary>
    private static string Keyword(Bar bar) => bar.Picker != ""
        ? bar.Text
        : bar.Trigger != "" && bar.TriggerStart >= 0 && bar.TriggerEnd <= bar.Text.Length && bar.TriggerStart < bar.TriggerEnd
            ? bar.Text[(Math.Min(bar.TriggerStart + Math.Max(1, ModeSymbol(bar, bar.Trigger).Length), bar.TriggerEnd))..bar.TriggerEnd]
            : "";

    /// <summary>Ends the trigger (and a picker) and clears its list.</summary>
    private static void EndTrigger(Bar bar)
    {
        if (bar.Trigger == "")
        {
            return;
        }
        // Picker is cleared too: OpenPicker sets Trigger and Picker together, so ending one ends
        // the other. A bar with no trigger returns early and keeps its rows.
        bar.Trigger = "";
        bar.Picker = "";
        bar.TriggerStart = bar.TriggerEnd = -1;
        bar.Rows = [];
        bar.Selected = 0;
        bar.Serial++;
    }

    /// <summary>
    /// Opens 'picker' with a blank keyword: the field empties and the list
    /// shows every row of that kind.
    /// </summary>
    private void OpenPicker(string window, Bar bar, string picker)
    {
        EndTrigger(bar);
        Typed(bar, "");
        host.SetText(window, "");
        bar.Held = false;
        // Picker and Trigger both carry the picker's name. That keeps Searches true and lets
        // EndTrigger close the picker.
        bar.Picker = bar.Trigger = picker;
        if (bar.Shown)
        {
            Search(window, bar, true);
        }
    }

    /// <param name="search">Start the plain search afterwards.</param>
    private void ClosePicker(string window, Bar bar, bool search)
    {
        EndTrigger(bar);
        Typed(bar, "");
        host.SetText(window, "");
        if (search && bar.Shown && Searching(bar) && bar.Layout == "full")
        {
            Search(window, bar, true);
        }
    }

    /// <summary>
    /// Puts a mention token into the field: in place of the trigger word when
    /// one stands, otherwise appended after a space.
    /// </summary>
    private void PutMention(string window, Bar bar, string token)
    {
        var text = bar.Text;
        string tokened;
        // Replaces symbol and word with the token. A space is added before it when the trigger
        // follows a non-space, as in "abc@". Example: "see @do", start 4, end 7, gives "see " +
        // token.
        if (bar.Trigger != "" && bar.TriggerStart >= 0 && bar.TriggerEnd <= text.Length && bar.TriggerStart < bar.TriggerEnd)
        {
            var separator = bar.TriggerStart > 0 && !char.IsWhiteSpace(text[bar.TriggerStart - 1]) ? " " : "";
            tokened = text[..bar.TriggerStart] + separator + token + text[bar.TriggerEnd..];
        }
        else
        {
            // With no trigger the token is appended, after a space unless the text is empty or
            // already ends in whitespace.
            tokened = text + (text == "" || char.IsWhiteSpace(text[^1]) ? "" : " ") + token;
        }
        EndTrigger(bar);
        bar.Text = tokened;
        host.SetText(window, tokened);
    }

    private static bool Searching(Bar bar) =>
        bar.Mode == "search" && bar.Command == null && !bar.Running;

    /// <summary>
    /// Whether the empty list keeps its order across refetches: a plain,
    /// full-size search with no trigger or picker.
    /// </summary>
    private static bool KeepsEmptyList(Bar bar) => Searching(bar) && bar.Trigger == ""
        && bar.Picker == "" && !bar.Small;

    /// <summary>
    /// The empty recommendations' stable order: the rows already shown keep
    /// their order and anything new lands after the last row of its group.
    /// Nothing shown yet keeps the source's own order.
    /// </summary>
    public static List<SmartBarRow> KeepingOrder(List<SmartBarRow> rows, List<SmartBarRow> shown)
    {
        // With nothing shown yet, or no new rows, the source's order stands as given.
        if (shown is not { Count: > 0 } || rows.Count == 0)
        {
            return rows;
        }
        // Ids map to queues of shown positions, so duplicate ids are matched to their shown places
        // one by one, in order.
        var seen = new Dictionary<string, Queue<int>>();
        for (var i = 0; i < shown.Count; i++)
        {
            if (!seen.TryGetValue(shown[i].Id, out var queue))
            {
                seen[shown[i].Id] = queue = new Queue<int>();
            }
            queue.Enqueue(i);
        }
        var kept = new List<(int At, SmartBarRow Row)>();
        var added = new List<SmartBarRow>();
        foreach (var row in rows)
        {
            if (seen.TryGetValue(row.Id, out var queue) && queue.Count > 0)
            {
                kept.Add((queue.Dequeue(), row));
            }
            else
            {
                added.Add(row);
            }
        }
        // Example: shown [A(g1), B(g1), C(g2)], new rows [C, D(g1), A]. A and C keep shown places
        // 0 and 2, giving [A, C]. D lands after the last g1 row, giving [A, D, C]. B is dropped.
        var order = kept.OrderBy(p => p.At).Select(p => p.Row).ToList();
        foreach (var row in added)
        {
            var past = order.FindLastIndex(r => r.Group == row.Group);
            // A new row whose group has no row in the list goes to the end. Each insert sees
            // earlier inserts, so new rows of one group stay in arrival order.
            order.Insert(past >= 0 ? past + 1 : order.Count, row);
        }
        return order;
    }

    /// <summary>Whether the text may be calculated: plain search with no trigger.</summary>
    private static bool Calculating(Bar bar) =>
        Searching(bar) && bar.Trigger == "";

    private static bool Searches(Bar bar) => Searching(bar) || bar.Trigger != "";

    private static bool IsExpanded(Bar bar) =>
        bar.Mode != "search" || bar.Trigger != "" || bar.Command != null
        || bar.Text != "" || bar.Layout == "full" || bar.SignIn != null;

    private static SmartBarSize Saved(Bar bar)
    {
        var saved = bar.Positions.GetValueOrDefault(bar.Monitor);
        return saved is null ? null : bar.Mode == "chat" ? saved.Chat : saved.List;
    }

    private static int Expanded(Bar bar) => Expanded(bar, Saved(bar));

    /// <summary>
    /// A missing saved size, or one under 200, falls back to the default. That default is 535
    /// capped at 55% of the work height and kept at 200 or more. A 864-dip work area gives
    /// floor(475.2) = 475, a 300-dip one gives 200.
    /// </summary>
    private static int Expanded(Bar bar, SmartBarSize saved) =>
        saved is null or { Height: < MinExpandedHeight }
            ? bar.Small ? SmallHeight : (int)Math.Max(MinExpandedHeight, Math.Min(ExpandedHeight, Math.Floor(MaxScreenShare * bar.Work)))
            : saved.Height;

    /// <summary>The taller of the list and chat expanded heights on the
    /// current monitor.</summary>
    private static int Tallest(Bar bar)
    {
        var saved = bar.Positions.GetValueOrDefault(bar.Monitor);
        if (saved is null)
        {
            // With nothing saved for the monitor both layouts share the default, so one Expanded
            // call covers them.
            return Expanded(bar);
        }
        // Show places the frame by the taller layout, so switching between list and chat later
        // does not push the window off screen.
        return Math.Max(Expanded(bar, saved.List), Expanded(bar, saved.Chat));
    }

    private static int WidthOf(Bar bar) =>
        Saved(bar) is null or { Width: < MinWidth }
            ? bar.Small ? SmallWidth : Width
            : Saved(bar).Width;

    private static int Height(Bar bar) =>
        !IsExpanded(bar) ? (int)Math.Ceiling(bar.Input) + Spacer : Expanded(bar);

    /// <summary>
    /// Width is capped by the work area. Height is capped by the work area and by the room below
    /// the frame, but never below 200. Example: Work 900, Below 400, wanted 535 gives 400. With
    /// Below 100 it gives 200, overhanging the work area.
    /// </summary>
    private static (int Width, int Height) SizeOf(Bar bar) => (
        Math.Min(WidthOf(bar), (int)Math.Floor(bar.WorkWidth)),
        Math.Min(Math.Min(Height(bar), (int)Math.Floor(bar.Work)), Math.Max(MinExpandedHeight, (int)Math.Min(bar.Below, int.MaxValue)))
    );

    private void Update(string window, Bar bar)
    {
        // An empty plain search re-queries when its contexts changed since
        // the last query.
        if (bar.Shown && Searching(bar) && bar.Trigger == "" && bar.Picker == ""
            && bar.Text == "" && bar.Queried is { } was
            && was != string.Join("\n", bar.Contexts.Select(c => c.Id)))
        {
            Search(window, bar, true);
        }
        // The options form stands only over typed text in a plain search.
        if (bar.Options is not null && (!Searching(bar) || bar.Trigger != "" || bar.Picker != "" || bar.Text == ""))
        {
            CloseOptions(window, bar);
        }
        // A panel whose source went away closes: a hidden bar, results no longer shown, a page
        // without actions, or a row no longer listed with actions.
        if (bar.ActionsRow is not null
            && (!bar.Shown || (bar.ActionsRow == ResultsPanel ? !ShowsResults(bar)
                : bar.ActionsRow == MiniAppPanel ? bar.Mode != "page" || bar.MiniApp?.Actions is not { Count: > 0 }
                : !Lists(bar) || bar.Options is not null || Prompting(bar)
                || !bar.Rows.Any(r => r.Id == bar.ActionsRow && r.Actions is { Count: > 0 }))))
        {
            CloseRowActions(bar);
        }
        // Render comes before Fit so the content matches the size the window takes.
        Render(window, bar);
        Fit(window, bar);
    }

    private void Fit(string window, Bar bar)
    {
        var (width, height) = SizeOf(bar);
        // A hidden bar is never resized, and an unchanged size is not sent again.
        if (bar.Shown && (height != bar.Height || width != bar.Width))
        {
            (bar.Width, bar.Height) = (width, height);
            host.Resize(window, width, height);
        }
    }

    private void Render(string window, Bar bar)
    {
        // A hold ends once the bar is not a plain search or the field is empty again.
        if (bar.Held && (!Searching(bar) || bar.Text == ""))
        {
            bar.Held = false;
        }
        // Calculation runs on every render, so any text change reaches the calculator without a
        // separate hook.
        Calculation(window, bar);
        host.Render(window, Look(bar));
    }

    private void Calculation(string window, Bar bar)
    {
        var text = Calculating(bar) ? bar.Text.Trim() : "";
        // The same trimmed text asks nothing again. Text that is not calculable ("" included)
        // still bumps the serial, so a late answer is dropped.
        if (text == bar.Calculated)
        {
            return;
        }
        bar.Calculated = text;
        var serial = ++bar.Calculation;
        if (!MayCalculate(text))
        {
            bar.Calculator = null;
            return;
        }
        Calculate?.Invoke(window, text, serial);
    }

    /// <summary>Whether the bar shows a list: an expanded search outside a
    /// command (or inside a trigger), or a chat's trigger list.</summary>
    private static bool Lists(Bar bar) => bar.Mode == "search" && (bar.Command == null || bar.Trigger != "") && IsExpanded(bar)
        || bar.Mode == "chat" && bar.Trigger != "";

    /// <summary>
    /// What the host draws for the bar.
    /// </summary>
    private static SmartBarLook Look(Bar bar)
    {
        var search = bar.Mode == "search";
        var lists = Lists(bar);
        // The empty-view switch shows whenever the prompt list could stand, even in the "commands"
        // view.
        var promptsShown = lists && Searching(bar) && bar.Trigger == ""
            && (bar.Text == "" || bar.Held) && (bar.Groups.Count > 0 || bar.PromptsLoading || bar.PromptsRead);
        var prompts = Prompting(bar)
            ? new SmartBarPrompts(bar.Groups, bar.Group, bar.Prompt, bar.Groups.Count == 0 && bar.PromptsLoading)
            : null;
        var options = lists && Searching(bar) && bar.Trigger == "" ? bar.Options : null;
        var help = lists && options is null && Searching(bar) && bar.Trigger == "" && bar.Text == "?" ? Help(bar) : null;
        // A calculator answer shows only in a listing, plain search, with no form and no help
        // page.
        var calculator = !lists || options is not null || help != null || !Calculating(bar) ? null : bar.Calculator;
        var intro = search && !lists && bar.Command is { } pending && !bar.Running
            ? new SmartBarIntro(W(bar, "Hi, I am %@").Replace("%@", pending.Title), pending.Description, bar.Text.Trim() != "")
            : null;
        var suggested = FocusedSuggestion(bar);
        var recommending = lists && search && options is null && help is null || intro is not null;
        // The open panel's actions (rows, the answer's results or a page's).
        var panel = bar.ActionsRow is null ? null : PanelActions(bar);
        // Defaults means typed text in a list with nothing to show: no rows, trigger, prompts,
        // calculator, form or help.
        var defaults = lists && options is null && help is null && prompts is null
            && calculator is null && bar.Trigger == "" && bar.Rows.Count == 0
            && bar.Text.Trim() != "";
        if (bar.Small)
        {
            // The small bar draws its slim field, its answer's command and
            // results, and on a page that page.
            var paging = bar.Mode == "page";
            // The small bar's placeholder skips translation.
            var placeholder = bar.Running ? "Responding..." : bar.Answered ? "Ask follow-up in SmartBar" : "";
            return new(bar.Mode, paging, true, false, false, "", bar.Running,
                !paging && (bar.Running || bar.Answered) ? bar.Command : null,
                Array.Empty<SmartBarRow>(), -1, bar.Pinned, "", Array.Empty<SmartBarContext>(), null,
                "", "", "", null, "", null, null, -1, 0, "", null, null, null, "",
                false, "", RowActionsLook(bar, panel), true, bar.Quitting, false, false, false,
                true, placeholder, ShowsResults(bar) ? bar.Results : null, ResultsKey(bar),
                null, null, null, "", "", null, null, null,
                bar.Alert, null, -1, bar.SignIn, bar.Words, "",
                paging ? bar.Command?.InlineMode : null, bar.ModelPanel);
        }
        IReadOnlyList<SmartBarContext> contexts = bar.Mode == "page" ? [] : [.. bar.Contexts];
        IReadOnlyList<SmartBarSuggestion> suggestions = lists && options is null && help is null && ShowsSuggestions(bar)
            ? [.. bar.Suggestions]
            : [];
        var preview = bar.Mode != "page" && bar.Preview is { } standing && bar.Contexts.Any(c => c.Id == standing.Context)
            ? standing
            : null;
        // The send button shows when Enter would send: in chat, when the
        // query found no rows, or over a command's intro with typed text.
        var send = SendsInput(bar) && bar.Actions?.Dictation is null
            && (bar.Mode == "chat" || defaults && bar.RowsSerial == bar.Serial || intro?.Typed == true);
        var typedMatches = TypedMatches(bar) && bar.Actions?.Dictation is null
            && options is null && help is null;
        return new(bar.Mode, bar.Mode == "page", !search, bar.Mode != "page", lists, Placeholder(bar), bar.Running,
            search && bar.Picker == "" ? bar.Command : null,
            lists && help is null ? bar.Rows : new List<SmartBarRow>(),
            suggested >= 0 ? -1 : bar.Selected, bar.Pinned, defaults ? W(bar, SendHint) : "", contexts, prompts,
            promptsShown ? bar.EmptyView : "", lists ? bar.Trigger : "", lists ? TriggerTitle(bar) : "",
            bar.Mode == "chat" || SearchRow(bar) ? bar.Actions : null, TasksCharacter(bar), calculator,
            suggestions, suggested, bar.SuggestionsSerial, bar.Mode != "page" ? bar.Picker : "", preview,
            bar.Mode == "chat" ? bar.SidePanel : null, options, options is not null ? bar.OptionFocus : "",
            recommending, recommending && ActionRow(bar) is not null ? bar.Vim ? "Ctrl Shift K" : "Ctrl K" : "",
            RowActionsLook(bar, panel), IsExpanded(bar), bar.Quitting, lists && help is null && bar.Digits,
            send, typedMatches, false, "", ShowsResults(bar) ? bar.Results : null, ResultsKey(bar), help, intro,
            bar.Mode == "page" ? bar.MiniApp : null,
            bar.Mode == "page" && bar.MiniApp?.Search is not null ? bar.MiniAppText : "",
            recommending ? bar.Update : "",
            recommending && lists && help is null && suggested < 0
                && bar.Selected >= 0 && bar.Selected < bar.Rows.Count
                ? bar.Rows[bar.Selected].Indicator : null,
            search && bar.Mode != "page" && bar.Picker == "" && bar.Command == null ? bar.Agent : null,
            bar.Mode == "chat" && bar.Picker == "" ? bar.ChatCommand : null,
            bar.Alert, bar.Select, bar.Select is not null ? bar.SelectIndex : -1,
            bar.SignIn, bar.Words, KeyName(bar.Keys.GetValueOrDefault("clear")), null, null);
    }

    /// <summary>The help page's tips: the trigger symbols, then the keys,
    /// translated.</summary>
    private static SmartBarHelp Help(Bar bar)
    {
        var t = bar.Triggers;
        var symbols = new List<SmartBarHelpTip>();
        foreach (var (raw, said) in new (string Symbol, string What)[]
        {
            (t.Command, "for commands"),
            (t.Context, "for context"),
            (t.Skills, "for skills"),
            (t.State, "for tasks"),
        })
        {
            if (raw is { Length: > 0 } symbol)
            {
                // Only configured symbols get a tip, shown by their first character. The inner
                // symbol has none.
                symbols.Add(new(Symbol(symbol), W(bar, said)));
            }
        }
        var basics = new List<SmartBarHelpTip> { new("Enter", W(bar, "to send")), new("Shift + Enter", W(bar, "for newline")), new("↑ ↓", W(bar, "to navigate")), new("Esc", W(bar, "to close")), new("Tab", W(bar, "command mode")) };
        var chords = new List<SmartBarHelpTip> { new("Ctrl 1-9", W(bar, "quick select")), new("Ctrl W", W(bar, "to close window")), new("Ctrl P", W(bar, "to pin window")) };
        if (bar.Vim)
        {
            chords.Add(new("Ctrl J/K", W(bar, "to navigate")));
        }
        return new([symbols, basics, chords]);
    }

    /// <summary>
    /// The open panel's actions, highlighted index and filter.
    /// </summary>
    private static SmartBarRowActions RowActionsLook(Bar bar, List<SmartBarRowAction> panel) => panel is null ? null
        : new(bar.ActionsRow, panel, Math.Min(bar.ActionsSelected, Math.Max(0, panel.Count - 1)), bar.ActionsFilter);

    /// <summary>The results panel's key hint, shown for more than two results.</summary>
    private static string ResultsKey(Bar bar) => ShowsResults(bar) && bar.Results.Count > 2
        ? bar.Vim ? "Ctrl Shift K" : "Ctrl K"
        : "";

    /// <summary>
    /// The trigger badge's name. A command list of plugin rows, or of more
    /// than one group, takes no badge.
    /// </summary>
    private static string TriggerTitle(Bar bar) => bar.Trigger switch
    {
        "state" => W(bar, "Tasks"),
        "context" => W(bar, "Context Awareness"),
        "command" => bar.Rows.Select(r => r.Group).Where(g => g != "").Distinct().ToList() is { } names
            && (names.Contains("Plugins") || names.Count > 1) ? "" : W(bar, "Commands"),
        "skills" => W(bar, "Skills"),
        "model" => W(bar, "Models"),
        "reasoning" => W(bar, "Reasoning"),
        "agent" => W(bar, "Default Agent"),
        _ => "",
    };

    /// <summary>The field's placeholder, translated.</summary>
    private static string Placeholder(Bar bar) => bar switch
    {
        { Running: true } => W(bar, "Responding..."),
        { Picker: "model" } => W(bar, "Search models..."),
        { Picker: "reasoning" } => W(bar, "Search reasoning effort..."),
        { Picker: "agent" } => W(bar, "Search agents..."),
        { Mode: "chat" } => W(bar, "Ask follow-up"),
        { Command: { } command } => W(bar, "Talk to %@").Replace("%@", command.Title),
        _ => W(bar, bar.Tip),
    };

    private static string W(Bar bar, string phrase) =>
        bar.Words.GetValueOrDefault(phrase) is { Length: > 0 } found ? found : phrase;

    /// <summary>Monotonic time source used when no clock is given.</summary>
    private static Func<TimeSpan> Clock()
    {
        var watch = Stopwatch.StartNew();
        return () => watch.Elapsed;
    }

    private Bar Get(string window)
    {
        if (!bars.TryGetValue(window, out var bar))
        {
            // A new bar shares the current translations by reference.
            bar = new Bar { Words = words };
            bars[window] = bar;
        }
        return bar;
    }

    /// <param name="expanded">The height the expanded layout needs.</param>
    /// <summary>
    /// The frame: horizontally centered with its top at 20% of the room the
    /// expanded height leaves — or at the saved position, clamped onto the
    /// work area.
    /// </summary>
    public static IslandRect Frame(IslandMonitor monitor, int width, int height, int expanded, SmartBarPosition at = null)
    {
        var area = monitor.Work;
        var w = Math.Min(Px(width, monitor.Dpi), Math.Max(area.Width, 1));
        var h = Math.Min(Px(height, monitor.Dpi), Math.Max(area.Height, 1));
        // The vertical slack is what the work area leaves under the expanded height, never
        // negative.
        var slack = Math.Max(area.Height - Px(expanded, monitor.Dpi), 0);
        return at is not null
            ? new(
                Math.Clamp(area.X + Px(at.X, monitor.Dpi), area.X, area.X + area.Width - w),
                Math.Clamp(area.Y + Px(at.Y, monitor.Dpi), area.Y, Math.Max(area.Y, area.Y + area.Height - Math.Min(h, Px(MinExpandedHeight, monitor.Dpi)))),
                w, h)
            : new(area.X + (area.Width - w) / 2, area.Y + (int)Math.Round(slack * 0.2), w, h);
    }

    /// <summary>The frame of a small bar next to its anchor: below it unless
    /// the anchor sits in the bottom fifth of the work area, clamped onto
    /// the work area.</summary>
    public static IslandRect SmallFrame(IslandMonitor monitor, int width, int height, SmartBarAnchor anchor)
    {
        var area = monitor.Work;
        var w = Math.Min(Px(width, monitor.Dpi), Math.Max(area.Width, 1));
        var h = Math.Min(Px(height, monitor.Dpi), Math.Max(area.Height, 1));
        var gap = Px(SmallGap, monitor.Dpi);
        int wantX, wantY;
        // Uses the anchor's bounds top when given, else its Y. With a work area of height 1000
        // from 0, a point above 800 places the bar below the anchor.
        if ((anchor.Bounds?.Top ?? anchor.Y) < area.Y + area.Height - area.Height / 5)
        {
            // Below: the frame starts 50 dips left of the leftmost of X and StartX, one gap under
            // the lower of Y and StartY.
            wantX = Math.Min(anchor.X, anchor.StartX) - Px(50, monitor.Dpi);
            wantY = Math.Max(anchor.Y, anchor.StartY) + gap;
        }
        else
        {
            wantX = anchor.X - Px(100, monitor.Dpi);
            // In the bottom fifth the frame goes below only when the pointer moved down more than
            // the gap from where it started. Otherwise it goes above, a gap plus its own height
            // higher.
            wantY = anchor.Y - anchor.StartY > gap ? anchor.Y + gap : anchor.Y - gap - h;
        }
        return new(Math.Clamp(wantX, area.X, area.X + area.Width - w),
            Math.Clamp(wantY, area.Y, area.Y + area.Height - h), w, h);
    }

    /// <summary>
    /// 22 dips at 120 dpi is 27.5 pixels, rounded away from zero to 28; 750 dips at 144 dpi is 1125
    /// pixels.
    /// </summary>
    private static int Px(int dips, int dpi) => (int)Math.Round(dips * dpi / 96.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Half-open: a point on the right or bottom edge lies outside.
    /// </summary>
    private static bool Contains(IslandRect r, int x, int y) =>
        x >= r.X && x < r.X + r.Width && y >= r.Y && y < r.Y + r.Height;

    private static long Distance(IslandRect r, int x, int y)
    {
        // Squared distance from the point to the nearest pixel of the rectangle, 0 inside. It is
        // computed in long so far-off monitors do not overflow.
        long dx = Math.Max(Math.Max(r.X - x, x - (r.X + r.Width - 1)), 0), dy = Math.Max(Math.Max(r.Y - y, y - (r.Y + r.Height - 1)), 0);
        return dx * dx + dy * dy;
    }

    /// <summary>The Windows glyph for an "sf:" icon name: a full-name match
    /// first, then the name's first word, and the document glyph otherwise.
    /// Other icons have none.</summary>
    public static string Glyph(string icon)
    {
        if (!icon.StartsWith("sf:", StringComparison.Ordinal))
        {
            return null;
        }
        // "sf:folder.fill" finds "folder"; an unknown name gets the document glyph; an icon
        // without "sf:" gets null.
        var name = icon[3..];
        if (Named.TryGetValue(name, out var mapped))
        {
            return mapped;
        }
        var first = name.IndexOf('.');
        return Glyphs.GetValueOrDefault(first < 0 ? name : name[..first], "\uE8A5");
    }
}
