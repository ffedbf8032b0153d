namespace Talvelor.Shell.Core;

/// <summary>
/// Window IPC request payloads.
/// </summary>
sealed class WindowOpenOp
{
    public WindowSpec Window { get; set; } = new();
}

sealed class WindowNavigateOp
{
    public string Window { get; set; } = "";

    public string Url { get; set; } = "";
}

sealed class WindowOp
{
    public string Window { get; set; } = "";

    public bool Keep { get; set; }
}

/// <summary>
/// Escape pressed in a bar window.
/// </summary>
sealed class BarEscapeOp
{
    public string Window { get; set; } = "";

    public bool Field { get; set; }
}

sealed class PageKeyOp
{
    public string Window { get; set; } = "";

    public string Key { get; set; } = "";
}

/// <summary>Toolbar command from a page.</summary>
sealed class PageToolbarOp
{
    public string Window { get; set; } = "";

    public string Action { get; set; } = "";
}

sealed class WindowSizeOp
{
    public int Width { get; set; }

    public int Height { get; set; }

    public string Window { get; set; } = "";
}

/// <summary>
/// Context JSON sent to a window.
/// </summary>
sealed class PageContextOp
{
    public string Window { get; set; } = "";

    public System.Text.Json.JsonElement Context { get; set; }
}

/// <summary>
/// A page's posted message for a window. The body is raw JSON and is not parsed here.
/// </summary>
sealed class PagePostOp
{
    public string Window { get; set; } = "";

    public string Json { get; set; } = "";
}
