/*
 * Hosts one shell window: a WinUI window whose content is a WebView2 page, a native bar view, or a
 * supplied element, together with its Win32 styles, remembered frame and message handling. The
 * constructor builds and places the window; Attach runs once a WebView2 environment exists, and
 * Setup wires the page, frame, download and resource handlers before publishing the page as core.
 * Until core is set, Navigate and Post park their input in pendingURL and pendingPosts, and Setup
 * replays it. Navigations, new windows, frame navigations and media requests go through policy
 * classes, and a browser process exit rebuilds the view and attaches again.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Frames;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Scheme;
using Talvelor.Shell.Core.Windows;
using Talvelor.Shell.Native;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.Foundation;

namespace Talvelor.Shell;

internal sealed partial class ShellWindow
{
    /// <summary>
    /// The owning app, used for logging, the dispatcher's events, the WebView2 environment and
    /// UI-thread scheduling.
    /// </summary>
    private readonly ShellApp app;
    private readonly WindowSpec spec;
    private readonly Window window;
    /// <summary>
    /// The origin the navigation policy compares against; it starts from the spec's URL and
    /// OpenPopBarPage replaces it when the pop bar opens its own page.
    /// </summary>
    private string origin;
    /// <summary>
    /// The spec's URL as first given, passed to every navigation, frame and permission policy
    /// alongside the origin; unlike origin it never changes.
    /// </summary>
    private readonly string opened;
    /// <summary>
    /// Holds back `/context` requests on the shell host between a navigation (gate.Navigating) and
    /// the app's ContextReady call.
    /// </summary>
    private readonly ContextGate gate;
    /// <summary>
    /// The subclass callback is kept in a field so the delegate handed to native code stays
    /// reachable, and so RemoveWindowSubclass in Destroy receives the same callback that
    /// SetWindowSubclass registered.
    /// </summary>
    private readonly Native.NativeMethods.SubclassProc subclass;

    public nint Hwnd { get; }
    public string Id => spec.Id;

    private WebView2 view;
    /// <summary>
    /// The live page once Setup has finished; null before attaching, after Destroy, and while
    /// Recover rebuilds the view. Most page calls check it first.
    /// </summary>
    private CoreWebView2? core;
    /// <summary>
    /// True when the page is hosted by a controller placed directly on the window handle instead of
    /// by the WebView2 element.
    /// </summary>
    private readonly bool clearPage;
    private CoreWebView2Controller? clearController;
    private readonly SmartBarView? smartBar;
    private readonly PopBarView? popBar;
    private readonly InlineBarView? inlineBar;
    private readonly SignInCapsuleView? signInCapsule;
    private readonly IslandView? island;
    private readonly MaximizeWatch maximize = new();
    /// <summary>
    /// The last restored (not minimized, not maximized) outer frame in pixels, updated by
    /// TrackFrame and FollowPointer and written out by SaveFrame.
    /// </summary>
    private FrameRect normal;
    /// <summary>
    /// Set from the saved frame so the first Show maximizes; Show clears it after use.
    /// </summary>
    private bool maximizeOnShow;
    /// <summary>
    /// The page's last navigated or loaded address, one of the fallbacks Recover uses when it
    /// rebuilds the view.
    /// </summary>
    private string lastURL = "";
    /// <summary>
    /// Messages posted before the page exists; Setup swaps in a fresh list and replays these in
    /// order.
    /// </summary>
    private List<string> pendingPosts = new();
    /// <summary>
    /// Every live frame below the page, at any depth; OnFrameResponse searches it by the address
    /// each frame is going to.
    /// </summary>
    private readonly HashSet<FrameState> frames = new();
    /// <summary>
    /// Frame states keyed by WebView2 frame id, used by FromRemoteFrame to find where a window.open
    /// came from.
    /// </summary>
    private readonly Dictionary<uint, FrameState> framesById = new();
    /// <summary>
    /// Times of recent openings from a remote page, passed to RemotePagePolicy.AllowsOpen as its
    /// throttle window.
    /// </summary>
    private readonly List<long> remoteOpens = new();
    /// <summary>
    /// Tracks whether the current document is a page from another computer; Setup replaces it for
    /// each new page.
    /// </summary>
    private RemotePageHold remoteHold = new();
    /// <summary>
    /// Top-level frames of the page, searched by name in PageFrames and kept in step with their
    /// Destroyed events.
    /// </summary>
    private readonly List<CoreWebView2Frame> pageFrames = new();
    /// <summary>
    /// Frame media prompts waiting their turn; NextFramePrompt shows them one at a time.
    /// </summary>
    private readonly Queue<Action> framePrompts = new();
    private readonly MenuDownload menuDownload = new();
    /// <summary>
    /// A process failure seen while the session was ending, held until Resume replays it; a later
    /// failure overwrites an earlier one.
    /// </summary>
    private (CoreWebView2 sender, CoreWebView2ProcessFailedKind kind)? failed;
    /// <summary>
    /// Set at the first Show, which is the only one that calls window.Activate.
    /// </summary>
    private bool activated;
    /// <summary>
    /// True while an environment or controller is being awaited, so a second Attach returns at
    /// once.
    /// </summary>
    private bool attaching;
    /// <summary>
    /// The environment the page was attached with; Respond builds responses from it, and Recover
    /// resets it after a browser exit.
    /// </summary>
    private CoreWebView2Environment? attachedEnvironment;
    /// <summary>
    /// A URL asked for before the page exists, navigated to at the end of Setup; an empty string
    /// means none.
    /// </summary>
    private string pendingURL;
    private bool destroyed;
    /// <summary>
    /// Set by Close while the close script runs so a second Close is ignored.
    /// </summary>
    private bool closing;
    /// <summary>
    /// How long Close waits for the close script before destroying the window anyway.
    /// </summary>
    private const int CloseScriptWaitMs = 800;
    /// <summary>
    /// Whether the current page's WebResourceResponseReceived handler is attached; reset in Setup
    /// so each new page subscribes once.
    /// </summary>
    private bool watchingResponses;
    private SidePanelPageFrames? sidePanelPages;

    /// <summary>
    /// Tells the app the window still needs Attach: no page yet and no attach under way.
    /// </summary>
    public bool NeedsAttach => core == null && !attaching;
    /// <summary>
    /// Set once the pop bar has opened a page of its own; Attach refuses a pop bar window until
    /// then.
    /// </summary>
    private bool popBarPage;
    /// <summary>
    /// Blocks a second pop bar Attach while one is running; cleared on failure and when Recover
    /// swaps in a new view.
    /// </summary>
    private bool popBarAttaching;
    /// <summary>
    /// Icons loaded for an installed app's identity; Destroy frees them on the UI thread.
    /// </summary>
    private (nint Small, nint Big) appIcons;
    /// Whether the window currently carries the installed app's identity.
    private bool identified;
    /// <summary>
    /// Whether the window may take activation; Activates and WM_MOUSEACTIVATE read it.
    /// </summary>
    private bool focusable;
    private bool pageTakesKeyboard;
    /// <summary>
    /// True while a frame media prompt is on screen.
    /// </summary>
    private bool framePromptUp;
    /// <summary>
    /// The flag passed to GetAncestor to get a window's root owner.
    /// </summary>
    private const uint GaRootOwner = 3u;
    /// <summary>
    /// Paths of downloads still running in any window of the process, compared ignoring case, so
    /// two downloads never get the same file path.
    /// </summary>
    private static readonly HashSet<string> RunningDownloads = new(
        StringComparer.OrdinalIgnoreCase);
    /// Island pages paint black from the first frame.
    private const string IslandPageBlack = """
        (() => {
          const paint = () => {
            const root = document.documentElement;
            if (!root) return false;
            root.style.setProperty('background-color', '#000', 'important');
            return true;
          };
          if (paint()) return;
          const watch = new MutationObserver(() => { if (paint()) watch.disconnect(); });
          watch.observe(document, { childList: true });
        })();
        """;

    /// <summary>
    /// Used with GaRootOwner to test whether the foreground window belongs to this window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    /// <summary>
    /// What the shell knows about one frame of the page: where it is going, what it has loaded, and
    /// its parent, so policies can look up the frame hierarchy.
    /// </summary>
    private sealed class FrameState
    {
        /// <summary>
        /// The navigation id from NavigationStarting; ContentLoading commits Going into Address
        /// only when its id matches.
        /// </summary>
        public ulong NavigationId;
        /// <summary>
        /// Set when the frame is destroyed, so queued prompts and scripted navigations started for
        /// it are dropped.
        /// </summary>
        public bool Gone;
        public FrameState? Parent;
        /// <summary>
        /// Reads the frame's current name on demand, returning an empty string if the frame can no
        /// longer be queried.
        /// </summary>
        public Func<string>? Name;
        /// <summary>
        /// The address of the document the frame has loaded, or an empty string before its first
        /// load.
        /// </summary>
        public string Address = "";
        public string Going = "";
        /// <summary>
        /// A URL the shell itself sent the frame to; the next NavigationStarting for exactly this
        /// URL skips the policy checks once.
        /// </summary>
        public string Pass = "";
    }

    public ShellWindow(
        ShellApp app,
        WindowSpec spec,
        UIElement? content = null)
    {
        // The spec's URL starts as the pending URL, so Setup navigates to it once the page exists.
        this.app = app;
        this.spec = spec;
        pendingURL = spec.Url;
        opened = spec.Url;
        origin = NavigationPolicy.Origin(spec.Url);
        // The gate schedules through app.After and logs a warning naming this window through its
        // second argument.
        gate = new ContextGate(
            app.After,
            () => app.Log.Warn("page context late; serving the previous one",
                      new Dictionary<string, object?> { ["window"] = spec.Id }));

        // The WebView2 element is created even for native bars, which receive it as their page
        // host.
        view = NewView();
        // Example: a transparent spec with no native kind and no supplied content gets an empty
        // Grid as content, and Attach later hosts the page on the window handle itself.
        clearPage = spec.Transparent && spec.Native == "" && content == null;
        if (spec.Native == "smartBar")
        {
            // The smart bar gets a window-handle getter because Hwnd is only assigned after the
            // window is created below.
            smartBar = new SmartBarView(spec.Id, app.Dispatcher.SmartBar, view,
                () => Hwnd, app.Log, app.LiveScreen);
            // Hovering the toolbar changes whether the window may activate, so Activates
            // recomputes its style.
            smartBar.ToolbarHover += Activates;
        }
        else if (spec.Native == "popBar")
        {
            popBar = new PopBarView(spec.Id, app, () => Hwnd, view, OpenPopBarPage);
        }
        else if (spec.Native == "island")
        {
            island = new IslandView(spec.Id, app, view, () => Hwnd);
        }
        else if (spec.Native == "inlineBar")
        {
            inlineBar = new InlineBarView(spec.Id, app, () => Hwnd);
        }
        else if (spec.Native == "signInCapsule")
        {
            signInCapsule = new SignInCapsuleView(app, () => Hwnd);
        }
        // Content goes to the first native root present, then any supplied element, then the empty
        // Grid for a clear page or the web view itself.
        window = new Window
        {
            Title = spec.Title,
            Content = smartBar?.Root ?? popBar?.Root
                ?? island?.Root ?? inlineBar?.Root ?? signInCapsule?.Root
                ?? content ?? (UIElement)(clearPage ? new Grid() : view)
        };
        Hwnd = WindowNative.GetWindowHandle(window);

        var appWindow = window.AppWindow;
        // The default frame is the spec's size centered; a saved frame below replaces it when
        // there is one.
        var saved = Screens.CenteredRect(spec.Width, spec.Height);
        // Windows not remembered per screen restore one global frame; per-screen ones look up the
        // frame saved for the screen under the pointer.
        if (!PerScreen)
        {
            (var keep, maximizeOnShow) = app.RestoredFrame(spec);
            if (keep is { } global)
            {
                saved = global;
            }
        }
        else if (Screens.PointerScreen() is { } screen)
        {
            (var kept, maximizeOnShow) = ScreenFrame(screen);
            if (kept is { } sized)
            {
                saved = sized;
            }
        }
        // A panel is borderless, topmost, fixed in size and never minimized or maximized.
        if (spec.Panel)
        {
            var presenter = OverlappedPresenter.Create();
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            appWindow.SetPresenter(presenter);

            // Tool window keeps the panel out of the taskbar, no-activate keeps clicks from taking
            // focus, and topmost keeps it above other windows.
            var exStyle = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
                (nint)(exStyle | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOPMOST));
            if (saved is { } f)
            {
                // A panel keeps its size but is snapped to the left edge, the bottom or the top as
                // the spec asks; only one coordinate changes.
                saved = spec.Left
                    ? f with { X = Screens.PanelLeft(f.X, f.Y) }
                    : f with { Y = spec.Bottom ? Screens.PanelBottom(f.X, f.Y, f.Height) : Screens.PanelTop(f.X, f.Y) };
            }
        }

        if (spec.Panel || spec.Hidden) appWindow.IsShownInSwitchers = false;

        if (spec.Hidden)
        {
            // A hidden window is placed off-screen even at its first
            // MoveAndResize below.
            saved = new FrameRect(-32000, -32000, saved?.Width ?? 400, saved?.Height ?? 300);

            var hiddenStyle = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
                (nint)(hiddenStyle | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE));
        }

        if (smartBar != null)
        {
            // The smart bar also starts off-screen at its saved or specified size.
            saved = new FrameRect(-32000, -32000, saved?.Width ?? spec.Width, saved?.Height ?? spec.Height);
        }

        // The first placement happens here, before any Show, so the window never appears at a
        // default position.
        if (saved is { } frame)
        {
            appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
                frame.X, frame.Y, frame.Width, frame.Height));
        }

        var small = app.WindowIcon;
        var big = app.WindowIcon;
        // An installed app's window takes that app's icons, falling back per size to the shell's
        // icon when one fails to load, and carries the app's identity.
        if (spec.AppWindow is { } identity)
        {
            appIcons = InstalledAppShell.Icons(identity.Icon, NativeMethods.DpiOf(Hwnd));
            small = appIcons.Small != 0 ? appIcons.Small : small;
            big = appIcons.Big != 0 ? appIcons.Big : big;
            identified = Identify(InstalledApps.WindowProperties(identity, ShellApp.ExePath));
        }
        // A zero icon handle is skipped rather than sent.
        if (small != 0) NativeMethods.SendMessageW(Hwnd, NativeMethods.WM_SETICON, NativeMethods.ICON_SMALL, small);
        if (big != 0) NativeMethods.SendMessageW(Hwnd, NativeMethods.WM_SETICON, NativeMethods.ICON_BIG, big);

        // Sets the dark-mode attribute, the panel border and the page background before anything
        // is shown.
        ApplyTheme(spec.Theme);

        // Glass windows get a transparent backdrop, their corner preference set and no DWM border,
        // and the window surface is cleared.
        if (spec.Transparent || DrawsGlass)
        {
            window.SystemBackdrop = new TransparentBackdrop();
            var corners = 1;
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
            var noBorder = unchecked((int)NativeMethods.DWMWA_COLOR_NONE);
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_BORDER_COLOR, ref noBorder, sizeof(int));
            TransparentBackdrop.ClearWindow(Hwnd);
        }
        else if (spec.Panel)
        {
            var corners = 2;
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
        }

        // A mirror window is layered, kept out of switching, never activated, and passes mouse
        // input through; alpha 255 leaves it fully opaque.
        if (spec.Mirror)
        {
            var mirrorEx = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
                (nint)(mirrorEx | NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TOOLWINDOW
                | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TRANSPARENT));
            NativeMethods.SetLayeredWindowAttributes(Hwnd, 0, 255, NativeMethods.LWA_ALPHA);
        }

        subclass = Message;
        // The subclass id 1 must match the one RemoveWindowSubclass uses in Destroy.
        NativeMethods.SetWindowSubclass(Hwnd, subclass, 1, 0);
        if (spec.Panel)
        {
            // SWP_FRAMECHANGED makes Windows send WM_NCCALCSIZE again, so the panel's frameless
            // client area from Message takes effect at once.
            NativeMethods.SetWindowPos(Hwnd, 0, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE
                | NativeMethods.SWP_FRAMECHANGED | NativeMethods.SWP_NOZORDER);
        }

        // When the window is already closed, Destroy must not close it a second time.
        window.Closed += (_, _) => Destroy(closed: true);
        if (spec.Hidden)
        {
            // A hidden window is shown, off-screen and without activation, here; Show returns
            // early for hidden windows.
            window.AppWindow.Show(activateWindow: false);
        }
        Show();
    }

    /// <summary>
    /// Sets or clears the installed app identity on the window handle and reports whether the call
    /// succeeded; a null argument clears it.
    /// </summary>
    private bool Identify(InstalledAppWindow? installed)
    {
        // S_OK and S_FALSE both mean the identity now holds; only a real
        // failure is worth recording, and the window must not publish as one
        // of the app's windows when nothing reached it.
        var result = InstalledAppShell.Identify(Hwnd, installed);
        // HRESULTs below zero are failures; the code is logged as eight hex digits.
        if (result < 0)
        {
            app.Log.Warn("installed app window identity not set",
                new Dictionary<string, object?>
                {
                    ["window"] = spec.Id,
                    ["clear"] = installed == null,
                    ["hr"] = $"0x{result:X8}"
                });
        }
        return result >= 0;
    }

    /// <summary>
    /// Every web view, including one rebuilt after a crash, accepts dropped content.
    /// </summary>
    private static WebView2 NewView() => new() { AllowDrop = true };

    /// Whether the window's spec asks for a selection pop bar.
    public bool SelectionPopBar => spec.SelectionPopBar;

    /// The focused field's selected text, read in the page. The read follows a
    /// focused `<iframe>` into its document, so a selection inside an embedded
    /// editor is found too.
    public async Task<string?> PageSelection()
    {
        // Without a page there is no selection to read.
        if (core is not { } page) return null;
        try
        {
            // A text field's own selection wins; if it is empty the document selection is read
            // instead. Password fields and inputs without a caret position give an empty string,
            // and a cross-origin frame's document reads as null, so the selection of the page
            // around it is used.
            return Core.Native.PopBar.OwnText(await page.ExecuteScriptAsync(
                "(() => {\n"
                + "  const read = (d) => {\n"
                + "    const a = d.activeElement;\n"
                + "    if (a && a.tagName === 'IFRAME') {\n"
                + "      let inner = null;\n"
                + "      try { inner = a.contentDocument; } catch (e) {}\n"
                + "      if (inner) return read(inner);\n"
                + "    }\n"
                + "    if (a && (a.tagName === 'TEXTAREA' || a.tagName === 'INPUT')) {\n"
                + "      if (a.type === 'password') return '';\n"
                + "      let start = null;\n"
                + "      try { start = a.selectionStart; } catch (e) {}\n"
                + "      if (start === null) return '';\n"
                + "      const field = a.value.substring(start, a.selectionEnd);\n"
                + "      if (field) return field;\n"
                + "    }\n"
                + "    return String(d.getSelection() || '');\n"
                + "  };\n"
                + "  return read(document);\n"
                + "})()"));
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            // A page torn down during the script gives no selection rather than an error.
            return null;
        }
    }

    /// Whether the page's palette yields to the live system theme. Hidden
    /// windows and pinned panels stay static.
    public bool FollowsSystemTheme => spec is { Panel: false, Hidden: false } || popBar != null;

    /// Whether the page composes over the transparent glass backing.
    public bool Transparent => spec.Transparent;

    public SmartBarView? SmartBar => smartBar;
    public PopBarView? PopBar => popBar;

    /// Toolbar-hosted bars and pop bar cards get glass behind the web view.
    private bool DrawsGlass => smartBar != null || popBar != null || spec.Native == "popBarCard";
    public IslandView? Island => island;
    public InlineBarView? InlineBar => inlineBar;
    public SignInCapsuleView? SignInCapsule => signInCapsule;
    public string Theme => spec.Theme;

    /// The border color of a panel: the page's edge color blended over its
    /// background.
    private int EdgeColor(bool dark)
    {
        (int R, int G, int B) near;
        double alpha;
        if (!dark)
        {
            near = (15, 23, 42);
            alpha = 0.2;
        }
        else
        {
            near = (255, 255, 255);
            alpha = 0.13;
        }

        // Blends the near color over the far background color by alpha; alpha 0 gives the
        // background and 1 the near color.
        int Mix(int channel, int far) => (int)Math.Round(far + (channel - far) * alpha);
        var (r, gr, b) = !dark
            ? ((Mix(near.R, 244), Mix(near.G, 245), Mix(near.B, 247)))
            : ((Mix(near.R, 20), Mix(near.G, 26), Mix(near.B, 34)));
        // Packs the channels as a COLORREF, red in the low byte and blue in the third.
        return r | (gr << 8) | (b << 16);
    }

    public void ApplyTheme(string theme)
    {
        // The theme is written back into the spec so Setup and Recover reapply the current one.
        spec.Theme = theme;
        var dark = theme == "dark" ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

        // An opaque panel's border follows the theme; a glass one has none.
        if (spec.Panel && !spec.Transparent)
        {
            // A panel that draws glass under an opaque spec still gets no border.
            var border = DrawsGlass ? unchecked((int)NativeMethods.DWMWA_COLOR_NONE) : EdgeColor(dark == 1);
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_BORDER_COLOR, ref border, sizeof(int));
        }

        // The pop bar's webview is transparent and the page paints its own
        // theme, so its background is left alone.
        popBar?.SetTheme(theme == "dark");
        // The smart bar is told whether the theme is light; the pop bar whether it is dark.
        smartBar?.SetAppearance(theme == "light");
        if (popBar == null)
        {
            // Island windows are painted opaque black, transparent windows and
            // the smart bar stay clear, and the rest get an opaque background
            // for their theme.
            view.DefaultBackgroundColor = island != null ? Windows.UI.Color.FromArgb(255, 0, 0, 0)
                : spec.Transparent || smartBar != null ? Windows.UI.Color.FromArgb(0, 0, 0, 0)
                : theme == "dark" ? Windows.UI.Color.FromArgb(255, 28, 28, 30)
                : Windows.UI.Color.FromArgb(255, 255, 255, 255);
        }
    }

    /// Whether this is an ordinary app window: not a panel, hidden or native surface.
    public bool IsAppWindow => spec is { Panel: false, Hidden: false, Native: "" };

    /// Show(true) keeps the window on its own screen instead of following the pointer.
    public void Show(bool keep = false)
    {
        // A hidden window is never brought forward, and a destroyed one cannot be shown.
        if (spec.Hidden || destroyed) return;
        if (spec.Panel)
        {
            // A panel shows without activating and stays topmost.
            window.AppWindow.Show(activateWindow: false);
            // Re-inserting at the top of the topmost band keeps the panel above windows that
            // became topmost after it.
            NativeMethods.SetWindowPos(Hwnd, NativeMethods.HwndTopmost, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
            FitClearPage();
            return;
        }

        // Following the pointer runs before the show command so the window appears on the target
        // screen.
        if (PerScreen && !keep) FollowPointer();
        // The maximize request from the saved frame is used once, at the first Show that sees it.
        if (maximizeOnShow)
        {
            maximizeOnShow = false;
            NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_MAXIMIZE);
        }
        else if (NativeMethods.IsIconic(Hwnd))
        {
            NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_RESTORE);
        }
        else
        {
            NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_SHOW);
        }
        if (!activated)
        {
            // First show: a real Activate() is what raises the window on
            // Windows, and asks WinUI to focus its content once activation
            // reaches it. Re-activating later resets WebView2 input focus, so
            // this stops at the first show.
            activated = true;
            window.Activate();
        }
        // Raising the window and making it foreground happens on every show, after which focus
        // goes to the input the window's kind calls for.
        NativeMethods.BringWindowToTop(Hwnd);
        NativeMethods.SetForegroundWindow(Hwnd);
        Focus();
    }

    public void Hide() => NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_HIDE);
    public void SetTitle(string title) { if (window.Title != title) window.Title = title; }

    public void Size(int w, int h)
    {
        // Width and height are device-independent units, converted with the window's current DPI
        // before resizing.
        var dpi = NativeMethods.DpiOf(Hwnd);
        window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(
            NativeMethods.ToPx(w, dpi), NativeMethods.ToPx(h, dpi)));
    }

    public bool Focusable
    {
        get => focusable;
        set { focusable = value; Activates(); }
    }

    /// Whether this window's page takes the keyboard.
    public bool PageTakesKeyboard
    {
        get => pageTakesKeyboard;
        set { pageTakesKeyboard = value; Activates(); }
    }

    private void Activates()
    {
        // A window that is not focusable, or whose page takes the keyboard
        // while the pointer is on the smart bar's toolbar, keeps
        // WS_EX_NOACTIVATE so a click does not pull focus from the app beneath.
        var pins = focusable && (!pageTakesKeyboard || smartBar?.PointerOnToolbar != true);
        var exStyle = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
            (nint)(pins ? exStyle & ~NativeMethods.WS_EX_NOACTIVATE
                        : exStyle | NativeMethods.WS_EX_NOACTIVATE));
    }

    /// <summary>
    /// Places the window topmost at the given pixel rectangle without activating it and returns its
    /// resulting outer rectangle, or null if the window is destroyed or the rectangle cannot be
    /// read.
    /// </summary>
    public NativeMethods.Rect? PlaceAt(int x, int y, int width, int height)
    {
        if (destroyed) return null;
        // The first call also shows the window; the second repeats the same placement without the
        // show flag.
        NativeMethods.SetWindowPos(Hwnd, NativeMethods.HwndTopmost, x, y, width, height,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        NativeMethods.SetWindowPos(Hwnd, NativeMethods.HwndTopmost, x, y, width, height,
            NativeMethods.SWP_NOACTIVATE);

        FitClearPage();
        if (!NativeMethods.GetWindowRect(Hwnd, out var outer)) return null;
        return outer;
    }

    /// Moves the window off-screen, keeping its size and state.
    public void Park()
    {
        if (destroyed) return;
        // Minus 32000 on both axes is the same off-screen spot the constructor uses, and OnScreen
        // counts anything left of minus 30000 as off-screen.
        NativeMethods.SetWindowPos(Hwnd, 0,
            -32000, -32000, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER);
    }

    /// <summary>
    /// Picks the one input that should hold the keyboard: the smart bar's input, the pop bar's, the
    /// island's, the clear page's controller, or the web view, in that order.
    /// </summary>
    private void Focus()
    {
        if (smartBar is { HasInput: true })
        {
            smartBar.TakeKeys();
            return;
        }
        if (popBar != null)
        {
            popBar.FocusInput();
            return;
        }
        if (island != null)
        {
            island.FocusInput();
            return;
        }

        if (clearController is { } controller)
        {
            // A controller that is already closing ignores the focus request.
            try { controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); }
            catch (Exception e) when (e is COMException or InvalidOperationException) { }
            return;
        }

        if (core != null)
        {
            view.Focus(FocusState.Programmatic);
        }
    }

    public void Navigate(string raw)
    {
        // The address is turned into a shell URL before it is stored or navigated.
        raw = ShellScheme.ToShellUrl(raw);
        // Before the page exists only the latest URL is kept; Setup navigates to it.
        if (core == null) { pendingURL = raw; return; }
        // Recording the URL here gives Recover a fallback even if no navigation completes.
        lastURL = raw;
        core.Navigate(raw);
    }

    public void Post(string json)
    {
        // Messages sent before the page exists are kept in order and replayed by Setup.
        if (core == null) { pendingPosts.Add(json); return; }
        core.PostWebMessageAsString(json);
    }

    public void ContextReady() => gate.Ready();

    public async void Close()
    {
        // Without a close script, or a page to run it in, the window is destroyed at once.
        if (spec.CloseScript == "" || core == null || destroyed) { Destroy(); return; }
        // A second close while the close script runs is ignored.
        if (closing) return;
        closing = true;
        // The window is destroyed after the script finishes or after 800 ms, whichever comes
        // first; a script that fails is treated as finished.
        await Task.WhenAny(RunCloseScript(), Task.Delay(CloseScriptWaitMs));
        Destroy();
    }

    private async Task RunCloseScript()
    {
        // Only Close calls this, after checking that core is set.
        try { await core!.ExecuteScriptAsync(spec.CloseScript); }
        catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    /// <summary>
    /// Tears the window down once; later calls return at once.
    /// </summary>
    public void Destroy(bool closed = false)
    {
        if (destroyed) return;
        // The frame is saved first, while the window handle still reports its maximized state.
        SaveFrame();
        destroyed = true;
        // Clearing core first makes page handlers and late async callbacks see a detached window
        // and stop.
        core = null;
        sidePanelPages?.Close();
        CloseClearPage();
        view.Close();
        // The app drops its reference to this window before the handle goes away.
        app.Forget(this);
        NativeMethods.RemoveWindowSubclass(Hwnd, subclass, 1);
        if (identified)
        {
            // Hide first so the release's shell notifications see a window
            // that is gone, not one that merely changed its identity.
            identified = false;
            NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_HIDE);
            Identify(null);
        }
        // The Closed event already closed the window; otherwise it is closed here.
        if (!closed) window.Close();
        if (appIcons != default)
        {
            // The icons are copied and the field cleared before freeing is scheduled, so a second
            // pass cannot free them twice.
            var icons = appIcons;
            appIcons = default;
            app.RunOnUi(() => InstalledAppShell.FreeIcons(icons));
        }
        // A window destroyed while the app quits reports no close.
        if (!app.Dispatcher.Quitting)
            app.Dispatcher.Events.WindowClosed(spec.Id);
    }

    /// Opens a page the pop bar asks for inside this window, attaching its
    /// view on first use.
    private void OpenPopBarPage(string url)
    {
        // The pop bar's page becomes the window's origin, so navigation within it is judged
        // against that page.
        origin = NavigationPolicy.Origin(ShellScheme.ToShellUrl(url));
        Navigate(url);
        // The first pop bar page asks the app to attach once the environment is ready; later ones
        // only navigate, and Navigate queues the URL if the page is not ready.
        if (!popBarPage)
        {
            popBarPage = true;
            app.WhenEnvironment(Attach);
        }
    }

    public async void Attach()
    {
        // A pop bar window attaches only after it has opened a page of its own, and only once at a
        // time.
        if (destroyed || attaching || core != null
            || popBar != null && (!popBarPage || popBarAttaching)) return;
        popBarAttaching = popBar != null;
        var env = app.Environment;
        // A capture source asks the app for a dedicated environment; attaching is held while
        // waiting so Attach cannot run twice.
        if (spec.CaptureSource != "" && env != null)
        {
            attaching = true;
            env = await app.CaptureEnvironment(spec.CaptureSource);
            attaching = false;
            // The window may have closed, or another attach may have finished, during the wait.
            if (destroyed || core != null) return;
        }
        // Without any environment the page is reported as failed to load at the URL it was waiting
        // for.
        if (env == null)
        {
            popBarAttaching = false;
            app.Log.Error("no WebView2 for a window", new Dictionary<string, object?> { ["window"] = spec.Id });
            app.Dispatcher.Events.PageLoaded(spec.Id, false, pendingURL);
            return;
        }
        attachedEnvironment = env;
        attaching = true;
        // The view is captured so a view replaced by Recover during the await is detected below.
        var target = view;
        try
        {
            if (clearPage) await AttachClearPage(env);
            else if (spec.Private)
            {
                var controllerOpts = env.CreateCoreWebView2ControllerOptions();
                // A private window gets its own profile, named from the window id, in InPrivate
                // mode.
                controllerOpts.ProfileName = ShellIds.ProfileName(spec.Id);
                controllerOpts.IsInPrivateModeEnabled = true;
                await target.EnsureCoreWebView2Async(env, controllerOpts);
                // A view closed or replaced while its controller was created is left without
                // Setup.
                if (destroyed || view != target) return;
                await Setup(target.CoreWebView2);
            }
            else
            {
                await target.EnsureCoreWebView2Async(env);
                if (destroyed || view != target) return;
                await Setup(target.CoreWebView2);
            }
        }
        catch (Exception e)
        {
            // Controller failures leave a window detached, not crashed.
            popBarAttaching = false;
            // A half-built clear page controller is closed before the failure is reported.
            CloseClearPage();
            if (destroyed) return;
            core = null;
            app.Dispatcher.Events.PageLoaded(spec.Id, false, pendingURL);
            app.Log.Error("WebView2 controller failed", new Dictionary<string, object?>
            {
                ["window"] = spec.Id,
                ["error"] = e.Message
            });
        }
        finally
        {
            attaching = false;
        }
    }

    private async Task AttachClearPage(CoreWebView2Environment env)
    {
        // The clear page hosts its controller directly on the window, so the
        // page composes over the transparent backdrop.
        var controllerWindow =
            CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)Hwnd);
        CoreWebView2Controller controller;
        if (spec.Private)
        {
            var controllerOpts = env.CreateCoreWebView2ControllerOptions();
            controllerOpts.ProfileName = ShellIds.ProfileName(spec.Id);
            controllerOpts.IsInPrivateModeEnabled = true;
            controller = await env.CreateCoreWebView2ControllerAsync(controllerWindow, controllerOpts);
        }
        else
        {
            controller = await env.CreateCoreWebView2ControllerAsync(controllerWindow);
        }
        // A window destroyed while the controller was created closes the new controller rather
        // than keeping it.
        if (destroyed)
        {
            controller.Close();
            return;
        }
        // Fully transparent so the backdrop shows through where the page paints nothing.
        controller.DefaultBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        clearController = controller;
        // Sizing before making the controller visible avoids showing it at a wrong size.
        FitClearPage();
        // The controller is made visible once it is sized.
        controller.IsVisible = true;
        await Setup(controller.CoreWebView2);
    }

    /// Sizes the clear page's controller to the client area and keeps the
    /// hosting child windows out of its way.
    private void FitClearPage()
    {
        // Does nothing before a clear page controller exists or if the client rectangle cannot be
        // read.
        if (clearController is not { } controller
            || !NativeMethods.GetClientRect(Hwnd, out var client)) return;
        try
        {
            // The bounds cover the whole client area, starting at its top-left corner.
            controller.Bounds = new global::Windows.Foundation.Rect(0, 0,
                client.Right - client.Left, client.Bottom - client.Top);
            controller.NotifyParentWindowPositionChanged();
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return;
        }
        // The browser's child window is moved to the top of this window's children without moving,
        // sizing or activating it.
        var browser = NativeMethods.FindWindowExW(Hwnd, 0, "Chrome_WidgetWin_0", null);
        if (browser != 0)
        {
            NativeMethods.SetWindowPos(browser, 0, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        }
        // The WinUI content bridge child is hidden when visible, so it cannot cover the page the
        // controller draws.
        var bridge = NativeMethods.FindWindowExW(Hwnd, 0, "Microsoft.UI.Content.DesktopChildSiteBridge", null);
        if (bridge != 0 && NativeMethods.IsWindowVisible(bridge))
        {
            NativeMethods.ShowWindow(bridge, NativeMethods.SW_HIDE);
        }
    }

    /// <summary>
    /// Tells the clear page controller that the window moved, so popups and input stay aligned; a
    /// closing controller's error is ignored.
    /// </summary>
    private void MovedClearPage()
    {
        try { clearController?.NotifyParentWindowPositionChanged(); }
        catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    private void CloseClearPage()
    {
        // The field is cleared before closing so no other call reaches a controller being closed.
        if (clearController is not { } controller) return;
        clearController = null;
        try { controller.Close(); }
        catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    /// The side panel's page frames when one of the page's frames carries the name.
    public SidePanelPageFrames? PageFrames(string name)
    {
        // Frame names cannot be read once the page is gone.
        if (destroyed || core is null) return null;
        foreach (var frame in pageFrames)
        {
            try
            {
                // The side panel frames are returned only when a top-level frame currently has
                // this exact name; a frame that errors on reading its name is skipped.
                if (frame.Name == name)
                    return sidePanelPages;
            }
            catch (Exception e) when (e is COMException or InvalidOperationException) { }
        }
        return null;
    }

    public bool Panel => spec.Panel;

    /// Whether the window is shown on a display, as opposed to hidden,
    /// minimized, or parked off-screen.
    public bool OnScreen
    {
        get
        {
            if (destroyed || spec.Hidden || !NativeMethods.IsWindowVisible(Hwnd)
                || NativeMethods.IsIconic(Hwnd)) return false;
            // A visible, not minimized window whose left edge is beyond minus 30000 counts as on
            // screen; a parked one at minus 32000 does not.
            return NativeMethods.GetWindowRect(Hwnd, out var rect) && rect.Left > -30000;
        }
    }

    /// A frame's navigation: pages from another computer follow their own
    /// rules, and the rest go through the framed page policy.
    private void OnFrameNavigating(CoreWebView2Frame frame, FrameState state, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URL the shell itself sent this frame to, matched exactly, passes once without policy;
        // any other navigation clears that pass.
        var raw = e.Uri;
        if (state.Pass is { Length: > 0 } pass && pass == raw)
        {
            state.Pass = "";
            Going(state, e);
            return;
        }
        state.Pass = "";

        var kind = e.NavigationKind;
        // Only a direct user click that starts a new document, is not a redirect and is not a form
        // post counts as a click for the policies below.
        var byClick = e.IsUserInitiated && !e.IsRedirected && kind == CoreWebView2NavigationKind.NewDocument && !FramedPagePolicy.IsFormPost(e.RequestHeaders);

        var address = state.Address;
        // The remote page holder sees every frame navigation, whether or not it is allowed.
        remoteHold.Saw(raw);

        var remote = RemotePagePolicy.IsRemotePage(address);
        // The remote page policy judges first, for remote frames and frames under one; a null
        // result leaves the decision to the framed page policy below.
        if (RemotePagePolicy.Frame(address, raw, byClick,
            kind == CoreWebView2NavigationKind.Reload,
            remote, !remote && InRemotePage(state.Parent)) is { } local)
        {
            // Stay and Allow let the navigation go on; any other remote result cancels it, and
            // External opens the link through the remote-page checks.
            if (local is FrameNavigation.Stay or FrameNavigation.Allow) { Going(state, e); return; }

            e.Cancel = true;
            if (local == FrameNavigation.External) OpenFromRemotePage(raw);
            return;
        }

        switch (FramedPagePolicy.Frame(address, raw, byClick,
            kind == CoreWebView2NavigationKind.Reload, origin, opened))
        {
            // The page is told of the navigation and the frame goes on without waiting for an
            // answer.
            case FrameNavigation.Tell:
                AskFramedPage(FramedPagePolicy.Navigate(address, raw));
                Going(state, e);
                break;
            case FrameNavigation.Confirm:
            case FrameNavigation.ConfirmLeaveFrame:
                e.Cancel = true;
                // The frame goes on only if the page takes the navigation; otherwise the link
                // opens in the browser.
                FollowOrOpen(frame, state, address, raw);
                break;
            case FrameNavigation.External:
                e.Cancel = true;
                app.OpenExternal(raw);
                break;
            case FrameNavigation.Link:
                e.Cancel = true;
                FollowLink(raw);
                break;
            case FrameNavigation.Block:
                e.Cancel = true;
                // Only refusals of the shell's own pages are logged.
                if (NavigationPolicy.ShellOwnPage(raw))
                {
                    app.Log.Warn("refused a frame showing a local file",
                        new Dictionary<string, object?> { ["window"] = spec.Id });
                }
                break;
            default:
                Going(state, e);
                break;
        }
    }

    /// Records where the frame is going; its address follows once content loads.
    private static void Going(FrameState state, CoreWebView2NavigationStartingEventArgs e)
    {
        // The address is not committed here; a canceled or failed navigation leaves Address as it
        // was.
        state.Going = e.Uri;
        state.NavigationId = e.NavigationId;
    }

    /// Whether the frame or one of its parents shows a page from another computer.
    private static bool InRemotePage(FrameState? state)
    {
        // Walks up the parent chain; a top-level frame has a null parent and ends the walk.
        while (state != null)
        {
            if (RemotePagePolicy.IsRemotePage(state.Address)) return true;
            state = state.Parent;
        }
        return false;
    }

    /// <summary>
    /// Returns the address of the frame that opened a new window and whether it was the main frame;
    /// when frame info is missing or cannot be read, it returns null and reports the main frame.
    /// </summary>
    private static string? SourceFrame(CoreWebView2NewWindowRequestedEventArgs e, out bool mainFrame)
    {
        mainFrame = true;
        try
        {
            var frame = e.OriginalSourceFrameInfo;
            if (frame == null) return null;
            mainFrame = frame.FrameKind == CoreWebView2FrameKind.MainFrame;
            return frame.Source;
        }
        catch (Exception e2) when (e2 is COMException or InvalidCastException or NotImplementedException)
        {
            return null;
        }
    }

    private async void OpenBesideOrExternal(Dictionary<string, string> ev, string raw)
    {
        // The browser is the fallback when the page does not take the new window or cannot be
        // asked.
        if (!await AskFramedPage(ev)) app.OpenExternal(raw);
    }

    private void WatchFrame(
        CoreWebView2 wv,
        CoreWebView2Frame frame,
        FrameState? parent)
    {
        // The page's response handler is attached once, at the first frame of each page.
        if (!watchingResponses)
        {
            watchingResponses = true;
            wv.WebResourceResponseReceived += OnFrameResponse;
        }

        var state = new FrameState
        {
            Parent = parent,
            Name = () => { try { return frame.Name ?? ""; } catch (Exception e) when (e is COMException or InvalidOperationException) { return ""; } }
        };
        frames.Add(state);
        uint? id = null;
        // A frame whose id cannot be read is tracked without an id, so window.open lookups cannot
        // find it.
        try { id = frame.FrameId; framesById[id.Value] = state; }
        catch (Exception e) when (e is COMException or InvalidCastException or NotImplementedException) { }

        // Each frame's navigation is judged with its own state.
        frame.NavigationStarting += (_, e) => OnFrameNavigating(frame, state, e);

        // Camera and microphone requests are answered per frame.
        try { frame.PermissionRequested += (_, e) => OnFramePermission(state, e); }
        catch (Exception e) when (e is COMException or InvalidCastException or NotImplementedException) { }

        frame.ContentLoading += (_, e) =>
        {
            // A document that loads for a navigation other than the one last started leaves the
            // address unchanged.
            if (e.NavigationId == state.NavigationId) state.Address = state.Going;
        };

        // Nested frames are watched with this frame as their parent.
        frame.FrameCreated += (_, e) => WatchFrame(wv, e.Frame, state);
        frame.Destroyed += (_, _) =>
        {
            state.Gone = true;
            frames.Remove(state);
            // The id entry is removed only while it still belongs to this state, in case a newer
            // frame took the same id.
            if (id is { } gone && framesById.TryGetValue(gone, out var left) && left == state) framesById.Remove(gone);
        };
    }

    private void PageFrame(CoreWebView2Frame frame)
    {
        // Only top-level frames are recorded here; nested ones reach WatchFrame through their
        // parent.
        pageFrames.Add(frame);
        frame.Destroyed += (_, _) => pageFrames.Remove(frame);
        // The side panel frames attach when a frame has a side panel name at creation or takes one
        // later.
        if (SidePanelPagePolicy.IsName(frame.Name))
            sidePanelPages?.Attach();
        frame.NameChanged += (_, _) =>
        {
            if (SidePanelPagePolicy.IsName(frame.Name))
                sidePanelPages?.Attach();
        };
    }

    /// Shows the next queued frame prompt once the one before is answered.
    private void NextFramePrompt()
    {
        // Returns when a prompt is already showing or the queue is empty; the prompt's own finally
        // calls back here for the next one.
        if (framePromptUp || !framePrompts.TryDequeue(out var next)) return;
        framePromptUp = true;
        // The prompt runs on the UI thread, and the flag is cleared and the next prompt started
        // even when this one throws.
        app.RunOnUi(() =>
        {
            try { next(); }
            finally
            {
                framePromptUp = false;
                NextFramePrompt();
            }
        });
    }

    /// A frame's link goes on in the frame when the page takes it, and opens
    /// in the browser otherwise.
    private async void FollowOrOpen(CoreWebView2Frame frame, FrameState state, string from, string to)
    {
        if (await AskFramedPage(FramedPagePolicy.Navigate(from, to)))
        {
            // A frame destroyed while the page was asked gets no scripted navigation.
            if (state.Gone) return;
            // The pass is set before the script runs so the NavigationStarting the script causes
            // is let through; a failed script clears it.
            state.Pass = to;
            try { await frame.ExecuteScriptAsync(FramedPagePolicy.Go(to)); }
            catch (Exception e) when (e is COMException or InvalidOperationException) { state.Pass = ""; }
        }
        else
        {
            app.OpenExternal(to);
        }
    }

    /// A framed page whose response refuses framing is reported to the page.
    private void OnFrameResponse(CoreWebView2 sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        // Pages without watched frames skip the check entirely.
        if (frames.Count == 0) return;
        var address = e.Request.Uri;
        if (!FramedPagePolicy.IsWeb(address)) return;
        // The response is matched to the frame whose pending navigation has that exact address;
        // the first match is used.
        var state = frames.FirstOrDefault(f => f.Going == address);
        if (state == null) return;
        if (!FramedPagePolicy.RefusesFraming(e.Response.Headers)) return;

        // Clearing Going keeps the same frame from being reported twice for one navigation.
        state.Going = "";
        // Only a top-level frame's name is sent, and only when it is a side panel name; otherwise
        // null is passed.
        var name = state.Parent == null ? (state.Name?.Invoke() ?? "") : "";
        AskFramedPage(FramedPagePolicy.Refused(address, SidePanelPagePolicy.IsName(name) ? name : null));
    }

    /// <summary>
    /// Asks the page whether it takes the event and returns its answer; no page, a destroyed
    /// window, or a failed script counts as not taken.
    /// </summary>
    private async Task<bool> AskFramedPage(Dictionary<string, string> ev)
    {
        if (core is not { } page || destroyed) return false;
        try
        {
            return FramedPagePolicy.Taken(await page.ExecuteScriptAsync(FramedPagePolicy.Question(ev)));
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return false;
        }
    }

    /// A download the page does not take itself is saved to the first free path beside the one
    /// WebView2 suggests, and its progress is reported to the page.
    private async void OnDownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // The deferral keeps WebView2 waiting while the page is asked, and is completed on every
        // path.
        var deferral = e.GetDeferral();
        try
        {
            var op = e.DownloadOperation;
            // A link chosen from the context menu is the user's own save; any other download is
            // offered to the framed page first.
            if (!menuDownload.Chose(op.Uri, Environment.TickCount64)
                && FramedPagePolicy.Download(op.Uri) is { } ev && await AskFramedPage(ev))
            {
                e.Cancel = true;
                return;
            }
            // A running download or an existing file at the same path is never overwritten.
            var path = FramedPagePolicy.DownloadPath(Path.GetDirectoryName(e.ResultFilePath) ?? "",
                Path.GetFileName(e.ResultFilePath), RunningDownloads, File.Exists);
            e.ResultFilePath = path;
            // The chosen path is registered before the deferral completes, so a download starting
            // right after cannot pick it too.
            TrackDownload(op, path);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// Reports a download's progress and its end to the page, throttled.
    private void TrackDownload(CoreWebView2DownloadOperation op, string path)
    {
        // A fresh id lets the page tell concurrent downloads apart.
        var id = Guid.NewGuid().ToString();
        RunningDownloads.Add(path);
        var reportedAt = 0L;
        void Update(string state, bool throttled)
        {
            var now = Environment.TickCount64;
            // Progress updates are skipped within 500 ms of the last report; example: reports at
            // 1000 ms and 1300 ms send only the first. Start and end updates are never skipped.
            if (throttled && now - reportedAt < 500) return;
            // The first update reports the path the download was given; later
            // ones report the final path once it is known.
            var reported = reportedAt == 0 || string.IsNullOrEmpty(op.ResultFilePath)
                ? path : op.ResultFilePath;
            reportedAt = now;
            Script(FramedPagePolicy.DownloadUpdate(id, reported, state,
                op.BytesReceived, op.TotalBytesToReceive));
        }
        op.BytesReceivedChanged += (_, _) => Update("downloading", true);
        op.StateChanged += (_, _) =>
        {
            // Only the end of a download releases its path and sends the final state, done or
            // failed.
            if (op.State == CoreWebView2DownloadState.InProgress) return;
            RunningDownloads.Remove(path);
            Update(op.State == CoreWebView2DownloadState.Completed ? "done" : "failed", false);
        };
        // The page hears of the download once before any progress event.
        Update("downloading", false);
    }

    /// <summary>
    /// Runs a script in the current page, silently skipping it when the page is gone or the script
    /// fails.
    /// </summary>
    private async void Script(string script)
    {
        if (core is not { } page || destroyed) return;
        try { await page.ExecuteScriptAsync(script); }
        catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    /// <summary>
    /// Replays a process failure held while the session was ending, once.
    /// </summary>
    public void Resume()
    {
        if (failed is { } pending && !destroyed)
        {
            failed = null;
            Recover(pending.sender, pending.kind);
        }
    }

    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
    {
        var kind = e.ProcessFailedKind;
        app.Log.Warn("WebView2 process failed", new Dictionary<string, object?>
        {
            ["window"] = spec.Id,
            ["kind"] = (int)kind,
            ["sessionEnding"] = app.SessionEnding
        });
        // While the session ends, recovery waits for Resume.
        if (app.SessionEnding) { failed = (sender, kind); return; }
        Recover(sender, kind);
    }

    private void Recover(CoreWebView2 sender, CoreWebView2ProcessFailedKind kind)
    {
        // A failure from a page this window no longer shows is ignored.
        if (destroyed || core != sender) return;
        try
        {
            app.Dispatcher.Events.PageReset(spec.Id, "crashed");
            // Failures other than the browser process exiting keep the page host and only reload.
            if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                sender.Reload();
                return;
            }
            // The rebuilt page goes to a URL still pending, then the last URL, then the spec's URL
            // as a shell URL.
            pendingURL = pendingURL is { Length: > 0 } pending ? pending
                         : lastURL is { Length: > 0 } last ? last
                         : ShellScheme.ToShellUrl(spec.Url);
            // core is cleared before Attach runs, since Attach returns while a page exists.
            core = null;
            sidePanelPages?.Close();
            CloseClearPage();
            try { view.Close(); } catch (Exception e) when (e is COMException or InvalidOperationException) { }
            // Whether the old view was the window's content is read before it is replaced.
            var hosted = window.Content == view;
            view = NewView();
            if (!clearPage)
            {
                // The new view goes where the old one was hosted.
                if (smartBar != null) smartBar.SetWeb(view);
                else if (island != null) island.SetWeb(view);
                else if (popBar != null)
                {
                    popBar.SetPage(view);
                    // Clearing the flag lets Attach proceed for the new pop bar page.
                    popBarAttaching = false;
                }
                else if (hosted) window.Content = view;
            }
            // The new view gets the current theme's background.
            ApplyTheme(spec.Theme);
            // The environment the crashed page used is reset before the app attaches again.
            if (attachedEnvironment is { } env) app.ResetEnvironment(env);
            app.WhenEnvironment(Attach);
        }
        catch (Exception e)
        {
            app.Log.Error("WebView2 recovery failed", new Dictionary<string, object?>
            {
                ["window"] = spec.Id,
                ["error"] = e.Message
            });
            // A rebuild that fails is reported as a failed load at the last URL.
            app.Dispatcher.Events.PageLoaded(spec.Id, false, lastURL);
        }
    }

    /// <summary>
    /// Configures a freshly created page, registers its scripts and handlers, and only then
    /// publishes it as core and replays queued input. The awaits are checked for destruction so a
    /// closed window does not wire up a page.
    /// </summary>
    private async Task Setup(CoreWebView2 wv)
    {
        var settings = wv.Settings;
        // Developer tools and browser shortcut keys are on only in debug runs.
        settings.AreDevToolsEnabled = app.Debug;
        settings.AreBrowserAcceleratorKeysEnabled = app.Debug;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPinchZoomEnabled = false;
        // No autofill: form values are never saved to the profile.
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = true;
        ApplyTheme(spec.Theme);

        // The document script runs before any page content.
        var documentScript = spec.Script != "" ? spec.Script : app.Script;
        if (documentScript != "")
        {
            await wv.AddScriptToExecuteOnDocumentCreatedAsync(documentScript);
            if (destroyed) return;
        }

        // Smart bar and island pages report when a focused field is left.
        if (smartBar != null || island != null)
        {
            // In a child frame, an Escape nobody handled is passed to the top window. At the top,
            // fieldLeft is posted when a focused field loses focus to nothing or the body and
            // either the field was removed or no pointer press came within 500 ms; forwarded
            // Escapes post it with frame set to true.
            await wv.AddScriptToExecuteOnDocumentCreatedAsync(
                "(() => {\n"
                + "  if (window.top !== window) {\n"
                + "    window.addEventListener('keydown', (event) => {\n"
                + "      if (event.key !== 'Escape' || event.isComposing) return;\n"
                + "      setTimeout(() => {\n"
                + "        if (!event.defaultPrevented) { try { window.top.postMessage({ talvelorFieldEscape: true }, '*'); } catch {} }\n"
                + "      }, 0);\n"
                + "    });\n"
                + "    return;\n"
                + "  }\n"
                + "  const post = (frame) => {\n"
                + "    try { window.chrome.webview.postMessage(JSON.stringify({ c: 'fieldLeft', b: { frame } })); } catch {}\n"
                + "  };\n"
                + "  let last;\n"
                + "  let pointedAt = -Infinity;\n"
                + "  const isField = (el) => {\n"
                + "    while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;\n"
                + "    if (!el) return false;\n"
                + "    if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);\n"
                + "    return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;\n"
                + "  };\n"
                + "  const report = (gone) => {\n"
                + "    const active = document.activeElement;\n"
                + "    const focused = isField(active);\n"
                + "    if (focused === last) return;\n"
                + "    const wasFocused = last;\n"
                + "    last = focused;\n"
                + "    // A focused field removed from the page reports no focusout.\n"
                + "    if (focused) removals.observe(document, { childList: true, subtree: true });\n"
                + "    else removals.disconnect();\n"
                + "    const left = wasFocused === true && !focused && (!active || active === document.body)\n"
                + "      && (gone || performance.now() - pointedAt > 500);\n"
                + "    if (left) post(false);\n"
                + "  };\n"
                + "  const removals = new MutationObserver(() => report(true));\n"
                + "  const settled = () => setTimeout(() => report(false), 0);\n"
                + "  document.addEventListener('pointerdown', () => { pointedAt = performance.now(); }, true);\n"
                + "  document.addEventListener('focusin', () => report(false), true);\n"
                + "  document.addEventListener('focusout', settled, true);\n"
                + "  window.addEventListener('blur', settled);\n"
                + "  window.addEventListener('message', (event) => {\n"
                + "    if (event.source !== window && event.data && event.data.talvelorFieldEscape === true) post(true);\n"
                + "  });\n"
                + "  report(false);\n"
                + "})();");
        if (destroyed) return;
        }

        // Island pages paint black before their own stylesheets parse.
        if (island != null)
        {
            await wv.AddScriptToExecuteOnDocumentCreatedAsync(IslandPageBlack);
            if (destroyed) return;
        }

        // Only a private window's own profile receives the cookie.
        if (spec.Private)
        {
            // A private window gets the spec's cookie for its own host.
            var cookie = spec.Cookie;
            // A cookie with an empty name is not set.
            if (cookie != null && cookie.Name != "")
            {
                var target = GoUrl.Parse(spec.Url);
                if (target != null && target.Hostname != "")
                {
                    // The cookie is scoped to the spec URL's host on path "/", with a null value
                    // stored as empty.
                    var native = wv.CookieManager.CreateCookie(cookie.Name, cookie.Value ?? "", target.Hostname, "/");
                    native.IsHttpOnly = true;
                    native.SameSite = CoreWebView2CookieSameSiteKind.Strict;
                    wv.CookieManager.AddOrUpdateCookie(native);
                }
            }
        }

        // Requests to the app's loopback hosts are answered by the shell.
        wv.AddWebResourceRequestedFilter("http://*.talvelor.localhost/*",
            CoreWebView2WebResourceContext.All);
        wv.NavigationStarting += OnNavigationStarting;
        wv.NavigationCompleted += (_, e) =>
        {
            // Events from a page that has since been replaced are ignored.
            if (destroyed || core != wv) return;
            try
            {
                // The source is read here because it can throw once the view is closed.
                lastURL = wv.Source;
                app.Dispatcher.Events.PageLoaded(spec.Id, e.IsSuccess, lastURL);
            }
            catch (Exception x) when (x is COMException or InvalidOperationException)
            {
                app.Log.Warn("WebView2 navigation ended after the view closed",
                    new Dictionary<string, object?> { ["window"] = spec.Id });
            }
        };
        wv.ContentLoading += (_, e) =>
        {
            if (destroyed || core != wv) return;
            // Each new document tells the remote page holder whether it is an error page.
            remoteHold.NewDocument(e.IsErrorPage);
        };
        wv.WebMessageReceived += OnWebMessage;
        wv.NewWindowRequested += OnNewWindow;
        // A fresh page's frames start over.
        frames.Clear();
        framesById.Clear();
        remoteHold = new();
        watchingResponses = false;
        // Two FrameCreated handlers: the first tracks navigation and permissions for each frame,
        // the second records top-level frames for the side panel.
        wv.FrameCreated += (_, e) => WatchFrame(wv, e.Frame, null);
        pageFrames.Clear();
        sidePanelPages?.Close();
        // The side panel frames of any earlier page are closed and a new set is bound to this
        // page.
        sidePanelPages = new SidePanelPageFrames(wv);
        wv.FrameCreated += (_, e) => PageFrame(e.Frame);
        wv.ProcessFailed += OnProcessFailed;
        wv.WebResourceRequested += OnWebResource;
        wv.PermissionRequested += OnPermission;
        wv.ContextMenuRequested += OnContextMenu;
        wv.DownloadStarting += OnDownloadStarting;

        // Publishing the page last means Navigate and Post keep queueing until every handler is in
        // place.
        core = wv;
        // Focus is only moved into the page when this window is already in front.
        if (NativeMethods.GetForegroundWindow() == Hwnd) Focus();
        // The pending URL is cleared before navigating, since Navigate with core set records it as
        // lastURL.
        if (pendingURL != "")
        {
            var url = pendingURL;
            pendingURL = "";
            Navigate(url);
        }
        // The list is swapped before replaying, so Post sends straight to the page and nothing is
        // queued twice.
        var queued = pendingPosts;
        pendingPosts = new();
        foreach (var json in queued) Post(json);
    }

    /// <summary>
    /// The test OriginPolicy uses to decide whether a page's source may read a response.
    /// </summary>
    private bool Allowed(string raw) => NavigationPolicy.Allowed(raw, origin, opened);

    private void FollowLink(string raw)
    {
        // A page from another computer cannot follow deep links on this one.
        if (spec.Id == "remote_window")
        {
            app.Log.Warn("refused a deep link from another computer's page",
                new Dictionary<string, object?> { ["window"] = spec.Id });
        }
        else app.Dispatcher.Events.Link(raw);
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var raw = e.Uri;
        // The decision uses the current origin and the first opened URL.
        switch (NavigationPolicy.Decide(raw, origin, opened))
        {
            case Navigation.Link:
                e.Cancel = true;
                // A deep link waits for a real click.
                if (!e.IsUserInitiated || e.IsRedirected)
                {
                    app.Log.Warn("refused a deep link nobody clicked",
                        new Dictionary<string, object?> { ["window"] = spec.Id, ["redirected"] = e.IsRedirected });
                    break;
                }
                FollowLink(raw);
                break;
            case Navigation.Allow:
                // An allowed navigation makes the page context stale until ContextReady, and tells
                // the app the page is being reset.
                gate.Navigating();
                app.Dispatcher.Events.PageReset(spec.Id, "navigating");
                break;
            case Navigation.External:
                e.Cancel = true;
                app.OpenExternal(raw);
                break;
            // Any other decision cancels the navigation and logs only the URL's scheme.
            default:
                e.Cancel = true;
                app.Log.Warn("blocked a navigation", new Dictionary<string, object?>
                {
                    ["window"] = spec.Id,
                    ["scheme"] = NavigationPolicy.SchemeOf(raw)
                });
                break;
        }
    }

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string message;
        try { message = e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; }   // binary message, no contract in JS
        // A files message is matched by its exact leading text and answered here instead of going
        // to the dispatcher.
        if (message.StartsWith("{\"c\":\"files\"", StringComparison.Ordinal))
        {
            AnswerFiles(message, e);
            return;
        }
        // The page reports that a focused field was left.
        if (PageFieldFocus.Left(message) is { } frame)
        {
            smartBar?.PageFieldLeft(frame);
            island?.PageFieldLeft(frame);
            return;
        }
        app.Dispatcher.Events.PageMessage(spec.Id, message);
    }

    /// Answers a page's `files` message with the paths of the files it posted.
    private void AnswerFiles(string message, CoreWebView2WebMessageReceivedEventArgs e)
    {
        long id;
        try
        {
            using var post = JsonDocument.Parse(message);
            // A missing or non-integer id becomes 0.
            id = post.RootElement.TryGetProperty("b", out var body)
                && body.TryGetProperty("id", out var idValue)
                && idValue.TryGetInt64(out var value) ? value : 0;
        }
        catch (JsonException) { return; }
        var paths = new List<string>();
        if (e.AdditionalObjects is { } objects)
            paths.AddRange(objects.Select(o => o is CoreWebView2File f ? f.Path : ""));
        Post(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["__shell"] = "files",
            ["id"] = id,
            ["paths"] = paths
        }));
    }

    private void OnPermission(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Only camera and microphone requests are decided here; other kinds keep WebView2's own
        // handling.
        if (e.PermissionKind is not (CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone))
            return;
        var allow = PermissionPolicy.Allows(e.Uri, opened);
        // The decision is not stored in the profile, so every request is decided again.
        e.SavesInProfile = false;
        e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        app.Log.Info("media permission", new Dictionary<string, object?>
        {
            ["window"] = spec.Id,
            ["kind"] = e.PermissionKind.ToString(),
            ["allowed"] = allow
        });
    }

    /// A frame's camera and microphone requests are allowed, denied, or put
    /// to the user. Prompts are queued so two never show at once.
    private void OnFramePermission(FrameState state, CoreWebView2PermissionRequestedEventArgs e)
    {
        if (e.PermissionKind is not (CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone))
            return;
        var media = PermissionPolicy.FrameRequest(e.Uri, state.Address, opened);
        // Handled keeps the request from also reaching the page-level PermissionRequested handler.
        e.Handled = true;
        e.SavesInProfile = false;
        app.Log.Info("frame media permission", new Dictionary<string, object?>
        {
            ["window"] = spec.Id,
            ["kind"] = e.PermissionKind.ToString(),
            ["decision"] = media.ToString()
        });
        // Allow and Deny are answered at once; only Ask goes to a prompt.
        if (media != FrameMedia.Ask)
        {
            e.State = media == FrameMedia.Allow
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return;
        }
        var camera = e.PermissionKind == CoreWebView2PermissionKind.Camera;
        var kind = e.PermissionKind.ToString();
        var prompt = PermissionPolicy.FramePrompt(camera,
            PermissionPolicy.FrameSite(e.Uri, state.Address, opened),
            app.Dispatcher.Words);
        // The deferral holds the request open until the queued prompt is answered.
        var deferral = e.GetDeferral();
        framePrompts.Enqueue(() =>
        {
            // A destroyed window or a gone frame is denied without a prompt; otherwise a dialog
            // result of 0 counts as allow.
            var allow = !destroyed && !state.Gone && Dialogs.Message(prompt, Hwnd) == 0;
            try
            {
                // A request whose page has gone can throw here; the answer is still logged.
                e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                deferral.Complete();
            }
            catch (Exception x) when (x is COMException or InvalidOperationException) { }
            app.Log.Info("frame media prompt answered", new Dictionary<string, object?>
            {
                ["window"] = spec.Id,
                ["kind"] = kind,
                ["allowed"] = allow
            });
        });
        NextFramePrompt();
    }

    private void OnContextMenu(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var target = e.ContextMenuTarget;
        // The menu's link and source addresses are remembered with the time, so a download they
        // start soon after counts as chosen from the menu.
        menuDownload.Opened([target.HasLinkUri ? target.LinkUri : null,
            target.HasSourceUri ? target.SourceUri : null], Environment.TickCount64);
        var items = e.MenuItems;
        // The policy returns the indexes of items to remove, using each item's name and whether it
        // is a separator.
        var doomed = ContextMenuPolicy.Drop(items.Select(m => new ContextMenuPolicy.Item(
            m.Name, m.Kind == CoreWebView2ContextMenuItemKind.Separator)).ToList(), app.Debug);
        doomed.Sort(); // remove from the highest index down
        // Removing from the highest index down keeps the lower indexes valid; example: dropping 1
        // and 3 removes 3 first, then 1.
        for (var i = doomed.Count - 1; i >= 0; i--) items.RemoveAt(doomed[i]);
    }

    private void OnNewWindow(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var raw = e.Uri;
        // Handled means WebView2 opens no window of its own for any request; every path below
        // decides where the address goes.
        e.Handled = true;
        // A window opened from a page of another computer goes through its
        // own checks.
        if (FromRemoteFrame(e))
        {
            OpenFromRemotePage(raw);
            return;
        }
        if (raw.StartsWith("talvelor://", StringComparison.OrdinalIgnoreCase))
        {
            // A deep link needs a user gesture first.
            if (!e.IsUserInitiated)
            {
                app.Log.Warn("refused a deep link nobody clicked", new Dictionary<string, object?> { ["window"] = spec.Id });
                return;
            }
            FollowLink(raw);
            return;
        }

        // A framed page may take the new window itself.
        var source = SourceFrame(e, out var mainFrame);
        // When the framed page policy yields an event, the page may take the new window; otherwise
        // it opens in the browser.
        if (FramedPagePolicy.Open(source, mainFrame, raw) is { } pane)
        {
            OpenBesideOrExternal(pane, raw);
            return;
        }

        // Anything else opens in the browser.
        app.OpenExternal(raw);
    }

    /// Whether a `window.open` came from a frame showing a page of another
    /// computer, or from beneath one in the frame hierarchy.
    private bool FromRemoteFrame(CoreWebView2NewWindowRequestedEventArgs e)
    {
        string? source = null;
        bool mainFrame = false;
        // Stays null when the opening frame is not in the id table, leaving the policy to judge
        // from source and the remote hold.
        bool? underRemote = null;
        try
        {
            if (e.OriginalSourceFrameInfo is { } frame)
            {
                source = frame.Source;
                mainFrame = frame.FrameKind == CoreWebView2FrameKind.MainFrame;
                // Frame id 0 is not looked up.
                if (frame.FrameId != 0 && framesById.TryGetValue(frame.FrameId, out var state))
                {
                    underRemote = InRemotePage(state);
                }
            }
        }
        catch (Exception e2) when (e2 is COMException or InvalidCastException or NotImplementedException) { }
        return RemotePagePolicy.PopupFromRemote(source, mainFrame, underRemote, remoteHold.Held);
    }

    /// A link from another computer's page opens in the browser when its
    /// scheme is allowed, throttled against a page opening a run of windows.
    private void OpenFromRemotePage(string raw)
    {
        // A scheme the remote policy does not allow is refused and only the scheme is logged.
        if (!RemotePagePolicy.Openable(raw))
        {
            app.Log.Warn("refused a link from another computer's page",
                new Dictionary<string, object?> { ["window"] = spec.Id, ["scheme"] = NavigationPolicy.SchemeOf(raw) });
            return;
        }
        // The throttle uses the list of recent openings and the current tick count.
        if (!RemotePagePolicy.AllowsOpen(remoteOpens, Environment.TickCount64))
        {
            app.Log.Warn("held back a link from another computer's page: too many at once",
                new Dictionary<string, object?> { ["window"] = spec.Id });
            return;
        }
        app.OpenExternal(raw);
    }

    private void OnWebResource(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var raw = e.Request.Uri;
        // Requests that do not split into a shell host and path are left to WebView2.
        if (!ShellScheme.Split(raw, out var host, out var path)) return;

        // A request to the remote host tells the remote page holder a remote page is being served.
        if (host == "talvelor_remote") remoteHold.Serving();
        // The local and control hosts answer 403 to pages whose Origin or Referer the remote
        // policy rejects.
        if ((host == "local" || host == "shell")
            && !LocalRequestAllowed(sender, e.Request.Headers))
        {
            Respond(e, SchemeResponse.Plain(403));
            return;
        }
        if (host == "shell")
        {
            // Only the /context path carries the window's context; other control paths answer with
            // none. The answer names the reader origin allowed to read it.
            void Answer() => Respond(e, OriginPolicy.ControlAnswer(
                path == "/context" ? app.Dispatcher.Context(spec.Id) : null,
                OriginPolicy.ReaderOrigin(sender.Source, Allowed)));
            // A fresh context, or any other path, is answered at once; a stale /context waits with
            // its deferral until the gate opens.
            if (path != "/context" || !gate.Stale)
            {
                Answer();
                return;
            }
            var held = e.GetDeferral();
            gate.When(() =>
            {
                Answer();
                held.Complete();
            });
            return;
        }
        // The window showing another computer's page never reads local files.
        if (host == "local" && spec.Id == "remote_window")
        {
            Respond(e, SchemeResponse.Plain(403));
            return;
        }

        // A Range header is passed on so partial reads can be served; no header gives an empty
        // string.
        var range = e.Request.Headers.Contains("Range")
            ? e.Request.Headers.GetHeader("Range") : "";
        var deferral = e.GetDeferral();
        // The read runs off the UI thread; the answer is given back on it.
        var root = app.Root;
        Task.Run(() => ShellScheme.Serve(root, raw, range))
            .ContinueWith(t => app.RunOnUi(() =>
            {
                // A failed or faulted read becomes a 500.
                var res = t.IsCompletedSuccessfully ? t.Result : SchemeResponse.Plain(500);
                if (host == "local" && res.Status == 403)
                {
                    app.Log.Warn("refused a local file: a network share outside this computer's network, or a device path",
                        new Dictionary<string, object?> { ["window"] = spec.Id });
                }
                // A window destroyed or detached during the read gets no response, but the
                // deferral is still completed.
                if (!destroyed && core != null)
                    // The response names which page origin may read it.
                    Respond(e, OriginPolicy.WithReader(OriginPolicy.SandboxLocalDocument(
                        res, raw, opened), OriginPolicy.FileReaderOrigin(core.Source, opened,
                        Allowed)));
                deferral.Complete();
            }), TaskScheduler.Default);
    }

    /// Whether a request to the local or control host comes from a page
    /// allowed to make it.
    private bool LocalRequestAllowed(CoreWebView2 sender, CoreWebView2HttpRequestHeaders headers)
        => RemotePagePolicy.LocalRequestAllowed(
            headers.Contains("Origin") ? headers.GetHeader("Origin") : null,
            headers.Contains("Referer") ? headers.GetHeader("Referer") : null,
            OriginPolicy.PageOrigin(sender.Source), remoteHold.Held);

    private void Respond(CoreWebView2WebResourceRequestedEventArgs e, SchemeResponse res)
    {
        // The attached environment is preferred; without any environment the request gets no
        // response.
        var env = attachedEnvironment ?? app.Environment;
        if (env == null) return;
        var stream = new MemoryStream(res.Body).AsRandomAccessStream();
        e.Response = env.CreateWebResourceResponse(stream, res.Status, res.ReasonPhrase, res.Headers);
    }

    private void TrackFrame()
    {
        // Only a remembered window in its restored state is tracked, so the saved frame is never a
        // minimized or maximized one.
        if (!spec.Remember || destroyed || NativeMethods.IsIconic(Hwnd) || NativeMethods.IsZoomed(Hwnd)) return;
        // A rectangle that cannot be read or has no area leaves the previous frame.
        if (!NativeMethods.GetWindowRect(Hwnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top) return;
        normal = new FrameRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    public void SaveFrame()
    {
        // A width of 0 means no frame was tracked yet, so nothing is saved.
        if (!spec.Remember || app.Frames == null || normal.Width <= 0) return;
        var key = spec.Id;
        // Per-screen windows save under a key naming the screen that holds the frame; a frame on
        // no known screen is not saved.
        if (PerScreen)
        {
            if (Screens.ScreenOf(normal) is not { } screen) return;
            key = ScreenFrames.Key(spec.Id, screen.Device);
        }
        try
        {
            app.Frames.Save(key,
                new SavedFrame(normal, NativeMethods.IsZoomed(Hwnd) || maximizeOnShow));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            app.Log.Warn("cannot save the window frame", new Dictionary<string, object?>
            {
                ["window"] = spec.Id,
                ["error"] = e.Message
            });
        }
    }

    /// <summary>
    /// Per-screen frames apply only to remembered ordinary app windows whose spec asks for them.
    /// </summary>
    private bool PerScreen => spec is { ScreenFrames: true, Remember: true, Panel: false, Hidden: false, Native: "" };

    private (FrameRect? Frame, bool Maximized) ScreenFrame(Screens.Screen screen)
    {
        // Finds the frame saved for this screen, then lets ScreenFrames.Place fit it, or the
        // spec's size, into the screen's work area at the screen's DPI.
        var saved = app.Frames is { } frames ? ScreenFrames.Saved(frames, spec.Id, screen.Device, screen.Work) : null;
        // Example: a share of 0.6 is used as is, while 0, a negative value or 1.5 all become 1.
        var share = spec.DefaultShare is > 0 and <= 1 ? spec.DefaultShare : 1;
        var rect = ScreenFrames.Place(screen.Work, saved?.Rect,
            NativeMethods.ToPx(spec.Width, screen.Dpi), NativeMethods.ToPx(spec.Height, screen.Dpi), share,
            NativeMethods.ToPx(spec.MinWidth, screen.Dpi), NativeMethods.ToPx(spec.MinHeight, screen.Dpi));
        return (rect, saved?.Maximized == true);
    }

    /// A window shown from elsewhere opens on the pointer's screen, sized for it.
    private void FollowPointer()
    {
        // Returns when the pointer's screen is unknown, already holds the window, or yields no
        // frame.
        if (Screens.PointerScreen() is not { } screen) return;
        if (Screens.WindowScreen(Hwnd)?.Device == screen.Device) return;
        var (rect, restore) = ScreenFrame(screen);
        if (rect is not { } frame) return;

        // The frame is first saved for the screen the window is leaving.
        SaveFrame();
        // Before the first Show the window can be moved directly, and maximizeOnShow carries the
        // maximize to Show.
        if (!activated)
        {
            window.AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
                frame.X, frame.Y, frame.Width, frame.Height));
        }
        else if (NativeMethods.IsZoomed(Hwnd) || NativeMethods.IsIconic(Hwnd))
        {
            // Minimized and maximized windows are moved through their
            // placement, with the restored frame on this screen.
            var placement = new NativeMethods.WindowPlacement
            {
                Length = (uint)Marshal.SizeOf<NativeMethods.WindowPlacement>(),
                ShowCmd = (uint)(restore ? NativeMethods.SW_MAXIMIZE : NativeMethods.SW_SHOWNORMAL),
                NormalPosition = Screens.Workspace(frame)
            };
            // The placement shows the window maximized when the saved frame was; a restored one is
            // also moved directly.
            NativeMethods.SetWindowPlacement(Hwnd, ref placement);
            if (!restore) MoveTo(frame);
            // Cleared because the placement already maximized the window, so Show must not
            // maximize it again.
            restore = false;
        }
        else
        {
            MoveTo(frame);
        }
        maximizeOnShow = restore;
        // The new frame becomes the remembered one and is saved for the new screen.
        normal = frame;
        SaveFrame();
    }

    private void MoveTo(FrameRect f)
    {
        // The same move is issued twice, without changing z-order or activation.
        NativeMethods.SetWindowPos(Hwnd, 0, f.X, f.Y, f.Width, f.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
        NativeMethods.SetWindowPos(Hwnd, 0, f.X, f.Y, f.Width, f.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    private nint Message(nint hwnd, uint msg, nint wp, nint lp, nuint id, nuint refData)
    {
        // After Destroy every message goes straight to the default handling.
        if (destroyed) return NativeMethods.DefSubclassProc(hwnd, msg, wp, lp);

        switch (msg)
        {
            case NativeMethods.WM_SIZE:
                TrackFrame();
                FitClearPage();
                // The watcher sees the size type in wp, and the frame is saved when it reports
                // true.
                if (maximize.Sized((int)wp)) SaveFrame();
                // The pop bar is told its window moved on both size and move.
                popBar?.BarMoved();
                break;
            case NativeMethods.WM_MOVE:
                // Mid-move tracking is in memory only; the frame is saved at
                // the end of the move (WM_EXITSIZEMOVE).
                TrackFrame();
                MovedClearPage();
                popBar?.BarMoved();
                break;
            case NativeMethods.WM_EXITSIZEMOVE:
                SaveFrame();
                break;
            case NativeMethods.WM_GETMINMAXINFO:
            {
                // The default handling fills the structure first; only the minimum tracking size
                // is then overwritten with the spec's minimum, converted from device-independent
                // units at the window's DPI.
                var handled = NativeMethods.DefSubclassProc(hwnd, msg, wp, lp);
                var mmi = Marshal.PtrToStructure<NativeMethods.MinMaxInfo>(lp);
                var dpi = NativeMethods.DpiOf(hwnd);
                if (spec.MinWidth > 0) mmi.MinTrackSize.X = NativeMethods.ToPx(spec.MinWidth, dpi);
                if (spec.MinHeight > 0) mmi.MinTrackSize.Y = NativeMethods.ToPx(spec.MinHeight, dpi);
                Marshal.StructureToPtr(mmi, lp, false);
                return handled;
            }
            case NativeMethods.WM_NCCALCSIZE:
                // A panel has no frame: its client area is the whole window.
                if (spec.Panel && wp != 0) return 0;
                break;
            case NativeMethods.WM_ERASEBKGND:
                // Glass windows erase their background through the transparent backdrop instead of
                // the default.
                if (spec.Transparent || DrawsGlass) return TransparentBackdrop.Erase(hwnd, wp);
                break;
            case NativeMethods.WM_MOUSEACTIVATE:
                // A panel that is not focusable refuses activation when clicked.
                if (spec.Panel && !focusable) return NativeMethods.MA_NOACTIVATE;
                break;
            case NativeMethods.WM_ACTIVATE:
                if (popBar != null)
                {
                    // Losing activation to one of this window's own owned
                    // windows is not a deactivation.
                    var on = NativeMethods.LoWord(wp) != 0;
                    // The work is deferred to the UI thread, so the foreground window is read when
                    // it runs rather than during the message.
                    app.RunOnUi(() =>
                    {
                        if (destroyed
                            || !on && GetAncestor(
                                NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd)
                            return;
                        if (on && InFront()) popBar.FocusInput();
                        popBar.Activated(on);
                    });
                }
                else if (island != null)
                {
                    var state = NativeMethods.LoWord(wp);
                    var on = state != 0;
                    app.RunOnUi(() =>
                    {
                        if (destroyed
                            || !on && GetAncestor(
                                NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd)
                            return;
                        // Island input is focused on activation unless the activation came from a
                        // mouse click.
                        if (on && state != NativeMethods.WA_CLICKACTIVE && InFront())
                            island.FocusInput();
                        island.Activated(on);
                    });
                }
                else if (NativeMethods.LoWord(wp) != 0)
                {
                    // Activation of an ordinary window or the smart bar refocuses its input when
                    // it is still in front, and tells the smart bar it has the keyboard.
                    app.RunOnUi(() =>
                    {
                        if (destroyed || !InFront()) return;
                        Focus();
                        if (smartBar != null) app.Dispatcher.SmartBar.Keyboard(spec.Id, true);
                    });
                }
                else if (smartBar != null)
                {
                    app.RunOnUi(() =>
                    {
                        // The smart bar reports losing the keyboard and deactivation unless focus
                        // moved to a window it owns.
                        if (destroyed || GetAncestor(
                            NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd)
                            return;
                        app.Dispatcher.SmartBar.Keyboard(spec.Id, false);
                        app.Dispatcher.SmartBar.Deactivated(spec.Id);
                    });
                }
                break;
            case NativeMethods.WM_CLOSE:
                // A window that hides on close keeps its page; otherwise the
                // close goes through Close and its close script.
                if (spec.HideOnClose && !app.Dispatcher.Quitting)
                {
                    SaveFrame();
                    Hide();
                    return nint.Zero;
                }
                // Close runs the close script, if any, and then Destroy.
                Close();
                return nint.Zero;
        }

        return NativeMethods.DefSubclassProc(hwnd, msg, wp, lp);
    }

    /// Whether the foreground window belongs to this window, compared by its
    /// root owner.
    private bool InFront() =>
        GetAncestor(NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd;
}
