namespace Talvelor.Shell.Core.Native;

using System;

/// The picker's geometry: normalize a drag, crop the picked region, dim an image.
public static class Area
{
    /// The smallest width and height a drag must span.
    public const int MinSize = 3;

    public static (int x, int y, int width, int height)? FromDrag(int x0, int y0, int x1, int y1, int width, int height)
    {
        // Corners may come in either order; a drag that leaves the image is cut to its edges.
        int x = Math.Clamp(Math.Min(x0, x1), 0, width), y = Math.Clamp(Math.Min(y0, y1), 0, height);
        int right = Math.Clamp(Math.Max(x0, x1), 0, width), bottom = Math.Clamp(Math.Max(y0, y1), 0, height);
        // Size is checked after clamping: a drag from x 10 to 12 spans 2 and gives null.
        return right - x >= MinSize && bottom - y >= MinSize ? (x, y, right - x, bottom - y) : null;
    }

    /// The picked region as its own image; the file keeps its own scale.
    public static Pixels Crop(Pixels image, int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > image.Width || y + height > image.Height)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "the area is outside the image");
        }
        var bgra = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
        {
            // Copied row by row because source rows are image.Width·4 bytes apart; row r starts at
            // ((y + r)·image.Width + x)·4.
            Buffer.BlockCopy(image.Bgra, ((y + row) * image.Width + x) * 4, bgra, row * width * 4, width * 4);
        }
        return new Pixels(width, height, bgra);
    }

    /// Every color channel at 60%, fully opaque.
    public static Pixels Dim(Pixels image)
    {
        var dimmed = new byte[image.Bgra.Length];
        for (int i = 0; i < dimmed.Length; i++)
        {
            // Byte 3 of each BGRA pixel is alpha; integer math takes 255 to 153.
            dimmed[i] = (i & 3) == 3 ? (byte)255 : (byte)(image.Bgra[i] * 3 / 5);
        }
        return new Pixels(image.Width, image.Height, dimmed);
    }
}
