using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Talvelor.Shell;

/// <summary>
/// Copies out whatever got held, right at the moment it lands: every
/// StorageItems format plus web links and text. Copies are capped at 25MB.
/// </summary>
internal static class DropReader
{
    /// <summary>
    /// The formats Island reads, used to tell content we can take from
    /// content we can't (rich text and such).
    /// </summary>
    public static bool Takes(DataPackageView data)
        => data.Contains(StandardDataFormats.StorageItems) ||
           data.Contains(StandardDataFormats.WebLink) ||
           data.Contains(StandardDataFormats.Text);

    /// <summary>
    /// Reads the hold into whichever slots of the payload it has them. The
    /// link and text sit beside the files rather than inside an envelope,
    /// so a payload from an older shell is still all files.
    /// </summary>
    public static async Task<(List<IslandDroppedFile> Files, string Link, string Text)> Read(DataPackageView data, TagLog log, string what)
    {
        var files = new List<IslandDroppedFile>();
        var link = "";
        var text = "";
        try
        {
            if (data.Contains(StandardDataFormats.StorageItems))
            {
                foreach (var item in await data.GetStorageItemsAsync())
                {
                    var dropped = await Dropped(item, log, what);
                    if (dropped is not null)
                    {
                        files.Add(dropped);
                    }
                }
            }
            if (data.Contains(StandardDataFormats.WebLink))
            {
                link = (await data.GetWebLinkAsync()).AbsoluteUri;
            }
            if (data.Contains(StandardDataFormats.Text))
            {
                text = await data.GetTextAsync();
            }
        }
        catch (Exception error)
        {
            log.Warn($"{what} drop not read", new Dictionary<string, object?> { ["error"] = error.Message });
        }
        return (files, link, text);
    }

    /// <summary>
    /// A paste lands wherever the keyboard is, which needn't be over the
    /// island, so unlike a drop it carries nothing to aim anything at.
    /// This is the same copy-out for clipboards and shortcut menus.
    /// </summary>
    public static bool PasteHolds(DataPackageView data)
        => data.Contains(StandardDataFormats.StorageItems) ||
           data.Contains(StandardDataFormats.Bitmap);

    public static async Task<List<IslandDroppedFile>> ReadPaste(DataPackageView data, TagLog log, string what)
    {
        var files = new List<IslandDroppedFile>();
        var hasFiles = data.Contains(StandardDataFormats.StorageItems);
        try
        {
            if (hasFiles)
            {
                foreach (var item in await data.GetStorageItemsAsync())
                {
                    var dropped = await Dropped(item, log, what);
                    if (dropped is not null)
                    {
                        files.Add(dropped);
                    }
                }
            }
            else
            {
                var pasted = await PastedImage(await data.GetBitmapAsync(), log, what);
                if (pasted is not null)
                {
                    files.Add(pasted);
                }
            }
        }
        catch (Exception error)
        {
            log.Warn($"{what} paste not read", new Dictionary<string, object?> { ["error"] = error.Message });
        }
        log.Info($"{what} paste", new Dictionary<string, object?> { ["files"] = files.Count, ["picture"] = !hasFiles });
        return files;
    }
    /// <summary>
    /// The bitmap side of a paste: every app hands a screenshot over under a
    /// different file name, if it hands a file at all, so there's no name to
    /// pass along. The clipboard only ever hands over a stream, and every
    /// Island lane takes files, so the bitmap is written out as a PNG and
    /// carried the same copy-out a dropped photo takes.
    /// </summary>
    private static async Task<IslandDroppedFile?> PastedImage(RandomAccessStreamReference picture, TagLog log, string what)
    {
        var path = IslandDrop.CopyPath(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "image.png");
        var folder = Path.GetDirectoryName(path)!;
        try
        {
            Directory.CreateDirectory(folder);
            using (var source = await picture.OpenReadAsync())
            {
                var decoder = await BitmapDecoder.CreateAsync(source);
                using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                using var output = File.Create(path);
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output.AsRandomAccessStream());
                encoder.SetSoftwareBitmap(bitmap);
                await encoder.FlushAsync();
            }
            var size = new FileInfo(path).Length;
            if (size > 0 && size <= IslandDrop.MaxCopyBytes)
            {
                return new IslandDroppedFile(path, "image.png", "image/png", size, true);
            }
        }
        catch (Exception error)
        {
            log.Warn($"{what} paste not copied", new Dictionary<string, object?> { ["error"] = error.Message });
        }
        try { Directory.Delete(folder, true); } catch (Exception) { }
        return null;
    }


    private static async Task<IslandDroppedFile?> Dropped(IStorageItem item, TagLog log, string what)
    {
        if (item is StorageFolder folder)
        {
            // A folder without a real path can't be handed on and gets
            // skipped.
            return string.IsNullOrEmpty(folder.Path)
                ? null
                : new IslandDroppedFile(folder.Path, folder.Name, "", 0, false);
        }
        if (item is not StorageFile file)
        {
            return null;
        }
        long size = 0;
        try { size = (long)(await file.GetBasicPropertiesAsync()).Size; }
        catch (Exception) { }
        var contentType = file.ContentType ?? "";
        if (!string.IsNullOrEmpty(file.Path))
        {
            return new IslandDroppedFile(file.Path, file.Name, contentType, size, false);
        }
        // No real path: we hold a temporary that goes back once the
        // lane has the file, so it lives somewhere we control. The size
        // check is a guess and the copy checks for real afterwards.
        if (size > IslandDrop.MaxCopyBytes)
        {
            return null;
        }
        var folderPath = Path.GetTempPath();
        var source = IslandDrop.CopyPath(folderPath, Guid.NewGuid().ToString("N"), file.Name);
        var folderOf = Path.GetDirectoryName(source)!;
        try
        {
            Directory.CreateDirectory(folderOf);
            long copied = 0;
            using (var input = await file.OpenStreamForReadAsync())
            using (var output = File.Create(source))
            {
                var buffer = new byte[81920]; // the stream's own default copy block
                while (true)
                {
                    var read = await input.ReadAsync(buffer);
                    if (read <= 0)
                    {
                        break;
                    }
                    copied += read;
                    if (copied > IslandDrop.MaxCopyBytes)
                    {
                        break;
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read));
                }
            }
            if (copied > 0 && copied <= IslandDrop.MaxCopyBytes)
            {
                return new IslandDroppedFile(source, file.Name, contentType, copied, true);
            }
            Directory.Delete(folderOf, true);
        }
        catch (Exception error)
        {
            log.Warn($"{what} drop not copied", new Dictionary<string, object?> { ["error"] = error.Message });
            try { Directory.Delete(folderOf, true); } catch (Exception) { }
        }
        return null;
    }
}
