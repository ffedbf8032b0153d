/*
 * Opens the TSF profile manager and its profiles interface for a single callback and releases both
 * afterwards. The second overload narrows that to the active keyboard profile.
 */
using System.Runtime.InteropServices;
using static Talvelor.Shell.Native.Com;

namespace Talvelor.Shell;

internal static partial class KeyboardProfiles
{
	// TF_INPUTPROCESSORPROFILE
	private struct Profile
	{
		public uint ProfileType;
		public ushort LangId;
		public Guid Clsid;
		public Guid GuidProfile;
		public Guid Catid;
		public nint HklSubstitute;
		public uint Caps;
		public nint Hkl;
		public uint Flags;
	}

	// the TSF profile manager (ITfInputProcessorProfileMgr) and its ITfInputProcessorProfiles, for one use
	private static void With(Action<nint, nint> use)
	{
		// If creation fails, the method returns without calling use, so callers keep whatever
		// default they set.
		if (CoCreateInstance(ClsidProfiles, 0, ClsctxInprocServer, IidProfileMgr, out nint manager) < 0) return;
		nint profiles = 0;
		try
		{
			if (Marshal.QueryInterface(manager, IidProfiles, out profiles) >= 0) use(manager, profiles);
		}
		finally
		{
			Release(profiles);
			Release(manager);
		}
	}

	// the active keyboard profile: ITfInputProcessorProfileMgr::GetActiveProfile
	private static void With(Action<Profile, nint> use) => With((manager, profiles) =>
	{
		unsafe
		{
			Guid keyboard = TipKeyboard;
			Profile profile;
			// Slot 10 of the manager's vtable. On a failed HRESULT, use is never called.
			if (Call(manager, 10, (nint)(&keyboard), (nint)(&profile)) >= 0) use(profile, profiles);
		}
	});
}
