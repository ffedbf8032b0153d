namespace Talvelor.Shell.Core.Crypto;

using System;
using System.IO;
using System.Security.Cryptography;
using Talvelor.Shell.Core.App;

/// <summary>
/// The 32-byte master key, stored on disk in the form produced by the
/// caller-supplied protect function and read back through unprotect.
/// This type owns the generate/persist/reload logic around them.
/// </summary>
public static class MasterKey
{
    public const int Size = 32;

    /// <summary>
    /// Load the sealed key at file; when none exists (yet) generate,
    /// seal and persist one. A key file that exists but won't unseal,
    /// or that holds a key of the wrong size, raises a ShellException
    /// rather than being replaced. Key-file location is the caller's job.
    /// </summary>
    public static byte[] Load(string file, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        // An empty path would not surface as a missing file below, so it is rejected here with a
        // readable message.
        if (file == "")
        {
            throw new ShellException("no key file");
        }

        byte[]? blob = null;
        try
        {
            // Only a missing file or folder means "no key yet". Any other read failure propagates,
            // so an existing key file is never overwritten.
            blob = File.ReadAllBytes(file);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
        }

        if (blob is not null)
        {
            byte[] key;
            try
            {
                key = unprotect(blob);
            }
            catch (Exception e)
            {
                throw new ShellException($"cannot unseal {file}: {e.Message}");
            }
            // A blob that unseals to the wrong length is refused rather than returned.
            if (key.Length != Size)
            {
                throw new ShellException($"{file} holds a {key.Length}-byte key");
            }
            return key;
        }

        var fresh = RandomNumberGenerator.GetBytes(Size);
        var sealedBlob = protect(fresh);
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(dir);
        }
        else
        {
            // The owner-only mode applies only when the folder is created here.
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Writing to a side file and then moving it means a failed write never leaves a truncated
        // key at the final path.
        var tmp = file + ".tmp";
        File.WriteAllBytes(tmp, sealedBlob);
        File.Move(tmp, file, overwrite: true);
        return fresh;
    }
}
