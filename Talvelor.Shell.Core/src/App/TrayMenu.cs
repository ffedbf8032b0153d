namespace Talvelor.Shell.Core.App;



/// <summary>Pure logic of the Windows tray menu: which ids the popup maps to and how balloons
/// read. The popup itself stays in the app.</summary>


public static class TrayMenu {

    /// <summary>A badged row's label: the label with a bullet marker appended.</summary>


    public static string Label(TrayItem item) => item.Badge ? $"{item.Label}  •" : item.Label;



    /// <summary>With no body, the title moves into the body slot and the title slot stays empty;
    /// else both as given.</summary>


    public static (string Title, string Body) Balloon(string title, string body)

        => body == "" ? ("", title) : (title, body);



    /// <summary>A tree flattened depth-first, a folder before its children; every numbering walk
    /// (display, validation, lookup) goes through it.</summary>


    public static List<TrayItem> Flatten(IEnumerable<TrayItem> items) {

        var all = new List<TrayItem>();

        void Walk(IEnumerable<TrayItem> level) {

            foreach (var item in level) {

                all.Add(item);

                // Children are added right after their parent, so a folder's number is always one
                // less than its first child's. A null Children list ends that branch.
                if (item.Children is { } children) Walk(children);

            }

        }

        Walk(items);

        return all;

    }



    /// <summary>An item with children renders as a submenu. Not a separator — the empty title
    /// that marks one must not swallow the children.</summary>


    public static bool IsFolder(TrayItem item) => item.Children is { Count: > 0 };



    /// <summary>The item numbered by the command, 1-based over the flattened tree.</summary>


    /// <returns>The numbered item's id, or "" for no item, a separator, or a folder.</returns>


    public static string Chosen(int command, IReadOnlyList<TrayItem> items) {

        var all = Flatten(items);

        // Commands are 1-based, so 0 and anything past the flattened count map to "".
        var index = command - 1;

        // Separators and folders take a number but never return an id. This numbering has to match
        // the walk that numbered the popup, or a command picks the wrong item.
        return index < 0 || index >= all.Count || all[index].Separator || IsFolder(all[index]) ? "" : all[index].Id;

    }

}
