namespace Talvelor.Shell.Core.Native;

public interface IComputerUseHost
{
    /// <summary>
    /// Windows are identified by long ids, as in IScreenCapture.Window and IWindowManager.
    /// </summary>
    IReadOnlyList<CuWindow> Windows();
    CuShot Capture(long window);
    void Input(long window, IReadOnlyList<CuEvent> events);
    void Type(long window, string text);
    CuTree Tree(long window);
    void Act(CuAct act);
    CuGuidePlan Guide(CuGuideTarget target);
    void HideHint();
}
