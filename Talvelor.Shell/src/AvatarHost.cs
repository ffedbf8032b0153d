/*
 * Implements IAvatarHost mostly by forwarding window work (monitors, showing, clipping, hiding,
 * focus and capture) to an IslandHost built from the constructor's window factory, paste handler,
 * scheduler and log. After goes straight to the same scheduler delegate that IslandHost also
 * receives. Three queries call Win32 directly: RefreshRate reads the current display mode, Pointer
 * reads the cursor and mouse buttons, and Menu opens a PopupMenu at the cursor. The owner window
 * and theme are delegates, read fresh on each Menu call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Windows.Foundation;

namespace Talvelor.Shell;

// The app's `IAvatarHost`: island windows (`IslandHost`) for the avatar
// sprite, the pointer, delayed callbacks, and the refresh-rate query, plus the
// native right-click menu (`PopupMenu`) at the cursor.
internal sealed class AvatarHost : IAvatarHost
{
    /// <summary>
    /// Virtual-key codes for the left, right and middle mouse buttons, passed to GetAsyncKeyState.
    /// </summary>
    const int VkLButton = 1, VkRButton = 2, VkMButton = 4;
    /// <summary>
    /// Mode index -1 asks EnumDisplaySettingsW for the display's current settings rather than a
    /// listed mode.
    /// </summary>
    const int EnumCurrentSettings = -1;

    private readonly Func<nint> owner;
    private readonly Func<string> theme;
    private readonly Action<TimeSpan, Action> after;
    private readonly IslandHost windows;

    /// <summary>
    /// Sequential Unicode layout matching the display form of DEVMODEW field by field, with
    /// 32-character inline name strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public ushort SpecVersion;
        public ushort DriverVersion;
        public ushort Size;
        public ushort DriverExtra;
        public uint Fields;
        public int PositionX;
        public int PositionY;
        public uint DisplayOrientation;
        public uint DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel;
        public uint PelsWidth;
        public uint PelsHeight;
        public uint DisplayFlags;
        public uint DisplayFrequency;
        public uint IcmMethod;
        public uint IcmIntent;
        public uint MediaType;
        public uint DitherType;
        public uint Reserved1;
        public uint Reserved2;
        public uint PanningWidth;
        public uint PanningHeight;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode devMode);

    public AvatarHost(Func<string, ShellWindow> window, Paste paste, Func<nint> owner, Func<string> theme,
        Action<TimeSpan, Action> after, TagLog log)
    {
        this.owner = owner;
        this.theme = theme;
        this.after = after;
        windows = new IslandHost(window, paste, after, log);
    }

    public IReadOnlyList<IslandMonitor> Monitors() => windows.Monitors();
    public string PointerMonitor() => windows.PointerMonitor();
    public IslandRect? Show(string id, IslandRect frame) => windows.Show(id, frame);
    public void Clip(string id, IReadOnlyList<IslandRect> rects) => windows.Clip(id, rects);
    public void Hide(string id) => windows.Hide(id);
    public void Focus(string id, bool on) => windows.Focus(id, on);
    public void Capture(string id, bool shown) => windows.Capture(id, shown);
    public void After(TimeSpan delay, Action run) => after(delay, run);

    // the device mode's display frequency, in Hz, or 0 when the query fails
    // or the display runs at its fixed rate
    public double RefreshRate(string display)
    {
        // The API reads Size to learn which structure version it was given, so it must be filled
        // before the call.
        var mode = new DevMode { Size = (ushort)System.Runtime.InteropServices.Marshal.SizeOf<DevMode>() };
        // An empty name returns 0 without calling the API. Frequencies of 0 or 1 mean the hardware
        // default, so they also give 0; for example, 144 gives 144.0 and 1 gives 0.
        return display != "" && EnumDisplaySettingsW(display, EnumCurrentSettings, ref mode) && mode.DisplayFrequency > 1
            ? mode.DisplayFrequency : 0;
    }

    // the cursor position in screen pixels, and whether any mouse button is held
    public bool Pointer(out int x, out int y, out bool pressed)
    {
        pressed = false;
        // On failure x and y are 0, pressed stays false, and the result is false.
        if (!NativeMethods.GetCursorPos(out var point)) { x = y = 0; return false; }
        (x, y) = (point.X, point.Y);
        // Bit 0x8000 is set while a key is down right now, so any one of the three held buttons
        // makes pressed true.
        pressed = (NativeMethods.GetAsyncKeyState(VkLButton) & 0x8000) != 0
            || (NativeMethods.GetAsyncKeyState(VkRButton) & 0x8000) != 0
            || (NativeMethods.GetAsyncKeyState(VkMButton) & 0x8000) != 0;
        return true;
    }

    public string Menu(string id, IReadOnlyList<AvatarMenuItem> items)
    {
        NativeMethods.GetCursorPos(out var point);
        // Owner and theme are read at this moment, so the menu uses the current window handle and
        // theme.
        return PopupMenu.Show(owner(), items, point.X, point.Y, theme());
    }
}
