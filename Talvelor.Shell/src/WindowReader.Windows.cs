using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using static Talvelor.Shell.Native.NativeMethods;
using static Talvelor.Shell.Native.Com;

namespace Talvelor.Shell;

/// The controllable windows on Windows, and their text as the front end reads it, walked once
/// through UI Automation.
internal sealed class WindowReader(Paste paste, Action<Action> runOnUi) : IWindowReader
{
    /// Caps the walk so a huge document can't keep it going.
    private const int MaxNodes = 2500;

    /// An app that stops answering cuts the read short rather than hang it.
    private static readonly TimeSpan MaxTime = TimeSpan.FromMilliseconds(2500);

    private const int TextPatternId = 10014, ValuePatternId = 10002;
    private const int EditType = 50004, ScrollBarType = 50014;
    private const int MenuBarType = 50010;   // ControlTypes.MenuBar
    private const int TitleBarType = 50037;
    private const uint GaRoot = 2, GwOwner = 4;
    private const uint CoinitMultithreaded = 0;
    private const uint ClsctxInprocServer = 1;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint param);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint reserved, uint coInit);
    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();

    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x80;
    private const int DwmwaCloaked = 14;

    private delegate bool EnumWindowsProc(nint hwnd, nint param);

    public IReadOnlyList<ContextWindow> Windows()
    {
        var target = Ui(paste.Target);
        if (target != 0) target = GetAncestor(target, GaRoot);

        // Visible is the Win32 analogue of on screen: a window another desktop or an
        // unminimized-but-hidden process owns would read as nothing to anyone seeing the screen.
        var handles = new List<nint>();
        EnumWindowsProc collect = (hwnd, _) => { handles.Add(hwnd); return true; };
        EnumWindows(collect, 0);
        GC.KeepAlive(collect);

        var byPid = new Dictionary<uint, FrontApp?>();
        var found = new List<ContextWindow>();
        foreach (var hwnd in handles)
        {
            if (!IsAppWindow(hwnd)) continue;
            string title = ScreenCapture.WindowTitle(hwnd).Trim();
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (title == "" || pid == (uint)Environment.ProcessId) continue;   // nothing addressable, or our own
            if (!byPid.TryGetValue(pid, out var app)) byPid[pid] = app = Paste.AppOf(pid);
            if (app is null) continue;
            found.Add(new ContextWindow(hwnd, title, app.LocalizedName, app.BundleId, hwnd == target));
        }
        return found;
    }

    public WindowText? Read(long window, int maxChars)
    {
        var hwnd = window != 0 ? (nint)window : Ui(paste.Target);
        if (hwnd == 0 || !IsWindow(hwnd)) return null;
        hwnd = GetAncestor(hwnd, GaRoot);
        GetWindowThreadProcessId(hwnd, out uint pid);

        var app = Paste.AppOf(pid);
        string text = Text(hwnd, maxChars);
        return new WindowText(app?.LocalizedName ?? "", app?.BundleId ?? "",
            ScreenCapture.WindowTitle(hwnd).Trim(), text);
    }

    /// Visible, not owned, not a tool window, not cloaked, and by class name none of the shell's
    /// own windows.
    internal static bool IsAppWindow(nint hwnd)
    {
        if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != 0) return false;
        if ((GetWindowLongPtr(hwnd, GwlExStyle) & WsExToolWindow) != 0) return false;
        if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, 4) == 0 && cloaked != 0) return false;
        return !PasteTarget.IsShellWindow(ClassName(hwnd));
    }

    /// Walks the window's control view once, depth first in reading order, reading each element
    /// once: its whole text where it has a text or value pattern, its name where it has no
    /// children. Stops at the node, character or time budget.
    private static unsafe string Text(nint hwnd, int maxChars)
    {
        int hr = CoInitializeEx(0, CoinitMultithreaded);
        nint automation = 0, walker = 0;
        var pending = new Stack<(nint Element, bool IsRoot)>();
        var lines = new List<string>();

        try
        {
            if ((automation = Automation()) == 0) return "";
            nint root = 0;
            if (Failed(Call(automation, 6, hwnd, (nint)(&root))) || root == 0) return "";

            pending.Push((root, true));

            if (Failed(Call(automation, 14, (nint)(&walker))) || walker == 0) return "";
            var deadline = DateTime.UtcNow + MaxTime;
            int visited = 0, chars = 0;

            while (pending.Count > 0 && visited < MaxNodes && chars < maxChars && DateTime.UtcNow < deadline)
            {
                var (element, isRoot) = pending.Pop();
                try
                {
                    visited++;
                    if (Skipped(element, isRoot)) continue;

                    // Edits and documents don't live in a name; take their whole text instead.
                    if (WholeText(element, maxChars - chars) is { } piece)
                    {
                        Add(lines, piece, ref chars);
                        continue;
                    }

                    var children = Children(walker, element);
                    if (children.Count == 0)
                    {
                        Add(lines, BstrProperty(element, 23), ref chars);   // Name
                        continue;
                    }

                    // Backwards, so popping reads top to bottom.
                    for (int i = children.Count - 1; i >= 0; i--) pending.Push((children[i], false));
                }
                finally
                {
                    Release(element);
                }
            }
        }
        finally
        {
            while (pending.Count > 0) Release(pending.Pop().Element);
            Release(walker);
            Release(automation);
            if (hr >= 0) CoUninitialize();
        }

        string text = string.Join("\n", lines);
        return text.Length > maxChars ? text[..maxChars] : text;
    }

    /// Drops empty lines and a line that repeats the one before it.
    private static void Add(List<string> lines, string line, ref int chars)
    {
        line = line.Trim();
        if (line == "" || (lines.Count > 0 && lines[^1] == line)) return;
        lines.Add(line);
        chars += line.Length + 1;
    }

    private static unsafe bool Skipped(nint element, bool isRoot)
    {
        int offscreen = 0, disabled = 0, type = 0;
        if (!isRoot && Call(element, 38, (nint)(&offscreen)) >= 0 && offscreen != 0) return true;
        if (Call(element, 35, (nint)(&disabled)) >= 0 && disabled != 0) return true;
        Call(element, 21, (nint)(&type));
        return type is MenuBarType or ScrollBarType or TitleBarType;
    }

    private static unsafe string? WholeText(nint element, int max)
    {
        var iid = new Guid("32EBA289-3583-42C9-9C59-3B6D9A1E9B6A");
        nint pattern = 0;
        if (Call(element, 14, TextPatternId, (nint)(&iid), (nint)(&pattern)) >= 0 && pattern != 0)
        {
            nint range = 0, bstr = 0;
            try
            {
                if (Failed(Call(pattern, 7, (nint)(&range))) || range == 0) return null;
                return Failed(Call(range, 12, (nint)Math.Max(max, 1), (nint)(&bstr))) ? null : TakeBstr(bstr);
            }
            finally
            {
                Release(range);
                Release(pattern);
            }
        }

        int type = 0;
        Call(element, 21, (nint)(&type));
        if (type != EditType) return null;

        var valueIid = new Guid("A94CD8B1-0844-4CD6-9D2D-640537AB39E9");
        if (Call(element, 14, ValuePatternId, (nint)(&valueIid), (nint)(&pattern)) < 0 || pattern == 0) return null;
        try
        {
            nint bstr = 0;
            return Failed(Call(pattern, 4, (nint)(&bstr))) ? null : TakeBstr(bstr);
        }
        finally
        {
            Release(pattern);
        }
    }

    /// The UI Automation client object; 0 when it can't be made.
    internal static nint Automation()
    {
        var clsid = new Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E");
        var iid = new Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE");
        return Failed(CoCreateInstance(in clsid, 0, ClsctxInprocServer, in iid, out var automation)) ? 0 : automation;
    }

    /// The element's pattern asked for as its interface; 0 when the element has none.
    internal static unsafe nint Pattern(nint element, int id, Guid iid)
    {
        nint pattern = 0;
        return Call(element, 14, id, (nint)(&iid), (nint)(&pattern)) >= 0 ? pattern : 0;
    }

    internal static unsafe List<nint> Children(nint walker, nint element, int max = MaxNodes)
    {
        var kids = new List<nint>();
        nint child = 0;
        if (Failed(Call(walker, 4, element, (nint)(&child)))) return kids;
        while (child != 0 && kids.Count < max)
        {
            kids.Add(child);
            nint next = 0;
            if (Failed(Call(walker, 6, child, (nint)(&next)))) break;
            child = next;
        }
        // One past the cap is still held.
        if (child != 0 && kids.Count >= max && !kids.Contains(child)) Release(child);
        return kids;
    }

    internal static unsafe string BstrProperty(nint element, int slot)
    {
        nint bstr = 0;
        return Failed(Call(element, slot, (nint)(&bstr))) ? "" : TakeBstr(bstr);
    }

    internal static string TakeBstr(nint bstr)
    {
        if (bstr == 0) return "";
        string text = Marshal.PtrToStringBSTR(bstr);
        Marshal.FreeBSTR(bstr);
        return text;
    }

    private T Ui<T>(Func<T> fn)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        runOnUi(() =>
        {
            try { done.SetResult(fn()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
    }
}
