using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// Questions put to the system and the per-user registrations the shell keeps current: the theme,
/// the talvelor:// scheme, the notification app id, the login launch, the master key, the
/// system proxy and the system info.
/// </summary>
internal static class SystemQueries
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string MachineKey = @"SOFTWARE\Microsoft\Cryptography";

    /// <summary>"light" or "dark", as the apps' theme is set; light when the value is absent.</summary>
    public static string Theme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? "dark" : "light";
    }

    /// <summary>Points talvelor:// at this executable, unless it already does.</summary>
    public static void RegisterScheme(string exe)
    {
        using (var command = Registry.CurrentUser.OpenSubKey(Registration.CommandKey))
            if (Registration.SchemeCurrent(command?.GetValue("") as string, exe)) return;
        foreach (var (path, name, data) in Registration.SchemeValues(exe))
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue(name, data, RegistryValueKind.String);
        }
    }

    /// <summary>The app id notifications carry: its name, its icon (when there is one) and the activator.</summary>
    public static void RegisterAppId(string? icon)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Registration.AppIdKey);
        foreach (var (name, data) in Registration.AppIdValues(icon))
            key.SetValue(name, data, RegistryValueKind.String);
        // An icon that is gone is not left behind from an earlier launch.
        if (icon is null) key.DeleteValue("IconUri", throwOnMissingValue: false);
    }

    /// <summary>Adds or removes the Run value that starts the shell at login.</summary>
    public static void SetRunAtLogin(bool enabled, string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Registration.RunKey);
        if (enabled) key.SetValue(Registration.RunValue, Registration.RunCommand(exe), RegistryValueKind.String);
        else key.DeleteValue(Registration.RunValue, throwOnMissingValue: false);
    }

    /// <summary>
    /// The master key at file, sealed with DPAPI for this user and mixed with the machine id and
    /// the serial number of the volume the file lives on, so the file opens only for this user on
    /// this machine and volume. A file that can't be read or unsealed raises a ShellException, as
    /// MasterKey.Load does for a bad seal.
    /// </summary>
    public static byte[] MasterKey(string file)
    {
        byte[] entropy = [.. MachineId(), .. VolumeId(file)];
        try
        {
            return Core.Crypto.MasterKey.Load(file, key => Seal(key, entropy, protect: true),
                blob => Seal(blob, entropy, protect: false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ShellException($"cannot read {file}: {e.Message}");
        }
    }

    /// <summary>The machine's id (MachineGuid); empty where it can't be read.</summary>
    private static byte[] MachineId()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(MachineKey);
        return System.Text.Encoding.UTF8.GetBytes(key?.GetValue("MachineGuid") as string ?? "");
    }

    /// <summary>
    /// The serial number of the volume at the file's root, asked of the root because a new key's
    /// file does not exist yet; empty where it can't be read.
    /// </summary>
    private static byte[] VolumeId(string file) =>
        NativeMethods.GetVolumeInformationW(Path.GetPathRoot(file), null, 0, out var serial, out _, out _, null, 0)
            ? BitConverter.GetBytes(serial) : [];

    /// <summary>CryptProtectData or CryptUnprotectData for the current user; a failure is a CryptographicException.</summary>
    private static byte[] Seal(byte[] data, byte[] entropy, bool protect)
    {
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var extra = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob { Size = data.Length, Data = input.AddrOfPinnedObject() };
            var extraBlob = new DataBlob { Size = entropy.Length, Data = extra.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref inBlob, null, ref extraBlob, 0, 0, CryptprotectUiForbidden, out var outBlob)
                : CryptUnprotectData(ref inBlob, 0, ref extraBlob, 0, 0, CryptprotectUiForbidden, out outBlob);
            if (!ok) throw new System.Security.Cryptography.CryptographicException(Marshal.GetLastPInvokeError());
            try
            {
                var result = new byte[outBlob.Size];
                Marshal.Copy(outBlob.Data, result, 0, result.Length);
                return result;
            }
            finally { LocalFree(outBlob.Data); }
        }
        finally { input.Free(); extra.Free(); }
    }

    private const uint CryptprotectUiForbidden = 0x1;

    /// <summary>The proxy ("host:port") WinHTTP's default configuration names; "" for a direct connection.</summary>
    public static string SystemProxy()
    {
        if (!WinHttpGetDefaultProxyConfiguration(out var info)) return "";
        var proxy = WinHttpProxy.Take(info.Proxy);
        WinHttpProxy.Take(info.ProxyBypass);
        return info.AccessType == WinHttpProxy.AccessTypeNamedProxy ? proxy : "";
    }

    /// <summary>The user's folders, locale, theme, proxy, languages and number separators.</summary>
    public static SystemInfo Info()
    {
        var culture = CultureInfo.CurrentCulture;
        return new SystemInfo(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Downloads(),
            culture.Name,
            Theme(),
            SystemProxy())
        {
            Languages = Windows.System.UserProfile.GlobalizationPreferences.Languages.ToList(),
            Decimal = culture.NumberFormat.NumberDecimalSeparator,
            Grouping = culture.NumberFormat.NumberGroupSeparator,
        };
    }

    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>The Downloads known folder; the profile's Downloads when it can't be asked.</summary>
    private static string Downloads()
    {
        if (SHGetKnownFolderPath(DownloadsFolder, 0, 0, out var path) >= 0)
            return Native.Com.TakeString(path);
        Marshal.FreeCoTaskMem(path);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob data, string? description, ref DataBlob entropy,
        nint reserved, nint prompt, uint flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob data, nint description, ref DataBlob entropy,
        nint reserved, nint prompt, uint flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    [DllImport("winhttp.dll")]
    private static extern bool WinHttpGetDefaultProxyConfiguration(out WinHttpProxy.ProxyInfo info);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);
}
