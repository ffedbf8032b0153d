using System;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using NativeRect = Talvelor.Shell.Native.NativeMethods.Rect;

namespace Talvelor.Shell;

// The interactive region flow. Pointer/key input still belongs to
// the shell's private Win32 adapter, but coordinates, dimming, crop graph, and
// result are owned by Talvelor.Shell.Core.Native.Area and Pixels.
internal sealed class AreaPicker
{
    private const string ClassName = "TalvelorAreaPicker";
    private const uint WmPaint = 0x000F;
    private const uint WmEraseBkgnd = 0x0014;
    private const uint WmKeyDown = 0x0100;
    private const uint WmMouseMove = 0x0200;
    private const uint WmLButtonDown = 0x0201;
    private const uint WmCaptureChanged = 0x0215;
    private const int VkEscape = 0x1B;
    private const int IdcCross = 32515;

    private static NativeMethods.WndProc? classProc;
    private static AreaPicker? open;

    private readonly Pixels screen;
    private readonly Action<Pixels?> done;
    private readonly nint hwnd;
    private nint fullDc, dimDc, backDc;
    private nint fullBitmap, dimBitmap, backBitmap;
    private nint fullOld, dimOld, backOld;
    private bool dragging, active, finished;
    private int x0, y0, x1, y1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PaintStruct
    {
        public nint Hdc;
        public bool Erase;
        public NativeRect Paint;
        public bool Restore;
        public bool IncUpdate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }

    [DllImport("user32.dll", EntryPoint = "BeginPaint")]
    private static extern nint BeginPaint(nint hwnd, out PaintStruct ps);

    [DllImport("user32.dll", EntryPoint = "EndPaint")]
    private static extern bool EndPaint(nint hwnd, ref PaintStruct ps);

    [DllImport("user32.dll", EntryPoint = "InvalidateRect")]
    private static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);

    [DllImport("user32.dll", EntryPoint = "SetCapture")]
    private static extern nint SetCapture(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SetFocus")]
    private static extern nint SetFocus(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "FrameRect")]
    private static extern int FrameRect(nint dc, ref NativeRect rect, nint brush);

    [DllImport("gdi32.dll", EntryPoint = "CreateSolidBrush")]
    private static extern nint CreateSolidBrush(uint color);

    public AreaPicker(Pixels screen, int left, int top, Action<Pixels?> done)
    {
        this.screen = screen; this.done = done;
        Register();
        var like = ScreenCapture.GetDC(0);
        try
        {
            (fullDc, fullBitmap, fullOld) = Buffer(like, screen);
            (dimDc, dimBitmap, dimOld) = Buffer(like, Area.Dim(screen));
            (backDc, backBitmap, backOld) = Buffer(like, null);
        }
        finally { ScreenCapture.ReleaseDC(0, like); }
        open = this;
        hwnd = NativeMethods.CreateWindowExW((uint)(NativeMethods.WsExTopmost | NativeMethods.WsExToolWindow), ClassName, "Talvelor screenshot", NativeMethods.WsPopup,
            left, top, screen.Width, screen.Height, 0, 0, NativeMethods.Instance, 0);
        if (hwnd == 0)
        {
            open = null;
            Free();
            throw new Core.App.ShellException("unavailable");
        }
        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_SHOW);
        NativeMethods.SetForegroundWindow(hwnd);
        SetFocus(hwnd);
    }

    // a screen-sized DIB selected into a memory DC, filled from the image when given
    (nint Dc, nint Bitmap, nint Old) Buffer(nint like, Pixels? image)
    {
        var dc = ScreenCapture.CreateCompatibleDC(like);
        var bitmap = ScreenCapture.CreateDib(like, screen.Width, screen.Height, out var bits);
        if (dc == 0 || bitmap == 0) throw new Core.App.ShellException("unavailable");
        if (image != null) Marshal.Copy(image.Bgra, 0, bits, image.Bgra.Length);
        return (dc, bitmap, ScreenCapture.SelectObject(dc, bitmap));
    }

    static void Register()
    {
        if (classProc != null) return;
        classProc = (h, msg, wp, lp) =>
            open is { } picker && picker.hwnd == h && picker.Handle(msg, wp, lp) is { } result
                ? result
                : NativeMethods.DefWindowProcW(h, msg, wp, lp);
        var windowClass = new NativeMethods.WndClassEx
        {
            WndProc = Marshal.GetFunctionPointerForDelegate(classProc),
            Instance = NativeMethods.Instance,
            Cursor = NativeMethods.LoadCursorW(0, IdcCross),
            ClassName = ClassName,
        };
        windowClass.Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>();
        if (NativeMethods.RegisterClassExW(ref windowClass) == 0)
        {
            classProc = null;
            throw new Core.App.ShellException("unavailable");
        }
    }

    // the message result, or null to fall through to DefWindowProc
    nint? Handle(uint msg, nint wp, nint lp)
    {
        switch (msg)
        {
            case WmEraseBkgnd:
                return 1;
            case WmPaint:
                Paint();
                return 0;
            case WmLButtonDown:
                (x0, y0) = Point(lp);
                (x1, y1) = (x0, y0);
                dragging = true;
                SetCapture(hwnd);
                Redraw();
                return 0;
            case WmMouseMove:
                if (dragging) { (x1, y1) = Point(lp); Redraw(); }
                return 0;
            case 0x0202: // WM_LBUTTONUP
                if (!dragging) return 0;
                (x1, y1) = Point(lp);
                dragging = false;
                ReleaseCapture();
                if (Area.FromDrag(x0, y0, x1, y1, screen.Width, screen.Height) is { } area)
                    Finish(Area.Crop(screen, area.Item1, area.Item2, area.Item3, area.Item4));
                else
                    Redraw();
                return 0;
            case WmCaptureChanged:
                dragging = false;
                return 0;
            case 0x0205: // WM_RBUTTONUP
                Finish(null);
                return 0;
            case WmKeyDown:
                if (wp == VkEscape) { Finish(null); return 0; }
                break;
            case NativeMethods.WM_ACTIVATE:
                if ((wp & 0xFFFF) == 0) { if (active) Finish(null); }
                else active = true;
                return null;
            case NativeMethods.WM_CLOSE:
                Finish(null);
                return 0;
        }
        return null;
    }

    static (int X, int Y) Point(nint lp) => ((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF));

    void Redraw() => InvalidateRect(hwnd, 0, false);

    // the dimmed screen, the undimmed selection with a white frame, composed off screen
    void Paint()
    {
        var dc = BeginPaint(hwnd, out var ps);
        try
        {
            int width = screen.Width, height = screen.Height;
            ScreenCapture.BitBlt(backDc, 0, 0, width, height, dimDc, 0, 0, 0x00CC0020); // SRCCOPY
            if (dragging && Area.FromDrag(x0, y0, x1, y1, width, height) is { } area)
            {
                ScreenCapture.BitBlt(backDc, area.Item1, area.Item2, area.Item3, area.Item4, fullDc, area.Item1, area.Item2, 0x00CC0020);
                var frame = new NativeRect
                {
                    Left = area.Item1 - 1, Top = area.Item2 - 1,
                    Right = area.Item1 + area.Item3 + 1, Bottom = area.Item2 + area.Item4 + 1,
                };
                var brush = CreateSolidBrush(0x00FFFFFF);
                FrameRect(backDc, ref frame, brush);
                DeleteObject(brush);
            }
            ScreenCapture.BitBlt(dc, 0, 0, width, height, backDc, 0, 0, 0x00CC0020);
        }
        finally { EndPaint(hwnd, ref ps); }
    }

    void Finish(Pixels? area)
    {
        if (finished) return;
        finished = true;
        open = null;
        NativeMethods.DestroyWindow(hwnd);
        Free();
        done(area);
    }

    void Free()
    {
        foreach (var (dc, bitmap, old) in new[] { (fullDc, fullBitmap, fullOld), (dimDc, dimBitmap, dimOld), (backDc, backBitmap, backOld) })
        {
            if (dc != 0) { ScreenCapture.SelectObject(dc, old); ScreenCapture.DeleteDC(dc); }
            if (bitmap != 0) DeleteObject(bitmap);
        }
        fullDc = dimDc = backDc = fullBitmap = dimBitmap = backBitmap = 0;
    }

    static bool DeleteObject(nint obj) => ScreenCapture.DeleteObject(obj);
}
