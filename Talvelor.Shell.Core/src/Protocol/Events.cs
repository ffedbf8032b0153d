/*
 * String constants naming the events the shell core exchanges. Most values are dotted area.name
 * strings, and a few are single words. The constant name and its value are separate, so renaming a
 * constant leaves the wire string unchanged. Changing a value changes the string every peer must
 * match.
 */
namespace Talvelor.Shell.Core.Protocol;

public static class Events
{
    public const string Ready = "ready";
    public const string Result = "result";
    /// <summary>
    /// The page.* group shares the "page." prefix, so handlers may group them by that prefix.
    /// </summary>
    public const string PageMessage = "page.message";
    public const string PageReset = "page.reset";
    public const string PageLoaded = "page.loaded";
    public const string WindowClosed = "window.closed";
    public const string Link = "link";
    /// <summary>
    /// Three hotkey events: press, release (hotkey.up) and failure, each with its own value.
    /// </summary>
    public const string Hotkey = "hotkey";
    public const string HotkeyUp = "hotkey.up";
    public const string HotkeyFailed = "hotkey.failed";
    public const string Tray = "tray";
    public const string Activate = "activate";
    public const string Theme = "theme";
    public const string Quit = "quit";
    public const string RecordEnded = "record.ended";
    public const string HookStatus = "hook.status";
    /// <summary>
    /// PopBar events are split between this pair and popbar.input, popbar.size and popbar.focused
    /// further down.
    /// </summary>
    public const string PopBarGesture = "popbar.gesture";
    public const string PopBarDismiss = "popbar.dismiss";
    public const string SnippetKeyword = "snippets.keyword";
    public const string SnippetRefresh = "snippets.refresh";
    /// <summary>
    /// Values after the dot use camelCase (clickOutside, escapePressed), so they must be copied
    /// exactly and cannot be derived by lowercasing the constant name.
    /// </summary>
    public const string IslandClickOutside = "island.clickOutside";
    public const string IslandEscapePressed = "island.escapePressed";
    public const string IslandPointerMonitor = "island.pointerMonitor";
    public const string IslandCovered = "island.covered";
    public const string IslandMicrophoneChanged = "island.microphoneChanged";
    public const string DisplaysChanged = "displays.changed";
    public const string AvatarHover = "avatar.hover";
    public const string AvatarCursor = "avatar.cursor";
    public const string RemoteScreenCursor = "remoteScreen.cursor";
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
    /// <summary>
    /// Here too the value keeps camelCase (sidePanelInset) while the prefix stays lowercase
    /// "smartbar".
    /// </summary>
    public const string SmartBarSidePanelInset = "smartbar.sidePanelInset";
    public const string SmartBarOptions = "smartbar.options";
    public const string SmartBarRowAction = "smartbar.rowAction";
    public const string SmartBarResult = "smartbar.result";
    public const string SmartBarSideQuestion = "smartbar.sideQuestion";
    public const string SmartBarMiniApp = "smartbar.miniApp";
    /// <summary>
    /// Another popbar.* name, separate from the PopBarGesture and PopBarDismiss pair above.
    /// </summary>
    public const string PopBarInput = "popbar.input";
    public const string PopBarSize = "popbar.size";
    public const string PopBarFocused = "popbar.focused";
    public const string InlineAction = "inline.action";
    public const string IslandInput = "island.input";
    public const string IslandFocused = "island.focused";
}
