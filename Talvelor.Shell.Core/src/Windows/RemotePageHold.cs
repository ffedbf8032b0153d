namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Set while a remote page is shown, so that features it must not reach
/// stay closed until a new, non-error document replaces it.
/// </summary>
public sealed class RemotePageHold
{
    public bool Held { get; private set; }

    /// Fed each committed document address.
    public void Saw(string address)
    {
        // Only ever sets the hold; NewDocument is what clears it.
        if (RemotePagePolicy.IsRemotePage(address)) Held = true;
    }

    /// A remote page is being served before its address is known.
    public void Serving() => this.Held = true;

    public void NewDocument(bool errorPage)
    {
        // An error page keeps the hold, so a failed load after a remote page reopens nothing.
        if (!errorPage) Held = false;
    }
}
