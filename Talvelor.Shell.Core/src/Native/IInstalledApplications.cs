/*
 * Scans installed applications into a catalog, and launches one by path or bundle id with a list
 * of files, returning a bool.
 */
namespace Talvelor.Shell.Core.Native;

public interface IInstalledApplications
{
    InstalledApplicationCatalog Scan();
    bool Launch(string path, string bundleId, IReadOnlyList<string> files);
}
