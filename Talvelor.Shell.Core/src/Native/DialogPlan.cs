using System.Buffers.Binary;
using Talvelor.Shell.Core.Scheme;
namespace Talvelor.Shell.Core.Native;

/// <summary>Everything the native host does with a dialog decided in the shared
/// core: flags, legacy-dialog text, button lists and the task-dialog memory, in
/// plain bytes.</summary>
public static class DialogPlan {
    /// <summary><c>FOS_*</c> — the file dialog's option flags.</summary>
    public const uint FosOverwritePrompt = 0x2;
    public const uint FosPickFolders = 0x20;
    public const uint FosForceFileSystem = 0x40;
    public const uint FosAllowMultiselect = 0x200;
    public const uint FosPathMustExist = 0x800;
    public const uint FosFileMustExist = 0x1000;
    /// <summary>The save dialog's flags.</summary>
    public const uint SaveOptions = FosOverwritePrompt | FosForceFileSystem | FosPathMustExist;
    public const uint TdfAllowDialogCancellation = 0x8;
    public const uint TdfPositionRelativeToWindow = 0x1000;
    public const uint TdfSizeToContent = 0x1000000;
    public const ushort TdWarningIcon = 0xFFFF;
    /// <summary>Stock icons — TD_ERROR_ICON and TD_INFORMATION_ICON.</summary>
    public const ushort TdErrorIcon = 0xFFFE;
    public const ushort TdInformationIcon = 0xFFFD;
    /// <summary>The first button's id; the rest follow one per button, in order.</summary>
    public const int FirstButtonId = 100;
    /// <summary>sizeof(TASKDIALOGCONFIG) on 64-bit.</summary>
    public const int ConfigSize = 160;
    /// <summary>sizeof(TASKDIALOG_BUTTON): the int id and the label pointer, packed.</summary>
    public const int ButtonSize = 12;

    /// <summary>The open dialog's native flags: real paths only, multi-select as the asker
    /// asked, picking folders instead of files when asked to.</summary>
    public static uint OpenOptions(OpenDialogSpec o) {
        var options = FosForceFileSystem|FosPathMustExist;
        // Picking folders and requiring an existing file are exclusive; only one of the two flags
        // is ever set.
        options |= o.Properties.Contains("openDirectory") ? FosPickFolders : FosFileMustExist;
        if (o.Properties.Contains("multiSelections"))
            options |= FosAllowMultiselect;
        return options;
    }

    /// <summary>The asker's filters as the dialog draws them: the extensions joined
    /// into a list, with a filter that names none no filter at all.</summary>
    public static List<(string Name, string Spec)> FilterSpecs(IEnumerable<FileFilter> filters) {
        var result = new List<(string, string)>();
        foreach (var filter in filters) {
            // "*" becomes "*.*", and "png" and ".png" both become "*.png", so ["png", ".jpg"]
            // gives "*.png;*.jpg".
            var names = filter.Extensions.Select(extension => extension == "*" ? "*.*" : "*." + (extension.StartsWith('.') ? extension[1..] : extension)).ToList();
            // A filter with no extensions would draw an empty entry, so it is left out.
            if (names.Count > 0)
                result.Add((filter.Name, string.Join(";", names)));
        }
        return result;
    }

    /// <summary>defaultPath split for the dialog: a folder is the folder to look into; a
    /// file path gives its folder and the file name.</summary>
    public static (string Folder, string FileName) DefaultLocation(string defaultPath, Func<string, bool> isDirectory) =>
        isDirectory(defaultPath) ? (defaultPath, "") : (GoPath.Dir(defaultPath), GoPath.Base(defaultPath));

    /// <summary>The buttons a dialog has: the asker's, or the one OK every dialog gets.</summary>
    public static IReadOnlyList<string> Buttons(MessageSpec o) {
        if (o.Buttons.Count != 0)
            return o.Buttons;
        List<string> buttons = ["OK"];
        return buttons;
    }

    /// <summary>The title bar's text: the asker's, or this product's name.</summary>
    public static string Title(MessageSpec o) => o.Title == "" ? "Talvelor" : o.Title;

    /// <summary>The stock icon a dialog type pictures — none for anything it does not know.</summary>
    public static ushort Icon(string type) => type switch {
        "warning" => TdWarningIcon,
        "error" => TdErrorIcon,
        "info" or "question" => TdInformationIcon,
        _ => 0,
    };

    // ---- The task dialog's memory, in plain bytes ---------------------------------

    /// <summary>All of a dialog's button blocks, one per button in order; each block holds
    /// the button's id and the pointer to its label.</summary>
    public static byte[] TaskDialogButtons(IReadOnlyList<long> labels) {
        // Each block is 12 bytes, with the id at offset 0 and the 8-byte pointer at offset 4 with
        // no padding. The second button's block starts at 12 and holds id 101, with its pointer at
        // 16.
        var bytes = new byte[ButtonSize*labels.Count];
        for (var i = 0; i < labels.Count; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(ButtonSize*i), FirstButtonId + i);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(ButtonSize*i+4), labels[i]);
        }
        return bytes;
    }

    /// <summary>The TASKDIALOGCONFIG a dialog runs with: sized to its content, cancellable,
    /// and positioned on the owner window when there is one; each pointer is where a label
    /// or the button blocks are laid out.</summary>
    public static byte[] TaskDialogConfig(long owner, long instance, string type, long title, long main, long content, int buttonCount, long buttons, int defaultId) {
        uint flags = TdfAllowDialogCancellation|TdfSizeToContent;
        if (owner != 0)
            flags |= TdfPositionRelativeToWindow;
        // The array starts zeroed, so every field not written below stays 0 or null.
        var bytes = new byte[ConfigSize];
        var span = bytes.AsSpan();
        // The offsets follow a packed layout: after the 4-byte size, every 8-byte pointer sits at
        // 4 mod 8.
        BinaryPrimitives.WriteUInt32LittleEndian(span[..4], ConfigSize);
        BinaryPrimitives.WriteInt64LittleEndian(span[4..], owner);
        BinaryPrimitives.WriteInt64LittleEndian(span[12..], instance);
        BinaryPrimitives.WriteUInt32LittleEndian(span[20..], flags);
        BinaryPrimitives.WriteInt64LittleEndian(span[28..], title);
        // The icon field holds either a handle or a resource number, so the stock icon number goes
        // in as a full 8-byte value.
        BinaryPrimitives.WriteInt64LittleEndian(span[36..], Icon(type));
        BinaryPrimitives.WriteInt64LittleEndian(span[44..], main);
        BinaryPrimitives.WriteInt64LittleEndian(span[52..], content);
        BinaryPrimitives.WriteUInt32LittleEndian(span[60..], (uint)buttonCount);
        BinaryPrimitives.WriteInt64LittleEndian(span[64..], buttons);
        // The default button's id follows the same numbering as the blocks, so index 0 becomes id
        // 100.
        BinaryPrimitives.WriteInt32LittleEndian(span[72..], FirstButtonId + defaultId);
        return bytes;
    }

    /// <summary>Which answer a pressed button is: the one its block's id fell on, or cancel for everything else.</summary>
    public static int Pressed(int pressed, int buttonCount, int cancelId) => pressed < FirstButtonId || pressed - FirstButtonId >= buttonCount ? cancelId : pressed - FirstButtonId;

    /// <summary>MessageBoxW's style bits: the button set (MB_OK for one button, MB_OKCANCEL
    /// for two, MB_YESNOCANCEL for three) and the icon for the dialog type.</summary>
    public static uint LegacyStyle(string type, int buttonCount) {
        // Any count other than two or three, one included, gets the plain OK set.
        uint style = buttonCount switch {
            2 => 1, // MB_OKCANCEL
            3 => 3, // MB_YESNOCANCEL
            _ => 0,
        };
        // Icon bits and button-set bits do not overlap, so adding them equals OR-ing them.
        style += type switch {
            "error" => 0x10, // MB_ICONERROR
            "warning" => 0x30, // MB_ICONWARNING
            "info" or "question" => 0x40, // MB_ICONINFORMATION
            _ => 0,
        };
        return style;
    }

    /// <summary>A message box has no separate detail line, so body and detail join.</summary>
    public static string LegacyText(MessageSpec o) => o.Detail == "" ? o.Message : o.Message + "\n\n" + o.Detail;

    /// <summary>MessageBoxW's result read against the buttons the message was given.</summary>
    public static int LegacyPressed(int result, int buttonCount, int cancelId) => result switch {
        1 or 6 => 0, // IDOK / IDYES
        7 => 1, // IDNO
        2 when buttonCount >= 2 => buttonCount-1, // IDCANCEL on a set with a cancel button
        _ => cancelId, // a closed window, or an answer the styles above draw none of
    };
}
