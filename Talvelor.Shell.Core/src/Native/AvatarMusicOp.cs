namespace Talvelor.Shell.Core.Native;

/// <summary>Turns the avatar's music handling on or off.</summary>
public sealed class AvatarMusicOp
{
	/// <summary>
	/// A new op starts false, which turns music handling off.
	/// </summary>
	public bool On { get; set; }
}
