/*
 * Lists ContextWindow entries and reads one window's text, limited by maxChars.
 */
namespace Talvelor.Shell.Core.Native;

public interface IWindowReader
{
    IReadOnlyList<ContextWindow> Windows();
    WindowText Read(long window, int maxChars);
}
