/*
 * Three numbered styles for a HUD message, passed with its text to IShellPlatform.Hud.
 */
namespace Talvelor.Shell.Core.Native;

public enum HudStyle
{
    Info = 0,
    Success = 1,
    Error = 2
}
