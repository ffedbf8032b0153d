/*
 * Writes the given PDF page specs for path into dir and returns an array of strings.
 */
namespace Talvelor.Shell.Core.Native;

public interface IPdfPages
{
    string[] Write(string path, IReadOnlyList<PdfPageSpec> pages, string dir);
}
