using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// The Windows SDK's global `Com` namespace would otherwise hide the helper class.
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

    /// <summary>
    /// Selects all of the focused element when it is an edit or document control with a text
    /// pattern whose document range has text; false when it is not or the select fails.
    /// </summary>
    public static unsafe bool SelectAll()
    {
        int hr = CoInitializeEx(0, 0);
        nint automation = WindowReader.Automation(), element = 0, pattern = 0, range = 0;
        try
        {
            int type = 0;
            if (automation == 0 || Com.Call(automation, 8, (nint)(&element)) < 0 || element == 0
                || Com.Call(element, 21, (nint)(&type)) < 0 || type is not (UiaEditControlTypeId or UiaDocumentControlTypeId)
                || (pattern = WindowReader.Pattern(element, UiaTextPatternId, ComputerUseHost.TextIid)) == 0
                || Com.Call(pattern, 7, (nint)(&range)) < 0 || range == 0 || !HasText(range)) return false;
            return Com.Call(range, 16) >= 0;
        }
        finally
        {
            Com.Release(range);
            Com.Release(pattern);
            Com.Release(element);
            Com.Release(automation);
            if (hr >= 0) CoUninitialize();
        }
    }

    private static unsafe bool HasText(nint range)
    {
        nint bstr = 0;
        if (Com.Call(range, 12, 1, (nint)(&bstr)) < 0 || bstr == 0) return false;
        int length = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstr).Length;
        System.Runtime.InteropServices.Marshal.FreeBSTR(bstr);
        return length > 0;
    }
}
