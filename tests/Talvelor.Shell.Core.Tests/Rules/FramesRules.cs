using Talvelor.Shell.Core.Frames;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public sealed class FramesRules : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "testsC-frames-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    private static FrameRect Rect(string s)
    {
        var n = s.Split(',').Select(int.Parse).ToArray();
        return new FrameRect(n[0], n[1], n[2], n[3]);
    }

    // restore: Restore(saved, [0,0,1920,1080 then 1920,0,1280,1024], min "w,h");
    // place: Place(work 0,0,1920,1080, saved or null, 1200x900 at share 0.8, min 400x300); "-" for null
    [Theory]
    [InlineData("restore", "100,100,800,600", "0,0", "100,100,800,600")]
    [InlineData("restore", "1856,100,800,600", "0,0", "1120,100,800,600")]
    [InlineData("restore", "1900,100,800,600", "0,0", "1920,100,800,600")]
    [InlineData("restore", "100,1048,800,600", "0,0", "100,480,800,600")]
    [InlineData("restore", "100,1049,800,600", "0,0", "-")]
    [InlineData("restore", "100,-5,800,600", "0,0", "-")]
    [InlineData("restore", "0,0,0,600", "0,0", "-")]
    [InlineData("restore", "10,10,100,100", "400,300", "10,10,400,300")]
    [InlineData("restore", "10,10,100,100", "3000,300", "0,10,1920,300")]
    [InlineData("place", null, "", "360,108,1200,864")]
    [InlineData("place", "10,10,0,100", "", "360,108,1200,864")]
    [InlineData("place", "1800,50,400,300", "", "1520,50,400,300")]
    [InlineData("place", "-50,-50,100,100", "", "0,0,400,300")]
    [InlineData("place", "10,10,5000,5000", "", "0,0,1920,1080")]
    public void Frames_RestoreAndPlace(string kind, string? saved, string min, string expected)
    {
        // Place with no usable saved frame holds 1200 × 900 to 0.8 × 1080 = 864 high; 1200 is
        // within 0.8 × 1920. It then centres it: x = (1920 - 1200) / 2 = 360, y = (1080 - 864) / 2
        // = 108. A zero-width saved frame counts as none. Others are moved inside (1800 + 400
        // pulls x to 1520), grown to 400 × 300, and cut to the work size.
        var work = new FrameRect(0, 0, 1920, 1080);
        FrameRect? rect;
        if (kind == "restore")
        {
            var m = min.Split(',').Select(int.Parse).ToArray();
            // Restore moves a frame back inside: x 1856 goes to 1920 - 800 = 1120, and y 1048 goes
            // to 1080 - 600 = 480. At x 1900 it lands on the second monitor at 1920. A top of 1049
            // or -5, or a zero width, gives no frame. A minimum 3000 wide is cut to the work width
            // 1920, at x 0.
            rect = FrameRestore.Restore(new SavedFrame(Rect(saved!), false), [work, new FrameRect(1920, 0, 1280, 1024)], m[0], m[1]);
        }
        else
            rect = ScreenFrames.Place(work, saved is null ? null : Rect(saved), 1200, 900, 0.8, 400, 300);
        Assert.Equal(expected, rect is { } r ? $"{r.X},{r.Y},{r.Width},{r.Height}" : "-");
    }

    [Fact]
    public void FrameStore_SavesIfChangedAndSkipsBadEntries()
    {
        var file = Path.Combine(dir, "sub", "frames.json");
        var store = new FrameStore(file);
        var a = new SavedFrame(1, 2, 300, 400, true);
        Assert.Null(store.Get("a"));
        store.Save("a", a);
        Assert.Equal(a, store.Get("a"));

        const string hand = """{"a":{"x":1,"y":2,"width":300,"height":400,"maximized":true},"bad":{"x":"no"},"zero":{"x":0,"y":0,"width":0,"height":5,"maximized":false}}""";
        File.WriteAllText(file, hand);
        // An entry that doesn't parse and a zero-width one both read as null, while valid ones
        // still load.
        Assert.Equal((a, null, null), (store.Get("a"), store.Get("bad"), store.Get("zero")));
        // Saving an equal frame leaves the file untouched, hand formatting and bad entries
        // included.
        store.Save("a", a);
        Assert.Equal(hand, File.ReadAllText(file));

        var b = new SavedFrame(5, 6, 70, 80, false);
        // A real change rewrites the file: the unparsable entry is dropped and the zero-width one
        // kept.
        store.Save("b", b);
        var text = File.ReadAllText(file);
        Assert.DoesNotContain("\"bad\"", text);
        Assert.Contains("\"zero\"", text);
        Assert.Equal((a, b), (store.Get("a"), store.Get("b")));
        // No temporary file is left beside frames.json.
        Assert.Equal(["frames.json"], Directory.GetFiles(Path.GetDirectoryName(file)!).Select(Path.GetFileName));

        // a legacy per-app frame is used only where its titlebar shows; a per-monitor one as saved
        var work = new FrameRect(0, 0, 1920, 1080);
        var far = new FrameRect(5000, 0, 100, 100);
        Assert.Equal((a, null), (ScreenFrames.Saved(store, "a", "M1", work), ScreenFrames.Saved(store, "a", "M1", far)));
        store.Save(ScreenFrames.Key("a", "M1"), b);
        Assert.Equal(b, ScreenFrames.Saved(store, "a", "M1", far));

        // A file that isn't JSON reads as empty rather than throwing.
        File.WriteAllText(file, "not json");
        Assert.Null(store.Get("a"));
    }
}
