using System.Text.Encodings.Web;
using System.Text.Json;

namespace Talvelor.Shell.Core;

/// <summary>
/// Shared serializer options. Indented is built as a separate copy of the base options.
/// </summary>
public static class ShellJson
{
    /// <summary>
    /// UnsafeRelaxedJsonEscaping, not the default: non-ASCII text is written as raw
    /// UTF-8 instead of \uXXXX escapes.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Pretty output (init.json) over the same member naming and escaping.</summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    public static string Serialize(object value)
        => JsonSerializer.Serialize(value, Options);
}

// Init file settings read by the shell at startup.
public sealed class InitSpec
{
    // Content-script bundle injected into pages. Empty skips injection.
    public string Script { get; set; } = "";

    public WebviewSpec Webview { get; set; } = new();

    public SchemeSpec Scheme { get; set; } = new();

    public string MasterKeyFile { get; set; } = "";

    public string FrameFile { get; set; } = "";

    public TraySpec Tray { get; set; } = new();

    public sealed class WebviewSpec
    {
        public bool Debug { get; set; }

        public string DataDir { get; set; } = "";
    }

    public sealed class SchemeSpec
    {
        public string Root { get; set; } = "";
    }

    public sealed class TraySpec
    {
        public string Icon { get; set; } = "";

        public string Tooltip { get; set; } = "";
    }
}
