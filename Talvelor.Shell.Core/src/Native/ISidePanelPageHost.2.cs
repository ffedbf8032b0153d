/*
 * Runs an expression in a named side-panel page, or snapshots a CssRect region of it; both are
 * asynchronous and return Tasks.
 */
using Talvelor.Shell.Core.Windows;

namespace Talvelor.Shell.Core.Native;

public interface ISidePanelPageHost
{
    Task<string> Run(string name, string expression);
    Task<Dictionary<string, object>> Snapshot(string name, CssRect rect);
}
