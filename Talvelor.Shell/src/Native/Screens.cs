using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Talvelor.Shell.Core.Frames;

namespace Talvelor.Shell.Native;

/// <summary>
/// Multi-monitor geometry, read per monitor from Win32 in physical pixels. `Rect` / `rcMonitor` /
/// `rcWork` share one virtual-desktop coordinate space (origin on the primary display's top-left,
/// which can be negative for monitors to its left or above).
/// </summary>
internal static class Screens
{
    private const uint MonitorDefaultToPrimary = 1; // MONITOR_DEFAULTTOPRIMARY
    private const uint MonitorDefaultToNearest = 2; // MONITOR_DEFAULTTONEAREST

    /// <summary>
    /// A monitor's geometry, straight from the one <c>GetMonitorInfoW</c> call that resolved it:
    /// the device name, the `Work` rect (everything minus the taskbar and docked appbars,
    /// in virtual-desktop coordinates), and the monitor's own DPI.
    /// </summary>
    public readonly record struct Screen(string Device, FrameRect Work, int Dpi);

    /// <summary>
    /// A <paramref name="w"/> x <paramref name="h"/> DIP rect, scaled to the DPI of the monitor
    /// under the pointer and centred in its work area (clamped to it); null when the work area is empty.
    /// </summary>
    public static FrameRect? CenteredRect(int w, int h)
    {
        NativeMethods.GetCursorPos(out var cursor);
        // Falls back to the primary monitor when the pointer is over no monitor, so 0 comes back
        // only when no monitor resolves at all.
        var mon = NativeMethods.MonitorFromPoint(cursor, MonitorDefaultToPrimary);

        var info = default(NativeMethods.MonitorInfo);
        // GetMonitorInfoW reads Size to tell which struct it was given, so it has to be set before
        // every call.
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
        // With no monitor the struct stays zeroed, and its empty work area makes the method return
        // null below.
        if (mon != 0)
        {
            NativeMethods.GetMonitorInfoW(mon, ref info);
        }

        var dpi = 96; // 100% scaling unless the per-monitor query says otherwise.
        if (mon != 0 && NativeMethods.GetDpiForMonitor(mon, NativeMethods.MDT_EFFECTIVE_DPI,
                out var dpiX, out _) == 0 && dpiX != 0)
        {
            dpi = (int)dpiX;
        }

        int pw = NativeMethods.ToPx(w, dpi), ph = NativeMethods.ToPx(h, dpi);
        var work = info.Work;
        // Only the width is checked; a zeroed struct has Left and Right both 0.
        if (work.Right <= work.Left)
        {
            return null;
        }

        // Clamping keeps the centring offset non-negative, so the rect never starts outside the
        // work area. Example: a 1920x1040 work area at (0, 0) and an 800x600 px rect give (560,
        // 220, 800, 600).
        pw = Math.Min(pw, work.Right - work.Left);
        ph = Math.Min(ph, work.Bottom - work.Top);
        return new(
            work.Left + ((work.Right - work.Left) - pw) / 2,
            work.Top + ((work.Bottom - work.Top) - ph) / 2,
            pw,
            ph);
    }

    /// <summary>
    /// Screen-space Y 16px below the top of the work area of the monitor under
    /// (<paramref name="x"/>, <paramref name="centeredY"/>); <paramref name="centeredY"/> when no
    /// monitor resolves there.
    /// </summary>
    public static int PanelTop(int x, int centeredY)
    {
        var mon = NativeMethods.MonitorFromPoint(
            new() { X = x, Y = centeredY },
            MonitorDefaultToPrimary);
        if (mon == 0)
        {
            return centeredY;
        }

        var info = default(NativeMethods.MonitorInfo);
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
        NativeMethods.GetMonitorInfoW(mon, ref info);
        // Example: a work area starting at Y 40 gives 56.
        return info.Work.Top + 16;
    }

    /// <summary>Bottom counterpart of <see cref="PanelTop"/>: the Y at which a
    /// <paramref name="height"/>-tall panel keeps its bottom edge 16px above the work area bottom.</summary>
    public static int PanelBottom(int x, int centeredY, int height)
    {
        var mon = NativeMethods.MonitorFromPoint(
            new() { X = x, Y = centeredY },
            MonitorDefaultToPrimary);
        if (mon == 0)
        {
            return centeredY;
        }

        var info = default(NativeMethods.MonitorInfo);
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
        NativeMethods.GetMonitorInfoW(mon, ref info);
        // Example: a work area ending at Y 1040 and a 300px panel give 724.
        return info.Work.Bottom - height - 16;
    }

    /// <summary>
    /// Screen-space X of the left edge of the work area of the monitor under
    /// (<paramref name="centeredX"/>, <paramref name="y"/>); <paramref name="centeredX"/> when no
    /// monitor resolves there.
    /// </summary>
    public static int PanelLeft(int centeredX, int y)
    {
        var mon = NativeMethods.MonitorFromPoint(
            new() { X = centeredX, Y = y },
            MonitorDefaultToPrimary);
        if (mon == 0)
        {
            return centeredX;
        }

        var info = default(NativeMethods.MonitorInfo);
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
        NativeMethods.GetMonitorInfoW(mon, ref info);
        // Unlike PanelTop and PanelBottom, no 16px margin is added.
        return info.Work.Left;
    }

    // The effective DPI of the monitor at (x, y), or 96 when the query fails.
    public static int MonitorDpi(int x, int y)
    {
        var mon = NativeMethods.MonitorFromPoint(
            new() { X = x, Y = y },
            MonitorDefaultToNearest);
        return mon != 0
               && NativeMethods.GetDpiForMonitor(mon, NativeMethods.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0
               && dpiX != 0
                   ? (int)dpiX
                   : 96;
    }

    /// <summary>
    /// The `Work` rect and DPI of the monitor at (<paramref name="x"/>, <paramref name="y"/>).
    /// Null when no monitor resolves there or its work area is empty.
    /// </summary>
    public static (FrameRect Work, int Dpi)? WorkAreaAt(int x, int y)
    {
        var mon = NativeMethods.MonitorFromPoint(
            new() { X = x, Y = y },
            MonitorDefaultToNearest);
        var info = default(NativeMethods.MonitorInfo);
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
        // The || order keeps GetMonitorInfoW from being called with a zero handle, and keeps Work
        // from being read when the call fails.
        if (mon == 0 || !NativeMethods.GetMonitorInfoW(mon, ref info)
                     || info.Work.Right <= info.Work.Left)
        {
            return null;
        }

        var dpi = NativeMethods.GetDpiForMonitor(mon, NativeMethods.MDT_EFFECTIVE_DPI,
                out var dpiX, out _) == 0 && dpiX != 0
            ? (int)dpiX
            : 96;
        var work = info.Work;
        // Win32 edges become X, Y, width and height.
        return (new(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top), dpi);
    }

    /// <summary>The monitor under the pointer: device name, work rect, DPI.</summary>
    public static Screen? PointerScreen()
    {
        NativeMethods.GetCursorPos(out var cursor);
        return ScreenOf(NativeMethods.MonitorFromPoint(cursor,
            MonitorDefaultToNearest));
    }

    /// <summary>The monitor nearest the given footprint.</summary>
    public static Screen? ScreenOf(FrameRect f)
    {
        // FrameRect's origin and size become Win32 edges.
        var rect = new NativeMethods.Rect
        {
            Left = f.X,
            Top = f.Y,
            Right = f.X + f.Width,
            Bottom = f.Y + f.Height
        };
        return ScreenOf(NativeMethods.MonitorFromRect(ref rect,
            MonitorDefaultToNearest));
    }

    /// <summary>The monitor nearest <paramref name="hwnd"/>.</summary>
    public static Screen? WindowScreen(IntPtr hwnd)
    {
        return ScreenOf(NativeMethods.MonitorFromWindow(hwnd,
            MonitorDefaultToNearest));
    }

    /// <summary>
    /// The one place a <c>MonitorInfoExW</c> is read and decoded: the device name, the work rect,
    /// and the monitor DPI from the same monitor. A missing monitor, an empty work area or an empty
    /// device name yields null.
    /// </summary>
    private static Screen? ScreenOf(IntPtr mon)
    {
        var info = default(NativeMethods.MonitorInfoEx);
        // Sized as MonitorInfoEx so that GetMonitorInfoExW also fills the device name.
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfoEx>();
        if (mon == 0
            || !NativeMethods.GetMonitorInfoExW(mon, ref info)
            || info.Work.Right <= info.Work.Left
            || string.IsNullOrEmpty(info.Device))
        {
            return null;
        }

        var dpi = NativeMethods.GetDpiForMonitor(mon, NativeMethods.MDT_EFFECTIVE_DPI,
                out var dpiX, out _) == 0 && dpiX != 0
            ? (int)dpiX
            : 96;
        var work = info.Work;
        return new(info.Device,
            new(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top),
            dpi);
    }

    /// <summary>
    /// Shifts f by how far the primary monitor's work area is inset from its full bounds; point (0,
    /// 0) is the primary display's top-left. Example: a 48px taskbar on the left gives offset 48,
    /// so f.X 100 becomes Left 52. When the lookup fails, f is only converted to edges.
    /// </summary>
    public static NativeMethods.Rect Workspace(FrameRect f)
    {
        var info = default(NativeMethods.MonitorInfo);
        info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
        var mon = NativeMethods.MonitorFromPoint(default,
            MonitorDefaultToPrimary);
        var offsetX = 0;
        var offsetY = 0;
        if (mon != 0 && NativeMethods.GetMonitorInfoW(mon, ref info))
        {
            offsetX = info.Work.Left - info.Monitor.Left;
            offsetY = info.Work.Top - info.Monitor.Top;
        }

        return new()
        {
            Left = f.X - offsetX,
            Top = f.Y - offsetY,
            Right = (f.X - offsetX) + f.Width,
            Bottom = (f.Y - offsetY) + f.Height
        };
    }

    /// <summary>
    /// The work area (physical pixels, virtual-desktop coordinates) of every attached monitor.
    /// </summary>
    public static List<FrameRect> WorkAreas()
    {
        var areas = new List<FrameRect>();
        // The callback runs during this call, so the list is complete on return. Returning true
        // continues the enumeration, and monitors whose query fails are left out, so the list can
        // be empty.
        _ = NativeMethods.EnumDisplayMonitors(
            0,
            0,
            (IntPtr mon, IntPtr _, ref NativeMethods.Rect _, IntPtr _) =>
            {
                var info = default(NativeMethods.MonitorInfo);
                info.Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>();
                if (NativeMethods.GetMonitorInfoW(mon, ref info))
                {
                    var w = info.Work;
                    areas.Add(new(w.Left, w.Top, w.Right - w.Left, w.Bottom - w.Top));
                }

                return true;
            },
            0);
        return areas;
    }
}
