using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.Tests;

// recording fakes of the host interfaces the jobs reach: each records its calls and returns what
// the test gives it (the *Gives members); callbacks the core hands a host are kept for the test to fire

/// <summary>The call log every fake shares.</summary>
public abstract class FakeHost
{
    /// <summary>
    /// Every call lands here in order. The list is its own lock, shared by Record and Calls, so a
    /// snapshot never sees a half-added entry.
    /// </summary>
    private readonly List<(string Name, object?[] Args)> calls = [];

    /// <summary>
    /// This is a copy taken under the lock, so a test can enumerate it while calls keep being
    /// recorded.
    /// </summary>
    public List<(string Name, object?[] Args)> Calls { get { lock (calls) return [.. calls]; } }

    /// <summary>The arguments of the last call named name; fails the test when there was none.</summary>
    public object?[] Last(string name) =>
        Calls.LastOrDefault(c => c.Name == name).Args ?? throw new Xunit.Sdk.XunitException($"no call to {name}; calls: {string.Join(", ", Calls.Select(c => c.Name))}");

    /// <summary>
    /// Counting is by name only, so overloads logged under one name count together.
    /// </summary>
    public int Count(string name) => Calls.Count(c => c.Name == name);

    /// <summary>
    /// Arguments are stored by reference, so a list the core changes later shows its current state
    /// in the log.
    /// </summary>
    protected void Record(string name, params object?[] args) { lock (calls) calls.Add((name, args)); }

    /// <summary>A solid BGRA image.</summary>
    public static Pixels Image(int width, int height, byte shade = 128) =>
        new(width, height, Enumerable.Repeat(shade, width * height * 4).ToArray());

    /// <summary>One monitor at the given dpi: a 1920×1080 dip screen, its work area 40 dips short.</summary>
    public static IslandMonitor Monitor(string id = "m1", int dpi = 96, bool primary = true)
    {
        // Integer math rounds down. At 144 dpi, 1920 dips are 2880 px and the 1040 dip work area
        // is 1560 px.
        int Px(int dips) => dips * dpi / 96;
        return new(id, "Display " + id, primary, new IslandRect(0, 0, Px(1920), Px(1080)), new IslandRect(0, 0, Px(1920), Px(1040)), dpi);
    }
}

/// <summary>
/// ScreenGives and WindowGives return null until a test sets them.
/// </summary>
public sealed class FakeCapture : FakeHost, IScreenCapture
{
    public IReadOnlyList<ScreenDisplay> DisplaysGives { get; set; } = [];
    public Func<bool, string, Pixels?> ScreenGives { get; set; } = (_, _) => null;
    public Func<long, WindowShot?> WindowGives { get; set; } = _ => null;
    /// <summary>The open area picker: the test calls it with the picked pixels, or null to cancel.</summary>
    public Action<Pixels?>? Picker { get; private set; }

    public IReadOnlyList<ScreenDisplay> Displays() { Record(nameof(Displays)); return DisplaysGives; }
    /// <summary>
    /// A null from ScreenGives goes through as is; the ! only satisfies the nullable annotations.
    /// Window and the other *Gives pass-throughs do the same.
    /// </summary>
    public Pixels Screen(bool withoutTalvelor, string display) { Record(nameof(Screen), withoutTalvelor, display); return ScreenGives(withoutTalvelor, display)!; }
    public WindowShot Window(long window) { Record(nameof(Window), window); return WindowGives(window)!; }
    /// <summary>
    /// Select only opens the picker; the test finishes it through Picker. A null passed there
    /// reaches done unchanged, despite the non-nullable parameter.
    /// </summary>
    public void Select(Action<Pixels> done) { Record(nameof(Select)); Picker = image => done(image!); }
}

public sealed class FakeWindowReader : FakeHost, IWindowReader
{
    public IReadOnlyList<ContextWindow> WindowsGives { get; set; } = [];
    public Func<long, WindowText?> ReadGives { get; set; } = _ => null;

    public IReadOnlyList<ContextWindow> Windows() { Record(nameof(Windows)); return WindowsGives; }
    public WindowText Read(long window, int maxChars) { Record(nameof(Read), window, maxChars); return ReadGives(window)!; }
}

public sealed class FakeWindowManager : FakeHost, IWindowManager
{
    public WmTarget? TargetGives { get; set; }
    /// <summary>
    /// By default the window lands exactly where it was asked to.
    /// </summary>
    public Func<long, WmRect, bool, WmRect?> PlaceGives { get; set; } = (_, frame, _) => frame;
    public bool FullscreenGives { get; set; } = true;
    public bool DesktopGives { get; set; } = true;
    public int AppsGives { get; set; }
    public IReadOnlyList<FrontApp> OpenAppsGives { get; set; } = [];

    public WmTarget Target() { Record(nameof(Target)); return TargetGives!; }
    public WmRect Place(long window, WmRect frame, bool resize) { Record(nameof(Place), window, frame, resize); return PlaceGives(window, frame, resize)!; }
    public bool Fullscreen(long window) { Record(nameof(Fullscreen), window); return FullscreenGives; }
    public bool Desktop(int step) { Record(nameof(Desktop), step); return DesktopGives; }
    public int Apps(string action) { Record(nameof(Apps), action); return AppsGives; }
    public IReadOnlyList<FrontApp> OpenApps() { Record(nameof(OpenApps)); return OpenAppsGives; }
    /// <summary>
    /// This throws so that any job reaching Placement fails the test instead of getting a made-up
    /// answer.
    /// </summary>
    public WmWindowState Placement(long window, WmPlacement set, bool front) =>
        throw new NotSupportedException("no job reaches Placement");
}

public sealed class FakeComputerUse : FakeHost, IComputerUseHost
{
    public IReadOnlyList<CuWindow> WindowsGives { get; set; } = [];
    public Func<long, CuShot?> CaptureGives { get; set; } = _ => null;
    public CuTree TreeGives { get; set; } = new("", [], false);
    /// <summary>
    /// The default plan echoes the target's position, hold and hint.
    /// </summary>
    public Func<CuGuideTarget, CuGuidePlan> GuideGives { get; set; } = t => new(0, 0, t.X, t.Y, 1, 250, t.HoldMs, t.Hint);

    public IReadOnlyList<CuWindow> Windows() { Record(nameof(Windows)); return WindowsGives; }
    public CuShot Capture(long window) { Record(nameof(Capture), window); return CaptureGives(window)!; }
    /// <summary>
    /// Both Capture overloads log under Capture; the hide list only appears as a third argument.
    /// </summary>
    public CuShot Capture(long window, IReadOnlyCollection<int> hide) { Record(nameof(Capture), window, hide); return CaptureGives(window)!; }
    public void Input(long window, IReadOnlyList<CuEvent> events) => Record(nameof(Input), window, events);
    public void Input(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) => Record(nameof(Input), window, events, hide);
    /// <summary>
    /// This always answers null, whatever events are sent.
    /// </summary>
    public CuBlocked? InputUser(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) { Record(nameof(InputUser), window, events, hide); return null; }
    public void Type(long window, string text) => Record(nameof(Type), window, text);
    public void Type(long window, string text, IReadOnlyCollection<int> hide) => Record(nameof(Type), window, text, hide);
    public object AdminHelper(string action, bool on) { Record(nameof(AdminHelper), action, on); return false; }
    public CuTree Tree(long window) { Record(nameof(Tree), window); return TreeGives; }
    public void Act(CuAct act) => Record(nameof(Act), act);
    public CuGuidePlan Guide(CuGuideTarget target) { Record(nameof(Guide), target); return GuideGives(target); }
    public void HideHint() => Record(nameof(HideHint));
}

/// <summary>The system lookups: installed apps, default apps and icons, thumbnails, PDF pages and
/// the file manager.</summary>
public sealed class FakeSystem : FakeHost, IInstalledApplications, IDefaultApps, IThumbnails, IPdfPages, IFileManagerReader
{
    public InstalledApplicationCatalog ScanGives { get; set; } = new([], true);
    public bool LaunchGives { get; set; } = true;
    public Func<Association, DefaultApp?> AppGives { get; set; } = _ => null;
    public string IconGives { get; set; } = "";
    public bool ThumbnailGives { get; set; } = true;
    /// <summary>
    /// By default every requested page counts as written, named as PdfPages.FileFor names it in
    /// dir.
    /// </summary>
    public Func<IReadOnlyList<PdfPageSpec>, string, string[]> PagesGive { get; set; } = (pages, dir) => [.. pages.Select(p => PdfPages.FileFor(dir, p.Index))];
    public FileManagerAnswer? FileManagerGives { get; set; }

    public InstalledApplicationCatalog Scan() { Record(nameof(Scan)); return ScanGives; }
    public bool Launch(string path, string bundleId, IReadOnlyList<string> files) { Record(nameof(Launch), path, bundleId, files); return LaunchGives; }
    public DefaultApp? App(Association association) { Record(nameof(App), association); return AppGives(association); }
    public string IconForFile(string path) { Record(nameof(IconForFile), path); return IconGives; }
    /// <summary>
    /// The two Write overloads log as Thumbnail and PdfPages rather than Write, so a test can tell
    /// them apart.
    /// </summary>
    public bool Write(string path, int size, string output) { Record("Thumbnail", path, size, output); return ThumbnailGives; }
    public string[] Write(string path, IReadOnlyList<PdfPageSpec> pages, string dir) { Record("PdfPages", path, pages, dir); return PagesGive(pages, dir); }
    public FileManagerAnswer Read(bool selected) { Record(nameof(Read), selected); return FileManagerGives!; }
}

public sealed class FakePopBar : FakeHost, IPopBarHost
{
    /// <summary>
    /// The default monitor is a 1920x1040 area at 96 dpi.
    /// </summary>
    public PopBarMonitor MonitorGives { get; set; } = new(new PopBarRect(0, 0, 1920, 1040), 96);
    public Func<string, PopBarRect, PopBarRect?> ShowGives { get; set; } = (_, _) => null;
    public PopBarRect? FrameGives { get; set; }
    public PopBarSelection SelectionGives { get; set; } = new("", "");
    public string? SiteGives { get; set; }
    public string MenuGives { get; set; } = "";
    /// <summary>Where the host pushes what it sees, once watching.</summary>
    public Action<PopBarOutput>? Output { get; private set; }

    public void Watch(Action<PopBarOutput> output) { Record(nameof(Watch)); Output = output; }
    public void Bar(PopBarRect? frame) => Record(nameof(Bar), frame);
    public PopBarMonitor Monitor(int x, int y) { Record(nameof(Monitor), x, y); return MonitorGives; }
    public PopBarRect? Show(string window, PopBarRect frame) { Record(nameof(Show), window, frame); return ShowGives(window, frame); }
    public PopBarRect? Frame(string window) { Record(nameof(Frame), window); return FrameGives; }
    public void Focus(string window, bool on) => Record(nameof(Focus), window, on);
    public void Hide(string window) => Record(nameof(Hide), window);
    public PopBarSelection ReadSelection() { Record(nameof(ReadSelection)); return SelectionGives; }
    public string? ReadSite() { Record(nameof(ReadSite)); return SiteGives; }
    public bool NonTextAt(int x, int y) { Record(nameof(NonTextAt), x, y); return false; }
    /// <summary>
    /// done runs with MenuGives before Menu returns, so the core sees the choice within the same
    /// call.
    /// </summary>
    public void Menu(string window, IReadOnlyList<AvatarMenuItem> items, Action<string> done) { Record(nameof(Menu), window, items); done(MenuGives); }
}

public sealed class FakeSnippets : FakeHost, ISnippetKeywordHost
{
    public bool CurrentGives { get; set; } = true;
    /// <summary>
    /// The default is success: value true and no error text.
    /// </summary>
    public (object Value, string Error) ReplaceGives { get; set; } = (true, null!);
    public Action<SnippetKeywordOutput>? Output { get; private set; }

    public void Watch(IReadOnlyList<string> keywords, Action<SnippetKeywordOutput> output) { Record(nameof(Watch), keywords); Output = output; }
    public bool Current(SnippetKeywordMatch match) { Record(nameof(Current), match); return CurrentGives; }
    public void Replace(nint window, int erase, string text, int cursorFromEnd, Action<object, string> answer)
    {
        Record(nameof(Replace), window, erase, text, cursorFromEnd);
        // The answer comes back inside Replace, before it returns.
        answer(ReplaceGives.Value, ReplaceGives.Error);
    }
}

public sealed class FakeIsland : FakeHost, IIslandHost
{
    /// <summary>
    /// By default there is one primary 96 dpi monitor from FakeHost.Monitor.
    /// </summary>
    public IReadOnlyList<IslandMonitor> MonitorsGives { get; set; } = [Monitor()];
    public string PointerGives { get; set; } = "";
    public Func<string, IslandRect, IslandRect?> ShowGives { get; set; } = (_, frame) => frame;
    public IslandRect? FrameGives { get; set; }
    public int DpiGives { get; set; } = 96;
    public Action<bool>? Covered { get; private set; }
    public Action<int, int>? Clicks { get; private set; }

    public IReadOnlyList<IslandMonitor> Monitors() { Record(nameof(Monitors)); return MonitorsGives; }
    public IslandRect? Show(string window, IslandRect frame) { Record(nameof(Show), window, frame); return ShowGives(window, frame); }
    public void Clip(string window, IReadOnlyList<IslandRect> rects) => Record(nameof(Clip), window, rects);
    public void Focus(string window, bool on) => Record(nameof(Focus), window, on);
    public void Hide(string window) => Record(nameof(Hide), window);
    public void WatchFullScreen(string window, Action<bool> covered) { Record(nameof(WatchFullScreen), window, covered); Covered = covered; }
    public void RestFullScreen(string window, bool resting) => Record(nameof(RestFullScreen), window, resting);
    public int Dpi(string window) { Record(nameof(Dpi), window); return DpiGives; }
    public string PointerMonitor() { Record(nameof(PointerMonitor)); return PointerGives; }
    public void Capture(string window, bool shown) => Record(nameof(Capture), window, shown);
    public IReadOnlyList<MicrophoneUse> MicrophoneUses() { Record(nameof(MicrophoneUses)); return []; }
    public bool Running(string exe) { Record(nameof(Running), exe); return false; }
    public IReadOnlyList<string> Playing() { Record(nameof(Playing)); return []; }
    public void WatchMicrophone(Action changed) => Record(nameof(WatchMicrophone));
    public IslandRect? Frame(string window) { Record(nameof(Frame), window); return FrameGives; }
    public void WatchClicks(Action<int, int> click) { Record(nameof(WatchClicks), click); Clicks = click; }
    public void WatchEscape(Action escape) => Record(nameof(WatchEscape), escape);
    public void WatchPointerMonitor(Action<string> moved) => Record(nameof(WatchPointerMonitor), moved);
}

public sealed class FakeAvatar : FakeHost, IAvatarHost
{
    private readonly List<Action> later = [];

    public IReadOnlyList<IslandMonitor> MonitorsGives { get; set; } = [Monitor()];
    public Func<string, IslandRect, IslandRect?> ShowGives { get; set; } = (_, frame) => frame;
    public double RefreshGives { get; set; } = 60;
    public (int X, int Y, bool Pressed)? PointerGives { get; set; }
    public string MenuGives { get; set; } = "";

    /// <summary>Runs the timers the core has armed so far (each once), as their delay passing would.</summary>
    public void RunLater()
    {
        List<Action> due;
        // The timers are copied and cleared under the lock, then run outside it. A run that arms a
        // new timer adds it for the next RunLater, not this one.
        lock (later) { due = [.. later]; later.Clear(); }
        foreach (var run in due) run();
    }

    public IReadOnlyList<IslandMonitor> Monitors() { Record(nameof(Monitors)); return MonitorsGives; }
    public string PointerMonitor() { Record(nameof(PointerMonitor)); return ""; }
    public IslandRect? Show(string window, IslandRect frame) { Record(nameof(Show), window, frame); return ShowGives(window, frame); }
    public void Clip(string window, IReadOnlyList<IslandRect> rects) => Record(nameof(Clip), window, rects);
    public void Hide(string window) => Record(nameof(Hide), window);
    public void Focus(string window, bool on) => Record(nameof(Focus), window, on);
    public void Capture(string window, bool shown) => Record(nameof(Capture), window, shown);
    public double RefreshRate(string display) { Record(nameof(RefreshRate), display); return RefreshGives; }
    public bool Pointer(out int x, out int y, out bool pressed)
    {
        // Without PointerGives, the outs are zeros and false and the call reports false.
        Record(nameof(Pointer));
        (x, y, pressed) = PointerGives ?? (0, 0, false);
        return PointerGives is not null;
    }
    public string Menu(string window, IReadOnlyList<AvatarMenuItem> items) { Record(nameof(Menu), window, items); return MenuGives; }
    /// <summary>
    /// Only the delay is logged; the action waits for RunLater.
    /// </summary>
    public void After(TimeSpan delay, Action run) { Record(nameof(After), delay); lock (later) later.Add(run); }
}

/// <summary>The music host, and the one capture it hands out.</summary>
public sealed class FakeAvatarMusic : FakeHost, IAvatarMusicHost, IMicrophoneCapture, IDisposable
{
    public bool Supported { get; set; } = true;
    public IReadOnlyList<MusicApp> Apps { get; set; } = MusicApp.Known;
    public IReadOnlyList<MusicProcess> ProcessesGive { get; set; } = [];
    public IReadOnlyList<MusicSession> SessionsGive { get; set; } = [];
    /// <summary>The repeating tick the core asked for.</summary>
    public Action? Tick { get; private set; }
    /// <summary>Where the captured PCM goes.</summary>
    public Action<ReadOnlyMemory<byte>>? Write { get; private set; }

    public IReadOnlyList<MusicProcess> Processes() { Record(nameof(Processes)); return ProcessesGive; }
    public IReadOnlyList<MusicSession> Sessions() { Record(nameof(Sessions)); return SessionsGive; }
    /// <summary>
    /// The fake is its own capture, so Stop and Dispose on it land in this same log. Each new
    /// Capture replaces Write.
    /// </summary>
    public IMicrophoneCapture Capture(int pid, int sampleRate, Action<ReadOnlyMemory<byte>> write)
    {
        Record(nameof(Capture), pid, sampleRate);
        Write = write;
        return this;
    }
    /// <summary>
    /// Only the last tick asked for is kept, and the returned handle is this fake as well.
    /// </summary>
    public IDisposable Every(TimeSpan interval, Action tick) { Record(nameof(Every), interval); Tick = tick; return this; }
    public void Stop() => Record(nameof(Stop));
    public void Dispose() => Record(nameof(Dispose));
}

public sealed class FakeSmartBar : FakeHost, ISmartBarHost
{
    public IReadOnlyList<IslandMonitor> MonitorsGives { get; set; } = [Monitor()];
    public bool ShowGives { get; set; } = true;
    public string MenuGives { get; set; } = "";

    /// <summary>The looks rendered so far, by window, in order.</summary>
    public List<SmartBarLook> Looks(string window) => [.. Calls.Where(c => c.Name == nameof(Render) && (string)c.Args[0]! == window).Select(c => (SmartBarLook)c.Args[1]!)];

    public IReadOnlyList<IslandMonitor> Monitors() { Record(nameof(Monitors)); return MonitorsGives; }
    /// <summary>
    /// This reports the first monitor's id, or an empty id when no monitors are given.
    /// </summary>
    public string PointerMonitor() { Record(nameof(PointerMonitor)); return MonitorsGives.FirstOrDefault()?.Id ?? ""; }
    public bool Show(string window, IslandRect frame, bool keyboard = true, bool clickTakesKeyboard = false)
    {
        Record(nameof(Show), window, frame, keyboard, clickTakesKeyboard);
        return ShowGives;
    }
    public void WatchClicks(string window, bool on) => Record(nameof(WatchClicks), window, on);
    public void WatchEscape(string window, bool on) => Record(nameof(WatchEscape), window, on);
    public void WatchEnter(string window, bool on) => Record(nameof(WatchEnter), window, on);
    public void Drag(string window) => Record(nameof(Drag), window);
    public void Menu(string window, IReadOnlyList<AvatarMenuItem> items, double left, double bottom, double? dx, double? dy, Action<string> done)
    {
        Record(nameof(Menu), window, items, left, bottom, dx, dy);
        // done runs with MenuGives before Menu returns.
        done(MenuGives);
    }
    /// <summary>
    /// These capture callbacks are never called, so those captures stay pending.
    /// </summary>
    public void CaptureSelection(Action<string> done) => Record(nameof(CaptureSelection));
    public void CaptureTab(Action<string, string> done) => Record(nameof(CaptureTab));
    public void CaptureFiles(Action<IReadOnlyList<string>> done) => Record(nameof(CaptureFiles));
    /// <summary>
    /// The window queries give fixed answers: no frame, not shown, no keyboard, no input source.
    /// </summary>
    public IslandRect? Frame(string window) { Record(nameof(Frame), window); return null; }
    public bool Shown(string window) { Record(nameof(Shown), window); return false; }
    public bool HasKeyboard(string window) { Record(nameof(HasKeyboard), window); return false; }
    public string InputSource() { Record(nameof(InputSource)); return ""; }
    public bool SelectInputSource(string id) { Record(nameof(SelectInputSource), id); return false; }
    public void Resize(string window, int width, int height) => Record(nameof(Resize), window, width, height);
    public void Hide(string window) => Record(nameof(Hide), window);
    public void Render(string window, SmartBarLook look) => Record(nameof(Render), window, look);
    public void SetText(string window, string text) => Record(nameof(SetText), window, text);
    /// <summary>
    /// Unlike in FakeAvatar, timers here are only logged and never run.
    /// </summary>
    public void After(TimeSpan delay, Action run) => Record(nameof(After), delay);
}

public static class ResultReading
{
    /// <summary>The value request id was answered with; fails the test on an error answer.</summary>
    public static System.Text.Json.JsonElement Value(this ShellHarness harness, long id)
    {
        var result = harness.Result(id);
        // Any error property fails the test, even when a value is present too.
        if (result.TryGetProperty("error", out var error)) throw new Xunit.Sdk.XunitException($"request {id} failed: {error}");
        return result.GetProperty("value");
    }

    /// <summary>The error request id was answered with; fails the test on a value answer.</summary>
    public static string Error(this ShellHarness harness, long id) =>
        harness.Result(id).TryGetProperty("error", out var error) ? error.GetString()!
            : throw new Xunit.Sdk.XunitException($"request {id} answered a value");
}
