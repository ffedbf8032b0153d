/*
 * Reads a cursor sample and the cursor shape for a native handle.
 */
namespace Talvelor.Shell.Core.Native;

public interface IRemoteCursorReader
{
    CursorSample Read();
    CursorShape Shape(nint handle);
}
