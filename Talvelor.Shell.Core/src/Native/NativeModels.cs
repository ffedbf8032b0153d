/*
 * Enums for HUD style, location access and PopBar and snippet input kinds, plus the narrower host
 * interfaces that IShellPlatform exposes as properties. The audio sources share one shape: each
 * capture call takes a sample rate and a callback that receives raw byte chunks, and returns an
 * IMicrophoneCapture. Those sources are the app, music-process, microphone and system audio hosts.
 * Several hosts report results through callbacks, for example clipboard watching, screen selection
 * and snippet replacement. Others, such as the avatar and music hosts, schedule work through a
 * delay or interval call.
 */
using System;
using System.Collections.Generic;
using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Three styles only, so any new HUD look needs a new member here.
/// </summary>
public enum HudStyle { Info, Success, Error }

public enum LocationAccess { Allowed, Denied, Unavailable }

/// <summary>
/// Mixes pointer, key and visibility kinds (Shown, Hidden) in one enum, so a handler that switches
/// on it sees all of them.
/// </summary>
public enum PopBarInputKind { LeftDown, LeftUp, Move, RightDown, Wheel, Key, CopyKey, Shown, Hidden }

public enum SnippetInputKind { Typed, Backspace, Reset, Click }

// The island's child host.
public interface IIslandViewHost
{
    /// <summary>
    /// Both view hosts expose a Native flag next to Render.
    /// </summary>
    bool Native { get; }
    void Render(string window, IslandLook look);
}

public interface IPopBarViewHost
{
    bool Native { get; }
    void Render(string window, PopBarLook look);
}

public interface IAppAudio
{
    bool Supported { get; }
    /// <summary>
    /// Same capture shape as the other audio hosts, plus an app name to select the source.
    /// </summary>
    IMicrophoneCapture Start(string app, int sampleRate, Action<ReadOnlyMemory<byte>> write);
}

public interface IAvatarHost
{
    IReadOnlyList<IslandMonitor> Monitors();
    string PointerMonitor();
    /// <summary>
    /// The returned rect is nullable, so callers must handle no frame coming back.
    /// </summary>
    IslandRect? Show(string window, IslandRect frame);
    void Clip(string window, IReadOnlyList<IslandRect> rects);
    void Hide(string window);
    void Focus(string window, bool on);
    void Capture(string window, bool shown);
    double RefreshRate(string display);
    /// <summary>
    /// Returns position and button state through out parameters alongside a bool result.
    /// </summary>
    bool Pointer(out int x, out int y, out bool pressed);
    string Menu(string window, IReadOnlyList<AvatarMenuItem> items);
    /// <summary>
    /// Takes a delay and an action instead of returning a timer object.
    /// </summary>
    void After(TimeSpan delay, Action run);
}

public interface IAvatarMusicHost
{
    bool Supported { get; }
    IReadOnlyList<MusicApp> Apps { get; }
    IReadOnlyList<MusicProcess> Processes();
    IReadOnlyList<MusicSession> Sessions();
    /// <summary>
    /// Selects the audio source by process id instead of by device or app name.
    /// </summary>
    IMicrophoneCapture Capture(int pid, int sampleRate, Action<ReadOnlyMemory<byte>> write);
    /// <summary>
    /// Hands back an IDisposable, so the caller owns the lifetime of the returned handle.
    /// </summary>
    IDisposable Every(TimeSpan interval, Action tick);
}

public interface IClipboardWatcher
{
    void Watch(Action<ClipboardRead> copied);
}

public interface IFileManagerReader
{
    FileManagerAnswer Read(bool selected);
}

public interface IInstalledApplications
{
    InstalledApplicationCatalog Scan();
    bool Launch(string path, string bundleId, IReadOnlyList<string> files);
}

public interface ILocator
{
    LocationAccess Access();
    /// <summary>
    /// The timeout bounds the call, and the result always comes back as a LocationFix value.
    /// </summary>
    LocationFix Fix(TimeSpan timeout);
}

public interface IMicrophone
{
    IMicrophoneCapture Start(int sampleRate, string device, Action<ReadOnlyMemory<byte>> write);
    IReadOnlyList<MicrophoneDevice> Devices();
}

public interface IScreenCapture
{
    IReadOnlyList<ScreenDisplay> Displays();
    /// <summary>
    /// Takes a flag to leave Talvelor out and a display id, the id coming from Displays.
    /// </summary>
    Pixels Screen(bool withoutTalvelor, string display);
    WindowShot Window(long window);
    /// <summary>
    /// The chosen pixels arrive through a callback rather than a return value.
    /// </summary>
    void Select(Action<Pixels> done);
}

public interface ISnippetKeywordHost
{
    void Watch(IReadOnlyList<string> keywords, Action<SnippetKeywordOutput> output);
    bool Current(SnippetKeywordMatch match);
    /// <summary>
    /// erase, text and cursorFromEnd together describe the replacement, and the answer goes to an
    /// (object, string) callback.
    /// </summary>
    void Replace(nint window, int erase, string text, int cursorFromEnd, Action<object, string> answer);
}

public interface ISystemAudio
{
    IMicrophoneCapture Start(int sampleRate, Action<ReadOnlyMemory<byte>> write);
}

public interface IThumbnails
{
    bool Write(string path, int size, string output);
}

public interface IWindowManager
{
    WmTarget Target();
    /// <summary>
    /// The resize flag chooses whether frame size is applied, and the placed rect is returned.
    /// </summary>
    WmRect Place(long window, WmRect frame, bool resize);
    bool Fullscreen(long window);
    bool Desktop(int step);
    int Apps(string action);
    IReadOnlyList<FrontApp> OpenApps();
    /// <summary>
    /// Takes a placement to set and a front flag, and returns the resulting window state.
    /// </summary>
    WmWindowState Placement(long window, WmPlacement set, bool front);
}
