using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Talvelor.Shell.Core.Protocol;

/// <summary>
/// The wire's own side: events and results. Writing is serialised on an internal gate so any thread may
/// emit (native window threads too) while the stream stays line-atomic.
/// </summary>
public sealed class EventWriter
{
    private Stream output;
    private readonly object gate;
    private readonly Action<Exception>? onError;

    /// <param name="output">The stream to write lines to.</param>
    /// <param name="onError">Takes a write that failed because the stream is gone; without it, the
    /// failure reaches the caller.</param>
    public EventWriter(Stream output, Action<Exception>? onError = null)
    {
        this.output = output;
        this.onError = onError;
        gate = new object();
    }

    /// <summary>
    /// Emits one event line. `fields` carries the event's payload; the `ev` key is always set to
    /// `name` and the line is flushed before returning.
    /// </summary>
    /// <param name="name">The event's `ev` wire name.</param>
    /// <param name="fields">The rest of the event's payload; null is an empty payload.</param>
    public void Event(string name, IReadOnlyDictionary<string, object> fields)
    {
        // Copying into a fresh dictionary leaves the caller's map untouched. Setting ev last means
        // a payload key named "ev" can never override the event name.
        var line = new Dictionary<string, object>();
        if (fields != null) foreach (var (key, value) in fields) line[key] = value;
        line["ev"] = name;
        Write(line);
    }

    /// <summary>
    /// Answers one host request: the same `id` the request carried, and either `value` or
    /// `error`. Every op that carries an id must be answered exactly once.
    /// </summary>
    public void Result(long id, object? value = null, string? error = null)
    {
        var line = new Dictionary<string, object> { ["ev"] = "result", ["id"] = id };
        // An error wins: value is dropped whenever error is non-null, even if a value was also
        // given.
        if (error != null) line["error"] = error; else line["value"] = value;
        Write(line);
    }

    private void Write(Dictionary<string, object> line)
    {
        // Serialising outside the lock keeps the locked section to the write itself. The line
        // framing holds only while the serialised bytes contain no newline.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(line, ShellJson.Options);
        lock (gate)
        {
            try
            {
                output.Write(bytes);
                output.WriteByte((byte)'\n');
                // The flush happens under the lock, so each line is handed on whole before another
                // thread can write.
                output.Flush();
            }
            catch (Exception e) when (onError is not null && e is IOException or ObjectDisposedException)
            {
                onError(e);
            }
        }
    }
}
