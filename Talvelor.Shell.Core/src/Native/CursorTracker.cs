namespace Talvelor.Shell.Core.Native;

using System.Collections.Generic;

/// The last state sent is kept, so a still mouse sends nothing. Each cursor
/// handle is drawn when it is first seen, and a shape goes out only the first
/// time its id does.
public sealed class CursorTracker
{
    private CursorSample? last;
    private string lastShape = "";
    private readonly Dictionary<nint, string> ids = new();
    private readonly HashSet<string> sent = new();

    /// The published change for this sample, or null when nothing changed.
    public Change? Next(CursorSample sample, System.Func<nint, CursorShape?> draw)
    {
        // Starts from the previous shape, so a hidden cursor, a zero handle or a handle that can't
        // be drawn keeps reporting the last known shape id.
        string shape = this.lastShape;
        CursorShape? fresh = null;
        if (sample.Shown && sample.Handle != 0)
        {
            // A handle that couldn't be drawn isn't cached, so it is drawn again next time.
            if (!this.ids.TryGetValue(sample.Handle, out string? id)) {
                var image = draw(sample.Handle);
                id = image?.Id ?? "";
                if (image is not null) {
                    this.ids[sample.Handle] = id;
                }
                // Ids are deduplicated across handles: two handles whose art hashes the same send
                // the image only once.
                if (image is not null && this.sent.Add(id)) {
                    fresh = image;
                }
            }
            if (id is not "") {
                shape = id;
            }
        }

        // Only position, visibility and shape id are compared, so a new handle that draws to the
        // same id sends nothing.
        if (this.last is not null && this.last.X == sample.X && this.last.Y == sample.Y && this.last.Shown == sample.Shown && shape == this.lastShape)
        {
            return null;
        }
        this.last = sample;
        this.lastShape = shape;
        return new Change(sample, shape, fresh);
    }

    public sealed record Change(CursorSample Sample, string ShapeId, CursorShape? NewShape);
}
