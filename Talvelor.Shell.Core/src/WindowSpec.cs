namespace Talvelor.Shell.Core;

/// <summary>
/// One webview window: geometry, chrome, behaviour flags. Id is the named-window identity:
/// an empty Id is an unnamed window, a non-empty Id names a window so it can be addressed,
/// retargeted or closed. This side treats it as opaque.
/// </summary>
public sealed class WindowSpec
{
    // Named-window identity. Empty = unnamed window; non-empty = a named/addressable window.
    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    public string Url { get; set; } = "";

    // Empty -> system theme.
    public string Theme { get; set; } = "";

    public int Width { get; set; }

    public int Height { get; set; }

    public int MinWidth { get; set; }

    public int MinHeight { get; set; }

    public bool HideOnClose { get; set; }

    public string Native { get; set; } = "";

    // Per-window behaviour script. Empty means the shell default applies.
    public string Script { get; set; } = "";

    // Starts hidden.
    public bool Hidden { get; set; }

    // Surface placement flags.
    public bool Left { get; set; }

    public bool Panel { get; set; }

    public bool Bottom { get; set; }

    // Frameless, transparent window.
    public bool Transparent { get; set; }

    public bool Mirror { get; set; }

    public bool SelectionPopBar { get; set; }

    public bool ScreenFrames { get; set; }

    public double DefaultShare { get; set; }

    // Cookie installed on the window before navigation, when set.
    public WindowCookie? Cookie { get; set; }

    public bool Remember { get; set; }

    public bool Private { get; set; }

    public string CloseScript { get; set; } = "";

    // The installed app this window stands for: its taskbar identity and icon. Null for the shell's own.
    public App.WindowAppSpec? AppWindow { get; set; }

    // The window whose screen this window's page captures. Empty: none.
    public string CaptureSource { get; set; } = "";

    // Fills in a default size when Width or Height is missing.
    public WindowSpec WithDefaults()
    {
        if (Width <= 0)
        {
            Width = 900;
        }

        if (Height <= 0)
        {
            Height = 640;
        }

        return this;
    }
}

/// <summary>Name/Value pair for a cookie installed on a window before navigation.</summary>
public sealed class WindowCookie
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}
