using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Talvelor.Shell;

/// <summary>Lets a chip be dragged out of the bar carrying its payload: a file, a link or text.</summary>
internal static class ChipDragOut
{
    /// <summary>Makes the chip draggable; the package carries the mark so the bar can tell its own
    /// chips from outside drops. A chip whose context drags nothing stays put.</summary>
    public static void Attach(UIElement chip, SmartBarDrag? drag, string mark, TagLog log)
    {
        if (drag is null) return;
        chip.CanDrag = true;
        chip.DragStarting += async (_, e) =>
        {
            var data = e.Data;
            data.Properties[mark] = true;
            data.RequestedOperation = DataPackageOperation.Copy;
            var deferral = e.GetDeferral();
            try
            {
                if (!string.IsNullOrEmpty(drag.File))
                {
                    IStorageItem? item = File.Exists(drag.File) ? await StorageFile.GetFileFromPathAsync(drag.File)
                        : Directory.Exists(drag.File) ? await StorageFolder.GetFolderFromPathAsync(drag.File) : null;
                    if (item is not null) data.SetStorageItems(new[] { item });
                }
                if (!string.IsNullOrEmpty(drag.Url) && Uri.TryCreate(drag.Url, UriKind.Absolute, out var url)) data.SetWebLink(url);
                if (!string.IsNullOrEmpty(drag.Text)) data.SetText(drag.Text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException)
            {
                log.Warn("smart bar chip drag not filled", new Dictionary<string, object?> { ["error"] = ex.Message });
            }
            finally { deferral.Complete(); }
        };
    }
}
