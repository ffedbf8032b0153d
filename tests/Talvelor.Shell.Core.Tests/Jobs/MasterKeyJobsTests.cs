using System.Text.Json;
using Talvelor.Shell.Core.Crypto;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Jobs;

// init names the master key file; the platform loads (or first makes) the sealed key
// there, and Ready carries it to the host, or says why there is none
public sealed class MasterKeyJobsTests
{
    // stands in for the system's sealing: reversible, and not the key itself
    private static byte[] Seal(byte[] bytes) => [.. bytes.Select(b => (byte)(b ^ 0x5A))];

    private static RecordingPlatform Platform() => new() { MasterKeyReturns = file => MasterKey.Load(file, Seal, Seal) };

    private static JsonElement Ready(ShellHarness h, string file)
    {
        h.Send($$"""{"op":"init","masterKeyFile":{{JsonSerializer.Serialize(file)}}}""");
        Assert.Equal([file], h.Platform.Last("MasterKey"));
        return Assert.Single(h.Events("ready"));
    }

    [Fact]
    public void Init_MasterKeyReachesReadyOrItsErrorDoes()
    {
        using var first = new ShellHarness(Platform());
        var file = Path.Combine(first.Dir, "keys", "master.key");

        var ready = Ready(first, file);
        var key = Convert.FromBase64String(ready.GetProperty("masterKey").GetString()!);
        Assert.Equal(MasterKey.Size, key.Length);
        Assert.False(ready.TryGetProperty("error", out _));
        Assert.Equal(Seal(key), File.ReadAllBytes(file));   // made and kept sealed on disk

        // a key file that won't serve: startup goes on, Ready says why there is no key
        using var next = new ShellHarness(Platform());
        File.WriteAllBytes(file, Seal([1, 2, 3, 4, 5]));
        ready = Ready(next, file);
        Assert.False(ready.TryGetProperty("masterKey", out _));
        Assert.Equal($"master key: {file} holds a 5-byte key", ready.GetProperty("error").GetString());
    }
}
