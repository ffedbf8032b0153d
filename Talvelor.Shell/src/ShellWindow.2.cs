using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Frames;
using Talvelor.Shell.Core.Scheme;
using Talvelor.Shell.Core.Windows;
using Talvelor.Shell.Native;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace Talvelor.Shell;

/// <summary>
/// One window of the shell, backed by Microsoft.UI.Xaml.Window and WebView2: an ordinary window, a
/// topmost panel, or one of the native bars, each hosting the page the shell serves it.
/// </summary>
internal sealed class ShellWindow
{
    /// <summary>Downloads running now, by destination path.</summary>
    private static readonly HashSet<string> RunningDownloads = new(StringComparer.OrdinalIgnoreCase);
    private readonly ShellApp app;
    private readonly WindowSpec spec;
    private readonly Window window;
    private readonly MaximizeWatch maximize = new();
    private string origin;
    private readonly string opened;
    private List<string> pendingPosts = new();
    private readonly ContextGate gate;
    private readonly HashSet<FrameState> frames = new();
    private readonly List<CoreWebView2Frame> pageFrames = new();
    private SidePanelPageFrames? sidePanelPages;
    private bool watchingResponses;
    private readonly MenuDownload menuDownload = new();
    private readonly NativeMethods.SubclassProc subclass;
    private WebView2 view;
    private CoreWebView2? core;
    private readonly SmartBarView? smartBar;
    private readonly PopBarView? popBar;
    private readonly InlineBarView? inlineBar;
    private readonly SignInCapsuleView? signInCapsule;
    private readonly IslandView? island;
    private bool popBarPage;
    private bool popBarAttaching;
    private bool maximizeOnShow;

    private const uint GaRootOwner = 3;

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    public IntPtr Hwnd { get; }
    public string Id => spec.Id;
    /// <summary>A gesture's companion window: the shell reads the page's selection for it.</summary>
    public bool SelectionPopBar => spec.SelectionPopBar;

    /// <summary>The selected text of the page, or null when there is no page to read one from.</summary>
    public async Task<string?> PageSelection()
    {
        var wv = core;
        if (wv is null) return null;
        try
        {
            return Talvelor.Shell.Core.Native.PopBar.OwnText(await wv.ExecuteScriptAsync(ReadSelection));
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return null;
        }
    }

    private const string ReadSelection =
        "(() => {\n" +
        "  const read = (d) => {\n" +
        "    const a = d.activeElement;\n" +
        "    if (a && a.tagName === 'IFRAME') {\n" +
        "      let inner = null;\n" +
        "      try { inner = a.contentDocument; } catch (e) {}\n" +
        "      if (inner) return read(inner);\n" +
        "    }\n" +
        "    if (a && (a.tagName === 'TEXTAREA' || a.tagName === 'INPUT')) {\n" +
        "      if (a.type === 'password') return '';\n" +
        "      let start = null;\n" +
        "      try { start = a.selectionStart; } catch (e) {}\n" +
        "      if (start === null) return '';\n" +
        "      const field = a.value.substring(start, a.selectionEnd);\n" +
        "      if (field) return field;\n" +
        "    }\n" +
        "    return String(d.getSelection() || '');\n" +
        "  };\n" +
        "  return read(document);\n" +
        "})()";
    /// <summary>Ordinary windows and the popover follow the system theme.</summary>
    public bool FollowsSystemTheme => (!spec.Panel && !spec.Hidden) || popBar is not null;
    public bool Transparent => spec.Transparent;
    /// <summary>The bar's native view, or null for an ordinary window.</summary>
    public SmartBarView? SmartBar => smartBar;
    /// <summary>The popover's native view, or null for an ordinary window.</summary>
    public PopBarView? PopBar => popBar;

    /// <summary>A page-fed surface whose glass comes from DWM, not from the page.</summary>
    private bool DrawsGlass => smartBar is not null || popBar is not null || spec.Native == "popBarCard";
    /// <summary>The island's native view, or null for any other window.</summary>
    public IslandView? Island => island;
    /// <summary>The inline prompt's native view, or null for any other window.</summary>
    public InlineBarView? InlineBar => inlineBar;
    /// <summary>The sign-in capsule's native view, or null for any other window.</summary>
    public SignInCapsuleView? SignInCapsule => signInCapsule;

    /// <summary>The panel's edge colour, as a COLORREF: white at 13% over the dark fill on dark, dark slate
    /// at 20% over the light fill on light.</summary>
    private int EdgeColor(bool dark)
    {
        static int Mix(int a, int g, double alpha)
            => (int)Math.Round(g + (a - g) * alpha);
        var (ink, fill, alpha) = dark
            ? (a: (255, 255, 255), g: (20, 26, 34), 0.13)
            : (a: (15, 23, 42), g: (244, 245, 247), 0.20);
        return Mix(ink.Item1, fill.Item1, alpha) | (Mix(ink.Item2, fill.Item2, alpha) << 8) | (Mix(ink.Item3, fill.Item3, alpha) << 16);
    }

    // MARK: Appearance

    public string Theme => spec.Theme;

    public void ApplyTheme(string theme)
    {
        spec.Theme = theme;

        int dark = theme == "dark" ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        // An opaque panel gets a border in the edge colour, or none where the surface draws its own glass.
        if (spec.Panel && !spec.Transparent)
        {
            int edge = DrawsGlass ? NativeMethods.COLOR_NONE : EdgeColor(dark == 1);
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_BORDER_COLOR, ref edge, sizeof(int));
        }
        popBar?.SetTheme(theme == "dark");
        smartBar?.SetAppearance(theme == "light");
        if (popBar is null)
        {
            // The surface behind the page must not paint over it once the page loads.
            view.DefaultBackgroundColor = spec.Transparent || smartBar is not null
                ? Windows.UI.Color.FromArgb(0, 0, 0, 0)
                : theme == "dark" ? Windows.UI.Color.FromArgb(255, 28, 28, 30) : Windows.UI.Color.FromArgb(255, 255, 255, 255);
        }
    }

    /// <summary>An ordinary application window: no panel, no hidden runner, no native face.</summary>
    public bool IsAppWindow => !spec.Panel && !spec.Hidden && spec.Native == "";

    // MARK: Lifecycle

    public ShellWindow(ShellApp app, WindowSpec spec, UIElement? content = null)
    {
        this.app = app;
        this.spec = spec;
        pendingURL = spec.Url;
        opened = spec.Url;
        origin = NavigationPolicy.Origin(spec.Url);
        gate = new ContextGate(app.After, () => app.Log.Warn("page context late; serving the previous one",
            new Dictionary<string, object?> { ["window"] = spec.Id }));
        view = NewView();
        if (spec.Native == "smartBar")
        {
            smartBar = new SmartBarView(spec.Id, app.Dispatcher.SmartBar, view,
                () => Hwnd, app.Log, app.LiveScreen);
            smartBar.ToolbarHover += Activates;
        }
        else if (spec.Native == "popBar")
        {
            popBar = new PopBarView(spec.Id, app, () => Hwnd, view, url => OpenPopBarPage(url));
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

        window = new Window
        {
            Title = spec.Title,
            Content = smartBar?.Root ?? popBar?.Root ?? island?.Root ?? inlineBar?.Root ?? signInCapsule?.Root
                ?? content ?? (UIElement)view,
        };
        Hwnd = WindowNative.GetWindowHandle(window);
        var appWindow = window.AppWindow;

        // Frame: per-screen shells keep a size per monitor and reopen on the one with the pointer; the
        // panel is aligned on the work area; everything else restores its last frame.
        var initial = Screens.CenteredRect(spec.Width, spec.Height);
        bool maximizeOnShow = false;
        if (PerScreen)
        {
            if (Screens.PointerScreen() is { } screen)
            {
                var (frame, maximized) = ScreenFrame(screen);
                if (frame is { } found) initial = found;
                maximizeOnShow = maximized;
            }
        }
        else if (app.RestoredFrame(spec) is var (restored, wasMaximized))
        {
            if (restored is { } saved) initial = saved;
            maximizeOnShow = wasMaximized;
        }
        this.maximizeOnShow = maximizeOnShow;
        if (spec.Panel)
        {
            var presenter = OverlappedPresenter.Create();
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            appWindow.SetPresenter(presenter);

            // A topmost tool window that never takes the taskbar, Alt-Tab or activation.
            var ex = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
                (IntPtr)(ex | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOPMOST));

            if (initial is { } screenFrame)
            {
                var aligned = !spec.Left
                    ? screenFrame with
                    {
                        Y = spec.Bottom
                            ? Screens.PanelBottom(screenFrame.X, screenFrame.Y, screenFrame.Height)
                            : Screens.PanelTop(screenFrame.X, screenFrame.Y),
                    }
                    : screenFrame with { X = Screens.PanelLeft(screenFrame.X, screenFrame.Y) };
                initial = aligned;
            }
        }
        if (spec.Panel || spec.Hidden)
        {
            // The component runner stays out of the taskbar and Alt-Tab too — it only ever hosts a page.
            appWindow.IsShownInSwitchers = false;
        }
        if (spec.Hidden)
        {
            // Parked off-screen right away, so it is never seen on the screen.
            initial = new FrameRect(-32000, -32000, initial?.Width ?? 400, initial?.Height ?? 300);
            var ex = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
                (IntPtr)(ex | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE));
        }
        if (smartBar is not null)
        {
            // Parked off-screen until shown, so it never flashes onto the screen first.
            initial = new FrameRect(-32000, -32000, initial?.Width ?? spec.Width, initial?.Height ?? spec.Height);
        }
        if (initial is { } f)
        {
            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(f.X, f.Y, f.Width, f.Height));
        }
        // The app's icon, so the title bar and the Alt-Tab thumbnail are not the default placeholder.
        if (app.WindowIcon != IntPtr.Zero)
        {
            NativeMethods.SendMessageW(Hwnd, NativeMethods.WM_SETICON, (IntPtr)NativeMethods.ICON_SMALL, app.WindowIcon);
            NativeMethods.SendMessageW(Hwnd, NativeMethods.WM_SETICON, (IntPtr)NativeMethods.ICON_BIG, app.WindowIcon);
        }

        ApplyTheme(spec.Theme);
        if (spec.Transparent || DrawsGlass)
        {
            // The surface is the page's or the view's own: a transparent backdrop, square corners, no DWM border.
            window.SystemBackdrop = new TransparentBackdrop();
            int square = NativeMethods.DWMWCP_DONOTROUND;
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref square, sizeof(int));
            int none = NativeMethods.COLOR_NONE;
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_BORDER_COLOR, ref none, sizeof(int));
            TransparentBackdrop.ClearWindow(Hwnd);
        }
        else if (spec.Panel)
        {
            // An opaque panel rounds its corners.
            int round = NativeMethods.DWMWCP_ROUND;
            NativeMethods.DwmSetWindowAttribute(Hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
        }
        if (spec.Mirror)
        {
            // A mirror draws, it is never driven: LAYERED with TRANSPARENT lets every input fall through to
            // the window beneath, and TOOLWINDOW and NOACTIVATE keep it out of the way.
            var mirrorEx = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
                (IntPtr)(mirrorEx | NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TRANSPARENT
                    | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE));
            NativeMethods.SetLayeredWindowAttributes(Hwnd, 0, 255, NativeMethods.LWA_ALPHA);
        }

        // The window's own message handling: frame tracking, min track size, activation and close.
        subclass = Message;
        NativeMethods.SetWindowSubclass(Hwnd, subclass, 1, 0);

        if (spec.Panel)
        {
            // The frame changes, so the panel's client area is recalculated to cover the whole window.
            NativeMethods.SetWindowPos(Hwnd, IntPtr.Zero, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER
                    | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_FRAMECHANGED);
        }

        window.Closed += (_, _) => Destroy(closed: true);

        if (spec.Hidden)
        {
            // Shown (parked off-screen) so the WebView2 inside initialises and messages reach its page.
            window.AppWindow.Show(false);
        }
        Show(keep: false);
    }

    private static WebView2 NewView() => new() { AllowDrop = true };

    public bool Focusable
    {
        get => focusable;
        set { focusable = value; Activates(); }
    }

    /// <summary>Whether the page, rather than the bar's toolbar, takes the keyboard.</summary>
    public bool PageTakesKeyboard
    {
        get => pageTakesKeyboard;
        set { pageTakesKeyboard = value; Activates(); }
    }

    /// <summary>Sets or clears WS_EX_NOACTIVATE: the window may activate only while it is focusable, and
    /// not while the page takes the keyboard and the pointer is on the bar's toolbar.</summary>
    private void Activates()
    {
        bool on = focusable && (!pageTakesKeyboard || !(smartBar?.PointerOnToolbar ?? false));
        var ex = NativeMethods.GetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLongPtr(Hwnd, NativeMethods.GWL_EXSTYLE,
            (IntPtr)(on ? ex & ~NativeMethods.WS_EX_NOACTIVATE : ex | NativeMethods.WS_EX_NOACTIVATE));
    }
    private bool focusable;
    private bool pageTakesKeyboard;
    private bool activated;
    private string pendingURL;
    private bool destroyed;
    private bool closing;
    private const int CloseScriptWaitMs = 800;

    /// <summary>Places the window topmost at the given frame, in pixels, and returns the frame it took.</summary>
    public NativeMethods.Rect? PlaceAt(int x, int y, int width, int height)
    {
        if (destroyed) return null;
        NativeMethods.SetWindowPos(Hwnd, NativeMethods.HwndTopmost, x, y, width, height,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        NativeMethods.SetWindowPos(
            Hwnd,
            NativeMethods.HwndTopmost,
            x,
            y,
            width,
            height,
            NativeMethods.SWP_NOACTIVATE);
        return NativeMethods.GetWindowRect(Hwnd, out var rect) ? rect : null;
    }

    /// <summary>Moves the window off-screen, keeping its size and its loaded page for the next use.</summary>
    public void Park()
    {
        if (destroyed) return;
        NativeMethods.SetWindowPos(Hwnd, IntPtr.Zero, -32000, -32000, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    public void Show(bool keep = false)
    {
        if (spec.Hidden || destroyed) return;
        if (spec.Panel)
        {
            // A panel shows topmost without taking activation.
            window.AppWindow.Show(activateWindow: false);
            NativeMethods.SetWindowPos(Hwnd, NativeMethods.HwndTopmost, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
            return;
        }
        // The pointer's monitor decides where the window opens: it is moved there before it is shown.
        if (PerScreen && !keep) FollowPointer();
        // A window that was maximized comes up maximized; later showings respect what the user did with it.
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
            activated = true;
            window.Activate();
        }
        NativeMethods.BringWindowToTop(Hwnd);
        NativeMethods.SetForegroundWindow(Hwnd);
        Focus();
    }

    /// <summary>Hides the window without closing it, keeping its loaded page alive.</summary>
    public void Hide() =>
        NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_HIDE);

    /// <summary>Resizes the window while keeping its screen position; the size is given in DIPs.</summary>
    public void Size(int w, int h)
    {
        int dpi = NativeMethods.DpiOf(Hwnd);
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(NativeMethods.ToPx(w, dpi), NativeMethods.ToPx(h, dpi)));
    }

    private void Focus()
    {
        if (smartBar is not null && smartBar.HasInput) { smartBar.TakeKeys(); return; }
        if (popBar is not null) { popBar.FocusInput(); return; }
        if (island is not null) { island.FocusInput(); return; }
        if (core is not null) view.Focus(FocusState.Programmatic);
    }

    public void Navigate(string raw)
    {
        raw = ShellScheme.ToShellUrl(raw);
        if (core is null) { pendingURL = raw; return; }
        core.Navigate(raw);
    }

    public void Post(string json)
    {
        if (core is null) { pendingPosts.Add(json); return; }
        core.PostWebMessageAsString(json);
    }

    /// <summary>The page has bound the nativeContext the shell is answering it with.</summary>
    public void ContextReady() => gate.Ready();

    /// <summary>
    /// Runs the window's close script on the page and shuts it once the script completes — or once the
    /// short grace runs out, so a page that never answers cannot hang shutdown. A window with no script,
    /// or whose page is gone, is destroyed at once.
    /// </summary>
    public async void Close()
    {
        if (spec.CloseScript == "" || core is null || destroyed) { Destroy(); return; }
        if (closing) return; // a re-close while the script runs waits for the same shut
        closing = true;
        await Task.WhenAny(RunCloseScript(), Task.Delay(CloseScriptWaitMs));
        Destroy();
    }

    /// <summary>Runs the close script, swallowing a page that has gone.</summary>
    private async Task RunCloseScript()
    {
        try { await core!.ExecuteScriptAsync(spec.CloseScript); }
        catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    public void Destroy(bool closed = false)
    {
        if (destroyed) return;
        SaveFrame();
        destroyed = true;
        core = null;
        sidePanelPages?.Close();
        // Stop the page's own processing now, not only at process exit.
        view.Close();
        app.Forget(this);
        NativeMethods.RemoveWindowSubclass(Hwnd, subclass, 1);
        if (!closed) window.Close();
        if (!app.Dispatcher.Quitting) app.Dispatcher.Events.WindowClosed(spec.Id);
    }

    /// <summary>
    /// Opens a page of the popover in its own view: the origin follows the page, and the view is
    /// attached the first time the popover has a page to show.
    /// </summary>
    private void OpenPopBarPage(string url)
    {
        origin = NavigationPolicy.Origin(ShellScheme.ToShellUrl(url));
        Navigate(url);
        if (!popBarPage)
        {
            popBarPage = true;
            app.WhenEnvironment(Attach);
        }
    }

    /// <summary>Creates the window's WebView2 controller in the app's environment and sets the page up.
    /// The popover attaches only once it has a page, and only once.</summary>
    public async void Attach()
    {
        if (destroyed || popBar is not null && (!popBarPage || popBarAttaching)) return;
        popBarAttaching = popBar is not null;
        var env = app.Environment;
        if (env is null)
        {
            app.Log.Error("no WebView2 for a window", new Dictionary<string, object?> { ["window"] = spec.Id });
            return;
        }
        try
        {
            if (spec.Private)
            {
                // A private window gets a profile of its own, in private mode.
                var options = env.CreateCoreWebView2ControllerOptions();
                options.ProfileName = ShellIds.ProfileName(spec.Id);
                options.IsInPrivateModeEnabled = true;
                await view.EnsureCoreWebView2Async(env, options);
            }
            else
            {
                await view.EnsureCoreWebView2Async(env);
            }
        }
        catch (Exception e)
        {
            app.Log.Error("WebView2 controller failed", new Dictionary<string, object?>
            {
                ["window"] = spec.Id,
                ["error"] = e.Message,
            });
            return;
        }
        if (destroyed) return;
        await Setup(view.CoreWebView2);
    }

    private async Task Setup(CoreWebView2 wv)
    {
        var settings = wv.Settings;
        settings.AreDevToolsEnabled = app.Debug;
        settings.AreBrowserAcceleratorKeysEnabled = app.Debug;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = true;
        ApplyTheme(spec.Theme);

        // A per-window script beats the app-wide one.
        var script = spec.Script != "" ? spec.Script : app.Script;
        if (script != "") await wv.AddScriptToExecuteOnDocumentCreatedAsync(script);
        if (destroyed) return;

        if (smartBar is not null || island is not null)
        {
            // The bar and the island hear from their page when focus leaves a field, and when an Escape in
            // a frame went unhandled there.
            await wv.AddScriptToExecuteOnDocumentCreatedAsync(
                "(() => {\n" +
                "  if (window.top !== window) {\n" +
                "    window.addEventListener('keydown', (event) => {\n" +
                "      if (event.key !== 'Escape' || event.isComposing) return;\n" +
                "      setTimeout(() => {\n" +
                "        if (!event.defaultPrevented) { try { window.top.postMessage({ talvelorFieldEscape: true }, '*'); } catch {} }\n" +
                "      }, 0);\n" +
                "    });\n" +
                "    return;\n" +
                "  }\n" +
                "  const post = (frame) => {\n" +
                "    try { window.chrome.webview.postMessage(JSON.stringify({ c: 'fieldLeft', b: { frame } })); } catch {}\n" +
                "  };\n" +
                "  let last;\n" +
                "  let pointedAt = -Infinity;\n" +
                "  const isField = (el) => {\n" +
                "    while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;\n" +
                "    if (!el) return false;\n" +
                "    if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);\n" +
                "    return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;\n" +
                "  };\n" +
                "  const report = (gone) => {\n" +
                "    const active = document.activeElement;\n" +
                "    const focused = isField(active);\n" +
                "    if (focused === last) return;\n" +
                "    const wasFocused = last;\n" +
                "    last = focused;\n" +
                "    // A focused field removed from the page reports no focusout.\n" +
                "    if (focused) removals.observe(document, { childList: true, subtree: true });\n" +
                "    else removals.disconnect();\n" +
                "    const left = wasFocused === true && !focused && (!active || active === document.body)\n" +
                "      && (gone || performance.now() - pointedAt > 500);\n" +
                "    if (left) post(false);\n" +
                "  };\n" +
                "  const removals = new MutationObserver(() => report(true));\n" +
                "  const settled = () => setTimeout(() => report(false), 0);\n" +
                "  document.addEventListener('pointerdown', () => { pointedAt = performance.now(); }, true);\n" +
                "  document.addEventListener('focusin', () => report(false), true);\n" +
                "  document.addEventListener('focusout', settled, true);\n" +
                "  window.addEventListener('blur', settled);\n" +
                "  window.addEventListener('message', (event) => {\n" +
                "    if (event.source !== window && event.data && event.data.talvelorFieldEscape === true) post(true);\n" +
                "  });\n" +
                "  report(false);\n" +
                "})();");
            if (destroyed) return;
        }

        if (spec.Private)
        {
            // A private window gets its seed cookie for the page's host before the first page loads.
            var seed = spec.Cookie;
            if (seed is not null && seed.Name != "")
            {
                var uri = GoUrl.Parse(spec.Url);
                if (uri is not null && uri.Hostname != "")
                {
                    var cookie = wv.CookieManager.CreateCookie(seed.Name, seed.Value, uri.Hostname, "/");
                    cookie.IsHttpOnly = true;
                    cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
                    wv.CookieManager.AddOrUpdateCookie(cookie);
                }
            }
        }

        // Requests to the shell's own host are answered by the shell.
        wv.AddWebResourceRequestedFilter("http://*.talvelor.localhost/*", CoreWebView2WebResourceContext.All);
        wv.NavigationStarting += OnNavigationStarting;
        wv.NavigationCompleted += (_, e) => app.Dispatcher.Events.PageLoaded(spec.Id, e.IsSuccess, wv.Source);
        wv.WebMessageReceived += OnWebMessage;
        wv.NewWindowRequested += OnNewWindow;
        // Every frame is watched on its way in and its way out.
        frames.Clear();
        watchingResponses = false;
        wv.FrameCreated += (_, e) => WatchFrame(wv, e.Frame);
        pageFrames.Clear();
        sidePanelPages?.Close();
        sidePanelPages = new(wv);
        wv.FrameCreated += (_, e) => PageFrame(e.Frame);
        wv.ProcessFailed += OnProcessFailed;
        wv.WebResourceRequested += OnWebResource;
        wv.PermissionRequested += OnPermission;
        wv.ContextMenuRequested += OnContextMenu;
        wv.DownloadStarting += OnDownloadStarting;

        core = wv;
        if (NativeMethods.GetForegroundWindow() == Hwnd) Focus();
        if (pendingURL != "") { var url = pendingURL; pendingURL = ""; Navigate(url); }
        var posts = pendingPosts;
        pendingPosts = new();
        foreach (var message in posts) Post(message);
    }

    /// <summary>Microphone and camera requests are decided by the permission policy for the page the window
    /// opened, and never saved in the profile. Other permissions are left to WebView2.</summary>
    private void OnPermission(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        if (e.PermissionKind is not (CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera))
        {
            return;
        }

        var allowed = PermissionPolicy.Allows(e.Uri, opened);
        e.SavesInProfile = false;
        e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        app.Log.Info("media permission", new Dictionary<string, object?>
        {
            ["window"] = spec.Id,
            ["kind"] = e.PermissionKind.ToString(),
            ["allowed"] = allowed,
        });
    }

    private void OnContextMenu(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var target = e.ContextMenuTarget;
        menuDownload.Opened(new[] { target.HasLinkUri ? target.LinkUri : null, target.HasSourceUri ? target.SourceUri : null }, Environment.TickCount64);
        var items = e.MenuItems;
        var drop = ContextMenuPolicy.Drop(items.Select(m => new ContextMenuPolicy.Item(m.Name, m.Kind == CoreWebView2ContextMenuItemKind.Separator)).ToList(), app.Debug);
        drop.Sort();
        // Walked backwards so an index stays valid as items fall away.
        for (int i = drop.Count - 1; i >= 0; i--)
        {
            items.RemoveAt(drop[i]);
        }
    }

    /// <summary>No new window is ever opened: app links go to the dispatcher, a framed page is asked to
    /// open the address beside its frame, and anything else opens in the system browser.</summary>
    private void OnNewWindow(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var raw = e.Uri;
        e.Handled = true; // no new window, ever
        if (raw.StartsWith("talvelor://", StringComparison.OrdinalIgnoreCase))
        {
            FollowLink(raw);
            return;
        }
        var framed = FramedPagePolicy.Open(SourceFrame(e, out var mainFrame), mainFrame, raw);
        if (framed != null)
        {
            OpenBesideOrExternal(framed, raw);
            return;
        }
        app.OpenExternal(raw);
    }

    /// <summary>The address of the frame the request came from, and whether it is the main frame; null
    /// when the host cannot name the frame.</summary>
    private static string? SourceFrame(CoreWebView2NewWindowRequestedEventArgs e, out bool mainFrame)
    {
        mainFrame = true;
        try
        {
            var info = e.OriginalSourceFrameInfo;
            if (info is null) return null;
            mainFrame = info.FrameKind == CoreWebView2FrameKind.MainFrame;
            return info.Source;
        }
        catch (Exception f) when (f is COMException or InvalidCastException or NotImplementedException)
        {
            return null;
        }
    }

    /// <summary>Beside the frame, or out to the system when it could not be taken.</summary>
    private async void OpenBesideOrExternal(Dictionary<string, string> ev, string raw)
    {
        if (!await AskFramedPage(ev)) app.OpenExternal(raw);
    }

    // MARK: Framed pages
    //
    // WebView2's frame notifications tell the shell which frame a navigation comes from, where it is
    // headed, and when a frame goes away. A navigation the shell itself sends to a frame is marked in
    // its state's Pass, so it is let through when it starts.

    /// <summary>Asks the page about a web address for the frame; when it takes it, the frame is navigated
    /// there, otherwise the address opens in the system browser.</summary>
    private async void FollowOrOpen(CoreWebView2Frame frame, FrameState state, string from, string to)
    {
        if (!await AskFramedPage(FramedPagePolicy.Navigate(from, to)))
        {
            app.OpenExternal(to);
            return;
        }
        if (state.Gone) return; // left it behind while the user decided
        state.Pass = to;
        try
        {
            await frame.ExecuteScriptAsync(FramedPagePolicy.Go(to));
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            state.Pass = ""; // the frame went away without reporting it
        }
    }

    /// <summary>What the shell knows of one frame it watches.</summary>
    private sealed class FrameState
    {
        public string Address = "";
        public ulong NavigationId;
        public string Going = "";
        public bool Gone;
        public string Pass = "";
    }

    /// <summary>
    /// Watches one frame the page creates: its navigations, the address it loads, the frames it creates
    /// in turn, and its removal.
    /// </summary>
    private void WatchFrame(CoreWebView2 wv, CoreWebView2Frame frame)
    {
        if (!watchingResponses)
        {
            watchingResponses = true;
            wv.WebResourceResponseReceived += OnFrameResponse;
        }
        var state = new FrameState();
        frames.Add(state);
        frame.NavigationStarting += (_, e) => OnFrameNavigating(frame, state, e);
        frame.ContentLoading += (_, e) =>
        {
            if (e.NavigationId == state.NavigationId) state.Address = state.Going;
        };
        // A frame the frame creates is watched the same way.
        frame.FrameCreated += (_, e) => WatchFrame(wv, e.Frame);
        frame.Destroyed += (_, _) => { state.Gone = true; frames.Remove(state); };
    }

    /// <summary>Keeps the list of the page's frames, and attaches the side panel pages once a frame
    /// carries a side panel page's name — which may be set after the frame was created.</summary>
    private void PageFrame(CoreWebView2Frame frame)
    {
        pageFrames.Add(frame);
        frame.Destroyed += (_, _) => pageFrames.Remove(frame);
        frame.NameChanged += (_, _) => AttachSidePanelPage(frame);
        AttachSidePanelPage(frame);
    }

    private void AttachSidePanelPage(CoreWebView2Frame frame)
    {
        if (SidePanelPagePolicy.IsName(frame.Name)) sidePanelPages?.Attach();
    }

    /// <summary>The side panel pages, when the page has a frame of the given name.</summary>
    public SidePanelPageFrames? PageFrames(string name)
    {
        if (destroyed || core is null) return null;
        foreach (var frame in pageFrames)
        {
            try
            {
                if (frame.Name == name) return sidePanelPages;
            }
            catch (Exception e) when (e is COMException or InvalidOperationException)
            {
                // Disposed between enumeration and the read.
            }
        }
        return null;
    }

    public bool Panel => spec.Panel;

    /// <summary>The window has a surface to show: it exists, is not hidden or parked, is visible and is
    /// not minimized.</summary>
    public bool OnScreen
    {
        get
        {
            if (destroyed || spec.Hidden || !NativeMethods.IsWindowVisible(Hwnd) || NativeMethods.IsIconic(Hwnd))
            {
                return false;
            }
            // A parked window stays visible at (-32000,-32000).
            return NativeMethods.GetWindowRect(Hwnd, out var bounds) && bounds.Left > -30000;
        }
    }

    /// <summary>The framed page's navigation policy: a navigation the shell sent itself passes, and every
    /// other one is loaded, offered to the page, opened in the system browser, dispatched as an app link
    /// or refused, as the policy decides.</summary>
    private void OnFrameNavigating(CoreWebView2Frame frame, FrameState state, CoreWebView2NavigationStartingEventArgs e)
    {
        var to = e.Uri;
        if (state.Pass != "" && state.Pass == to)
        {
            state.Pass = "";
            Going(state, e);
            return;
        }
        state.Pass = "";
        bool link = e.IsUserInitiated && !e.IsRedirected && e.NavigationKind == CoreWebView2NavigationKind.NewDocument
            && !FramedPagePolicy.IsFormPost(e.RequestHeaders);
        var from = state.Address;
        switch (FramedPagePolicy.Frame(from, to, link, e.NavigationKind == CoreWebView2NavigationKind.Reload, origin))
        {
            case FrameNavigation.Allow:
                _ = AskFramedPage(FramedPagePolicy.Navigate(from, to));
                Going(state, e);
                break;
            case FrameNavigation.FramedWeb:
                e.Cancel = true;
                FollowOrOpen(frame, state, from, to);
                break;
            case FrameNavigation.SystemBrowser:
                e.Cancel = true;
                app.OpenExternal(to);
                break;
            case FrameNavigation.Dispatch:
                e.Cancel = true;
                FollowLink(to);
                break;
            case FrameNavigation.Block:
                e.Cancel = true;
                break;
            default:
                Going(state, e);
                break;
        }
    }

    /// <summary>Records where the frame is going; the navigation id ties it to the content that loads.</summary>
    private static void Going(FrameState state, CoreWebView2NavigationStartingEventArgs e)
    {
        state.Going = e.Uri;
        state.NavigationId = e.NavigationId;
    }

    private void OnFrameResponse(CoreWebView2 sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (frames.Count == 0) return;
        var url = e.Request.Uri;
        if (!FramedPagePolicy.IsWeb(url)) return;
        var state = frames.FirstOrDefault(f => f.Going == url);
        if (state is null) return;
        if (FramedPagePolicy.RefusesFraming(e.Response.Headers))
        {
            state.Going = ""; // refused before the frame's own confirmation names its address
            _ = AskFramedPage(FramedPagePolicy.Refused(url));
        }
    }

    /// <summary>Whether the page took its navigation question — false when it could not be asked.</summary>
    private async Task<bool> AskFramedPage(Dictionary<string, string> ev)
    {
        var wv = core;
        if (wv is null || destroyed) return false;
        try
        {
            var reply = await wv.ExecuteScriptAsync(FramedPagePolicy.Question(ev));
            return FramedPagePolicy.Taken(reply);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return false; // the page went away before it could be asked
        }
    }

    private async void Script(string script)
    {
        var wv = core;
        if (wv is null || destroyed) return;
        try { await wv.ExecuteScriptAsync(script); }
        catch (Exception e) when (e is COMException or InvalidOperationException) { } // the page went away
    }

    private async void OnDownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
        var op = e.DownloadOperation;
        // One download in flight to the same place is not started again.
        if (RunningDownloads.Contains(op.ResultFilePath))
        {
            e.Cancel = true;
            return;
        }
        if (PermissionPolicy.Denies(op.Uri, opened))
        {
            e.Cancel = true;
            app.Log.Warn("download blocked by capability", new Dictionary<string, object?>
            {
                ["window"] = spec.Id,
                ["uri"] = op.Uri,
            });
            return;
        }
        string owned = ResultDigestRewriter.Rewrite(Environment.CurrentDirectory, op.Uri, Path.GetFileName(op.ResultFilePath));
        string chosen = app.ChooseDownload(this, owned);
        // A cancelled save dialog cancels the download — it must not fall through to the system's default folder.
        if (chosen == "")
        {
            e.Cancel = true;
            return;
        }
        var path = WindowsFilePath.Absolute(chosen == ShellApp.SuggestedDownload ? op.ResultFilePath : chosen);
        if (path != null) TrackDownload(op, path);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>Reports a download's progress and outcome to the page, throttled while it runs, under the
    /// path it resolves to once known.</summary>
    private void TrackDownload(CoreWebView2DownloadOperation op, string path)
    {
        var id = Guid.NewGuid().ToString();
        // The first report always goes: it is where a progress bar learns the total and the destination.
        long reportedAt = 0;
        void Report(string state, bool throttled)
        {
            var now = Environment.TickCount64;
            if (throttled && now - reportedAt < 500) return;
            var where = reportedAt != 0 && op.ResultFilePath is { Length: > 0 } resolved ? resolved : path;
            reportedAt = now;
            Script(FramedPagePolicy.DownloadUpdate(id, where, state, op.BytesReceived, op.TotalBytesToReceive));
        }
        RunningDownloads.Add(path);
        op.BytesReceivedChanged += (_, _) => Report("downloading", throttled: true);
        op.StateChanged += (_, _) =>
        {
            if (op.State == CoreWebView2DownloadState.InProgress) return;
            RunningDownloads.Remove(path);
            Report(op.State == CoreWebView2DownloadState.Completed ? "done" : "failed", throttled: false);
        };
        Report("downloading", throttled: false);
    }

    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
    {
        var kind = e.ProcessFailedKind;
        app.Log.Warn("WebView2 process failed", new Dictionary<string, object?>
        {
            ["window"] = spec.Id, ["kind"] = (int)kind, ["sessionEnding"] = app.SessionEnding,
        });
        if (app.SessionEnding)
        {
            // Nothing is recovered while the session ends; what failed is kept for a resume.
            failed = (sender, kind);
            return;
        }
        Recover(sender, kind);
    }

    private (CoreWebView2 Sender, CoreWebView2ProcessFailedKind Kind)? failed;

    /// <summary>Recovers a page whose process failed while the session was ending.</summary>
    public void Resume()
    {
        if (failed is not { } f || destroyed) return;
        failed = null;
        Recover(f.Sender, f.Kind);
    }

    private void Recover(CoreWebView2 sender, CoreWebView2ProcessFailedKind kind)
    {
        // The page is reset; a renderer failure only needs a reload.
        app.Dispatcher.Events.PageReset(spec.Id, "crashed");
        bool terminal = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
        if (!terminal)
        {
            sender.Reload();
            return;
        }
        // The browser process is gone: the view is replaced, the environment reset, and the new view
        // attaches once a new environment is ready, reloading the page it showed.
        pendingURL = sender.Source;
        core = null;
        sidePanelPages?.Close();
        view.Close();
        var hosted = window.Content == view;
        view = NewView();
        if (smartBar is not null) smartBar.SetWeb(view);
        else if (island is not null) island.SetWeb(view);
        else if (popBar is not null) { popBar.SetPage(view); popBarAttaching = false; }
        else if (hosted) window.Content = view;
        ApplyTheme(spec.Theme);
        app.ResetEnvironment();
        app.WhenEnvironment(Attach);
    }

    private void OnWebResource(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var raw = e.Request.Uri;
        if (!ShellScheme.Split(raw, out var scheme, out var path)) return;
        if (scheme == "shell")
        {
            // The page's context waits, under a deferral, until the gate has the current one.
            void answer()
            {
                Respond(e, OriginPolicy.ControlAnswer(
                    path == "/context" ? app.Dispatcher.Context(spec.Id) : null,
                    OriginPolicy.ReaderOrigin(sender.Source, Allowed)));
            }
            if (path == "/context" && gate.Stale)
            {
                var held = e.GetDeferral();
                gate.When(() => { answer(); held.Complete(); });
                return;
            }
            answer();
            return;
        }
        if (scheme == "local" && spec.Id == "remote_window")
        {
            // The remote-computer page gets no local file service, whatever it tries to name.
            Respond(e, SchemeResponse.Plain(403));
            return;
        }
        // The read happens off the UI thread under a deferral, so a large file does not block the window.
        string range = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : "";
        var deferral = e.GetDeferral();
        var root = app.Root;
        _ = Task.Run(() => ShellScheme.Serve(root, raw, range)).ContinueWith(t =>
        {
            app.RunOnUi(() =>
            {
                var res = t.IsCompletedSuccessfully ? t.Result : SchemeResponse.Plain(500);
                if (!destroyed && core is not null)
                {
                    Respond(e, OriginPolicy.CorsForSelf(res,
                        (path == ShellSchemeRouter.RouteInvoke &&
                            ShellScheme.QueryValue(raw, ShellScheme.InvocationQueryName) != null) ||
                        (path == ShellSchemeRouter.RouteSourceMap && !ShellScheme.IsDocumentUrl(core.Source)),
                        core.Source, opened, Allowed));
                }
                deferral.Complete();
            });
        }, TaskScheduler.Default);
    }

    private void Respond(CoreWebView2WebResourceRequestedEventArgs e, SchemeResponse res)
    {
        // Without an environment there is nothing to answer with; the request is dropped.
        var env = app.Environment;
        if (env is null) return;
        var content = new MemoryStream(res.Body).AsRandomAccessStream();
        e.Response = env.CreateWebResourceResponse(content, res.Status, res.ReasonPhrase, res.Headers);
    }

    /// <summary>Whether the address is allowed for the window's origin.</summary>
    private bool Allowed(string raw) => NavigationPolicy.Allowed(raw, origin);

    private void FollowLink(string raw)
    {
        if (spec.Id == "remote_window")
        {
            app.Log.Warn("refused a deep link from another computer's page", new Dictionary<string, object?> { ["window"] = spec.Id });
            return;
        }
        app.Dispatcher.Events.Link(raw);
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var raw = e.Uri;
        switch (NavigationPolicy.Decide(raw, origin))
        {
            case Navigation.Dispatch:
                e.Cancel = true;
                FollowLink(raw);
                break;
            case Navigation.Inside:
                gate.Navigating();
                app.Dispatcher.Events.PageReset(spec.Id, "navigating");
                break;
            case Navigation.System:
                e.Cancel = true;
                app.OpenExternal(raw);
                break;
            default:
                e.Cancel = true;
                app.Log.Warn("blocked a navigation", new Dictionary<string, object?>
                {
                    ["window"] = spec.Id, ["scheme"] = NavigationPolicy.SchemeOf(raw),
                });
                break;
        }
    }

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string message;
        try { message = e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; } // the message was not a string
        if (message.StartsWith("{\"c\":\"files\"", StringComparison.Ordinal))
        {
            AnswerFiles(message, e);
            return;
        }
        // The field-focus report goes to the bar or the island, not to the dispatcher.
        if (PageFieldFocus.Left(message) is { } left)
        {
            smartBar?.PageFieldLeft(left);
            island?.PageFieldLeft(left);
            return;
        }
        app.Dispatcher.Events.PageMessage(spec.Id, message);
    }

    /// <summary>
    /// Answers the page's files message with the paths of the files it carried, under the message's id.
    /// </summary>
    private void AnswerFiles(string message, CoreWebView2WebMessageReceivedEventArgs e)
    {
        long id;
        try
        {
            using var doc = JsonDocument.Parse(message);
            id = doc.RootElement.TryGetProperty("b", out var b)
                && b.TryGetProperty("id", out var i) && i.TryGetInt64(out var n) ? n : 0;
        }
        catch (JsonException) { return; }
        var paths = new List<string>();
        // An object that is not a file answers with an empty path.
        if (e.AdditionalObjects is { } files)
            paths.AddRange(files.Select(o => o is CoreWebView2File f ? f.Path : ""));
        Post(JsonSerializer.Serialize(new Dictionary<string, object?> { ["__shell"] = "files", ["id"] = id, ["paths"] = paths }));
    }

    /// <summary>Whether the foreground window's root owner is this window.</summary>
    private bool InFront() => GetAncestor(NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd;

    /// <summary>The window's subclass procedure: frame tracking, minimum size, panel frame, activation and close.</summary>
    private nint Message(nint hwnd, uint msg, nint wp, nint lp, nuint id, nuint refData)
    {
        if (destroyed) return NativeMethods.DefSubclassProc(hwnd, msg, wp, lp);
        switch (msg)
        {
            // Every move and size is tracked; the frame is saved when a drag ends or the maximize state changes.
            case NativeMethods.WM_SIZE:
                TrackFrame();
                if (maximize.Sized((int)wp)) SaveFrame();
                popBar?.BarMoved();
                break;
            case NativeMethods.WM_MOVE:
                TrackFrame();
                popBar?.BarMoved();
                break;
            case NativeMethods.WM_EXITSIZEMOVE:
                SaveFrame();
                break;
            case NativeMethods.WM_GETMINMAXINFO:
            {
                var result = NativeMethods.DefSubclassProc(hwnd, msg, wp, lp);
                var info = Marshal.PtrToStructure<NativeMethods.MinMaxInfo>(lp);
                int dpi = NativeMethods.DpiOf(hwnd);
                if (spec.MinWidth > 0) info.MinTrackSize.X = NativeMethods.ToPx(spec.MinWidth, dpi);
                if (spec.MinHeight > 0) info.MinTrackSize.Y = NativeMethods.ToPx(spec.MinHeight, dpi);
                Marshal.StructureToPtr(info, lp, fDeleteOld: false);
                return result;
            }
            // A panel has no frame: its client area is the whole window.
            case NativeMethods.WM_NCCALCSIZE when spec.Panel && wp != 0:
                return 0;
            case NativeMethods.WM_ERASEBKGND:
                if (spec.Transparent || DrawsGlass) return TransparentBackdrop.Erase(hwnd, wp);
                break;
            // A panel that is not focusable is not activated by a click.
            case NativeMethods.WM_MOUSEACTIVATE when spec.Panel && !focusable:
                return NativeMethods.MA_NOACTIVATE;
            case NativeMethods.WM_ACTIVATE:
                if (popBar is not null)
                {
                    int state = NativeMethods.LoWord(wp);
                    bool on = state != NativeMethods.WA_INACTIVE;
                    app.RunOnUi(() =>
                    {
                        // A destroyed window is left alone, and so is a deactivation the window has
                        // already been brought to the front again after.
                        if (destroyed || (!on && GetAncestor(NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd)) return;
                        if (on && InFront()) popBar.FocusInput();
                        popBar.Activated(on);
                    });
                    break;
                }
                if (island is not null)
                {
                    int state = NativeMethods.LoWord(wp);
                    bool on = state != NativeMethods.WA_INACTIVE;
                    app.RunOnUi(() =>
                    {
                        if (destroyed || (!on && GetAncestor(NativeMethods.GetForegroundWindow(), GaRootOwner) == Hwnd)) return;
                        // A click activation does not put the caret in the island's field.
                        if (on && state != NativeMethods.WA_CLICKACTIVE && InFront()) island.FocusInput();
                        island.Activated(on);
                    });
                    break;
                }
                // An activated window in front takes focus; the bar also tells the dispatcher.
                if (NativeMethods.LoWord(wp) != NativeMethods.WA_INACTIVE)
                {
                    app.RunOnUi(() =>
                    {
                        if (destroyed || !InFront()) return;
                        Focus();
                        if (smartBar is not null) app.Dispatcher.SmartBar.Keyboard(spec.Id, true);
                    });
                }
                else if (smartBar is not null)
                {
                    // The bar gives up the keyboard only when the foreground really moved elsewhere.
                    app.RunOnUi(() =>
                    {
                        if (!destroyed && GetAncestor(NativeMethods.GetForegroundWindow(), GaRootOwner) != Hwnd)
                        {
                            app.Dispatcher.SmartBar.Keyboard(spec.Id, false);
                            app.Dispatcher.SmartBar.Deactivated(spec.Id);
                        }
                    });
                }
                break;
            case NativeMethods.WM_CLOSE when spec.HideOnClose && !app.Dispatcher.Quitting:
                // The window and its loaded page stay alive, hidden, for the next time it is opened.
                SaveFrame();
                Hide();
                return 0;
            case NativeMethods.WM_CLOSE:
                // The close goes through the page's close script.
                Close();
                return 0;
        }
        return NativeMethods.DefSubclassProc(hwnd, msg, wp, lp);
    }

    // MARK: Frame persistence

    /// <summary>
    /// The latest non-maximized frame, in physical pixels, kept current while the window moves so it can
    /// be saved when a drag ends or the window goes.
    /// </summary>
    private FrameRect normal;

    /// <summary>Reads the window's own bounds; a maximized or minimized window keeps the frame it restores to.</summary>
    private void TrackFrame()
    {
        if (!spec.Remember || destroyed || NativeMethods.IsIconic(Hwnd) || NativeMethods.IsZoomed(Hwnd)) return;
        if (!NativeMethods.GetWindowRect(Hwnd, out var rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
        {
            return;
        }
        normal = new FrameRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Persists the frame: the restore frame plus whether the window is maximized, per monitor for a
    /// per-screen shell.
    /// </summary>
    public void SaveFrame()
    {
        if (!spec.Remember || app.Frames == null || normal.Width <= 0) return;
        var key = spec.Id;
        if (PerScreen)
        {
            if (Screens.ScreenOf(normal) is not { } monitor) return;
            key = ScreenFrames.Key(spec.Id, monitor.Device);
        }
        try { app.Frames.Save(key, new SavedFrame(normal, NativeMethods.IsZoomed(Hwnd) || maximizeOnShow)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A frame that cannot be remembered is a nuisance, not a reason to stop the window.
            app.Log.Warn("cannot save the window frame", new Dictionary<string, object?>
            {
                ["window"] = spec.Id, ["error"] = e.Message,
            });
        }
    }

    /// <summary>A per-screen shell keeps a frame per monitor. The component runner (Hidden), the panel
    /// (Panel) and the native views are not per-screen shells.</summary>
    private bool PerScreen => spec is { ScreenFrames: true, Remember: true, Panel: false, Hidden: false, Native: "" };

    /// <summary>This monitor's last frame, or one derived from the size the window asks for.</summary>
    private (FrameRect? Frame, bool Maximized) ScreenFrame(Screens.Screen screen)
    {
        var saved = app.Frames is { } store
            ? ScreenFrames.Saved(store, spec.Id, screen.Device, screen.Work)
            : null;
        var share = spec.DefaultShare is > 0 and <= 1 ? spec.DefaultShare : 1.0;
        return (
            ScreenFrames.Place(
                screen.Work,
                saved?.Rect,
                NativeMethods.ToPx(spec.Width, screen.Dpi),
                NativeMethods.ToPx(spec.Height, screen.Dpi),
                share,
                NativeMethods.ToPx(spec.MinWidth, screen.Dpi),
                NativeMethods.ToPx(spec.MinHeight, screen.Dpi)),
            saved?.Maximized ?? false);
    }

    /// <summary>
    /// Moves a per-screen shell to the monitor the pointer is on, saving the frame it leaves.
    /// </summary>
    private void FollowPointer()
    {
        if (Screens.PointerScreen() is not { } screen) return;
        if (Screens.WindowScreen(Hwnd)?.Device == screen.Device) return;
        var (frame, maximized) = ScreenFrame(screen);
        if (frame is not { } f) return;
        SaveFrame();
        if (!activated)
        {
            // Not yet shown: only the frame moves, and Show maximizes it when it should.
            window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(f.X, f.Y, f.Width, f.Height));
        }
        else if (NativeMethods.IsZoomed(Hwnd) || NativeMethods.IsIconic(Hwnd))
        {
            // A maximized or minimized window takes its restore frame for the new monitor.
            var placement = new NativeMethods.WindowPlacement
            {
                Length = (uint)Marshal.SizeOf<NativeMethods.WindowPlacement>(),
                ShowCmd = (uint)(maximized ? NativeMethods.SW_SHOWMAXIMIZED : NativeMethods.SW_SHOWNORMAL),
                NormalPosition = Screens.Workspace(f),
            };
            NativeMethods.SetWindowPlacement(Hwnd, ref placement);
            if (!maximized) MoveTo(f);
            maximized = false;
        }
        else
        {
            MoveTo(f);
        }
        maximizeOnShow = maximized;
        normal = f;
        SaveFrame();
    }

    /// <summary>Sizes and places the window twice over, so a monitor change of scale settles on the frame.</summary>
    private void MoveTo(FrameRect f)
    {
        NativeMethods.SetWindowPos(Hwnd, IntPtr.Zero, f.X, f.Y, f.Width, f.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
        NativeMethods.SetWindowPos(Hwnd, IntPtr.Zero, f.X, f.Y, f.Width, f.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }
}
