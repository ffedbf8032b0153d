using System;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed class LoopbackRecorder : ISystemAudio
{
    public IMicrophoneCapture Start(int sampleRate, Action<ReadOnlyMemory<byte>> write) => throw new NotImplementedException();
}
