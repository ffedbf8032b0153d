using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core.Native;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Talvelor.Shell;

/// <summary>
/// The Thumbnail service: draws a file's thumbnail, or a PDF's first page,
/// fitted into a size, and publishes it as a PNG file. The work runs off the
/// caller's thread and is cancelled when it takes too long.
/// </summary>
internal sealed class ThumbnailReader : IThumbnails
{
    // Thumbnails may decode over the network or off a spun-down disk, so give
    // them room to be slow. On expiry the call is cancelled, not abandoned.
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns true when the PNG was published and false on a miss. It throws ShellException on
    /// timeout, and any exception type not listed below propagates.
    /// </summary>
    public bool Write(string path, int size, string output)
    {
        // The timer starts here, so the 15 s covers the whole draw, including the file lookup.
        using var cancel = new CancellationTokenSource(MaxTime);
        byte[]? bytes;
        try
        {
            // Task.Run keeps the WinRT continuations off the caller's context, so blocking here
            // cannot wait on itself. GetResult rethrows the original exception rather than an
            // AggregateException, so the catch filters match.
            bytes = Task.Run(() => Draw(path, size, cancel.Token)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Reported as a timeout, not as a miss.
            throw new Core.App.ShellException("timeout");
        }
        catch (Exception e) when (
            e is COMException or FileNotFoundException or UnauthorizedAccessException or ArgumentException)
        {
            // A file that cannot be opened or decoded is a miss, not an error.
            return false;
        }

        // Null covers a PDF with no pages, an icon-only thumbnail and a 0x0 source.
        if (bytes is null)
        {
            return false;
        }

        // Publish whole: write aside, then move over the output, so a reader
        // never sees a partial file.
        var tmp = output + ".tmp";
        // The temporary file sits beside the output, so the move is a rename within one directory
        // that replaces any existing output.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, output, overwrite: true);
        return true;
    }

    /// <summary>
    /// The file's thumbnail as PNG bytes, fitted into <c>size</c>; null when
    /// there is no image to show.
    /// </summary>
    private static async Task<byte[]?> Draw(string path, int size, CancellationToken cancel)
    {
        // Cancellation is seen only at the awaited steps. The synchronous GetPage, Seek and
        // Png.Encode run to completion.
        var file = await StorageFile.GetFileFromPathAsync(path).AsTask(cancel);
        // The extension alone picks the PDF branch, matched case-insensitively, so ".PDF" counts.
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // The first page, rendered locally.
            var pdf = await PdfDocument.LoadFromFileAsync(file).AsTask(cancel);
            if (pdf.PageCount == 0)
            {
                return null;
            }

            using var page = pdf.GetPage(0);
            var (w, h) = Thumbnails.Fit(page.Size.Width, page.Size.Height, size);
            using var rendered = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
            {
                DestinationWidth = w,
                DestinationHeight = h,
            }).AsTask(cancel);
            // The page is rendered already fitted, and Encode fits it again from the decoded pixel
            // size.
            return await Encode(rendered, size, cancel);
        }

        // The provided image is resampled below either way.
        using var thumbnail = await file.GetThumbnailAsync(
            ThumbnailMode.SingleItem, (uint)size, ThumbnailOptions.ResizeThumbnail).AsTask(cancel);

        // Only an image thumbnail counts: an icon is a miss.
        if (thumbnail is null || thumbnail.Type != ThumbnailType.Image)
        {
            return null;
        }

        return await Encode(thumbnail, size, cancel);
    }

    /// <summary>
    /// Stream to PNG, fitted into <c>size</c>.
    /// </summary>
    private static async Task<byte[]?> Encode(IRandomAccessStream image, int size, CancellationToken cancel)
    {
        // After RenderToStreamAsync the stream position is at its end, and the decoder reads from
        // the current position.
        image.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(image).AsTask(cancel);
        var (width, height) = Thumbnails.Fit(decoder.PixelWidth, decoder.PixelHeight, size);
        if (width == 0)
        {
            // A source with no pixels to fit (0x0) would otherwise be handed
            // to Fant resampling as a zero-sized transform, which throws.
            return null;
        }

        var transform = new BitmapTransform
        {
            ScaledWidth = width,
            ScaledHeight = height,
            // Not Linear: a downscale needs an area filter.
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        // Straight alpha keeps the colour channels unmultiplied, as PNG stores them. Pixels are
        // taken as stored, with no EXIF rotation or colour conversion.
        var provider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage).AsTask(cancel);
        // Bgra8 gives four bytes per pixel. For example, 256x192 yields 196,608 bytes.
        return Png.Encode(
            new Pixels((int)width, (int)height, provider.DetachPixelData()), true);
    }
}
