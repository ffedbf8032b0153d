using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// Screen and window pictures through GDI: a display copied off the screen, a window drawn by
/// PrintWindow, an area the user drags out. Its GDI helpers (DCs, top-down 32-bit DIB sections,
/// BitBlt) and the window title read serve the app's other native drawing too.
/// </summary>
internal sealed class ScreenCapture : IScreenCapture
{
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private const uint PwRenderFullContent = 2;
    private static readonly uint CurrentPid = (uint)Environment.ProcessId;

    /// <summary>BITMAPINFOHEADER; a 32-bit BI_RGB bitmap needs no colour table after it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    public IReadOnlyList<ScreenDisplay> Displays()
    {
        NativeMethods.GetCursorPos(out var pointer);
        var current = NativeMethods.MonitorFromPoint(pointer, NativeMethods.MonitorDefaultToNull);
        var displays = new List<ScreenDisplay>();
        var number = 0;
        NativeMethods.EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref NativeMethods.Rect _, nint _) =>
        {
            number++;
            if (Monitor(monitor) is { } info)
                displays.Add(new ScreenDisplay(info.Device, "Display " + number, monitor == current, WindowManager.ToWm(info.Monitor)));
            return true;
        }, 0);
        return displays;
    }

    /// <summary>
    /// The display named by its id, or the one under the pointer for "", as pixels;
    /// <paramref name="withoutTalvelor"/> leaves the shell's own windows out.
    /// </summary>
    public Pixels Screen(bool withoutTalvelor, string display)
    {
        var frame = FindDisplay(display) ?? throw new ShellException("unavailable");
        var hidden = withoutTalvelor ? HideOwn() : [];
        try
        {
            var screen = GetDC(0);
            if (screen == 0) throw new ShellException("unavailable");
            try
            {
                return GuideOverlay.Hidden(() => Copy(screen, frame.X, frame.Y, frame.Width, frame.Height,
                    (dc, source) => BitBlt(dc, 0, 0, frame.Width, frame.Height, source, frame.X, frame.Y, SrcCopy | CaptureBlt)))
                    ?? throw new ShellException("unavailable");
            }
            finally { ReleaseDC(0, screen); }
        }
        finally
        {
            foreach (var (hwnd, affinity) in hidden) NativeMethods.SetWindowDisplayAffinity(hwnd, affinity);
        }
    }

    /// <summary>
    /// A window drawn whole, with its app and title; 0 takes the frontmost window that is not
    /// the shell's. Null when there is no such window or it cannot be drawn.
    /// </summary>
    public WindowShot Window(long window)
    {
        var hwnd = window != 0 ? (nint)window : Frontmost();
        if (hwnd == 0 || !NativeMethods.IsWindow(hwnd)) return null!;
        if (WindowManager.Frame(hwnd) is not { Width: > 0, Height: > 0 } outer) return null!;
        NativeMethods.GetWindowRect(hwnd, out var whole);
        var screen = GetDC(0);
        Pixels? image;
        try
        {
            // PrintWindow draws the whole window rect; the visible frame sits inside its shadow.
            image = GuideOverlay.Hidden(() => Copy(screen, 0, 0, whole.Right - whole.Left, whole.Bottom - whole.Top,
                (dc, _) => PrintWindow(hwnd, dc, PwRenderFullContent)));
        }
        finally { ReleaseDC(0, screen); }
        if (image is null) return null!;
        image = Crop(image, outer.X - whole.Left, outer.Y - whole.Top, outer.Width, outer.Height);
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        var app = Paste.AppOf(pid);
        return new WindowShot(image, app?.Name ?? "", WindowTitle(hwnd), outer, app?.Path ?? "");
    }

    /// <summary>The user drags out an area of the display under the pointer; null when cancelled.</summary>
    public void Select(Action<Pixels> done)
    {
        var frame = FindDisplay("") ?? throw new ShellException("unavailable");
        var screen = Screen(true, "");
        _ = new AreaPicker(screen, frame.X, frame.Y, picked => done(picked!));
    }

    // --- GDI, shared ---

    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(nint dc, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);

    /// <summary>A top-down 32-bit DIB section of the size, its pixels at <paramref name="bits"/>; 0 when it cannot be made.</summary>
    public static nint CreateDib(nint dc, int width, int height, out nint bits)
    {
        var header = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
        };
        return CreateDIBSection(dc, ref header, 0 /* DIB_RGB_COLORS */, out bits, 0, 0);
    }

    /// <summary>A window's title text, "" when it has none.</summary>
    public static string WindowTitle(nint hwnd)
    {
        var length = GetWindowTextLengthW(hwnd);
        if (length <= 0) return "";
        var text = new char[length + 1];
        var read = GetWindowTextW(hwnd, text, text.Length);
        return read > 0 ? new string(text, 0, read) : "";
    }

    /// <summary>Draws into a fresh DIB of the size and reads its pixels back; null when drawing fails.</summary>
    private static Pixels? Copy(nint like, int x, int y, int width, int height, Func<nint, nint, bool> draw)
    {
        if (width <= 0 || height <= 0) return null;
        var dc = CreateCompatibleDC(like);
        if (dc == 0) return null;
        var dib = CreateDib(like, width, height, out var bits);
        if (dib == 0) { DeleteDC(dc); return null; }
        var old = SelectObject(dc, dib);
        try
        {
            if (!draw(dc, like)) return null;
            GuideOverlay.GdiFlush();
            var bytes = new byte[width * height * 4];
            Marshal.Copy(bits, bytes, 0, bytes.Length);
            // GDI leaves alpha 0 on what it copies: the picture is opaque.
            for (var i = 3; i < bytes.Length; i += 4) bytes[i] = 255;
            return new Pixels(width, height, bytes);
        }
        finally
        {
            SelectObject(dc, old);
            DeleteObject(dib);
            DeleteDC(dc);
        }
    }

    private static Pixels Crop(Pixels image, int left, int top, int width, int height)
    {
        left = Math.Clamp(left, 0, image.Width);
        top = Math.Clamp(top, 0, image.Height);
        width = Math.Min(width, image.Width - left);
        height = Math.Min(height, image.Height - top);
        if (left == 0 && top == 0 && width == image.Width && height == image.Height) return image;
        var bytes = new byte[width * height * 4];
        for (var row = 0; row < height; row++)
            Buffer.BlockCopy(image.Bgra, ((top + row) * image.Width + left) * 4, bytes, row * width * 4, width * 4);
        return new Pixels(width, height, bytes);
    }

    /// <summary>The display's frame, by id, or the one under the pointer for "".</summary>
    private WmRect? FindDisplay(string display)
    {
        foreach (var shown in Displays())
            if (display == "" ? shown.Current : string.Equals(shown.Id, display, StringComparison.OrdinalIgnoreCase))
                return shown.Frame;
        return null;
    }

    private static NativeMethods.MonitorInfoEx? Monitor(nint monitor)
    {
        var info = new NativeMethods.MonitorInfoEx { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfoEx>() };
        return monitor != 0 && NativeMethods.GetMonitorInfoExW(monitor, ref info) && !string.IsNullOrEmpty(info.Device) ? info : null;
    }

    /// <summary>The topmost visible window of another process.</summary>
    private static nint Frontmost()
    {
        var front = NativeMethods.GetForegroundWindow();
        for (var hwnd = front; hwnd != 0; hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GW_HWNDNEXT))
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != CurrentPid && NativeMethods.IsWindowVisible(hwnd) && !NativeMethods.IsIconic(hwnd)
                && WindowTitle(hwnd).Trim() != "") return hwnd;
        }
        return 0;
    }

    /// <summary>
    /// The shell's visible windows, kept out of capture until the picture is taken, each with the
    /// affinity it had.
    /// </summary>
    private static List<(nint Hwnd, uint Affinity)> HideOwn()
    {
        var hidden = new List<(nint, uint)>();
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != CurrentPid || !NativeMethods.IsWindowVisible(hwnd)) return true;
            if (!GetWindowDisplayAffinity(hwnd, out var affinity) || affinity == NativeMethods.WdaExcludeFromCapture) return true;
            if (NativeMethods.SetWindowDisplayAffinity(hwnd, NativeMethods.WdaExcludeFromCapture)) hidden.Add((hwnd, affinity));
            return true;
        }, 0);
        // The change shows from the next composed frame.
        if (hidden.Count > 0) GuideOverlay.DwmFlush();
        return hidden;
    }

    [DllImport("user32.dll")] private static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLengthW(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, [Out] char[] text, int max);
}
