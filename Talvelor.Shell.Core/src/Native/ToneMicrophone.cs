using System.Buffers.Binary;
namespace Talvelor.Shell.Core.Native;

/// CODEC-WISE.md §Audio. device=tone: a 100ms mono int16 sine block every
/// 100ms, the 440Hz test input with no microphone hardware involved.
public sealed class ToneMicrophone : IMicrophone
{
    public const string Uid = "tone";

    public IMicrophoneCapture Start(int sampleRate, string? device, Action<ReadOnlyMemory<byte>> write)
    {
        // Null and "tone" both select the generator; any other id fails.
        if (device is not null and not Uid) throw new Core.App.ShellException("no such device");
        return new Tone(sampleRate, 440, write);
    }

    public IReadOnlyList<MicrophoneDevice> Devices() => new[] { new MicrophoneDevice("Test tone", Uid) };

    internal sealed class Tone : IMicrophoneCapture
    {
        private readonly Thread thread;
        private readonly CancellationTokenSource stop = new();

        public Tone(int sampleRate, int hz, Action<ReadOnlyMemory<byte>> write)
        {
            thread = new Thread(() =>
            {
                var block = sampleRate / 10;
                long index = 0;
                while (true)
                {
                    var pcm = new byte[block * 2];
                    for (int i = 0; i < block; i++)
                    {
                        // index runs across blocks, so the sine has no phase jump between them.
                        // Amplitude 8000 keeps the 440 and 880 Hz tones summed in AudioMix at most
                        // 16000, below clipping.
                        var value = (short)(Math.Sin(2 * Math.PI * hz * index / sampleRate) * 8000);
                        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), value);
                        index++;
                    }
                    write(pcm);
                    // The first block is written before any wait, and Stop's cancel ends this wait
                    // at once.
                    if (stop.Token.WaitHandle.WaitOne(100)) break;
                }
            }) { IsBackground = true, Name = Uid };
            thread.Start();
        }

        /// <summary>
        /// Joins the generator, so it blocks until any write in progress returns.
        /// </summary>
        public void Stop() { stop.Cancel(); thread.Join(); }
    }
}

/// CODEC-WISE.md §Audio. The system-audio half of the tone fake: an 880Hz
/// block every 100ms until the capture is told to stop.
public sealed class ToneSystemAudio : ISystemAudio
{
    public IMicrophoneCapture Start(int sampleRate, Action<ReadOnlyMemory<byte>> write)
        => new ToneMicrophone.Tone(sampleRate, 880, write);
}
