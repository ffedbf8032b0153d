using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// <summary>
/// The local cursor for the mirror: where it is, whether it shows and which shape it has, and each
/// shape's pixels, drawn over black and over white to recover its alpha.
/// </summary>
internal sealed class RemoteCursorReader : IRemoteCursorReader
{
    private const uint CursorShowing = 0x1;

    /// <summary>The cursor now; null when the system won't say (a secure desktop, for one).</summary>
    public CursorSample Read()
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info)) return null!;
        return new CursorSample(info.Position.X, info.Position.Y, (info.Flags & CursorShowing) != 0, info.Cursor);
    }

    /// <summary>The shape behind a cursor handle; null when it can't be drawn, and it is tried again next time.</summary>
    public CursorShape Shape(nint handle)
    {
        if (!GetIconInfo(handle, out var icon)) return null!;
        try
        {
            // A monochrome cursor's mask holds the AND and XOR halves one above the other.
            var bitmap = icon.Color != 0 ? icon.Color : icon.Mask;
            if (GetObjectW(bitmap, Marshal.SizeOf<BitmapHeader>(), out var bm) == 0) return null!;
            int width = bm.Width, height = icon.Color != 0 ? bm.Height : bm.Height / 2;
            if (width <= 0 || height <= 0) return null!;
            var onBlack = DefaultAppReader.Draw(handle, 0, width, height)?.Bgra;
            var onWhite = DefaultAppReader.Draw(handle, 255, width, height)?.Bgra;
            if (onBlack is null || onWhite is null) return null!;
            var image = CursorPixels.FromBackgrounds(width, height, onBlack, onWhite);
            return CursorPixels.Shape(image, (int)icon.HotX, (int)icon.HotY);
        }
        finally
        {
            if (icon.Mask != 0) ScreenCapture.DeleteObject(icon.Mask);
            if (icon.Color != 0) ScreenCapture.DeleteObject(icon.Color);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public uint Flags;
        public nint Cursor;
        public Native.NativeMethods.Point Position;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool IsIcon;
        public uint HotX;
        public uint HotY;
        public nint Mask;
        public nint Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapHeader
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint icon, out IconInfo info);
    [DllImport("gdi32.dll")] private static extern int GetObjectW(nint obj, int size, out BitmapHeader bitmap);
}
