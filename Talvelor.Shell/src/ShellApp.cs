using System.Reflection;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Dispatch;
using Talvelor.Shell.Core.Frames;
using Talvelor.Shell.Core.Protocol;
using Talvelor.Shell.Core.Proxy;
using Talvelor.Shell.Native;
using static Talvelor.Shell.Native.NativeMethods;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Rect = Talvelor.Shell.Core.Native.WmRect;
using Color = Windows.UI.Color;

namespace Talvelor.Shell;

/// <summary>
/// The ops that need platform implementations others do not: windows, menus, dialogs,
/// notifications, clipboard, files, URLs.
/// </summary>
internal sealed class ShellApp : IShellPlatform
{
    internal static string ExePath => System.Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Talvelor.exe");

    public TagLog Log { get; }
    public Dispatcher Dispatcher { get; private set; } = null!;
    private readonly DispatcherQueue queue;
    private readonly string[] args;
    private readonly MessageWindow appWindow;

    /// <summary>The timer that keeps polling a held local hotkey's chord (the macOS local monitor's
    /// job).</summary>
    private const nuint HotkeyHeldTimer = 18517;

    private const uint WM_TRAY_CALLBACK = 0x8001;
    private const uint WM_CLIPBOARDUPDATE = 0x031D;
    private const uint WM_INPUT = 0x00FF;
    private const uint WM_POWERBROADCAST = 0x0218;
    private const uint SPI_SETWORKAREA = 0x002F;

    private readonly ShellClipboard clipboard;
    private readonly ClipboardWatcher clipboardWatcher;
    private readonly Paste paste;
    private readonly PopBarHost popBarHost;
    private InlineFollower? inlineFollow;
    private readonly ProxyResolver proxy;
    private readonly Dictionary<string, ShellWindow> windows = new();
    private readonly IslandHost island;
    private readonly AttentionReader attention;
    private readonly HudOverlay hud;
    private readonly FlyOverlay fly;
    private Process? host;
    private bool packaged;
    private Tray? tray;
    private Toaster? toaster;
    private string appearance = "system";
    private string smartBarAppearance = "system";
    public string Script { get; private set; } = "";
    public bool Debug { get; private set; }
    public string Root { get; private set; } = "";
    private string dataDir = "";
    public FrameStore? Frames { get; private set; }

    /// <summary>The window icon, read from the tray icon's folder.</summary>
    public nint WindowIcon { get; private set; }

    /// <summary>
    /// Windows is ending this session (WM_QUERYENDSESSION has asked). The host's own
    /// shutdown—closing stdin, catching SIGTERM—must not then bring the shell down.
    /// </summary>
    public bool SessionEnding { get; private set; }

    private const int TitleBarCenter = 16;
    private const int VkEscape = 0x1B;

    private static string ShellVersion()
    {
        var informational = typeof(ShellApp).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "0.0.0-dev";
        // The metadata build carries a "+sha" suffix; it is not part of the version a user sees.
        var plus = informational.IndexOf('+');
        // For example, "1.4.0+3fa2c1" gives "1.4.0", and a version without '+' is returned whole.
        return plus < 0 ? informational : informational[..plus];
    }

    /// <summary>The shell's version, the app's own in the tray and in notifications.</summary>
    public static string Version { get; } = ShellVersion();

    // Every platform service the dispatcher reaches through the interface, wired once to the shell
    // that implements it. Each is the shell's own object of its type, exposed to the dispatcher.
    public ISelectionHost Selection { get; }
    public IScreenCapture Capture { get; }
    public ILocator Locator { get; }
    public IWindowReader Windows { get; }
    public IWindowManager WindowManager { get; }
    public IClipboardWatcher ClipboardWatcher { get => clipboardWatcher; }
    public IFileManagerReader FileManager { get; }
    public IComputerUseHost ComputerUse { get; }
    public IPopBarHost PopBar { get; }
    public ISnippetKeywordHost SnippetKeywords { get; }
    public IIslandHost Island { get; }
    public ISmartBarHost SmartBar { get; }
    public IPopBarViewHost PopBarView { get; }
    public IIslandViewHost IslandView { get; }
    public IAvatarHost Avatar { get; }
    public IAvatarMusicHost AvatarMusic { get; }
    public IRemoteCursorReader RemoteCursor { get; }
    public ISidePanelPageHost SidePanelPage { get; }
    public IDefaultApps DefaultApps { get; }
    internal LiveScreenTargets LiveScreen { get; }
    public IInstalledApplications InstalledApplications { get; }
    public IThumbnails Thumbnails { get; }
    public IPdfPages PdfPages { get; }
    public IMicrophone Microphone { get; }
    public ISystemAudio SystemAudio { get; }

    public string ResolveProxy(string url) => proxy.Resolve(url);

    public ShellApp(DispatcherQueue queue, string[] args)
    {
        this.queue = queue;
        this.args = args;
        Log = new TagLog(TagLog.Dir());
        appWindow = new MessageWindow(AppMessage, RunOnUi);
        clipboard = new ShellClipboard(appWindow.Hwnd);
        clipboardWatcher = new ClipboardWatcher(appWindow.Hwnd, clipboard, RunOnUi, Log);
        proxy = new ProxyResolver(new WinHttpProxy());
        paste = new Paste(clipboard, Log, After);

        island = new IslandHost(windowById, paste, After, Log);
        Island = island;
        Selection = new SelectionHost(clipboard, paste);
        popBarHost = PopBarHost.Live(Log);

        Capture = new ScreenCapture();
        Locator = new Locator();
        Windows = new WindowReader(paste, RunOnUi);
        WindowManager = new WindowManager(paste, RunOnUi);
        FileManager = new FileManagerReader(paste, RunOnUi);
        ComputerUse = new ComputerUseHost(Capture, Windows);
        PopBar = popBarHost;
        SnippetKeywords = new SnippetKeywordHost(paste, Log);
        attention = new AttentionReader(appWindow.Hwnd);
        hud = new HudOverlay(Log);
        fly = new FlyOverlay(Log, islandCaptureTile);
        SmartBar = new SmartBarHost(windowById, island, paste, After, popBarHost.Read, popBarHost.ReadTab,
            RunOnUi, smartBarClick, smartBarEscape, smartBarReturn, Log);
        PopBarView = new PopBarViewHost(popBarView);
        IslandView = new IslandViewHost(islandView);
        Avatar = new AvatarHost(windowById, paste, sidePanelParent, currentTheme, After, Log);
        AvatarMusic = new AvatarMusicHost(Log);
        RemoteCursor = new RemoteCursorReader();
        SidePanelPage = new SidePanelPageHost(allWindows);
        DefaultApps = new DefaultAppReader(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Talvelor", "Icons"));
        LiveScreen = new LiveScreenTargets(Capture, ComputerUse, iconForFile);
        InstalledApplications = new InstalledApplicationReader();
        Thumbnails = new ThumbnailReader();
        PdfPages = new PdfPageRenderer();
        Microphone = new WasapiCapture();
        SystemAudio = new LoopbackRecorder();
    }

    public bool Start(IEnumerable<string> links)
    {
        paste.Watch();
        var r = HostLaunch.Locate(AppContext.BaseDirectory, System.Environment.GetEnvironmentVariable, File.Exists);
        packaged = r.Packaged;

        // A packaged build self-heals its scheme. The unpacked build registers only on request:
        // rewriting a machine-wide handler from a copy someone may have moved is a surprise they
        // did not ask for.
        if (r.Packaged ||
            System.Environment.GetEnvironmentVariable("TALVELOR_SHELL_REGISTER_SCHEME") == "1")
            try { SystemQueries.RegisterScheme(ExePath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
                Log.Warn("cannot register talvelor://", new() { ["error"] = e.Message });
            }

        // A problem found before the launch and an exception from the launch both end in the same
        // error box, and the shell does not run.
        var problem = HostLaunch.Problem(r, File.Exists);
        if (problem is null)
            try { StartHost(r); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
            {
                problem = e.Message;
            }
        if (problem is not null)
        {
            Log.Error("cannot start the host", new() { ["error"] = problem, ["node"] = r.Node, ["entry"] = r.Entry });
            Dialogs.ErrorBox("Talvelor could not start", problem);
            return false;
        }

        // Links from the command line are dispatched only here, after StartHost has created the
        // Dispatcher.
        foreach (var link in links) Dispatcher.Link(link);
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var elevated = new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
            System.Security.Principal.WindowsBuiltInRole.Administrator);
        Log.Info("shell started", new()
        {
            ["version"] = Version, ["packaged"] = r.Packaged, ["elevated"] = elevated
        });
        if (appWindow.FilterError != 0)
            Log.Warn("cannot let links through to the application window",
                new() { ["error"] = appWindow.FilterError, ["elevated"] = elevated });
        return true;
    }

    private void StartHost(HostResources r)
    {
        var start = new ProcessStartInfo(r.Node)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,  // closing our end is the host's shutdown signal
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(r.Entry);
        foreach (var (key, value) in HostLaunch.Env(r, Version, args, ExePath)) start.Environment[key] = value;
        host = Process.Start(start) ?? throw new InvalidOperationException("the host did not start");

        // The dispatcher's events leave by the same writer the ops come back through, behind a
        // length prefix, so the host can tell one message from the next on the pipe.
        Dispatcher = new Dispatcher(this, new EventWriter(host.StandardInput.BaseStream,
            e => Log.Warn("cannot write to the host", new() { ["error"] = e.Message })), Log);

        // The reader starts only after Dispatcher is assigned, so no op can reach a null
        // dispatcher.
        var output = host.StandardOutput.BaseStream;
        new Thread(() =>
        {
            // Read returns once the host closes its stdout, which ends this thread and leads into
            // the exit handling below.
            OpReader.Read(output, op =>
            {
                // Clipboard reads block until WebView2 finishes reading the system clipboard, which
                // can take whole seconds; on the UI thread that froze every window each time. They
                // run off it and come back as requests like every other dispatched op.
                if (op.IsRequest && Dispatcher.OffUi.Contains(op.Name))
                {
                    Dispatcher.HandleOffUi(op);
                    return;
                }
                RunOnUi(() => Dispatcher.Handle(op));
            },
            line => Log.Warn("host wrote a line that is not an op",
                new() { ["line"] = HostLaunch.Truncate(line, 200) }));

            // The host is gone. Quitting deliberately is not a crash; an exit we did not ask for is
            // logged so a wedged app can be told apart from a closed one.
            RunOnUi(() =>
            {
                if (!Dispatcher.Quitting && !SessionEnding) Log.Error("host exited");
                Dispatcher.Quit();
            });
        }) { IsBackground = true, Name = "host stdout" }.Start();

        var error = host.StandardError;
        new Thread(() =>
        {
            var buffer = new char[4096];
            int n;
            // Read returns 0 at end of stream, when the host has exited. A chunk can split a line,
            // and each logged chunk is cut to 2000 characters.
            while ((n = error.Read(buffer, 0, buffer.Length)) > 0)
                Log.Info("host stderr", new() { ["text"] = HostLaunch.Truncate(new string(buffer, 0, n), 2000) });
        }) { IsBackground = true, Name = "host stderr" }.Start();
    }

    /// <summary>Closing the host's standard input is its shutdown signal; it has three seconds to flush.</summary>
    public void StopHost()
    {
        if (host is null) return;
        try
        {
            host.StandardInput.Close();
            // A host still running after 3000 ms is killed. Errors from a host that has already
            // exited are ignored.
            if (!host.WaitForExit(3000)) host.Kill();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or Win32Exception)
        {
        }
    }

    /// <summary>Schedules work on the UI thread; safe from any thread.</summary>
    public void RunOnUi(Action fn) => queue.TryEnqueue(() => fn());

    public void After(TimeSpan delay, Action fn) =>
        Task.Delay(delay).ContinueWith(_ => RunOnUi(fn), TaskScheduler.Default);

    private nint? AppMessage(uint m, nint wp, nint lp)
    {
        // Dispatcher stays null until StartHost assigns it. Messages that arrive before then get
        // default handling.
        if (Dispatcher == null) return null;
        switch (m)
        {
            case WM_TRAY_CALLBACK:
                if (tray is null) break;
                // The tray callback's event code is in the low word of lParam.
                tray.Message((uint)LoWord(lp));
                return 0;
            case WM_HOTKEY:
                // wParam is the hotkey id, and the high word of lParam is the virtual key.
                Dispatcher.Hotkey((int)wp, (uint)HiWord(lp));
                // A local shortcut edge fires once as a key goes down; polling follows the chord
                // until the modifiers have been let go, which is when it ends.
                if (Dispatcher.HotkeysHeld)
                    SetTimer(appWindow.Hwnd, HotkeyHeldTimer, 30, 0);
                return 0;
            case WM_TIMER:
                if (wp == (nint)HotkeyHeldTimer)
                {
                    // The high bit of GetAsyncKeyState means the key is down at this moment.
                    Dispatcher.PollHeldHotkeys(vk => (GetAsyncKeyState((int)vk) & 0x8000) != 0);
                    if (!Dispatcher.HotkeysHeld) KillTimer(appWindow.Hwnd, HotkeyHeldTimer);
                    return 0;
                }
                break;
            case WM_CLIPBOARDUPDATE:
                clipboardWatcher.Changed();
                return 0;
            case WM_INPUT:
                attention.Input(lp);
                return null;  // DefWindowProc releases the input slot after WM_INPUT is acknowledged
            case WM_POWERBROADCAST:
                attention.Power(wp, lp);
                return null;
            case WM_SETTINGCHANGE:
                // lParam names the setting area that changed, and it may be null.
                // "ImmersiveColorSet" arrives when the system's light or dark choice changes.
                if (lp != 0 && Marshal.PtrToStringUni(lp) == "ImmersiveColorSet")
                {
                    Retheme();
                    Dispatcher.Events.Theme(SystemQueries.Theme());
                }
                // For WM_SETTINGCHANGE, wParam is the SPI action. The work area changes when the
                // taskbar is moved, resized or auto-hidden.
                if ((uint)wp == SPI_SETWORKAREA) DisplaysChanged();
                return null;
            case WM_DISPLAYCHANGE:
                DisplaysChanged();
                return null;
            case WM_COPYDATA:
            {
                // A second `Talvelor.exe "talvelor://..."` hands its link over as WM_COPYDATA and
                // then exits; the page this process was started for never saw the command.
                if (Dispatcher is null || Dispatcher.Quitting || Dispatcher.ShuttingDown ||
                    Dispatcher.Events.QuitRequested || SessionEnding) return 0;
                // The buffer belongs to the sender and is valid only during this message, so it is
                // read before returning.
                var data = Marshal.PtrToStructure<NativeMethods.CopyDataStruct>(lp);
                var links = new List<string>();
                // An empty, null or oversized payload (1 MiB or more) yields no links.
                if (data.Size is > 0 and < 1048576 && data.Buffer != 0)
                    unsafe
                    {
                        links = DeepLinks.Received(new ReadOnlySpan<byte>((void*)data.Buffer, (int)data.Size));
                    }
                foreach (var link in links) Dispatcher.Link(link);
                // A second launch without a link brings the app's windows forward instead.
                if (links.Count == 0) Dispatcher.Events.Activate(WindowsOnScreen());
                // Returning 1 tells the sender the data was taken.
                return 1;
            }
            case WM_QUERYENDSESSION:
                // The session is ending—sign-out, restart, shutdown—and Windows asks before
                // acting. The host's shutdown and the windows' destruction must then let the
                // session end instead of quitting.
                SessionEnding = true;
                // Returning nonzero allows the session to end.
                return 1;
            case WM_ENDSESSION:
                if (wp != 0)
                {
                    // Frames are saved here because Quit destroys every window without saving its
                    // frame.
                    foreach (var w in windows.Values) w.SaveFrame();
                    Dispatcher.Events.Quit();
                }
                else
                    // The session did not end after all.
                    SessionEnding = false;
                // wParam 0 means the end was cancelled. Windows that were readied for it are
                // brought back.
                if (wp == 0)
                    foreach (var w in windows.Values.ToList()) w.Resume();
                return 0;
        }
        // TaskbarCreated is broadcast when Explorer restarts. The tray icon is gone by then and
        // must be added again.
        if (m == appWindow.TaskbarCreated && tray is not null) { tray.Add(); return 0; }
        return null;
    }

    private void DisplaysChanged()
    {
        island.DisplaysChanged();
        // The host hears of it too, for the windows it places on the displays.
        Dispatcher?.Events.DisplaysChanged();
    }


    public void Init(InitSpec spec)
    {
        Script = spec.Script;
        dataDir = spec.Webview.DataDir;
        Debug = spec.Webview.Debug;
        Root = spec.Scheme.Root;
        // With an empty frame file there is no store, and every window opens at its default frame.
        if (spec.FrameFile != "") Frames = new FrameStore(spec.FrameFile);
        try
        {
            WindowIcon = Tray.IconFromPng(File.ReadAllBytes(
                Path.Combine(Path.GetDirectoryName(spec.Tray.Icon) ?? "", "icon.png")));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        // Notifications carry the shell icon under the app's own name.
        try
        {
            var icon = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(spec.Tray.Icon) ?? "", "icon.png"));
            SystemQueries.RegisterAppId(File.Exists(icon) ? icon : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            Log.Warn("cannot name the app for notifications", new() { ["error"] = e.Message });
        }

        // Init can run more than once. The old tray icon is removed before a new one is added so
        // two icons never show, while the toaster is started only the first time.
        tray?.Remove();
        tray = new Tray(appWindow.Hwnd, Dispatcher.Events, Log, spec.Tray.Icon, spec.Tray.Tooltip, WindowsOnScreen);
        // A notification click is handed to the UI thread before it reaches the dispatcher.
        toaster ??= Toaster.Start(ExePath, (tag, action) => RunOnUi(() => Dispatcher.Events.NotifyClick(tag, action)),
            Log);
        StartEnvironment();
    }

    /// <summary>
    /// The machine-bound key a local file's bytes are sealed under: the machine id mixed with
    /// the file's own physical identity, read here where the Win32 volume queries live.
    /// </summary>
    public byte[] MasterKey(string file) => SystemQueries.MasterKey(file);

    private const string BrowserArgumentsVariable = "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS";

    // One environment for every window, created on demand: its browser process—one per profile
    // directory—runs at full speed, while a window that was never shown never starts a renderer.
    private bool envStarted;
    private int envGeneration;
    private List<Action> envWaiters = new();
    private readonly Dictionary<string, Task<CoreWebView2Environment>> captureEnvironments = new();
    private readonly SemaphoreSlim captureGate = new(1, 1);

    /// <summary>
    /// Creates the shared WebView2 environment once, with autoplay allowed without a gesture in
    /// the browser arguments that both the environment options and the
    /// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS variable carry.
    /// </summary>
    private async void StartEnvironment()
    {
        if (envStarted) return;
        envStarted = true;
        // Each attempt takes a generation number. ResetEnvironment bumps the counter, so a
        // creation still in flight afterwards finishes into nothing instead of installing an
        // environment already known to have failed.
        var generation = ++envGeneration;
        var dir = dataDir != "" ? dataDir : Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Talvelor", "WebView2");
        try { Directory.CreateDirectory(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        var options = new CoreWebView2EnvironmentOptions();
        var autoplayArguments = HostLaunch.Autoplay(
            System.Environment.GetEnvironmentVariable(BrowserArgumentsVariable));
        if (autoplayArguments != null)
        {
            System.Environment.SetEnvironmentVariable(BrowserArgumentsVariable, autoplayArguments);
            options.AdditionalBrowserArguments = autoplayArguments;
        }
        CoreWebView2Environment created;
        try { created = await CoreWebView2Environment.CreateWithOptionsAsync("", dir, options); }
        catch (Exception e) when (generation == envGeneration)
        {
            envStarted = false;
            Log.Error("WebView2 environment failed", new() { ["error"] = e.Message });
            Dialogs.ErrorBox("Talvelor needs WebView2", e.Message);
            return;
        }
        if (generation != envGeneration) return;  // a newer profile superseded this one

        Environment = created;
        // The list is swapped out before any waiter runs, so a waiter that queues more work cannot
        // change the list being walked.
        var waiters = envWaiters;
        envWaiters = new();
        foreach (var w in waiters) w();
        // A waiter may have reset the environment, which leaves it null again. Windows are
        // attached only while it still stands.
        if (Environment != null)
            foreach (var w in windows.Values.ToList()) if (w.NeedsAttach) w.Attach();
    }

    /// <summary>
    /// When the environment does not exist yet, the work is queued and a creation is started.
    /// StartEnvironment does nothing when one is already under way.
    /// </summary>
    public void WhenEnvironment(Action fn) { if (Environment != null) fn(); else { envWaiters.Add(fn); StartEnvironment(); } }

    /// <summary>
    /// One capture environment per source, shared by every caller that asks for it; a creation
    /// that failed is dropped so the next request tries again.
    /// </summary>
    public async Task<CoreWebView2Environment> CaptureEnvironment(string source)
    {
        // A request for a source already stored shares its task, whether that task is still
        // pending or has already resolved.
        if (captureEnvironments.TryGetValue(source, out var existing)) return await existing;
        // Stored before the first await: two callers for one source share the one creation.
        var task = StartCaptureEnvironment(source);
        captureEnvironments[source] = task;
        var created = await task;
        // Only a failed creation, which comes back null, is dropped. It is removed only while this
        // task is still the stored one, so a newer entry added after a ResetEnvironment survives.
        if (created == null && captureEnvironments.TryGetValue(source, out var current) && current == task)
            captureEnvironments.Remove(source);
        return created;
    }

    /// <summary>Creates the capture environment for a source, or null when it cannot be created.</summary>
    private async Task<CoreWebView2Environment> StartCaptureEnvironment(string source)
    {
        var dir = dataDir != "" ? dataDir : Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Talvelor", "WebView2");
        // Every character but an ASCII letter or digit becomes a dash, so "screen:1" gives
        // "screen-1" for the folder name.
        var slug = new string(source.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        // For example, a data dir of ...\WebView2 gives ...\WebView2-Capture\screen-1, a profile
        // of its own beside the shared one.
        var captureDir = Path.Combine(dir + "-Capture", slug);
        // Quotes are stripped and a trailing backslash is trimmed. Under Windows command-line
        // parsing, a backslash before the closing quote would escape it and run the source into
        // the arguments that follow.
        var arguments = "--lang=en-US \"--auto-select-desktop-capture-source=" +
            source.Replace("\"", "").TrimEnd('\\') +
            "\" --autoplay-policy=no-user-gesture-required --disable-features=WebRtcHideLocalIpsWithMdns";
        // The variable is process-wide: it carries these arguments only while this environment is
        // created, and gets its earlier value back afterwards.
        // One capture creation at a time, so each saves and restores the value from outside any other.
        await captureGate.WaitAsync();
        var previous = System.Environment.GetEnvironmentVariable(BrowserArgumentsVariable);
        try
        {
            Directory.CreateDirectory(captureDir);
            var options = new CoreWebView2EnvironmentOptions
            {
                Language = "en-US",
                AdditionalBrowserArguments = arguments
            };
            System.Environment.SetEnvironmentVariable(BrowserArgumentsVariable, arguments);
            var created = await CoreWebView2Environment.CreateWithOptionsAsync("", captureDir, options);
            Log.Info("WebView2 capture environment", new() { ["source"] = source });
            return created;
        }
        catch (Exception e)
        {
            Log.Error("WebView2 capture environment failed", new() { ["source"] = source, ["error"] = e.Message });
            return null!;
        }
        finally
        {
            // This runs on success and on failure alike, so a failed creation never leaves the
            // capture arguments in place for the shared environment.
            System.Environment.SetEnvironmentVariable(BrowserArgumentsVariable, previous);
            captureGate.Release();
        }
    }

    /// <summary>
    /// An environment has failed: every capture environment that resolved to it is dropped, and
    /// when it is the shared one, the next window that needs it creates a fresh one.
    /// </summary>
    public void ResetEnvironment(CoreWebView2Environment failed)
    {
        // The walk goes over a copy, because removing from the dictionary while enumerating it
        // would throw. Tasks still pending are left alone.
        foreach (var (key, task) in captureEnvironments.ToList())
            if (task.IsCompletedSuccessfully && task.Result == failed)
                captureEnvironments.Remove(key);

        if (Environment != failed) return;
        // Bumping the generation makes a creation still running for the failed environment discard
        // its result.
        envGeneration++;
        Environment = null;
        envStarted = false;
    }

    // The shared environment; null until the first window needs it, and again after it fails.
    public CoreWebView2Environment? Environment { get; private set; }

    public (Talvelor.Shell.Core.Frames.FrameRect? Frame, bool Maximized) RestoredFrame(WindowSpec spec)
    {
        // Panels, hidden windows and windows that do not remember get no saved frame and open at
        // their default placement.
        if (!spec.Remember || spec.Panel || spec.Hidden || Frames?.Get(spec.Id) is not { } saved)
            return (null, false);
        // The DPI is read at the saved title bar's center. A frame at 100,200 that is 800 wide is
        // sampled at 500,216, and the minimum size is converted to pixels at that scale.
        var dpi = Screens.MonitorDpi(saved.X + saved.Width / 2, saved.Y + TitleBarCenter);
        return (Core.Frames.FrameRestore.Restore(saved, Screens.WorkAreas(),
                spec.MinWidth.ToPx(dpi), spec.MinHeight.ToPx(dpi)),
            saved.Maximized);
    }

    public void OpenWindow(WindowSpec spec)
    {
        // A window id that is already open is reused: it navigates and shows instead of creating a
        // second window.
        if (windows.TryGetValue(spec.Id, out var existing))
        {
            existing.Navigate(spec.Url);
            existing.Show();
            if (existing.NeedsAttach) WhenEnvironment(existing.Attach);
            return;
        }
        ShellWindow w;
        try
        {
            w = new ShellWindow(this, spec, null);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            Log.Error("cannot create a window", new() { ["window"] = spec.Id, ["error"] = e.Message });
            // The host hears that the window closed, since the window it asked for never came.
            Dispatcher.Events.WindowClosed(spec.Id);
            return;
        }
        windows[spec.Id] = w;
        // The window is registered before it attaches, so it can be found by id while the
        // environment is still being created.
        if (w.SelectionPopBar) popBarHost.ShowsBar(w);
        WhenEnvironment(w.Attach);
    }
    public void Forget(ShellWindow w)
    {
        popBarHost.Forget(w);
        windows.Remove(w.Id);
        Dispatcher.Forget(w.Id);
    }

    public void Navigate(string window, string url) => windows.GetValueOrDefault(window)?.Navigate(url);
    public void Show(string window, bool keep = false) => windows.GetValueOrDefault(window)?.Show(keep);
    /// <summary>The app windows that are shown on a monitor.</summary>
    public IReadOnlyList<string> WindowsOnScreen()
    {
        return windows.Values.Where(w => w.IsAppWindow && w.OnScreen).Select(w => w.Id).ToList();
    }
    public void Hide(string window) => windows.GetValueOrDefault(window)?.Hide();
    public void Close(string window) => windows.GetValueOrDefault(window)?.Close();
    public void Size(string window, int width, int height) =>
        windows.GetValueOrDefault(window)?.Size(width, height);
    public void Title(string window, string title) => windows.GetValueOrDefault(window)?.SetTitle(title);
    public void ContextReady(string window) => windows.GetValueOrDefault(window)?.ContextReady();
    public void Post(string window, string json) => windows.GetValueOrDefault(window)?.Post(json);

    public void SetTrayMenu(IReadOnlyList<TrayItem> items)
    {
        if (tray is not null) tray.Items = items;
    }

    /// <summary>
    /// A toast with click actions; the tray's plain balloon when no toast could be shown.
    /// </summary>
    public void Notify(string title, string body, string tag, IReadOnlyList<NotifyAction> actions)
    {
        if (toaster?.Show(title, body, tag, actions) != true) tray?.Notify(title, body, tag);
    }

    /// <summary>The brief notice overlay, in the app's theme.</summary>
    public void Hud(string text, HudStyle style)
    {
        hud.Show(text, Theme == "dark", style);
    }

    public void InlineShow(InlineBarShowOp op)
    {
        if (windows.GetValueOrDefault(op.Window) is not { InlineBar: { } bar } w) return;
        if (!GetCursorPos(out var cursor))
            return;
        var monitor = MonitorFromPoint(cursor, MONITOR_DEFAULTTONEAREST);
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfoW(monitor, ref info)) return;
        // The scale the panel and its placement are stated in: the monitor under the pointer.
        var scale = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpix, out _) == 0 && dpix > 0 ? dpix / 96.0 : 1.0;
        var work = info.Work;
        var rect = Core.Native.InlinePlan.Place(cursor.X, cursor.Y,
            new Rect(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top), scale);
        bar.Show(op);
        var frame = w.PlaceAt(rect.X, rect.Y, rect.Width, rect.Height);
        var follow = inlineFollow ??= new InlineFollower(queue);
        // The follower tracks the frame the window actually took, and the planned rect only when
        // PlaceAt returned none.
        var display = frame is { } placed ? (Rect?)new Rect(placed.Left, placed.Top,
            placed.Right - placed.Left, placed.Bottom - placed.Top) : null;
        follow.Start(w, paste.Target(), display ?? rect);
        Log.Info("inline bar shown", new() { ["window"] = op.Window, ["x"] = rect.X, ["y"] = rect.Y });
    }

    public void InlineHide(string window)
    {
        if (windows.GetValueOrDefault(window) is not { InlineBar: { } bar } w) return;
        inlineFollow?.Stop();
        bar.Hide();
        w.Park();
    }

    /// <summary>The capsule's response lands only while the anchor still stands (closed on a spinner would spin there forever), and the capsule follows the anchor for as long as both stand.</summary>
    private DispatcherQueueTimer? signInWatch;

    public void InlineSignIn(InlineSignInOp op)
    {
        // Only one watch ever runs. Every call stops the previous one, including a call that hides
        // the capsule.
        signInWatch?.Stop();
        if (windows.GetValueOrDefault(op.Window) is not { SignInCapsule: { } capsule } w) return;
        // A null or empty phase hides the capsule.
        if (op.SignIn?.Phase is not { Length: > 0 })
        {
            capsule.Hide();
            w.Park();
            return;
        }

        var size = capsule.Fill(op);
        var anchor = SignInAnchor(op.Anchor);
        PlaceSignIn(w, anchor, size);
        Log.Info("inline sign-in shown", new() { ["phase"] = op.SignIn.Phase, ["anchored"] = anchor != null });

        // Only the "gate" phase with an anchor on screen is watched. Other phases are placed once.
        if (op.SignIn.Phase != "gate" || anchor == null) return;
        var watch = signInWatch = queue.CreateTimer();
        watch.Interval = TimeSpan.FromMilliseconds(250);
        watch.Tick += (_, _) =>
        {
            var now = SignInAnchor(op.Anchor);
            if (now == null)
            {
                watch.Stop();
                Log.Info("inline sign-in dismissed: the pill went", new());
                Dispatcher.Events.InlineAction(op.Anchor, "signIn:dismiss");
            }
            else if (now != anchor)
            {
                anchor = now;
                PlaceSignIn(w, now, size);
            }
        };
        watch.Start();
    }

    /// <summary>The hosting window's rect in screen coordinates, or null when it is not visibly on screen.</summary>
    private Rect? SignInAnchor(string id)
    {
        if (windows.GetValueOrDefault(id) is not { } host) return null;
        // A minimized window sits near -32000, so a left edge at or below -30000 counts as off
        // screen.
        if (!IsWindowVisible(host.Hwnd) || !GetWindowRect(host.Hwnd, out var r) || r.Left <= -30000)
            return null;
        return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    private void PlaceSignIn(ShellWindow w, Rect? anchor, Size size)
    {
        var monitor = anchor is { } a
            ? MonitorFromPoint(new(){X = a.X + a.Width / 2, Y = a.Y + a.Height / 2}, MONITOR_DEFAULTTONEAREST)
            : GetCursorPos(out var p) ? MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST) : 0;
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        // The monitor's work area, a 1920×1040 stand-in when it cannot be read.
        var work = monitor != 0 && GetMonitorInfoW(monitor, ref info)
            ? new Rect(info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top)
            : new Rect(0, 0, 1920, 1040);
        // The monitor's scale, as InlineShow reads it; 1 where it cannot be read.
        var scale = monitor != 0 && GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpix, out _) == 0 && dpix > 0
            ? dpix / 96.0 : 1.0;
        var rect = SignInCapsulePlan.Place(anchor, size.Width, size.Height, work, scale);
        w.PlaceAt(rect.X, rect.Y, rect.Width, rect.Height);
    }

    public void FlyCapture(WindowShot shot, string land, string to, Action<bool> done)
    {
        if (land == "")
        {
            fly.Fly(shot, FlyTarget(to), done);
            return;
        }
        // Reduced motion skips the landing, exactly as on the Mac.
        if (!new UISettings().AnimationsEnabled) { done(false); return; }
        fly.Land(shot, land == "pill", done);
    }

    private CaptureFlyTarget? FlyTarget(string to)
    {
        // The smart bar's target, or for any name but the chat window, the island's.
        if (to == "smart_bar")
            return windows.Values.Select(w => w.SmartBar?.FlyTarget()).FirstOrDefault(t => t != null);
        if (to != "chat_window")
            return windows.Values.Select(w => w.Island?.FlyTarget()).FirstOrDefault(t => t != null);
        // The Mac names no target when the chat surface is closed.
        if (!windows.TryGetValue(to, out var chat) || !IsWindowVisible(chat.Hwnd)
            || !GetWindowRect(chat.Hwnd, out var hit)) return null;

        // GetDpiForWindow returns 0 for a window it cannot read. The floor of 1 keeps the scale
        // above zero.
        var hitDpi = Math.Max(1u, GetDpiForWindow(chat.Hwnd)) / 96.0;
        var (x, y) = CaptureFly.ChatSlot(
            new(hit.Left, hit.Top, hit.Right - hit.Left, hit.Bottom - hit.Top), hitDpi);
        return new(x, y, 124, 32, 16);
    }
    public void ClearNotification(string tag)
    {
        toaster?.Clear(tag);
        tray?.ClearNotification(tag);
    }

    public bool RegisterHotkey(int id, uint mods, uint vk) =>
        NativeMethods.RegisterHotKey(appWindow.Hwnd, id, mods, vk);
    public void UnregisterHotkey(int id) => NativeMethods.UnregisterHotKey(appWindow.Hwnd, id);

    public void OpenExternal(string url)
    {
        // ShellExecute hands the scheme to Windows' default handler—any scheme, which is the
        // leak: an installer-registered custom scheme would be launched from a widget page.
        if (ExternalLinks.Allowed(url))
            ShellExecuteW(0, "open", url, null, null, SW_SHOWNORMAL);
    }

    /// <summary>The app's theme: the chosen one, else the system's.</summary>
    private string Theme => appearance is "light" or "dark" ? appearance : SystemQueries.Theme();

    /// <summary>The smart bar's theme: its own choice, else the app's.</summary>
    private string SmartBarTheme => smartBarAppearance is "light" or "dark" ? smartBarAppearance : Theme;

    public void SetAppearance(string theme, string smartBar)
    {
        appearance = theme;
        smartBarAppearance = smartBar;
        Retheme();
    }

    /// <summary>The theme changed: re-derive it for every window that follows it.</summary>
    private void Retheme()
    {
        var resolved = Theme;
        foreach (var w in windows.Values)
            // The smart bar follows its own theme, then the app's.
            if (w.SmartBar != null) w.ApplyTheme(SmartBarTheme);
            else if (w.FollowsSystemTheme) w.ApplyTheme(resolved);
    }

    public void SetLaunchAtLogin(bool enabled)
    {
        // Only the installed app is offered this; a checkout, run for development, must not
        // write a machine-wide autostart entry that outlives it.
        if (!packaged) return;
        // This is reached only in packaged builds.
        try { SystemQueries.SetRunAtLogin(enabled, ExePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warn("launch at login failed", new() { ["enabled"] = enabled, ["error"] = e.Message });
            return;
        }
        Log.Info("launch at login", new() { ["enabled"] = enabled });
    }

    public void Quit()
    {
        // Every window goes down without saving its frame, then the app exits.
        foreach (var w in windows.Values.ToList()) w.Destroy(false);
        paste.Unwatch();
        tray?.Remove();
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    // --- native pickers, anchored to the frontmost owned window so they center over the shell's own
    // UI: the foreground window when it is the shell's, else the topmost panel on screen.
    private nint Owner()
    {
        var fg = NativeMethods.GetForegroundWindow();
        // The foreground window is used as the owner only when it is one of the shell's own.
        if (windows.Values.Any(w => w.Hwnd == fg)) return fg;
        var panels = windows.Values.Where(w => w.Panel && w.OnScreen)
            .Select(w => w.Hwnd).ToHashSet();
        if (panels.Count == 0) return 0;
        // The walk follows Z-order from the top, so the first panel it meets is the topmost one.
        // Owner 0 means the picker has no owner.
        for (var h = NativeMethods.GetTopWindow(0); h != 0 && panels.Count > 0;
             h = NativeMethods.GetWindow(h, NativeMethods.GW_HWNDNEXT))
            if (panels.Contains(h)) return h;
        return 0;
    }

    public List<string> OpenDialog(OpenDialogSpec spec) => Dialogs.Open(spec, Owner());
    public string? SaveDialog(SaveDialogSpec spec) => Dialogs.Save(spec, Owner());
    public int MessageBox(MessageSpec spec) => Dialogs.Message(spec, Owner());

    public void Form(FormSpec spec, Action<FormAnswer> answer)
    {
        Log.Info("form shown", new() { ["choices"] = spec.Choices.Count, ["fields"] = spec.Fields.Count });
        FormWindow.Show(spec, Owner(), WindowIcon, a =>
        {
            Log.Info("form answered", new() { ["button"] = a.Button, ["chose"] = a.Choice >= 0 });
            answer(a);
        });
    }

    public void ClipboardWriteText(string text, string? html = null, string? rtf = null) => clipboard.WriteText(text, html, rtf);
    public string ClipboardReadText() => clipboard.ReadText();
    public ClipboardRichText ClipboardReadFormats() => clipboard.ReadFormats();
    public void ClipboardWriteFiles(IReadOnlyList<string> paths) => clipboard.WriteFiles(paths);

    public void ClipboardWriteImage(byte[] encoded) => clipboard.WriteImage(encoded);

    // --- system info (the host's system-info service; answered off the UI thread like the clipboard) ---
    public SystemInfo SystemInfo() => SystemQueries.Info();
    public FrontApp FrontApp() => paste.FrontApp();
    /// <summary>The user's attention state, with whether a full-screen window covers the island.</summary>
    public Attention Attention() => attention.Read(island.CoveredForFullScreen);

    /// <summary>The keyboard layouts and input methods installed for the user.</summary>
    public IReadOnlyList<KeyboardInputSource> InputSources() => KeyboardProfiles.List();

    public ShownProcess ShowProcess(int pid) => ProcessWindowHost.Show(pid);

    public string WriteAppShortcut(InstalledAppShortcut shortcut) => InstalledAppShell.Shortcut(shortcut, ExePath);

    public void WriteAppEntry(string subkey, InstalledAppEntry entry) => InstalledAppShell.Entry(subkey, entry, ExePath);

    public void RevealFile(string path) => InstalledAppShell.Reveal(path);

    public void Paste(PasteSpec spec, Action<object?, string?> answer)
    {
        // An inline paste from a window whose inline bar is up goes to the window its follower tracks.
        var follow = inlineFollow;
        paste.Run(spec, answer,
            spec.Inline != "" && windows.GetValueOrDefault(spec.Inline) is { InlineBar: not null }
                ? follow?.Host ?? 0 : 0, false);
    }

    // --- lookups the services are built with
    ShellWindow? windowById(string id) => windows.GetValueOrDefault(id);
    void smartBarClick(string id, int x, int y) => Dispatcher.SmartBar.Clicked(id, x, y);
    void smartBarEscape(string id) => Dispatcher.SmartBar.Key(id, VkEscape, false, false, false, false);
    void smartBarReturn(string id) => Dispatcher.SmartBar.PrimaryResult(id);
    ShellWindow? popBarView(string id) => windows.GetValueOrDefault(id);
    ShellWindow? islandView(string id) => windows.GetValueOrDefault(id);
    nint sidePanelParent() => appWindow.Hwnd;
    string currentTheme() => Theme;
    IEnumerable<ShellWindow> allWindows() => windows.Values;
    string iconForFile(string path) => DefaultApps.IconForFile(path);
    (double X, double Y, double Scale)? islandCaptureTile() =>
        windows.Values.Select(w => w.Island?.CaptureTile()).FirstOrDefault(tile => tile is not null);
}
