using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// What was said into the microphone, and optionally what the system played, held in a wav file
/// until the take is stopped, so a local model can turn it into text.
///
/// Each slot holds one recording at a time, with its own devices and its own file.
/// </summary>
public sealed class Recorder
{
    /// <summary>The sample rate the recognizers expect.</summary>
    public const int SampleRate = 16000;

    private IMicrophone microphone;
    private TagLog log;
    private ISystemAudio? systemAudio;
    private IAppAudio? appAudio;
    private Action<string, string>? ended;

    /// <summary>One recording per slot: <c>""</c> is the unnamed one, and a named slot is its own take, from its own device, into its own file.</summary>
    private readonly Dictionary<string, State> recordings = new();
    private readonly object gate = new();
    private readonly Func<DateTime> now;

    /// <summary>
    /// Whether there is a capture in flight, so someone dictating can see that what is being said
    /// is being heard.
    /// </summary>
    public bool Recording
    {
        get
        {
            lock (gate)
            {
                // True while any slot holds a take.
                return recordings.Count > 0;
            }
        }
    }

    /// <param name="ended">Called once with the slot and the source that stopped arriving.</param>
    public Recorder(
        IMicrophone microphone,
        TagLog log,
        Func<DateTime>? now = null,
        ISystemAudio? systemAudio = null,
        IAppAudio? appAudio = null,
        Action<string, string>? ended = null)
    {
        this.microphone = microphone;
        this.log = log;
        this.systemAudio = systemAudio;
        this.appAudio = appAudio;
        this.ended = ended;
        this.now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Reports a take whose microphone or system source has failed: a device that changed format
    /// or was unplugged raises nothing of its own, so the take's watch asks.
    /// </summary>
    /// <remarks>
    /// The state is read and marked under the lock; the log and the callback run after it is
    /// released.
    /// </remarks>
    private void CheckInputs(string slot, State state)
    {
        string? source;
        lock (gate)
        {
            // Stop or Abort may have removed this take, or a newer take may hold the slot, so an
            // old watch stays silent.
            if (state.Ended || !recordings.TryGetValue(slot, out var current) || !ReferenceEquals(current, state))
            {
                return;
            }

            var microphoneFailed = state.Microphone?.Failed == true;
            if (!microphoneFailed && state.System?.Failed != true)
            {
                return;
            }

            // Marked under the lock so that the loss is reported only once.
            state.Ended = true;
            // When both sources have failed, the microphone is the one reported.
            source = microphoneFailed ? "microphone" : "system";
        }

        log.Warn("recording source lost", new Dictionary<string, object?>
        {
            ["slot"] = slot,
            ["source"] = source,
        });
        ended?.Invoke(slot, source);
    }

    /// <summary>
    /// Starts the capture, from the device that was asked for when there is one.
    /// </summary>
    /// <remarks>
    /// When the asked-for device refuses, the default one is used in its place, and
    /// <paramref name="usedDefault"/> says so.
    /// </remarks>
    private IMicrophoneCapture Open(string device, Action<ReadOnlyMemory<byte>> write, out bool usedDefault)
    {
        if (!string.IsNullOrEmpty(device))
        {
            try
            {
                // An out parameter must be set before returning; if Start throws a ShellException,
                // this is set again below.
                usedDefault = false;
                return microphone.Start(SampleRate, device, write);
            }
            catch (ShellException)
            {
                // The next call takes the default device, the one any other command uses.
            }
        }

        // Only a ShellException from the named device leads here; any other exception from it
        // propagates.
        usedDefault = true;
        return microphone.Start(SampleRate, null, write);
    }

    /// <summary>
    /// Starts a take in <paramref name="slot"/> into the wav file at <paramref name="path"/>: the
    /// microphone, the system's sound (or one app's, when <paramref name="app"/> names it and app
    /// capture is supported), or both mixed.
    /// </summary>
    public void Start(string path, string? device, bool withMicrophone, bool withSystem, string slot = "", string? app = null)
    {
        var state = new State(path);
        lock (gate)
        {
            // The take holds its slot before its captures open, so a second start waits for Stop.
            if (!recordings.TryAdd(slot, state))
            {
                throw new ShellException("busy");
            }
        }

        try
        {
            state.Wav = new WavWriter(path, SampleRate);
            state.Mix = new AudioMix(state.Wav.Append, withMicrophone, withSystem, SampleRate);
            state.StartedAt = now();
            var usedDefault = false;
            if (withMicrophone)
            {
                state.Microphone = Open(device ?? "", state.Mix.Microphone, out usedDefault);
            }

            if (withSystem)
            {
                state.System = !string.IsNullOrEmpty(app) && appAudio is { Supported: true }
                    ? appAudio.Start(app, SampleRate, state.Mix.System)
                    : (systemAudio ?? throw new ShellException("unsupported")).Start(SampleRate, state.Mix.System);
            }

            // Without the microphone, silence fills the gaps the system stream leaves.
            state.Clock = new Timer(_ => state.Mix.Pad((now() - state.StartedAt).TotalSeconds), null, WatchEvery, WatchEvery);
            state.Watch = new Timer(_ => CheckInputs(slot, state), null, WatchEvery, WatchEvery);
            log.Info("recording started", new Dictionary<string, object?>
            {
                ["slot"] = slot,
                ["microphone"] = withMicrophone,
                ["system"] = withSystem,
                ["defaultDevice"] = usedDefault,
            });
        }
        catch
        {
            lock (gate)
            {
                recordings.Remove(slot);
            }

            Release(state);
            state.Wav?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stops the take in <paramref name="slot"/>, finishes its file and reports what it holds.
    /// </summary>
    public RecordingResult Stop(string slot = "")
    {
        State state;
        lock (gate)
        {
            // A slot whose captures have not opened counts as idle and stays in the table.
            if (!recordings.TryGetValue(slot, out state!) || !state.Started)
            {
                throw new ShellException("idle");
            }

            // The take is removed under the lock, so a second Stop or an Abort cannot finish the
            // same file again.
            recordings.Remove(slot);
        }

        // Stopping the captures and writing the file happen outside the lock, so other slots are
        // not held up meanwhile.
        var bytes = Finish(state);
        // The duration is wall time since the take started, not a figure worked out from the byte
        // count.
        var durationMs = (long)(now() - state.StartedAt).TotalMilliseconds;
        log.Info("recording stopped", new Dictionary<string, object?>
        {
            ["bytes"] = bytes,
            ["durationMs"] = durationMs,
            ["slot"] = slot,
        });
        // Nothing was heard at all: a file the size of its header.
        if (bytes <= WavWriter.HeaderSize)
        {
            // This also covers a file that could not be written, which Finish reports as 0 bytes.
            throw new ShellException("unavailable");
        }

        return new RecordingResult(state.Path, bytes, durationMs);
    }

    /// <summary>
    /// Stops every take without reporting anything to whoever might be waiting. Idempotent with
    /// Stop.
    /// </summary>
    public void Abort()
    {
        List<State> all;
        lock (gate)
        {
            // The takes are copied and cleared under the lock, then finished outside it.
            all = [.. recordings.Values];
            recordings.Clear();
        }

        // A take with no capture open has nothing to stop or finish.
        foreach (var state in all.Where(s => s.Started))
        {
            Finish(state);
        }
    }

    /// <summary>Stops the timers and the captures of a take, tolerating ones that never opened.</summary>
    private void Release(State state)
    {
        // The timers go first, so no new tick fires while the captures are being stopped.
        state.Watch?.Dispose();
        state.Clock?.Dispose();

        foreach (var c in new[] { state.Microphone, state.System })
        {
            try
            {
                // Each capture is stopped on its own, so one failing to stop still lets the other
                // stop. Exceptions of any other type propagate.
                c?.Stop();
            }
            catch (Exception e) when (e is ShellException or InvalidOperationException)
            {
                log.Warn("recording did not stop cleanly", new Dictionary<string, object?> { ["error"] = e.Message });
            }
        }
    }

    /// <summary>Releases a take and finishes its file; a file that cannot be written counts as empty.</summary>
    private long Finish(State state)
    {
        Release(state);
        try
        {
            return state.Wav.Finish();
        }
        catch (IOException e)
        {
            log.Warn("recording not written", new Dictionary<string, object?> { ["error"] = e.GetType().Name });
            return 0;
        }
    }

    /// <summary>How often the sources of a take are checked for failure.</summary>
    public static readonly TimeSpan WatchEvery = TimeSpan.FromMilliseconds(500);

    private sealed class State
    {
        /// <summary>
        /// These are assigned after construction and are null until then.
        /// </summary>
        public WavWriter Wav = null!;
        public AudioMix Mix = null!;
        public IMicrophoneCapture? Microphone;
        public IMicrophoneCapture? System;
        public Timer? Clock;
        public Timer? Watch;
        public bool Ended;
        public State(string path) => Path = path;

        public string Path { get; }
        public DateTime StartedAt;

        /// <summary>
        /// A take counts as started once either capture is set; Stop and Abort both depend on this.
        /// </summary>
        public bool Started => Microphone is not null || System is not null;
    }
}
