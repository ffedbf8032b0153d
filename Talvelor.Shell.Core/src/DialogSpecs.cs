/*
 * Plain settings holders for native open and save file dialogs. Every string and list starts empty
 * rather than null, and FileFilter pairs a filter name with its extension list.
 */
namespace Talvelor.Shell.Core;

public sealed class FileFilter
{
    public string Name { get; set; } = "";

    public List<string> Extensions { get; set; } = [];
}

public sealed class OpenDialogSpec
{
    public string Title { get; set; } = "";

    public string ButtonLabel { get; set; } = "";

    public string DefaultPath { get; set; } = "";

    public List<string> Properties { get; set; } = [];

    public List<FileFilter> Filters { get; set; } = [];
}

public sealed class SaveDialogSpec
{
    public string Title { get; set; } = "";

    public string ButtonLabel { get; set; } = "";

    public string DefaultPath { get; set; } = "";

    public List<FileFilter> Filters { get; set; } = [];
}
