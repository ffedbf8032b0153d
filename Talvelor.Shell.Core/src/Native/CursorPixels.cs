namespace Talvelor.Shell.Core.Native;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;

/// Unpremultiply from two backgrounds: composited over black a pixel is
/// `a·c`, over white `a·c + 255(1−a)`, so
/// `a = 255 − clamp(maxChannel(white − black), 0, 255)` and
/// `c = min(255, black · 255 / a)`.
public static class CursorPixels
{
    public static Pixels FromBackgrounds(int width, int height, byte[] onBlack, byte[] onWhite)
    {
        // Only bytes 0–2 of each input pixel are read; both inputs must hold at least
        // width·height·4 bytes.
        var bgra = new byte[width * height * 4];
        for (int i = 0; i < bgra.Length; i += 4)
        {
            int blackB = onBlack[i], blackG = onBlack[i + 1], blackR = onBlack[i + 2];
            byte whiteB = onWhite[i], whiteG = onWhite[i + 1], whiteR = onWhite[i + 2];
            // Example: a channel of 64 over black and 191 over white gives delta 127, alpha 128,
            // color 64·255/128 = 127.
            int delta = Math.Max(whiteB - blackB, Math.Max(whiteG - blackG, whiteR - blackR));
            // Darker over white than over black in every channel is taken as opaque; its color
            // bytes stay zero.
            if (delta < 0) { bgra[i + 3] = 255; continue; }
            int alpha = 255 - Math.Min(255, delta);
            // Alpha 0 leaves all four bytes zero and avoids dividing by zero.
            if (alpha == 0) { continue; }
            bgra[i] = (byte)Math.Min(255, blackB * 255 / alpha);
            bgra[i + 1] = (byte)Math.Min(255, blackG * 255 / alpha);
            bgra[i + 2] = (byte)Math.Min(255, blackR * 255 / alpha);
            bgra[i + 3] = (byte)alpha;
        }
        return new Pixels(width, height, bgra);
    }

    /// Under 48 KB the image inlines as base64; over it the data is left empty.
    public static CursorShape Shape(Pixels image, int hotX, int hotY)
    {
        var key = new List<byte>(image.Bgra);
        key.AddRange(BitConverter.GetBytes(hotX));
        key.AddRange(BitConverter.GetBytes(hotY));
        // Height isn't added, but with the width and the pixel count it is fixed.
        key.AddRange(BitConverter.GetBytes(image.Width));
        // Every pixel goes into the key, so same-sized cursors with different
        // art get different ids.
        var id = Convert.ToHexString(SHA256.HashData(key.ToArray()), 0, 8).ToLowerInvariant();
        var png = Png.Encode(image, alpha: true);
        // The limit is 49,152 bytes, exclusive.
        var data = png.Length < RemoteCursor.MaxPngBytes ? Convert.ToBase64String(png) : "";
        return new CursorShape(id, data, hotX, hotY, image.Width, image.Height);
    }
}
