/*
 * The full set of calls the shell core makes into its UI toolkit host. They cover initialization,
 * window control, tray, notification and hotkey services, native dialogs, clipboard, system
 * queries and a set of narrower sub-host properties. Most calls return their result directly.
 * FlyCapture, Form and Paste instead hand their answer to a callback. RunOnUi lets a caller run an
 * action through the host's UI thread entry point.
 */
using System;
using System.Collections.Generic;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.Dispatch;

// Everything the host needs from whatever UI toolkit runs it. Windows are
// addressed by a string id.
public interface IShellPlatform
{
    // Initialization

    void Init(InitSpec spec);

    /// <summary>
    /// Returns raw key bytes for the given file name; storage and derivation are left to the
    /// implementation.
    /// </summary>
    byte[] MasterKey(string file);

    // Windows

    void OpenWindow(WindowSpec spec);
    void Navigate(string window, string url);
    /// <summary>
    /// keep defaults to false, so callers that omit it get the plain show.
    /// </summary>
    void Show(string window, bool keep = false);
    void Hide(string window);
    void Close(string window);
    void Size(string window, int width, int height);
    void Title(string window, string title);
    void ContextReady(string window);
    /// <summary>
    /// The payload is an already serialized JSON string, so encoding is the caller's job.
    /// </summary>
    void Post(string window, string json);

    // Shell services (tray / notify / hud / hotkeys / chrome)

    void SetTrayMenu(IReadOnlyList<TrayItem> items);
    /// <summary>
    /// The tag given here is the same key ClearNotification takes later to remove this
    /// notification.
    /// </summary>
    void Notify(string title, string body, string tag, IReadOnlyList<NotifyAction> actions);
    void ClearNotification(string tag);
    void Hud(string text, HudStyle style);
    void InlineShow(InlineBarShowOp op);
    void InlineHide(string window);
    void InlineSignIn(InlineSignInOp op);
    /// <summary>
    /// The outcome arrives as a bool through done rather than as a return value.
    /// </summary>
    void FlyCapture(WindowShot shot, string land, string to, Action<bool> done);
    /// <summary>
    /// The id passed here is the one UnregisterHotkey later takes, and the bool result reports
    /// whether registration succeeded.
    /// </summary>
    bool RegisterHotkey(int id, uint mods, uint vk);
    void UnregisterHotkey(int id);
    void OpenExternal(string url);
    void SetLaunchAtLogin(bool enabled);
    void SetAppearance(string theme, string smartBar);
    void Quit();

    // Device access

    IMicrophone Microphone { get; }

    // Native dialogs

    List<string>? OpenDialog(OpenDialogSpec spec);
    /// <summary>
    /// Both dialogs return null as a separate outcome from an empty list or string.
    /// </summary>
    string? SaveDialog(SaveDialogSpec spec);
    int MessageBox(MessageSpec spec);
    void Form(FormSpec spec, Action<FormAnswer> answer);

    // System audio

    ISystemAudio SystemAudio { get; }

    // Clipboard

    void ClipboardWriteText(string text, string? html = null, string? rtf = null);
    /// <summary>
    /// Writing accepts optional HTML and RTF next to the plain text, while reading returns plain
    /// text only; ClipboardReadFormats covers the richer formats.
    /// </summary>
    string? ClipboardReadText();
    ClipboardRichText ClipboardReadFormats();
    void ClipboardWriteFiles(IReadOnlyList<string> paths);
    /// <summary>
    /// Expects image bytes that are already encoded.
    /// </summary>
    void ClipboardWriteImage(byte[] encoded);

    // System queries

    SystemInfo SystemInfo();
    /// <summary>
    /// Nullable, so callers must handle a null foreground app.
    /// </summary>
    FrontApp? FrontApp();
    Attention Attention();
    IReadOnlyList<string> WindowsOnScreen();
    IReadOnlyList<KeyboardInputSource> InputSources();
    ShownProcess ShowProcess(int pid);
    string WriteAppShortcut(InstalledAppShortcut shortcut);
    void WriteAppEntry(string subkey, InstalledAppEntry entry);
    void RevealFile(string path);

    /// <summary>
    /// Capture is the only nullable sub-host here, so each caller must check it before use.
    /// </summary>
    IScreenCapture? Capture { get; }

    ISelectionHost Selection { get; }
    ILocator Locator { get; }
    IWindowReader Windows { get; }
    IWindowManager WindowManager { get; }
    IClipboardWatcher ClipboardWatcher { get; }
    IFileManagerReader FileManager { get; }
    IComputerUseHost ComputerUse { get; }
    IDefaultApps DefaultApps { get; }
    IInstalledApplications InstalledApplications { get; }
    IThumbnails Thumbnails { get; }
    IPdfPages PdfPages { get; }
    IPopBarHost PopBar { get; }
    ISnippetKeywordHost SnippetKeywords { get; }
    IIslandHost Island { get; }
    IAvatarHost Avatar { get; }
    ISmartBarHost SmartBar { get; }
    IPopBarViewHost PopBarView { get; }
    IIslandViewHost IslandView { get; }
    IAvatarMusicHost AvatarMusic { get; }
    IRemoteCursorReader RemoteCursor { get; }
    ISidePanelPageHost SidePanelPage { get; }

    /// <summary>
    /// Answers through the same (object, string) callback shape that ISnippetKeywordHost.Replace
    /// uses.
    /// </summary>
    void Paste(PasteSpec spec, Action<object, string> answer);

    // Proxy and UI thread

    string ResolveProxy(string url);
    /// <summary>
    /// Takes the work as an Action.
    /// </summary>
    void RunOnUi(Action fn);
}
