using System.Buffers.Binary;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public sealed class AudioRules : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("testsC-audio-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>
    /// 16-bit little-endian samples, two bytes each.
    /// </summary>
    private static byte[] Pcm(params short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), samples[i]);
        return bytes;
    }

    private static short[] Samples(byte[] pcm) =>
        Enumerable.Range(0, pcm.Length / 2).Select(i => BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2))).ToArray();

    // both sources at 50 Hz: a lead of 10 queued samples, a hold of 50
    [Fact]
    public void AudioMix_MixesQueuedSystemAudioIntoTheMicrophone()
    {
        var written = new List<short[]>();
        var mix = new AudioMix(pcm => written.Add(Samples(pcm.ToArray())), true, true, 50);

        // The odd trailing byte is not counted: 12 samples queue, not 13.
        mix.System(Pcm(Enumerable.Repeat((short)1000, 12).ToArray()).Append((byte)7).ToArray());
        Assert.Equal(12, mix.Queued);
        // Mixed with the queue: 32000 + 1000 clips to 32767, leaving 7 queued.
        mix.Microphone(Pcm(32000, 32000, 32000, 32000, 32000));
        // The seven left give 900 = -100 + 1000; the last three pass unmixed.
        mix.Microphone(Pcm(Enumerable.Repeat((short)-100, 10).ToArray()));
        mix.System(Pcm(1000, 1000, 1000, 1000));
        // Four queued, fewer than the lead of 10, are not used: 5, 5 is written as is and Queued
        // stays 4.
        mix.Microphone(Pcm(5, 5));
        // With both sources on, Pad writes nothing here.
        mix.Pad(10);

        Assert.Equal(
            [
                [32767, 32767, 32767, 32767, 32767],
                [900, 900, 900, 900, 900, 900, 900, -100, -100, -100],
                [5, 5],
            ],
            written);
        Assert.Equal(4, mix.Queued);
        mix.System(Pcm(new short[60]));
        // 60 more would make 64; the queue is held to 50.
        Assert.Equal(50, mix.Queued);
    }

    // at 48000 Hz each source offers 30000 samples, then Pad(0.2) and Pad(1.3) twice; bytes per write
    [Theory]
    [InlineData(true, false, "60000")]
    [InlineData(false, true, "60000,36000")]
    [InlineData(false, false, "96000")]
    public void AudioMix_SingleSourceWritesThroughAndPads(bool microphone, bool system, string writes)
    {
        var written = new List<int>();
        // Bytes for a source that is off are never written, so the microphone alone writes its
        // 60000 once. At most one of the three Pad calls writes, and none does for the
        // microphone-only mix.
        var mix = new AudioMix(pcm => written.Add(pcm.Length), microphone, system, 48000);
        mix.Microphone(new byte[60000]);
        mix.System(new byte[60000]);
        mix.Pad(0.2);
        mix.Pad(1.3);
        mix.Pad(1.3);
        Assert.Equal(writes, string.Join(",", written));
    }

    // calls are |-separated hex frames, or sN for N lost frames; "!" means the format is refused
    [Theory]
    [InlineData(16, 1, false, 48000, 16000, "004000400040|00C000C000C0|0000", "004000C0")]
    [InlineData(16, 2, false, 16000, 16000, "00400000|00000000", "0020")]
    [InlineData(24, 1, false, 8000, 16000, "000080000040000000", "0180018000400040")]
    [InlineData(32, 1, true, 16000, 16000, "00000040|00000000", "FF7F")]
    [InlineData(32, 1, false, 16000, 16000, "0000008000000000", "0180")]
    [InlineData(16, 1, false, 16000, 16000, "0040|s2", "00400000")]
    [InlineData(8, 1, false, 16000, 16000, "", "!")]
    [InlineData(16, 1, true, 16000, 16000, "", "!")]
    [InlineData(16, 0, false, 16000, 16000, "", "!")]
    [InlineData(16, 1, false, 0, 16000, "", "!")]
    public void PcmConverter_AveragesIntoTargetSlots(int bits, int channels, bool isFloat, int from, int to, string calls, string expected)
    {
        var format = new PcmFormat(from, channels, bits, isFloat);
        // 8-bit, 16-bit float, zero channels and a zero rate are refused at construction.
        if (expected == "!") { Assert.Throws<ShellException>(() => new PcmConverter(format, to)); return; }
        var converter = new PcmConverter(format, to);
        // Output is 16-bit little-endian mono and covers every frame seen but the last. From 48000
        // to 16000, seven frames make (7 - 1) / 3 = 2 samples; from 8000 to 16000, three frames
        // make 2 × 2 = 4. Lost frames count as silence. Peaks clip to ±32767: float 2.0 gives
        // 7FFF, and the 24- and 32-bit minimums give 8001.
        var output = calls.Split('|').SelectMany(call => call.StartsWith('s')
            ? converter.Convert([], int.Parse(call[1..]))
            : converter.Convert(Convert.FromHexString(call)));
        Assert.Equal(expected, Convert.ToHexString(output.ToArray()));
    }

    // a second of lost frames at 48000 Hz, whose output capacity once overflowed an int
    [Fact]
    public void PcmConverter_ConvertsASecondAtAHighRate()
    {
        var converter = new PcmConverter(new PcmFormat(48000, 1, 16, false), 48000);
        // 48000 lost frames at equal rates give 47999 samples, two bytes each.
        Assert.Equal(2 * 47999, converter.Convert([], 48000).Length);
    }

    [Fact]
    public void WavWriter_FinishRewritesSizes()
    {
        var path = Path.Combine(dir, "a.wav");
        var wav = new WavWriter(path, 48000);
        wav.Append(new byte[] { 1, 2, 3 });
        // 44 header bytes plus 2 data bytes: the odd third byte is not kept.
        Assert.Equal(46, wav.Finish());
        wav.Append(new byte[] { 9, 9 });
        // Bytes appended after Finish don't reach the file, and a second Finish gives the same
        // size.
        Assert.Equal(46, wav.Finish());
        var header = File.ReadAllBytes(path)[..44];
        Assert.Equal((38u, 2u), (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(40))));
        Assert.Equal(WavWriter.Header(48000, 2), header);
        Assert.Equal((1, 1, 48000, 96000, 2, 16), (
            BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(20)), BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(22)),
            BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24)), BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(28)),
            BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(32)), BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(34))));

        var huge = WavWriter.Header(48000, long.MaxValue);
        // Sizes past the 32-bit fields clamp: the RIFF size to uint.MaxValue, the data size to 36
        // less.
        Assert.Equal((uint.MaxValue, uint.MaxValue - 36), (BinaryPrimitives.ReadUInt32LittleEndian(huge.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(huge.AsSpan(40))));

        var dropped = Path.Combine(dir, "b.wav");
        // Disposed without Finish: 44 + 4 bytes on disk, and both size fields still give a zero
        // data length.
        using (var open = new WavWriter(dropped, 16000)) open.Append(new byte[4]);
        var left = File.ReadAllBytes(dropped);
        Assert.Equal((48, 0u, 0u), (left.Length, BinaryPrimitives.ReadUInt32LittleEndian(left.AsSpan(4)) - 36, BinaryPrimitives.ReadUInt32LittleEndian(left.AsSpan(40))));
    }
}
