using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talvelor.Shell.Core.Native;

/// One file a drop or paste carried in.
public record IslandDroppedFile(string Path, string Name, string Type, long Size, bool Copied = false);

/// Paths, names, and limits for copying a drop to local disk.
public static class IslandDrop
{
    /// Largest number of bytes to copy.
    public const long MaxCopyBytes = 25 * 1024 * 1024;

    public const int OverMs = 150;

    /// The island's cache folder under the given temp directory.
    public static string Folder(string temp) => Path.Combine(temp, "Talvelor", "drops");

    /// The copy destination for one drop/paste: the name with characters unsafe in a
    /// file name replaced, or "attachment" when nothing usable is left.
    public static string CopyPath(string temp, string id, string name)
    {
        // Adds the separators and reserved characters explicitly, so the platform's own set does
        // not decide which names are accepted.
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
        // Control characters below 0x20 also become '-', and trailing dots and spaces go:
        // "a:b?.txt. " becomes "a-b-.txt".
        var safe = new string(name.Select(c => bad.Contains(c) || c < 0x20 ? '-' : c).ToArray()).Trim().TrimEnd('.', ' ');
        // "." or ".." would resolve to the drop folder or its parent, so they are replaced as
        // well.
        if (safe == "" || safe == "." || safe == "..") safe = "attachment";
        return Path.Combine(Folder(temp), id, safe);
    }
}
