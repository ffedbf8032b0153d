/*
 * Writes a thumbnail of path at a given size to output and returns a bool.
 */
namespace Talvelor.Shell.Core.Native;

public interface IThumbnails
{
    bool Write(string path, int size, string output);
}
