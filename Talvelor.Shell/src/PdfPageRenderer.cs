/*
 * Renders the requested PDF pages to image files through the Windows PDF API. Write blocks on
 * Draw, which opens the document once and hands each requested page to DrawPage in order. The
 * returned array lines up with the requested pages. Each slot holds the file's path, or an empty
 * string when the page is out of range, scales to zero width or fails to render. A cancelled step
 * surfaces as a "timeout" ShellException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Windows.Data.Pdf;

namespace Talvelor.Shell;

internal sealed class PdfPageRenderer : IPdfPages
{
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(60);

    public string[] Write(string path, IReadOnlyList<PdfPageSpec> pages, string dir)
    {
        try
        {
            // Draw runs on the thread pool while the caller blocks for its result, so a cancelled
            // load or page render arrives here as OperationCanceledException.
            return Task.Run(() => Draw(path, pages, dir))
                       .GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            throw new ShellException("timeout");
        }
    }

    private static async Task<string[]> Draw(
        string path, IReadOnlyList<PdfPageSpec> pages, string dir)
    {
        PdfDocument pdf;
        try
        {
            // This limit covers only getting the file and loading the document; each page gets its
            // own token in DrawPage.
            using var cancel = new CancellationTokenSource(MaxTime);
            var file = await Windows.Storage.StorageFile
                .GetFileFromPathAsync(path).AsTask(cancel.Token);
            pdf = await PdfDocument.LoadFromFileAsync(file).AsTask(cancel.Token);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or FileNotFoundException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ShellException("Windows can't open this PDF");
        }

        Directory.CreateDirectory(dir);
        var paths = new string[pages.Count];
        // Pages are drawn one after another, so a run of n pages can take up to n times MaxTime on
        // top of the load.
        for (var i = 0; i < pages.Count; i++)
            paths[i] = pages[i].Index < pdf.PageCount
                ? await DrawPage(pdf, pages[i], dir) : "";
        return paths;
    }

    private static async Task<string> DrawPage(
        PdfDocument pdf, PdfPageSpec spec, string dir)
    {
        using var cancel = new CancellationTokenSource(MaxTime);
        try
        {
            using var page = pdf.GetPage((uint)spec.Index);
            (uint w, uint h) =
                PdfPages.Scale(page.Size.Width, page.Size.Height, spec.Size);
            // A zero width from Scale means no image is written for this page.
            if (w == 0) return "";

            using var rendered = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // Pages are rendered onto opaque white rather than a transparent background.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = w,
                DestinationHeight = h,
                BackgroundColor = new Windows.UI.Color
                {
                    A = 0xFF, R = 0xFF, G = 0xFF, B = 0xFF,
                },
            };
            await page.RenderToStreamAsync(rendered, options).AsTask(cancel.Token);

            var bytes = new byte[rendered.Size];
            using (var reader = new Windows.Storage.Streams.DataReader(
                rendered.GetInputStreamAt(0)))
            {
                await reader.LoadAsync((uint)bytes.Length).AsTask(cancel.Token);
                reader.ReadBytes(bytes);
            }

            var output = PdfPages.FileFor(dir, spec.Index);
            // Writing a ".tmp" file and then moving it over the output leaves no half-written
            // image at the final path.
            var temp = output + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, cancel.Token);
            File.Move(temp, output, overwrite: true);
            return output;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or ArgumentException)
        {
            // A render failure empties only this page's slot, and the remaining pages still go
            // ahead.
            return "";
        }
    }
}
