using System;
using System.Runtime.InteropServices;

namespace Talvelor.Shell;

// where the user's mind is, read from the running session — how long since
// the last keystroke, how long the input has been idle, whether the session
// sits locked, whether the screen saver runs, and whether the display has gone
// to sleep. Nothing typed is recorded or sent anywhere: a raw input
// registration receives only that keystrokes happen, never which. Assembled in
// Talvelor.Shell because shell input is Win32 plumbing.
internal sealed class AttentionReader
{
    /// <summary>
    /// WmInput and WmPowerBroadcast are public so the window procedure can route those messages
    /// here, to Input and Power.
    /// </summary>
    public const uint WmInput = 0x00FF, WmPowerBroadcast = 0x0218;
    const uint RidevInputSink = 0x00000100, RidInput = 0x10000003, RimTypeKeyboard = 1;
    const ushort RiKeyBreak = 0x0001;
    const uint SpiGetScreenSaverRunning = 0x72;
    const uint WtsCurrentSession = 0xFFFFFFFF;
    const int WtsSessionInfoEx = 25, WtsActive = 0, WtsSessionStateLock = 0;
    const nint PbtPowerSettingChange = 0x8013;
    const uint DeviceNotifyWindowHandle = 0;

    static readonly Guid ConsoleDisplayState = new("6fe69556-704a-47a0-8f24-c28d936fda47");

    private readonly nint appWindow;
    private bool registered;
    // tick of the last key press; -1 before any, -2 when keyboard input cannot be registered
    private long lastKeyDown;
    private bool displayAsleep;

    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputData")]
    private static extern unsafe uint GetRawInputData(nint rawInput, uint command, byte* data, ref uint size, uint headerSize);

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool SystemParametersInfoW(uint action, uint param, ref int value, uint winIni);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(nint server, uint session, int infoClass, out nint buffer, out uint bytes);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("user32.dll", EntryPoint = "RegisterPowerSettingNotification")]
    private static extern nint RegisterPowerSettingNotification(nint recipient, ref Guid setting, uint flags);

    public AttentionReader(nint appWindow)
    {
        this.appWindow = appWindow;
        lastKeyDown = -1;
    }

    public Core.App.Attention Read(bool fullscreen)
    {
        if (!registered)
        {
            // set before trying, so a failed registration is not retried on every Read and a -2 in
            // lastKeyDown stays.
            registered = true;
            // usage page 1, usage 6 is the HID keyboard; the input sink flag keeps key events
            // arriving while another window has focus, and needs a non-zero target.
            var keyboard = new RawInputDevice { UsagePage = 1, Usage = 6, Flags = RidevInputSink, Target = appWindow };
            if (!RegisterRawInputDevices(new[] { keyboard }, 1, (uint)Marshal.SizeOf<RawInputDevice>())) lastKeyDown = -2;
            var setting = ConsoleDisplayState;
            RegisterPowerSettingNotification(appWindow, ref setting, DeviceNotifyWindowHandle);
        }
        var (locked, activeSession) = Session();
        int screenSaver = 0;
        SystemParametersInfoW(SpiGetScreenSaverRunning, 0, ref screenSaver, 0);
        // both -1 (no key yet) and -2 (no registration) give null, not a duration.
        double? sinceKey = lastKeyDown >= 0 ? (Environment.TickCount64 - lastKeyDown) / 1000d : null;
        return new Core.App.Attention(IdleSeconds(), sinceKey, locked, screenSaver != 0, displayAsleep, activeSession, fullscreen);
    }

    // WM_POWERBROADCAST: a POWERBROADCAST_SETTING for the console display state
    public unsafe void Power(nint wParam, nint lParam)
    {
        if (wParam != PbtPowerSettingChange || lParam == 0) return;
        var setting = (byte*)lParam;
        // the payload length at offset 16 must cover the 4-byte state read at offset 20; state 0
        // is off, so a dimmed display counts as awake.
        if (*(Guid*)setting == ConsoleDisplayState && *(uint*)(setting + 16) >= 4)
            displayAsleep = *(uint*)(setting + 20) == 0;
    }

    // WM_INPUT: only whether a key went down, never which
    public unsafe void Input(nint rawInput)
    {
        // RAWINPUTHEADER is two 32-bit fields plus two handles: 24 bytes in a 64-bit process, 16
        // in a 32-bit one.
        uint headerSize = (uint)(8 + 2 * IntPtr.Size);
        byte* data = stackalloc byte[64];
        uint size = 64;
        // the 16 bytes are the RAWKEYBOARD block, whose Flags sit at offset 2; a keyboard report
        // fits in 64 bytes.
        if (GetRawInputData(rawInput, RidInput, data, ref size, headerSize) == uint.MaxValue || size < headerSize + 16) return;
        uint type = *(uint*)data;
        ushort flags = *(ushort*)(data + headerSize + 2);
        // a clear break bit means key down; auto-repeat also sends downs, so a held key keeps
        // refreshing the time.
        if (type == RimTypeKeyboard && (flags & RiKeyBreak) == 0) lastKeyDown = Environment.TickCount64;
    }

    static double IdleSeconds()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // on failure the input counts as just used.
        if (!GetLastInputInfo(ref info)) return 0;
        // both ticks are 32-bit and wrap; subtracting as int and reading as uint still works, e.g.
        // now 5 and last input 4294967291 give 10 ms.
        return (uint)(Environment.TickCount - (int)info.Time) / 1000d;
    }

    // (locked, active) from WTSINFOEX level 1; unlocked and active when unknown
    static unsafe (bool Locked, bool Active) Session()
    {
        if (!WTSQuerySessionInformationW(0, WtsCurrentSession, WtsSessionInfoEx, out var buffer, out var bytes))
            return (false, true);
        try
        {
            var info = (byte*)buffer;
            // WTSINFOEX pads Level to 8 bytes, so SessionState sits at 12 and SessionFlags at 16;
            // 20 bytes covers both reads.
            if (bytes < 20 || *(uint*)info != 1) return (false, true);
            int state = *(int*)(info + 12);
            return (*(int*)(info + 16) == WtsSessionStateLock, state == WtsActive);
        }
        finally { WTSFreeMemory(buffer); }
    }
}
