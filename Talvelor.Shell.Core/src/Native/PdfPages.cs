namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The pure half of drawing PDF pages: checking the request, the size a page is drawn at, and
/// the file each page is written to.
/// </summary>
public static class PdfPages
{
    /// <summary>The largest edge a page is drawn at, in pixels.</summary>
    public const int MaxSize = 4096;

    /// <summary>What is wrong with the request, or null when it can go ahead.</summary>
    public static string? Problem(string path, IReadOnlyList<PdfPageSpec> pages, string dir)
    {
        if (!Path.IsPathFullyQualified(path)) return "path is not a full path";
        if (!File.Exists(path)) return "path does not exist";
        if (!Path.IsPathFullyQualified(dir)) return "out is not a full path";
        if (pages.Count == 0) return "no pages";
        if (pages.Any(p => p.Index < 0)) return "a page index is below 0";
        if (pages.Any(p => p.Size is <= 0 or > MaxSize)) return $"a page size is not 1 to {MaxSize}";
        return null;
    }

    /// <summary>
    /// The page fitted into size by size, its shape kept, its longer edge at size: a 612 by 792
    /// page at 1024 draws 791 by 1024. A page without area draws nothing, (0, 0).
    /// </summary>
    public static (uint Width, uint Height) Scale(double width, double height, int size)
    {
        if (!(width > 0) || !(height > 0) || size <= 0) return (0, 0);
        var scale = size / Math.Max(width, height);
        return ((uint)Math.Max(1, Math.Round(width * scale)), (uint)Math.Max(1, Math.Round(height * scale)));
    }

    /// <summary>The PNG a page is written to in dir, by its index.</summary>
    public static string FileFor(string dir, int index) => Path.Combine(dir, $"page-{index}.png");
}
