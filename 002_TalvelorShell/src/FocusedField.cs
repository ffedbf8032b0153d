using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// the Windows SDK's global `Com` namespace would otherwise hide the helper class
using Com = Talvelor.Shell.Native.Com;

internal static class FocusedField
{
    private const int UiaTextPatternId = 10014;
    private const int UiaEditControlTypeId = 50004;
    private const int UiaDocumentControlTypeId = 50030;

    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    private static extern void CoUninitialize();

    private static unsafe bool HasText(nint range)
    {
        nint bstr = 0;
        if (Com.Call(range, 12, 1, (nint)(&bstr)) < 0 || bstr == 0) return false;
        int length = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstr).Length;
        System.Runtime.InteropServices.Marshal.FreeBSTR(bstr);
        return length > 0;
    }
}
