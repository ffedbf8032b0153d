/*
 * Runs an expression in a named side-panel page and snapshots a CSS rectangle, both
 * asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Talvelor.Shell.Core.Windows;

namespace Talvelor.Shell.Core.Native;

public interface ISidePanelPageHost
{
    Task<string> Run(string name, string expression);
    Task<Dictionary<string, object>> Snapshot(string name, CssRect rect);
}
