using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

// the pop bar host: watches text selections, reads them and places the bar windows.
internal sealed class PopBarHost : IPopBarHost
{
    public void Watch(Action<PopBarOutput> output) => throw new NotImplementedException();
    public void Bar(PopBarRect? frame) => throw new NotImplementedException();
    public PopBarMonitor Monitor(int x, int y) => throw new NotImplementedException();
    public PopBarRect? Show(string window, PopBarRect frame) => throw new NotImplementedException();
    public PopBarRect? Frame(string window) => throw new NotImplementedException();
    public void Focus(string window, bool on) => throw new NotImplementedException();
    public void Hide(string window) => throw new NotImplementedException();
    public PopBarSelection ReadSelection() => throw new NotImplementedException();
    public string? ReadSite() => throw new NotImplementedException();
    public bool NonTextAt(int x, int y) => throw new NotImplementedException();
}
