using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Dispatch;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.Tests;

/// <summary>
/// An IShellPlatform that records each call as (name, args) and returns what the test sets in the
/// matching *Returns func. Host interfaces are plain settable properties for a test's own fakes;
/// the four the Dispatcher touches at construction or init have quiet defaults.
/// </summary>
public sealed class RecordingPlatform : IShellPlatform
{
    /// <summary>
    /// The list doubles as the lock for Record and Calls, so worker threads can record while a test
    /// reads.
    /// </summary>
    private readonly List<(string Name, object?[] Args)> calls = [];

    /// <summary>A copy of every call so far, in order (calls may come from worker threads).</summary>
    public List<(string Name, object?[] Args)> Calls { get { lock (calls) return [.. calls]; } }

    /// <summary>The arguments of the last call named name; fails the test when there was none.</summary>
    public object?[] Last(string name) =>
        Calls.LastOrDefault(c => c.Name == name).Args ?? throw new Xunit.Sdk.XunitException($"no call to {name}; calls: {string.Join(", ", Calls.Select(c => c.Name))}");

    /// <summary>
    /// Each check copies the list under the lock.
    /// </summary>
    public bool Called(string name) => Calls.Any(c => c.Name == name);

    /// <summary>
    /// params turns a call with no arguments into an empty array, never null, so Last throws only
    /// when no call had the name.
    /// </summary>
    private void Record(string name, params object?[] args) { lock (calls) calls.Add((name, args)); }

    // answers: set by a test; the defaults are harmless
    public Func<string, byte[]> MasterKeyReturns { get; set; } = _ => new byte[32];
    /// <summary>
    /// By default every hotkey registration reports success.
    /// </summary>
    public Func<int, uint, uint, bool> RegisterHotkeyReturns { get; set; } = (_, _, _) => true;
    public Func<OpenDialogSpec, List<string>?> OpenDialogReturns { get; set; } = _ => null;
    public Func<SaveDialogSpec, string?> SaveDialogReturns { get; set; } = _ => null;
    public Func<MessageSpec, int> MessageBoxReturns { get; set; } = _ => 0;
    /// <summary>
    /// With the null default, Form never invokes its callback, and whatever waits on that answer
    /// waits forever.
    /// </summary>
    public Func<FormSpec, FormAnswer?> FormReturns { get; set; } = _ => null;
    public Func<string?> ClipboardReadTextReturns { get; set; } = () => null;
    public Func<ClipboardRichText> ClipboardReadFormatsReturns { get; set; } = () => new(null, null, null);
    public Action<byte[]> ClipboardWriteImageDoes { get; set; } = _ => { };
    public Func<SystemInfo> SystemInfoReturns { get; set; } = () => new("", "", "", "", "");
    public Func<FrontApp?> FrontAppReturns { get; set; } = () => null;
    public Func<Attention> AttentionReturns { get; set; } = () => new(0, null, false, false, false, true, false);
    public Func<IReadOnlyList<string>> WindowsOnScreenReturns { get; set; } = () => [];
    public Func<IReadOnlyList<KeyboardInputSource>> InputSourcesReturns { get; set; } = () => [];
    public Func<int, ShownProcess> ShowProcessReturns { get; set; } = _ => new(false, "");
    public Func<InstalledAppShortcut, string> WriteAppShortcutReturns { get; set; } = _ => "";
    /// <summary>
    /// The error slot is null despite its string type; the value is true.
    /// </summary>
    public Func<PasteSpec, (object Value, string Error)> PasteReturns { get; set; } = _ => (true, null!);
    public Func<WindowShot, string, string, bool> FlyCaptureReturns { get; set; } = (_, _, _) => true;
    public Func<string, string> ResolveProxyReturns { get; set; } = _ => "";
    /// <summary>Runs UI work at once on the calling thread; the writer is thread-safe.</summary>
    public Action<Action> RunOnUiDoes { get; set; } = fn => fn();

    // hosts: a test plugs in its own fakes
    public IMicrophone Microphone { get; set; } = null!;
    /// <summary>
    /// Hosts left as null! fail with a NullReferenceException when reached by a test that set none.
    /// </summary>
    public ISystemAudio SystemAudio { get; set; } = null!;
    /// <summary>
    /// Capture is typed nullable, so it is left null without suppression.
    /// </summary>
    public IScreenCapture? Capture { get; set; }
    public ISelectionHost Selection { get; set; } = null!;
    public ILocator Locator { get; set; } = null!;
    public IWindowReader Windows { get; set; } = null!;
    public IWindowManager WindowManager { get; set; } = null!;
    /// <summary>
    /// Each Quiet default is its own instance; replacing one property leaves the others quiet.
    /// </summary>
    public IClipboardWatcher ClipboardWatcher { get; set; } = new Quiet();
    public IFileManagerReader FileManager { get; set; } = null!;
    public IComputerUseHost ComputerUse { get; set; } = null!;
    public IDefaultApps DefaultApps { get; set; } = null!;
    public IInstalledApplications InstalledApplications { get; set; } = null!;
    public IThumbnails Thumbnails { get; set; } = null!;
    public IPdfPages PdfPages { get; set; } = null!;
    public IPopBarHost PopBar { get; set; } = null!;
    public ISnippetKeywordHost SnippetKeywords { get; set; } = null!;
    public IIslandHost Island { get; set; } = null!;
    public IAvatarHost Avatar { get; set; } = null!;
    public ISmartBarHost SmartBar { get; set; } = null!;
    public IPopBarViewHost PopBarView { get; set; } = new Quiet();
    public IIslandViewHost IslandView { get; set; } = new Quiet();
    public IAvatarMusicHost AvatarMusic { get; set; } = new Quiet();
    public IRemoteCursorReader RemoteCursor { get; set; } = null!;
    public ISidePanelPageHost SidePanelPage { get; set; } = null!;

    /// <summary>
    /// Init only records the spec, so the Dispatcher's init path touches no native code.
    /// </summary>
    public void Init(InitSpec spec) => Record(nameof(Init), spec);
    public byte[] MasterKey(string file) { Record(nameof(MasterKey), file); return MasterKeyReturns(file); }

    public void OpenWindow(WindowSpec spec) => Record(nameof(OpenWindow), spec);
    public void Navigate(string window, string url) => Record(nameof(Navigate), window, url);
    public void Show(string window, bool keep = false) => Record(nameof(Show), window, keep);
    public void Hide(string window) => Record(nameof(Hide), window);
    public void Close(string window) => Record(nameof(Close), window);
    public void Size(string window, int width, int height) => Record(nameof(Size), window, width, height);
    public void Title(string window, string title) => Record(nameof(Title), window, title);
    public void ContextReady(string window) => Record(nameof(ContextReady), window);
    public void Post(string window, string json) => Record(nameof(Post), window, json);

    public void SetTrayMenu(IReadOnlyList<TrayItem> items) => Record(nameof(SetTrayMenu), items);
    public void Notify(string title, string body, string tag, IReadOnlyList<NotifyAction> actions) =>
        Record(nameof(Notify), title, body, tag, actions);
    public void ClearNotification(string tag) => Record(nameof(ClearNotification), tag);
    public void Hud(string text, HudStyle style) => Record(nameof(Hud), text, style);
    public void InlineShow(InlineBarShowOp op) => Record(nameof(InlineShow), op);
    public void InlineHide(string window) => Record(nameof(InlineHide), window);
    public void InlineSignIn(InlineSignInOp op) => Record(nameof(InlineSignIn), op);
    /// <summary>
    /// done runs on the calling thread before FlyCapture returns, so the caller sees its result
    /// synchronously.
    /// </summary>
    public void FlyCapture(WindowShot shot, string land, string to, Action<bool> done)
    {
        Record(nameof(FlyCapture), shot, land, to);
        done(FlyCaptureReturns(shot, land, to));
    }
    public bool RegisterHotkey(int id, uint mods, uint vk)
    {
        Record(nameof(RegisterHotkey), id, mods, vk);
        return RegisterHotkeyReturns(id, mods, vk);
    }
    public void UnregisterHotkey(int id) => Record(nameof(UnregisterHotkey), id);
    public void OpenExternal(string url) => Record(nameof(OpenExternal), url);
    public void SetLaunchAtLogin(bool enabled) => Record(nameof(SetLaunchAtLogin), enabled);
    public void SetAppearance(string theme, string smartBar) => Record(nameof(SetAppearance), theme, smartBar);
    public void Quit() => Record(nameof(Quit));

    public List<string>? OpenDialog(OpenDialogSpec spec) { Record(nameof(OpenDialog), spec); return OpenDialogReturns(spec); }
    public string? SaveDialog(SaveDialogSpec spec) { Record(nameof(SaveDialog), spec); return SaveDialogReturns(spec); }
    public int MessageBox(MessageSpec spec) { Record(nameof(MessageBox), spec); return MessageBoxReturns(spec); }
    /// <summary>Answers at once when FormReturns gives an answer, else never.</summary>
    public void Form(FormSpec spec, Action<FormAnswer> answer)
    {
        Record(nameof(Form), spec);
        // A null from FormReturns drops the callback, so a test can hold a form open for good.
        if (FormReturns(spec) is { } given) answer(given);
    }

    public void ClipboardWriteText(string text, string? html = null, string? rtf = null) =>
        Record(nameof(ClipboardWriteText), text, html, rtf);
    public string? ClipboardReadText() { Record(nameof(ClipboardReadText)); return ClipboardReadTextReturns(); }
    public ClipboardRichText ClipboardReadFormats() { Record(nameof(ClipboardReadFormats)); return ClipboardReadFormatsReturns(); }
    public void ClipboardWriteFiles(IReadOnlyList<string> paths) => Record(nameof(ClipboardWriteFiles), paths);
    public void ClipboardWriteImage(byte[] encoded) { Record(nameof(ClipboardWriteImage), encoded); ClipboardWriteImageDoes(encoded); }

    public SystemInfo SystemInfo() { Record(nameof(SystemInfo)); return SystemInfoReturns(); }
    public FrontApp? FrontApp() { Record(nameof(FrontApp)); return FrontAppReturns(); }
    public Attention Attention() { Record(nameof(Attention)); return AttentionReturns(); }
    public IReadOnlyList<string> WindowsOnScreen() { Record(nameof(WindowsOnScreen)); return WindowsOnScreenReturns(); }
    public IReadOnlyList<KeyboardInputSource> InputSources() { Record(nameof(InputSources)); return InputSourcesReturns(); }
    public ShownProcess ShowProcess(int pid) { Record(nameof(ShowProcess), pid); return ShowProcessReturns(pid); }
    public string WriteAppShortcut(InstalledAppShortcut shortcut) { Record(nameof(WriteAppShortcut), shortcut); return WriteAppShortcutReturns(shortcut); }
    public void WriteAppEntry(string subkey, InstalledAppEntry entry) => Record(nameof(WriteAppEntry), subkey, entry);
    public void RevealFile(string path) => Record(nameof(RevealFile), path);

    /// <summary>
    /// Paste, like FlyCapture and Form, answers on the caller's thread before returning.
    /// </summary>
    public void Paste(PasteSpec spec, Action<object, string> answer)
    {
        Record(nameof(Paste), spec);
        var (value, error) = PasteReturns(spec);
        answer(value, error);
    }

    public string ResolveProxy(string url) { Record(nameof(ResolveProxy), url); return ResolveProxyReturns(url); }
    /// <summary>
    /// Not recorded, so Calls never shows it. The default runs fn inline.
    /// </summary>
    public void RunOnUi(Action fn) => RunOnUiDoes(fn);

    /// <summary>The hosts the Dispatcher reaches while it is built and at init: nothing native,
    /// nothing watched.</summary>
    private sealed class Quiet : IClipboardWatcher, IPopBarViewHost, IIslandViewHost, IAvatarMusicHost, IDisposable
    {
        /// <summary>
        /// Watch keeps nothing, so copied never fires.
        /// </summary>
        public void Watch(Action<ClipboardRead> copied) { }
        public bool Native => false;
        public void Render(string window, PopBarLook look) { }
        public void Render(string window, IslandLook look) { }
        public bool Supported => false;
        public IReadOnlyList<MusicApp> Apps => [];
        public IReadOnlyList<MusicProcess> Processes() => [];
        public IReadOnlyList<MusicSession> Sessions() => [];
        /// <summary>
        /// Any capture request fails with ShellException.
        /// </summary>
        public IMicrophoneCapture Capture(int pid, int sampleRate, Action<ReadOnlyMemory<byte>> write) =>
            throw new ShellException("unsupported");
        /// <summary>
        /// Returns itself, so the tick never runs and disposing the result does nothing.
        /// </summary>
        public IDisposable Every(TimeSpan interval, Action tick) => this;
        public void Dispose() { }
    }
}
