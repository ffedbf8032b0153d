/*
 * Writes the requested PDF pages into a directory and returns an array of strings.
 */
using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native;

public interface IPdfPages
{
    string[] Write(string path, IReadOnlyList<PdfPageSpec> pages, string dir);
}
