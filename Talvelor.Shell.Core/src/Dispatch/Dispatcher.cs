/*
 * Routes each operation that arrives from Node either to a one-way handler in Run or, when the op
 * is a request, to Request, which answers it by id through the event writer. One-way ops are
 * decoded with TryDecode and skipped without a word when they don't fit. Requests are decoded with
 * DecodeOrAnswer, which answers a bad shape with an error. Slow requests go to a worker through
 * Later or Settle and post their answer back through platform.RunOnUi, while quick ones answer
 * inline or fall through to Answer. The class also owns the hotkey tables, the per-window page
 * contexts and the links held back until init, and Quit tears these down in a fixed order.
 */
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Protocol;
using Talvelor.Shell.Core.Windows;
using System.Text.Json;

namespace Talvelor.Shell.Core.Dispatch;

/// <summary>
/// Operations from Node. Slow requests complete on worker threads and
/// are answered on the UI thread.
/// </summary>
public sealed partial class Dispatcher
{
    /// <summary>
    /// Names of one-way ops. Run's default branch checks it, so an op that matches a name here but
    /// whose payload fails to decode or fails a case's guard is dropped without a warning. For
    /// example, a window.size with Width 0 falls to default and is not logged as unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> Ops = new HashSet<string>
    {
        "init", "window.open", "window.navigate", "window.show", "window.hide",
        "window.close", "window.size", "page.context", "page.post", "tray.menu",
        "hotkey.register", "hotkey.unregister", "notify", "openExternal",
        "loginItem.set", "quit", "theme.set", "popbar.watch", "popbar.show",
        "popbar.resize", "popbar.focus", "popbar.hide", "snippets.watch", "island.clip",
        "island.focus", "island.hide", "island.watchClicks", "island.watchEscape", "island.watchPointer", "island.rest",
        "avatar.frame", "avatar.mask", "avatar.pointer", "avatar.focus", "avatar.hide",
        "notify.clear", "smartbar.show", "smartbar.results", "smartbar.calculator",
        "smartbar.state",
        "smartbar.hide", "smartbar.escape", "smartbar.pageKey", "smartbar.drag",
        "smartbar.toolbar", "popbar.view", "island.view", "hud.show", "inline.show",
        "inline.hide", "inline.signIn",
    };

    /// Requests that resolve once a UI answers.
    public static readonly IReadOnlySet<string> Requests = new HashSet<string>
    {
        "dialog.open", "dialog.save", "dialog.message", "dialog.form",
        "clipboard.writeText", "clipboard.readText", "clipboard.writeFiles", "clipboard.writeImage",
        "system.info", "system.frontApp", "proxy.resolve", "input.paste", "record.start", "record.stop",
        "screenshot.displays", "screenshot.screen", "screenshot.window", "screenshot.select",
        "location.get", "cu.windows", "window.content", "window.target", "window.place",
        "window.fullscreen", "window.desktop", "window.apps", "system.apps", "system.applications",
        "system.launchApp", "system.appIcon", "system.defaultApp",
        "system.thumbnail", "system.pdfPages",
        "clipboard.history", "files.manager", "input.type", "cu.capture", "cu.input",
        "cu.tree", "cu.act", "cu.guide", "popbar.read", "popbar.site", "popbar.menu", "snippets.expand",
        "island.place", "island.displays", "island.microphone",
        "avatar.place", "avatar.menu", "smartbar.menu", "avatar.music", "system.attention",
        "system.inputSources", "frame.eval", "frame.snapshot",
        "system.showProcess", "island.fly", "window.onScreen", "hotkey.available",
    };

    /// <summary>Requests that run off the UI thread as they arrive: a clipboard read blocks until
    /// WebView2 has let go of the clipboard.</summary>
    public static readonly IReadOnlySet<string> OffUi = new HashSet<string> { "clipboard.readText" };

    /// Operations named by actions but unavailable on this platform. The
    /// caller gets a clean failure now rather than after its own timeout.
    public static readonly IReadOnlySet<string> Unavailable = new HashSet<string>();

    /// <summary>
    /// Capabilities announced in the ready event sent by Init. Three are conditional: appAudio is
    /// dropped unless platform.AvatarMusic.Supported, popbarNative unless
    /// platform.PopBarView.Native, and islandNative unless platform.IslandView.Native. The rest are
    /// always sent.
    /// </summary>
    public static readonly IReadOnlyList<string> Features =
    [
        "record", "notifications", "selection", "screenshot", "location", "microphones",
        "windowContext", "clipboardHistory", "resetSettings", "chooseFile", "sandbox",
        "popbar", "snippetKeywords", "systemAudio", "island", "avatar", "danceAlong", "traySubmenu", "notifyClick",
        "notifyActions", "attention", "sidePanelPage", "appAudio", "windowSize", "smartBar",
        "hud", "inputSources", "showProcess", "liveScreenTargets", "captureFly", "inlineBar", "windowsOnScreen",
        "popbarNative", "islandNative",
    ];

    /// <summary>
    /// The platform, writer and log are shared by every wrapper and handler, and every answer in
    /// this class goes out through writer.Result.
    /// </summary>
    private readonly IShellPlatform platform;
    private readonly EventWriter writer;
    private readonly TagLog log;
    /// <summary>
    /// Raw JSON of each window's page context, keyed by window and filled by page.context. An
    /// undefined context is stored as the text null, and Forget removes the entry.
    /// </summary>
    private readonly Dictionary<string, string> contexts = [];

    /// <summary>
    /// Four hotkey tables kept in step: key to id, id to key, id to the virtual key currently held
    /// down, and id to the parsed modifiers and key. RegisterHotkey fills all but the held table,
    /// Hotkey fills the held table, and UnregisterHotkey clears an id from all four.
    /// </summary>
    private readonly Dictionary<string, int> hotkeyIds = [];
    private readonly Dictionary<int, string> hotkeyKeys = [];
    private readonly Dictionary<int, uint> heldHotkeys = [];
    private readonly Dictionary<int, (uint Mods, uint Vk)> hotkeyCombos = [];
    /// <summary>
    /// Next platform hotkey id. It advances on every registration attempt and every availability
    /// probe, whether or not the platform accepts it, so ids are not reused.
    /// </summary>
    private int nextHotkey = 1;

    /// <summary>
    /// Non-null until Init has sent the ready event. Links arriving before then are queued here,
    /// and Init flushes them and sets the field to null. If the init payload fails to decode, Init
    /// returns before that step and the queue stays in place.
    /// </summary>
    private List<string>? pendingLinks = [];

    private readonly Recorder recorder;
    private readonly Selection selection;
    private readonly Screenshots screenshots;
    private readonly Location location;
    private readonly WindowContext windows;
    private readonly WindowManagement wm;
    private readonly ClipboardHistory clipboardHistory;
    private readonly FileManager fileManager;
    private readonly ComputerUse computerUse;
    private readonly PopBar popBar;
    private readonly SnippetKeywords snippetKeywords;
    private readonly Island island;
    private readonly Avatar avatar;
    private readonly SmartBar smartBar;
    private readonly AvatarMusic avatarMusic;
    private readonly SidePanelPage sidePanelPage;
    /// <summary>
    /// Last task in the avatar.music chain. Each new turn is started after it, so the turns run one
    /// at a time in arrival order.
    /// </summary>
    private Task? avatarMusicTurns;

    /// <summary>
    /// Builds each feature wrapper from its platform counterpart and the shared log, then wires
    /// their callbacks to the event sink. The callbacks are lambdas that read Events when they
    /// fire, so Events only has to be set before any of them is invoked, not before the wrapper is
    /// created.
    /// </summary>
    public Dispatcher(IShellPlatform platform, EventWriter writer, TagLog log)
    {
        this.platform = platform;
        this.writer = writer;
        this.log = log;
        selection = new Selection(platform.Selection, log);
        screenshots = new Screenshots(platform.Capture, log);
        location = new Location(platform.Locator, log);
        windows = new WindowContext(platform.Windows, log);
        wm = new WindowManagement(platform.WindowManager, log);
        clipboardHistory = new ClipboardHistory(platform.ClipboardWatcher, log);
        fileManager = new FileManager(platform.FileManager, log);
        // Images from the ComputerUse wrapper are saved through the screenshots wrapper under the
        // name computer-use. The lambda reads the screenshots field at call time.
        computerUse = new ComputerUse(platform.ComputerUse,
            image => screenshots.Save(image, "computer-use"), log);
        // The pop bar gets the same Selection instance that a primary clipboard.readText uses, so
        // both read selected text through one object.
        popBar = new PopBar(platform.PopBar, selection, log);
        snippetKeywords = new SnippetKeywords(platform.SnippetKeywords, log);
        island = new Island(platform.Island, log);
        sidePanelPage = new SidePanelPage(platform.SidePanelPage, log);
        // The sink gets a getter rather than the current value of Quitting, so it sees the flag
        // change once Quit runs.
        Events = new EventSink(writer, log, () => Quitting);
        // Anything showing in the island's spot moves it and clears its
        // glow within a frame; these report it the instant it happens.
        island.Covered = (window, on) => Events.IslandCovered(window, on);
        island.MicrophoneChanged = () => Events.IslandMicrophoneChanged();
        // Recording ends are reported per slot and source. The same platform.AvatarMusic object
        // also backs avatarMusic below; here it is wrapped in an AppAudio.
        recorder = new Recorder(platform.Microphone, log, null, platform.SystemAudio, new AppAudio(platform.AvatarMusic),
            (slot, source) => Events.RecordEnded(slot, source));
        avatar = new Avatar(platform.Avatar, log)
        {
            Signal = signal =>
            {
                // A hover signal reports only the window and whether it moved. Any other signal
                // carries the cursor position and whether the cursor is away.
                if (signal.Hover) Events.AvatarHover(signal.Window, signal.Moved);
                else Events.AvatarCursor(signal.Window, signal.X, signal.Y, signal.Away);
            },
        };
        // Music audio data with its rate, and player state changes, go straight out as events.
        avatarMusic = new AvatarMusic(platform.AvatarMusic, log)
        {
            Audio = (data, rate) => Events.AvatarMusicAudio(data, rate),
            Player = state => Events.AvatarMusicPlayer(state),
        };
        // Every smart bar callback forwards its arguments unchanged to the matching event on the
        // sink. Changing a callback's parameters means changing the matching EventSink method in
        // the same way.
        smartBar = new SmartBar(platform.SmartBar, log)
        {
            Query = (window, text, serial, mode, keyword, command, contexts) =>
                Events.SmartBarQuery(window, text, serial, mode, keyword, command, contexts),
            Calculate = (window, text, serial) => Events.SmartBarCalculate(window, text, serial),
            Choose = (window, id, text, how, mode, start, contexts) =>
                Events.SmartBarChoose(window, id, text, how, mode, start, contexts),
            Send = (window, text, command, steer, contexts, via) =>
                Events.SmartBarSend(window, text, command, steer, contexts, via),
            Act = (window, action) => Events.SmartBarAction(window, action),
            Selected = (window, text) => Events.SmartBarSelection(window, text),
            Tab = (window, address, title) => Events.SmartBarTab(window, address, title),
            Files = (window, paths) => Events.SmartBarFiles(window, paths),
            Dropped = (window, files, uriList, text) => Events.SmartBarDrop(window, files, uriList, text),
            Pasted = (window, files) => Events.SmartBarPaste(window, files),
            Previewed = (window, context) => Events.SmartBarPreview(window, context),
            SidePanelInsetChanged = (window, inset) => Events.SmartBarSidePanelInset(window, inset),
            OptionsAction = (window, action, text, values) => Events.SmartBarOptions(window, action, text, values),
            RowAction = (window, row, action, text) => Events.SmartBarRowAction(window, row, action, text),
            Result = (window, id) => Events.SmartBarResult(window, id),
            SideQuestion = (window, text) => Events.SmartBarSideQuestion(window, text),
            MiniAppSearch = (window, fields) => Events.SmartBarMiniApp(window, fields),
            Moved = (window, monitor, at) => Events.SmartBarMoved(window, monitor, at),
        };
    }

    /// <summary>
    /// Sink for every event sent to Node. The feature wrappers reach it through the callbacks set
    /// in the constructor.
    /// </summary>
    public EventSink Events { get; }

    public SmartBar SmartBar => smartBar;

    public PopBar PopBar => popBar;

    /// <summary>The host's translations of the shell's own phrases.</summary>
    public IReadOnlyDictionary<string, string> Words => smartBar.Words;

    /// <summary>
    /// Set by the first call to Quit and never cleared; a later call returns at once.
    /// </summary>
    public bool Quitting { get; private set; }

    /// <summary>True once the platform's own shutdown has begun, after recordings and hotkeys are
    /// released.</summary>
    public bool ShuttingDown { get; private set; }

    /// <summary>
    /// Passes an incoming link to Node, or queues it while pendingLinks is still non-null.
    /// </summary>
    public void Link(string url)
    {
        if (pendingLinks is not null)
        {
            pendingLinks.Add(url);
            return;
        }
        Events.Link(url);
    }

    /// <summary>
    /// Returns the raw JSON stored by page.context for this window, or null if nothing was stored
    /// or the window was forgotten.
    /// </summary>
    public string? Context(string window) => contexts.GetValueOrDefault(window);

    /// <summary>
    /// Drops the per-window state this class, the avatar and the smart bar hold for a window. After
    /// it, Context returns null for that window.
    /// </summary>
    public void Forget(string window)
    {
        contexts.Remove(window);
        avatar.Forget(window);
        smartBar.Forget(window);
    }

    /// <summary>
    /// Called with a platform hotkey id when its combination fires. Ids not in the table are
    /// ignored, such as a probe from HotkeyAvailable, which is released at once. The virtual key is
    /// recorded as held so that PollHeldHotkeys can report the release later.
    /// </summary>
    public void Hotkey(int id, uint vk)
    {
        if (hotkeyKeys.TryGetValue(id, out var key))
        {
            heldHotkeys[id] = vk;
            Events.Hotkey(key);
        }
    }

    /// <summary>
    /// True while at least one fired hotkey has not yet been seen released, which tells a caller
    /// whether PollHeldHotkeys has anything to check.
    /// </summary>
    public bool HotkeysHeld => heldHotkeys.Count > 0;

    /// <summary>
    /// Tests each held hotkey with the supplied down check. For each one whose key is no longer
    /// down, it removes the entry and sends a key-up event for its key.
    /// </summary>
    public void PollHeldHotkeys(Func<uint, bool> down)
    {
        // ToList takes a snapshot, because removing from heldHotkeys while enumerating it directly
        // would throw.
        foreach (var (id, vk) in heldHotkeys.ToList())
        {
            // A key that is still down keeps its entry for the next poll.
            if (down(vk)) continue;
            heldHotkeys.Remove(id);
            if (hotkeyKeys.TryGetValue(id, out var key))
                Events.HotkeyUp(key);
        }
    }

    /// Run one operation from Node and connect its result. A panic in a
    /// handler is logged and, for requests, answered with an error.
    public void Handle(Op op)
    {
        // Anything Run throws ends up here, including a throw from a handler that has already
        // decoded its op. For a one-way op the failure is only logged.
        try
        {
            Run(op);
        }
        catch (Exception failure)
        {
            log.Error("op failed", new Dictionary<string, object?> { ["op"] = op.Name, ["panic"] = failure.Message });
            // A request gets an error answer so Node is not left waiting. Work that Later or
            // Settle runs reports its own failures and does not come back through here.
            if (op.IsRequest) writer.Result(op.Id, error: $"{op.Name} failed: {failure.Message}");
        }
    }

    /// <summary>Runs a request from <see cref="OffUi"/> on a worker; it answers like any other
    /// request.</summary>
    public void HandleOffUi(Op op) => Task.Run(() => Handle(op));

    /// <summary>
    /// Shuts down in a fixed order: mark Quitting, abort recordings, release every hotkey, mark
    /// ShuttingDown, then hand over to the platform.
    /// </summary>
    public void Quit()
    {
        if (Quitting) return;
        Quitting = true;
        recorder.Abort();  // before the loop stops, so every file flushes
        // Copies the keys first, because UnregisterHotkey removes them from hotkeyIds during the
        // loop.
        foreach (var key in hotkeyIds.Keys.ToList()) UnregisterHotkey(key);
        // Set after recordings and hotkeys are released and before platform.Quit, so any check of
        // ShuttingDown during the platform's shutdown sees true.
        ShuttingDown = true;
        platform.Quit();
    }

    /// <summary>
    /// Each case decodes its payload in its when clause. If the payload doesn't fit or a guard
    /// fails, the case does not match and control reaches default.
    /// </summary>
    private void Run(Op op)
    {
        // Requests take their own path because each one owes an answer by id.
        if (op.IsRequest)
        {
            Request(op);
            return;
        }
        switch (op.Name)
        {
            case "init":
                Init(op);
                break;
            case "window.open" when TryDecode<WindowOpenOp>(op) is { } open:
                platform.OpenWindow(open.Window.WithDefaults());
                break;
            case "window.navigate" when TryDecode<WindowNavigateOp>(op) is { } navigate:
                platform.Navigate(navigate.Window, navigate.Url);
                break;
            // One decode serves three ops that share the WindowOp shape. The inner switch picks
            // the call, with close as the default branch, and Keep is passed only to show.
            case "window.show" or "window.hide" or "window.close"
                when TryDecode<WindowOp>(op) is { } window:
                switch (op.Name)
                {
                    case "window.show": platform.Show(window.Window, window.Keep); break;
                    case "window.hide": platform.Hide(window.Window); break;
                    default: platform.Close(window.Window); break;
                }
                break;
            // Both sides must be positive. A zero or negative size falls to default, and because
            // window.size is listed in Ops, it is dropped without a warning.
            case "window.size" when TryDecode<WindowSizeOp>(op) is { } size
                && size.Width > 0 && size.Height > 0:
                platform.Size(size.Window, size.Width, size.Height);
                break;
            case "page.context" when TryDecode<PageContextOp>(op) is { } context:
                // GetRawText keeps the context as JSON text, so Context returns exactly what was
                // sent. An absent Context field decodes as Undefined and is stored as null.
                // ContextReady is called only after the entry is stored.
                contexts[context.Window] = context.Context.ValueKind == JsonValueKind.Undefined
                    ? "null" : context.Context.GetRawText();
                platform.ContextReady(context.Window);
                break;
            case "page.post" when TryDecode<PagePostOp>(op) is { } post:
                platform.Post(post.Window, post.Json);
                break;
            case "tray.menu" when TryDecode<TrayMenuOp>(op) is { } menu:
                platform.SetTrayMenu(menu.Items);
                break;
            case "hotkey.register" when TryDecode<HotkeyOp>(op) is { } register:
                RegisterHotkey(register.Key, register.Accelerator);
                break;
            case "hotkey.unregister" when TryDecode<HotkeyOp>(op) is { } unregister:
                UnregisterHotkey(unregister.Key);
                break;
            case "notify" when TryDecode<NotifyOp>(op) is { } notify:
                platform.Notify(notify.Title, notify.Body, notify.Tag, notify.Actions);
                break;
            // HudPlan.Clean must return text for the hud to show; a null result drops the op.
            case "hud.show" when TryDecode<HudOp>(op) is { } hud
                && HudPlan.Clean(hud.Text) is { } text:
                platform.Hud(text, HudStyles.Parse(hud.Type));
                break;
            // The property pattern requires a non-empty Window; a missing or empty one drops the
            // op. The same holds for inline.hide and inline.signIn.
            case "inline.show" when TryDecode<InlineBarShowOp>(op) is { Window.Length: > 0 } shown:
                platform.InlineShow(shown);
                break;
            case "inline.hide" when TryDecode<WindowOp>(op) is { Window.Length: > 0 } hidden:
                platform.InlineHide(hidden.Window);
                break;
            case "inline.signIn" when TryDecode<InlineSignInOp>(op) is { Window.Length: > 0 } signIn:
                platform.InlineSignIn(signIn);
                break;
            // A clear needs a non-empty tag; a missing or empty one drops the op.
            case "notify.clear" when TryDecode<NotifyClearOp>(op) is { Tag.Length: > 0 } clear:
                platform.ClearNotification(clear.Tag);
                break;
            // Only URLs that ExternalLinks.Allowed accepts are opened. Others fall to default and,
            // since openExternal is in Ops, are not logged.
            case "openExternal" when TryDecode<UrlOp>(op) is { } link
                && ExternalLinks.Allowed(link.Url):
                platform.OpenExternal(link.Url);
                break;
            case "loginItem.set" when TryDecode<LoginItemOp>(op) is { } login:
                platform.SetLaunchAtLogin(login.Enabled);
                break;
            case "theme.set" when TryDecode<ThemeOp>(op) is { } theme:
                platform.SetAppearance(theme.Theme, theme.SmartBar);
                break;
            case "popbar.watch" when TryDecode<PopBarWatchOp>(op) is { } watch:
                popBar.Watch(watch.On, PopBarOutput);
                break;
            case "popbar.show" when TryDecode<PopBarShowOp>(op) is { } show:
                popBar.Show(show);
                break;
            case "popbar.resize" when TryDecode<PopBarResizeOp>(op) is { } resize:
                popBar.Resize(resize);
                break;
            case "popbar.focus" when TryDecode<PopBarFocusOp>(op) is { } focus:
                popBar.Focus(focus);
                break;
            case "popbar.hide" when TryDecode<WindowOp>(op) is { } hide:
                popBar.Hide(hide.Window);
                break;
            // A payload with no View is dropped rather than rendered.
            case "popbar.view" when TryDecode<PopBarViewOp>(op) is { } view && view.View is { } toolbar:
                platform.PopBarView.Render(view.Window, toolbar);
                break;
            // Inside this section the name island refers to the decoded op, not the island field.
            // The other island cases use the field.
            case "island.view" when TryDecode<IslandViewOp>(op) is { } island && island.View is { } content:
                platform.IslandView.Render(island.Window, content);
                break;
            // Keyword matches and refresh requests come back through these two callbacks as
            // events.
            case "snippets.watch" when TryDecode<SnippetWatchOp>(op) is { } keywords:
                snippetKeywords.Watch(keywords,
                    match => Events.SnippetKeyword(match),
                    () => Events.SnippetRefresh());
                break;
            case "island.clip" when TryDecode<IslandClipOp>(op) is { } clip:
                island.Clip(clip);
                break;
            // The click, escape, pointer and rest ops all decode the same IslandWatchClicksOp
            // shape.
            case "island.watchClicks" when TryDecode<IslandWatchClicksOp>(op) is { } watching:
                island.WatchClicks(watching, w => Events.IslandClickOutside(w));
                break;
            case "island.watchEscape" when TryDecode<IslandWatchClicksOp>(op) is { } watchingEscape:
                island.WatchEscape(watchingEscape, w => Events.IslandEscapePressed(w));
                break;
            case "island.watchPointer" when TryDecode<IslandWatchClicksOp>(op) is { } watchingPointer:
                island.WatchPointer(watchingPointer, (w, display) => Events.IslandPointerMonitor(w, display));
                break;
            case "island.rest" when TryDecode<IslandWatchClicksOp>(op) is { } rest:
                island.Rest(rest);
                break;
            case "island.focus" when TryDecode<IslandFocusOp>(op) is { } focused:
                island.Focus(focused);
                break;
            case "avatar.frame" when TryDecode<AvatarFrameOp>(op) is { } frame:
                avatar.Frame(frame);
                break;
            case "avatar.mask" when TryDecode<AvatarMaskOp>(op) is { } mask:
                avatar.Mask(mask);
                break;
            case "avatar.pointer" when TryDecode<AvatarPointerOp>(op) is { } point:
                avatar.Pointer(point);
                break;
            case "avatar.focus" when TryDecode<AvatarFocusOp>(op) is { } focus:
                avatar.Focus(focus);
                break;
            case "avatar.hide" when TryDecode<WindowOp>(op) is { } hideAvatar:
                avatar.Hide(hideAvatar.Window);
                break;
            case "island.hide" when TryDecode<WindowOp>(op) is { } hideIsland:
                island.Hide(hideIsland.Window);
                break;
            case "smartbar.show" when TryDecode<SmartBarShowOp>(op) is { } shown:
                smartBar.Show(shown);
                break;
            case "smartbar.results" when TryDecode<SmartBarResultsOp>(op) is { } results:
                smartBar.Results(results);
                break;
            case "smartbar.calculator" when TryDecode<SmartBarCalculatorOp>(op) is { } calculator:
                smartBar.Calculator(calculator);
                break;
            case "smartbar.state" when TryDecode<SmartBarStateOp>(op) is { } state:
                smartBar.State(state);
                break;
            case "smartbar.hide" when TryDecode<WindowOp>(op) is { } hideBar:
                smartBar.Hide(hideBar.Window);
                break;
            case "smartbar.escape" when TryDecode<BarEscapeOp>(op) is { } escaped:
                smartBar.Escape(escaped.Window, escaped.Field);
                break;
            case "smartbar.pageKey" when TryDecode<PageKeyOp>(op) is { } pageKey:
                smartBar.PageKey(pageKey.Window, pageKey.Key);
                break;
            case "smartbar.drag" when TryDecode<WindowOp>(op) is { } drag:
                smartBar.Drag(drag.Window);
                break;
            case "smartbar.toolbar" when TryDecode<PageToolbarOp>(op) is { } toolbar:
                smartBar.PageToolbar(toolbar.Window, toolbar.Action);
                break;
            case "quit":
                Quit();
                break;
            // Reached by names with no case and by listed one-way ops whose payload or guard did
            // not match; only names missing from Ops are logged.
            default:
                if (!Ops.Contains(op.Name))
                    log.Warn("unknown op", new Dictionary<string, object?> { ["op"] = op.Name });
                break;
        }
    }

    /// <summary>
    /// Cases that answer, or hand off answering, end with return. A case that ends with break, and
    /// any name without a case, goes on to the Unavailable check and then to Answer.
    /// </summary>
    private void Request(Op op)
    {
        switch (op.Name)
        {
            case "proxy.resolve":
                if (DecodeOrAnswer<UrlOp>(op) is not { } proxied) return;
                var subject = proxied.Url;
                // Resolved on a worker. Either the lookup result or the empty string is answered,
                // posted back with RunOnUi as Later does.
                _ = Task.Run(() =>
                {
                    string answer;
                    try { answer = platform.ResolveProxy(subject); }
                    catch (Exception failure)
                    {
                        log.Warn("proxy lookup failed", new Dictionary<string, object?>
                        { ["error"] = failure.Message });
                        answer = "";  // no proxy, same as an unset resolver
                    }
                    platform.RunOnUi(() => writer.Result(op.Id, answer));
                });
                return;
            // Answered from the callback the platform invokes with the form's result. The callback
            // writes the answer directly, without RunOnUi. input.paste works the same way.
            case "dialog.form":
                if (DecodeOrAnswer<SpecOp<FormSpec>>(op) is { } form)
                    platform.Form(form.Spec, answer => writer.Result(op.Id, answer));
                return;
            case "input.paste":
                if (DecodeOrAnswer<PasteSpec>(op) is { } paste)
                    platform.Paste(paste, (value, error) => writer.Result(op.Id, value, error));
                return;
            // The side panel returns a task. Settle awaits it and answers on the UI thread,
            // turning any fault into an error that starts with the op name.
            case "frame.eval":
                if (DecodeOrAnswer<FrameEvalOp>(op) is { } eval)
                    Settle(op, sidePanelPage.Eval(eval));
                return;
            case "frame.snapshot":
                if (DecodeOrAnswer<FrameSnapshotOp>(op) is { } snapshot)
                    Settle(op, sidePanelPage.Snapshot(snapshot));
                return;
            case "record.start":
                if (DecodeOrAnswer<RecordStartOp>(op) is { } rec)
                    Later(op, () =>
                    {
                        // A missing slot becomes the empty string here and in record.stop, so both
                        // ops refer to the same empty-string slot.
                        recorder.Start(rec.Path, rec.Device, rec.Microphone, rec.System, rec.Slot ?? "", rec.App);
                        // The answer is true once Start returns without throwing; a throw is
                        // answered as an error by Later.
                        return true;
                    });
                return;
            case "record.stop":
                if (DecodeOrAnswer<RecordStopOp>(op) is { } stop)
                    Later(op, () => recorder.Stop(stop.Slot ?? ""));
                return;
            case "system.info":
                if (DecodeOrAnswer<SystemInfoOp>(op) is not { } info) return;
                // Here SystemInfo is read on the calling thread, and only the device list is
                // fetched on the worker and added with a with copy. Without the flag, break sends
                // the request to Answer, which returns SystemInfo at once.
                if (info.Microphones)
                {
                    var system = platform.SystemInfo();
                    Later(op, () => system with { Microphones = platform.Microphone.Devices() });
                    return;
                }
                break;
            case "clipboard.readText":
                if (DecodeOrAnswer<ReadTextOp>(op) is not { } read) return;
                // A primary read goes through the selection object on a worker. Any other read
                // breaks to Answer, which reads the clipboard directly.
                if (read.Primary)
                {
                    Later(op, () => selection.Read(true, read.SelectAllInField));
                    return;
                }
                break;
            case "screenshot.displays":
                Later(op, () => screenshots.Displays());
                return;
            case "screenshot.screen":
                // Width is clamped to 0..4096 before capture: 8000 becomes 4096 and -5 becomes 0.
                // A missing display becomes the empty string. screenshot.window clamps width the
                // same way.
                if (DecodeOrAnswer<ScreenOp>(op) is { } screen)
                    Later(op, () => screenshots.Screen(screen.WithoutTalvelor, screen.Display ?? "",
                        Math.Clamp(screen.Width, 0, 4096)));
                return;
            case "screenshot.window":
                if (DecodeOrAnswer<WindowShotOp>(op) is { } window)
                    Later(op, () => screenshots.Window(window.Window, Math.Clamp(window.Width, 0, 4096), window.Fly));
                return;
            case "screenshot.select":
                // Select's callback posts the answer through RunOnUi, the same way Later posts
                // results.
                screenshots.Select((value, error) => platform.RunOnUi(() => writer.Result(op.Id, value, error)));
                return;
            case "island.fly":
                if (DecodeOrAnswer<IslandFlyOp>(op) is not { } fly) return;
                // Taken looks up an earlier capture from the image field. If there is no capture,
                // or it has no frame, the answer is false at once and nothing is flown.
                var taken = screenshots.Taken(fly.Image);
                if (taken?.Frame is null) { writer.Result(op.Id, false); return; }
                platform.FlyCapture(taken, fly.Land, fly.To, landed => writer.Result(op.Id, landed));
                return;
            case "location.get":
                Later(op, () => location.Get());
                return;
            case "cu.windows":
                if (DecodeOrAnswer<CuWindowsOp>(op) is not { } list) return;
                Later(op, () =>
                {
                    // The Context flag chooses the window list from the WindowContext wrapper;
                    // otherwise ComputerUse supplies it.
                    if (list.Context) return windows.Windows();
                    return computerUse.Windows();
                });
                return;
            case "cu.capture":
                if (DecodeOrAnswer<WindowIdOp>(op) is { } shot)
                    Later(op, () => computerUse.Capture(shot.Window));
                return;
            case "cu.input":
                if (DecodeOrAnswer<CuInputOp>(op) is { } input)
                    Later(op, () => computerUse.Input(input.Window, input.Events));
                return;
            case "input.type":
                if (DecodeOrAnswer<TypeOp>(op) is { } type)
                    Later(op, () => computerUse.Type(type.Window, type.Text));
                return;
            case "cu.tree":
                if (DecodeOrAnswer<WindowIdOp>(op) is { } tree)
                    Later(op, () => computerUse.Tree(tree.Window));
                return;
            case "cu.act":
                if (DecodeOrAnswer<CuAct>(op) is { } act)
                    Later(op, () => computerUse.Act(act));
                return;
            case "cu.guide":
                if (DecodeOrAnswer<CuGuide>(op) is { } guide)
                    Later(op, () => computerUse.Guide(guide));
                return;
            case "window.content":
                if (DecodeOrAnswer<WindowContentOp>(op) is { } content)
                    Later(op, () => windows.Content(content.Window ?? 0));
                return;
            case "window.target":
                Later(op, () => wm.Target());
                return;
            case "window.place":
                if (DecodeOrAnswer<WindowPlaceOp>(op) is { } place)
                    Later(op, () => wm.Place(place.Window, place.Frame, place.Resize));
                return;
            case "window.fullscreen":
                if (DecodeOrAnswer<WindowIdOp>(op) is { } full)
                    Later(op, () => wm.Fullscreen(full.Window));
                return;
            case "window.desktop":
                if (DecodeOrAnswer<DesktopOp>(op) is { } desktop)
                    Later(op, () => wm.Desktop(desktop.Step));
                return;
            case "window.apps":
                if (DecodeOrAnswer<ActionOp>(op) is { } apps)
                    Later(op, () => wm.Apps(apps.Action));
                return;
            case "system.apps":
                Later(op, () => wm.OpenApps());
                return;
            case "system.applications":
                Later(op, () =>
                {
                    var catalog = platform.InstalledApplications.Scan();
                    log.Info("installed applications scanned", new Dictionary<string, object?>
                    {
                        ["count"] = catalog.Applications.Count,
                        ["complete"] = catalog.Complete,
                    });
                    return catalog;
                });
                return;
            case "system.launchApp":
                if (DecodeOrAnswer<ApplicationLaunchOp>(op) is { } launch)
                    Later(op, () =>
                    {
                        var success = platform.InstalledApplications.Launch(launch.Path, launch.BundleId, launch.Files);
                        log.Info("application launch completed", new Dictionary<string, object?>
                        {
                            ["success"] = success,
                            ["files"] = launch.Files.Count,
                        });
                        return success;
                    });
                return;
            case "system.defaultApp":
                if (DecodeOrAnswer<TargetOp>(op) is { } target)
                    Later(op, () =>
                    {
                        // DefaultApps.For is given Directory.Exists to test the target. When it
                        // yields no association, the answer is null and the platform is not asked.
                        var association = DefaultApps.For(
                            target.Target, System.IO.Directory.Exists);
                        return association is null ? null : platform.DefaultApps.App(association);
                    });
                return;
            case "system.appIcon":
                if (DecodeOrAnswer<ApplicationIconOp>(op) is { } icon)
                    Later(op, () =>
                    {
                        var bytes = platform.DefaultApps.IconForFile(icon.Path);
                        log.Info("application icon resolved", new Dictionary<string, object?>
                        {
                            ["found"] = bytes.Length > 0,
                            ["base64Chars"] = bytes.Length,
                        });
                        return bytes;
                    });
                return;
            case "system.thumbnail":
                if (DecodeOrAnswer<ThumbnailOp>(op) is not { } thumbnail) return;
                // The arguments are checked on the calling thread first. A problem string is
                // answered as the error and no worker starts; only a null problem lets the write
                // run in Later. system.pdfPages follows the same split.
                var thumbnailProblem = Thumbnails.Problem(thumbnail.Path, thumbnail.Size, thumbnail.Out);
                if (thumbnailProblem is not null) writer.Result(op.Id, error: thumbnailProblem);
                else Later(op, () => platform.Thumbnails.Write(thumbnail.Path, thumbnail.Size, thumbnail.Out));
                return;
            case "system.pdfPages":
                if (DecodeOrAnswer<PdfPagesOp>(op) is not { } pdf) return;
                var pdfProblem = PdfPages.Problem(pdf.Path, pdf.Pages, pdf.Out);
                if (pdfProblem is not null) writer.Result(op.Id, error: pdfProblem);
                else Later(op, () => platform.PdfPages.Write(pdf.Path, pdf.Pages, pdf.Out));
                return;
            case "clipboard.history":
                if (DecodeOrAnswer<AfterOp>(op) is { } history)
                    writer.Result(op.Id, clipboardHistory.Take(history.After));
                return;
            case "files.manager":
                if (DecodeOrAnswer<WhatOp>(op) is { } files)
                    Later(op, () => fileManager.Read(files.What));
                return;
            case "popbar.read":
                if (DecodeOrAnswer<PopBarReadOp>(op) is { } popRead)
                    Later(op, () => popBar.Read(popRead.Copy,
                        popRead is { StartX: { } startX, StartY: { } startY } ? (startX, startY) : null, popRead.Own));
                return;
            case "popbar.site":
                Later(op, popBar.Site);
                return;
            case "popbar.menu":
                if (DecodeOrAnswer<PopBarMenuOp>(op) is { } menu)
                    popBar.Menu(menu, choice => writer.Result(op.Id, choice));
                return;
            case "snippets.expand":
                if (DecodeOrAnswer<SnippetExpandOp>(op) is { } expand)
                    snippetKeywords.Expand(expand, (value, error) => writer.Result(op.Id, value, error));
                return;
            // Island placement, island displays, avatar placement and the avatar menu are all
            // answered inline on this thread.
            case "island.place":
                if (DecodeOrAnswer<IslandPlaceOp>(op) is { } islandPlace)
                    writer.Result(op.Id, island.Place(islandPlace));
                return;
            case "island.displays":
                writer.Result(op.Id, island.Displays());
                return;
            case "island.microphone":
                Later(op, island.Microphone);
                return;
            case "avatar.place":
                if (DecodeOrAnswer<AvatarPlaceOp>(op) is { } avatarPlace)
                    writer.Result(op.Id, avatar.Place(avatarPlace));
                return;
            case "avatar.menu":
                if (DecodeOrAnswer<AvatarMenuOp>(op) is { } avatarMenu)
                    writer.Result(op.Id, avatar.Menu(avatarMenu));
                return;
            case "smartbar.menu":
                if (DecodeOrAnswer<SmartBarMenuOp>(op) is { } barMenu)
                    smartBar.Menu(barMenu, choice => writer.Result(op.Id, choice));
                return;
            case "avatar.music":
                if (DecodeOrAnswer<AvatarMusicOp>(op) is { } music)
                    // Started behind any earlier audio turn, so the turns run in order.
                    avatarMusicTurns = Later(op, () => { avatarMusic.Set(music.On); return null; },
                        after: avatarMusicTurns);
                return;
        }
        // Checked only after the switch, so a name with its own case above is never reported as
        // unavailable. While the set is empty, every remaining name goes to Answer.
        if (Unavailable.Contains(op.Name))
        {
            writer.Result(op.Id, error: "unavailable");
            return;
        }
        object? result;
        // Decode, shell and IO failures become the error text. Any other exception propagates to
        // Handle, which answers with the op name in front of the message.
        try { result = Answer(op); }
        catch (Exception failure) when (failure is JsonException or ShellException or IOException)
        {
            writer.Result(op.Id, error: failure.Message);
            return;
        }
        // A null result is still written, as an answer with no error.
        writer.Result(op.Id, result);
    }

    /// Synchronous requests, answered at once; any other request fails.
    private object? Answer(Op op)
    {
        switch (op.Name)
        {
            case "dialog.open":
                return platform.OpenDialog(op.Decode<SpecOp<OpenDialogSpec>>().Spec);
            case "dialog.save":
                // An empty or null path from the save dialog is answered as null.
                var saved = platform.SaveDialog(op.Decode<SpecOp<SaveDialogSpec>>().Spec);
                return string.IsNullOrEmpty(saved) ? null : saved;
            case "dialog.message":
                return platform.MessageBox(op.Decode<SpecOp<MessageSpec>>().Spec);
            case "clipboard.writeText":
                var text = op.Decode<TextOp>();
                platform.ClipboardWriteText(text.Text, text.Html, text.Rtf);
                return true;
            // Without formats, the plain text the Node clipboard API
            // always returned; with them, everything the clipboard
            // holds. A missing field decodes to the plain read.
            case "clipboard.readText":
                if (!op.Decode<ReadTextOp>().Formats) return platform.ClipboardReadText();
                return platform.ClipboardReadFormats();
            case "clipboard.writeFiles":
                var paths = op.Decode<PathsOp>().Paths;
                // An empty list answers false without touching the clipboard. Otherwise the answer
                // is false only if the write threw one of the exceptions Succeeds catches.
                return paths.Count > 0 && Succeeds(() => platform.ClipboardWriteFiles(paths));
            case "clipboard.writeImage":
                var image = op.Decode<ImageOp>();
                byte[] data;
                // Read or decode failures answer false instead of raising an error.
                try { data = ImageBytes(image.Path, image.Base64); }
                catch (Exception bad) when (bad is IOException or FormatException or UnauthorizedAccessException)
                { return false; }
                return Succeeds(() => platform.ClipboardWriteImage(data));
            case "system.info":
                return platform.SystemInfo();
            case "system.frontApp":
                return platform.FrontApp();
            case "system.attention":
                return platform.Attention();
            case "window.onScreen":
                return platform.WindowsOnScreen();
            case "hotkey.available":
                // A bad accelerator surfaces as a ShellException from HotkeyAvailable, which
                // Request answers with its message.
                return HotkeyAvailable(op.Decode<HotkeyOp>().Accelerator);
            case "system.inputSources":
                return platform.InputSources();
            case "system.showProcess":
                return platform.ShowProcess(op.Decode<PidOp>().Pid);
            default:
                // Any request that reaches Answer without a case of its own is answered with this
                // message through Request's catch.
                throw new ShellException($"unknown request {op.Name}");
        }
    }

    /// <summary>
    /// Turns the listed exceptions from a write into false; other exceptions still propagate.
    /// </summary>
    private static bool Succeeds(Action write)
    {
        try { write(); return true; }
        catch (Exception failure) when (failure is ShellException or IOException or ArgumentException or InvalidOperationException)
        { return false; }
    }

    /// <summary>
    /// An empty path means the image is the base64 text. Any other path is read from disk, and the
    /// base64 argument is ignored.
    /// </summary>
    internal static byte[] ImageBytes(string path, string base64) => path == ""
        ? Convert.FromBase64String(base64)
        : File.ReadAllBytes(path);

    /// <summary>
    /// Decodes the init spec, initialises the platform and loads the master key. It then announces
    /// readiness with the filtered feature list and releases queued links.
    /// </summary>
    private void Init(Op op)
    {
        InitSpec spec;
        // A bad spec is logged and ends init: no platform init, no ready event, and queued links
        // stay queued.
        try { spec = op.Decode<InitSpec>(); }
        catch (JsonException bad)
        {
            log.Error("bad init", new Dictionary<string, object?> { ["error"] = bad.Message });
            return;
        }
        platform.Init(spec);
        string? key = null;
        string? keyError = null;
        // The key bytes travel as base64. On failure the key stays null and keyError carries the
        // reason, and init still sends the ready event.
        try { key = Convert.ToBase64String(platform.MasterKey(spec.MasterKeyFile)); }
        catch (Exception failure) when (failure is ShellException or IOException or UnauthorizedAccessException)
        {
            log.Warn("master key unavailable; secrets stay in memory",
                new Dictionary<string, object?> { ["error"] = failure.Message });
            keyError = "master key: " + failure.Message;
        }
        // The ready event is sent before the queued links, so Node sees it first.
        Events.Ready(key, keyError, Features.Where(feature =>
            (feature != "appAudio" || platform.AvatarMusic.Supported)
            && (feature != "popbarNative" || platform.PopBarView.Native)
            && (feature != "islandNative" || platform.IslandView.Native)).ToList());
        // pendingLinks is cleared before the loop, so any later link goes straight to the sink.
        var deferred = pendingLinks ?? [];
        pendingLinks = null;
        foreach (var url in deferred) Events.Link(url);
    }

    // Combinations taken elsewhere are logged and reported to Node.
    private void RegisterHotkey(string key, string accelerator)
    {
        // Any earlier binding for this key is dropped first, so registering a key again replaces
        // it. If the new registration fails, the key is left with none.
        UnregisterHotkey(key);
        string reason;
        try
        {
            var (mods, vk) = Accelerator.Parse(accelerator);
            // The id is used up even when the platform refuses, so the next attempt gets a new
            // one.
            var id = nextHotkey++;
            // The tables are filled only after the platform accepts, so a refused or unparsable
            // accelerator leaves them unchanged.
            if (platform.RegisterHotkey(id, mods, vk))
            {
                hotkeyIds[key] = id;
                hotkeyKeys[id] = key;
                hotkeyCombos[id] = (mods, vk);
                return;
            }
            reason = "RegisterHotKey refused it";
        }
        catch (FormatException cannot) { reason = cannot.Message; }
        log.Warn("hotkey not registered", new Dictionary<string, object?>
        { ["key"] = key, ["accelerator"] = accelerator, ["error"] = reason });
        // Node is told which key and accelerator failed.
        Events.HotkeyFailed(key, accelerator);
    }

    /// <summary>
    /// Unknown keys are ignored. Otherwise the id leaves all four tables before the platform
    /// releases it.
    /// </summary>
    private void UnregisterHotkey(string key)
    {
        if (!hotkeyIds.Remove(key, out var id)) return;
        hotkeyKeys.Remove(id);
        heldHotkeys.Remove(id);
        hotkeyCombos.Remove(id);
        platform.UnregisterHotkey(id);
    }

    // RegisterHotKey reports a combination somebody else holds, including
    // our own previous round, as refused. Ours is told apart by its exact
    // modifiers and key, which no other shortcut can share; anything else
    // answers for real by registering once and at once giving the slot up.
    // Each probe takes a fresh id, so a probe never shadows a shortcut.
    private bool HotkeyAvailable(string accelerator)
    {
        uint mods, vk;
        try { (mods, vk) = Accelerator.Parse(accelerator); }
        catch (FormatException cannot) { throw new ShellException(cannot.Message); }
        // If a registered key already holds exactly these modifiers and this virtual key, the
        // answer is true without any platform call.
        if (hotkeyCombos.ContainsValue((mods, vk))) return true;
        var id = nextHotkey++;
        // A refused probe uses up its id but registers nothing, so there is nothing to release.
        if (!platform.RegisterHotkey(id, mods, vk)) return false;
        platform.UnregisterHotkey(id);
        return true;
    }

    /// Returns null when the op does not fit its structure, which
    /// callers treat as not addressed to them.
    private static T? TryDecode<T>(Op op) where T : class
    {
        try { return op.Decode<T>(); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Unlike TryDecode, a bad payload is answered here with the JSON error message, so callers
    /// just return when they get null.
    /// </summary>
    private T? DecodeOrAnswer<T>(Op op) where T : class
    {
        try { return op.Decode<T>(); }
        catch (JsonException bad) { writer.Result(op.Id, error: bad.Message); return null; }
    }
}
