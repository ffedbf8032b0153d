using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using static Talvelor.Shell.Native.NativeMethods;

namespace Talvelor.Shell;

// Esc and Return anywhere, low-level, taken only while the foreground belongs to another
// process and no native popup menu of ours is showing. `after` runs the result.
internal sealed class KeyWatch(string name, Action<TimeSpan, Action> after, TagLog log, bool listens = false)
{
	private static readonly uint CurrentPid = (uint)Environment.ProcessId;

	private const int WhKeyboardLl = 13;
	private const uint WmQuit = 18;
	private const uint WmKeyDown = 256;
	private const uint WmKeyUp = 257;
	private const uint WmSysKeyDown = 260;
	private const uint WmSysKeyUp = 261;
	private const uint LlkhfInjected = 16;
	private const uint PmNoRemove = 0;
	private const uint VkEscape = 27;
	private const uint VkReturn = 13;
	private const int VkShift = 16;
	private const int VkControl = 17;
	private const int VkMenu = 18;
	private const int VkLWin = 91;
	private const int VkRWin = 92;

	[DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
	internal static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);

	[DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
	internal static extern bool UnhookWindowsHookEx(nint hook);

	[DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
	internal static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

	[DllImport("user32.dll", EntryPoint = "GetMessageW")]
	internal static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);

	[DllImport("user32.dll", EntryPoint = "PeekMessageW")]
	private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint min, uint max, uint remove);

	[DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
	private static extern bool PostThreadMessageW(uint thread, uint msg, nint wParam, nint lParam);

	[DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
	private static extern uint GetCurrentThreadId();

	private Hook? hook;

	// The thread that owns the hook stays alive only while it does too.
	private sealed class Hook
	{
		public volatile Action? Enter;
		public uint Thread;
		public volatile bool Stopped;
		public volatile bool Armed;
		public volatile uint Taken;
		public HookProc? Proc;
		public Action? To;
	}

	internal delegate nint HookProc(int code, nint wParam, nint lParam);

	internal struct KbdLlHookStruct
	{
		public uint VkCode;
		public uint ScanCode;
		public uint Flags;
		public uint Time;
		public nint Extra;
	}

	internal struct Msg
	{
		public nint Hwnd;
		public uint Message;
		public nint WParam;
		public nint LParam;
		public uint Time;
		public Point Pt;
		public uint Private;
	}

	// The low-level hook needs a message loop on the thread it was installed on. Rewiring an
	// existing hook answers inline; a null escape tears the hook down.
	public void On(Action? escape)
	{
		if (escape is { } to && hook is { } existing)
		{
			existing.To = to;
			existing.Enter = null;
			existing.Armed = true;
			return;
		}
		if (escape is { } first)
		{
			Hook h = new() { To = first };
			h.Armed = true;
			ManualResetEventSlim started = new();
			new Thread(() => Run(h, started)) { IsBackground = true, Name = name + " escape" }.Start();
			started.Wait(TimeSpan.FromSeconds(2));
			hook = h;
			return;
		}
		if (hook is not { } drop) return;
		hook = null;
		drop.Stopped = true;
		PostThreadMessageW(drop.Thread, WmQuit, 0, 0);
	}

	public void Enter(Action? enter)
	{
		if (hook is { } h)
		{
			h.Enter = enter;
			if (enter is not null) h.Armed = true;
		}
	}

	private void Run(Hook h, ManualResetEventSlim started)
	{
		h.Thread = GetCurrentThreadId();
		// Windows creates a queue on its first peek, and only then may another thread post
		// to it -- without this, Quit's wake-up lands with no queue to find.
		PeekMessageW(out _, 0, 0, 0, PmNoRemove);
		h.Proc = (code, wp, lp) => Pressed(h, code, wp, lp);
		nint handle = SetWindowsHookExW(WhKeyboardLl, h.Proc, GetModuleHandleW(null), 0);
		started.Set();
		if (handle == 0) log.Warn(name + " cannot take Esc", new() { ["error"] = Marshal.GetLastPInvokeError() });
		while (!h.Stopped && GetMessageW(out _, 0, 0, 0) > 0) { }
		if (handle != 0) UnhookWindowsHookEx(handle);
	}

	private unsafe nint Pressed(Hook h, int code, nint wp, nint lp)
	{
		if (code >= 0)
		{
			KbdLlHookStruct* k = (KbdLlHookStruct*)lp;
			uint message = (uint)wp;
			uint vk = k->VkCode;
			// The key we took still owes its key-up; swallow that pair, then step back.
			if (h.Taken != 0 && vk == h.Taken)
			{
				if (message is WmKeyUp or WmSysKeyUp) h.Taken = 0;
				return 1;
			}
			// Injected keys carry LLKHF_INJECTED and pass through.
			if (message is WmKeyDown or WmSysKeyDown && (k->Flags & LlkhfInjected) == 0 && !IsModifier(vk)
					&& !OwnForeground()
					&& !PopupMenu.Showing)
			{
				bool bare = !Held(VkShift) && !Held(VkControl) && !Held(VkMenu) && !Held(VkLWin) && !Held(VkRWin);
				Action? to = !h.Armed || !bare ? null : vk == VkEscape ? h.To : vk == VkReturn ? h.Enter : null;
				if (to is not null && listens)
				{
					after(TimeSpan.Zero, () => { if (!h.Stopped) to(); });
					return CallNextHookEx(0, code, wp, lp);
				}
				if (listens) return CallNextHookEx(0, code, wp, lp);
				if (to is not null)
				{
					h.Taken = vk;
					after(TimeSpan.Zero, () => { if (!h.Stopped) to(); });
					return 1;
				}
				// Any other plain key press disarms until the next On or Enter.
				h.Armed = false;
			}
		}
		return CallNextHookEx(0, code, wp, lp);
	}

	// Win32 async key state, not just our toggles -- shortcut letters arrive while the
	// modifiers are held by others.
	internal static bool Held(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

	// VK_SHIFT, VK_CONTROL, VK_MENU, VK_LWIN, VK_RWIN, VK_CAPITAL, and the L/R/generic modifiers.
	internal static bool IsModifier(uint vk) => vk is >= 0xa0 and <= 0xa5 or 0x10 or 0x11 or 0x12 or 0x14 or 0x5b or 0x5c;

	// Whether the foreground window belongs to this process.
	private static bool OwnForeground()
	{
		nint handle = GetForegroundWindow();
		GetWindowThreadProcessId(handle, out uint owner);
		return handle != 0 && owner == CurrentPid;
	}
}
