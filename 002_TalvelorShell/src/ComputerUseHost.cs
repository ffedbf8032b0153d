using System;
using System.Collections.Generic;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed class ComputerUseHost : IComputerUseHost
{
    private readonly IScreenCapture capture;
    private readonly IWindowReader windows;

    public ComputerUseHost(IScreenCapture capture, IWindowReader windows)
    {
        this.capture = capture;
        this.windows = windows;
    }

    public IReadOnlyList<CuWindow> Windows() => throw new NotImplementedException();
    public CuShot Capture(long window) => throw new NotImplementedException();
    public CuShot Capture(long window, IReadOnlyCollection<int> hide) => throw new NotImplementedException();
    public void Input(long window, IReadOnlyList<CuEvent> events) => throw new NotImplementedException();
    public void Input(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) => throw new NotImplementedException();
    public CuBlocked? InputUser(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) => throw new NotImplementedException();
    public void Type(long window, string text) => throw new NotImplementedException();
    public void Type(long window, string text, IReadOnlyCollection<int> hide) => throw new NotImplementedException();
    public object AdminHelper(string action, bool on) => throw new NotImplementedException();
    public CuTree Tree(long window) => throw new NotImplementedException();
    public void Act(CuAct act) => throw new NotImplementedException();
    public CuGuidePlan Guide(CuGuideTarget target) => throw new NotImplementedException();
    public void HideHint() => throw new NotImplementedException();
}
