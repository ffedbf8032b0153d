/*
 * Nine numbered pop bar input kinds covering mouse buttons, movement, wheel, keys, and showing and
 * hiding.
 */
namespace Talvelor.Shell.Core.Native;

public enum PopBarInputKind
{
    LeftDown = 0,
    LeftUp = 1,
    Move = 2,
    RightDown = 3,
    Wheel = 4,
    Key = 5,
    CopyKey = 6,
    Shown = 7,
    Hidden = 8
}
