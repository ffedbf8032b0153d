using System;
using System.Runtime.InteropServices;
using Windows.UI.Composition;
using Windows.System;
using Microsoft.UI.Xaml.Media;

namespace Talvelor.Shell;

/// <summary>
/// A backdrop that composites to fully transparent pixels: a clear colour
/// brush is all the compositor draws behind the window's content.
///
/// The backdrop is established when the window's XamlRoot connects, and the
/// dispatcher queue the compositor needs is created first when missing.
/// </summary>
internal sealed class TransparentBackdrop : SystemBackdrop
{
    /// <summary>
    /// Process-wide: once a controller exists, no further one is created. Its handle is kept here
    /// for the life of the process.
    /// </summary>
    private static nint queueController;
    private Compositor? compositor;
    private CompositionColorBrush? brush;

    private const uint BbEnable = 0x00000001, BbBlurRegion = 0x00000002;

    protected override void OnTargetConnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target,
        Microsoft.UI.Xaml.XamlRoot root)
    {
        base.OnTargetConnected(target, root);
        EnsureSystemQueue();
        // Created once per backdrop and reused across reconnects.
        compositor ??= new Compositor();
        // An alpha of 0 makes the brush fully transparent.
        brush ??= compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        target.SystemBackdrop = brush;
    }

    // Theme changes leave the clear brush as it is.
    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target,
        Microsoft.UI.Xaml.XamlRoot xamlRoot) { }

    protected override void OnTargetDisconnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target)
    {
        base.OnTargetDisconnected(target);
        // Detach the brush, so the target no longer draws it after disconnect.
        target.SystemBackdrop = null;
    }

    // DWM_BLURBEHIND: blur behind enabled over an empty region lets the window's
    // transparent pixels show what is behind it.
    [StructLayout(LayoutKind.Sequential)]
    private struct BlurBehind
    {
        public uint Flags;           // DWM_BB_ENABLE = 0x1, DWM_BB_BLURREGION = 0x2
        public int Enable;
        public nint BlurRegion;
        public int TransitionOnMaximized;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ClientRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // DQTYPE_THREAD_CURRENT and DQTAT_COM_STA are both 2.
    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        /// <summary>
        /// Must be the struct's own size, 12 bytes for three ints.
        /// </summary>
        public int Size;
        public int ThreadType;
        public int ApartmentType;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmEnableBlurBehindWindow(nint hwnd, ref BlurBehind blur);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out ClientRect rect);

    [DllImport("user32.dll")]
    private static extern int FillRect(nint dc, ref ClientRect rect, nint brush);

    [DllImport("gdi32.dll")]
    internal static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(
        DispatcherQueueOptions options, out nint controller);

    internal static void ClearWindow(nint hwnd)
    {
        // An empty region rather than a null one: a null region blurs the whole window.
        var region = CreateRectRgn(-2, -2, -1, -1);
        var blur = new BlurBehind
        {
            Flags = BbEnable | BbBlurRegion,
            Enable = 1,
            BlurRegion = region,
        };
        DwmEnableBlurBehindWindow(hwnd, ref blur);
        // The region is needed only for this call and is freed right after it.
        DeleteObject(region);
    }

    /// <summary>
    /// Handles WM_ERASEBKGND by filling the client area itself and returning
    /// non-zero, so the window is reported erased.
    /// </summary>
    internal static nint Erase(nint hwnd, nint dc)
    {
        // Without a client rectangle, 0 reports the background as not erased.
        if (!GetClientRect(hwnd, out var bounds)) return 0;
        var brush = CreateSolidBrush(0); // COLORREF in BGR order, so black either way
        FillRect(dc, ref bounds, brush);
        // One GDI brush per erase, freed before returning.
        DeleteObject(brush);
        return 1;
    }

    /// <summary>
    /// Creates a dispatcher queue for the current thread when it has none,
    /// which the compositor needs before it can be constructed.
    /// </summary>
    internal static void EnsureSystemQueue()
    {
        // Skip when the thread already has a queue, or when this class has already created one.
        if (Windows.System.DispatcherQueue.GetForCurrentThread() is not null || queueController != 0) return;
        var options = new DispatcherQueueOptions
        {
            Size = Marshal.SizeOf<DispatcherQueueOptions>(),
            ThreadType = 2, // DQTYPE_THREAD_CURRENT
            ApartmentType = 2, // DQTAT_COM_STA
        };
        CreateDispatcherQueueController(options, out queueController);
    }
}
