/*
 * Loads each tile's app icon and window thumbnail for the live screen picker off the UI thread,
 * caches the decoded images, and paints them only while the picker is still in the opening they
 * were started for. The caller passes its current `opening` value as `now`; when the two differ,
 * the result is dropped or only cached. Screen captures take the caller's gate first and
 * `ScreenGate` second, and release them in reverse order. `ButtonBox` is a Grid that UI automation
 * reports as a button, with its peer forwarding Invoke to the supplied action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Talvelor.Shell.Core.Native;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    internal sealed partial class LiveScreenPicker
    {
        // The app's icon is read off the UI thread, decoded once per app and
        // shared by every tile showing that app. A picker that closed while
        // the icon decoded keeps it cached but paints no tile.
        private async Task LoadAppIcon(Talvelor.Shell.Core.Native.LiveScreenTile sample, int now)
        {
            try
            {
                var data = await Task.Run(() => IconData(sample.AppPath));
                // An empty result returns before decoding, so nothing is cached and tiles keep
                // their current icon.
                if (data == "")
                    return;
                var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(Convert.FromBase64String(data).AsBuffer());
                // Rewinds to the start, since the write leaves the position at the end and
                // decoding would otherwise read no bytes.
                stream.Seek(0);
                // Decodes at 30 pixels wide instead of the full image size, which keeps the cached
                // bitmap small.
                var source = new BitmapImage { DecodePixelWidth = 30 };
                await source.SetSourceAsync(stream);
                Icons[sample.AppPath] = source;
                if (now != opening)
                    return;
                foreach (var tile in tiles.Where(x => x.AppPath == sample.AppPath))
                    tile.Icon.Source = source;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                log.Warn("live screen app icon not drawn", new Dictionary<string, object>
                {
                    ["error"] = ex.GetType().Name,
                });
            }
        }

        // Captures one window's picture for its tile. The caller's gate bounds
        // how many run at once; screen captures are serialized on top of that.
        private async Task LoadThumbnail(Talvelor.Shell.Core.Native.LiveScreenTile target, SemaphoreSlim gate, int now)
        {
            // The caller's gate is taken before `ScreenGate`, and the finally block releases them
            // in reverse order.
            await gate.WaitAsync();
            var screen = target.Screen;
            if (screen)
                await ScreenGate.WaitAsync();
            try
            {
                try
                {
                    // Checked after waiting, because the picker may have reopened while this
                    // capture was queued.
                    if (now != opening)
                        return;
                    var bitmap = await Task.Run(() => Capture(target));
                    // A stale or missing bitmap is disposed here, because nothing else takes
                    // ownership of it.
                    if (bitmap == null || now != opening)
                    {
                        bitmap?.Dispose();
                        return;
                    }
                    var source = new SoftwareBitmapSource();
                    await source.SetBitmapAsync(bitmap);
                    // Cached even when no tile matches, so a tile built later for this pick can
                    // still find it.
                    Thumbnails[target.Pick] = source;
                    var tile = tiles.FirstOrDefault(x => x.Pick == target.Pick);
                    if (tile != null)
                        tile.Preview.Child = Picture(source);
                }
                catch (Exception e)
                {
                    log.Warn("live screen thumbnail not drawn", new Dictionary<string, object>
                    {
                        ["error"] = e.GetType().Name,
                    });
                }
            }
            finally
            {
                if (screen)
                    ScreenGate.Release();
                gate.Release();
            }
        }
    }

    private sealed class OptionSwitch
    {
        public OptionSwitch()
        {
        }

        public bool IsOn
        {
            get; set;
        }
    }

    internal sealed class ButtonBox(Action invoke) : Grid()
    {
        public void Invoke() => invoke();

        protected override AutomationPeer OnCreateAutomationPeer() => new ButtonPeer(this);
    }

    private sealed class ButtonPeer(ButtonBox owner) : FrameworkElementAutomationPeer(owner),
        IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Button;

        protected override string GetClassNameCore() => "ButtonBox";

        protected override string GetHelpTextCore() => InvokeBorder.Help(owner, base.GetHelpTextCore());

        /// <summary>
        /// The peer returns itself for the Invoke pattern, so automation clients can call `Invoke`
        /// and trigger the button's action.
        /// </summary>
        protected override object GetPatternCore(PatternInterface pattern) =>
            pattern == PatternInterface.Invoke ? this : base.GetPatternCore(pattern);

        public void Invoke() => owner.Invoke();
    }
}
