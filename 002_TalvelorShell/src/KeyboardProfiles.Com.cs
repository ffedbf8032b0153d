namespace Talvelor.Shell;

internal static partial class KeyboardProfiles
{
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
}
