using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Audio that comes out of a running Windows app rather than the microphone: the app's name is
/// resolved to its root process, and that process's audio is the source.
/// </summary>
public sealed class AppAudio : IAppAudio
{
    public const string NotRunning = "app not running";

    private readonly IAvatarMusicHost host;

    public AppAudio(IAvatarMusicHost host)
    {
        this.host = host;
    }

    public bool Supported => host.Supported;

    public IMicrophoneCapture Start(string app, int sampleRate, Action<ReadOnlyMemory<byte>> write)
    {
        // This is checked before the process list is read.
        if (!host.Supported)
        {
            throw new ShellException("no process loopback");
        }

        // A null root means no running process has this name.
        var root = MusicProcess.Root(host.Processes(), app);
        if (root is not { } pid)
        {
            throw new ShellException(NotRunning);
        }

        return host.Capture(pid, sampleRate, write);
    }

    /// <summary>A bare executable name: it ends in .exe and carries no separator, volume or surrounding spaces.</summary>
    public static bool Valid(string app)
    {
        // A length over 4 leaves at least one character before ".exe", and the trim check turns
        // away leading or trailing whitespace.
        return app.Length is > 4 and <= 260 &&
            app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            app.IndexOfAny(new[] { '\\', '/', ':', '\0' }) < 0 &&
            app.Trim() == app;
    }
}
