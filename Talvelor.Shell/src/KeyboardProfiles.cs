/*
 * Lists, reads and switches Windows keyboard inputs through the TSF profile manager. Each walks
 * the enumerated profiles and hands each one to a visitor. List keeps the enabled profiles, Select
 * activates the first enabled one whose id matches, and Current reads the active one. An id is the
 * hex language joined to either a layout id or the text service's class and profile GUIDs. A
 * display name puts the localized language name first.
 */
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Native;
using static Talvelor.Shell.Native.Com;
using Microsoft.Win32;

namespace Talvelor.Shell;

// Windows installed keyboard inputs, as language profiles.
internal static partial class KeyboardProfiles
{
	private static readonly Guid ClsidProfiles = new("33C53A50-F456-4884-B049-85FD643ECFED");
	private static readonly Guid IidProfileMgr = new("71C6E74C-0F28-11D8-A82A-00065B84435C");
	private static readonly Guid IidProfiles = new("1F02B6C5-7842-4EE6-8A0B-9A24183A95CA");
	private static readonly Guid TipKeyboard = new("34745C63-B2F0-4784-8B67-5E12C8701A31");

	private const uint TypeKeyboardLayout = 2;
	private const uint FlagEnabled = 2;
	private const uint ForProcess = 268435456;
	private const uint ForSession = 536870912;
	private const uint DontCareCurrentInputLanguage = 4;
	private const uint SpiGetThreadLocalInputSettings = 4174;
	private const uint LocaleSLocalizedDisplayName = 2;

	[DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
	private static extern bool SystemParametersInfoW(uint action, uint param, ref int value, uint winIni);

	[DllImport("kernel32.dll", EntryPoint = "LCIDToLocaleName")]
	private static extern unsafe int LCIDToLocaleName(uint lcid, char* name, int size, uint flags);

	[DllImport("kernel32.dll", EntryPoint = "GetLocaleInfoEx")]
	private static extern unsafe int GetLocaleInfoEx(char* locale, uint type, char* data, int size);

	[DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
	private static extern unsafe int SHLoadIndirectString(string source, char* buffer, uint size, nint reserved);

	public static IReadOnlyList<KeyboardInputSource> List()
	{
		List<KeyboardInputSource> sources = [];
		Each((profile, profiles) =>
		{
			// Returning false keeps the walk going over every profile.
			if ((profile.Flags & FlagEnabled) != 0) sources.Add(new(Id(profile), Name(profile, profiles)));
			return false;
		});
		return sources;
	}

	public static string Current()
	{
		string id = "";
		// Stays empty when the manager can't be created or the active profile can't be read.
		With((profile, _) => id = Id(profile));
		return id;
	}

	public static bool Select(string id)
	{
		bool done = false;
		Each((profile, _) =>
		{
			// Returning true after the first match stops the walk, so at most one activation is
			// attempted.
			if ((profile.Flags & FlagEnabled) == 0 || Id(profile) != id) return false;
			int process = 0;
			SystemParametersInfoW(SpiGetThreadLocalInputSettings, 0, ref process, 0);
			// A nonzero thread-local input setting scopes the switch to this process; otherwise it
			// applies to the session.
			uint flags = DontCareCurrentInputLanguage | (process != 0 ? ForProcess : ForSession);
			With((manager, profiles) =>
			{
				// ITfInputProcessorProfileMgr::ActivateProfile
				unsafe
				{
					Guid clsid = profile.Clsid, guid = profile.GuidProfile;
					// Vtable slot 3. done reflects only this HRESULT, so false also covers a
					// manager that could not be created.
					done = Call(manager, 3, (nint)profile.ProfileType, profile.LangId, (nint)(&clsid), (nint)(&guid), profile.Hkl, (nint)flags) >= 0;
				}
			});
			return true;
		});
		return done;
	}

	// ITfInputProcessorProfileMgr::EnumProfiles (langid 0: every language), then IEnumTfInputProcessorProfiles::Next
	private static void Each(Func<Profile, nint, bool> visit) => With((manager, profiles) =>
	{
		unsafe
		{
			nint next;
			// Slot 6 with langid 0 yields the enumerator. If that fails, nothing is visited.
			if (Call(manager, 6, 0, (nint)(&next)) < 0) return;
			Profile current;
			// Profiles are fetched one at a time; the loop ends on any result other than 0 or when
			// none was read.
			for (uint read; Call(next, 4, 1, (nint)(&current), (nint)(&read)) == 0 && read == 1;)
			{
				if (visit(current, profiles))
				{
					// Released here because the return skips the release after the loop.
					Release(next);
					return;
				}
			}
			Release(next);
		}
	});

	/// <summary>
	/// For example, a layout with LangId 0x409 gives "0409:" plus its layout id, while a text
	/// service gives "0409:" plus both GUIDs, braced and upper-cased.
	/// </summary>
	private static string Id(Profile profile) => profile.ProfileType == TypeKeyboardLayout
			? $"{profile.LangId:X4}:{LayoutId(profile.Hkl)}"
			: $"{profile.LangId:X4}:{profile.Clsid.ToString("B").ToUpperInvariant()}{profile.GuidProfile.ToString("B").ToUpperInvariant()}";

	// HKL = hkl_id << 16 | device; a device word starting with 0xF marks one without its own
	// device, whose id lives in Keyboard Layouts.
	private static string LayoutId(nint hkl)
	{
		// Example: hkl 0xF0020409 gives device 0xF002, which is flagged, so "0002" is matched
		// against each "Layout Id". An hkl of 0x04090409 gives "00000409" directly.
		int device = (int)((long)hkl >> 16 & 0xffff);
		if ((device & 0xf000) != 0xf000) return device.ToString("X8");
		string id = (device & 0xfff).ToString("X4");
		RegistryKey? layouts = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts");
		try
		{
			foreach (string name in layouts?.GetSubKeyNames() ?? [])
				using (RegistryKey? layout = layouts!.OpenSubKey(name))
					if (string.Equals(layout?.GetValue("Layout Id") as string, id, StringComparison.OrdinalIgnoreCase)) return name.ToUpperInvariant();
			// If no subkey matches or the key is missing, the device word itself is used, e.g.
			// "0000F002".
			return device.ToString("X8");
		}
		finally { layouts?.Dispose(); }
	}

	// a text service's own description, or a layout's name from the registry, after the language's
	private static string Name(Profile profile, nint profiles)
	{
		string name = "";
		if (profile.ProfileType != TypeKeyboardLayout)
			unsafe
			{
				// ITfInputProcessorProfiles::GetLanguageProfileDescription, a BSTR
				Guid clsid = profile.Clsid, guid = profile.GuidProfile;
				nint text = 0;
				// Slot 12 on the profiles interface. The BSTR is copied, then freed.
				if (Call(profiles, 12, (nint)(&clsid), profile.LangId, (nint)(&guid), (nint)(&text)) >= 0 && text != 0)
				{
					name = Marshal.PtrToStringBSTR(text);
					Marshal.FreeBSTR(text);
				}
			}
		else
			using (RegistryKey? layout = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + LayoutId(profile.Hkl)))
				name = Indirect(layout?.GetValue("Layout Display Name") as string) ?? layout?.GetValue("Layout Text") as string ?? "";
		string language = Language(profile.LangId);
		// An empty name leaves the language alone; otherwise the result is "language - name".
		return name.Length == 0 ? language : $"{language} - {name}";
	}

	// "@file.dll,-id" resource strings
	private static unsafe string? Indirect(string? source)
	{
		if (source is null) return null;
		char* text = stackalloc char[512];
		// A nonzero HRESULT gives null, letting the caller fall back.
		return SHLoadIndirectString(source, text, 512, 0) == 0 ? new string(text) : null;
	}

	private static string Language(ushort langId)
	{
		unsafe
		{
			char[] locale = new char[85];
			char[] name = new char[256];
			fixed (char* l = locale) fixed (char* n = name)
				if (LCIDToLocaleName(langId, l, locale.Length, 0) > 0
						&& GetLocaleInfoEx(l, LocaleSLocalizedDisplayName, n, name.Length) > 0) return new(n);
		}
		// If either locale call fails, the hex language id is returned, e.g. "0409".
		return langId.ToString("X4");
	}
}
