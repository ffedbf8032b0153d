namespace Talvelor.Shell.Core.Native;

public interface IComputerUseHost
{
    /// <summary>
    /// Windows are identified by long ids, as in IScreenCapture.Window and IWindowManager.
    /// </summary>
    IReadOnlyList<CuWindow> Windows();
    CuShot Capture(long window);
    /// <summary>
    /// The hide overloads keep the windows of the listed process ids out of the way while they
    /// run.
    /// </summary>
    CuShot Capture(long window, IReadOnlyCollection<int> hide);
    void Input(long window, IReadOnlyList<CuEvent> events);
    void Input(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide);
    /// <summary>
    /// Events sent the way the user's own input goes; the app that input can't reach, or null.
    /// </summary>
    CuBlocked? InputUser(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide);
    void Type(long window, string text);
    void Type(long window, string text, IReadOnlyCollection<int> hide);
    /// <summary>Turns the helper that reaches elevated apps on or off; answers its state.</summary>
    object AdminHelper(string action, bool on);
    CuTree Tree(long window);
    void Act(CuAct act);
    CuGuidePlan Guide(CuGuideTarget target);
    void HideHint();
}
