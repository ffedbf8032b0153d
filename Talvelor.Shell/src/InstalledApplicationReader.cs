/*
 * Lists the applications in the shell's AppsFolder and launches them, optionally with files. Scan
 * runs Read on a dedicated STA thread with a ten-second limit, and Read walks the folder through
 * late-bound Shell COM calls, releasing each object it obtains. Launch validates the request and
 * re-scans to check an AppsFolder path, or checks an executable against the catalog's
 * ProgramEntry. It then opens the target with ShellExecuteW or, for a packaged id with files,
 * passes them to ActivateForFiles, which makes the activation manager call on its own STA thread.
 */
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// The Windows SDK's global `Com` namespace would otherwise hide the helper class.
using Com = Talvelor.Shell.Native.Com;

internal sealed partial class InstalledApplicationReader : IInstalledApplications
{
    /// <summary>
    /// Launch builds and recognizes AppsFolder paths with this prefix, comparing it without regard
    /// to case.
    /// </summary>
    private const string Prefix = "shell:AppsFolder\\";
    private static readonly Guid ShellApplication = new("13709620-C279-11CE-A49E-444553540000");
    private static readonly Guid ActivationManager = new("45BA127D-10A8-46EA-8AB7-56EA9078943C");
    private static readonly Guid IApplicationActivationManager = new("2e941141-7f97-4756-ba1d-9decde894a3d");

    public InstalledApplicationCatalog Scan()
    {
        InstalledApplicationCatalog? catalog = null;
        Exception? failed = null;
        // The worker hands back its result or error through captured locals, read only after Join
        // returns true; a background thread still running past the timeout does not keep the
        // process alive.
        var thread = new Thread(() => { try { catalog = Read(); } catch (Exception error) { failed = error; } })
        { IsBackground = true, Name = "system.applications" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A timeout and a failure both surface as ShellException, so a caller such as Launch gets
        // an exception here rather than false.
        if (!thread.Join(TimeSpan.FromSeconds(10)))
            throw new ShellException("application_scan_timeout");
        if (failed is not null)
            throw new ShellException("application_scan_unavailable");
        // Read never returns null, so the empty, incomplete catalog is only a fallback.
        return catalog ?? new([], false);
    }

    private static InstalledApplicationCatalog Read()
    {
        object? factory = null, folder = null, items = null;
        var apps = new List<InstalledApplication>();
        var complete = true;
        try
        {
            factory = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellApplication, true)!);
            folder = ((dynamic)factory!).NameSpace("shell:AppsFolder");
            // A missing folder yields an empty catalog marked incomplete.
            if (folder is null) return new([], false);
            items = ((dynamic)folder).Items();
            int count = (int)((dynamic)items!).Count;
            for (var index = 0; index < count; index++)
            {
                object? item = null;
                try
                {
                    // A COM failure on one item skips only that item and marks the catalog
                    // incomplete; the finally releases the item either way.
                    item = ((dynamic)items).Item(index);
                    var itemName = Convert.ToString(((dynamic)item!).Name) ?? "";
                    var itemPath = Convert.ToString(((dynamic)item).Path) ?? "";
                    // Items without a name or path, or with an embedded NUL, are skipped without
                    // marking the catalog incomplete.
                    if (itemName.Length == 0 || itemPath.Length == 0 ||
                        itemPath.Contains('\0')) continue;
                    var parsingPath = Convert.ToString(((dynamic)item).ExtendedProperty("System.Link.TargetParsingPath")) ?? "";
                    apps.Add(new InstalledApplication(
                        itemName,
                        Prefix + itemPath,
                        itemPath,
                        parsingPath));
                }
                catch (COMException) { complete = false; }
                finally { Release(item); }
            }
            // DistinctBy keeps the first entry per bundle id ignoring case, so entries 'Pkg!App'
            // and 'pkg!app' leave only the first.
            return new(apps.DistinctBy(app => app.BundleId,
                StringComparer.OrdinalIgnoreCase).ToArray(), complete);
        }
        finally { Release(items); Release(folder); Release(factory); }
    }

    public bool Launch(string path, string bundleId, IReadOnlyList<string> files)
    {
        // There may be at most 64 files, and each must be an existing, fully qualified file or
        // directory; one bad entry rejects the whole launch.
        if (files.Count > 64 || files.Any(file => file.Contains('\0') ||
            !Path.IsPathFullyQualified(file) ||
            (!File.Exists(file) && !Directory.Exists(file)))) return false;
        // With no path, the AppsFolder path is rebuilt from the bundle id, so 'Pkg!App' becomes
        // 'shell:AppsFolder\Pkg!App'.
        if (string.IsNullOrEmpty(path))
        {
            if (string.IsNullOrEmpty(bundleId) || bundleId.Contains('\0')) return false;
            path = Prefix + bundleId;
        }
        if (path.Contains('\0')) return false;
        if (path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            // A fresh scan confirms the entry exists and supplies the path as the catalog stores
            // it.
            var application = Scan().Applications.FirstOrDefault(app =>
                app.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (application is null) return false;
            path = application.Path;
            if (files.Count > 0)
            {
                // Files go to a real executable when the entry has one; otherwise only an id
                // containing '!' is tried through activation, and anything else returns false.
                if (IsExe(application.ExecutablePath)) return Open(application.ExecutablePath, files);
                return application.BundleId.Contains('!') && ActivateForFiles(application.BundleId, files);
            }
        }
        else if (!IsExe(path) || Scan().ProgramEntry(path) is null) return false;
        else if (files.Count > 0) return Open(path, files);
        // ShellExecuteW reports success with a value above 32.
        return NativeMethods.ShellExecuteW(0, "open", path, null, null, NativeMethods.SW_SHOWNORMAL) > 32;
    }

    private static bool IsExe(string path) =>
        path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
        Path.IsPathFullyQualified(path) && File.Exists(path);

    private static bool Open(string exe, IReadOnlyList<string> files) =>
        NativeMethods.ShellExecuteW(0, "open", exe, Sandbox.CommandLine(files), null, NativeMethods.SW_SHOWNORMAL) > 32;

    private static bool ActivateForFiles(string aumid, IReadOnlyList<string> files)
    {
        var started = false;
        var thread = new Thread(() =>
        {
            try { started = Activate(aumid, files); } catch (Exception) { started = false; }
        })
        { IsBackground = true, Name = "system.launchApp" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A timeout or any exception in the worker gives false.
        return thread.Join(TimeSpan.FromSeconds(15)) && started;
    }

    // IApplicationActivationManager.ActivateForFile, with the files as one shell item array.
    private static unsafe bool Activate(string aumid, IReadOnlyList<string> files)
    {
        var pidls = files.Select(Com.ILCreateFromPathW).ToArray();
        nint array = 0, manager = 0;
        try
        {
            // If the shell cannot turn any file into an ID list, the method returns before
            // creating COM objects; the manager is requested as a local server.
            if (pidls.Any(pidl => pidl == 0) ||
                Com.Failed(Com.SHCreateShellItemArrayFromIDLists((uint)pidls.Length, pidls, out array)) ||
                Com.Failed(Com.CoCreateInstance(ActivationManager, 0, Com.ClsctxLocalServer,
                    IApplicationActivationManager, out manager))) return false;
            uint pid;
            // The strings stay pinned during the call; slot 4 follows the three IUnknown slots and
            // ActivateApplication, and the process id written back is not used.
            fixed (char* id = aumid, verb = "open")
                return !Com.Failed(Com.Call(manager, 4, (nint)id, array, (nint)verb, (nint)(&pid)));
        }
        finally
        {
            // The finally frees every ID list created, including on early returns.
            foreach (var pidl in pidls) if (pidl != 0) Com.ILFree(pidl);
            Com.Release(array);
            Com.Release(manager);
        }
    }

    private static void Release(object? value)
    {
        // Only runtime-callable wrappers are released, and fully, so Shell objects are freed on
        // the STA thread that created them rather than left to finalization.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
