namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Show the inline bar in a window: its title, icon token, and the words of its turn-off,
/// turned-off and cancel controls.
/// </summary>
public sealed class InlineBarShowOp
{
    public string Window { get; set; } = "";
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public string TurnOff { get; set; } = "";
    public string Off { get; set; } = "";
    public string Cancel { get; set; } = "";
}

/// <summary>
/// The sign-in capsule of a window, by the window whose pill anchors it. No sign-in, or one
/// without a phase, hides the capsule; Words translates the capsule's own words.
/// </summary>
public sealed class InlineSignInOp
{
    public string Window { get; set; } = "";
    public string Anchor { get; set; } = "";
    public SmartBarSignIn? SignIn { get; set; }
    public Dictionary<string, string> Words { get; set; } = new();
}
