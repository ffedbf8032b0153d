using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public class DispatchRules
{
    private static string LogText(ShellHarness shell) => File.Exists(shell.Log.File) ? File.ReadAllText(shell.Log.File) : "";

    // an unknown notification is only logged; an unknown request is answered with an error
    [Theory]
    [InlineData("""{"op":"no.such"}""", null)]
    [InlineData("""{"op":"no.such","id":4}""", "unknown request no.such")]
    public void Dispatcher_UnknownOp(string line, string? error)
    {
        using var shell = new ShellHarness();
        shell.Send(line);
        Assert.Empty(shell.Platform.Calls);
        if (error is null)
        {
            Assert.Empty(shell.Events());
            Assert.Contains("unknown op", LogText(shell));
            return;
        }
        var result = shell.Result(4);
        Assert.Equal(error, result.GetProperty("error").GetString());
        Assert.False(result.TryGetProperty("value", out _));
    }

    // a payload that fails to decode: a request is answered with an error and reaches no platform
    // call; a notification is dropped (init only logs it) and is not reported as unknown
    [Theory]
    [InlineData("""{"op":"dialog.message","id":2,"spec":5}""", true, "")]
    [InlineData("""{"op":"proxy.resolve","id":2,"url":5}""", true, "")]
    [InlineData("""{"op":"hotkey.available","id":2,"accelerator":"Ctrl+Nope"}""", true, "")]
    [InlineData("""{"op":"window.open","window":5}""", false, "")]
    [InlineData("""{"op":"init","masterKeyFile":5}""", false, "bad init")]
    public void Dispatcher_BadPayload(string line, bool request, string logged)
    {
        using var shell = new ShellHarness();
        shell.Send(line);
        Assert.Empty(shell.Platform.Calls);
        var log = LogText(shell);
        Assert.DoesNotContain("unknown op", log);
        Assert.Contains(logged, log);
        if (!request) { Assert.Empty(shell.Events()); return; }
        var result = shell.Result(2);
        Assert.False(string.IsNullOrEmpty(result.GetProperty("error").GetString()));
        Assert.False(result.TryGetProperty("value", out _));
    }
}
