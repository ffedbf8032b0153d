using Talvelor.Shell.Core.App;

namespace Talvelor.Shell.Core.Native;

/// <summary>Where the device is: degrees, and the accuracy in meters.</summary>
public sealed record LocationFix(double Latitude, double Longitude, double Accuracy);

/// <summary>
/// The device's position, read on demand. Access is asked first, so a refusal answers "denied"
/// and a machine without location "unavailable"; a fix that doesn't come in time answers
/// "timeout".
/// </summary>
public sealed class Location
{
    /// <summary>How long a fix may take.</summary>
    public static readonly TimeSpan FixWait = TimeSpan.FromSeconds(10);

    private readonly ILocator locator;
    private readonly TagLog log;

    public Location(ILocator locator, TagLog log)
    {
        this.locator = locator;
        this.log = log;
    }

    public LocationFix Get()
    {
        switch (locator.Access())
        {
            case LocationAccess.Denied:
                log.Info("location denied");
                throw new ShellException("denied");
            case LocationAccess.Unavailable:
                log.Info("location unavailable");
                throw new ShellException("unavailable");
        }
        var started = DateTime.UtcNow;
        LocationFix? fix = locator.Fix(FixWait);
        // The log takes the accuracy and the time, never the position.
        log.Info("location read", new Dictionary<string, object?>
        {
            ["found"] = fix is not null,
            ["accuracy"] = fix?.Accuracy,
            ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds
        });
        return fix ?? throw new ShellException("timeout");
    }
}
