namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The pure half of thumbnails: checking the request, and the size an image is fitted to.
/// </summary>
public static class Thumbnails
{
    /// <summary>The largest edge a thumbnail has, in pixels.</summary>
    public const int MaxSize = 4096;

    /// <summary>What is wrong with the request, or null when it can go ahead.</summary>
    public static string? Problem(string path, int size, string output)
    {
        if (!Path.IsPathFullyQualified(path)) return "path is not a full path";
        if (!File.Exists(path)) return "path does not exist";
        if (!Path.IsPathFullyQualified(output)) return "out is not a full path";
        if (size is <= 0 or > MaxSize) return $"size is not 1 to {MaxSize}";
        return null;
    }

    /// <summary>
    /// The image fitted inside size by size, its shape kept and never enlarged: 2000 by 1000 at
    /// 512 gives 512 by 256, 300 by 200 stays. A source without area gives (0, 0).
    /// </summary>
    public static (uint Width, uint Height) Fit(double width, double height, int size)
    {
        if (!(width > 0) || !(height > 0) || size <= 0) return (0, 0);
        var scale = Math.Min(1, size / Math.Max(width, height));
        return ((uint)Math.Max(1, Math.Round(width * scale)), (uint)Math.Max(1, Math.Round(height * scale)));
    }
}
