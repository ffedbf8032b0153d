using System.Buffers.Binary;
using System.Text.Json;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Jobs;

// screenshots and computer use. Both save into the shared screenshot folder, so
// they sit in one class and never run at once.
public sealed class CaptureJobsTests : IDisposable
{
    private readonly List<string> saved = [];

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it after, so each test removes only
    /// its own files.
    /// </summary>
    public void Dispose() { foreach (var path in saved) File.Delete(path); }

    // the saved file, kept for cleanup, and the width its PNG header gives
    private int Saved(JsonElement path)
    {
        saved.Add(path.GetString()!);
        Assert.True(File.Exists(saved[^1]), saved[^1]);
        // A PNG's width sits big-endian at bytes 16–19: an 8-byte signature, a 4-byte chunk
        // length, then "IHDR".
        return BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(saved[^1]).AsSpan(16, 4));
    }

    // displays, a display, a window (then flown to the island), an area pick
    [Fact]
    public void Screenshot_DisplaysScreenWindowSelect()
    {
        var shot = new WindowShot(FakeHost.Image(6, 3), "Notes", " Todo ", new WmRect(5, 5, 6, 3));
        var capture = new FakeCapture
        {
            DisplaysGives = [new ScreenDisplay("d1", "Main", true, new WmRect(0, 0, 1920, 1080))],
            ScreenGives = (_, _) => FakeHost.Image(8, 4),
            WindowGives = _ => shot,
        };
        using var h = new ShellHarness(new RecordingPlatform { Capture = capture });

        h.Send("""{"op":"screenshot.displays","id":1}""",
            """{"op":"screenshot.screen","id":2,"withoutTalvelor":true,"display":"d1","width":4}""",
            """{"op":"screenshot.window","id":3,"window":42,"fly":true}""",
            """{"op":"screenshot.select","id":4}""");

        var display = Assert.Single(h.Value(1).EnumerateArray());
        Assert.Equal(("d1", true, 1920), (display.GetProperty("id").GetString(), display.GetProperty("current").GetBoolean(),
            display.GetProperty("frame").GetProperty("width").GetInt32()));

        var screen = h.Value(2);
        // The screen call gets the withoutTalvelor flag and the display id.
        Assert.Equal([true, "d1"], capture.Last("Screen"));
        Assert.Equal(4, Saved(screen));   // downscaled from 8 to the asked width
        Assert.StartsWith("thumbnail-", Path.GetFileName(screen.GetString()));

        var window = h.Value(3);
        Assert.Equal([42L], capture.Last("Window"));
        Assert.Equal(6, Saved(window.GetProperty("path")));
        Assert.Equal(("Notes", "Todo"), (window.GetProperty("app").GetString(), window.GetProperty("title").GetString()));

        // the fly capture kept with the path is what island.fly plays
        h.Send($$"""{"op":"island.fly","id":5,"image":{{window.GetProperty("path").GetRawText()}},"land":"island","to":"notch"}""");
        Assert.True(h.Value(5).GetBoolean());
        Assert.Equal([shot, "island", "notch"], h.Platform.Last("FlyCapture"));

        // the pick answers once the user has dragged out an area
        Assert.DoesNotContain(h.Events("result"), r => r.GetProperty("id").GetInt64() == 4);
        capture.Picker!(FakeHost.Image(2, 2));
        var area = h.Value(4);
        Assert.Equal(2, Saved(area));
        Assert.StartsWith("area-", Path.GetFileName(area.GetString()));
    }

    // listing, capturing, input, the element tree, an element action and the guide
    [Fact]
    public void ComputerUse_WindowsCaptureInputTreeActGuide()
    {
        var cu = new FakeComputerUse
        {
            WindowsGives = [new CuWindow(7, "Doc", 100, "Editor", "editor.exe", @"C:\editor.exe", new WmRect(0, 0, 1500, 5), true, false, true, 0)],
            CaptureGives = _ => new CuShot(FakeHost.Image(3000, 10), new WmRect(0, 0, 1500, 5)),
            TreeGives = new CuTree("Doc", [new CuNode { Path = [0], Role = "button", Name = "OK", Actions = ["press"] }], false),
        };
        var reader = new FakeWindowReader { WindowsGives = [new ContextWindow(3, "Inbox", "Mail", "mail.exe", true)] };
        using var h = new ShellHarness(new RecordingPlatform { ComputerUse = cu, Windows = reader });

        h.Send("""{"op":"cu.windows","id":1}""",
            """{"op":"cu.windows","id":2,"context":true}""",
            """{"op":"cu.capture","id":3,"window":7}""",
            """{"op":"cu.input","id":4,"window":7,"events":[{"kind":"move","x":5,"y":6},{"kind":"key","key":"Return"}]}""",
            """{"op":"cu.tree","id":5,"window":7}""",
            """{"op":"cu.act","id":6,"window":7,"action":"press"}""",
            """{"op":"cu.guide","id":7,"x":100,"y":200,"hint":" Click here "}""");

        Assert.Equal(("Doc", 100), (h.Value(1)[0].GetProperty("title").GetString(), h.Value(1)[0].GetProperty("pid").GetInt32()));
        Assert.Equal("Inbox", h.Value(2)[0].GetProperty("title").GetString());

        // 3000 wide is more than the model takes: saved at 2048, with the scale from frame points
        var capture = h.Value(3);
        Assert.Equal(2048, Saved(capture.GetProperty("path")));
        // The height keeps the ratio: 10 × 2048 / 3000 ≈ 6.8, saved as 7.
        Assert.Equal((2048, 7), (capture.GetProperty("width").GetInt32(), capture.GetProperty("height").GetInt32()));
        Assert.Equal(2048 / 1500.0, capture.GetProperty("pointScale").GetProperty("x").GetDouble(), 6);

        Assert.True(h.Value(4).GetBoolean());
        var (window, events) = ((long)cu.Last("Input")[0]!, (IReadOnlyList<CuEvent>)cu.Last("Input")[1]!);
        Assert.Equal((7L, "move", "Return"), (window, events[0].Kind, events[1].Key));

        Assert.Equal("OK", h.Value(5).GetProperty("nodes")[0].GetProperty("name").GetString());

        Assert.True(h.Value(6).GetBoolean());
        Assert.Equal((7L, "press"), (((CuAct)cu.Last("Act")[0]!).Window, ((CuAct)cu.Last("Act")[0]!).Action));

        var guide = h.Value(7);
        // The hint arrives trimmed and gets the default hold time.
        Assert.Equal(new CuGuideTarget(100, 200, "Click here", CuGuideTarget.DefaultHoldMs), cu.Last("Guide")[0]);
        Assert.True(guide.GetProperty("scheduled").GetBoolean());
        Assert.Equal((100, 200), (guide.GetProperty("target_tip").GetProperty("x").GetInt32(), guide.GetProperty("target_tip").GetProperty("y").GetInt32()));
    }
}
