/*
 * Pairs an optional look with its target window name, empty by default.
 */
namespace Talvelor.Shell.Core.Native;

public sealed class IslandViewOp
{
    public IslandLook? View { get; set; }
    public string       Window { get; set; } = "";
}
