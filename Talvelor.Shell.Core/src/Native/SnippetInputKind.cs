/*
 * Four numbered input kinds for snippet tracking: typed, backspace, reset and click.
 */
namespace Talvelor.Shell.Core.Native;

public enum SnippetInputKind
{
    Typed = 0,
    Backspace = 1,
    Reset = 2,
    Click = 3
}
