using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

// The default-app probe: AssocQueryStringW queries, a friendly-name read, and an icon extracted at
// 64 px and written as a PNG, its transparency recovered into the image's alpha channel.
internal sealed class DefaultAppReader : IDefaultApps
{
    private const uint AssocfInitIgnoreUnknown = 0x400;
    private const uint AssocfNoTruncate = 0x20;
    private const uint AssocfIsProtocol = 0x1000;
    private const int AssocstrExecutable = 2;
    private const int AssocstrFriendlyAppName = 4;
    private const int AssocstrAppId = 21;
    private const int AssocstrAppIconReference = 23;
    private const int IconSize = 64;
    private const uint DiNormal = 0x0003;

    // Every probe runs on its own background STA thread and is given up after this long.
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(5);

    private readonly string iconFolder;
    private readonly object iconGate = new();

    public DefaultAppReader(string iconFolder) => this.iconFolder = iconFolder;

    // a file's own icon, as a base64 PNG
    public string IconForFile(string path) => InstalledApplicationIcon.Read(path);

    public DefaultApp? App(Association association)
    {
        DefaultApp? app = null;
        Exception? failed = null;
        var worker = new Thread(() =>
        {
            try { app = Read(association); }
            catch (Exception caught) { failed = caught; }
        }) { IsBackground = true, Name = "system.defaultApp" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        if (!worker.Join(MaxTime))
            throw new ShellException("timeout");
        if (failed is not null)
            throw failed;
        return app;
    }

    private DefaultApp? Read(Association association)
    {
        uint flags = AssocfInitIgnoreUnknown | AssocfNoTruncate | (association.Protocol ? AssocfIsProtocol : 0);
        string executable = Assoc(flags, AssocstrExecutable, association.Name) ?? "";
        if (executable.Length > 0 && DefaultApps.IsPicker(executable))
            return null;

        // The friendly name may be an indirect string (`@…`); resolve it to its text first.
        string? name = Indirect(Assoc(flags, AssocstrFriendlyAppName, association.Name));
        if (string.IsNullOrWhiteSpace(name))
            return null;
        string appId = Assoc(flags, AssocstrAppId, association.Name) is { Length: > 0 } id ? id : executable;
        string reference = Assoc(flags, AssocstrAppIconReference, association.Name) ?? "";
        string icon = Icon(reference);
        if (icon.Length == 0 && executable.Length > 0)
            icon = Icon(executable + ",0");   // the executable's first icon when the association names none
        return new DefaultApp(name.Trim(), appId, icon);
    }

    private string Icon(string reference)
    {
        // Icon extraction is serialised across callers.
        lock (iconGate)
            return ReadIcon(reference);
    }

    private string ReadIcon(string reference)
    {
        if (reference.StartsWith('@'))
        {
            // An indirect reference to a PNG — used as it is, only when it exists.
            string? path = Indirect(reference);
            if (path is null || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                return "";
            return path;
        }
        (string FilePath, int Index)? location = DefaultApps.IconLocation(Environment.ExpandEnvironmentVariables(reference));
        if (location is not { } site)
            return "";
        if (!File.Exists(site.FilePath))   // an icon file the association names but that does not exist
            return "";
        string key = $"{site.FilePath},{site.Index}|{File.GetLastWriteTimeUtc(site.FilePath).Ticks}";
        string file = DefaultApps.IconFile(iconFolder, key, IconSize);
        if (File.Exists(file))
            return file;

        if (SHDefExtractIconW(site.FilePath, site.Index, 0, out IntPtr large, out IntPtr small, 0x00100040) != 0 || large == 0)
        {
            if (small != 0) DestroyIcon(small);
            return "";
        }
        try
        {
            Pixels? onDark = Draw(large, 0);            // what the icon looks like over black
            Pixels? onLight = Draw(large, 255);         // and over white — together they give the alpha
            if (onDark is null || onLight is null)
                return "";
            Directory.CreateDirectory(iconFolder);
            string staged = $"{file}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(staged, Png.Encode(DefaultApps.Unblend(onDark, onLight), true));
                File.Move(staged, file, overwrite: true);
            }
            finally
            {
                if (File.Exists(staged))
                    File.Delete(staged);
            }
            return file;
        }
        finally
        {
            DestroyIcon(large);
            if (small != 0) DestroyIcon(small);
        }
    }

    // One 64-px rendering of an icon over one background, drawn into a 32-bit DIB section (a
    // cursor is drawn at its own size).
    internal static unsafe Pixels? Draw(IntPtr icon, byte background, int width = IconSize, int height = IconSize)
    {
        IntPtr dc = ScreenCapture.CreateCompatibleDC(0);
        if (dc == 0) return null;
        try
        {
            IntPtr dib = ScreenCapture.CreateDib(dc, width, height, out IntPtr bits);
            if (dib == 0) return null;
            IntPtr previous = ScreenCapture.SelectObject(dc, dib);
            try
            {
                var data = new byte[width * height * 4];
                Array.Fill(data, background);
                Marshal.Copy(data, 0, bits, data.Length);
                if (!DrawIconEx(dc, 0, 0, icon, width, height, 0, 0, DiNormal))
                    return null;
                GdiFlush();
                Marshal.Copy(bits, data, 0, data.Length);
                return new Pixels(width, height, data);
            }
            finally
            {
                ScreenCapture.SelectObject(dc, previous);
                ScreenCapture.DeleteObject(dib);
            }
        }
        finally
        {
            ScreenCapture.DeleteDC(dc);
        }
    }

    // The returned length counts the terminating NUL; an empty answer becomes null.
    private static string? Assoc(uint flags, int str, string assoc)
    {
        var output = new char[1024];
        uint length = (uint)output.Length;
        if (AssocQueryStringW(flags, str, assoc, null, output, ref length) != 0 || length == 0)
            return null;
        string text = new(output, 0, (int)length - 1);
        return text.Length == 0 ? null : text;
    }

    // Only `@`-prefixed indirect strings are resolved; anything else comes back unchanged.
    private static string? Indirect(string? value)
    {
        if (value is null || !value.StartsWith('@'))
            return value;
        var buffer = new char[1024];
        return SHLoadIndirectString(value, buffer, (uint)buffer.Length, 0) == 0
            ? new string(buffer, 0, Array.IndexOf(buffer, '\0') is var zero && zero >= 0 ? zero : buffer.Length)
            : null;
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryStringW(uint flags, int str, string assoc, string? extra, [Out] char[] output, ref uint length);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, [Out] char[] output, uint length, nint reserved);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHDefExtractIconW(string iconFile, int index, uint flags, out nint large, out nint small, uint size);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool DestroyIcon(nint icon);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();
}
