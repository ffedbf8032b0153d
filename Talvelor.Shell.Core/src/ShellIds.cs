using System.Security.Cryptography;

namespace Talvelor.Shell.Core;

/// <summary>
/// Identity shared across everything the shell starts or creates: the AppUserModelID,
/// the toast activator GUID, the URL scheme, the single-instance mutex name, launch
/// markers, and the WebView2 profile naming.
/// </summary>
public static class ShellIds
{
    // App User Model ID — identifies the whole process, not individual windows.
    public const string AppId = "com.alroria.talvelor";

    // COM activator CLSID used for toast activation. It must match the registered
    // HKCU\Software\Classes\CLSID entry, so never change this GUID.
    public static readonly Guid ToastActivator = new("50CC63F6-7861-4BED-93ED-E98CC082B83B");

    public const string UrlScheme = "talvelor";

    public const string AppClass = "TalvelorShell";

    // Session-local named mutex that keeps the shell single-instance.
    public const string MutexName = @"Local\com.alroria.talvelor";

    // OS login-item launch marker.
    public const string LoginArg = "--launched-at-login";

    // Toast activation marker passed by the Windows shell.
    public const string ToastArg = "-ToastActivated";

    /// <summary>
    /// WebView2 profile folder name for a private window. Characters that are not ASCII
    /// letters, digits or one of #@$()+-_~. become '_', the name is capped at 64 characters,
    /// and trailing dots are trimmed, since Windows strips them from folder names.
    /// </summary>
    public static string ProfileName(string window)
    {
        var s = new string(("private-" + window)
                .Select(ch => char.IsAsciiLetterOrDigit(ch) || "#@$()+-_~.".Contains(ch) ? ch : '_')
                .ToArray());
        return (s.Length > 64 ? s[..64] : s).TrimEnd('.');
    }
}
