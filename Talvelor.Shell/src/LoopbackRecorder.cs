using System;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// <summary>
/// What the system plays: WASAPI loopback on the default output device, as 16-bit mono PCM at the
/// asked rate. Nothing arrives while nothing plays; the recorder fills that gap with silence.
/// </summary>
internal sealed class LoopbackRecorder : ISystemAudio
{
    public IMicrophoneCapture Start(int sampleRate, Action<ReadOnlyMemory<byte>> write) =>
        WasapiCapture.Running.Open(() => new NAudio.Wave.WasapiRecorderBuilder().WithLoopbackCapture().Build(), sampleRate, write);
}
