using Microsoft.UI.Xaml.Controls;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    internal sealed partial class LiveScreenPicker
    {
        /// <summary>
        /// One screen or window in the picker: the target it picks, the app it belongs to, the
        /// app icon and the frame its captured picture goes in once loaded.
        /// </summary>
        private sealed class Tile(string pick, string appPath, Image icon, Border preview)
        {
            public string Pick { get; } = pick;
            public string AppPath { get; } = appPath;
            public Image Icon { get; } = icon;
            public Border Preview { get; } = preview;
        }
    }
}
