namespace Talvelor.Shell.Core.Protocol;

/// <summary>
/// The native to WebView event vocabulary. C# owns the strings so the native
/// and TypeScript ends agree on one spelling.
/// </summary>
public static class Events
{
    /// <summary>A window's WebView finished loading and may receive messages.</summary>
    public const string Ready = "ready";

    /// <summary>A completed protocol answer, already paired to its request's id.</summary>
    public const string Result = "result";

    /// <summary>An emit from the page, tagged with the module the page asked for.</summary>
    public const string PageMessage = "page.message";

    /// <summary>A new page load reset the module dock, before its modules attach.</summary>
    public const string PageReset = "page.reset";

    /// <summary>The page's current history entry finished loading.</summary>
    public const string PageLoaded = "page.loaded";

    /// <summary>A native window closed.</summary>
    public const string WindowClosed = "window.closed";

    /// <summary>A link the user tried to follow in web content.</summary>
    public const string Link = "link";

    /// <summary>A global shortcut fired.</summary>
    public const string Hotkey = "hotkey";

    /// <summary>
    /// The release partner of Hotkey. The two strings differ only by the .up suffix, so the page
    /// must match the whole string.
    /// </summary>
    public const string HotkeyUp = "hotkey.up";

    /// <summary>Another app already owns a shortcut.</summary>
    public const string HotkeyFailed = "hotkey.failed";

    /// <summary>A tray menu row was chosen.</summary>
    public const string Tray = "tray";

    /// <summary>The user opened the Talvelor app itself from the Dock.</summary>
    public const string Activate = "activate";

    /// <summary>The OS light/dark theme changed.</summary>
    public const string Theme = "theme";

    /// <summary>The user asked Talvelor to quit.</summary>
    public const string Quit = "quit";

    /// <summary>A recording stopped for a reason other than Stop. The page
    /// shows the reason in the window it was shown in.</summary>
    public const string RecordEnded = "record.ended";

    /// <summary>
    /// The string value, not the constant's name, is what crosses to the page. Changing a value
    /// changes the protocol on both ends at once.
    /// </summary>
    public const string PopBarGesture = "popbar.gesture";
    public const string PopBarDismiss = "popbar.dismiss";
    /// <summary>
    /// Both constants are named Snippet, but their value prefix is the plural snippets; match on
    /// the string.
    /// </summary>
    public const string SnippetKeyword = "snippets.keyword";
    public const string SnippetRefresh = "snippets.refresh";
    /// <summary>
    /// After the dot these names are camelCase, and the other end must use that exact spelling.
    /// </summary>
    public const string IslandClickOutside = "island.clickOutside";
    public const string IslandEscapePressed = "island.escapePressed";
    public const string IslandPointerMonitor = "island.pointerMonitor";
    public const string IslandCovered = "island.covered";
    public const string IslandMicrophoneChanged = "island.microphoneChanged";
    /// <summary>
    /// Keep every value unique across the class. A repeated string would make two events
    /// indistinguishable to the page.
    /// </summary>
    public const string DisplaysChanged = "displays.changed";
    public const string AvatarHover = "avatar.hover";
    public const string AvatarCursor = "avatar.cursor";
    public const string AvatarMusicAudio = "avatar.musicAudio";
    public const string AvatarMusicPlayer = "avatar.musicPlayer";
    public const string NotifyClick = "notify.click";
    public const string SmartBarQuery = "smartbar.query";
    public const string SmartBarCalculate = "smartbar.calculate";
    public const string SmartBarChoose = "smartbar.choose";
    public const string SmartBarSend = "smartbar.send";
    public const string SmartBarAction = "smartbar.action";
    public const string SmartBarSelection = "smartbar.selection";
    public const string SmartBarTab = "smartbar.tab";
    public const string SmartBarFiles = "smartbar.files";
    public const string SmartBarMoved = "smartbar.moved";
    public const string SmartBarDrop = "smartbar.drop";
    public const string SmartBarPaste = "smartbar.paste";
    public const string SmartBarPreview = "smartbar.preview";
    public const string SmartBarSidePanelInset = "smartbar.sidePanelInset";
    public const string SmartBarOptions = "smartbar.options";
    public const string SmartBarRowAction = "smartbar.rowAction";
    public const string SmartBarResult = "smartbar.result";
    public const string SmartBarSideQuestion = "smartbar.sideQuestion";
    public const string SmartBarMiniApp = "smartbar.miniApp";
    /// <summary>
    /// These popbar and island names sit apart from the earlier groups but share their prefixes, so
    /// check for clashes with those groups.
    /// </summary>
    public const string PopBarInput = "popbar.input";
    public const string PopBarSize = "popbar.size";
    public const string PopBarFocused = "popbar.focused";
    public const string InlineAction = "inline.action";
    public const string IslandInput = "island.input";
    public const string IslandFocused = "island.focused";
}
