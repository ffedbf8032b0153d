using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Jobs;

// other programs' windows, and the system's apps, files and previews
public sealed class WindowJobsTests
{
    // a window's text, the window under the pointer, placing, fullscreen, desktops,
    // every app at once, and what is on screen
    [Fact]
    public void Window_ContentTargetPlaceFullscreenDesktopAppsOnScreen()
    {
        var reader = new FakeWindowReader { ReadGives = _ => new WindowText("Notes", "notes.exe", "Todo", "buy milk") };
        var manager = new FakeWindowManager
        {
            TargetGives = new WmTarget(5, new WmRect(10, 20, 300, 200), false, true, true, []),
            PlaceGives = (_, frame, _) => frame with { X = 12 },
            AppsGives = 3,
        };
        var platform = new RecordingPlatform { Windows = reader, WindowManager = manager, WindowsOnScreenReturns = () => ["Notes"] };
        using var h = new ShellHarness(platform);

        h.Send("""{"op":"window.content","id":1,"window":5}""",
            """{"op":"window.target","id":2}""",
            """{"op":"window.place","id":3,"window":5,"frame":{"x":10,"y":20,"width":640,"height":480},"resize":true}""",
            """{"op":"window.fullscreen","id":4,"window":5}""",
            """{"op":"window.desktop","id":5,"step":-1}""",
            """{"op":"window.apps","id":6,"action":"hide"}""",
            """{"op":"window.onScreen","id":7}""");

        var content = h.Value(1);
        // the read is capped at WindowContext.MaxChars characters
        Assert.Equal([5L, WindowContext.MaxChars], reader.Last("Read"));
        Assert.Equal(("Notes", "buy milk"), (content.GetProperty("app").GetString(), content.GetProperty("text").GetString()));

        Assert.Equal(5, h.Value(2).GetProperty("id").GetInt64());

        Assert.Equal(12, h.Value(3).GetProperty("frame").GetProperty("x").GetInt32());   // the frame the window really got
        // the requested frame and the resize flag are passed on unchanged
        Assert.Equal([5L, new WmRect(10, 20, 640, 480), true], manager.Last("Place"));

        Assert.True(h.Value(4).GetBoolean());
        Assert.Equal([5L], manager.Last("Fullscreen"));
        Assert.True(h.Value(5).GetBoolean());
        // the step stays signed; -1 reaches the manager as is
        Assert.Equal([-1], manager.Last("Desktop"));
        // the count of apps acted on, from AppsGives
        Assert.Equal(3, h.Value(6).GetInt32());
        Assert.Equal(["hide"], manager.Last("Apps"));
        Assert.Equal("Notes", Assert.Single(h.Value(7).EnumerateArray()).GetString());
    }

    // running apps, installed apps, launching, icons, default apps, thumbnails, PDF pages
    // and the file manager's selection
    [Fact]
    public void System_AppsLaunchIconsDefaultsPreviewsAndFileManager()
    {
        var system = new FakeSystem
        {
            ScanGives = new([new InstalledApplication("Editor", @"C:\Apps\editor.lnk", "editor")], true),
            AppGives = _ => new DefaultApp("Reader", "reader.exe", ""),
            IconGives = "iVBORw0KGgo=",
            FileManagerGives = new FileManagerAnswer("Explorer", [@"C:\docs\a.txt"]) { Directory = @"C:\docs" },
        };
        var manager = new FakeWindowManager { OpenAppsGives = [new FrontApp("Mail", "Mail", @"C:\mail.exe", "mail.exe", 9)] };
        var platform = new RecordingPlatform
        {
            WindowManager = manager, InstalledApplications = system, DefaultApps = system,
            Thumbnails = system, PdfPages = system, FileManager = system,
        };
        using var h = new ShellHarness(platform);
        var source = Path.Combine(h.Dir, "a.pdf");
        File.WriteAllText(source, "%PDF");

        h.Send("""{"op":"system.apps","id":1}""",
            """{"op":"system.applications","id":2}""",
            """{"op":"system.launchApp","id":3,"path":"C:\\Apps\\editor.lnk","bundleId":"editor","files":["C:\\docs\\a.txt"]}""",
            """{"op":"system.appIcon","id":4,"path":"C:\\Apps\\editor.lnk"}""",
            """{"op":"system.defaultApp","id":5,"target":"C:\\docs\\Report.PDF"}""",
            $$"""{"op":"system.thumbnail","id":6,"path":{{Json(source)}},"size":128,"out":{{Json(Path.Combine(h.Dir, "t.png"))}}}""",
            $$"""{"op":"system.pdfPages","id":7,"path":{{Json(source)}},"pages":[{"index":2,"size":256}],"out":{{Json(h.Dir)}}}""",
            """{"op":"files.manager","id":8,"what":"selected"}""");

        Assert.Equal("Mail", h.Value(1)[0].GetProperty("name").GetString());
        var catalog = h.Value(2);
        // the catalog reports both the apps and whether the scan finished
        Assert.Equal(("Editor", true), (catalog.GetProperty("applications")[0].GetProperty("name").GetString(), catalog.GetProperty("complete").GetBoolean()));

        Assert.True(h.Value(3).GetBoolean());
        var launch = system.Last("Launch");
        // path, bundle id and the files to open all reach Launch
        Assert.Equal((@"C:\Apps\editor.lnk", "editor", @"C:\docs\a.txt"), (launch[0], launch[1], Assert.Single((IReadOnlyList<string>)launch[2]!)));

        Assert.Equal("iVBORw0KGgo=", h.Value(4).GetString());
        Assert.Equal([@"C:\Apps\editor.lnk"], system.Last("IconForFile"));

        Assert.Equal("Reader", h.Value(5).GetProperty("name").GetString());
        Assert.Equal(new Association(".pdf", false), system.Last("App")[0]);   // the file's type, lower-cased

        Assert.True(h.Value(6).GetBoolean());
        Assert.Equal([source, 128, Path.Combine(h.Dir, "t.png")], system.Last("Thumbnail"));

        // each page's output file is named by PdfPages.FileFor from the out folder and the page
        // index
        Assert.Equal(PdfPages.FileFor(h.Dir, 2), Assert.Single(h.Value(7).EnumerateArray()).GetString());
        // slot 1 holds the requested pages; only index 2 was asked for
        Assert.Equal(2, Assert.Single((IReadOnlyList<PdfPageSpec>)system.Last("PdfPages")[1]!).Index);

        var files = h.Value(8);
        // "selected" reaches the file manager reader as true
        Assert.Equal([true], system.Last("Read"));
        // the folder comes from Directory, set apart from the selected paths
        Assert.Equal(("Explorer", @"C:\docs"), (files.GetProperty("app").GetString(), files.GetProperty("directory").GetString()));
        Assert.Equal(@"C:\docs\a.txt", files.GetProperty("paths")[0].GetString());
    }

    private static string Json(string text) => System.Text.Json.JsonSerializer.Serialize(text);
}
