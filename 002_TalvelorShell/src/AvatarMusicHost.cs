using System;
using System.Collections.Generic;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed class AvatarMusicHost : IAvatarMusicHost
{
    private readonly TagLog log;

    public AvatarMusicHost(TagLog log) => this.log = log;

    public bool Supported => throw new NotImplementedException();
    public IReadOnlyList<MusicApp> Apps => throw new NotImplementedException();
    public IReadOnlyList<MusicProcess> Processes() => throw new NotImplementedException();
    public IReadOnlyList<MusicSession> Sessions() => throw new NotImplementedException();
    public IMicrophoneCapture Capture(int pid, int sampleRate, Action<ReadOnlyMemory<byte>> write) => throw new NotImplementedException();
    public IDisposable Every(TimeSpan interval, Action tick) => throw new NotImplementedException();
}
