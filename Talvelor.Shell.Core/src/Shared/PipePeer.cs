namespace Talvelor.Shell.Core.Shared;


/// <summary>
/// The liveness pipe a spawning host gives its runtime child.
/// <list type="bullet">
/// <item>command: <c>--pipe-client-pid</c>, recognised as the first argument;</item>
/// <item><see cref="Fd"/> is the descriptor slot of the client's end;</item>
/// <item><see cref="NoPipeExit"/> and <see cref="UnnamedExit"/> are the
/// exit codes used when no usable client end is available.</item>
/// </list>
/// </summary>
public static class PipePeer
{
    public const string Command = "--pipe-client-pid";
    public const int Fd = 3;
    public const int NoPipeExit = 2;

    public const int UnnamedExit = 3;

    // Flag bit marking a slot as open.
    private const byte FOpen = 0b0000_0001;

    /// <summary>
    /// Only the first argument is checked.
    /// </summary>
    public static bool Requested(System.Collections.Generic.IReadOnlyList<string> args) =>
        args.Count > 0 && args[0] == Command;

    /// <summary>
    /// Reads the handle for slot <paramref name="fd"/> from a buffer laid out
    /// as a 32-bit slot count, one flag byte per slot, then one handle of
    /// <paramref name="pointerSize"/> bytes per slot. Returns null when the
    /// buffer is malformed, the slot is not marked open, or the handle is
    /// 0 or -1.
    /// </summary>
    public static long? InheritedHandle(
        System.ReadOnlySpan<byte> reserved, int fd, int pointerSize)
    {
        if (fd < 0 || (pointerSize != 4 && pointerSize != 8) || reserved.Length < 4)
        {
            return null;
        }

        var n = System.BitConverter.ToInt32(reserved.Slice(0, 4));
        // The slot must exist, the count is capped, and the size check uses long arithmetic so it
        // cannot overflow. For example, n = 4 with 8-byte handles needs 4 + 4 + 32 = 40 bytes.
        if (n <= fd || n > 4096 || reserved.Length < 4 + n + (long)n * pointerSize)
        {
            return null;
        }

        if ((reserved[4 + fd] & FOpen) == 0)
        {
            return null;
        }

        // For example, with fd = 3, n = 4 and 8-byte handles, the handle starts at 4 + 4 + 24 =
        // 32.
        var position = 4 + n + fd * pointerSize;
        var handle = pointerSize == 8
            ? System.BitConverter.ToInt64(reserved.Slice(position, 8))
            : System.BitConverter.ToInt32(reserved.Slice(position, 4));
        // A 4-byte -1 is sign-extended, so it is rejected like the 8-byte one.
        return handle is 0 or -1 ? null : handle;
    }
}
