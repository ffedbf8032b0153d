/*
 * Watch streams SnippetKeywordOutput values for a list of keywords, and Current tests a match.
 */
namespace Talvelor.Shell.Core.Native;

public interface ISnippetKeywordHost
{
    void Watch(IReadOnlyList<string> keywords, Action<SnippetKeywordOutput> output);
    bool Current(SnippetKeywordMatch match);
    /// <summary>
    /// Replace erases a count of characters in a window, types text, places the cursor relative to
    /// the end, and answers through a callback.
    /// </summary>
    void Replace(nint window, int erase, string text, int cursorFromEnd, Action<object, string> answer);
}
