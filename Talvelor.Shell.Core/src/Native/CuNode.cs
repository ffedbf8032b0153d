/*
 * Immutable description of one element in a flat node list, with init-only properties set through
 * object initializers; JSON serialization skips false flags and null optional values to keep each
 * entry short.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talvelor.Shell.Core.Native;

public sealed record CuNode
{
    /// <summary>
    /// Defaults to an empty array rather than null, so readers can enumerate Path without a null
    /// check.
    /// </summary>
    public IReadOnlyList<int> Path { get; init; } = System.Array.Empty<int>();

    public int Depth { get; init; }

    public string Role { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Name { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Description { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Value { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WmRect? Frame { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Actions { get; init; }

    /// <summary>
    /// Enabled defaults to true and has no ignore condition, so it is always serialized, including
    /// when false.
    /// </summary>
    public bool Enabled { get; init; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Focused { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Editable { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Settable { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Selectable { get; init; }

    /// <summary>
    /// Nullable so that null, which is omitted from JSON, stays distinct from an explicit false,
    /// which is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Checked { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Selected { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Expanded { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Secret { get; init; }
}
