/*
 * Lists context windows and reads one window's text under a character limit.
 */
using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native;

public interface IWindowReader
{
    IReadOnlyList<ContextWindow> Windows();
    WindowText Read(long window, int maxChars);
}
