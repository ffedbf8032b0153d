using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvelor.Shell.Core.Native;

public sealed record ClipboardRichText(string? Text, string? Html, string? Rtf);

// Windows clipboard formats: telling an object copy from text, and writing and
// reading the raw payloads
public static class ClipboardFormats
{
    public const string HtmlFormatName = "HTML Format";
    public const string RtfFormatName = "Rich Text Format";

    // standard format ids that mark an object copy: bitmaps, metafiles,
    // dropped files
    public static readonly uint[] ObjectIds = [2, 3, 8, 14, 15, 17];

    // registered format names that mark an object copy
    public static readonly string[] ObjectNames = ["PNG"];

    // a copy that carries rich text is text, whatever else comes along
    public static readonly string[] RichTextNames = [RtfFormatName, HtmlFormatName];

    public static bool ObjectCopy(Func<uint, bool> has, Func<string, bool> hasNamed) =>
        !RichTextNames.Any(hasNamed) && (ObjectIds.Any(has) || ObjectNames.Any(hasNamed));

    /// <summary>
    /// Each path ends in a UTF-16 zero and one more closes the list; with no paths only the header
    /// and that terminator remain.
    /// </summary>
    public static byte[] DropFiles(IEnumerable<string> paths)
    {
        // DROPFILES: the file list starts at byte 20 and is wide
        var header = new byte[20];
        // pFiles: the list sits right after this 20-byte header.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0), 20);
        // fWide marks the names as UTF-16; the drop point and fNC stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 1);
        var bytes = new List<byte>(header);
        foreach (var path in paths)
        {
            bytes.AddRange(Encoding.Unicode.GetBytes(path));
            bytes.AddRange(new byte[] { 0, 0 });
        }
        bytes.AddRange(new byte[] { 0, 0 });
        return [.. bytes];
    }

    // "HTML Format": every number ten digits wide, so the header never
    // changes its own length when the numbers do
    const string HtmlHeader = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

    static readonly Regex StartFragment = new("<!--\\s*StartFragment\\s*-->", RegexOptions.IgnoreCase);
    static readonly Regex EndFragment = new("<!--\\s*EndFragment\\s*-->", RegexOptions.IgnoreCase);
    static readonly Regex BodyOpen = new("<body\\b[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex HtmlOffset = new("^(StartHTML|EndHTML|StartFragment|EndFragment):(-?\\d+)\\s*$", RegexOptions.Multiline);

    public static byte[] UnicodeText(string text) => Encoding.Unicode.GetBytes(text + "\0");

    public static byte[] Html(string html)
    {
        var fragment = html;
        if (!StartFragment.IsMatch(fragment) || !EndFragment.IsMatch((fragment)))
        {
            // an HTML consumer goes by the fragment markers, so markup without
            // them gets them, inside its body where it has one; the offsets
            // below count these very bytes

            var bodyOpen = BodyOpen.Match(html);
            // The closing tag must not come before the end of the opening one, else the whole
            // markup is wrapped.
            var body = bodyOpen.Index + bodyOpen.Length;
            var bodyClose = html.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
            fragment = bodyOpen.Success && bodyClose >= body
                ? html[..body] + "<!--StartFragment-->" + html[body..bodyClose]
                  + "<!--EndFragment-->" + html[bodyClose..]
                : "<html><body>\r\n<!--StartFragment-->" + html + "<!--EndFragment-->\r\n</body></html>";
        }

        var start = StartFragment.Match(fragment);
        // An end marker before the start one still matches; the Max below keeps EndFragment from
        // preceding StartFragment.
        var end = EndFragment.Match(fragment, start.Index + start.Length);
        if (!end.Success)
            end = EndFragment.Match(fragment);

        // The header is ASCII, so characters are bytes; with ten-digit fields it is 105 for any
        // numbers, so offsets can be counted before they are written.
        var header = string.Format(CultureInfo.InvariantCulture, HtmlHeader, 0, 0, 0, 0).Length;
        // Offsets count UTF-8 bytes; StartFragment falls just past its marker, EndFragment at the
        // start of its marker.
        var startFragment = header + Encoding.UTF8.GetByteCount(fragment.AsSpan(0, start.Index + start.Length));
        var endFragment = header + Encoding.UTF8.GetByteCount(
            fragment.AsSpan(0, Math.Max(end.Index, start.Index + start.Length)));

        var payload = Encoding.UTF8.GetBytes(fragment);
        var headerBytes = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, HtmlHeader,
            header, header + payload.Length, startFragment, endFragment));
        return [.. headerBytes, .. payload, 0];
    }

    public static byte[] Rtf(string rtf)
    {
        var payload = Encoding.UTF8.GetBytes(rtf);
        return [.. payload, 0];
    }

    public static string? HtmlText(byte[] data)
    {
        // Nothing after the first zero byte counts, and offsets are looked for only in the first
        // 512 bytes.
        var end = Array.IndexOf(data, (byte)0);
        var length = end < 0 ? data.Length : end;
        var text = Encoding.ASCII.GetString(data, 0, Math.Min(length, 512));
        var offsets = HtmlOffset.Matches(text)
            .ToDictionary(match => match.Groups[1].Value, match =>
                int.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture, out var n) ? n : -1);
        int At(string key) => offsets.GetValueOrDefault(key, -1);

        // the whole document where the writer gave its range, else the fragment
        var start = At("StartHTML") >= 0 ? At("StartHTML") : At("StartFragment");
        var rangeEnd = At("StartHTML") >= 0 ? At("EndHTML") : At("EndFragment");
        // Offsets are UTF-8 byte positions. A start past the data gives null; an end absent,
        // before start or past the data becomes the data's end.
        if (start < 0 || start > length)
            return null;
        if (rangeEnd < start || rangeEnd > length)
            rangeEnd = length;
        return Encoding.UTF8.GetString(data, start, rangeEnd - start);
    }

    public static string RtfText(byte[] data)
    {
        var end = Array.IndexOf(data, (byte)0);
        return Encoding.UTF8.GetString(data, 0, end < 0 ? data.Length : end);
    }

    const int BytesPerPixel = 4;
    const int dibHeaderSize = 40;

    // CF_DIB from BGRA rows: a 40-byte BITMAPINFOHEADER, 32 bits per pixel,
    // rows bottom-up; the alpha channel rides along as the 32-bit format
    // defines it
    public static byte[] Dib(int width, int height, ReadOnlySpan<byte> bgra)
    {
        if (width <= 0 || height <= 0 || bgra.Length < BytesPerPixel * width * height)
            throw new ArgumentException("the pixels do not fill the image");

        var rowLength = BytesPerPixel * width;
        var bytes = new byte[dibHeaderSize + rowLength * height];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span[..], dibHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], width);

        // A positive height means rows bottom-up; compression at byte 16 stays zero, uncompressed.
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], height);
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[14..], 32);
        // At 32 bits every row is a multiple of 4 bytes, so rows need no padding.
        BinaryPrimitives.WriteUInt32LittleEndian(span[20..], (uint)(rowLength * height));

        for (var y = 0; y < height; y++)
        {
            var source = bgra.Slice(rowLength * y, rowLength);
            var target = span[(dibHeaderSize + rowLength * (height - 1 - y))..];
            source.CopyTo(target);
        }

        return bytes;
    }
}
