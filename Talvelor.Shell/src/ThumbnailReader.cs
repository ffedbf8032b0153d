/*
 * Produces a PNG thumbnail for a file at a requested size and writes it to an output path. Write
 * runs Draw on a pool thread under a fifteen-second cancellation token that every awaited step
 * shares. Draw renders the first page of a .pdf itself and otherwise asks the system thumbnail
 * provider. Both routes end in Encode, which scales the image to fit and encodes it as PNG. A
 * timeout surfaces as a ShellException, while unreadable files, empty PDFs and icon-only
 * thumbnails give false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Talvelor.Shell;

/// <summary>
/// The boundary for files the shell cannot read itself: pdf, and whatever the
/// registered handler produces. Drawing goes through the WinRT PDF engine and
/// the system's thumbnail provider on a pool thread, bounded by a timeout.
/// </summary>
internal sealed class ThumbnailReader : IThumbnails
{
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(15);

    public bool Write(string path, int size, string output)
    {
        using var cancel = new CancellationTokenSource(MaxTime);
        byte[] png;
        // Cancellation is rethrown as a ShellException rather than returned as false, so a caller
        // can tell a timeout from a file that simply has no thumbnail.
        try
        {
            // off the caller's thread: rasterising can take a second
            png = Task.Run(() => Draw(path, size, cancel.Token)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { throw new ShellException("timeout"); }
        catch (Exception ex) when (ex is COMException or FileNotFoundException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
        if (png is null) return false;
        // Writing to a sibling .tmp and then moving it over output replaces the output path with a
        // finished file instead of writing into it in place.
        var tmp = output + ".tmp";
        File.WriteAllBytes(tmp, png);
        File.Move(tmp, output, overwrite: true);
        return true;
    }

    private static async Task<byte[]?> Draw(string path, int size, CancellationToken cancel)
    {
        var file = await StorageFile.GetFileFromPathAsync(path).AsTask(cancel);
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var document = await PdfDocument.LoadFromFileAsync(file).AsTask(cancel);
            // A PDF with no pages yields null, which Write reports as false.
            if (document.PageCount == 0) return null;
            using var page = document.GetPage(0);
            var (width, height) = Thumbnails.Fit(page.Size.Width, page.Size.Height, size);
            using var rendered = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
            {
                DestinationWidth = width,
                DestinationHeight = height,
            }).AsTask(cancel);
            return await Encode(rendered, size, cancel);
        }

        using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)size,
                ThumbnailOptions.ResizeThumbnail)
            .AsTask(cancel);
        // An icon rather than an image is only a generic placeholder at
        // thumbnail size, so it is no thumbnail at all.
        if (thumbnail is null || thumbnail.Type != ThumbnailType.Image) return null;
        return await Encode(thumbnail, size, cancel);
    }

    private static async Task<byte[]?> Encode(IRandomAccessStream image, int size,
        CancellationToken cancel)
    {
        // The rendered stream was just written to, so it is rewound before the decoder reads it.
        image.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(image).AsTask(cancel);
        var (width, height) = Thumbnails.Fit(decoder.PixelWidth, decoder.PixelHeight, size);
        // A zero fitted width is treated as nothing to draw.
        if (width == 0) return null;
        var transform = new BitmapTransform
        {
            ScaledWidth = width,
            ScaledHeight = height,
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        // The transform scales to the fitted size, so the detached buffer holds width × height
        // BGRA pixels, matching what Pixels is given. EXIF orientation and colour management are
        // skipped.
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage)
            .AsTask(cancel);
        return Png.Encode(new Pixels((int)width, (int)height, pixels.DetachPixelData()), alpha: true);
    }
}
