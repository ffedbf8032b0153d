namespace Talvelor.Shell.Core.Native;

/// <summary>A microphone entry: a label and the identifier a request names it by.</summary>
public sealed record MicrophoneDevice(string Name, string Uid);

/// <summary>
/// A running capture that forwards each PCM buffer to the caller's action until stopped.
/// </summary>
public interface IMicrophoneCapture
{
    /// <summary>
    /// Release calls this on every capture that opened, and logs a ShellException or
    /// InvalidOperationException instead of passing it on.
    /// </summary>
    void Stop();

    /// <summary>
    /// True once the capture terminated abnormally, such as when the source device stopped
    /// answering.
    /// </summary>
    bool Failed => false;
}
