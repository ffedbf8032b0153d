using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Windows.Media.Control;

namespace Talvelor.Shell;

/// <summary>
/// What Dance Along hears: the running processes, the system's media sessions, and one process
/// tree's own audio through WASAPI process loopback.
/// </summary>
internal sealed class AvatarMusicHost : IAvatarMusicHost
{
    private readonly TagLog log;
    private GlobalSystemMediaTransportControlsSessionManager? sessions;

    public AvatarMusicHost(TagLog log) => this.log = log;

    /// <summary>Process loopback is asked for from Windows 11 (build 22000) on, as the core's message says.</summary>
    [SupportedOSPlatformGuard("windows10.0.22000")]
    public bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    public IReadOnlyList<MusicApp> Apps => MusicApp.Known;

    /// <summary>Every running process with its parent, from a Toolhelp snapshot.</summary>
    public IReadOnlyList<MusicProcess> Processes()
    {
        var found = new List<MusicProcess>();
        var snapshot = Native.NativeMethods.CreateToolhelp32Snapshot(Native.NativeMethods.Th32csSnapProcess, 0);
        if (snapshot == Native.NativeMethods.InvalidHandleValue) throw new ShellException("cannot list processes");
        try
        {
            var entry = new Native.NativeMethods.ProcessEntry32 { Size = (uint)Marshal.SizeOf<Native.NativeMethods.ProcessEntry32>() };
            for (var more = Native.NativeMethods.Process32FirstW(snapshot, ref entry); more; more = Native.NativeMethods.Process32NextW(snapshot, ref entry))
                found.Add(new MusicProcess((int)entry.ProcessId, (int)entry.ParentProcessId, entry.ExeFile));
        }
        finally { Native.NativeMethods.CloseHandle(snapshot); }
        return found;
    }

    /// <summary>The media sessions, each by the app id that reports it and its status in lower case.</summary>
    public IReadOnlyList<MusicSession> Sessions()
    {
        sessions ??= GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().GetAwaiter().GetResult();
        return sessions.GetSessions()
            .Select(s => new MusicSession(s.SourceAppUserModelId ?? "",
                s.GetPlaybackInfo()?.PlaybackStatus.ToString().ToLowerInvariant() ?? ""))
            .ToList();
    }

    /// <summary>
    /// The audio of process <paramref name="pid"/> and its children, asked for as 16-bit stereo at
    /// the rate and handed on as mono. A refusal is a ShellException, which the caller skips.
    /// </summary>
    public IMicrophoneCapture Capture(int pid, int sampleRate, Action<ReadOnlyMemory<byte>> write)
    {
        // Process loopback is activated asynchronously, so the recorder is built and waited for here.
        return WasapiCapture.Running.Open(() =>
        {
            if (!Supported) throw new ShellException("no process loopback");
            return new WasapiRecorderBuilder()
                .WithProcessLoopback((uint)pid, ProcessLoopbackMode.IncludeTargetProcessTree)
                .WithFormat(new WaveFormat(sampleRate, 16, 2))
                .BuildAsync().GetAwaiter().GetResult();
        }, sampleRate, write);
    }

    /// <summary>
    /// Calls <paramref name="tick"/> every interval until the handle is disposed. The next tick is
    /// set only once one is done, so slow lookups never pile up.
    /// </summary>
    public IDisposable Every(TimeSpan interval, Action tick)
    {
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            // An exception on a timer thread would take the shell down.
            try { tick(); }
            catch (Exception e) { log.Warn("avatar music tick failed", new() { ["error"] = e.Message }); }
            try { timer!.Change(interval, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        timer.Change(interval, Timeout.InfiniteTimeSpan);
        return timer;
    }
}
