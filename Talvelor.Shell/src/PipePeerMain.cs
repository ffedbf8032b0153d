using System;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// `talvelor --pipe-client-pid`: prints the process id of the client on the
/// pipe inherited at descriptor 3.
internal static class PipePeerMain
{
    public static int Run()
    {
        // The parent hands STARTUPINFO extra bytes: int32 count LE, then count flag bytes,
        // then count handle HANDLEs LE. lpReserved2 isn't readable from managed
        // without P/Invoke to GetStartupInfoW.
        NativeMethods.GetStartupInfoW(out var si);
        // cbReserved2 is a WORD.
        var size = (ushort)si.Reserved2Size;
        if (si.Reserved2 == 0 || size == 0)
        {
            Console.Error.WriteLine("talvelor --pipe-client-pid: no descriptors were passed");
            return 2;
        }
        var raw = new byte[size];
        System.Runtime.InteropServices.Marshal.Copy(si.Reserved2, raw, 0, size);
        // Handles in the block are pointer-sized, hence IntPtr.Size.
        if (Core.Shared.PipePeer.InheritedHandle(raw, 3, IntPtr.Size) is not { } h)
        {
            Console.Error.WriteLine("talvelor --pipe-client-pid: no pipe at fd 3");
            return 2;
        }
        // A pid of 0 is treated as no client. Exit code 3 sets this apart from 2, where nothing
        // was inherited.
        if (!NativeMethods.GetNamedPipeClientProcessId((nint)h, out var pid) || pid == 0)
        {
            Console.Error.WriteLine("talvelor --pipe-client-pid: Windows names no client " +
                                    $"(error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})");
            return 3;
        }
        Console.Out.WriteLine(pid);
        // Flushed so the parent reads the pid before the process exits.
        Console.Out.Flush();
        return 0;
    }
}
