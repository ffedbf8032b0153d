using System.Text.Json;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Jobs;

// the island windows, the avatar and its music
public sealed class IslandAvatarJobsTests
{
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    // placing a window at the top of its monitor, its click areas, clicks outside them,
    // cover by full-screen windows, focus, the displays, hiding
    [Fact]
    public void Island_PlaceClipWatchFocusDisplaysHide()
    {
        var island = new FakeIsland { FrameGives = new IslandRect(760, 0, 400, 100) };
        using var h = new ShellHarness(new RecordingPlatform { Island = island });

        h.Send("""{"op":"island.place","id":1,"window":"island","width":400,"height":100,"showInScreenRecordings":false}""",
            """{"op":"island.clip","window":"island","rects":[{"x":10,"y":0,"width":100,"height":30},{"x":0,"y":0,"width":0,"height":5}]}""",
            """{"op":"island.watchClicks","window":"island","on":true}""",
            """{"op":"island.focus","window":"island","on":true}""",
            """{"op":"island.displays","id":2}""");

        // 400 dips centred on a 1920 screen, at the work area's top
        var frame = new IslandRect(760, 0, 400, 100);
        Assert.Equal(["island", frame], island.Last("Show"));
        Assert.Equal(["island", false], island.Last("Capture"));
        var placed = h.Value(1);
        Assert.Equal((760, 96, "m1"), (placed.GetProperty("frame").GetProperty("x").GetInt32(), placed.GetProperty("dpi").GetInt32(), Str(placed, "display")));

        island.Covered!(true);
        var covered = Assert.Single(h.Events("island.covered"));
        Assert.Equal(("island", true), (Str(covered, "window"), covered.GetProperty("on").GetBoolean()));

        Assert.Equal([new IslandRect(10, 0, 100, 30)], (IReadOnlyList<IslandRect>)island.Last("Clip")[1]!);   // the empty area dropped
        island.Clicks!(780, 10);   // on the clip area
        island.Clicks!(5, 5);      // far left of the window
        Assert.Equal("island", Str(Assert.Single(h.Events("island.clickOutside")), "window"));

        Assert.Equal(["island", true], island.Last("Focus"));
        var display = Assert.Single(h.Value(2).GetProperty("displays").EnumerateArray());
        Assert.Equal(("m1", true), (Str(display, "id"), display.GetProperty("primary").GetBoolean()));

        h.Send("""{"op":"island.hide","window":"island"}""");
        Assert.Equal(["island"], island.Last("Hide"));
        Assert.Equal([null], island.Last("WatchClicks"));               // its last watcher gone
        Assert.Equal(["island", null], island.Last("WatchFullScreen"));
    }

    // placing the avatar, its clip, the pointer fed to it by the poll, focus, its menu, hiding
    [Fact]
    public void Avatar_PlaceFramePointerFocusMenuHide()
    {
        var avatar = new FakeAvatar { MonitorsGives = [FakeHost.Monitor(dpi: 144)], PointerGives = (150, 75, false), MenuGives = "open" };
        using var h = new ShellHarness(new RecordingPlatform { Avatar = avatar });

        h.Send("""{"op":"avatar.place","id":1,"window":"hero"}""");
        var placed = h.Value(1);
        Assert.Equal(["hero", new IslandRect(0, 0, 2880, 1560)], avatar.Last("Show"));   // the monitor's work area
        Assert.Equal(["hero", true], avatar.Last("Capture"));
        Assert.Equal((144, "m1", 1920.0, 60.0), (placed.GetProperty("dpi").GetInt32(), Str(placed, "display"),
            placed.GetProperty("width").GetDouble(), placed.GetProperty("hz").GetDouble()));   // width in dips

        h.Send("""{"op":"avatar.frame","window":"hero","rect":{"x":0,"y":0,"width":200,"height":300}}""",
            """{"op":"avatar.pointer","window":"hero","on":true,"reach":50}""");
        Assert.Equal([new IslandRect(0, 0, 300, 450)], (IReadOnlyList<IslandRect>)avatar.Last("Clip")[1]!);   // 200×300 dips at 1.5

        avatar.RunLater();   // one poll: the pointer at 150,75 px is 100,50 dips into the window
        var cursor = Assert.Single(h.Events("avatar.cursor"));
        Assert.Equal(("hero", 100.0, 50.0), (Str(cursor, "window"), cursor.GetProperty("x").GetDouble(), cursor.GetProperty("y").GetDouble()));

        h.Send("""{"op":"avatar.focus","window":"hero","on":true}""",
            """{"op":"avatar.menu","id":2,"window":"hero","items":[{"label":"Open","action":"open"}]}""",
            """{"op":"avatar.hide","window":"hero"}""");
        Assert.Equal(["hero", true], avatar.Last("Focus"));
        Assert.Equal("open", Str(h.Value(2), "action"));
        Assert.Equal("Open", Assert.Single((IReadOnlyList<AvatarMenuItem>)avatar.Last("Menu")[1]!).Label);
        Assert.Equal(["hero"], avatar.Last("Hide"));

        var polls = avatar.Count("Pointer");
        avatar.RunLater();   // nothing placed: the poll reads nothing and stops
        Assert.Equal(polls, avatar.Count("Pointer"));
        Assert.Equal(2, avatar.Count("After"));
    }

    // dance along turned on follows the playing app, hears it, and turns off; without the
    // system support it refuses
    [Fact]
    public void AvatarMusic_FollowsThePlayingAppAndStops()
    {
        var music = new FakeAvatarMusic
        {
            ProcessesGive = [new MusicProcess(40, 4, "spotify.exe"), new MusicProcess(41, 40, "spotify.exe")],
            SessionsGive = [new MusicSession("spotify.exe", "playing")],
        };
        using var h = new ShellHarness(new RecordingPlatform { AvatarMusic = music });

        h.Send("""{"op":"avatar.music","id":1,"on":true}""");
        Assert.Equal(JsonValueKind.Null, h.Value(1).ValueKind);
        Assert.Equal([AvatarMusic.Interval], music.Last("Every"));

        music.Tick!();
        Assert.Equal([40, AvatarMusic.SampleRate], music.Last("Capture"));   // the app's root process
        Assert.Equal("other", Str(Assert.Single(h.Events("avatar.musicPlayer")), "state"));

        // one chunk of 16-bit samples at half scale comes out as float32 (behind any silence the
        // tick filled in for the time the test took)
        var pcm = new byte[AvatarMusic.ChunkFrames * 2];
        for (var i = 0; i < pcm.Length; i += 2) BitConverter.TryWriteBytes(pcm.AsSpan(i), (short)16384);
        music.Write!(pcm);
        Assert.Contains(h.Events("avatar.musicAudio"), e => e.GetProperty("rate").GetInt32() == AvatarMusic.SampleRate
            && System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(Convert.FromBase64String(Str(e, "data"))).Contains(0.5f));

        h.Send("""{"op":"avatar.music","id":2,"on":false}""");
        Assert.Equal(JsonValueKind.Null, h.Value(2).ValueKind);
        Assert.Equal(1, music.Count("Dispose"));
        Assert.Equal(1, music.Count("Stop"));

        music.Supported = false;
        h.Send("""{"op":"avatar.music","id":3,"on":true}""");
        Assert.Equal(AvatarMusic.Unsupported, h.Error(3));
    }
}
