/*
 * Closes and animates the shell's MenuFlyouts and gives them keyboard behaviour. When a flyout
 * opens, it notes which popup bridge windows were already visible, wires type-ahead and arrow,
 * page, Tab, Space, Enter and Escape handling into its rows and presenter, and starts a background
 * thread. That thread holds low-level mouse and keyboard hooks and closes every open menu on a
 * press outside the process, or on Escape while another app has the foreground. On close, the
 * first Closing is cancelled while the flyout's new windows blink the picked row and fade out; the
 * fade then calls Hide again and Faded lets that close through. Actions set with OnPick wait in
 * pending until Closed fires. All static state belongs to the UI thread except Hooks, which the
 * hook thread reads and which reaches the UI only through CloseAll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Talvelor.Shell.Native;
using static Talvelor.Shell.Native.NativeMethods;
using Point = Talvelor.Shell.Native.NativeMethods.Point;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace Talvelor.Shell;

static partial class MenuWatch
{
    /// <summary>
    /// Milliseconds allowed between typed characters before a new type-ahead run starts; Typing
    /// treats a gap of exactly 1000 as still typing.
    /// </summary>
    const int TypeSelectPause = 1000;
    const CompareOptions TypeSelectCompare = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    /// <summary>
    /// The picked row shows Normal for BlinkOut ms and then Lit again; the fade starts after
    /// BlinkOut + BlinkBack = 110 ms and takes FadeTime = 225 ms, so a picked close lasts about 335
    /// ms.
    /// </summary>
    const int BlinkOut = 85;
    const int BlinkBack = 25;
    const int FadeTime = 225;
    /// <summary>
    /// Visual state name used both to light a focused row and to relight the picked row during the
    /// blink.
    /// </summary>
    const string Lit = "PointerOver";
    /// <summary>
    /// Window class compared exactly in PopupWindows; only visible windows of this class count as a
    /// flyout's windows.
    /// </summary>
    const string PopupWindowClass = "Microsoft.UI.Content.PopupWindowSiteBridge";

    // The item the last press or click went to, which the fade blinks before the menu goes.
    static MenuFlyoutItemBase? picked;

    /// <summary>
    /// How long, in ms, keyboard focus must rest on a submenu row before OpenSoon expands it.
    /// </summary>
    const int SubmenuDelay = 215;
    static DispatcherQueueTimer? submenuTimer;
    static TypedEventHandler<DispatcherQueueTimer, object>? submenuTick;

    // The run of typed letters not yet given up on, when, and in which menu.
    static object? typedIn;
    /// <summary>
    /// Environment.TickCount64 value at the last accepted typed character.
    /// </summary>
    static long typedAt;

    /// <summary>
    /// Captured on the first Opened so that CloseAll, which runs on the hook thread, can post its
    /// work to the UI thread.
    /// </summary>
    static DispatcherQueue? ui;

    /// <summary>
    /// GA_ROOT for GetAncestor, so Ours compares the top-level window under the pointer.
    /// </summary>
    const uint GaRoot = 2;
    const int GwlExStyle = -20;
    /// <summary>
    /// WS_EX_LAYERED and LWA_ALPHA let SetLayeredWindowAttributes set a whole window's opacity,
    /// which the fade steps down from 255.
    /// </summary>
    const long WsExLayered = 0x80000;
    const uint LwaAlpha = 2;
    /// <summary>
    /// WH_MOUSE_LL and WH_KEYBOARD_LL; both hooks are installed for every thread of the desktop.
    /// </summary>
    const int WhMouseLl = 14;
    const int WhKeyboardLl = 13;
    const uint WmQuit = 0x12;
    const uint WmKeyDown = 0x100;
    const uint WmSysKeyDown = 0x104;
    /// <summary>
    /// Each button-down has a matching button-up, which Release pairs so the hook can swallow that
    /// release later.
    /// </summary>
    const uint WmLButtonDown = 0x201;
    const uint WmLButtonUp = 0x202;
    const uint WmRButtonDown = 0x204;
    const uint WmRButtonUp = 0x205;
    const uint WmMButtonDown = 0x207;
    const uint WmMButtonUp = 0x208;
    const uint WmXButtonDown = 0x20B;
    const uint WmXButtonUp = 0x20C;
    const uint VkEscape = 0x1B;
    /// <summary>
    /// PM_NOREMOVE: Run's first PeekMessageW only makes the thread create its message queue and
    /// takes nothing from it.
    /// </summary>
    const uint PmNoRemove = 0;

    /// <summary>
    /// A window belongs to the shell when its owning process id equals this one.
    /// </summary>
    static readonly uint CurrentPid = (uint)Environment.ProcessId;

    // The menus currently open, in the order they opened.
    readonly static List<MenuFlyout> open = [];

    // The bridge windows each of those showed before it opened, so that the ones it shows for itself can be told apart.
    readonly static Dictionary<MenuFlyout, HashSet<nint>> windowsBefore = [];

    // What a flyout is still fading out of: its windows with their original extended styles.
    readonly static Dictionary<MenuFlyout, Going> leaving = [];
    /// <summary>
    /// Going.Faded becomes true only when the fade reaches zero opacity, and it decides whether the
    /// next Closing of the same flyout is cancelled.
    /// </summary>
    sealed class Going(List<(nint hwnd, nint exStyle)> windows)
    {
        public readonly List<(nint hwnd, nint exStyle)> Windows = windows;
        /// <summary>
        /// Timer and Tick are kept so that Left can stop the fade and unsubscribe if the flyout
        /// closes by another path.
        /// </summary>
        public DispatcherQueueTimer? Timer;
        public TypedEventHandler<DispatcherQueueTimer, object>? Tick;
        public bool Faded;
    }

    // Each row's action, run only once its menu has left the screen.
    readonly static ConditionalWeakTable<MenuFlyoutItem, Action> picks = [];
    /// <summary>
    /// At most one action per flyout; a later pick before the close finishes overwrites the earlier
    /// one.
    /// </summary>
    readonly static Dictionary<MenuFlyout, Action> pending = [];

    // The submenus already shut, until the focus lands somewhere else.
    readonly static HashSet<MenuFlyoutItemBase> stayShut = [];

    // The rows and presenters whose key handling is already hooked up.
    readonly static ConditionalWeakTable<UIElement, object> keyed = [];

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int size);

    [DllImport("user32.dll", EntryPoint = "EnumThreadWindows")]
    private static extern bool EnumThreadWindows(uint thread, EnumThreadProc proc, nint param);

    /// <summary>
    /// Returning true keeps EnumThreadWindows going through every window of the thread.
    /// </summary>
    delegate bool EnumThreadProc(nint hwnd, nint param);

    delegate nint HookProc(int code, nint wParam, nint lParam);
    /// <summary>
    /// Non-null from the Opened that starts the watch thread until the Closed that leaves no menu
    /// open.
    /// </summary>
    static Hooks? hooks;

    static string typed = "";

    /// <summary>
    /// Shared between the UI thread and the hook thread. Stopped is volatile because the UI thread
    /// sets it while the hook thread reads it.
    /// </summary>
    sealed class Hooks
    {
        public uint Thread;
        public volatile bool Stopped;
        /// <summary>
        /// The hook delegates are stored here so the garbage collector keeps them alive while
        /// native code calls them.
        /// </summary>
        public HookProc? Mouse;
        public HookProc? Keys;
        /// <summary>
        /// The button-up message the mouse hook must swallow next, or 0 when there is none.
        /// </summary>
        public uint EatUp;
    }

    /// <summary>
    /// These three structs mirror the Win32 layouts read from hook lParam values and written by the
    /// message calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MsLlHookStruct  // MSLLHOOKSTRUCT
    {
        public Point Pt;
        public uint MouseData, Flags, Time;
        public nint Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct  // KBDLLHOOKSTRUCT
    {
        public uint VkCode, ScanCode, Flags, Time;
        public nint Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg  // MSG
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam, LParam;
        public uint Time;
        public Point Pt;
        public uint Private;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint min, uint max, uint remove);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    private static extern bool PostThreadMessageW(uint thread, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    private static extern nint WindowFromPoint(Point pt);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    /// <summary>
    /// Built-in open and close animations are turned off, because Leave and Fade animate the close
    /// themselves. Call this before the flyout first opens, since the Opening snapshot is what
    /// Leave compares against.
    /// </summary>
    public static void Track(MenuFlyout flyout)
    {
        flyout.AreOpenCloseAnimationsEnabled = false;
        // Before anything opens, so the windows a flyout opens for itself can be told from the rest
        flyout.Opening += (_, _) => windowsBefore[flyout] = PopupWindows();
        flyout.Opened += (_, _) =>
        {
            Opened(flyout);
            WatchRows(flyout, flyout, flyout.Items);
            // Queued at low priority, so it runs after the work already waiting on the dispatcher
            // when the flyout opened.
            ui?.TryEnqueue(DispatcherQueuePriority.Low, () => LightNothing(flyout));
        };
        flyout.Closing += (_, args) => Leave(flyout, args);
        flyout.Closed += (_, _) => Left(flyout);
    }

    /// <summary>
    /// Stored weakly by row, so the action lives no longer than the row; a second call replaces the
    /// first action.
    /// </summary>
    public static void OnPick(MenuFlyoutItem row, Action action) => picks.AddOrUpdate(row, action);

    // Holds the close back while the flyout's own popup windows fade out; the close that the fade itself
    // makes goes through.
    static void Leave(MenuFlyout flyout, FlyoutBaseClosingEventArgs e)
    {
        // A flyout already fading cancels every Closing until the fade sets Faded, so only the
        // Hide that Fade makes goes through.
        if (leaving.TryGetValue(flyout, out Going? going))
        {
            e.Cancel = !going.Faded;
            return;
        }
        // Without an Opening snapshot the close is not held, and no fade happens.
        if (!windowsBefore.TryGetValue(flyout, out HashSet<nint>? before)) return;
        // Only windows visible now but not at Opening are the flyout's own. Their extended styles
        // are saved so Left can restore them.
        List<(nint hwnd, nint exStyle)> windows = [.. PopupWindows().Except(before).Select(hwnd => (hwnd, GetWindowLongPtr(hwnd, GwlExStyle)))];
        if (windows.Count == 0) return;
        // With no windows of its own there is nothing to fade, and the close goes through at once.
        e.Cancel = true;
        foreach ((nint hwnd, nint exStyle) in windows)
        {
            SetWindowLongPtr(hwnd, GwlExStyle, (nint)(exStyle | WsExLayered));
            // The window is made layered at full opacity, so it looks unchanged until Fade starts
            // lowering the alpha.
            SetLayeredWindowAttributes(hwnd, 0, 255, LwaAlpha);
        }
        going = new(windows);
        leaving[flyout] = going;
        // Taken off the open list now, so Dismiss and CloseAll do not hide it again and the hooks
        // can stop during the fade. Left calls Closed again, which then changes nothing.
        Closed(flyout);
        flyout.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => Fade(flyout, going));
    }

    // Blinks the picked row, then fades the windows out and hides the flyout for real.
    static void Fade(MenuFlyout flyout, Going going)
    {
        // The picked row is taken and cleared, so a later close without a pick does not blink it.
        MenuFlyoutItemBase? row = picked;
        picked = null;
        Freeze(flyout.Items);
        if (row is not null) VisualStateManager.GoToState(row, "Normal", false);
        // The fade waits for the blink only when there is a row to blink.
        int hold = row is null ? 0 : BlinkOut + BlinkBack;
        long start = Environment.TickCount64;
        going.Timer = flyout.DispatcherQueue.CreateTimer();
        going.Timer.Interval = TimeSpan.FromMilliseconds(15);
        // Each 15 ms tick sets alpha to 255 × share², where share runs from 1 to 0 after the hold.
        // With hold 110, elapsed 222.5 gives share 0.5 and alpha 63. Before the hold ends, the
        // clamp keeps share at 1.
        going.Tick = (timer, _) =>
        {
            long elapsed = Environment.TickCount64 - start;
            if (row is not null && elapsed >= BlinkOut)
            {
                VisualStateManager.GoToState(row, Lit, false);
                row = null;
            }
            double share = 1 - Math.Clamp((elapsed - hold) / (double)FadeTime, 0.0, 1.0);
            foreach ((nint hwnd, nint _) in going.Windows)
                SetLayeredWindowAttributes(hwnd, 0, (byte)(255 * share * share), LwaAlpha);
            // Once alpha reaches 0, the timer stops and Faded is set before Hide, so the Closing
            // that Hide raises goes through.
            if (share == 0)
            {
                timer.Stop();
                going.Faded = true;
                flyout.Hide();
            }
        };
        going.Timer.Tick += going.Tick;
        going.Timer.Start();
    }

    // A closing menu's rows take no more pointer input.
    static void Freeze(IList<MenuFlyoutItemBase> rows)
    {
        foreach (MenuFlyoutItemBase row in rows)
        {
            row.IsHitTestVisible = false;
            if (row is MenuFlyoutSubItem submenu) Freeze(submenu.Items);
        }
    }

    /// <summary>
    /// Only the first row is checked, because Freeze sets every row at once. An empty list never
    /// counts as frozen.
    /// </summary>
    static bool Frozen(IList<MenuFlyoutItemBase> rows) => rows.Count > 0 && !rows[0].IsHitTestVisible;

    static void Left(MenuFlyout flyout)
    {
        // A finished close resets submenu memory and stops any pending submenu open, so the next
        // open starts fresh.
        stayShut.Clear();
        StopSubmenuTimer();
        windowsBefore.Remove(flyout);
        Closed(flyout);
        // The picked action is queued at low priority rather than run inside the Closed event.
        if (pending.Remove(flyout, out Action? action)) flyout.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => action());
        if (leaving.Remove(flyout, out Going? going))
        {
            if (going.Timer is DispatcherQueueTimer timer)
            {
                timer.Stop();
                timer.Tick -= going.Tick;
                going.Timer = null;
            }
            // Windows already destroyed are skipped. The rest get full opacity and then their
            // saved style, which drops the layered flag.
            foreach ((nint hwnd, nint exStyle) in going.Windows.Where(window => IsWindow(window.hwnd)))
            {
                SetLayeredWindowAttributes(hwnd, 0, 255, LwaAlpha);
                SetWindowLongPtr(hwnd, GwlExStyle, exStyle);
            }
        }
    }

    // The visible popup bridge windows of this thread.
    static HashSet<nint> PopupWindows()
    {
        // Covers only top-level windows of the calling thread, so call it on the UI thread.
        HashSet<nint> shown = [];
        EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
        {
            StringBuilder name = new(64);
            // GetClassNameW cuts names at the buffer size, so a longer class name can never match.
            if (IsWindowVisible(hwnd) && GetClassNameW(hwnd, name, name.Capacity) > 0 && name.ToString() == PopupWindowClass)
                shown.Add(hwnd);
            return true;
        }, 0);
        return shown;
    }

    // Puts the focus on the menu's presenter rather than on any row, so nothing is lit at the open.
    static void LightNothing(MenuFlyout flyout)
    {
        if (flyout.XamlRoot is not XamlRoot root) return;
        // Walks up from the focused element to the nearest MenuFlyoutPresenter. If focus lies in
        // no presenter, nothing changes.
        for (DependencyObject? node = FocusManager.GetFocusedElement(root) as DependencyObject; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is not MenuFlyoutPresenter presenter) continue;
            // The presenter is wired only once, even though it is found again on every open.
            if (keyed.TryAdd(presenter, flyout))
            {
                // IsTabStop lets the presenter take focus itself, so no row starts out focused or
                // lit.
                presenter.IsTabStop = true;
                presenter.PreviewKeyDown += (_, e) =>
                {
                    // Only keys aimed at the presenter itself are handled here; keys on a row
                    // reach that row's own handler.
                    if (ReferenceEquals(e.OriginalSource, presenter)) MenuKey(flyout, flyout.Items, null, e);
                };
                presenter.CharacterReceived += (_, e) => Typed(flyout, flyout.Items, e);
            }
            presenter.Focus(FocusState.Programmatic);
            return;
        }
    }

    /// <summary>
    /// row is null when the presenter has focus. Returning without Handled leaves the key to the
    /// framework's default handling.
    /// </summary>
    static void MenuKey(object menu, IList<MenuFlyoutItemBase> rows, MenuFlyoutItemBase? row, KeyRoutedEventArgs e)
    {
        // Keys are swallowed while the menu is fading, so nothing moves during the close.
        if (Frozen(rows))
        {
            e.Handled = true;
            return;
        }
        List<MenuFlyoutItemBase> enabled = Enabled(rows);
        MenuFlyoutItemBase? target = null;
        switch (e.Key)
        {
            case VirtualKey.Down:
                // Down inside the list is left to the framework. On the last row it refocuses that
                // row, so focus does not wrap; with no row focused it goes to the first. Up
                // mirrors this.
                if (row is not null && row != enabled.LastOrDefault()) return;
                target = row ?? enabled.FirstOrDefault();
                break;
            case VirtualKey.Up:
                if (row is not null && row != enabled.FirstOrDefault()) return;
                target = row ?? enabled.LastOrDefault();
                break;
            case VirtualKey.Home:
                target = enabled.FirstOrDefault();
                break;
            case VirtualKey.End:
                target = enabled.LastOrDefault();
                break;
            case VirtualKey.PageUp:
            case VirtualKey.PageDown:
                target = Paged(enabled, e.Key == VirtualKey.PageDown);
                break;
            case VirtualKey.Tab:
                // Tab goes to the row whose title sorts first under TitleOrder, not the row that
                // comes first on screen.
                target = enabled.MinBy(Title, TitleOrder());
                break;
            // During a type-ahead run, Space only counts as a typed character, which Typed adds,
            // and does not pick.
            case VirtualKey.Space when Typing(menu):
                break;
            case VirtualKey.Space:
            case VirtualKey.Enter:
                // On a plain item, Space and Enter fall through to the framework, which raises
                // Click. A submenu row is instead marked picked, collapsed if open, and every menu
                // closes.
                if (row is not null && row is not MenuFlyoutSubItem) return;
                if (row is MenuFlyoutSubItem submenu)
                {
                    picked = row;
                    if (Shown(submenu) && Expander(submenu) is IExpandCollapseProvider expander)
                    {
                        stayShut.Add(submenu);
                        expander.Collapse();
                    }
                }
                Dismiss();
                break;
            // Escape in a submenu closes the whole stack. Escape at the top level is left to the
            // framework.
            case VirtualKey.Escape when menu is MenuFlyoutSubItem:
                Dismiss();
                break;
            default:
                return;
        }
        target?.Focus(FocusState.Keyboard);
        e.Handled = true;
    }

    // The row about a page up or down from the scroller's view.
    static MenuFlyoutItemBase? Paged(List<MenuFlyoutItemBase> rows, bool down)
    {
        if (rows.Count == 0) return null;
        DependencyObject? node = rows[0];
        while (node is not null and not ScrollViewer) node = VisualTreeHelper.GetParent(node);
        // Without a scroller the whole list counts as one page, so PageUp and PageDown go to the
        // ends.
        if (node is not ScrollViewer scroller) return down ? rows[^1] : rows[0];
        double page = scroller.ViewportHeight;
        // Top is a row's offset from the top of the visible area, so rows above the view have
        // negative values.
        double Top(MenuFlyoutItemBase row) => row.TransformToVisual(scroller).TransformPoint(default).Y;
        // Down picks the last row whose bottom is within one page below the view. With a 300-pixel
        // viewport, that is a bottom at 600 or less. Up picks the first row whose top is at most
        // one page above the view.
        return down
            ? rows.LastOrDefault(row => Top(row) + row.ActualHeight <= page * 2) ?? rows[^1]
            : rows.FirstOrDefault(row => Top(row) >= -page) ?? rows[0];
    }

    static void WatchRows(MenuFlyout root, object menu, IList<MenuFlyoutItemBase> rows)
    {
        foreach (MenuFlyoutItemBase row in rows)
        {
            // Undoes Freeze from the previous close, because rows and flyouts are reused across
            // opens.
            row.IsHitTestVisible = true;
            // Handlers are attached only once per row; opening the menu again only resets hit
            // testing.
            if (keyed.TryAdd(row, rows))
            {
                row.UseSystemFocusVisuals = false;
                row.CharacterReceived += (_, e) => Typed(menu, rows, e);
                // Hovering gives programmatic focus. It lights the row, but GotFocus opens
                // submenus only for keyboard focus, so hovering never starts OpenSoon.
                row.PointerEntered += (_, _) => row.Focus(FocusState.Programmatic);
                row.PreviewKeyDown += (_, e) => MenuKey(menu, rows, row, e);
                row.GotFocus += (_, _) =>
                {
                    VisualStateManager.GoToState(row, Lit, false);
                    // A submenu in stayShut is removed from it and stays closed this time;
                    // otherwise only keyboard focus schedules it to open.
                    if (row is MenuFlyoutSubItem submenu && !stayShut.Remove(submenu) && submenu.FocusState == FocusState.Keyboard)
                        OpenSoon(submenu);
                };
                row.LostFocus += (_, _) =>
                {
                    MenuFlyoutItemBase? next = row.XamlRoot is XamlRoot xamlRoot ? FocusManager.GetFocusedElement(xamlRoot) as MenuFlyoutItemBase : null;
                    if (row is MenuFlyoutSubItem submenu)
                    {
                        StopSubmenuTimer();
                        // When focus leaves for something other than a sibling, such as the
                        // submenu's own rows, the row stays lit. It is marked stayShut so that
                        // focus coming back does not reopen it.
                        if (next is null || !rows.Contains(next))
                        {
                            stayShut.Add(submenu);
                            return;
                        }
                        if (next.FocusState == FocusState.Keyboard) ShutFor(submenu, next);
                    }
                    VisualStateManager.GoToState(row, "Normal", false);
                };
                if (row is MenuFlyoutItem item)
                {
                    item.Click += (_, _) =>
                    {
                        picked = item;
                        if (picks.TryGetValue(item, out Action? action))
                        {
                            // While the root menu is open or still fading, the action waits in
                            // pending until Left runs it after the close.
                            if (open.Contains(root) || leaving.ContainsKey(root)) pending[root] = action;
                            else root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => action());
                        }
                    };
                }
            }
            if (row is MenuFlyoutSubItem sub) WatchRows(root, sub, sub.Items);
        }
    }

    /// <summary>
    /// The automation peer's ExpandCollapse pattern opens and closes a submenu from code; without
    /// that pattern, the callers do nothing.
    /// </summary>
    static IExpandCollapseProvider? Expander(MenuFlyoutSubItem submenu) =>
        FrameworkElementAutomationPeer.CreatePeerForElement(submenu).GetPattern(PatternInterface.ExpandCollapse) as IExpandCollapseProvider;

    static bool Shown(MenuFlyoutSubItem submenu) =>
        Expander(submenu) is IExpandCollapseProvider expander && expander.ExpandCollapseState == ExpandCollapseState.Expanded;

    // Opens a submenu once the keyboard focus has rested on it for a moment.
    static void OpenSoon(MenuFlyoutSubItem submenu)
    {
        // Only one submenu timer exists, so focusing a new submenu row cancels the previous one's
        // wait.
        StopSubmenuTimer();
        submenuTimer = submenu.DispatcherQueue.CreateTimer();
        submenuTimer.Interval = TimeSpan.FromMilliseconds(SubmenuDelay);
        submenuTimer.IsRepeating = false;
        submenuTick = (_, _) =>
        {
            StopSubmenuTimer();
            // By tick time, focus must still be keyboard focus on this row and the menu must not
            // be fading or already showing the submenu.
            if (submenu.FocusState != FocusState.Keyboard || !submenu.IsHitTestVisible || Shown(submenu)) return;
            if (Expander(submenu) is not IExpandCollapseProvider expander) return;
            expander.Expand();
            // Once shown, keyboard focus goes back to the submenu row. The GotFocus this raises
            // starts another timer, whose tick stops at the Shown check.
            submenu.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (Shown(submenu)) submenu.Focus(FocusState.Keyboard);
            });
        };
        submenuTimer.Tick += submenuTick;
        submenuTimer.Start();
    }

    static void StopSubmenuTimer()
    {
        if (submenuTimer is not DispatcherQueueTimer timer) return;
        timer.Stop();
        timer.Tick -= submenuTick;
        submenuTimer = null;
        submenuTick = null;
    }

    // Shuts an open submenu when the keyboard moves on to a sibling, keeping the focus on that sibling.
    static void ShutFor(MenuFlyoutSubItem submenu, MenuFlyoutItemBase next)
    {
        // Runs after the current focus change finishes. stayShut stops the row's GotFocus from
        // reopening the submenu while it collapses.
        submenu.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!Shown(submenu) || Expander(submenu) is not IExpandCollapseProvider expander) return;
            stayShut.Add(submenu);
            expander.Collapse();
            // One more queued step clears the mark and puts focus back on the sibling if the
            // collapse moved it away.
            submenu.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                stayShut.Remove(submenu);
                if (next.XamlRoot is XamlRoot xamlRoot && !ReferenceEquals(FocusManager.GetFocusedElement(xamlRoot), next))
                    next.Focus(FocusState.Keyboard);
            });
        });
    }

    /// <summary>
    /// Menus are compared by reference, so typing in a submenu and then in its parent starts a new
    /// run.
    /// </summary>
    static bool Typing(object menu) => Environment.TickCount64 - typedAt <= TypeSelectPause && menu == typedIn;

    // Type-ahead: the first row whose title starts with the typed run, else the next one after it in order.
    static void Typed(object menu, IList<MenuFlyoutItemBase> rows, CharacterReceivedRoutedEventArgs e)
    {
        bool typing = Typing(menu);
        // A Space that starts a run is ignored, so it can reach MenuKey as a pick.
        if (Frozen(rows) || char.IsControl(e.Character) || (!typing && e.Character == ' ')) return;
        typed = typing ? typed + e.Character : e.Character.ToString();
        typedAt = Environment.TickCount64;
        typedIn = menu;
        e.Handled = true;
        List<MenuFlyoutItemBase> enabled = Enabled(rows);
        Comparer<string> order = TitleOrder();
        // First choice is the first row in screen order whose title starts with the run. Otherwise
        // it is the smallest title sorting after the run, and if none does, the largest title.
        // With Copy, Cut and Paste, "cx" lands on Paste, and "z" also lands on Paste.
        MenuFlyoutItemBase? target = enabled.FirstOrDefault(row => CultureInfo.CurrentCulture.CompareInfo.IsPrefix(Title(row), typed, TypeSelectCompare))
            ?? enabled.Where(row => order.Compare(Title(row), typed) > 0).MinBy(Title, order)
            ?? enabled.MaxBy(Title, order);
        target?.Focus(FocusState.Keyboard);
    }

    static Comparer<string> TitleOrder() =>
        Comparer<string>.Create((a, b) => CultureInfo.CurrentCulture.CompareInfo.Compare(a, b, TypeSelectCompare));

    /// <summary>
    /// Only enabled items and submenu rows count; separators and other rows have no title and are
    /// skipped.
    /// </summary>
    static List<MenuFlyoutItemBase> Enabled(IList<MenuFlyoutItemBase> rows) =>
        rows.Where(row => row.IsEnabled && RowTitle(row) != null).ToList();

    /// <summary>
    /// Call only on rows that passed Enabled, which guarantees a title.
    /// </summary>
    static string Title(MenuFlyoutItemBase row) => RowTitle(row)!;

    static string? RowTitle(MenuFlyoutItemBase row) => row switch
    {
        MenuFlyoutItem item => item.Text,
        MenuFlyoutSubItem submenu => submenu.Text,
        _ => null,
    };

    static void Opened(MenuFlyout flyout)
    {
        ui ??= DispatcherQueue.GetForCurrentThread();
        open.Add(flyout);
        // PopupMenu.Showing is true exactly while the open list is not empty.
        PopupMenu.Showing = true;
        if (hooks == null)
        {
            Hooks h = new();
            ManualResetEventSlim started = new();
            new Thread(() => Run(h, started)) { IsBackground = true, Name = "menu watch" }.Start();
            // Waits at most two seconds for the hooks to go in, and goes on whether or not they
            // did.
            started.Wait(TimeSpan.FromSeconds(2));
            hooks = h;
        }
    }

    // Once no menu is open, the input watch thread is told to end.
    static void Closed(MenuFlyout flyout)
    {
        open.Remove(flyout);
        PopupMenu.Showing = open.Count > 0;
        if (open.Count == 0)
        {
            Hooks? h = hooks;
            if (h != null)
            {
                hooks = null;
                h.Stopped = true;
                // WM_QUIT makes GetMessageW return 0 and ends the watch loop. Stopped also
                // disables the hooks at once, before the loop wakes.
                PostThreadMessageW(h.Thread, WmQuit, 0, 0);
            }
        }
    }

    public static bool Dismiss()
    {
        if (open.Count == 0) return false;
        // Iterates over a copy, because Hide can raise Closing and Closed, which remove entries
        // from the open list.
        foreach (MenuFlyout flyout in open.ToList()) flyout.Hide();
        return true;
    }

    /// <summary>
    /// Called from the hook thread. It only posts the Hide calls to the UI queue, so the hook
    /// returns quickly.
    /// </summary>
    static void CloseAll() => ui?.TryEnqueue(() =>
    {
        foreach (MenuFlyout flyout in open.ToList()) flyout.Hide();
    });

    /// <summary>
    /// Returns 0 for moves, wheel and release messages, so only presses can start a close.
    /// </summary>
    private static uint Release(uint message) => message switch
    {
        WmLButtonDown => WmLButtonUp,
        WmRButtonDown => WmRButtonUp,
        WmMButtonDown => WmMButtonUp,
        WmXButtonDown => WmXButtonUp,
        _ => 0,
    };

    // A press outside the shell's windows closes every open menu; the press and its release are
    // kept from the app beneath, so the click that closes a menu does nothing else.
    private static nint Mouse(Hooks h, int code, nint wp, nint lp)
    {
        if (code >= 0 && !h.Stopped)
        {
            uint message = (uint)wp;
            // Swallows the release of a press that already closed the menus, once, so the app
            // beneath never sees half a click.
            if (h.EatUp != 0 && message == h.EatUp)
            {
                h.EatUp = 0;
                return 1;
            }
            uint up = Release(message);
            // A press inside any window of this process passes through untouched, so the menus
            // themselves work normally.
            if (up != 0 && !Ours(Marshal.PtrToStructure<MsLlHookStruct>(lp).Pt))
            {
                h.EatUp = up;
                CloseAll();
                return 1;
            }
        }
        return CallNextHookEx(0, code, wp, lp);
    }

    // Escape closes the menus while another app has the keyboard; with the shell in front the
    // menu takes its own keys.
    private static nint Key(int code, nint wp, nint lp)
    {
        // Only key-downs of Escape count, and only while a window of another process is in the
        // foreground.
        if (code >= 0 && (uint)wp is WmKeyDown or WmSysKeyDown && !OwnForeground()
            && Marshal.PtrToStructure<KbdLlHookStruct>(lp).VkCode == VkEscape)
        {
            CloseAll();
            return 1;
        }
        return CallNextHookEx(0, code, wp, lp);
    }

    private static bool Ours(Point pt)
    {
        // If there is no window under the point, pid stays 0, so the press counts as outside.
        GetWindowThreadProcessId(GetAncestor(WindowFromPoint(pt), GaRoot), out uint pid);
        return pid == CurrentPid;
    }

    private static bool OwnForeground()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        return pid == CurrentPid;
    }

    private static void Run(Hooks h, ManualResetEventSlim started)
    {
        // Set before started is signalled, so Closed can post WM_QUIT to this thread.
        h.Thread = GetCurrentThreadId();
        // Makes sure the thread has a message queue before the hooks go in
        PeekMessageW(out _, 0, 0, 0, PmNoRemove);
        nint module = GetModuleHandleW(null);
        h.Mouse = (code, wp, lp) => Mouse(h, code, wp, lp);
        h.Keys = (code, wp, lp) => Key(code, wp, lp);
        // Low-level hooks are called on this thread through its message loop, so the loop below
        // must keep pumping while the hooks are installed.
        nint mouse = SetWindowsHookExW(WhMouseLl, h.Mouse, module, 0);
        nint keys = SetWindowsHookExW(WhKeyboardLl, h.Keys, module, 0);
        started.Set();
        // Ends on WM_QUIT, on a GetMessageW error of -1, or when Stopped is seen after the next
        // message.
        while (!h.Stopped && GetMessageW(out _, 0, 0, 0) > 0) { }
        if (mouse != 0) UnhookWindowsHookEx(mouse);
        if (keys != 0) UnhookWindowsHookEx(keys);
    }
}
