using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Crypto;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public sealed class CryptoRules : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "testsC-key-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    // sealing prefixes AA; stored is the hex already on disk ("none": no file yet, "path": an empty path)
    [Theory]
    [InlineData("none", "")]
    [InlineData("AA0102", "holds a 2-byte key")]
    [InlineData("000102", "cannot unseal")]
    [InlineData("path", "no key file")]
    public void MasterKey_LoadsOrCreatesAndRefusesBadFiles(string stored, string error)
    {
        // An empty path is refused as no key file.
        var file = stored == "path" ? "" : Path.Combine(dir, "keys", "master.key");
        static byte[] Protect(byte[] key) => [0xAA, .. key];
        static byte[] Unprotect(byte[] blob) => blob[0] == 0xAA ? blob[1..] : throw new InvalidDataException("bad seal");
        if (stored is not ("none" or "path"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, Convert.FromHexString(stored));
        }

        // A key of other than MasterKey.Size bytes is refused, as is a blob that fails to unseal.
        if (error != "")
        {
            Assert.Contains(error, Assert.Throws<ShellException>(() => MasterKey.Load(file, Protect, Unprotect)).Message);
            // A refused file is left byte for byte as it was.
            if (file != "") Assert.Equal(stored, Convert.ToHexString(File.ReadAllBytes(file)));
            return;
        }
        var key = MasterKey.Load(file, Protect, Unprotect);
        Assert.Equal(MasterKey.Size, key.Length);
        Assert.Equal(Protect(key), File.ReadAllBytes(file));
        // Loading an existing key only unseals; sealing again would throw here.
        Assert.Equal(key, MasterKey.Load(file, _ => throw new InvalidOperationException("resealed"), Unprotect));
        // Nothing but master.key remains in the folder, so no temporary file outlives the write.
        Assert.Equal(["master.key"], Directory.GetFiles(Path.GetDirectoryName(file)!).Select(Path.GetFileName));
    }
}
