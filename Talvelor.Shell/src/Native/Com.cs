using System;
using System.Runtime.InteropServices;

namespace Talvelor.Shell.Native;

/// <summary>
/// Thin COM invocation helpers: object creation, shell item creation,
/// PIDL handling and raw vtable slot lookup.
/// </summary>
internal static class Com
{
    public const uint ClsctxInprocServer = 0x1;
    public const uint ClsctxLocalServer = 0x4;

    public static bool Failed(int hr) => hr < 0;

    [DllImport("ole32.dll")]
    public static extern int CoCreateInstance(
        in Guid clsid, nint outer, uint context, in Guid iid, out nint obj);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHCreateItemFromParsingName(
        string path, nint bindContext, in Guid iid, out nint item);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")] public static extern void ILFree(nint pidl);

    [DllImport("shell32.dll")]
    public static extern int SHCreateShellItemArrayFromIDLists(
        uint count, nint[] pidls, out nint array);

    /// <summary>Returns the address of vtable entry <paramref name="index"/>.</summary>
    public static unsafe nint Slot(nint obj, int index)
    {
        return ((nint*)(*(nint*)obj))[index];
    }

    /// <summary>
    /// Calls vtable entry <paramref name="index"/> of <paramref name="obj"/> with pointer-sized
    /// arguments and returns its HRESULT.
    /// </summary>
    public static unsafe int Call(nint obj, int index, params nint[] args)
    {
        var f = Slot(obj, index);
        return args.Length switch
        {
            0 => ((delegate* unmanaged[Stdcall]<nint, int>)f)(obj),
            1 => ((delegate* unmanaged[Stdcall]<nint, nint, int>)f)(obj, args[0]),
            2 => ((delegate* unmanaged[Stdcall]<nint, nint, nint, int>)f)(obj, args[0], args[1]),
            3 => ((delegate* unmanaged[Stdcall]<nint, nint, nint, nint, int>)f)(obj, args[0], args[1], args[2]),
            4 => ((delegate* unmanaged[Stdcall]<nint, nint, nint, nint, nint, int>)f)(
                obj, args[0], args[1], args[2], args[3]),
            5 => ((delegate* unmanaged[Stdcall]<nint, nint, nint, nint, nint, nint, int>)f)(
                obj, args[0], args[1], args[2], args[3], args[4]),
            6 => ((delegate* unmanaged[Stdcall]<nint, nint, nint, nint, nint, nint, nint, int>)f)(
                obj, args[0], args[1], args[2], args[3], args[4], args[5]),
            _ => throw new ArgumentOutOfRangeException(nameof(args)),
        };
    }

    /// <summary>Releases a COM reference; a null one is skipped.</summary>
    public static void Release(nint obj)
    {
        if (obj != 0) Marshal.Release(obj);
    }

    /// <summary>Takes a task-allocated string (LPWSTR) and frees it.</summary>
    public static string TakeString(nint p)
    {
        if (p == 0) return "";
        var s = Marshal.PtrToStringUni(p) ?? "";
        Marshal.FreeCoTaskMem(p);
        return s;
    }
}
