using System.Buffers.Binary;
using System.Collections.Concurrent;
namespace Talvelor.Shell.Core.Native;

/// CODEC-WISE.md §Audio. Combine microphone and system audio into one
/// recording. When both are requested, the system stream is queued (at most
/// one second of it) and added to the microphone samples once a fifth of a
/// second has built up.
public sealed class AudioMix
{
    private readonly Action<ReadOnlyMemory<byte>> sink;
    private readonly bool withMicrophone;
    private readonly bool withSystem;
    private readonly object gate;
    private readonly Queue<short> queued;
    private readonly int rate;
    private readonly int lead;
    private readonly int hold;
    /// The lead has been queued; system samples are added until the queue
    /// runs dry.
    private bool flowing;
    /// Samples written to the file.
    private long written;

    public AudioMix(Action<ReadOnlyMemory<byte>> write, bool microphone, bool system, int sampleRate)
    {
        sink = write;
        withMicrophone = microphone;
        withSystem = system;
        gate = new object();
        queued = new Queue<short>();
        rate = sampleRate;
        // The lead is a fifth of a second and the hold one second of samples; at 48000 Hz that is
        // 9600 and 48000.
        lead = sampleRate / 5;
        hold = sampleRate;
    }

    /// Samples the system stream holds.
    public int Queued { get { lock (gate) return queued.Count; } }

    /// Microphone PCM. Single-source mode writes it through verbatim; mixed,
    /// queued system audio is added to it once the lead has built up.
    public void Microphone(ReadOnlyMemory<byte> pcm)
    {
        if (!withMicrophone) return;
        lock (gate)
        {
            if (!withSystem)
            {
                Write(pcm);
                return;
            }
            int samples = pcm.Length / 2;
            // The caller's memory is read-only, so mixing works on a copy. An odd trailing byte
            // passes through unmixed.
            byte[] mix = pcm.ToArray();
            // If the queue runs dry mid-block, the rest of that block goes out unmixed, and the
            // lead must build up again before mixing resumes.
            if (!flowing && queued.Count >= lead) flowing = true;
            if (flowing)
                for (int i = 0; i < samples; i++)
                {
                    if (!queued.TryDequeue(out var v)) { flowing = false; break; }
                    var m = BinaryPrimitives.ReadInt16LittleEndian(mix.AsSpan(i * 2));
                    BinaryPrimitives.WriteInt16LittleEndian(mix.AsSpan(i * 2), Clip(m + v));
                }
            Write(mix);
        }
    }

    /// System-audio PCM. Single-source mode writes it through verbatim;
    /// mixed, it is held until the microphone reports.
    public void System(ReadOnlyMemory<byte> pcm)
    {
        if (!withSystem) return;
        lock (gate)
        {
            if (!withMicrophone)
            {
                Write(pcm);
                return;
            }
            var b = pcm.Span;
            // An odd trailing byte is dropped, not carried into the next call. Anything beyond one
            // second is trimmed from the oldest end.
            for (int i = 0; i + 1 < b.Length; i += 2) queued.Enqueue(BinaryPrimitives.ReadInt16LittleEndian(b[i..]));
            while (queued.Count > hold) queued.Dequeue();
        }
    }

    /// Silence up to elapsed-0.3s. With the microphone on it does nothing:
    /// microphone samples in the file must stay in order.
    public void Pad(double elapsed)
    {
        if (withMicrophone) return;
        lock (gate)
        {
            // Only a shortfall is filled. At 48000 Hz, elapsed 1.3s with 30000 written gives 18000
            // zero samples; a negative need writes nothing.
            var need = (long)((elapsed - 0.3) * rate) - written;
            if (need > 0) Write(new byte[need * 2]);
        }
    }

    private void Write(ReadOnlyMemory<byte> pcm) { written += pcm.Length / 2; sink(pcm); }
    /// <summary>
    /// Two loud samples can sum past int16, e.g. 30000 + 10000 = 40000, which saturates to 32767
    /// instead of wrapping.
    /// </summary>
    private static short Clip(int v) => (short)Math.Clamp(v, short.MinValue, short.MaxValue);
}
