using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Serialization;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// One copy the clipboard watcher read: the clipboard's sequence number, the app in front, and
/// one of dropped files, text, a PNG, or a bitmap (Image). History hands a bitmap out as a PNG,
/// so Image never reaches the JSON.
/// </summary>
public sealed record ClipboardRead(
    uint Sequence,
    FrontApp? App,
    IReadOnlyList<string>? Files,
    string? Text,
    byte[]? Png,
    [property: JsonIgnore] Pixels? Image);

/// <summary>
/// The clipboard's recent copies, kept from the moment the shell starts. The asker takes what
/// came after the last sequence it saw; what it has seen is let go, and at most MaxEntries are
/// ever held.
/// </summary>
public sealed class ClipboardHistory
{
    public const int MaxEntries = 50;

    private readonly TagLog log;
    private readonly object gate = new();
    private readonly List<ClipboardRead> entries = new();

    public ClipboardHistory(IClipboardWatcher watcher, TagLog log)
    {
        this.log = log;
        watcher.Watch(Copied);
    }

    private void Copied(ClipboardRead read)
    {
        if (read.Image is { } image)
            read = read with { Png = read.Png ?? Png.Encode(image, alpha: false), Image = null };
        lock (gate)
        {
            entries.Add(read);
            if (entries.Count > MaxEntries) entries.RemoveAt(0);
        }
        // The log takes the kind of copy, never its content.
        log.Info("clipboard copied", new Dictionary<string, object?>
        {
            ["kind"] = read.Files is not null ? "files" : read.Text is not null ? "text" : "image",
            ["app"] = read.App?.BundleId
        });
    }

    public IReadOnlyList<ClipboardRead> Take(long after)
    {
        lock (gate)
        {
            entries.RemoveAll(e => e.Sequence <= after);
            return entries.ToList();
        }
    }

    /// <summary>
    /// The paths in a CF_HDROP block: a DROPFILES header whose first field is the offset of the
    /// list and whose fifth says the names are UTF-16; each name ends in a zero, and an empty
    /// name ends the list.
    /// </summary>
    public static IReadOnlyList<string> DropFiles(byte[] drop)
    {
        var paths = new List<string>();
        if (drop.Length < 20) return paths;
        var at = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(drop), (uint)drop.Length);
        var wide = BinaryPrimitives.ReadUInt32LittleEndian(drop.AsSpan(16)) != 0;
        var unit = wide ? 2 : 1;
        while (at + unit <= drop.Length)
        {
            var end = at;
            while (end + unit <= drop.Length && (drop[end] != 0 || (wide && drop[end + 1] != 0))) end += unit;
            if (end == at) break;
            paths.Add(wide ? Encoding.Unicode.GetString(drop, at, end - at) : Encoding.Default.GetString(drop, at, end - at));
            at = end + unit;
        }
        return paths;
    }

    /// <summary>
    /// A CF_DIB block as pixels, opaque: 24 or 32 bits a pixel, uncompressed or with the usual
    /// BGR masks, rows bottom-up unless the height is negative. Anything else is null.
    /// </summary>
    public static Pixels? Dib(byte[] dib)
    {
        if (dib.Length < 40) return null;
        var span = dib.AsSpan();
        var header = (int)BinaryPrimitives.ReadUInt32LittleEndian(span);
        var width = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(span[14..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
        if (header < 40 || width <= 0 || height == 0 || bits is not (24 or 32)) return null;
        var offset = header;
        if (compression == 3)
        {
            // BI_BITFIELDS: the masks sit at byte 40, after a plain header or inside a longer
            // one. Only plain BGR order is read.
            const int masks = 40;
            if (bits != 32) return null;
            if (dib.Length < masks + 12
                || BinaryPrimitives.ReadUInt32LittleEndian(span[masks..]) != 0x00FF0000
                || BinaryPrimitives.ReadUInt32LittleEndian(span[(masks + 4)..]) != 0x0000FF00
                || BinaryPrimitives.ReadUInt32LittleEndian(span[(masks + 8)..]) != 0x000000FF) return null;
            if (header == 40) offset += 12;
        }
        else if (compression != 0) return null;

        var rows = Math.Abs(height);
        var stride = (width * bits + 31) / 32 * 4;
        if ((long)stride * rows > dib.Length - offset) return null;
        var bgra = new byte[width * rows * 4];
        var step = bits / 8;
        for (var y = 0; y < rows; y++)
        {
            // A positive height stores the bottom row first.
            var from = offset + (height > 0 ? rows - 1 - y : y) * stride;
            var to = y * width * 4;
            for (var x = 0; x < width; x++, from += step, to += 4)
            {
                bgra[to] = dib[from];
                bgra[to + 1] = dib[from + 1];
                bgra[to + 2] = dib[from + 2];
                bgra[to + 3] = 255;
            }
        }
        return new Pixels(width, rows, bgra);
    }
}
