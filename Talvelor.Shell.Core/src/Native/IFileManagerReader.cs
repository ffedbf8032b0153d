/*
 * One read into a FileManagerAnswer, taking a bool named selected; reached through
 * IShellPlatform.FileManager.
 */
namespace Talvelor.Shell.Core.Native;

public interface IFileManagerReader
{
    FileManagerAnswer Read(bool selected);
}
