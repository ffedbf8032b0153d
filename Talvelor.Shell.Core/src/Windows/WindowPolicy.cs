namespace Talvelor.Shell.Core.Windows;

/// <summary>What to do with a navigation the page started on itself.</summary>
public enum Navigation
{
    /// <summary>The app's own pages: dropped when the shell already holds them,
    /// otherwise one reload that hands the extension the intent to open.</summary>
    Link,

    /// <summary>Local resources a page is assembled from: always allowed.</summary>
    Allow,

    /// <summary>The scheme the host owns: handed to <c>Host.OpenExternal</c>.</summary>
    External,

    /// <summary>The open web, including anything the page has no reason to
    /// reach.</summary>
    Block
}

/// <summary>
/// The counterpart of Navigation for navigations inside a frame. It adds Stay, Tell and Ask, which
/// have no top-level equivalent.
/// </summary>
public enum FrameNavigation
{
    /// <summary>Lets the navigation proceed.</summary>
    Stay,

    /// <summary>A page script telling its own outer shell that its frame
    /// navigated.</summary>
    Tell,

    /// <summary>An unknown top-level origin. The outer shell prompts before
    /// allowing the frame.</summary>
    Ask,

    /// <summary>The scheme the host owns. Handed to the OS, and the frame
    /// stays where it was.</summary>
    External,

    /// <summary>Carrying the link out rather than loading it into the frame.</summary>
    Link,

    /// <summary>Never carried out. The frame keeps its own URL in place.</summary>
    Block
}
