using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>The system clipboard — text, files, and images — plus the history hold: while it is held
/// the clipboard monitor must not record what gets written. <see cref="HoldHistory"/>/<see cref="HistoryHeld"/>
/// are shell-wide (one clipboard).</summary>
internal sealed class ShellClipboard
{
    private nint owner;
    public const uint CfDib = 8;
    public const uint CfUnicodeText = 13;
    public const uint CfHdrop = 15;
    private readonly object historyGate = new();
    private int historyHolds;
    private DateTime historyHeldUntil;
    private static readonly TimeSpan HistoryHoldTail = TimeSpan.FromSeconds(1);

    public ShellClipboard(nint owner)
    {
        this.owner = owner; // clipboard sessions are opened on this window
    }

    /// <summary>Hold the clipboard monitor's history recording while the returned scope is alive.
    /// Nested holds stack; releasing the last one keeps the hold for a short tail that covers
    /// writes landing just after the scope ends.</summary>
    public IDisposable HoldHistory()
    {
        lock (historyGate) historyHolds++;
        return new HistoryHold(this);
    }

    public bool HistoryHeld
    {
        // The check is made under the lock so the count and the DateTime are read together with
        // the writes in Dispose.
        get { lock (historyGate) return historyHolds > 0 || DateTime.UtcNow < historyHeldUntil; }
    }

    // OpenClipboard retry loop; a busy clipboard → ShellException.
    private void Open()
    {
        // 10 attempts with a 20 ms sleep each give up after about 200 ms.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (NativeMethods.OpenClipboard(owner)) return;
            Thread.Sleep(20);
        }
        throw new Core.App.ShellException("the clipboard is busy");
    }

    private static void Set(uint format, byte[] data)
    {
        // GMEM_MOVEABLE allocation, lock, copy; out of memory or SetClipboardData failure → ShellException.
        var handle = NativeMethods.GlobalAlloc(2, (nuint)data.Length);
        if (handle == 0) throw new Core.App.ShellException("out of memory");
        var pointer = NativeMethods.GlobalLock(handle);
        if (pointer == 0) { NativeMethods.GlobalFree(handle); throw new Core.App.ShellException("out of memory"); }
        Marshal.Copy(data, 0, pointer, data.Length);
        // The block is unlocked before it is handed to the clipboard.
        NativeMethods.GlobalUnlock(handle);
        // Once SetClipboardData succeeds the system owns the handle and it must not be freed; only
        // on failure does it remain ours to free.
        if (NativeMethods.SetClipboardData(format, handle) == 0)
        {
            NativeMethods.GlobalFree(handle);
            throw new Core.App.ShellException("SetClipboardData failed");
        }
    }

    // Format encoding lives in Core.Native.ClipboardFormats; the clipboard session and Win32 calls stay here.
    public void WriteText(string text, string html = null, string rtf = null)
    {
        Open();
        try
        {
            NativeMethods.EmptyClipboard();
            SetText(text, html, rtf);
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // Shared by WriteText and WriteTemporaryText (the clipboard is already open).
    private static void SetText(string text, string html, string rtf)
    {
        // Plain text is written when it is non-empty, or when it is the only format given. With
        // empty text plus HTML or RTF, no CF_UNICODETEXT is set.
        if (text.Length > 0 || (html is null && rtf is null))
            Set(CfUnicodeText, Core.Native.ClipboardFormats.UnicodeText(text));
        if (html is not null)
        {
            var format = NativeMethods.RegisterClipboardFormatW("HTML Format");
            if (format != 0) Set(format, Core.Native.ClipboardFormats.Html(html));
        }
        if (rtf is not null)
        {
            var format = NativeMethods.RegisterClipboardFormatW("Rich Text Format");
            if (format != 0) Set(format, Core.Native.ClipboardFormats.Rtf(rtf));
        }
    }

    // Transient text: clipboard monitors are told not to record it.
    public void WriteTemporaryText(string text, string html = null, string rtf = null)
    {
        Open();
        try
        {
            NativeMethods.EmptyClipboard();
            SetText(text, html, rtf);
            var exclude = NativeMethods.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
            // The marker is optional; if it fails, the text already set still stands.
            if (exclude != 0) try { Set(exclude, new byte[4]); } catch (Core.App.ShellException) { }
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // Whether the clipboard holds an object copy that ClipboardFormats recognises.
    public bool HoldsObject()
    {
        return Core.Native.ClipboardFormats.ObjectCopy(
            format => NativeMethods.IsClipboardFormatAvailable(format),
            name => { var f = NativeMethods.RegisterClipboardFormatW(name); return f != 0 && NativeMethods.IsClipboardFormatAvailable(f); });
    }

    public string ReadText()
    {
        // Checking availability first avoids waiting through Open's retry loop when there is no
        // text to read.
        if (!NativeMethods.IsClipboardFormatAvailable(CfUnicodeText)) return "";
        try { Open(); } catch (Core.App.ShellException) { return ""; } // clipboard busy → empty
        try
        {
            var handle = NativeMethods.GetClipboardData(CfUnicodeText);
            if (handle == 0) return "";
            var pointer = NativeMethods.GlobalLock(handle);
            if (pointer == 0) return "";
            // The string ends at the first null character in the block.
            try { return Marshal.PtrToStringUni(pointer) ?? ""; }
            finally { NativeMethods.GlobalUnlock(handle); }
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // The HTML Format/Rich Text Format beside the text.
    public Core.Native.ClipboardRichText ReadFormats()
    {
        // Each Read, and ReadText, opens and closes the clipboard on its own session.
        var html = Read(NativeMethods.RegisterClipboardFormatW("HTML Format"));
        var rtf = Read(NativeMethods.RegisterClipboardFormatW("Rich Text Format"));
        return new Core.Native.ClipboardRichText(
            ReadText(),
            html is not null ? Core.Native.ClipboardFormats.HtmlText(html) : null,
            rtf is not null ? Core.Native.ClipboardFormats.RtfText(rtf) : null);
    }

    private byte[] Read(uint format)
    {
        if (format == 0 || !NativeMethods.IsClipboardFormatAvailable(format)) return null;
        try { Open(); } catch (Core.App.ShellException) { return null; }
        try
        {
            var handle = NativeMethods.GetClipboardData(format);
            // GlobalSize can report more than the data written, and it is clamped to int.MaxValue
            // because a byte array is indexed by int. A zero size skips the lock and yields null.
            var size = handle != 0 ? (int)Math.Min(GlobalSize(handle), int.MaxValue) : 0;
            var pointer = size > 0 ? NativeMethods.GlobalLock(handle) : 0;
            if (pointer == 0) return null;
            try
            {
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            }
            finally { NativeMethods.GlobalUnlock(handle); }
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // CF_HDROP: the DROPFILES encoding is Core.Native.ClipboardFormats.DropFiles.
    public void WriteFiles(IEnumerable<string> paths)
    {
        Open();
        try
        {
            NativeMethods.EmptyClipboard();
            Set(CfHdrop, Core.Native.ClipboardFormats.DropFiles(paths));
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // Decoded on the thread pool into CF_DIB plus a "PNG" format; decode failures that aren't
    // ShellException become ShellException("cannot decode the image: " + message).
    public void WriteImage(byte[] encoded)
    {
        (byte[] dib, byte[] png) decoded;
        // Decode runs on the thread pool so its awaits don't try to resume on the caller's
        // synchronization context, which the blocking GetResult would be holding. GetResult
        // rethrows the original exception rather than an AggregateException, so the filter below
        // sees the real type.
        try { decoded = Task.Run(() => Decode(encoded)).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is not Core.App.ShellException)
        {
            throw new Core.App.ShellException($"cannot decode the image: {ex.Message}");
        }
        // The image is decoded before the clipboard is opened, so the clipboard is not held open
        // during decoding.
        Open();
        try
        {
            NativeMethods.EmptyClipboard();
            Set(CfDib, decoded.dib);
            var png = NativeMethods.RegisterClipboardFormatW("PNG");
            // A CF_DIB failure propagates after the clipboard has been emptied. Losing only the
            // PNG is tolerated.
            if (png != 0) try { Set(png, decoded.png); } catch (Core.App.ShellException) { }
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // Returns null if the clipboard is busy or the size cap is exceeded; formats we can't recreate from memory are skipped.
    public ClipboardSnapshot Hold(long maxBytes)
    {
        try { Open(); } catch (Core.App.ShellException) { return null; }
        try
        {
            var formats = new List<(uint format, byte[] data)>();
            long total = 0;
            // Passing 0 starts the enumeration; a return of 0 ends it.
            for (var format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
            {
                if (!Holdable(format)) continue;
                var handle = NativeMethods.GetClipboardData(format);
                if (handle == 0) continue;
                var size = (long)GlobalSize(handle);
                // The size is added before copying, so the format that crosses the cap is never
                // allocated. For example, with maxBytes 1000 and formats of 600 and 500 bytes, the
                // total reaches 1100 and the whole snapshot is dropped, not cut short. A format
                // whose lock fails below still counts toward the total.
                total += size;
                if (total > maxBytes) return null;
                var pointer = NativeMethods.GlobalLock(handle);
                if (pointer == 0) continue;
                try
                {
                    var data = new byte[size];
                    Marshal.Copy(pointer, data, 0, data.Length);
                    formats.Add((format, data));
                }
                finally { NativeMethods.GlobalUnlock(handle); }
            }
            return new ClipboardSnapshot(this, formats);
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    /// <summary>
    /// Any format not listed is treated as a global memory block that GlobalSize and GlobalLock can
    /// copy.
    /// </summary>
    private static bool Holdable(uint format)
        => format switch
        {
            // handles bound to the applications that produced them — they cannot be recreated from memory
            2 or 3 or 9 or 14 or 128 or 130 or 131 or 142 or (>= 0x0200 and <= 0x03FF) => false,
            _ => true,
        };

    [DllImport("user32.dll")] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint mem);

    // BGRA8 premultiplied pixels build the DIB and are re-encoded as PNG at 96 dpi.
    private static async Task<(byte[] dib, byte[] png)> Decode(byte[] encoded)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(encoded.AsBuffer());
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var data = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            new Windows.Graphics.Imaging.BitmapTransform(),
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        var pixels = data.DetachPixelData();
        int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
        var dib = Core.Native.ClipboardFormats.Dib(width, height, pixels);

        using var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output);
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        var png = new byte[output.Size];
        using var reader = new Windows.Storage.Streams.DataReader(output.GetInputStreamAt(0));
        await reader.LoadAsync((uint)png.Length);
        reader.ReadBytes(png);
        return (dib, png);
    }

    /// <summary>The scope returned by <see cref="HoldHistory"/>: releases its hold once on Dispose
    /// and extends the hold by the tail.</summary>
    private sealed class HistoryHold : IDisposable
    {
        private readonly ShellClipboard clipboard;
        private int released;
        public HistoryHold(ShellClipboard clipboard) { this.clipboard = clipboard; }
        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op; without it a repeated Dispose would drive
            // historyHolds below zero and HistoryHeld would read false while other scopes are
            // still alive.
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            lock (clipboard.historyGate)
            {
                clipboard.historyHolds--;
                // Every release sets the tail, even when other holds remain. The tail only matters
                // once the count reaches zero; for a release at time t, HistoryHeld stays true
                // until t + 1 s.
                clipboard.historyHeldUntil = DateTime.UtcNow + HistoryHoldTail;
            }
        }
    }

    /// <summary>The clipboard formats copied out by <see cref="Hold"/>; <see cref="Restore"/> writes
    /// them back and marks the write so monitors don't record it.</summary>
    public sealed class ClipboardSnapshot : Core.Native.IClipboardSnapshot
    {
        private readonly ShellClipboard clipboard;
        private readonly List<(uint format, byte[] data)> formats;

        public ClipboardSnapshot(ShellClipboard clipboard, List<(uint format, byte[] data)> formats)
        {
            this.clipboard = clipboard;
            this.formats = formats;
        }

        public void Restore()
        {
            // If the clipboard is busy, the restore is skipped silently.
            try { clipboard.Open(); } catch (Core.App.ShellException) { return; }
            try
            {
                NativeMethods.EmptyClipboard();
                foreach (var (format, data) in formats)
                {
                    // A format that fails is dropped so the remaining formats are still restored.
                    try { Set(format, data); } catch (Core.App.ShellException) { }
                }
                var exclude = NativeMethods.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
                if (exclude != 0) try { Set(exclude, new byte[4]); } catch (Core.App.ShellException) { }
            }
            finally { NativeMethods.CloseClipboard(); }
        }
    }
}
