using System;
using System.Runtime.InteropServices;
using Windows.UI;
using Windows.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Talvelor.Shell;

/// <summary>
/// A <c>SystemBackdrop</c> that draws nothing (a fully transparent colour
/// brush), so the window's own translucency is what reaches the screen.
///
/// Needs a system dispatcher queue, which an unpackaged app does not have on
/// its own; <see cref="EnsureSystemQueue"/> creates one for the thread.
/// </summary>
internal sealed class TransparentBackdrop : SystemBackdrop
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmEnableBlurBehindWindow(IntPtr hwnd, ref BlurBehind blur);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out ClientRect rect);

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr dc, ref ClientRect rect, IntPtr brush);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(
        DispatcherQueueOptions options, out IntPtr controller);

    // DWM_BB_ENABLE | DWM_BB_BLURREGION.
    private const uint BbEnable = 0x1;
    private const uint BbBlurRegion = 0x2;

    /// <summary>
    /// Held in a static so the controller, and the queue it owns, stay alive.
    /// </summary>
    private static IntPtr queueController;
    private Compositor? compositor;
    private CompositionColorBrush? brush;

    protected override void OnTargetConnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target, XamlRoot root)
    {
        base.OnTargetConnected(target, root);
        // A Windows.UI.Composition Compositor needs a DispatcherQueue on the current thread, so
        // the queue must exist before the next line.
        EnsureSystemQueue();
        // Reconnecting the same backdrop reuses the compositor and the brush.
        compositor ??= new Compositor();
        brush ??= compositor.CreateColorBrush(Color.FromArgb(0, 0, 0, 0));
        target.SystemBackdrop = brush;
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target, XamlRoot xamlRoot)
    {
        // Deliberately nothing: the inherited version feeds a
        // SystemBackdropConfiguration (theme) that this brush has no use for.
    }

    protected override void OnTargetDisconnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target)
    {
        base.OnTargetDisconnected(target);
        // Only the target is detached. The brush is kept for a later reconnect.
        target.SystemBackdrop = null;
    }

    /// <summary>
    /// Set the window's DWM blur-behind to an empty region, so nothing behind
    /// the window is blurred.
    /// </summary>
    internal static void ClearWindow(IntPtr hwnd)
    {
        // This 1x1 rectangle at (-2,-2) lies outside the client area, so the enabled region blurs
        // no visible pixel.
        var region = CreateRectRgn(-2, -2, -1, -1);
        var blur = new BlurBehind
        {
            Flags = BbEnable | BbBlurRegion,
            Enable = 1,
            BlurRegion = region,
        };
        DwmEnableBlurBehindWindow(hwnd, ref blur);
        DeleteObject(region);
    }

    /// <summary>
    /// Erase the client area with black, which a GDI fill leaves at alpha 0,
    /// so no default fill shows. Returns 1 when erased, 0 otherwise.
    /// </summary>
    internal static IntPtr Erase(IntPtr hwnd, IntPtr dc)
    {
        if (!GetClientRect(hwnd, out var rect))
        {
            return 0;
        }
        // A COLORREF of 0 is black. The brush is deleted right after the fill so no GDI handle is
        // kept.
        var brush = CreateSolidBrush(0);
        FillRect(dc, ref rect, brush);
        DeleteObject(brush);
        return 1;
    }

    /// <summary>
    /// Create a DispatcherQueue for this thread if it has none, so that
    /// <c>DispatcherQueue.GetForCurrentThread()</c> finds one. Idempotent, so
    /// every backdrop may call it.
    /// </summary>
    internal static void EnsureSystemQueue()
    {
        // Skip if the thread already has a queue from elsewhere, or if this class has already
        // created a controller.
        if (Windows.System.DispatcherQueue.GetForCurrentThread() is not null ||
            queueController != IntPtr.Zero)
        {
            return;
        }

        // Size is 12 bytes here, for three ints.
        var options = new DispatcherQueueOptions
        {
            Size = Marshal.SizeOf<DispatcherQueueOptions>(),
            ThreadType = 2, // DQTYPE_THREAD_CURRENT
            ApartmentType = 2, // DQTAT_COM_STA
        };
        CreateDispatcherQueueController(options, out queueController);
    }

    /// <summary>
    /// Passed by value to native code, so field order and widths must match the native options
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        public int Size;
        public int ThreadType;
        public int ApartmentType;
    }

    /// <summary>
    /// With sequential layout, the padding before the IntPtr on 64-bit matches the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlurBehind
    {
        public uint Flags;
        public int Enable;
        public IntPtr BlurRegion;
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
}
