namespace Talvelor.Shell;

/// Measures the pop bar's text fitting shares.
internal static class PopBarFlags
{
    /// One line of a measuring probe at its default size: a middle cut fits when its text takes no more.
    internal const double TextHeight = 20;
}
