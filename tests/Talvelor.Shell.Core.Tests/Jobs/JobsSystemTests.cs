using System.Buffers.Binary;
using System.Text.Json;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests;

/// <summary>Clipboard, system queries, input, recording.</summary>
public sealed class JobsSystemTests
{
    [Fact]
    public void Clipboard_writes_reads_and_history()
    {
        var watcher = new Watcher();
        // the test's watcher hands the shell's copy handler back, so the test can drive copies
        // itself
        using var shell = new ShellHarness(new RecordingPlatform { ClipboardWatcher = watcher });
        shell.Platform.ClipboardReadTextReturns = () => "copied";
        // this reader only serves the read that asks for formats
        shell.Platform.ClipboardReadFormatsReturns = () => new("copied", "<b>copied</b>", null);
        shell.Send(
            """{"op":"clipboard.writeText","id":1,"text":"hi","html":"<b>hi</b>"}""",
            """{"op":"clipboard.readText","id":2}""",
            """{"op":"clipboard.readText","id":3,"formats":true}""",
            """{"op":"clipboard.writeFiles","id":4,"paths":["/tmp/a.txt","/tmp/b.txt"]}""",
            """{"op":"clipboard.writeImage","id":5,"base64":"AQID"}""");
        // the third slot is null because the request names only text and html
        Assert.Equal(["hi", "<b>hi</b>", null], shell.Platform.Last("ClipboardWriteText"));
        Assert.Equal(["/tmp/a.txt", "/tmp/b.txt"], (IReadOnlyList<string>)shell.Platform.Last("ClipboardWriteFiles")[0]!);
        // the base64 "AQID" decodes to the bytes 1, 2, 3
        Assert.Equal(new byte[] { 1, 2, 3 }, shell.Platform.Last("ClipboardWriteImage")[0]);
        Assert.True(shell.Result(1).GetProperty("value").GetBoolean());
        Assert.Equal("copied", shell.Result(2).GetProperty("value").GetString());
        Assert.Equal("<b>copied</b>", shell.Result(3).GetProperty("value").GetProperty("html").GetString());
        Assert.True(shell.Result(4).GetProperty("value").GetBoolean());
        Assert.True(shell.Result(5).GetProperty("value").GetBoolean());

        // the watcher's copies, taken after the last sequence the host saw
        watcher.Copied(new ClipboardRead(7, null, null, "first", null, null));
        // a copy holding only files, with no text
        watcher.Copied(new ClipboardRead(8, null, ["/tmp/c.txt"], null, null, null));
        // "after" is exclusive: after 7, only sequence 8 comes back
        shell.Send("""{"op":"clipboard.history","id":6,"after":7}""");
        var entry = Assert.Single(shell.Result(6).GetProperty("value").EnumerateArray());
        Assert.Equal((8, "/tmp/c.txt"), (entry.GetProperty("sequence").GetInt32(), entry.GetProperty("files")[0].GetString()));
    }

    [Fact]
    public void System_queries_answer_what_the_platform_reads()
    {
        var microphone = new Microphone();
        using var shell = new ShellHarness(new RecordingPlatform { Microphone = microphone, Locator = new Locator() });
        var p = shell.Platform;
        // the decimal separator is set apart from the locale, so "," cannot come from fi-FI by
        // chance
        p.SystemInfoReturns = () => new("/docs", "/dl", "fi-FI", "dark", "") { Decimal = "," };
        p.FrontAppReturns = () => new("notepad", "Notepad", @"C:\Windows\notepad.exe", "notepad.exe", 42);
        p.ResolveProxyReturns = url => "PROXY proxy:8080";
        p.AttentionReturns = () => new(12.5, null, true, false, false, true, false);
        p.InputSourcesReturns = () => [new("00000409", "English (US)")];
        p.ShowProcessReturns = pid => new(true, "Notepad");
        shell.Send(
            """{"op":"system.info","id":1}""",
            """{"op":"system.info","id":2,"microphones":true}""",
            """{"op":"system.frontApp","id":3}""",
            """{"op":"proxy.resolve","id":4,"url":"https://api.example"}""",
            """{"op":"system.attention","id":5}""",
            """{"op":"system.inputSources","id":6}""",
            """{"op":"system.showProcess","id":7,"pid":42}""",
            """{"op":"location.get","id":8}""");
        var info = shell.Result(1).GetProperty("value");
        Assert.Equal(("fi-FI", ","), (info.GetProperty("locale").GetString(), info.GetProperty("decimal").GetString()));
        // microphones appear only when the request asks for them
        Assert.False(info.TryGetProperty("microphones", out _));
        // the list comes from the fake microphone's Devices
        Assert.Equal("USB Mic", shell.Result(2).GetProperty("value").GetProperty("microphones")[0].GetProperty("name").GetString());
        Assert.Equal(42, shell.Result(3).GetProperty("value").GetProperty("pid").GetInt32());
        Assert.Equal("PROXY proxy:8080", shell.Result(4).GetProperty("value").GetString());
        Assert.Equal(["https://api.example"], p.Last("ResolveProxy"));
        Assert.True(shell.Result(5).GetProperty("value").GetProperty("locked").GetBoolean());
        Assert.Equal("English (US)", shell.Result(6).GetProperty("value")[0].GetProperty("name").GetString());
        Assert.Equal([42], p.Last("ShowProcess"));
        Assert.Equal("Notepad", shell.Result(7).GetProperty("value").GetProperty("app").GetString());
        // the latitude is the fake locator's fix
        Assert.Equal(60.17, shell.Result(8).GetProperty("value").GetProperty("latitude").GetDouble());
    }

    [Fact]
    public void Input_pastes_and_types()
    {
        var host = new Typist();
        using var shell = new ShellHarness(new RecordingPlatform { ComputerUse = host });
        shell.Send(
            """{"op":"input.paste","id":1,"text":"hello","keep":true,"cursorFromEnd":2}""",
            """{"op":"input.type","id":2,"text":"abc","window":0}""");
        var paste = (PasteSpec)shell.Platform.Last("Paste")[0]!;
        Assert.Equal(("hello", true, 2), (paste.Text, paste.Keep, paste.CursorFromEnd));
        Assert.True(shell.Result(1).GetProperty("value").GetBoolean());
        Assert.True(shell.Result(2).GetProperty("value").GetBoolean());
        // window 0 reaches the host as 0L along with the text
        Assert.Equal((0L, "abc"), Assert.Single(host.Typed));
    }

    [Fact]
    public void Record_writes_the_microphone_pcm_into_a_wav()
    {
        var microphone = new Microphone();
        using var shell = new ShellHarness(new RecordingPlatform { Microphone = microphone });
        var path = Path.Combine(shell.Dir, "take.wav");
        shell.Send($$"""{"op":"record.start","id":1,"path":{{JsonSerializer.Serialize(path)}}}""");
        Assert.True(shell.Result(1).GetProperty("value").GetBoolean());
        // the fake starts Device as "unset", so null shows the shell passed no device
        Assert.Equal((16000, null), (microphone.Rate, microphone.Device));
        byte[] pcm = [1, 0, 2, 0, 0xFF, 0x7F, 0, 0x80];
        // the PCM arrives in two 4-byte writes, and both must land in the file in order
        microphone.Write!(pcm.AsMemory(0, 4));
        microphone.Write!(pcm.AsMemory(4));
        shell.Send("""{"op":"record.stop","id":2}""");
        var stopped = shell.Result(2).GetProperty("value");
        // 52 bytes is the 44-byte header plus the 8 PCM bytes
        Assert.Equal((path, 52), (stopped.GetProperty("path").GetString(), stopped.GetProperty("bytes").GetInt32()));
        Assert.True(microphone.Stopped);

        var wav = File.ReadAllBytes(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // the RIFF size counts everything after its first 8 bytes: 36 header bytes plus 8 data
        // bytes
        Assert.Equal(36 + 8, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(wav, 8, 8));
        // format 1 (PCM), 1 channel, 16000 Hz, 32000 bytes a second (16000 × 2 bytes), 16 bits a
        // sample
        Assert.Equal((1, 1, 16000, 32000, 16), (BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(20)),
            BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)), BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)),
            BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(28)), BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(34))));
        // the data chunk's size is the PCM length alone
        Assert.Equal(8, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal(pcm, wav[44..]);
    }

    private sealed class Watcher : IClipboardWatcher
    {
        /// <summary>
        /// a no-op until the shell calls Watch, so copies made before that go nowhere
        /// </summary>
        public Action<ClipboardRead> Copied = _ => { };
        public void Watch(Action<ClipboardRead> copied) => Copied = copied;
    }

    private sealed class Locator : ILocator
    {
        public LocationAccess Access() => LocationAccess.Allowed;
        public LocationFix? Fix(TimeSpan timeout) => new(60.17, 24.94, 30);
    }

    /// <summary>A microphone the test speaks into through Write.</summary>
    private sealed class Microphone : IMicrophone, IMicrophoneCapture
    {
        public int Rate;
        /// <summary>
        /// any value the shell passes, null included, replaces this starting value
        /// </summary>
        public string? Device = "unset";
        public Action<ReadOnlyMemory<byte>>? Write;
        public bool Stopped;
        public IMicrophoneCapture Start(int sampleRate, string device, Action<ReadOnlyMemory<byte>> write)
        {
            (Rate, Device, Write) = (sampleRate, device, write);
            return this;
        }
        public IReadOnlyList<MicrophoneDevice> Devices() => [new("USB Mic", "usb-1")];
        public void Stop() => Stopped = true;
    }

    /// <summary>A computer-use host that only types.</summary>
    private sealed class Typist : IComputerUseHost
    {
        public readonly List<(long, string)> Typed = [];
        public void Type(long window, string text) { lock (Typed) Typed.Add((window, text)); }
        /// <summary>
        /// the hidden-window list is ignored; typing is recorded the same either way
        /// </summary>
        public void Type(long window, string text, IReadOnlyCollection<int> hide) => Type(window, text);
        public IReadOnlyList<CuWindow> Windows() => [];
        /// <summary>
        /// only typing is used here; any other call throws and fails the test
        /// </summary>
        public CuShot Capture(long window) => throw new NotSupportedException();
        public CuShot Capture(long window, IReadOnlyCollection<int> hide) => throw new NotSupportedException();
        public void Input(long window, IReadOnlyList<CuEvent> events) => throw new NotSupportedException();
        public void Input(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) => throw new NotSupportedException();
        public CuBlocked? InputUser(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) => throw new NotSupportedException();
        public object AdminHelper(string action, bool on) => throw new NotSupportedException();
        public CuTree Tree(long window) => throw new NotSupportedException();
        public void Act(CuAct act) => throw new NotSupportedException();
        public CuGuidePlan Guide(CuGuideTarget target) => throw new NotSupportedException();
        public void HideHint() { }
    }
}
