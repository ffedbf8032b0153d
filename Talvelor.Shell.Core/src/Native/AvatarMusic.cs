using System;
using System.Collections.Generic;
using System.Linq;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

// Lets the hero listen to whatever music is playing, so Dance Along moves.
// Sessions say whether an app is playing music. The captured stream is
// what is played along to. Capture is per process.
public sealed class AvatarMusic
{
    /// <summary>
    /// Requested from the host and stamped on every chunk. At this rate a 4800-frame chunk is 0.2
    /// s, which is the step Append adds to the silence count for each silent chunk.
    /// </summary>
    public const int SampleRate = 24000;

    // 0.2 seconds. Each chunk leaves the process separately.
    public const int ChunkFrames = 4800;

    // After this much silence Dance Along goes back to sitting still. The
    // stream of a paused, finished or cacheing app is silence, so only
    // music keeps it going.
    public const double IdleAfter = 10;

    // A chunk whose loudest sample is below this counts as silence.
    public const float SilentPeak = 0.0001f;

    // Processes and sessions are not looked for on every tick.
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);
    private const int SessionTicks = 2;  // 0.5s
    private const int ProcessTicks = 8;  // 2s

    public const string Unsupported =
        "Dance Along needs Windows 11 to hear Spotify or Apple Music.";

    private IAvatarMusicHost _host;
    private TagLog _log;
    public AvatarMusic(IAvatarMusicHost host, TagLog log,
                       Func<long>? now = null)
    {
        _host = host;
        _log = log;
        // Readings are milliseconds, which Heard and FillGap compare, so a substituted clock must
        // use the same unit.
        _now = now ?? (() => Environment.TickCount64);
        _switching = new object();
        _control = new object();
        _running = new List<(MusicApp A, int Pid)>();
        _sessions = Array.Empty<MusicSession>();
        _failed = new();
        _sample = new object();
        _pending = new List<float>();
    }

    // Base64 chunks with their sample rate, and the player status.
    public Action<string, int>? Audio { get; set; }
    public Action<string>? Player { get; set; }
    /// <summary>
    /// Empty string while nothing is being captured.
    /// </summary>
    public string Captured
    {
        get { lock (_control) return _captured?.A.Kind ?? ""; }
    }

    private readonly Func<long> _now;
    private readonly object _switching;
    private readonly object _control;
    private bool _on;
    private IDisposable? _loop;
    private long _ticks;
    private List<(MusicApp A, int Pid)> _running;
    private IReadOnlyList<MusicSession> _sessions;
    private (MusicApp A, int Pid)? _captured;
    private IMicrophoneCapture? _capture;
    private readonly HashSet<(string Kind, int Pid)> _failed;
    private string? _reported;
    private bool _waitingLogged;
    private bool _lookFailed;

    // The audio thread takes only this lock, so it never waits on the
    // timer's control lock.
    private readonly object _sample;
    /// <summary>
    /// Turning on, Start and Stop each bump this. A capture's callback keeps the value that was
    /// current when it began, so Heard drops samples from any older capture.
    /// </summary>
    private int _generation;  // guarded by _sample
    private readonly List<float> _pending;
    private long _lastSample;
    private double _silentFor;

    private void Start((MusicApp A, int Pid) target)
    {
        int gen;
        // Bumped before the host starts capturing, so the new callback's first sample already
        // matches and late samples from the previous capture do not.
        lock (_sample) gen = ++_generation;
        try
        {
            _capture = _host.Capture(target.Pid, SampleRate,
                pcm => Heard(gen, pcm));
            _captured = target;
            _waitingLogged = false;
            _log.Info("dance along listening",
                new Dictionary<string, object> { ["app"] = target.A.Kind });
        }
        catch (ShellException e)
        {
            // Target skips this pid until a process refresh no longer lists it. A restarted app
            // has a new pid and is tried again.
            _failed.Add((target.A.Kind, target.Pid));
            _log.Warn("dance along: capture failed",
                new Dictionary<string, object>
                {
                    ["app"] = target.A.Kind,
                    ["error"] = e.Message
                });
        }
    }

    private void StopCapture(IMicrophoneCapture? c)
    {
        try { c?.Stop(); }
        catch (Exception e)
        {
            _log.Warn("dance along: capture did not stop",
                new Dictionary<string, object> { ["error"] = e.Message });
        }
    }

    // Music in another app does not make this one play.
    private void Report()
    {
        var state = _captured is { } c
            ? State(c.A, _sessions)
            : null;
        // Player hears only changes, and is told null when nothing is captured or the app shows no
        // session.
        if (state == _reported)
        {
            return;
        }
        _reported = state;
        Player?.Invoke(state);
    }

    // Turns it on, or off. Turning it on needs Windows 11, because that
    // is the least it needs to hear anything.
    public void Set(bool turnOn)
    {
        lock (_switching)
        {
            if (!turnOn)
            {
                Stop();
                return;
            }
            // Checked before _on is set, so a throw leaves it off.
            if (!_host.Supported)
            {
                throw new ShellException(Unsupported);
            }
            lock (_control)
            {
                if (_on)
                {
                    return;
                }
                _on = true;
                // From 0 the first tick refreshes both processes and sessions, since 0 is a
                // multiple of both tick counts.
                _ticks = 0;
                _waitingLogged = false;
                _lookFailed = false;
                lock (_sample)
                {
                    _generation++;
                    _pending.Clear();
                    _silentFor = 0;
                    // Starts the gap clock now, so FillGap does not count the time it was off as
                    // silence.
                    _lastSample = _now();
                }
            }
            _log.Info("dance along on");
            // Started outside _control. _on is already true, so a Tick that runs before _loop is
            // stored still does its work. Stop is only reached through Set, which _switching holds
            // off.
            var loop = _host.Every(Interval, Tick);
            lock (_control)
            {
                _loop = loop;
            }
        }
    }

    private void Stop()
    {
        IDisposable? loop;
        IMicrophoneCapture? capture;
        lock (_control)
        {
            if (!_on)
            {
                return;
            }
            _on = false;
            // Taken and cleared under the lock, then disposed and stopped after it is released. A
            // Tick that gets the lock afterwards sees _on false and returns.
            loop = _loop;
            capture = _capture;
            _loop = null;
            _capture = null;
            _captured = null;
            _running = new List<(MusicApp A, int Pid)>();
            _sessions = Array.Empty<MusicSession>();
            _failed.Clear();
            _reported = null;
            lock (_sample)
            {
                // Drops samples still arriving from the capture being stopped.
                _generation++;
                _pending.Clear();
                _silentFor = 0;
            }
        }
        loop?.Dispose();
        StopCapture(capture);
        _log.Info("dance along off");
    }

    public void Tick()
    {
        lock (_control)
        {
            if (!_on)
            {
                return;
            }
            var tick = _ticks++;
            // Runs first on every tick, so silence is counted even while the lookups below throw.
            FillGap();
            try
            {
                if (tick % ProcessTicks == 0)
                {
                    _running = Roots(_host.Processes());
                    // Forgets failures for pids that are no longer running.
                    _failed.RemoveWhere(f => !_running.Any(
                        r => r.A.Kind == f.Kind && r.Pid == f.Pid));
                }
                if (tick % SessionTicks == 0)
                {
                    _sessions = _host.Sessions();
                }
                if (tick % ProcessTicks == 0)
                {
                    // Reached only on a process tick where both lookups got through, so repeated
                    // failures log one warning until then.
                    _lookFailed = false;
                }
            }
            catch (Exception e)
            {
                // Inside this timer it would take the whole shell down.
                if (!_lookFailed)
                {
                    _lookFailed = true;
                    _log.Warn("dance along: could not look for music apps",
                        new Dictionary<string, object> { ["error"] = e.Message });
                }
            }
            // Runs even after a failed lookup, on the last lists that were read.
            Follow();
        }
    }

    // Each app's one process tree. More than one and the pid does not say
    // which.
    private List<(MusicApp A, int Pid)> Roots(
        IReadOnlyList<MusicProcess> processes)
    {
        var roots = new List<(MusicApp A, int Pid)>();
        foreach (var a in _host.Apps)
        {
            if (MusicProcess.Root(processes, a.Exe) is { } pid)
            {
                roots.Add((a, pid));
            }
        }
        return roots;
    }

    private void Follow()
    {
        var target = Target();
        // The old capture is stopped before the new one starts. If Start fails, nothing is
        // captured until a later tick.
        if (target != _captured)
        {
            var old = _capture;
            _capture = null;
            _captured = null;
            StopCapture(old);
            if (target is {} t)
            {
                Start(t);
            }
        }
        // Logged once per wait, because turning on and Start reset the flag.
        if (_captured == null && !_waitingLogged)
        {
            _waitingLogged = true;
            _log.Info("dance along: waiting for Spotify or Apple Music");
        }
        Report();
    }

    // The capture already running, while it is still in a root and
    // either playing or nothing else is. Otherwise a playing one, then
    // the first.
    private (MusicApp A, int Pid)? Target()
    {
        // A pid that failed is not tried again while it keeps running.
        var roots = _running
            .Where(r => !_failed.Contains((r.A.Kind, r.Pid))).ToList();
        if (roots.Count == 0)
        {
            return null;
        }
        var playing = roots.Where(r => Playing(r.A)).ToList();
        // Suppose Spotify is captured and paused while Apple Music plays: the capture moves to
        // Apple Music. With nothing playing it stays on Spotify.
        if (_captured is {} c && roots.Contains(c)
            && (playing.Count == 0 || playing.Contains(c)))
        {
            return c;
        }
        return playing.Count > 0
            ? playing[0]
            : roots[0];
    }

    private bool Playing(MusicApp a) => _sessions.Any(
        s => a.Session(s.App) && s.Status == "playing");

    // An app that shows no session says nothing. A playing session is
    // music or other, and only paused or stopped ones make it paused.
    public static string? State(MusicApp app, IReadOnlyList<MusicSession> sessions)
    {
        var statuses = sessions
            .Where(s => app.Session(s.App))
            .Select(s => s.Status)
            .ToList();
        // Any playing session wins. [paused, playing] gives music or other, [paused, stopped]
        // gives paused, and a list holding any other status, or no session, gives null.
        if (statuses.Contains("playing"))
        {
            return app.Songs
                ? "music"
                : "other";
        }
        return statuses.Count > 0
            && statuses.All(s => s == "paused" || s == "stopped")
            ? "paused"
            : null;
    }

    // Only from the capture it is still on. The generation is how this
    // knows.
    private void Heard(int gen, ReadOnlyMemory<byte> pcm)
    {
        lock (_sample)
        {
            if (gen != _generation)
            {
                return;
            }
            // Marks the capture as live for FillGap.
            _lastSample = _now();
            // The low-high byte pairs are read as little-endian on every
            // platform, and every supported host is little-endian.
            var samples = new float[pcm.Span.Length / 2];
            // An odd trailing byte is dropped. -32768 maps to -1 and 32767 to just under 1.
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = System.Buffers.Binary.BinaryPrimitives
                    .ReadInt16LittleEndian(pcm.Span[(i * 2)..]) / 32768f;
            }
            // Append may invoke Audio, which then runs while holding _sample. That happens here
            // from the capture callback and from the timer in FillGap.
            Append(samples);
        }
    }

    // A capture that has been quiet for 0.3 seconds or more gets silence
    // for the gap, up to a second, so the nap still comes.
    private void FillGap()
    {
        lock (_sample)
        {
            var now = _now();
            var missing = (now - _lastSample) / 1000.0;
            // Ticks come every 250 ms, so a stalled capture gets about 0.5 s of silence every
            // other tick: 12000 zero samples, 2.5 chunks.
            if (missing < 0.3)
            {
                return;
            }
            // Moved even when nothing is added, so the gap never builds up past the nap.
            _lastSample = now;
            // Nothing should be added once the nap is due.
            if (_silentFor > IdleAfter)
            {
                return;
            }
            // Capped at one second, so a 3 s gap adds 24000 zeros, five silent chunks.
            Append(new float[(int)(Math.Min(missing, 1)
                * SampleRate)]);
        }
    }

    // Whole chunks leave now.
    // A chunk holding nothing louder than SilentPeak adds to the
    // nap, and one holding any sets it back to 0.
    private void Append(float[] added)
    {
        // Between calls _pending keeps fewer than ChunkFrames samples. 10000 in gives two chunks
        // out and 400 kept.
        _pending.AddRange(added);
        // The span reads _pending's storage directly, so _pending must not change until the loop
        // ends. The sent samples are removed after it.
        var all = System.Runtime.InteropServices.CollectionsMarshal
            .AsSpan(_pending);
        int cut = 0;
        while (all.Length - cut >= ChunkFrames)
        {
            var c = all.Slice(cut, ChunkFrames);
            cut += ChunkFrames;
            float peak = 0;
            foreach (var x in c)
            {
                peak = Math.Max(peak, Math.Abs(x));
            }
            // Each silent chunk adds 0.2 s. After 51 in a row (10.2 s) chunks stop going out, and
            // the first loud chunk resets the count and is sent.
            _silentFor = peak < SilentPeak
                ? _silentFor + 0.2
                : 0;
            // Past IdleAfter nothing goes out.
            if (_silentFor > IdleAfter)
            {
                continue;
            }
            // Raw float32 samples in the host's byte order: 4800 × 4 = 19200 bytes, 25600 Base64
            // characters.
            Audio?.Invoke(Convert.ToBase64String(
                System.Runtime.InteropServices.MemoryMarshal
                    .AsBytes(c).ToArray()), SampleRate);
        }
        _pending.RemoveRange(0, cut);
    }
}
