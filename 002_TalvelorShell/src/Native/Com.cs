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

    /// <summary>Takes a task-allocated string (LPWSTR) and frees it.</summary>
    public static string TakeString(nint p)
    {
        if (p == 0) return "";
        var s = Marshal.PtrToStringUni(p) ?? "";
        Marshal.FreeCoTaskMem(p);
        return s;
    }
}
