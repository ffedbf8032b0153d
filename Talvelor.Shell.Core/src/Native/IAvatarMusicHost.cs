/*
 * Host surface behind IShellPlatform.AvatarMusic: it lists music apps, processes and sessions,
 * captures one pid's audio as bytes, and registers a repeating tick that returns a disposable
 * handle.
 */
namespace Talvelor.Shell.Core.Native;

public interface IAvatarMusicHost
{
    bool Supported { get; }
    IReadOnlyList<MusicApp> Apps { get; }
    IReadOnlyList<MusicProcess> Processes();
    IReadOnlyList<MusicSession> Sessions();
    IMicrophoneCapture Capture(int pid, int sampleRate, Action<ReadOnlyMemory<byte>> write);
    IDisposable Every(TimeSpan interval, Action tick);
}
