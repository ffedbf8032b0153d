/*
 * Declares the host contract the smart bar code uses for monitors, window display and focus, key
 * and click watching, menus, text and input source, selection, tab and file capture callbacks, and
 * delayed actions, plus records for columns of help tips.
 */
using System;
using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native {
    public interface ISmartBarHost {
        IReadOnlyList<IslandMonitor> Monitors();
        string PointerMonitor();
        bool Show(string window, IslandRect frame, bool keyboard = true, bool clickTakesKeyboard = false);
        void WatchClicks(string window, bool on);
        void WatchEscape(string window, bool on);
        void WatchEnter(string window, bool on);
        void Drag(string window);
        void Menu(string window, IReadOnlyList<AvatarMenuItem> items, double left, double bottom,
                  double? dx, double? dy, Action<string> done);
        void CaptureSelection(Action<string> done);
        void CaptureTab(Action<string, string> done);
        void CaptureFiles(Action<IReadOnlyList<string>> done);

        IslandRect? Frame(string window);
        bool Shown(string window);
        bool HasKeyboard(string window);
        string InputSource();
        bool SelectInputSource(string id);
        void Resize(string window, int width, int height);
        void Hide(string window);
        void Render(string window, SmartBarLook look);
        void SetText(string window, string text);
        /// <summary>
        /// Default body invokes the callback at once with an empty string, so hosts without control
        /// menus still complete the call.
        /// </summary>
        void ControlMenu(string window, IReadOnlyList<AvatarMenuItem> items, string control, Action<string> done)
            => done("");
        /// <summary>
        /// Default ignores the caret and forwards to the two-argument SetText.
        /// </summary>
        void SetText(string window, string text, int caret) => SetText(window, text);
        (int Location, int Length)? InputSelection(string window) => null;
        void After(TimeSpan delay, Action run);
    }

    /// <summary>
    /// Outer list holds columns, each an ordered list of tips.
    /// </summary>
    public sealed record SmartBarHelp(IReadOnlyList<IReadOnlyList<SmartBarHelpTip>> Columns);

    public sealed record SmartBarHelpTip(string Key, string Description);
}
