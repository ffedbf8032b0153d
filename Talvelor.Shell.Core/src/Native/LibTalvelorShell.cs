using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.Native {
    /// <summary>
    /// Mixes two 16-bit mono streams with the microphone as the clock: system samples wait in a
    /// queue and are summed into each microphone chunk as it arrives. When only one source is
    /// enabled, its chunks pass straight to the writer. All state is guarded by gate, because the
    /// two sources call in from their own threads.
    /// </summary>
    public sealed class AudioMix {
        private Action<ReadOnlyMemory<byte>> write;
        private bool microphone;
        private bool system;
        private readonly object gate = new();
        private readonly Queue<short> queued = new();
        private readonly int rate;
        /// <summary>
        /// Samples that must be buffered before mixing starts, a fifth of a second; at 48000 Hz
        /// that is 9600 samples.
        /// </summary>
        private readonly int lead;
        /// <summary>
        /// Upper bound on the queue, one second of system audio, so latency stays bounded if the
        /// microphone stalls.
        /// </summary>
        private readonly int hold;
        private bool flowing;
        /// <summary>
        /// Count of 16-bit samples passed to the writer, which Pad uses to measure how far the
        /// output lags.
        /// </summary>
        private long written;

        public AudioMix(Action<ReadOnlyMemory<byte>> write, bool microphone, bool system, int sampleRate) {
            this.write = write;
            this.microphone = microphone;
            this.system = system;
            rate = sampleRate;
            lead = sampleRate / 5;
            hold = sampleRate;
        }
        public int Queued { get { lock (gate) return queued.Count; } }

        /// <summary>The mics are live, the system audio catches up.</summary>
        public void Microphone(ReadOnlyMemory<byte> pcm) {
            if (!microphone) return;
            lock (gate) {
                if (!system) {
                    Write(pcm);
                    return;
                }
                // An odd trailing byte is not treated as a frame and passes through unmixed.
                int frames = pcm.Length / 2;
                // Copied because the incoming ReadOnlyMemory cannot be written in place.
                var bytes = pcm.ToArray();
                // Mixing waits until lead samples are queued, which gives system audio a cushion
                // against jitter. When the queue runs dry mid-chunk, flowing is cleared and the
                // queue must refill to lead before mixing resumes, so the rest of that chunk is
                // the microphone alone.
                if (!flowing && queued.Count >= lead) flowing = true;
                if (flowing) {
                    for (int i = 0; i < frames; i++) {
                        if (!queued.TryDequeue(out var sys)) { flowing = false; break; }
                        var span = bytes.AsSpan(i * 2);
                        var mic = BinaryPrimitives.ReadInt16LittleEndian(span);
                        // The sum is taken in int and clipped, so 30000 + 10000 = 40000 becomes
                        // 32767 instead of wrapping negative.
                        BinaryPrimitives.WriteInt16LittleEndian(span, Clip(mic + sys));
                    }
                }
                Write(bytes);
            }
        }

        /// <summary>
        /// With the microphone on, this only queues samples. Output is produced solely by
        /// Microphone calls, so system audio never advances the timeline by itself.
        /// </summary>
        public void System(ReadOnlyMemory<byte> pcm) {
            if (!system) return;
            lock (gate) {
                if (!microphone) {
                    Write(pcm);
                    return;
                }
                var span = pcm.Span;
                // The i + 1 bound skips a lone trailing byte instead of reading past the span.
                for (int i = 0; i + 1 < span.Length; i += 2)
                    queued.Enqueue(BinaryPrimitives.ReadInt16LittleEndian(span[i..]));
                while (queued.Count > hold) queued.Dequeue();
            }
        }

        /// <summary>Silence, so the steps keep in time.</summary>
        public void Pad(double elapsed) {
            // With a microphone, its steady stream already keeps the timeline, so padding applies
            // only to system-only recordings.
            if (microphone) return;
            lock (gate) {
                // The target is elapsed seconds less 0.3 s, in samples, minus what was already
                // written. For example, elapsed 2.0 at 16000 Hz gives 27200; with 20000 written,
                // 7200 zero samples (14400 bytes) are written. A negative gap writes nothing.
                var gap = (long)((elapsed - .3) * rate) - written;
                if (gap > 0) Write(new byte[gap * 2]);
            }
        }

        private void Write(ReadOnlyMemory<byte> pcm) {
            // Counted in samples (bytes / 2), matching the units used in Pad.
            written += pcm.Length / 2;
            write(pcm);
        }

        private static short Clip(int v) => (short)Math.Clamp(v, short.MinValue, short.MaxValue);
    }

    /// <summary>
    /// BlockAlign is the byte size of one interleaved frame; 2 channels at 24 bits gives 6.
    /// </summary>
    public sealed record PcmFormat(int SampleRate, int Channels, int BitsPerSample, bool Float) {
        public int BlockAlign => Channels * BitsPerSample / 8;
    }

    /// <summary>Turns what the microphones and screens return into 16-bit mono at the given rate.</summary>
    public sealed class PcmConverter {
        private readonly PcmFormat from;
        private readonly int toRate;
        /// <summary>
        /// Total input frames seen across all Convert calls, so bin numbers stay continuous between
        /// chunks.
        /// </summary>
        private long input;
        /// <summary>
        /// The open output bin and its running sum and frame count carry over between calls, so a
        /// bin split across two chunks is still averaged once.
        /// </summary>
        private long bin;
        private double sum;
        private int count;
        public PcmConverter(PcmFormat from, int toRate) {
            // Accepts 16-, 24- or 32-bit integer PCM, or 32-bit float only.
            if (from.SampleRate <= 0 || from.Channels <= 0 || from.BitsPerSample is not (16 or 24 or 32)
                || from.Float && from.BitsPerSample != 32) throw new ShellException("unsupported format");
            this.from = from;
            this.toRate = toRate;
        }

        public byte[] Convert(ReadOnlySpan<byte> frames, int silent = 0) {
            var block = from.BlockAlign;
            // A positive silent stands for that many zero frames without reading frames, so gaps
            // still advance the resampling timeline.
            var total = silent > 0 ? silent : frames.Length / block;
            // The capacity is only an estimate of the output size, plus a little slack.
            var output = new List<byte>((int)((long)total * toRate / from.SampleRate * 2 + 8));
            for (int i = 0; i < total; i++) {
                var sum = 0.0;
                if (silent == 0) {
                    var f = frames.Slice(i * block, block);
                    for (int c = 0; c < from.Channels; c++) sum += Sample(f[(c * from.BitsPerSample / 8)..]);
                    sum /= from.Channels;
                }
                // Every input frame lands in its output bin; a finished bin is emitted as the average of its frames.
                var nth = input * toRate / from.SampleRate;
                input++;
                if (nth != bin && count > 0) {
                    var avg = this.sum / count;
                    for (var more = bin; more < nth; more++) Emit(output, avg);
                    this.sum = 0;
                    count = 0;
                }
                // The newest bin stays open until a later frame closes it, so each call's output
                // lags its input by up to one bin.
                bin = nth;
                this.sum += sum;
                count++;
            }
            return output.ToArray();
        }

        /// <summary>One channel, -1 to 1.</summary>
        private double Sample(ReadOnlySpan<byte> s) => from.BitsPerSample switch {
            16 => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768.0,
            24 => ((s[0] | (s[1] << 8) | (s[2] << 16)) << 8 >> 8) / 8388608.0,
            _ => from.Float ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648.0
        };

        private static void Emit(List<byte> output, double v) {
            // Scaled by 32767, rounded and clamped, then stored low byte first (little-endian).
            var s = (short)Math.Clamp(Math.Round(v * 32767), short.MinValue, short.MaxValue);
            output.Add((byte)s);
            output.Add((byte)(s >> 8));
        }
    }

    /// <summary>The recording, one mono 16-bit WAV.</summary>
    public sealed class WavWriter : IDisposable {
        public const int HeaderSize = 44;
        private readonly FileStream file;
        private readonly int sampleRate;
        /// <summary>
        /// Count of PCM bytes appended after the header.
        /// </summary>
        private long data;
        private bool finished;
        private readonly object gate = new();

        public WavWriter(string path, int sampleRate) {
            this.sampleRate = sampleRate;
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // Placeholder header declaring zero data; Finish seeks back and replaces it with the
            // real size.
            file.Write(Header(sampleRate, 0));
        }

        public void Append(ReadOnlyMemory<byte> pcm) {
            lock (gate) {
                // Appends after Finish or Dispose are dropped.
                if (finished || pcm.IsEmpty) return;
                file.Write(pcm.Span);
                data += pcm.Length;
            }
        }

        /// <summary>Finalizes the file and gives back its size.</summary>
        public long Finish() {
            lock (gate) {
                if (!finished) {
                    finished = true;
                    data -= data % 2;  // a torn frame would shift every one after it
                    file.Position = 0;
                    file.Write(Header(sampleRate, data));
                    file.Dispose();
                }
                // Repeated calls return the same size. If Dispose ran first, the header is never
                // rewritten and still declares zero data.
                return HeaderSize + data;
            }
        }

        public void Dispose() {
            lock (gate) {
                finished = true;
                file.Dispose();
            }
        }

        public static byte[] Header(int sampleRate, long dataBytes) {
            var h = new byte[HeaderSize];
            // Capped so that 36 + data in the RIFF size field cannot overflow a uint.
            var data = (uint)Math.Min(dataBytes, uint.MaxValue - 36);
            "RIFF"u8.CopyTo(h);
            // The RIFF size counts everything after its own 8 bytes: the 36 remaining header bytes
            // plus the data.
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), 36 + data);
            "WAVEfmt "u8.CopyTo(h.AsSpan(8));
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);
            BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1);  // PCM
            BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(22), 1);   // mono
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(24), sampleRate);
            // Byte rate is the sample rate times 2 bytes per mono 16-bit sample; the block align
            // below is 2 and the bit depth 16.
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(28), sampleRate * 2);
            BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(32), 2);
            BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(34), 16);
            "data"u8.CopyTo(h.AsSpan(36));
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), data);
            return h;
        }
    }

    /// <summary>A 440 Hz test tone in place of a microphone.</summary>
    public sealed class ToneMicrophone : IMicrophone {
        public const string Uid = "tone";

        public IMicrophoneCapture Start(int sampleRate, string device, Action<ReadOnlyMemory<byte>> write) {
            // A null device selects the tone; any other name besides Uid is rejected.
            if (device != null && device != Uid) throw new ShellException("no such device");
            return new Tone(sampleRate, 440, write);
        }

        public IReadOnlyList<MicrophoneDevice> Devices() =>  [new("Test tone", Uid)];

        /// <summary>
        /// Generates a sine on a background thread in chunks of a tenth of a second, at amplitude
        /// 8000 of 32767. The first chunk is written at once; each later one follows a 100 ms wait.
        /// </summary>
        internal sealed class Tone : IMicrophoneCapture {
            private readonly System.Threading.Thread thread;
            private readonly System.Threading.CancellationTokenSource stop = new();
            public Tone(int sampleRate, int hz, Action<ReadOnlyMemory<byte>> write) {
                thread = new System.Threading.Thread(() => {
                    int size = sampleRate / 10;
                    long n = 0;
                    do {
                        var pcm = new byte[size * 2];
                        for (int i = 0; i < size; i++) {
                            // n keeps counting across chunks, so the phase is continuous at chunk
                            // boundaries.
                            var v = (short)(Math.Sin(2 * Math.PI * hz * n / sampleRate) * 8000);
                            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), v);
                            n++;
                        }
                        write(pcm);
                    } while (!stop.Token.WaitHandle.WaitOne(100));
                }) { IsBackground = true, Name = Uid };
                thread.Start();
            }
            /// <summary>
            /// WaitOne returns true once cancelled, ending the loop; Join then guarantees no write
            /// happens after Stop returns.
            /// </summary>
            public void Stop() {
                stop.Cancel();
                thread.Join();
            }
        }
    }

    /// <summary>An 880 Hz test tone in place of what the system is playing.</summary>
    public sealed class ToneSystemAudio : ISystemAudio {
        public IMicrophoneCapture Start(int sampleRate, Action<ReadOnlyMemory<byte>> write) =>
            new ToneMicrophone.Tone(sampleRate, 880, write);
    }

    public sealed record WindowShot(Pixels Image, string App, string Title = "", WmRect Frame = null, string AppPath = "");

    public sealed record ScreenDisplay(string Id, string Name, bool Current, WmRect Frame);

    /// <summary>Takes screenshots of the screen, a window or a picked area and saves them.</summary>
    public sealed partial class Screenshots {
        private IScreenCapture capture;
        private TagLog log;
        private readonly string dir;
        private readonly Func<long> now;
        private readonly object gate = new();
        /// <summary>
        /// Set to 1 while an area pick is running; changed only through Interlocked and Volatile.
        /// </summary>
        private int selecting;
        /// <summary>
        /// Path and shot of the most recent window capture taken with fly set.
        /// </summary>
        private (string Path, WindowShot Shot)? last;

        public Screenshots(IScreenCapture capture, TagLog log, string dir = null, Func<long> now = null) {
            this.capture = capture;
            this.log = log;
            this.dir = dir ?? DefaultDir;
            this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>The window behind the last window shot kept for it, given once and only for its path.</summary>
        public WindowShot Taken(string path) {
            lock (gate) {
                // Returns the shot only when the path matches, then clears it, so a second call
                // gets null.
                if (last is not var (target, shot) || target != path) return null;
                last = null;
                return shot;
            }
        }

        public static string DefaultDir => Path.Combine(Path.GetTempPath(), "talvelor-screenshots");

        public IReadOnlyList<ScreenDisplay> Displays() => capture.Displays();

        public string Screen(bool withoutTalvelor = false, string display = "", int width = 0) {
            var image = capture.Screen(withoutTalvelor, display) ?? throw new ShellException("unavailable");
            return Save(Fit(image, width), width > 0 ? "thumbnail" : "screen");
        }

        public Dictionary<string, object> Window(long window = 0, int width = 0, bool fly = false) {
            var shot = capture.Window(window) ?? throw new ShellException("no_window");
            var path = Save(Fit(shot.Image, width), width > 0 ? "thumbnail" : "window");
            // A capture without fly clears any kept shot, so Taken cannot return a stale window.
            lock (gate) last = fly ? (path, shot) : null;
            var info = new Dictionary<string, object> { ["path"] = path, ["app"] = shot.App };
            // Title is included only when not blank, and trimmed.
            if (!string.IsNullOrWhiteSpace(shot.Title)) info["title"] = shot.Title.Trim();
            return info;
        }

        /// <summary>One pick at a time, across every agent. The answer comes back when the drag does, from the callback's thread.</summary>
        public void Select(Action<object, string> answer) {
            // The atomic exchange lets exactly one caller claim the picker; a concurrent call gets
            // "busy" at once.
            if (System.Threading.Interlocked.Exchange(ref selecting, 1) == 1) {
                answer(null, "busy");
                return;
            }
            try {
                capture.Select(image => {
                    // Released before saving, so a new pick can begin while the previous image is
                    // still being written.
                    System.Threading.Volatile.Write(ref selecting, 0);
                    if (image == null) {
                        log.Info("screenshot cancelled");
                        answer(null, null);
                        return;
                    }
                    // Saving runs on the thread pool, off the capture callback's thread; a
                    // ShellException becomes the answer's error text.
                    System.Threading.Tasks.Task.Run(() => {
                        try {
                            answer(Save(image, "area"), null);
                        } catch (ShellException e) {
                            answer(null, e.Message);
                        }
                    });
                });
            } catch (ShellException e) {
                // If starting the picker throws, the flag is released here, because the callback
                // will never run.
                System.Threading.Volatile.Write(ref selecting, 0);
                log.Warn("area picker unavailable", new Dictionary<string, object> { ["error"] = e.Message });
                answer(null, e.Message);
            }
        }

        /// <summary>
        /// Only shrinks: 2880x1800 fitted to 1440 becomes 1440x900. Height keeps the aspect ratio
        /// and is at least 1; a zero width or a smaller image is returned unchanged.
        /// </summary>
        public static Pixels Fit(Pixels image, int width) => width > 0 && image.Width > width
            ? ComputerUse.Scale(image, width, Math.Max(1, (int)Math.Round((double)image.Height * width / image.Width)))
            : image;
    }

    /// <summary>The pure half of the picker: the box a drag makes and the crop and dimming straight off the pixels.</summary>
    public static class Area {
        public const int MinSize = 3;

        /// <summary>The box between two points, clamped into the frame; null for a click, too small to mean anything.</summary>
        public static (int X, int Y, int Width, int Height)? FromDrag(int x0, int y0, int x1, int y1, int width, int height) {
            // Corners may be given in any order and are clamped to the frame. A drag from (10,10)
            // to (11,50) is 1 pixel wide, below MinSize, so it yields null.
            var left = Math.Clamp(Math.Min(x0, x1), 0, width);
            var right = Math.Clamp(Math.Max(x0, x1), 0, width);
            var top = Math.Clamp(Math.Min(y0, y1), 0, height);
            var bottom = Math.Clamp(Math.Max(y0, y1), 0, height);
            return right - left >= MinSize && bottom - top >= MinSize
                ? (left, top, right - left, bottom - top)
                : null;
        }

        public static Pixels Crop(Pixels image, int x, int y, int width, int height) {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > image.Width || y + height > image.Height)
                throw new ArgumentOutOfRangeException(nameof(width), "the area is outside the image");
            // Pixels are BGRA, 4 bytes each; each row is copied from source offset ((y + row) *
            // image.Width + x) * 4.
            var bytes = new byte[width * height * 4];
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(image.Bgra, ((y + row) * image.Width + x) * 4, bytes, row * width * 4, width * 4);
            return new Pixels(width, height, bytes);
        }

        public static Pixels Dim(Pixels image) {
            var bytes = new byte[image.Bgra.Length];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = i % 4 == 3 ? (byte)255 : (byte)(image.Bgra[i] * 3 / 5);
            return new Pixels(image.Width, image.Height, bytes);
        }
    }
    /// <summary>
    /// The default members return null or false, so implementers may leave out history holding,
    /// front holding, select-all and object-copy detection.
    /// </summary>
    public interface ISelectionHost {
        bool HasTarget { get; }
        bool ModifiersHeld();
        uint Sequence();
        IClipboardSnapshot Snapshot();
        void Copy();
        string ReadText();

        IDisposable HoldHistory() => null;

        IDisposable HoldFront() => null;

        bool SelectAllInFocusedField() => false;

        bool CopiedObject() => false;
    }
}
