/*
 * Reads either the folder shown in an Explorer window or the selected file paths under a window
 * through raw COM vtable calls, each run on a background STA thread bounded by five seconds. Read
 * first fetches the paste target window on the UI thread, then ReadExplorer asks ActiveView for a
 * folder view pointer and hands it to Selected or Folder, releasing it afterwards. ActiveView goes
 * through the shell windows collection and keeps only browsers whose window shares the target's
 * root. Every intermediate COM pointer is released by the method that obtained it, or by the
 * method it is handed to.
 */
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// The Windows SDK's global `Com` namespace would otherwise hide the helper class.
using Com = Talvelor.Shell.Native.Com;

// File manager source: the folder and the selection of an Explorer window, read over COM on a short-lived STA thread.
internal sealed partial class FileManagerReader : IFileManagerReader
{
    /// <summary>
    /// Supplies the target window and the app lookup for Read.
    /// </summary>
    private readonly Paste paste;
    /// <summary>
    /// Posts a delegate to the UI thread; Ui relies on it to read the paste target there.
    /// </summary>
    private readonly Action<Action> runOnUi;

    public FileManagerReader(Paste paste, Action<Action> runOnUi) { this.paste = paste; this.runOnUi = runOnUi; }

    private const uint GaRoot = 2;
    private const uint ClsctxLocalServer = 4;
    private const int VtI4 = 3;
    private const uint SvgioSelection = 0x1;
    private const uint SvgioFlagViewOrder = 0x80000000;
    private const uint SigdnFileSysPath = 0x80058000;
    private const int SwcDesktop = 8;
    private const int SwfoNeedDispatch = 1;

    /// <summary>
    /// Limit on each wait for an STA worker thread, after which the caller gives up on it.
    /// </summary>
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(5);

    private static readonly Guid ClsidShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
    private static readonly Guid IidShellWindows = new("85CB6900-4D95-11CF-960C-0080C7F4EE85");
    private static readonly Guid IidServiceProvider = new("6D5140C1-7436-11CE-8034-00AA006009FA");
    private static readonly Guid SidTopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid IidShellBrowser = new("000214E2-0000-0000-C000-000000000046");
    private static readonly Guid IidFolderView = new("CDE725B0-CCC9-4519-917E-325D72FAB4CE");
    private static readonly Guid IidPersistFolder2 = new("1AC3D9F0-175C-11D1-95BE-00609797EA4F");
    private static readonly Guid IidShellItemArray = new("B63EA76D-1F85-456F-A19C-48159EFA858B");

    [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowExW(nint parent, nint after, string className, string title);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("shell32.dll")]
    private static extern int SHGetNameFromIDList(nint pidl, uint sigdn, out nint name);

    private static bool IsExplorer(string className) => className is "CabinetWClass" or "ExploreWClass";

    // Progman/WorkerW alone also match the wallpaper and the hidden WorkerW behind it — only the one carrying
    // DefView draws the icons, and only that counts as a file manager.
    private static bool IsDesktop(nint root)
    {
        string cls = NativeMethods.ClassName(root);
        return (cls is "Progman" or "WorkerW") && FindWindowExW(root, 0, "SHELLDLL_DefView", null) != 0;
    }

    /// <summary>
    /// True for Explorer frames and for the icon-drawing desktop; Read itself still answers the
    /// desktop with an empty list.
    /// </summary>
    public static bool Reads(nint root) => IsExplorer(NativeMethods.ClassName(root)) || IsDesktop(root);

    // The selected items of the active view under the root; empty on failure or timeout.
    public static IReadOnlyList<string> SelectedIn(nint root)
    {
        IReadOnlyList<string> paths = [];
        // Errors are swallowed so a failed read gives the empty list; as a background thread, a
        // stuck COM call cannot keep the process alive.
        Thread t = new(() =>
        {
            try
            {
                nint view = ActiveView(root);
                if (view != 0)
                {
                    try { paths = Selected(view); }
                    finally { Com.Release(view); }
                }
            }
            catch (Exception) { }
        }) { IsBackground = true, Name = "files.selected" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // On timeout the worker keeps running, and its late result is ignored.
        if (!t.Join(MaxTime)) return [];
        return paths;
    }

    public FileManagerAnswer Read(bool selected)
    {
        // May throw TimeoutException from Ui if the UI thread does not answer in time; a missing
        // or destroyed window gives null.
        nint hwnd = Ui(paste.Target);
        if (hwnd == 0 || !NativeMethods.IsWindow(hwnd)) return null;
        nint root = GetAncestor(hwnd, GaRoot);
        NativeMethods.GetWindowThreadProcessId(root, out uint pid);
        string app = Paste.AppOf(pid)?.LocalizedName ?? "";
        // Any root that is not an Explorer frame, the desktop included, answers with only the app
        // name.
        if (!IsExplorer(NativeMethods.ClassName(root)))
            return new FileManagerAnswer(app, []);
        FileManagerAnswer answer = null;
        Exception failed = null;
        Thread t = new(() =>
        {
            try { answer = ReadExplorer(root, app, selected); }
            catch (Exception ex) { failed = ex; }
        }) { IsBackground = true, Name = "files.manager" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Worker exceptions are captured in failed and rethrown here on the calling thread.
        if (!t.Join(MaxTime)) throw new ShellException("file_manager_timeout");
        if (failed != null) throw failed;
        return answer;
    }

    private static FileManagerAnswer ReadExplorer(nint root, string app, bool selected)
    {
        nint view = ActiveView(root);
        if (view == 0) return new FileManagerAnswer(app, []);
        try
        {
            // Directory may end up null when Folder cannot name a file system path.
            return selected
                ? new FileManagerAnswer(app, Selected(view))
                : new FileManagerAnswer(app, []) { Directory = Folder(view) };
        }
        finally { Com.Release(view); }
    }

    // The active tab's IFolderView: only browsers whose window sits under this root count, and the one
    // whose window is the root's ShellTabWindowClass child wins, falling back to the first.
    private static unsafe nint ActiveView(nint root)
    {
        // Failing to create the shell windows object is reported as an error, unlike the later
        // steps that just yield 0.
        if (Com.Failed(Com.CoCreateInstance(ClsidShellWindows, 0, ClsctxLocalServer | Com.ClsctxInprocServer, IidShellWindows, out nint windows)))
            throw new ShellException("file_manager_unavailable");
        List<(nint Browser, nint Hwnd)> browsers = [];
        try
        {
            // On the desktop the browser is added to the list only so that the finally block
            // releases it.
            if (IsDesktop(root))
            {
                nint browser = DesktopBrowser(windows);
                if (browser == 0) return 0;
                browsers.Add((browser, root));
                return ViewOf(browser);
            }
            int count;
            // This slot fills count with the number of windows in the collection.
            if (Com.Failed(Com.Call(windows, 7, (nint)(&count)))) return 0;
            for (int i = 0; i < count; i++)
            {
                nint browser = BrowserAt(windows, i);
                if (browser == 0) continue;
                nint hwnd;
                // Browsers that fail here or sit under another root are released at once; kept
                // ones wait for the finally block.
                if (Com.Failed(Com.Call(browser, 3, (nint)(&hwnd))) || GetAncestor(hwnd, GaRoot) != root)
                    Com.Release(browser);
                else
                    browsers.Add((browser, hwnd));
            }
            if (browsers.Count == 0) return 0;
            // Example: kept tabs with windows A and B, where FindWindowExW returns B, give index
            // 1; a miss gives -1, which falls back to the first.
            nint activeTab = FindWindowExW(root, 0, "ShellTabWindowClass", null);
            int at = browsers.FindIndex(b => b.Hwnd == activeTab);
            return ViewOf(browsers[at >= 0 ? at : 0].Browser);
        }
        finally
        {
            foreach ((nint Browser, nint Hwnd) in browsers) Com.Release(Browser);
            Com.Release(windows);
        }
    }

    private static unsafe nint ViewOf(nint browser)
    {
        nint view;
        // The raw view from the browser is queried for IFolderView and then released, leaving the
        // caller one reference.
        if (Com.Failed(Com.Call(browser, 15, (nint)(&view))) || view == 0) return 0;
        try { return Query(view, IidFolderView); }
        finally { Com.Release(view); }
    }

    private static unsafe nint DesktopBrowser(nint windows)
    {
        Variant none = default;
        Variant empty = default;
        int hwndValue;
        nint item;
        // Asks the collection for the desktop's own window; hwndValue receives a handle that is
        // not used.
        if (Com.Failed(Com.Call(windows, 15, (nint)(&none), (nint)(&empty), SwcDesktop,
            (nint)(&hwndValue), SwfoNeedDispatch, (nint)(&item))) || item == 0) return 0;
        return BrowserOf(item);
    }

    // IShellWindows.Item: the window at an index, given as a VT_I4 variant.
    private static unsafe nint BrowserAt(nint windows, int index)
    {
        // The int lands in the variant's eight-byte payload field.
        Variant at = new() { Vt = VtI4, Value = index };
        nint item;
        if (Com.Failed(Com.Call(windows, 8, (nint)(&at), (nint)(&item))) || item == 0) return 0;
        return BrowserOf(item);
    }

    private static unsafe nint BrowserOf(nint item)
    {
        // Takes ownership of item: it is released whether or not the service lookup succeeds.
        nint provider = Query(item, IidServiceProvider);
        Com.Release(item);
        if (provider == 0) return 0;
        nint browser;
        Guid service = SidTopLevelBrowser, iid = IidShellBrowser;
        int hr = Com.Call(provider, 3, (nint)(&service), (nint)(&iid), (nint)(&browser));
        Com.Release(provider);
        return Com.Failed(hr) ? 0 : browser;
    }

    private static unsafe List<string> Selected(nint view)
    {
        List<string> paths = [];
        // View order, not selection order.
        nint items;
        Guid iid = IidShellItemArray;
        // The selection flag with the view-order bit has its top bit set; unchecked keeps the cast
        // from throwing in a checked context.
        if (Com.Failed(Com.Call(view, 8, unchecked((nint)(SvgioSelection | SvgioFlagViewOrder)), (nint)(&iid), (nint)(&items))) || items == 0) return paths;
        try
        {
            uint count;
            if (Com.Failed(Com.Call(items, 7, (nint)(&count)))) return paths;
            for (uint i = 0; i < count; i++)
            {
                nint child;
                // Items that cannot be fetched, or that fail or yield an empty file system path,
                // are skipped, so virtual items drop out without ending the loop.
                if (Com.Failed(Com.Call(items, 8, (nint)i, (nint)(&child))) || child == 0) continue;
                nint name;
                int hr = Com.Call(child, 5, unchecked((nint)SigdnFileSysPath), (nint)(&name));
                Com.Release(child);
                if (Com.Failed(hr)) continue;
                string path = Com.TakeString(name);
                if (path is { Length: > 0 }) paths.Add(path);
            }
        }
        finally { Com.Release(items); }
        return paths;
    }

    private static unsafe string Folder(nint view)
    {
        // A view that cannot name its folder yields nothing rather than guessing one.
        nint provider;
        Guid iid = IidPersistFolder2;
        if (Com.Failed(Com.Call(view, 5, (nint)(&iid), (nint)(&provider))) || provider == 0) return null;
        nint pidl;
        // The returned ID list is owned here and freed with FreeCoTaskMem in the finally block
        // below.
        int hr = Com.Call(provider, 5, (nint)(&pidl));
        Com.Release(provider);
        if (Com.Failed(hr) || pidl == 0) return null;
        try
        {
            if (Com.Failed(SHGetNameFromIDList(pidl, SigdnFileSysPath, out nint name))) return null;
            string path = Com.TakeString(name);
            return path is { Length: > 0 } ? path : null;
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    private static unsafe nint Query(nint obj, Guid iid)
    {
        nint result;
        // Slot 0 of every COM interface is QueryInterface; any failure is folded into 0.
        return Com.Failed(Com.Call(obj, 0, (nint)(&iid), (nint)(&result))) ? 0 : result;
    }

    private T Ui<T>(Func<T> fn)
    {
        // Asynchronous continuations stop SetResult from running the waiter's code inline on the
        // UI thread.
        TaskCompletionSource<T> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        runOnUi(() =>
        {
            try { done.SetResult(fn()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        // Blocks the calling thread; WaitAsync throws TimeoutException after five seconds, and an
        // exception raised on the UI thread is rethrown here.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Matches the 24-byte VARIANT layout on 64-bit: a type tag and three reserved words, then a
    /// 16-byte payload.
    /// </summary>
    private struct Variant
    {
        public ushort Vt;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public long Value;
        public long Record;
    }
}
