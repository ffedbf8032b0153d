using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.Dispatch;

/// <summary>
/// Everything the dispatcher needs from the host that no single interface
/// covers: process lifecycle, windows, navigation and the tray. The other
/// native surfaces live on their own interfaces and are reached from here as
/// the properties.
/// </summary>
public interface IShellPlatform
{
    /// <summary>
    /// The only member that takes start-up settings. Everything arrives in the one InitSpec.
    /// </summary>
    void Init(InitSpec spec);

    /// <summary>The 32-byte master key for the credential store.</summary>
    byte[] MasterKey(string file);

    // Windows. The id is whatever the page asked for.
    void OpenWindow(WindowSpec spec);
    /// <summary>
    /// Takes the same page-chosen window id that OpenWindow was given.
    /// </summary>
    void Navigate(string window, string url);

    /// <summary>keep skips the root reload for a show that only focuses an
    /// already-loaded shell.</summary>
    void Show(string window, bool keep = false);

    /// <summary>Hides without destroying, so the page and its state survive.</summary>
    void Hide(string window);
    /// <summary>
    /// Unlike Hide, Close does not promise that the page and its state survive.
    /// </summary>
    void Close(string window);
    void Size(string window, int width, int height);

    /// <summary>The page signalled it is ready to be posted to.</summary>
    void ContextReady(string window);

    /// <summary>Delivers a JSON message to the page.</summary>
    void Post(string window, string json);

    // Tray
    void SetTrayMenu(IReadOnlyList<TrayItem> items);

    /// <summary>
    /// Fires a system notification. A non-empty tag is the handle a later
    /// notify.clear can take away.
    /// </summary>
    void Notify(string title, string body, string tag, IReadOnlyList<NotifyAction> actions);

    /// <summary>Retracts every live notification carrying the tag.</summary>
    void ClearNotification(string tag);
    /// <summary>
    /// Takes no tag, so unlike Notify there is no handle here for clearing it later.
    /// </summary>
    void Hud(string text, HudStyle style);
    void InlineShow(InlineBarShowOp op);
    void InlineHide(string window);
    void InlineSignIn(InlineSignInOp op);

    /// <summary>Plays the shot from window to <paramref name="to"/> and
    /// reports whether the flight finished.</summary>
    void FlyCapture(WindowShot shot, string land, string to, Action<bool> done);

    /// <summary>Returns false when another app already owns the combination,
    /// which the page needs to know about.</summary>
    bool RegisterHotkey(int id, uint mods, uint vk);
    /// <summary>
    /// Takes only the id. The id given to RegisterHotkey is the handle, and the combination is not
    /// passed again.
    /// </summary>
    void UnregisterHotkey(int id);
    void OpenExternal(string url);
    void SetLaunchAtLogin(bool enabled);

    /// <summary>
    /// Sets the native UI's light/dark theme and smart bar presentation.
    /// </summary>
    void SetAppearance(string theme, string smartBar);
    /// <summary>
    /// Separate from Events.Quit, which reports that the user asked to quit.
    /// </summary>
    void Quit();

    // Dialog surface
    List<string>? OpenDialog(OpenDialogSpec spec);
    /// <summary>
    /// A null return is a different outcome from an empty path, so check for it before use.
    /// OpenDialog is nullable in the same way.
    /// </summary>
    string? SaveDialog(SaveDialogSpec spec);

    /// <summary>Returns the 1-based index of the chosen button.</summary>
    int MessageBox(MessageSpec spec);

    /// <summary>
    /// Answers through the callback, not a return value, so the answer can arrive after this call
    /// has returned.
    /// </summary>
    void Form(FormSpec spec, Action<FormAnswer> answer);
    void ClipboardWriteText(string text, string? html = null, string? rtf = null);
    string? ClipboardReadText();

    /// <summary>The clipboard's text together with its raw HTML and RTF, so a
    /// paste can keep what the page copied rather than flattening it.</summary>
    ClipboardRichText ClipboardReadFormats();
    void ClipboardWriteFiles(IReadOnlyList<string> paths);

    /// <summary>Puts a PNG on the clipboard.</summary>
    void ClipboardWriteImage(byte[] encoded);

    // Upstream dispatches, all reads.
    SystemInfo SystemInfo();

    /// <summary>What is in front.</summary>
    FrontApp? FrontApp();

    Attention Attention();

    /// <summary>
    /// Returns plain strings, unlike IWindowReader.Windows, which returns ContextWindow records.
    /// </summary>
    IReadOnlyList<string> WindowsOnScreen();

    /// <summary>The keyboard input sources.</summary>
    IReadOnlyList<KeyboardInputSource> InputSources();

    /// <summary>
    /// What kind of process a pid is, and what it is named.
    /// </summary>
    ShownProcess ShowProcess(int pid);

    // Paste.
    void Paste(PasteSpec spec, Action<object, string> answer);
    /// <summary>
    /// Each audio source, including IAppAudio and IAvatarMusicHost.Capture, returns the same
    /// IMicrophoneCapture type from its start call.
    /// </summary>
    IMicrophone Microphone { get; }
    ISystemAudio SystemAudio { get; }

    /// <summary>
    /// Getters only: the host supplies each surface, and the dispatcher cannot swap one out.
    /// </summary>
    ISelectionHost Selection { get; }
    IScreenCapture Capture { get; }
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
    ISidePanelPageHost SidePanelPage { get; }

    /// <summary>
    /// The proxy to use for <paramref name="url"/>.
    /// </summary>
    string ResolveProxy(string url);

    /// <summary>
    /// Runs <paramref name="fn"/> on the host's UI thread and waits for it.
    /// </summary>
    void RunOnUi(Action fn);
}
