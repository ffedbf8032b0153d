/*
 * Supplies the Win32 helpers that the window-moving code relies on: window frames, cloaking,
 * monitors, and the virtual desktop count and position. Frame prefers DWM's visible bounds over
 * the raw window rect. Screens lists monitors with their full and work areas. VirtualDesktops
 * reads the desktop ID list from the registry as back-to-back 16-byte entries. When the current
 * desktop can't be found there, ForegroundDesktop asks the desktop manager COM object which
 * desktop the foreground window is on, and matches that ID against the same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.Win32;
using static Talvelor.Shell.Native.NativeMethods;
using static Talvelor.Shell.Native.Com;
using WmRect = Talvelor.Shell.Core.Native.WmRect;

namespace Talvelor.Shell;

// Screens, virtual desktops, and the frame the eye reads: DWM's visible bounds rather than the
// rect that invisible borders inflate.
internal sealed partial class WindowManager
{
    private const uint GaRoot = 2;
    private const int GwlStyle = -16;
    private const long WsCaption = 0xC00000, WsThickFrame = 0x40000;
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;
    private const int SwShowMaximized = 3, SwShowNoActivate = 4, SwRestore = 9;
    private const int SwShowMinNoActive = 7;
    private const uint SwpNoSize = 0x1, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;
    private const uint SwpAsyncWindowPos = 0x4000;
    private const uint WmClose = 0x10;
    // Ctrl+Win+Left/Right, the switch Explorer itself listens for.
    private const ushort VkControl = 0x11, VkLWin = 0x5B, VkLeft = 0x25, VkRight = 0x27;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint param);
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint hwnd, int cmd);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// IVirtualDesktopManager, which names the desktop a window sits on.
    private static readonly Guid ClsidVirtualDesktopManager = new(0xAA509086, 0x5CA9, 0x4C25, 0x8F, 0x95, 0x58, 0x9D, 0x3C, 0x07, 0xB4, 0x8A);
    private static readonly Guid IidVirtualDesktopManager = new(0xA5CD92FF, 0x29BE, 0x454C, 0x8D, 0x04, 0xD8, 0x28, 0x79, 0xFB, 0x3F, 0x1B);
    private const uint ClsctxInprocServer = 0x1;
    private const uint ClsctxLocalServer = 0x4;

    private delegate bool EnumWindowsProc(nint hwnd, nint param);

    /// The visible bounds where DWM knows them, the window rect otherwise.
    private static WmRect? Frame(nint hwnd)
    {
        if (!GetWindowRect(hwnd, out var raw)) return null;
        // An HRESULT of 0 means DWM filled the bounds; on any failure the raw rect is kept. For
        // example, a raw rect spanning 100 to 900 with visible bounds spanning 107 to 893 yields a
        // width of 786 rather than 800.
        var r = DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out Rect bounds, Marshal.SizeOf<Rect>()) == 0 ? bounds : raw;
        return new WmRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>
    /// A failed DWM call counts as not cloaked, so such a window is not filtered out.
    /// </summary>
    private static bool Cloaked(nint hwnd)
        => DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, 4) == 0 && cloaked != 0;

    private static List<WmScreen> Screens()
    {
        var list = new List<WmScreen>();
        // Each screen's index is the list length at the time it is added, so monitors whose info
        // can't be read leave no gaps in the numbering.
        MonitorEnumProc emit = (nint mon, nint dc, ref Rect rect, nint data) =>
        {
            // GetMonitorInfoW reads Size to learn which structure it is filling, so it must be set
            // before the call.
            var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfoW(mon, ref info)) list.Add(new WmScreen(list.Count, ToWm(info.Monitor), ToWm(info.Work)));
            return true;
        };
        EnumDisplayMonitors(0, 0, emit, 0);
        return list;
    }

    private static WmRect ToWm(Rect r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

    /// Reads the desktop list and the current one off the registry; where HKCU lacks the current
    /// value, the per-session copy under SessionInfo holds it.
    private static (int Count, int Index, byte[]? Ids) VirtualDesktops()
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops");
            // With no ID list, or one shorter than a single 16-byte entry, this reports one
            // desktop at index 0 and no IDs.
            if (root?.GetValue("VirtualDesktopIDs") is not byte[] ids || ids.Length < 16) return (1, 0, null);
            var current = root.GetValue("CurrentVirtualDesktop") as byte[];
            if (current is null)
            {
                int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                using var live = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionInfo\{session}\VirtualDesktops");
                current = live?.GetValue("CurrentVirtualDesktop") as byte[];
            }
            // -1 means the current desktop is unknown; Desktop then falls back to
            // ForegroundDesktop, using the returned ids.
            int index = -1;
            // IDs are compared in 16-byte strides. For example, a match at byte offset 32 gives
            // index 2. Any trailing partial entry is ignored, and the count (Length / 16) drops it
            // too.
            if (current is { Length: 16 })
                for (int i = 0; i + 16 <= ids.Length; i += 16)
                    if (ids.AsSpan(i, 16).SequenceEqual(current)) { index = i / 16; break; }
            return (ids.Length / 16, index, ids);
        }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
        {
            // A count of 0 means the desktops can't be read, so Desktop does not raise its
            // single-desktop error.
            return (0, -1, null);
        }
    }

    private static unsafe int ForegroundDesktop(byte[] ids)
    {
        nint hwnd = GetForegroundWindow();
        // The manager may live in-process or in a local server, so both contexts are allowed.
        if (hwnd == 0 || Failed(CoCreateInstance(in ClsidVirtualDesktopManager, 0, ClsctxInprocServer | ClsctxLocalServer, in IidVirtualDesktopManager, out var manager))) return -1;
        try
        {
            Guid id = default;
            // The ID is written through a pointer to this stack local.
            if (Failed(Call(manager, 4, hwnd, (nint)(&id)))) return -1;
            byte[] bytes = id.ToByteArray();
            // The ID's bytes are matched against the registry list at the same 16-byte strides, so
            // both methods agree on what an index means.
            for (int i = 0; i + 16 <= ids.Length; i += 16)
                if (ids.AsSpan(i, 16).SequenceEqual(bytes)) return i / 16;
            return -1;
        }
        finally { Release(manager); }
    }
}
