using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

// the names are TrackValue's own, and only TrackValue reads the fields
#pragma warning disable CS8981, CS0649
internal sealed partial class PopBarView
{
    // what TrackValue reads of a replayed track: the track itself
    private struct mv
    {
        public PopBarTrack track;
    }

    // and the draw scale, the path's length over its stroke
    private struct mw
    {
        public double scale;
    }
}
