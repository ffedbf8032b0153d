using System.Buffers.Binary;
using System.Text;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Scheme;
using Talvelor.Shell.Core.Shared;
using Xunit;

namespace Talvelor.Shell.Core.Tests;

/// <summary>Starting the host, the pipe peer, windows and pages.</summary>
public sealed class JobsStartWindowsTests
{
    [Fact]
    public void Start_finds_the_host_and_holds_links_until_ready()
    {
        // packaged: the built entry beside the exe, with its bundled node
        var exe = Path.Combine(Path.GetTempPath(), "talvelor-app");
        var entry = Path.Combine(exe, "resources", "host", "out", "src", "main.js");
        // packaged only when the built entry exists under resources beside the exe
        var packaged = HostLaunch.Locate(exe, _ => null, path => path == entry);
        Assert.Equal(new HostResources(true, Path.Combine(exe, "resources"),
            Path.Combine(exe, "resources", "runtime", "node", "node.exe"), entry), packaged);
        Assert.Null(HostLaunch.Problem(packaged, _ => false));
        // "-dev" is cut from the version, and --launched-at-login sets HIDDEN to "1"
        var env = HostLaunch.Env(packaged, "1.4.0-dev", ["--launched-at-login"], "/x/Talvelor.exe");
        Assert.Equal(("1.4.0", "1", "1", "/x/Talvelor.exe"), (env["TALVELOR_SHELL_VERSION"],
            env["TALVELOR_SHELL_PACKAGED"], env["TALVELOR_SHELL_HIDDEN"], env["TALVELOR_SHELL_EXE"]));

        // dev workspace: nothing built, so bare node and a problem naming the entry
        var dev = HostLaunch.Locate(exe, _ => null, _ => false);
        Assert.Equal(("node", false), (dev.Node, dev.Packaged));
        // File.Exists checks the real disk, where nothing is built, so the problem text names the
        // entry it looked for
        Assert.Contains(entry, HostLaunch.Problem(dev, File.Exists));
        Assert.Equal("0", HostLaunch.Env(dev, "1.4.0", [], "t.exe")["TALVELOR_SHELL_PACKAGED"]);

        // TALVELOR_SHELL_HOST points at another checkout's built host
        var other = Path.Combine("w", "host", "out", "src", "main.js");
        // the override wins even though the packaged entry exists, and it never counts as packaged
        var pointed = HostLaunch.Locate(exe, name => name == "TALVELOR_SHELL_HOST" ? other : null, path => path == entry);
        Assert.Equal((other, false), (pointed.Entry, pointed.Packaged));
        // Dir climbs three levels from the entry's folder, w/host/out/src up to w, and is left
        // unnormalised
        Assert.Equal(Path.Combine("w", "host", "out", "src", "..", "..", ".."), pointed.Dir);
        // only the override's own entry has to exist
        Assert.Null(HostLaunch.Problem(pointed, path => path == other));

        // links: a second instance's payload, queued before init, then straight through
        using var shell = new ShellHarness();
        var links = DeepLinks.Received(DeepLinks.Payload(["talvelor://a", "https://not-ours", "talvelor://b"]));
        Assert.Equal(["talvelor://a", "talvelor://b"], links);
        foreach (var link in links) shell.Dispatcher.Link(link);
        // before init no event goes out, not even for the held links
        Assert.Empty(shell.Events());
        shell.Send("""{"op":"init"}""");
        shell.Dispatcher.Link("talvelor://c");
        // ready comes first, then the held links in arrival order, then the live one
        Assert.Equal(["ready", "link", "link", "link"], shell.Events().Select(e => e.GetProperty("ev").GetString()));
        Assert.Equal(["talvelor://a", "talvelor://b", "talvelor://c"],
            shell.Events("link").Select(e => e.GetProperty("url").GetString()));
    }

    [Fact]
    public void Pipe_client_pid_reads_the_inherited_handle()
    {
        Assert.True(PipePeer.Requested([PipePeer.Command, "42"]));
        // STARTUPINFO lpReserved2 as the C runtime lays it out: count, flag bytes, handles
        var block = new byte[4 + 4 + 4 * 8];
        // four handle slots: bytes 4..7 carry the flags, and slot n's 8-byte handle starts at 8 +
        // n*8
        BinaryPrimitives.WriteInt32LittleEndian(block, 4);
        // flag 0x01 marks the slot as open
        block[4 + PipePeer.Fd] = 0x01;
        BinaryPrimitives.WriteInt64LittleEndian(block.AsSpan(4 + 4 + PipePeer.Fd * 8), 0x1234);
        // 8 is the handle width, as on a 64-bit process
        Assert.Equal(0x1234, PipePeer.InheritedHandle(block, PipePeer.Fd, 8));
        block[4 + PipePeer.Fd] = 0;
        // the handle bytes are still there, but without the flag there is no handle
        Assert.Null(PipePeer.InheritedHandle(block, PipePeer.Fd, 8));
    }

    [Fact]
    public void Windows_and_pages_reach_the_platform()
    {
        using var shell = new ShellHarness();
        shell.Platform.MasterKeyReturns = _ => [1, 2, 3];
        shell.Send("""{"op":"init","masterKeyFile":"k.bin","script":"s()","scheme":{"root":"r"}}""");
        var spec = (InitSpec)shell.Platform.Last("Init")[0]!;
        Assert.Equal(("s()", "r"), (spec.Script, spec.Scheme.Root));
        Assert.Equal("k.bin", shell.Platform.Last("MasterKey")[0]);
        var ready = Assert.Single(shell.Events("ready"));
        // the key bytes 1, 2, 3 go out base64 encoded
        Assert.Equal("AQID", ready.GetProperty("masterKey").GetString());
        var features = ready.GetProperty("features").EnumerateArray().Select(f => f.GetString()).ToList();
        Assert.Contains("record", features);
        Assert.DoesNotContain("appAudio", features);  // the platform's music host is unsupported

        shell.Send(
            """{"op":"window.open","window":{"id":"main","url":"talvelor://app/","title":"Talvelor"}}""",
            """{"op":"window.navigate","window":"main","url":"talvelor://app/settings"}""",
            """{"op":"window.show","window":"main","keep":true}""",
            """{"op":"window.size","window":"main","width":500,"height":400}""",
            """{"op":"window.hide","window":"main"}""",
            """{"op":"page.context","window":"main","context":{"tab":2}}""",
            """{"op":"page.post","window":"main","json":"{\"x\":1}"}""",
            """{"op":"window.close","window":"main"}""");
        var open = (WindowSpec)shell.Platform.Last("OpenWindow")[0]!;
        // the window spec names no size, so 900 by 640 is used
        Assert.Equal(("main", "talvelor://app/", 900, 640), (open.Id, open.Url, open.Width, open.Height));
        Assert.Equal(["main", "talvelor://app/settings"], shell.Platform.Last("Navigate"));
        Assert.Equal(["main", true], shell.Platform.Last("Show"));
        Assert.Equal(["main", 500, 400], shell.Platform.Last("Size"));
        Assert.Equal(["main"], shell.Platform.Last("Hide"));
        Assert.Equal(["main"], shell.Platform.Last("ContextReady"));
        // the context is kept as JSON text, and the platform is only told that it is ready
        Assert.Equal("""{"tab":2}""", shell.Dispatcher.Context("main"));
        Assert.Equal(["main", """{"x":1}"""], shell.Platform.Last("Post"));
        Assert.Equal(["main"], shell.Platform.Last("Close"));

        // the shell scheme serves what the page's talvelor:// address names, and nothing outside
        var root = Path.Combine(shell.Dir, "root");
        Directory.CreateDirectory(Path.Combine(root, "app", "assets", "app"));
        File.WriteAllText(Path.Combine(root, "app", "assets", "app", "settings.html"), "<p>hi</p>");
        File.WriteAllText(Path.Combine(root, "secret.txt"), "no");
        var page = ShellScheme.Serve(root, ShellScheme.ToShellUrl("talvelor://app/settings"), "");
        Assert.Equal((200, "text/html", "<p>hi</p>"), (page.Status, page.Header["Content-Type"], Encoding.UTF8.GetString(page.Body)));
        var outside = ShellScheme.Serve(root, "http://app.talvelor.localhost/../../../secret.txt", "");
        // a path that climbs with .. is refused with 403, though the file it names exists under
        // root
        Assert.Equal(403, outside.Status);
    }
}
