/*
 * Plain data records for windows, screenshots paired with their frame, and input events; optional
 * window fields are left out of JSON when false or zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talvelor.Shell.Core.Native;

public sealed record CuWindow(
    long Window, string Title, int Pid, string Name, string BundleId, string Path, WmRect Frame,
    bool Focused, bool Minimized, bool Target, int Stack)
{
    /// <summary>
    /// Dialog and OwnerPid are init-only extras outside the positional constructor, set with an
    /// initializer or with-expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Dialog { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int OwnerPid { get; init; }
}

public sealed record CuShot(Pixels Image, WmRect Frame);

public sealed class CuEvent
{
    public string Kind { get; set; } = "";
    public double X { get; set; } public double Y { get; set; }
    public int Button { get; set; }
    public bool Down { get; set; }
    public string Key { get; set; } = "";
    /// <summary>
    /// Mods has no initializer, so it stays null unless assigned.
    /// </summary>
    public List<string> Mods { get; set; }
    public int Ms { get; set; }
    /// <summary>Sent as the user's own input rather than to the window.</summary>
    public bool User { get; set; }
}
