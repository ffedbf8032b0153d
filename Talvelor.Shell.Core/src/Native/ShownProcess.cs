namespace Talvelor.Shell.Core.Native;

/// <summary>Whether an app's window was shown, and which app it was.</summary>
public sealed record ShownProcess(bool Shown, string App);
