/*
 * Renders chosen PDF pages to image files in a directory with the Windows PDF engine. Write blocks
 * on the async Draw and turns a cancellation into a "timeout" ShellException. Draw loads the
 * document once, then renders the requested pages one after another through DrawPage. It returns
 * an array that lines up with the page specs, holding "" for any page it could not draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell
{
    /// <summary>
    /// Pages drawn by the Windows PDF engine. Every WinRT wait is bounded by
    /// <see cref="MaxTime"/>.
    /// </summary>
    internal sealed class PdfPageRenderer : IPdfPages
    {
        static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(60);

        public string[] Write(string path, IReadOnlyList<PdfPageSpec> pages, string dir)
        {
            // Blocks the caller until every page is done; when MaxTime runs out in any await, the
            // OperationCanceledException that follows ends up here.
            try { return Task.Run(() => Draw(path, pages, dir)).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { throw new ShellException("timeout"); }
        }

        static async global::System.Threading.Tasks.Task<string[]> Draw(string path, IReadOnlyList<PdfPageSpec> pages, string dir)
        {
            global::Windows.Data.Pdf.PdfDocument pdf;
            try
            {
                // One token covers both the file lookup and the load, so together they get
                // MaxTime, not each of them.
                using var cancel = new CancellationTokenSource(MaxTime);
                pdf = await global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(await global::Windows.Storage.StorageFile
                    .GetFileFromPathAsync(path).AsTask(cancel.Token)).AsTask(cancel.Token);
            }
            catch (Exception error) when (error is COMException or FileNotFoundException or UnauthorizedAccessException or ArgumentException)
            { throw new ShellException("Windows can't open this PDF"); }
            Directory.CreateDirectory(dir);
            var paths = new string[pages.Count];
            for (var i = 0; i < pages.Count; i++)
                paths[i] = pages[i].Index < pdf.PageCount ? await DrawPage(pdf, pages[i], dir) : "";
            return paths;
        }

        static async global::System.Threading.Tasks.Task<string> DrawPage(global::Windows.Data.Pdf.PdfDocument pdf, PdfPageSpec spec, string dir)
        {
            // Each page gets a fresh token, so many pages together can take longer than MaxTime.
            using var cancel = new CancellationTokenSource(MaxTime);
            // COM and argument errors mark only this page as "", but a timeout is not caught here
            // and ends the whole Write.
            try
            {
                using var page = pdf.GetPage((uint)spec.Index);
                var (width, height) = PdfPages.Scale(page.Size.Width, page.Size.Height, spec.Size);
                // A zero width from Scale means the page is skipped without rendering.
                if (width == 0) return "";
                using var rendered = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                var options = new global::Windows.Data.Pdf.PdfPageRenderOptions
                {
                    DestinationWidth = width, DestinationHeight = height,
                    // an opaque page with a transparent background renders black
                    BackgroundColor = new global::Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 }
                };
                await page.RenderToStreamAsync(rendered, options).AsTask(cancel.Token);
                var bytes = new byte[rendered.Size];
                using (var reader = new global::Windows.Storage.Streams.DataReader(rendered.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)bytes.Length).AsTask(cancel.Token);
                    reader.ReadBytes(bytes);
                }
                // the final path appears only when the file is whole
                var output = PdfPages.FileFor(dir, spec.Index);
                var temp = output + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes, cancel.Token);
                // Overwriting replaces an earlier render of the same page index in this directory.
                File.Move(temp, output, true);
                return output;
            }
            catch (Exception error) when (error is COMException or ArgumentException) { return ""; }
        }
    }
}
