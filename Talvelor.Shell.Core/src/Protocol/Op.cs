using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Talvelor.Shell.Core.Protocol;

/// <summary>
/// Inbound lines from the host. `Raw` is the parsed object; downstream decodes into typed payloads.
/// A set `Id` makes this a request the reader task answers with a <c>result</c> event.
/// </summary>
public sealed record Op(string Name, long Id, JsonElement Raw)
{
    /// <summary>True when the host attached an id and is waiting for a matching result event.</summary>
    public bool IsRequest => Id != 0;

    /// <summary>Decodes the op's fields into a typed payload.</summary>
    /// <typeparam name="T">The payload type the op's fields decode into.</typeparam>
    public T Decode<T>()
    {
        // A JSON null decodes to null and is rejected with the op's name. Raw is the whole line,
        // so the op and id keys are in it too.
        T value = Raw.Deserialize<T>(ShellJson.Options);
        if (value == null) throw new JsonException(Name + ": empty op");
        return value;
    }
}

/// <summary>
/// The host→shell stream: one JSON object per line, strictly sequential in host order.
/// </summary>
public static class OpReader
{
    /// <summary>The maximum accepted line length, 64 Mi characters: a single op can carry
    /// megabytes of data.</summary>
    public const int MaxLine = 64 * 1024 * 1024;

    /// <summary>
    /// Stream-mode reader. Called from the reader Task (off the message loop) — `fn` must only enqueue.
    /// </summary>
    /// <param name="input">The host's outbound pipe.</param>
    /// <param name="fn">Invoked for each parsed op, in order.</param>
    /// <param name="bad">Invoked with any line that did not parse; may be null to drop them.</param>
    public static void Read(Stream input, Action<Op> fn, Action<string> bad)
    {
        // No BOM is sniffed, and leaveOpen keeps the host pipe open when this reader is disposed.
        using var reader = new StreamReader(input, new UTF8Encoding(false), false, 65536, leaveOpen: true);
        Read(reader, fn, bad);
    }

    /// <summary>
    /// Reads ops line by line from `reader` until it reports end of input, invoking `fn` for each
    /// parsed op in order and `bad` (when non-null) for each line that does not parse.
    /// </summary>
    /// <param name="reader">The source of op lines; the host's outbound pipe in production.</param>
    /// <param name="fn">Invoked with each parsed op, always from the reader thread.</param>
    /// <param name="bad">Invoked with any non-empty line that failed to parse; null to ignore them.</param>
    /// <exception cref="InvalidDataException">A line exceeded <see cref="MaxLine"/>.</exception>
    public static void Read(TextReader reader, Action<Op> fn, Action<string> bad)
    {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // Blank lines are skipped without being passed to bad.
            if (line.Length == 0) continue;
            // An overlong line ends the loop with an exception instead of going to bad, so reading
            // stops there.
            if (line.Length > MaxLine) throw new InvalidDataException("host line too long");
            Op op = Parse(line);
            if (op == null) { if (bad != null) bad(line); continue; }
            fn(op);
        }
    }

    /// <summary>
    /// Parses one line into an op. Lines missing the op name, or with an id out of range, parse as null.
    /// </summary>
    /// <param name="line">One JSON object line from the host.</param>
    public static Op Parse(string line)
    {
        JsonElement raw;
        // Clone is required because the document is disposed at the end of this statement, and its
        // root could not be read afterwards.
        try { using var doc = JsonDocument.Parse(line); raw = doc.RootElement.Clone(); }
        catch (JsonException) { return null; }

        if (raw.ValueKind != JsonValueKind.Object) return null;
        string name = null;
        // 0 doubles as "no id", so an op sent with id 0 is treated as a notification and never
        // answered.
        long id = 0;
        // A non-string op is ignored, and with duplicate keys the last string op wins. A
        // non-numeric id is ignored and leaves Id at 0. A number that is not a whole long, such as
        // 1.5, rejects the line.
        foreach (JsonProperty p in raw.EnumerateObject())
        {
            if (p.NameEquals("op") && p.Value.ValueKind == JsonValueKind.String) name = p.Value.GetString();
            else if (p.NameEquals("id") && p.Value.ValueKind == JsonValueKind.Number && !p.Value.TryGetInt64(out id)) return null;
        }
        // A missing or empty op name rejects the line, so bad receives it.
        return string.IsNullOrEmpty(name) ? null : new Op(name, id, raw);
    }
}
