/*
 * Runs the desktop shell around a separate host process: Start launches it, a background thread
 * reads ops from its stdout and hands each one to the Dispatcher on the UI thread, and events go
 * back to it through its stdin. Init, sent through the host, sets the script, data folder, frame
 * store, tray and notifications, then starts building the WebView2 environment; new windows only
 * attach once that build has finished or failed. Every window lives in one dictionary keyed by id,
 * and most platform methods look windows up there and do nothing for an unknown id. AppMessage
 * handles the hidden message window's traffic: tray, hotkeys, clipboard, input, power, displays,
 * deep links and session end.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Dispatch;
using Talvelor.Shell.Core.Frames;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Protocol;
using Talvelor.Shell.Core.Proxy;
using Talvelor.Shell.Native;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using NativeMethods = Talvelor.Shell.Native.NativeMethods;

namespace Talvelor.Shell;

/// <summary>
/// The shell side: the one message loop, the host's own process (its stdout is the op channel, its
/// stdin the event channel), and every window. Ops arrive on a background reader that hops onto the
/// UI thread before touching a window.
/// </summary>
internal sealed partial class ShellApp : IShellPlatform
{
    /// <summary>
    /// The UI thread's queue; RunOnUi, After, the sign-in timer and the inline follower all post
    /// through it.
    /// </summary>
    private readonly DispatcherQueue queue;
    private readonly string[] args;
    /// <summary>
    /// Hidden window that owns the hotkeys, the tray icon, the clipboard listener and the polling
    /// timer; its messages arrive in AppMessage.
    /// </summary>
    private readonly MessageWindow appWindow;
    private readonly ShellClipboard clipboard;
    private readonly ClipboardWatcher clipboardWatcher;
    private readonly Paste paste;
    private readonly PopBarHost popBarHost;
    /// <summary>
    /// Created on the first InlineShow and kept for later shows.
    /// </summary>
    private InlineFollower? inlineFollow;
    private readonly ProxyResolver proxy;
    /// <summary>
    /// Every open ShellWindow by its spec id; OpenWindow adds to it and Forget removes from it, so
    /// an id maps to at most one window.
    /// </summary>
    private readonly Dictionary<string, ShellWindow> windows = new();
    private readonly IslandHost island;
    private readonly AttentionReader attention;
    private readonly HudOverlay hud;
    private readonly FlyOverlay fly;
    /// <summary>
    /// Timer id passed to SetTimer while a hotkey is held, and matched again in the WM_TIMER case
    /// to tell this timer apart from others.
    /// </summary>
    private const nuint HotkeyHeldTimer = 18517;
    /// <summary>
    /// Message id that AppMessage answers as the tray icon's callback.
    /// </summary>
    private const uint TrayCallback = 0x8001;
    /// <summary>
    /// The clipboard-update window message, handed on to the clipboard watcher.
    /// </summary>
    private const uint ClipboardUpdate = 0x031D;
    /// <summary>
    /// The SPI_SETWORKAREA code, compared with WM_SETTINGCHANGE's wParam to spot a changed work
    /// area.
    /// </summary>
    private const uint SpiSetWorkArea = 0x2F;
    /// <summary>
    /// Offset below a saved frame's top edge at which RestoredFrame samples the monitor DPI.
    /// </summary>
    private const int TitleBarCenter = 16;
    /// <summary>
    /// Virtual-key code for Escape, sent to the Smart Bar when its Escape callback fires.
    /// </summary>
    private const int VkEscape = 0x1B;
    /// <summary>
    /// The host process; null until StartHost succeeds, and StopHost does nothing while it is null.
    /// </summary>
    private Process? host;
    /// <summary>
    /// Set in Start from the located resources; SetLaunchAtLogin only acts when it is true.
    /// </summary>
    private bool packaged;
    private Tray? tray;
    private Toaster? toaster;
    /// <summary>
    /// The app's chosen palette; any value other than "light" or "dark" means follow the system.
    /// </summary>
    private string? appearance;
    private string? smartBarAppearance;
    /// <summary>
    /// The WebView2 data folder from Init; empty means StartEnvironment falls back to a folder
    /// under local app data.
    /// </summary>
    private string dataDir = "";

    public TagLog Log { get; }
    /// <summary>
    /// Null until StartHost creates it, despite the null-forgiving initialiser; AppMessage and the
    /// constructor's lambdas check for that or read it only when called.
    /// </summary>
    public Dispatcher Dispatcher { get; private set; } = null!;
    public string Script { get; private set; } = "";

    /// <summary>Whether the orchestrator asked for a Debug menu and developer tools.</summary>
    public bool Debug { get; private set; }

    /// <summary>The scheme root windows load from, used to tell ours apart from navigation away.</summary>
    public string Root { get; private set; } = "";

    /// <summary>Where each window's geometry is remembered across launches; null until Init says.</summary>
    public FrameStore? Frames { get; private set; }

    /// <summary>The icon forms show, read next to the tray icon at Init.</summary>
    public nint WindowIcon { get; private set; }

    /// <summary>The WebView2 environment, built on first use.</summary>
    public CoreWebView2Environment? Environment { get; private set; }

    /// <summary>
    /// Set when the environment build throws; WhenEnvironment then runs callers at once instead of
    /// queueing them, and they find Environment still null.
    /// </summary>
    private Exception? envError;
    /// <summary>
    /// Guards StartEnvironment so one build runs at a time; ResetEnvironment clears it.
    /// </summary>
    private bool envStarted;
    /// <summary>
    /// Callbacks waiting for the build; StartEnvironment swaps in a fresh list before running them.
    /// </summary>
    private List<Action> envWaiters = new();

    /// <summary>
    /// Resolves the app palette: an explicit "light" or "dark" wins, anything else asks the system.
    /// </summary>
    private string Theme => appearance is "light" or "dark" ? appearance! : SystemQueries.Theme();

    /// <summary>The palette the Smart Bar opens with: its own setting, else the app's.</summary>
    private string SmartBarTheme => smartBarAppearance is "light" or "dark"
        ? smartBarAppearance!
        : Theme;

    /// <summary>
    /// Computed once when the type is initialised and reused for logging and the host's
    /// environment.
    /// </summary>
    public static string Version { get; } = ShellVersion();

    /// <summary>
    /// The running version, as stamped into the assembly's informational version, without its build
    /// metadata.
    /// </summary>
    private static string ShellVersion()
    {
        // A missing attribute falls back to "0.0.0-dev".
        var raw = typeof(ShellApp).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "0.0.0-dev";

        // Everything from '+' on is build metadata: "1.4.2+abc123" becomes "1.4.2", and a string
        // without '+' is returned as it is.
        var stamp = raw.IndexOf('+');
        return stamp >= 0 ? raw[..stamp] : raw;
    }

    /// <summary>
    /// Builds every service up front; none of them reaches the host until StartHost creates the
    /// Dispatcher.
    /// </summary>
    public ShellApp(DispatcherQueue queue, string[] args)
    {
        this.queue = queue;
        this.args = args;
        // Created first because several services below take the log.
        Log = new TagLog(this);
        // The lambda reads appWindow only when called, so it can be built before appWindow is
        // assigned below.
        clipboard = new ShellClipboard(() => appWindow.Hwnd);
        clipboardWatcher = new ClipboardWatcher(() => appWindow.Hwnd, () => SessionEnding, () => Log);
        appWindow = new MessageWindow(AppMessage, RunOnUi);
        // Offers only windows that have a LiveScreen, re-filtered each time it is enumerated.
        LiveScreen = new LiveScreenTargets(() => windows.Values.Where(window => window.LiveScreen is not null));

        // Proxy settings come from environment variables, with WinHTTP as the platform lookup.
        proxy = new ProxyResolver(
            environment: System.Environment.GetEnvironmentVariable,
            platform: query =>
            {
                var result = Proxy.WinHttp.GetProxyForUrl(query.Url, query.Script);
                // Only a PAC result maps to ProxyMode.Pac; every other WinHTTP mode is treated as
                // direct.
                return result.Mode == Proxy.WinHttp.Mode.Pac ? ProxyMode.Pac : ProxyMode.Direct;
            });

        // Gives the island host a live view of the windows' islands and an event writer; before
        // StartHost, events go to Stream.Null and are dropped.
        island = new IslandHost(
            () => windows.Values.Select(window => window.Island).Where(island => island is not null),
            () => Dispatcher?.Events ?? new EventWriter(Stream.Null),
            queue);
        // Exposes the same IslandHost instance through the IIslandHost property.
        Island = island;

        // Unlike most services here, it takes appWindow.Hwnd now rather than through a lambda.
        Selection = new Selection(
            () => Dispatcher?.Events ?? new EventWriter(Stream.Null),
            appWindow.Hwnd,
            Log);
        popBarHost = PopBarHost.Live(Log);
        // The paste target is the handle of the first window that reports itself as the "popBar",
        // or 0 when there is none.
        paste = new Paste(() => windows.Values.FirstOrDefault(window => window.IsOn(window.Hwnd, "popBar"))?.Hwnd ?? 0, () => Dispatcher);

        Capture = new ScreenCapture();
        Locator = new CursorLocator();
        Windows = new WindowReader(() => appWindow.Hwnd);
        WindowManager = new WindowManager();
        FileManager = new FileManagerReader();
        ComputerUse = new Shell.ComputerUse(Capture, Windows);
        PopBar = popBarHost;
        // Snippet keywords send keys, write text to the clipboard and pass input keys to the host
        // through Dispatcher.Events, which is read only when a key arrives.
        SnippetKeywords = new SnippetKeywordHost(SendKeyCombo, text => clipboard.WriteText(text), () => Dispatcher,
            onNextKey: OnNextSnippetKey, onInput: keys => Dispatcher.Events.InputKeys(keys), log: Log);
        attention = new AttentionReader(island.IsGranted);
        // The HUD reads the foreground window and a millisecond tick count when it needs them.
        hud = new HudOverlay(() => Windows.ForegroundWindow(), () => System.Environment.TickCount64);
        fly = new FlyOverlay(() => Windows.ForegroundWindow(), () => Capture?.IsSupported == true);
        // Each Smart Bar callback looks its window up by id, so an unknown id gives null or false;
        // clicks, Escape and Return go to the Dispatcher through the lookups at the end.
        SmartBar = new SmartBarHost(
            () => Dispatcher,
            id => windows.GetValueOrDefault(id)?.SmartBar,
            id => windows.GetValueOrDefault(id)?.EnsureSmartBar(),
            smartBarClick,
            smartBarEscape,
            smartBarReturn,
            id => windows.GetValueOrDefault(id)?.FlyTarget() is not null);
        // These view hosts lazily create their view inside the windows with the fixed ids
        // "popBar", "island" and "avatar", and nothing happens while such a window is missing.
        PopBarView = new PopBarViewHost(
            () => windows.GetValueOrDefault("popBar")?.EnsurePopBarView());
        IslandView = new IslandViewHost(
            () => windows.GetValueOrDefault("island")?.EnsureIslandView());
        Avatar = new AvatarHost(
            () => windows.GetValueOrDefault("avatar")?.EnsureAvatar());
        AvatarMusic = new AvatarMusicHost(AvatarMusicProvider);
        SidePanelPage = new SidePanelPageHost(id => windows.GetValueOrDefault(id)?.EnsureSidePanelPage());
        DefaultApps = new DefaultAppsReader();
        InstalledApplications = new InstalledApplicationsReader();
        Thumbnails = new DwmThumbnails();
        PdfPages = new WindowsPdfPages();
        Microphone = new WasapiCapture();
        SystemAudio = new LoopbackRecorder();
    }

    /// <summary>
    /// Returns false when the host cannot run, after showing an error box; the caller gets true
    /// only once the host is started and any launch links have gone to the Dispatcher.
    /// </summary>
    public bool Start(IEnumerable<string> links)
    {
        // Starts watching for paste targets before the host exists.
        paste.Watch();

        var resources = HostLaunch.Locate(
            AppContext.BaseDirectory,
            System.Environment.GetEnvironmentVariable,
            File.Exists);
        // Remembered for SetLaunchAtLogin.
        packaged = resources.Packaged;

        // A packaged build registers the scheme on every start; a source build only when asked to.
        if (resources.Packaged || System.Environment.GetEnvironmentVariable("TALVELOR_SHELL_REGISTER_SCHEME") == "1")
        {
            // Failing to register is logged but does not stop the launch.
            try { SystemQueries.RegisterScheme(ExePath); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Log.Warn("cannot register talvelor://", new() { ["error"] = error.Message });
            }
        }

        // A non-null result describes why the host cannot start; a launch exception below fills it
        // too, so both paths end in one error box.
        var blocked = HostLaunch.Problem(resources, File.Exists);
        if (blocked is null)
        {
            try
            {
                StartHost(resources);
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
            {
                blocked = error.Message;
            }
        }

        if (blocked is not null)
        {
            // Without the orchestrator there is no app to shell: saying so beats a window that
            // hangs.
            Log.Error("cannot start the host", new Dictionary<string, object?>
            {
                ["error"] = blocked, ["node"] = resources.Node, ["entry"] = resources.Entry,
            });
            Dialogs.ErrorBox("Talvelor could not start", blocked);
            return false;
        }

        // Launch links can only go out after StartHost, because the Dispatcher it creates is what
        // handles them.
        foreach (var link in links)
            Dispatcher.Link(link);

        Log.Info("shell started", new() { ["version"] = Version, ["packaged"] = resources.Packaged });
        return true;
    }

    /// <summary>
    /// Falls back to "Talvelor.exe" in the base directory when the runtime cannot report the
    /// process path.
    /// </summary>
    private static string ExePath => System.Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Talvelor.exe");

    // MARK: The host

    private void StartHost(HostResources resources)
    {
        // All three standard streams are redirected: stdin carries events, stdout ops and stderr
        // log text, and no console window is shown.
        var startInfo = new ProcessStartInfo(resources.Node)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The entry file is the sole argument; everything else goes in through environment
        // variables from HostLaunch.Env.
        startInfo.ArgumentList.Add(resources.Entry);
        foreach (var (name, value) in HostLaunch.Env(
            resources, Version, args, ExePath))
            startInfo.Environment[name] = value;

        // Process.Start returning null is turned into an exception that Start catches and shows.
        host = Process.Start(startInfo) ?? throw new InvalidOperationException("the host did not start");
        // Events to the host are written to its stdin.
        Dispatcher = new Dispatcher(this, new EventWriter(host.StandardInput.BaseStream), Log);

        // Ops arrive on this thread and hop to the UI thread before anything renders.
        var stdout = host.StandardOutput.BaseStream;
        // Reads ops until stdout ends; each op is queued to the UI thread so Dispatcher.Handle
        // never runs on this thread.
        new Thread(() =>
        {
            // Lines that do not parse as ops are logged, cut to 200 characters, and otherwise
            // ignored.
            OpReader.Read(stdout, op => RunOnUi(() => Dispatcher.Handle(op)), line =>
                Log.Warn("host wrote a line that is not an op", new() { ["line"] = HostLaunch.Truncate(line, 200) }));
            // stdout ending means the host is gone: it is logged as an error unless a quit or
            // session end was already underway, and the shell quits either way.
            RunOnUi(() =>
            {
                if (!Dispatcher.Quitting && !SessionEnding) Log.Error("host exited");
                Dispatcher.Quit();
            });
        })
        { IsBackground = true, Name = "host stdout" }.Start();

        // stderr is drained on its own thread so the host never blocks on a full pipe; each chunk
        // of up to 4096 characters is logged, cut to 2000.
        var stderr = host.StandardError;
        new Thread(() =>
        {
            var buffer = new char[4096];
            int read;
            while ((read = stderr.Read(buffer, 0, buffer.Length)) > 0)
                Log.Info("host stderr", new() { ["text"] = HostLaunch.Truncate(new string(buffer, 0, read), 2000) });
        })
        { IsBackground = true, Name = "host stderr" }.Start();
    }

    /// <summary>
    /// Closes the event channel first, waits up to three seconds for the host to exit, then kills
    /// it; errors from a process that is already gone are swallowed.
    /// </summary>
    public void StopHost()
    {
        if (host is null) return;
        try
        {
            host.StandardInput.Close();
            if (!host.WaitForExit(3000)) host.Kill();
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or Win32Exception) { }
    }

    /// <summary>Posts work to the UI thread; safe from any thread.</summary>
    public void RunOnUi(Action fn) => queue.TryEnqueue(() => fn());

    /// <summary>
    /// Waits on the thread pool, then posts fn to the UI thread, so fn always runs there.
    /// </summary>
    public void After(TimeSpan delay, Action fn)
    {
        _ = Task.Delay(delay).ContinueWith(
            _ => RunOnUi(fn), TaskScheduler.Default);
    }

    // MARK: Messages (UI thread)

    private nint? AppMessage(uint msg, nint wParam, nint lParam)
    {
        // Before StartHost there is no Dispatcher, so every message is left unanswered.
        if (Dispatcher is null) return null;

        switch (msg)
        {
            // The low word of lParam carries the tray event, passed on to the tray.
            case TrayCallback:
                if (tray is null) break;
                tray.Message((uint)NativeMethods.LoWord(lParam));
                return 0;

            // The hotkey id is in wParam and the virtual key in lParam's high word.
            case WM.HOTKEY:
                Dispatcher.Hotkey((int)wParam, (uint)NativeMethods.HiWord(lParam));
                // While a hotkey is held, poll its keys until they are let go.
                if (Dispatcher.HotkeysHeld)
                    _ = NativeMethods.SetTimer(appWindow.Hwnd, HotkeyHeldTimer, 30, 0);
                // A 30 ms timer starts while the dispatcher reports a hotkey held.
                return 0;

            // Each tick polls the held keys, where a set high bit of GetAsyncKeyState means down,
            // and kills the timer once none is held.
            case WM.TIMER when (nuint)wParam == HotkeyHeldTimer:
                Dispatcher.PollHeldHotkeys(vk => (NativeMethods.GetAsyncKeyState((int)vk) & 0x8000) != 0);
                if (!Dispatcher.HotkeysHeld) _ = NativeMethods.KillTimer(appWindow.Hwnd, HotkeyHeldTimer);
                return 0;

            case ClipboardUpdate:
                clipboardWatcher.Changed();
                return 0;

            // Raw input and power notices feed the attention reader but still return null.
            case WM.INPUT:
                attention.Input(lParam);
                return null;

            case WM.POWERBROADCAST:
                attention.Power(wParam, lParam);
                return null;

            case WM.SETTINGCHANGE:
                // "ImmersiveColorSet" marks a colour-scheme change: windows are rethemed and the
                // host is told the system theme.
                if (lParam != 0 && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet")
                {
                    Retheme();
                    Dispatcher.Events.Theme(SystemQueries.Theme());
                }
                // The work area changed: re-place what floats above the desktop.
                if ((uint)wParam == SpiSetWorkArea) DisplaysChanged();
                return null;

            case WM.DISPLAYCHANGE:
                DisplaysChanged();
                return null;

            // Reads a WM_COPYDATA block from another instance, parsing its bytes as deep links
            // only when the size is from 1 byte to under 1 MiB and the buffer is not null.
            case WM.COPYDATA:
                var data = Marshal.PtrToStructure<NativeMethods.CopyDataStruct>(lParam);
                var links = new List<string>();
                if (data.Size is > 0 and < 1024 * 1024 && data.Buffer != 0)
                    unsafe
                    {
                        links = DeepLinks.Received(new ReadOnlySpan<byte>((void*)data.Buffer, (int)data.Size));
                    }

                // Each link goes to the host; with none, the host is asked to activate and told
                // which app windows are on screen.
                foreach (var link in links) Dispatcher.Events.Link(link);
                if (links.Count == 0) Dispatcher.Events.Activate(WindowsOnScreen());
                // Returning 1 tells the sender the data was taken.
                return 1;

            case WM.QUERYENDSESSION:
                // The session may be closing: a host that exits now is not an error.
                SessionEnding = true;
                // Answering 1 lets the session end; the flag keeps the host's exit from being
                // logged as an error.
                return 1;

            case WM.ENDSESSION:
                // wParam 0 means the end was cancelled, so the flag is cleared and windows resume;
                // a copy of the values is walked in case windows change while resuming.
                if (wParam == 0)
                {
                    // The session goes on after all.
                    SessionEnding = false;
                    foreach (var window in windows.Values.ToList())
                        window.Resume();
                }
                else
                {
                    // Remember every window's geometry before the session ends.
                    foreach (var window in windows.Values) window.SaveFrame();
                    // When the session really ends, frames are saved before the host is asked to
                    // quit.
                    Dispatcher.Events.Quit();
                }

                return 0;
        }

        // TaskbarCreated arrives when the taskbar restarts, and the tray icon is added again.
        if (msg == appWindow.TaskbarCreated && tray is not null)
        {
            tray.Add();
            return 0;
        }
        return null;
    }

    /// <summary>A screen was added, removed or resized: re-place what floats above the desktop.</summary>
    private void DisplaysChanged()
    {
        // The island re-places itself first, then the host hears of it if the Dispatcher exists.
        island.DisplaysChanged();
        Dispatcher?.Events.DisplaysChanged();
    }

    public bool SessionEnding { get; private set; }

    // MARK: Init

    public void Init(InitSpec spec)
    {
        // Init may run more than once: the tray is replaced each time, while the toaster and the
        // environment start only once.
        Script = spec.Script;
        dataDir = spec.Webview.DataDir;
        Debug = spec.Webview.Debug;
        Root = spec.Scheme.Root;
        // An empty frame file leaves Frames null, so RestoredFrame restores nothing.
        if (spec.FrameFile != "") Frames = new FrameStore(spec.FrameFile);

        try
        {
            // The window icon is icon.png from the tray icon's folder; when it is missing or
            // unreadable the error is ignored and WindowIcon stays 0.
            WindowIcon = Tray.IconFromPng(File.ReadAllBytes(
                Path.Combine(Path.GetDirectoryName(spec.Tray.Icon) ?? "", "icon.png")));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }

        // Notifications show under the app's own id, with its icon when there is one.
        try
        {
            // The same icon.png is offered for notifications only if it exists; otherwise the app
            // id is registered with no icon.
            var iconPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(spec.Tray.Icon) ?? "", "icon.png"));
            SystemQueries.RegisterAppId(File.Exists(iconPath) ? iconPath : null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            Log.Warn("cannot name the app for notifications", new() { ["error"] = error.Message });
        }

        // Removes any tray icon from an earlier Init before adding the new one.
        tray?.Remove();
        tray = new Tray(appWindow.Hwnd, Dispatcher.Events, Log, spec.Tray.Icon, spec.Tray.Tooltip,
            () => WindowsOnScreen());

        if (toaster is null)
        {
            // Toast clicks come back on another thread and are posted to the UI thread before
            // reaching the host.
            toaster = Toaster.Start(ExePath,
                (tag, action) => RunOnUi(() => Dispatcher.Events.NotifyClick(tag, action)), Log);
        }

        // Starting the build here means the first window usually finds the environment ready or on
        // its way.
        StartEnvironment();
    }

    public byte[] MasterKey(string file) => SystemQueries.MasterKey(file);

    /// <summary>
    /// Builds the WebView2 environment once, then runs every queued waiter whether the build worked
    /// or not.
    /// </summary>
    private async void StartEnvironment()
    {
        if (envStarted) return;
        envStarted = true;

        // The folder is created up front; if creation fails, the environment call below reports
        // the problem.
        var folder = dataDir != "" ? dataDir : Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Talvelor", "WebView2");
        try { System.IO.Directory.CreateDirectory(folder); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }

        var options = new CoreWebView2EnvironmentOptions();
        // When HostLaunch.Autoplay returns arguments, they replace the process's
        // WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS and also go into the options.
        var extra = HostLaunch.Autoplay(System.Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"));
        if (extra is not null)
        {
            System.Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", extra);
            options.AdditionalBrowserArguments = extra;
        }

        try
        {
            // An empty browser folder lets WebView2 use its installed runtime.
            Environment = await CoreWebView2Environment.CreateWithOptionsAsync("", folder, options);
        }
        catch (Exception error)
        {
            // A failed build is logged and shown once; waiters still run and see a null
            // Environment.
            envError = error;
            Log.Error("WebView2 environment failed", new() { ["error"] = error.Message });
            Dialogs.ErrorBox("Talvelor needs WebView2", error.Message);
        }

        // The list is swapped before the waiters run, so a later WhenEnvironment call never adds
        // to the list being walked.
        var waiters = envWaiters;
        envWaiters = new();
        foreach (var fn in waiters) fn();
    }

    /// <summary>
    /// Runs fn now if the build has finished or failed; otherwise queues it and makes sure a build
    /// is running, since the guard inside StartEnvironment ignores a second start.
    /// </summary>
    public void WhenEnvironment(Action fn)
    {
        if (Environment is not null || envError is not null) fn();
        else
        {
            envWaiters.Add(fn);
            StartEnvironment();
        }
    }

    /// <summary>Forgets the WebView2 environment so the next use builds it anew.</summary>
    public void ResetEnvironment()
    {
        // After this, the next WhenEnvironment queues its callback and starts a new build.
        Environment = null;
        envError = null;
        envStarted = false;
    }

    // MARK: Windows

    /// <summary>
    /// The geometry a window last had, fitted to the work areas as they are now and never below the
    /// spec's minimum, and whether it was maximised. `(null, false)` places the spec's frame.
    /// </summary>
    public (FrameRect? Frame, bool Maximized) RestoredFrame(WindowSpec spec)
    {
        // Nothing is restored for windows that don't remember, panels, hidden windows, or ids
        // without a saved frame.
        if (!spec.Remember || spec.Panel || spec.Hidden || Frames?.Get(spec.Id) is not { } saved)
            return (null, false);

        // DPI is sampled on the saved title bar: a frame at X=100, Y=50, Width=800 samples the
        // point (500, 66).
        var dpi = Screens.MonitorDpi(saved.X + saved.Width / 2, saved.Y + TitleBarCenter);

        // The spec's minimum size, converted to pixels at that DPI, floors the restored frame.
        return (
            FrameRestore.Restore(
                saved,
                Screens.WorkAreas(),
                NativeMethods.ToPx(spec.MinWidth, dpi),
                NativeMethods.ToPx(spec.MinHeight, dpi)),
            saved.Maximized);
    }

    /// <summary>
    /// Opening an id that already exists reuses that window: it navigates to the new URL and shows
    /// it.
    /// </summary>
    public void OpenWindow(WindowSpec spec)
    {
        if (windows.TryGetValue(spec.Id, out var existing))
        {
            existing.Navigate(spec.Url);
            existing.Show();
            return;
        }

        ShellWindow window;
        try
        {
            window = new ShellWindow(this, spec);
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            // On failure the host is told the window closed, and nothing is added to the
            // dictionary.
            Log.Error("cannot create a window", new() { ["window"] = spec.Id, ["error"] = error.Message });
            Dispatcher.Events.WindowClosed(spec.Id);
            return;
        }

        // The window is listed before its WebView attaches; Attach waits for the environment.
        windows[spec.Id] = window;
        if (window.SelectionPopBar) popBarHost.ShowsBar(window);
        WhenEnvironment(() => window.Attach());
    }

    /// <summary>
    /// Drops the window from the pop bar host, the dictionary and the Dispatcher.
    /// </summary>
    public void Forget(ShellWindow window)
    {
        popBarHost.Forget(window);
        windows.Remove(window.Id);
        Dispatcher.Forget(window.Id);
    }

    public void Navigate(string window, string url) => windows.GetValueOrDefault(window)?.Navigate(url);
    public void Show(string window, bool keep = false) => windows.GetValueOrDefault(window)?.Show(keep);

    /// <summary>The ids of the app windows that are on screen right now.</summary>
    public IReadOnlyList<string> WindowsOnScreen() =>
        windows.Values.Where(window => window.IsAppWindow && window.OnScreen).Select(window => window.Id).ToList();
    public void Hide(string window) => windows.GetValueOrDefault(window)?.Hide();
    public void Close(string window) => windows.GetValueOrDefault(window)?.Close();
    public void Size(string window, int width, int height) => windows.GetValueOrDefault(window)?.Size(width, height);
    public void ContextReady(string window) => windows.GetValueOrDefault(window)?.ContextReady();
    public void Post(string window, string json) => windows.GetValueOrDefault(window)?.Post(json);

    public void SetTrayMenu(IReadOnlyList<TrayItem> items)
    {
        // Without a tray, menu items are dropped.
        if (tray is not null) tray.Items = items;
    }

    // MARK: Notifications

    public void Notify(string title, string body, string tag, IReadOnlyList<NotifyAction> actions)
    {
        // The toaster is tried first; when it is missing or reports false, the tray balloon shows
        // the message without actions.
        if (toaster?.Show(title, body, tag, actions) == true) return;
        // No toaster: fall back to the tray's balloon, which takes no actions.
        tray?.Notify(title, body, tag);
    }

    /// <summary>
    /// The HUD is dark only when the resolved app theme is "dark".
    /// </summary>
    public void Hud(string text, HudStyle style) => hud.Show(text, Theme == "dark", style);

    // MARK: The inline Smart Bar

    public void InlineShow(InlineBarShowOp op)
    {
        // Needs a window with an inline bar and the cursor position; otherwise nothing is shown.
        var window = windows.GetValueOrDefault(op.Window);
        if (window?.InlineBar is not { } view) return;
        if (!NativeMethods.GetCursorPos(out var cursor)) return;
        var monitor = NativeMethods.MonitorFromPoint(cursor, NativeMethods.MonitorDefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        // The monitor under the cursor and its work area bound the placement.
        if (monitor == 0 || !NativeMethods.GetMonitorInfoW(monitor, ref info)) return;

        // Effective DPI over 96 gives the scale, so 144 DPI is 1.5; a failed or zero reading uses
        // 1.
        var scale = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpix, out _) == 0 && dpix > 0 ? dpix / 96.0 : 1;
        var work = info.Work;
        var place = InlinePlan.Place(cursor.X, cursor.Y,
            new WmRect(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top), scale);
        view.Show(op);
        // PlaceAt may return the window's actual rect; the follower starts from that, else from
        // the planned place, tracking the current paste target.
        var hwndRect = window.PlaceAt(place.X, place.Y, place.Width, place.Height);
        (inlineFollow ??= new InlineFollower(queue)).Start(window, paste.Target(),
            hwndRect is { } r ? new WmRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top) : place);
        Log.Info("inline bar shown", new() { ["window"] = op.Window, ["x"] = place.X, ["y"] = place.Y });
    }

    /// <summary>
    /// Stops the follower before hiding the bar and parking its window.
    /// </summary>
    public void InlineHide(string window)
    {
        if (windows.GetValueOrDefault(window) is not { } owner || owner.InlineBar is not { } view) return;
        inlineFollow?.Stop();
        view.Hide();
        owner.Park();
    }

    /// <summary>
    /// The single timer that keeps the sign-in capsule on its anchor; each InlineSignIn stops the
    /// previous one first.
    /// </summary>
    private DispatcherQueueTimer? signInWatch;

    /// <summary>
    /// The sign-in capsule placed by its anchor pill. An op without a phase hides and parks it.
    /// </summary>
    public void InlineSignIn(InlineSignInOp op)
    {
        signInWatch?.Stop();
        if (windows.GetValueOrDefault(op.Window) is not { } window ||
            window.SignInCapsule is not { } view) return;
        // A null or empty phase hides and parks the capsule.
        if (op.SignIn?.Phase is not { Length: > 0 })
        {
            view.Hide();
            window.Park();
            return;
        }

        // Fill sizes the capsule from the op; that size is kept for every later re-placement.
        var size = view.Fill(op);
        var anchor = SignInAnchor(op.Anchor);
        PlaceSignIn(window, anchor, size);
        Log.Info("inline sign-in shown", new() { ["phase"] = op.SignIn!.Phase, ["anchored"] = anchor is not null });

        // At the gate the capsule follows its anchor pill, and the pill going dismisses the sign-in.
        if (op.SignIn!.Phase != "gate" || anchor is null) return;
        // At the "gate" phase with an anchor, the anchor is polled every 250 ms.
        var watch = signInWatch = queue.CreateTimer();
        watch.Interval = TimeSpan.FromMilliseconds(250);
        watch.Tick += (_, _) =>
        {
            // An anchor that disappears stops the timer and tells the host "signIn:dismiss"; an
            // anchor that moves re-places the capsule.
            var now = SignInAnchor(op.Anchor);
            if (now is null)
            {
                watch.Stop();
                Log.Info("inline sign-in dismissed: the pill went", new());
                Dispatcher.Events.InlineAction(op.Anchor, "signIn:dismiss");
            }
            else if (now != anchor)
            {
                anchor = now;
                PlaceSignIn(window, now, size);
            }
        };
        watch.Start();
    }

    /// <summary>The anchor pill's window rect; null when the pill is down.</summary>
    private WmRect? SignInAnchor(string id)
    {
        // A missing window, an invisible one, a failed rect read or a left edge at or beyond
        // -30000 all count as no anchor.
        if (windows.GetValueOrDefault(id) is not { } window ||
            !NativeMethods.IsWindowVisible(window.Hwnd) ||
            !NativeMethods.GetWindowRect(window.Hwnd, out var rect) || rect.Left <= -30000)
            return null;
        return new WmRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Places the capsule by plan in the work area of the anchor's screen, else the cursor's.
    /// </summary>
    private void PlaceSignIn(
        ShellWindow window,
        WmRect? anchor,
        Windows.Foundation.Size size)
    {
        // The monitor comes from the anchor's centre, else from the cursor, else it stays 0.
        var monitor = anchor is { } rect
            ? NativeMethods.MonitorFromPoint(
                new NativeMethods.Point { X = rect.X + rect.Width / 2, Y = rect.Y + rect.Height / 2 },
                NativeMethods.MonitorDefaultToNearest)
            : NativeMethods.GetCursorPos(out var cursor)
                ? NativeMethods.MonitorFromPoint(cursor, NativeMethods.MonitorDefaultToNearest)
                : 0;
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        // With no monitor or no monitor info, a fixed work area is used.
        var work = monitor != 0 && NativeMethods.GetMonitorInfoW(monitor, ref info)
            ? new WmRect(info.Work.Left, info.Work.Top,
                info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top)
            : new WmRect(0, 0, 1920, 1040);

        // The same DPI scale as InlineShow, with 1 when there is no monitor.
        var scale = monitor != 0 && NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpix, out _) == 0 && dpix > 0
            ? dpix / 96.0 : 1;
        var plan = SignInCapsulePlan.Place(anchor, size.Width, size.Height, work, scale);
        window.PlaceAt(plan.X, plan.Y, plan.Width, plan.Height);
    }

    /// <summary>
    /// A non-empty land runs the landing animation, with "pill" as the only value that counts as
    /// the pill; an empty one flies the shot to the target named by to.
    /// </summary>
    public void FlyCapture(
        WindowShot shot,
        string land,
        string to,
        Action<bool> done)
    {
        if (land != "")
        {
            // With system animations off, done gets false and nothing animates.
            if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
            {
                done(false); // reduced motion
                return;
            }

            fly.Land(shot, land == "pill", done);
            return;
        }

        fly.Fly(shot, FlyTarget(to), done);
    }

    /// <summary>
    /// Where a capture flies to, in physical pixels: the Smart Bar, a chat window's slot, or else an
    /// island.
    /// </summary>
    private CaptureFlyTarget? FlyTarget(string to)
    {
        // "smart_bar" picks the first window whose Smart Bar has a target; any other value except
        // "chat_window" falls through to the first island target.
        if (to == "smart_bar") return windows.Values.Select(w => w.SmartBar?.FlyTarget()).FirstOrDefault(t => t is not null);
        if (to != "chat_window") return windows.Values.Select(w => w.Island?.FlyTarget()).FirstOrDefault(t => t is not null);
        // "chat_window" is looked up as a window id, and it must exist, be visible and have a
        // readable rect.
        if (!windows.TryGetValue(to, out var window)
            || !NativeMethods.IsWindowVisible(window.Hwnd)
            || !NativeMethods.GetWindowRect(window.Hwnd, out var rect)) return null;
        // The window DPI over 96 gives the scale, never below 1/96 even when the DPI read returns
        // 0.
        var scale = Math.Max(1, NativeMethods.GetDpiForWindow(window.Hwnd)) / 96.0;
        var slot = CaptureFly.ChatSlot(new CaptureFlyBox(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top), scale);
        return new CaptureFlyTarget(slot.Item1, slot.Item2, 124, 32, 16);
    }

    public void ClearNotification(string tag)
    {
        // Clears the tag from both the toaster and the tray, since either may have shown it.
        toaster?.Clear(tag);
        tray?.ClearNotification(tag);
    }

    // MARK: Keys

    public bool RegisterHotkey(int id, uint mods, uint vk) =>
        NativeMethods.RegisterHotKey(appWindow.Hwnd, id, mods, vk);

    public void UnregisterHotkey(int id) => NativeMethods.UnregisterHotKey(appWindow.Hwnd, id);

    // MARK: Shell

    public void OpenExternal(string url)
    {
        // Only URLs that ExternalLinks allows are opened by the shell.
        if (ExternalLinks.Allowed(url)) NativeMethods.ShellExecuteW(0, "open", url, null, null, 1);
    }

    /// <summary>
    /// Stores both choices and rethemes every window at once.
    /// </summary>
    public void SetAppearance(string theme, string smartBar)
    {
        appearance = theme;
        smartBarAppearance = smartBar;
        Retheme();
    }

    /// <summary>
    /// Smart Bar windows take the Smart Bar palette; other windows change only if they follow the
    /// system theme.
    /// </summary>
    private void Retheme()
    {
        var resolved = Theme;
        foreach (var window in windows.Values)
        {
            if (window.SmartBar is not null) window.ApplyTheme(SmartBarTheme);
            else if (window.FollowsSystemTheme) window.ApplyTheme(resolved);
        }
    }

    public void SetLaunchAtLogin(bool enabled)
    {
        // A source build has no file to point Run at.
        if (!packaged) return;
        // Failures are logged and skip the success log.
        try { SystemQueries.SetRunAtLogin(enabled, ExePath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warn("launch at login failed", new() { ["enabled"] = enabled, ["error"] = error.Message });
            return;
        }
        Log.Info("launch at login", new() { ["enabled"] = enabled });
    }

    public void Quit()
    {
        // Destroys windows from a copy of the values, so the dictionary can change during the
        // loop, then stops paste watching, removes the tray and exits the app.
        foreach (var window in windows.Values.ToList()) window.Destroy(false);
        paste.Unwatch();
        tray?.Remove();
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    // MARK: Dialogs

    /// <summary>
    /// The window a dialog is owned by: ours when it is in the foreground, else the topmost of our
    /// panels on screen, else none.
    /// </summary>
    private nint Owner()
    {
        // Our foreground window wins; otherwise the z order is walked from the top until one of
        // our on-screen panels is met.
        var fg = NativeMethods.GetForegroundWindow();
        if (windows.Values.Any(w => w.Hwnd == fg)) return fg;
        var panels = windows.Values.Where(w => w.Panel && w.OnScreen).Select(w => w.Hwnd).ToHashSet();
        // The walk stops at once when there are no such panels, and 0 means an unowned dialog.
        for (var z = NativeMethods.GetTopWindow(0); z != 0 && panels.Count > 0; z = NativeMethods.GetWindow(z, NativeMethods.GwHwndNext))
            if (panels.Contains(z)) return z;
        return 0;
    }

    public List<string> OpenDialog(OpenDialogSpec spec) => Dialogs.Open(spec, Owner());
    public string? SaveDialog(SaveDialogSpec spec) => Dialogs.Save(spec, Owner());

    public int MessageBox(MessageSpec spec) => Dialogs.Message(spec, Owner());

    public void Form(FormSpec spec, Action<FormAnswer> answer)
    {
        // Only counts and whether a choice was made are logged, not the answers.
        Log.Info("form shown", new() { ["choices"] = spec.Choices.Count, ["fields"] = spec.Fields.Count });
        FormWindow.Show(spec, Owner(), WindowIcon, a =>
        {
            Log.Info("form answered", new() { ["button"] = a.Button, ["chose"] = a.Choice >= 0 });
            answer(a);
        });
    }

    public void ClipboardWriteText(string text, string? html = null, string? rtf = null) =>
        clipboard.WriteText(text, html, rtf);
    public string ClipboardReadText() => clipboard.ReadText();
    public ClipboardRichText ClipboardReadFormats() => clipboard.ReadFormats();
    public void ClipboardWriteFiles(IReadOnlyList<string> paths) => clipboard.WriteFiles(paths);
    public void ClipboardWriteImage(byte[] encoded) => clipboard.WriteImage(encoded);

    public SystemInfo SystemInfo() => SystemQueries.Info();

    public FrontApp FrontApp() => paste.FrontApp();

    public Attention Attention() => attention.Read(island.CoveredForFullScreen);

    public IReadOnlyList<KeyboardInputSource> InputSources() => KeyboardProfiles.List();

    public ShownProcess ShowProcess(int pid) => ProcessWindowHost.Show(pid);

    public void Paste(PasteSpec spec, Action<object?, string?> answer)
    {
        // The inline follower's host is passed only when spec.Inline names a window with an inline
        // bar; otherwise 0.
        var inlineHost = spec.Inline != "" && windows.GetValueOrDefault(spec.Inline)?.InlineBar is not null
            ? inlineFollow?.Host ?? 0
            : 0;
        paste.Run(spec, answer, inlineHost);
    }

    public ISelectionHost Selection { get; }
    public IScreenCapture Capture { get; }
    public ILocator Locator { get; }
    public IWindowReader Windows { get; }
    public IWindowManager WindowManager { get; }
    public IClipboardWatcher ClipboardWatcher => clipboardWatcher;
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
    public ISidePanelPageHost SidePanelPage { get; }
    public IDefaultApps DefaultApps { get; }
    internal LiveScreenTargets LiveScreen { get; }
    public IInstalledApplications InstalledApplications { get; }
    public IThumbnails Thumbnails { get; }
    public IPdfPages PdfPages { get; }
    public IMicrophone Microphone { get; }
    public ISystemAudio SystemAudio { get; }

    /// <summary>
    /// Resolves through environment variables and WinHTTP as set up in the constructor.
    /// </summary>
    public string ResolveProxy(string url) => proxy.Resolve(url);

    // MARK: Lookups

    IEnumerable<nint> islandWindows() => island.ShownWindows();
    ShellWindow? windowById(string id) => windows.GetValueOrDefault(id);
    ShellWindow? overlayById(string id) => windows.GetValueOrDefault(id);
    /// <summary>
    /// These three are handed to the Smart Bar host: a click, Escape sent with all four flags
    /// false, and Return as the primary result.
    /// </summary>
    void smartBarClick(string id, int x, int y) => Dispatcher.SmartBar.Clicked(id, x, y);
    void smartBarEscape(string id) => Dispatcher.SmartBar.Key(id, VkEscape, false, false, false, false);
    void smartBarReturn(string id) => Dispatcher.SmartBar.PrimaryResult(id);
    ShellWindow? smartBar(string id) => windows.GetValueOrDefault(id);
    ShellWindow? popBarView(string id) => windows.GetValueOrDefault(id);
    ShellWindow? islandView(string id) => windows.GetValueOrDefault(id);
    ShellWindow? sidePanelPage(string id) => windows.GetValueOrDefault(id);
    nint sidePanelParent() => appWindow.Hwnd;

    /// <summary>
    /// Exposes the resolved app theme, not the Smart Bar's.
    /// </summary>
    string currentTheme() => Theme;

    IEnumerable<ShellWindow> allWindows() => windows.Values;

    string? iconForFile(string path) => DefaultApps.IconForFile(path);

    (double X, double Y, double Width)? islandCaptureTile() =>
        windows.Values.Select(w => w.Island?.CaptureTile()).FirstOrDefault(tile => tile is not null);
}
