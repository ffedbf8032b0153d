namespace Talvelor.Shell;

/// <summary>The voice glow's colours (0xRRGGBB), the app's aurora: blue, purple, green.</summary>
internal static class VoiceGlow
{
    /// <summary>The palette while speech is being processed.</summary>
    public static readonly uint[] Processing = [0x3B82F6, 0x8B5CF6, 0x34D399];
}
