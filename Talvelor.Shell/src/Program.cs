using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Shared;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>The entry point: the pipe peer, a second instance's links, or the shell itself.</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (PipePeer.Requested(args)) return PipePeerMain.Run();
        // `talvelor sandbox ...` runs the host's commands in an AppContainer.
        if (args.Length > 0 && args[0] == "sandbox") return SandboxLauncher.Run(args[1..]);

        // A packaged install started outside its package stands aside, or starts the package again.
        if (args.Contains("--shell-run"))
            switch (HostLaunch.OutsidePackage(HasPackage(), Environment.GetEnvironmentVariable(HostLaunch.LeftPackageVariable)))
            {
                case PackageLaunch.End: return 0;
                case PackageLaunch.StartAgain:
                    Environment.SetEnvironmentVariable(HostLaunch.LeftPackageVariable, "1");
                    _ = global::Windows.ApplicationModel.Package.Current.GetAppListEntriesAsync().AsTask().Result[0].LaunchAsync().AsTask().Result;
                    return 0;
            }

        var links = DeepLinks.Filter(args);
        using var instance = new Mutex(true, ShellIds.MutexName, out var first);
        if (!first)
        {
            // The links go to the running instance's message window, which brings it forward.
            HandOver(links);
            return 0;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(args, links);
        });
        // The loop has ended: the host hears its shutdown signal and gets its time to flush.
        App.Shell?.StopHost();
        return App.ExitCode;
    }

    private static bool HasPackage()
    {
        try { return global::Windows.ApplicationModel.Package.Current is not null; }
        catch (InvalidOperationException) { return false; }
    }

    private static unsafe void HandOver(List<string> links)
    {
        var window = NativeMethods.FindWindowW(MessageWindow.ClassName, null);
        if (window == 0) return;
        // The running shell is not in front, so it may come forward only when this instance lets it.
        NativeMethods.GetWindowThreadProcessId(window, out var pid);
        NativeMethods.AllowSetForegroundWindow(pid);
        var payload = DeepLinks.Payload(links);
        fixed (byte* buffer = payload)
        {
            var data = new NativeMethods.CopyDataStruct { Size = (uint)payload.Length, Buffer = (nint)buffer };
            NativeMethods.SendMessageW(window, NativeMethods.WM_COPYDATA, 0, ref data);
        }
    }
}
