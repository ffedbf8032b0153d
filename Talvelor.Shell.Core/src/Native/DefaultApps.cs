using System.Text.RegularExpressions;
using Talvelor.Shell.Core.App;
namespace Talvelor.Shell.Core.Native;

/// <summary>What an item opens with. For a file it is the handler's name: the extension
/// that stands for the file type (Windows keeps one handler per type, not per file), or
/// "Folder", with Protocol false. For a URL it is the scheme itself, with Protocol true.</summary>
public sealed record Association(string Name, bool Protocol);

/// <summary>Reads which application an association opens with.</summary>
public interface IDefaultApps {
    /// <summary>The first thing <paramref name="association"/> opens with, or null when the
    /// association names nothing or the program it points at is not installed.</summary>
    DefaultApp? App(Association association);

    /// <summary>The file's icon reference; an empty reference when none is given.</summary>
    string IconForFile(string path) => "";
}

public static partial class DefaultApps {
    /// <summary>
    /// The scheme needs at least two characters, so a drive letter such as "C:" is never read as a
    /// protocol.
    /// </summary>
    [GeneratedRegex("^([A-Za-z][A-Za-z0-9+.-]+):")]
    private static partial Regex Scheme();

    // A drive path with a slash or a backslash, optionally led by a slash as in the
    // path part of a file: URL.
    [GeneratedRegex(@"^/?([A-Za-z]:[\\/].*)$")]
    private static partial Regex DrivePath();

    /// <summary>The association's name — <see cref="Association"/>.
    /// <paramref name="isDirectory"/> tells whether a drive path is a folder: what folders
    /// open with is "Folder", since Path.GetExtension's would be no name.</summary>
    public static Association? For(string target, Func<string, bool> isDirectory) {
        var text = target.Trim();
        // A file: URL becomes its local path, a drive path is taken as it is, and any
        // other scheme is a protocol.
        if (text.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) {
            // A file: URL that does not name a file gives no association at all, rather than being
            // treated as a protocol.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.IsFile)
                return null;
            text = uri.LocalPath;
        } else if (DrivePath().Match(text) is {Success:true} drive)
            text = drive.Groups[1].Value;
        else if (Scheme().Match(text) is {Success:true} proto)
            return new(proto.Groups[1].Value.ToLowerInvariant(), true);
        // After the steps above, only a drive path or a UNC path goes on; anything else, such as a
        // relative path, has no association.
        if (!DrivePath().IsMatch(text) && !text.StartsWith(@"\\", StringComparison.Ordinal))
            return null; // only a drive path or a UNC path
        // The folder check comes before the extension, so a folder named "a.b" still opens as
        // "Folder".
        if (isDirectory(text))
            return new("Folder", false);
        var name = text[(text.LastIndexOfAny(['\\','/'])+1)..];
        var i = name.LastIndexOf('.');
        // No dot, a leading dot as in ".gitignore", or a trailing dot gives no extension and so
        // null; "C:\x\Report.PDF" gives ".pdf".
        return i <= 0 || i == name.Length-1 ? null : new(name[i..].ToLowerInvariant(), false);
    }

    /// <summary>An executable that does not open one file but asks what to open it with.</summary>
    public static bool IsPicker(string executable) => Path.GetFileName(executable.Replace('\\', '/')).Equals("OpenWith.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>The reference split into file and icon number the way a shell reads it:
    /// the icon number sits behind a comma at the end; without a number after the comma
    /// the cut is not taken. Null for an indirect string, such as "@imageres.dll,-5337".</summary>
    public static (string File, int Index)? IconLocation(string reference) {
        var text = reference.Trim();
        // An empty reference or an indirect string starting with '@' is no icon location.
        if (text.Length == 0 || text.StartsWith('@'))
            return null;
        var index = 0;
        var comma = text.LastIndexOf(',');
        // The comma must not be the first character, and the text after it must parse as an int; a
        // negative number is kept as it is. So "\"C:\x\app.exe\",-3" gives ("C:\x\app.exe", -3),
        // and "a,b" stays whole with index 0.
        if (comma > 0 && int.TryParse(text[(comma+1)..].Trim(), out var at)) {
            index = at;
            text = text[..comma];
        }
        // Quotes come off only after the index is cut, so a quoted path followed by ",N" loses
        // both.
        text = text.Trim().Trim('"').Trim();
        return text.Length == 0 ? null : (text, index);
    }

    /// <summary>The file the image for <paramref name="reference"/> at
    /// <paramref name="size"/> is kept as, in <paramref name="folder"/>: the first twenty
    /// hex digits of the digest of size and reference, with a .png extension.</summary>
    public static string IconFile(string folder, string reference, int size) =>
        Path.Combine(folder, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{size}|{reference}")))[..20].ToLowerInvariant() + ".png");

    /// <summary>Recovers an icon's transparency from two renders of it: alpha is the white
    /// render's excess over the black one, and the colour is the black one's, scaled back
    /// to the un-composited value.</summary>
    /// <param name="onBlack">The render over black.</param>
    /// <param name="onWhite">The render over white.</param>
    public static Pixels Unblend(Pixels onBlack, Pixels onWhite) {
        // Both renders must be the same size, because their pixels are compared position by
        // position.
        if (onBlack.Width != onWhite.Width || onBlack.Height != onWhite.Height)
            throw new ArgumentException("the images differ in size");
        var bgra = new byte[onBlack.Width*onBlack.Height*4];
        for (var i = 0; i < bgra.Length; i += 4) {
            var excess = 0;
            for (var channel = 0; channel < 3; channel++)
                excess += onWhite.Bgra[i+channel] - onBlack.Bgra[i+channel];
            // A per-channel excess of 255·(1−a) adds up to about three times that, so alpha is 255
            // minus a third of the excess, rounded. An excess of 0 gives 255, 765 gives 0, and 384
            // gives 127. The clamp keeps a negative or oversized excess from noisy renders in
            // range.
            var alpha = Math.Clamp(255-(excess+1)/3, 0, 255);
            if (alpha == 0)
                continue; // a fully transparent pixel stays zero
            for (var channel = 0; channel < 3; channel++)
                bgra[i+channel] = (byte)Math.Min(255, (onBlack.Bgra[i+channel]*255+alpha/2)/alpha);
            bgra[i+3] = (byte)alpha;
        }
        return new(onBlack.Width, onBlack.Height, bgra);
    }
}
