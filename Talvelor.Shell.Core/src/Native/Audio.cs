using System.Buffers.Binary;
using System.Runtime.InteropServices;
namespace Talvelor.Shell.Core.Native;

/// Describes interleaved frames before conversion. Interleaved means samples
/// of different channels alternate one after another.
public sealed record PcmFormat(int SampleRate, int Channels, int BitsPerSample, bool Float)
{
    /// <summary>
    /// Bytes per frame, e.g. 2 channels of 24-bit give 6.
    /// </summary>
    public int BlockAlign => Channels * BitsPerSample / 8;
}

/// CODEC-WISE.md §Audio. Each output sample is the mean of the channel
/// averages of the input frames that fall into it. The accumulator survives
/// across calls so a boundary between two buffers splits a target frame
/// rather than starting a new one.
public sealed class PcmConverter
{
    private readonly PcmFormat format;
    private readonly int targetRate;
    private long inputFrames;
    private long currentBin;
    private double binSum;
    private int binCount;

    public PcmConverter(PcmFormat from, int toRate)
    {
        // Float is only read at 32 bits, so 16- or 24-bit float is refused here rather than
        // misread later.
        var ok = from.SampleRate > 0
                 && from.Channels > 0
                 && from.BitsPerSample is 16 or 24 or 32
                 && (!from.Float || from.BitsPerSample == 32);
        if (!ok) throw new Core.App.ShellException("unsupported format");
        format = from;
        targetRate = toRate;
    }

    /// frames holds whole interleaved frames. silent > 0 means frames
    /// may be empty and that many have been lost upstream; each one converts
    /// exactly like silence, so the output keeps the same time grid.
    public byte[] Convert(ReadOnlySpan<byte> frames, int silent = 0)
    {
        var bytes = format.BlockAlign;
        // With silent set, frames is never read, and each lost frame adds a zero to the running
        // mean.
        var count = silent > 0 ? silent : frames.Length / bytes;
        var output = new List<byte>((int)((long)count * targetRate / format.SampleRate * 2 + 8));
        for (int f = 0; f < count; f++)
        {
            double sum = 0;
            if (silent == 0)
            {
                var frame = frames.Slice(f * bytes, bytes);
                for (int ch = 0; ch < format.Channels; ch++)
                    sum += Sample(frame[(ch * format.BitsPerSample / 8)..]);
                sum /= format.Channels;
            }
            // Output slot of this input frame. From 48000 to 16000, frames 0-2 fall in slot 0 and
            // frame 3 in slot 1.
            var bin = inputFrames * targetRate / format.SampleRate;
            inputFrames++;
            // A slot is emitted only when a frame of a later slot arrives, so the last open slot
            // waits in the accumulator for the next call. When upsampling, one frame can skip
            // slots and the closed mean repeats for each; 8000 to 16000 emits every mean twice.
            if (bin != currentBin && binCount > 0)
            {
                var mean = binSum / binCount;
                for (long b = currentBin; b < bin; b++) Emit(output, mean);
                binSum = 0;
                binCount = 0;
            }
            currentBin = bin;
            binSum += sum;
            binCount++;
        }
        return output.ToArray();
    }

    /// Little-endian sample read at the source depth, scaled to [-1, 1].
    private double Sample(ReadOnlySpan<byte> s)
    {
        // 24-bit values are sign-extended by shifting the top byte into bit 31 and back, so FF FF
        // FF gives -1. Integer depths divide by 2^(bits-1), mapping the most negative value to
        // exactly -1.
        return format.BitsPerSample switch
        {
            16 => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768.0,
            24 => ((s[0] | (s[1] << 8) | (s[2] << 16)) << 8 >> 8) / 8388608.0,
            _ => format.Float ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(s)) : BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648.0,
        };
    }

    /// The converter writes its output as little-endian int16.
    private static void Emit(List<byte> output, double v)
    {
        // Input beyond ±1 is clamped, not wrapped. Scaling by 32767 maps -1.0 to -32767, never
        // -32768.
        var bits = (short)Math.Clamp(Math.Round(v * 32767), short.MinValue, short.MaxValue);
        output.Add((byte)bits);
        output.Add((byte)(bits >> 8));
    }
}

/// CODEC-WISE.md §Audio. Writes 16-bit mono PCM to a .wav whose RIFF and
/// data sizes read zero until <see cref="Finish"/> rewrites them.
public sealed class WavWriter : IDisposable
{
    public const int HeaderSize = 44;
    private readonly FileStream file;
    private readonly int rate;
    private long data;
    private bool finished;
    private readonly object gate = new();

    public WavWriter(string path, int sampleRate)
    {
        rate = sampleRate;
        // FileShare.Read lets another reader open the recording while it is still being written.
        file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        // The placeholder header has zero sizes until Finish rewrites it.
        file.Write(Header(sampleRate, 0));
    }

    public void Append(ReadOnlyMemory<byte> pcm)
    {
        lock (gate)
        {
            // After Finish or Dispose, appends are dropped.
            if (finished || pcm.IsEmpty) return;
            file.Write(pcm.Span);
            data += pcm.Length;
        }
    }

    /// Rewrites both sizes and closes the file; returns the length of the
    /// finished file.
    public long Finish()
    {
        lock (gate)
        {
            if (!finished)
            {
                finished = true;
                // An odd trailing byte is not a frame; a reader that kept it
                // drags every sample after it by one byte.
                data -= data % 2;
                file.Position = 0;
                file.Write(Header(rate, data));
                file.Dispose();
            }
            // Repeated calls return the same length without touching the closed file.
            return HeaderSize + data;
        }
    }

    /// <summary>
    /// Disposing without Finish leaves both header sizes at zero.
    /// </summary>
    public void Dispose() { lock (gate) { finished = true; file.Dispose(); } }

    /// The header of a 16-bit mono PCM .wav.
    public static byte[] Header(int sampleRate, long dataBytes)
    {
        var h = new byte[HeaderSize];
        // The header's chunk sizes are unsigned 32-bit.
        var n = (uint)Math.Min(dataBytes, uint.MaxValue - 36);
        "RIFF"u8.CopyTo(h);
        // Capping n at uint.MaxValue - 36 keeps 36 + n from wrapping.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), 36 + n);
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);
        // Format 1 is integer PCM; the next field sets one channel.
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(24), sampleRate);
        // Byte rate for mono 16-bit; 48000 Hz gives 96000.
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(28), sampleRate * 16 / 8);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(34), 16);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), n);
        return h;
    }
}
