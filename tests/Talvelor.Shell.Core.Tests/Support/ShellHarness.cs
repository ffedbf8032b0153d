using System.Text;
using System.Text.Json;
using Talvelor.Shell.Core.Dispatch;
using Talvelor.Shell.Core.Protocol;

namespace Talvelor.Shell.Core.Tests;

/// <summary>
/// Drives a Dispatcher the way ShellApp does: op lines through OpReader into Dispatcher.Handle
/// (HandleOffUi for the requests in Dispatcher.OffUi), events read back from what its EventWriter
/// wrote. Disposing deletes the log folder.
/// </summary>
public sealed class ShellHarness : IDisposable
{
    private readonly Lines output = new();

    public ShellHarness(RecordingPlatform? platform = null)
    {
        Platform = platform ?? new RecordingPlatform();
        Dir = Directory.CreateTempSubdirectory("talvelor-tests-").FullName;
        Log = new TagLog(Dir);
        Dispatcher = new Dispatcher(Platform, new EventWriter(output), Log);
    }

    public RecordingPlatform Platform { get; }
    public Dispatcher Dispatcher { get; }
    public TagLog Log { get; }
    /// <summary>A temp folder the test may use too; deleted on dispose.</summary>
    public string Dir { get; }

    /// <summary>Feeds one or more op lines, in order, as the host's stdout would.</summary>
    public void Send(params string[] lines) =>
        OpReader.Read(new StringReader(string.Join("\n", lines)), op =>
            {
                if (op.IsRequest && Dispatcher.OffUi.Contains(op.Name)) Dispatcher.HandleOffUi(op);
                else Dispatcher.Handle(op);
            },
            bad => throw new Xunit.Sdk.XunitException("not an op: " + bad));

    /// <summary>Every line written so far, parsed.</summary>
    public List<JsonElement> Events() =>
        output.Text().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement.Clone()).ToList();

    /// <summary>The events with this ev name, in order.</summary>
    public List<JsonElement> Events(string ev) =>
        Events().Where(e => e.GetProperty("ev").GetString() == ev).ToList();

    /// <summary>Waits (up to a few seconds, polling) for the result line with this id.</summary>
    public JsonElement Result(long id) =>
        Wait(() => Events("result").Where(e => e.GetProperty("id").GetInt64() == id).ToList()) is [var r] ? r
            : throw new Xunit.Sdk.XunitException($"request {id} answered more than once");

    /// <summary>Polls until found gives a non-empty list, then returns it.</summary>
    public static List<T> Wait<T>(Func<List<T>> found, int ms = 5000)
    {
        var until = Environment.TickCount64 + ms;
        while (true)
        {
            var now = found();
            if (now.Count > 0) return now;
            if (Environment.TickCount64 > until) throw new TimeoutException("nothing arrived");
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>A write-only stream that keeps the bytes; safe to read while workers write.</summary>
    private sealed class Lines : Stream
    {
        private readonly MemoryStream bytes = new();
        public string Text() { lock (bytes) return Encoding.UTF8.GetString(bytes.ToArray()); }
        public override void Write(byte[] buffer, int offset, int count) { lock (bytes) bytes.Write(buffer, offset, count); }
        public override void Flush() { }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
