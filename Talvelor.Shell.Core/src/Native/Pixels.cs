using System.Buffers.Binary;
using System.IO.Compression;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// An image as BGRA bytes, four a pixel, rows top-down and packed Width·4 bytes apart. Whether
/// the colour is premultiplied is the maker's word; the buffer is shared, not copied.
/// </summary>
public sealed class Pixels
{
    public Pixels(int width, int height, byte[] bgra)
    {
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }

    /// <summary>Channel c (0 blue, 1 green, 2 red, 3 alpha) of the pixel at x, y.</summary>
    public byte this[int x, int y, int c] => Bgra[(y * Width + x) * 4 + c];
}

/// <summary>
/// PNG files from pixels: 8 bits a channel, no filtering, one zlib stream. With alpha the file
/// is RGBA and keeps the alpha bytes as they are; without it the file is RGB and alpha is dropped.
/// </summary>
public static class Png
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static byte[] Encode(Pixels image, bool alpha)
    {
        var channels = alpha ? 4 : 3;
        var row = image.Width * channels;
        // Each row starts with its filter byte, 0 for none.
        var raw = new byte[(row + 1) * image.Height];
        for (var y = 0; y < image.Height; y++)
        {
            var o = y * (row + 1) + 1;
            var from = y * image.Width * 4;
            for (var x = 0; x < image.Width; x++, from += 4, o += channels)
            {
                raw[o] = image.Bgra[from + 2];
                raw[o + 1] = image.Bgra[from + 1];
                raw[o + 2] = image.Bgra[from];
                if (alpha) raw[o + 3] = image.Bgra[from + 3];
            }
        }

        byte[] packed;
        using (var buffer = new MemoryStream())
        {
            using (var zlib = new ZLibStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
                zlib.Write(raw);
            packed = buffer.ToArray();
        }

        // IHDR: width, height, bit depth 8, colour type 6 (RGBA) or 2 (RGB), then deflate, no
        // filter method choice and no interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0), image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8;
        header[9] = (byte)(alpha ? 6 : 2);

        using var file = new MemoryStream();
        file.Write(Signature);
        Chunk(file, "IHDR", header);
        Chunk(file, "IDAT", packed);
        Chunk(file, "IEND", []);
        return file.ToArray();
    }

    // Writes the length, type, data, then the CRC of type and data.
    private static void Chunk(Stream file, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        file.Write(number);
        var typed = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++) typed[i] = (byte)type[i];
        data.CopyTo(typed, 4);
        file.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc(typed));
        file.Write(number);
    }

    private static readonly uint[] CrcTable = MakeTable();

    private static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc(byte[] bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in bytes) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
