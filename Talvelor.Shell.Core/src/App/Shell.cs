using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.App;

public sealed record SystemInfo(
    string Documents, string Downloads,
    string Locale, string Theme, string Proxy)
{
    public IReadOnlyList<string> Languages { get; init; } = [];
    public string Decimal { get; init; } = "";
    public string Grouping { get; init; } = "";
    /// <summary>
    /// This is left out of the JSON when null, while the lists above are always written, empty by
    /// default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<MicrophoneDevice>? Microphones { get; init; }
}

public sealed record BrowserClient(
    string Command,
    IReadOnlyCollection<string> Schemes);

public static class Browsers
{
    public static string Executable(string command)
    {
        var text = command.Trim();
        if (text.StartsWith('"'))
        {
            // A quoted command's path alone.
            var end = text.IndexOf('"', 1);
            // With no closing quote, everything after the opening quote is the path.
            return end > 0 ? text[1..end] : text[1..];
        }

        // Any other command is its path and arguments; the path ends at .exe.
        var tail = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // This cuts after the first ".exe", ignoring case, so C:\b\x.EXE %1 gives C:\b\x.EXE. With
        // no .exe the whole trimmed command is kept.
        return tail < 0 ? text : text[..(tail + 4)];
    }

    // A command shapes like a browser if it claims both the web schemes
    // and points at the executable.
    public static bool IsBrowser(string exePath, IEnumerable<BrowserClient> clients)
    {
        // A blank path never matches, even against a blank command.
        if (string.IsNullOrWhiteSpace(exePath))
            return false;
        var path = Normalize(exePath);
        // A single client must claim both http and https; schemes aren't combined across clients.
        return clients.Any(client =>
            client.Schemes.Contains("http", StringComparer.OrdinalIgnoreCase)
            && client.Schemes.Contains("https", StringComparer.OrdinalIgnoreCase)
            && string.Equals(Normalize(Executable(client.Command)), path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This only trims and turns / into \. Nothing relative or in a variable is resolved, so
    /// C:/b/x.exe matches C:\b\x.exe, but %ProgramFiles%\x.exe matches only itself.
    /// </summary>
    static string Normalize(string path) => path.Trim().Replace('/', '\\');
}

/// Where the host runs from: the installer's package, or the dev workspace.
public sealed record HostResources(bool Packaged, string Dir, string Node, string Entry);

/// What `--shell-run` decides behind a packaged app's back.
public enum PackageLaunch
{
    /// Not packaged: carry on as ever.
    Run,
    /// Packaged, and the relaunch happened: this instance stands aside.
    End,
    /// Packaged, and nothing relaunched it: start the packaged app again.
    StartAgain,
}

public static class HostLaunch
{
    public const string LeftPackageVariable = "TALVELOR_LEFT_PACKAGE";

    /// Where the renderer and node sit: the installer's resources/ beside
    /// us, or the dev workspace.
    public static HostResources Locate(string exeDir, Func<string, string?> getenv, Func<string, bool> fileExists)
    {
        var resources = Path.Combine(exeDir, "resources");
        var node = Path.Combine(resources, "runtime", "node", "node.exe");
        var entry = Path.Combine(resources, "host", "out", "src", "main.js");
        // Packaged is decided by the built entry script alone, not by node.exe.
        var packaged = fileExists(entry);

        var node_override = getenv("TALVELOR_SHELL_NODE");
        // An override wins even when packaged. Otherwise an unpackaged run uses the bare name
        // "node".
        if (node_override is { Length: > 0 })
            node = node_override;
        else if (!packaged)
            node = "node";

        // The node choice above already ran with the packaged flag as found on disk, so an
        // installed copy given TALVELOR_SHELL_HOST still uses the bundled node.exe unless
        // TALVELOR_SHELL_NODE is set too.
        var host = getenv("TALVELOR_SHELL_HOST");
        if (host is { Length: > 0 })
        {
            entry = host;
            packaged = false;
            // Three levels up mirrors the packaged layout. For X\host\out\src\main.js,
            // X\host\out\src\..\..\.. is X, just as resources holds host\out\src\main.js.
            resources = Path.Combine(Path.GetDirectoryName(host) ?? "", "..", "..", "..");
        }

        return new HostResources(packaged, resources, node, entry);
    }

    /// Says what's wrong, for when the host isn't there to run.
    public static string? Problem(HostResources r, Func<string, bool> fileExists)
        => r.Packaged || fileExists(r.Entry)
            ? null
            : $"the host is not built ({r.Entry}); run npm run build in talvelor-windows/host, or set TALVELOR_SHELL_HOST";

    /// What the host reads from its environment.
    public static Dictionary<string, string> Env(HostResources r, string version, IEnumerable<string> args, string exe)
    {
        // "1.4.0-dev" becomes "1.4.0", since ^4 is the length of "-dev".
        var env = new Dictionary<string, string>
        {
            ["TALVELOR_SHELL_EXE"] = exe,
            ["TALVELOR_SHELL_VERSION"] = version.EndsWith("-dev", StringComparison.Ordinal) ? version[..^4] : version,
            ["TALVELOR_SHELL_RESOURCES"] = r.Dir,
            ["TALVELOR_SHELL_PACKAGED"] = r.Packaged ? "1" : "0",
            ["TALVELOR_SHELL_SANDBOX"] = "1",
        };
        if (Registration.LaunchedAtLogin(args))
            env["TALVELOR_SHELL_HIDDEN"] = "1";
        return env;
    }

    // Cuts to n UTF-8 bytes; a character cut in half decodes to U+FFFD,
    // which is dropped before the ellipsis.
    public static string Truncate(string s, int n)
    {
        // n counts bytes, and the ellipsis adds three more. For "héllo" at n=2, "h" and half of é
        // are kept; the half decodes to U+FFFD and is dropped, giving "h…".
        var utf8 = System.Text.Encoding.UTF8.GetBytes(s);
        return utf8.Length <= n
            ? s
            : System.Text.Encoding.UTF8.GetString(utf8, 0, n).TrimEnd('\uFFFD') + "…";
    }

    /// What the renderer boots with: video and audio play with no click.
    /// Switches already given are kept.
    public static string? Autoplay(string? existing) =>
        existing is not null && existing.Contains("--autoplay-policy", StringComparison.Ordinal)
            ? null
            : string.IsNullOrEmpty(existing)
                ? "--autoplay-policy=no-user-gesture-required"
                : $"{existing} --autoplay-policy=no-user-gesture-required";

    /// What a packaged app does when it starts outside its package: not at
    /// all if asked to leave it, and otherwise again, as an installed app.
    public static PackageLaunch OutsidePackage(bool hasPackage, string? marker)
        => !hasPackage ? PackageLaunch.Run
            : marker == "1" ? PackageLaunch.End
            : PackageLaunch.StartAgain;
}

/// One uninstall entry's name and everything a reader of Programs and
/// Features shows next to it.
public sealed record InstalledAppEntry(string DisplayName, string DisplayIcon, string Args, string Publisher);

/// What to work on and write, after the inputs have been read to their type.
sealed record InstalledAppShortcutOp(
    string Folder, string? Subfolder, string Name, string Args, string Icon,
    string AppId, string? Description, string? Replace);

/// What to work on and write, after the inputs have been read to their type.
sealed record InstalledAppEntryOp(string DisplayName, string DisplayIcon, string Args, string? Publisher);

/// What to work on and write: the window, its properties.
public sealed record InstalledAppWindow(string Id, string Command, string Title, string Icon);

public static class InstalledApps
{
    /// What every installed app's id starts with.
    public const string IdPrefix = "com.alroria.talvelor.app.";

    /// <summary>
    /// \A and \z, unlike ^ and $, allow no trailing newline. The id must end in exactly 16
    /// lowercase hex digits.
    /// </summary>
    static readonly Regex Id = new("""\Acom\.alroria\.talvelor\.app\.[0-9a-f]{16}\z""", RegexOptions.CultureInvariant);
    /// <summary>
    /// The link takes the same 16 digits, optionally followed by /uninstall and nothing else.
    /// </summary>
    static readonly Regex Link = new("""\Atalvelor://installed-app/[0-9a-f]{16}(/uninstall)?\z""", RegexOptions.CultureInvariant);

    // What a file name can't have, and what no name may be: the device names
    // (CON, COM1, LPT¹, CONIN$) are refused however they're written, with
    // any extension after.
    static readonly char[] NameRefused = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// COM and LPT with 0-9 or a superscript 1-3, plus the six fixed names, make 32 entries,
    /// matched ignoring case.
    /// </summary>
    static readonly HashSet<string> DeviceNames = new(
        new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }
            .Concat(new[] { "COM", "LPT" }.SelectMany(d => "0123456789¹²³".Select(n => d + n))),
        StringComparer.OrdinalIgnoreCase);

    public const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string DefaultPublisher = "Talvelor";

    public const int NameLimit = 120;
    public const int TextLimit = 260;
    public const int PathLimit = 259;

    // Exactly an app id.
    public static bool IsAppId(string? value) => value is not null && Id.IsMatch(value);

    // The API's checks, each naming the field it refused.

    public static string AppId(string? value, string field)
        => IsAppId(value) ? value! : throw new ShellException($"{field} is not an installed app's id");

    // Either the user's Programs folder or their Desktop.
    public static string Folder(string? value)
        => value == "programs" || value == "desktop" ? value! : throw new ShellException("folder is neither programs nor desktop");

    // 120 of what a file name can have, no name a device has.
    public static string Name(string? value, string field)
    {
        var name = (value ?? "").Trim();
        if (name.Length == 0)
            throw new ShellException(field + " is empty");
        // Length is counted in UTF-16 characters, after trimming.
        if (name.Length > NameLimit)
            throw new ShellException($"{field} is longer than {NameLimit} characters");
        if (name.IndexOfAny(NameRefused) >= 0 || name.Any(char.IsControl))
            throw new ShellException(field + " has a character a file name can't have");
        // Windows drops a trailing dot from a file name, so the shortcut would not carry the name
        // as given.
        if (name.EndsWith('.'))
            throw new ShellException(field + " ends with a dot");
        // Only the part before the first dot counts, with trailing spaces dropped, so "con .txt"
        // and "COM1.tar.gz" are both refused.
        if (DeviceNames.Contains(name.Split('.')[0].TrimEnd()))
            throw new ShellException(field + " is a device's name");
        return name;
    }

    // Trimmed text of at most 260 characters with no control characters;
    // a leading @ gets a zero-width space in front of it.
    public static string Text(string? value, string field, bool required = false)
    {
        var text = (value ?? "").Trim();
        // Without required, null or blank comes back as "", not null.
        if (required && text.Length == 0)
            throw new ShellException(field + " is empty");
        if (text.Length > TextLimit)
            throw new ShellException($"{field} is longer than {TextLimit} characters");
        if (text.Any(char.IsControl))
            throw new ShellException(field + " has a control character");
        // The added U+200B is outside the 260 limit, so the result can be 261 characters. Windows
        // reads a value starting with @ as an indirect resource string, and the space keeps it
        // plain text.
        return text.StartsWith('@') ? "\u200B" + text : text;
    }

    // `args`: an installed app's link, with at most an uninstall flag after it.
    public static string Args(string? value)
        => value is not null && Link.IsMatch(value)
            ? value
            : throw new ShellException("args is not an installed app's link");

    // A fully qualified path, short enough, with no quotes or control
    // characters, and not a UNC path.
    public static bool LocalPath(string path)
        => path.Length is > 0 and <= PathLimit && !path.Any(char.IsControl) && !path.Contains('"')
            && Path.IsPathFullyQualified(path)
            && !(path.Length >= 2 && (path[0] == '/' || path[0] == '\\') && (path[1] == '/' || path[1] == '\\'));

    // The icon: an existing .ico on this disk.
    public static string Icon(string? value, Func<string, bool> fileExists, string field)
    {
        var path = value ?? "";
        // IsPathFullyQualified accepts \\server\share and \\?\ paths, but the two-slash check in
        // LocalPath refuses every path that starts that way. "C:a.ico" is refused as not fully
        // qualified.
        if (!LocalPath(path) || !path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            throw new ShellException(field + " is not an .ico file's full path");
        // Existence is asked only after the shape passes, so fileExists never sees a relative or
        // UNC path.
        return fileExists(path) ? path : throw new ShellException(field + " does not exist");
    }

    // The first of name, name (2), ..., for whichever isn't there yet (or is
    // `replace`, being replaced).
    public static string FreePath(string folder, string name, string replace, Func<string, bool> exists)
    {
        for (var i = 1; i <= 99; i++)
        {
            // This tries App.lnk, then App (2).lnk up to App (99).lnk. There is no "(1)".
            var path = Path.Combine(folder, (i == 1 ? name : $"{name} ({i})") + ".lnk");
            // A path equal to replace is returned even though it exists, so the shortcut being
            // replaced keeps its name. The match is on the combined path ignoring case, so replace
            // must spell the folder the same way.
            if (!exists(path) || string.Equals(path, replace, StringComparison.OrdinalIgnoreCase))
                return path;
        }
        throw new ShellException("no free name for the shortcut");
    }

    // The shortcut `replace` names, if any: a .lnk's full path.
    public static string? Replace(string? value)
    {
        // Only null or "" means there is no shortcut to replace. Whitespace goes on and is refused
        // as not a full path.
        if (value is null or "")
            return null;
        if (!LocalPath(value) || !value.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            throw new ShellException("replace is not a shortcut's full path");
        return value;
    }

    // What `path` names on this computer, to be shown in the file manager.
    public static string Reveal(string? value, Func<string, bool> exists)
    {
        var path = value ?? "";
        if (!LocalPath(path))
            throw new ShellException("path is not a full path on this computer");
        return exists(path) ? path : throw new ShellException("path does not exist");
    }

    // "<exe>" and its arguments, in one piece as a shell reads it.
    public static string Command(string exe, string args)
        => args == "" ? $"\"{exe}\"" : $"\"{exe}\" {args}";

    // The file and the first icon in it.
    public static string IconResource(string icon) => icon + ",0";

    // An installed app's entry, by its own key, so only an installed app's
    // entry among the uninstall keys is written or removed.
    public static string UninstallKey(string key) => $@"{UninstallRoot}\{AppId(key, "key")}";

    /// The shortcut an installed app gets, with every field checked.
    internal static InstalledAppShortcut Shortcut(InstalledAppShortcutOp op, Func<string, bool> fileExists)
    {
        // Checks run in field order, so the first bad field is the one reported. An empty
        // subfolder means none, and a given one follows the file name rules.
        var folder = Folder(op.Folder);
        return new InstalledAppShortcut(
            folder,
            string.IsNullOrEmpty(op.Subfolder)
                ? null
                : Name(op.Subfolder, "subfolder"),
            Name(op.Name, "name"),
            Args(op.Args),
            Icon(op.Icon, fileExists, "icon"),
            AppId(op.AppId, "appId"),
            Text(op.Description, "description"),
            Replace(op.Replace));
    }

    /// An installed app's uninstall entry, with every field checked and
    /// the default publisher when none is given.
    internal static InstalledAppEntry Entry(InstalledAppEntryOp op, Func<string, bool> fileExists)
        => new(
            Text(op.DisplayName, "displayName", required: true),
            Icon(op.DisplayIcon, fileExists, "displayIcon"),
            Args(op.Args),
            Text(op.Publisher, "publisher") is { Length: > 0 } publisher ? publisher : DefaultPublisher);

    /// The uninstall entry's values, in the names the Uninstall key takes:
    /// its name, its icon, its uninstall command, its publisher, and that
    /// it is not modified or repaired.
    public static IReadOnlyList<(string Name, object Value)> EntryValues(string exe, InstalledAppEntry entry)
        => [
            ("DisplayName", entry.DisplayName),
            ("DisplayIcon", entry.DisplayIcon),
            ("UninstallString", Command(exe, entry.Args)),
            ("Publisher", entry.Publisher),
            ("NoModify", 1),
            ("NoRepair", 1),
        ];

    /// <summary>
    /// Name here is display text, not a file name, so the device and character rules of Name don't
    /// apply.
    /// </summary>
    public static WindowAppSpec Window(WindowAppSpec app, Func<string, bool> fileExists) => new()
    {
        AppId = AppId(app.AppId, "appId"),
        Name = Text(app.Name, "name", required: true),
        Icon = Icon(app.Icon, fileExists, "icon"),
        Args = Args(app.Args),
    };

    /// <summary>
    /// This takes the fields as they are; Window is what checks them. The args hold no quote, since
    /// Args allows only the link.
    /// </summary>
    public static InstalledAppWindow WindowProperties(WindowAppSpec app, string exe) => new(
        app.AppId,
        Command(exe, app.Args),
        app.Name,
        IconResource(app.Icon));
}
