using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Windows.Devices.Geolocation;

namespace Talvelor.Shell;

// Device-position only. The fix never leaves this process -- plugins reach
// geolocation.getPosition through the bridge in Core -- and the OS access list is the
// sole place that ever picked this door.
internal sealed class Locator : ILocator
{
	public LocationAccess Access()
	{
		try
		{
			// Blocks the caller until Windows answers the access request.
			return System.WindowsRuntimeSystemExtensions.AsTask(Geolocator.RequestAccessAsync()).GetAwaiter().GetResult() switch
			{
				GeolocationAccessStatus.Allowed => LocationAccess.Allowed,
				GeolocationAccessStatus.Denied => LocationAccess.Denied,
				_ => LocationAccess.Unavailable,
			};
		}
		// Packaged builds are declared for location; a bare checkout is not, and WinRT
		// throws the first time the contract is loaded.
		catch (UnauthorizedAccessException) { return LocationAccess.Denied; }
		catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or TypeLoadException) { return LocationAccess.Unavailable; }
	}

	/// <summary>
	/// Null means no position arrived in time; denial and a switched-off service throw
	/// ShellException instead.
	/// </summary>
	public LocationFix? Fix(TimeSpan timeout)
	{
		// A coarse 3000 m accuracy lets a rough position satisfy the request.
		Geolocator locator = new() { DesiredAccuracyInMeters = 3000 };
		try
		{
			// A position cached up to one minute earlier is accepted as is.
			Task<Geoposition> request = System.WindowsRuntimeSystemExtensions.AsTask(locator.GetGeopositionAsync(TimeSpan.FromMinutes(1), timeout));
			// Two seconds beyond WinRT's own timeout, so that timeout normally surfaces as an
			// exception first; otherwise give up with null.
			if (!request.Wait(timeout + TimeSpan.FromSeconds(2))) return null;
			var point = request.Result.Coordinate;
			return new(point.Point.Position.Latitude, point.Point.Position.Longitude, point.Accuracy);
		}
		catch (AggregateException aggregate) when (aggregate.InnerException is UnauthorizedAccessException)
		{
			throw new ShellException("denied");
		}
		catch (AggregateException aggregate) when (aggregate.InnerException is TaskCanceledException or OperationCanceledException or TimeoutException)
		{
			return null;
		}
		// A timeout inside WinRT arrives as ERROR_TIMEOUT wrapped in a COMException.
		catch (AggregateException aggregate) when (aggregate.InnerException is System.Runtime.InteropServices.COMException core && core.HResult == unchecked((int)0x800705B4))
		{
			return null;
		}
		// Location switched off in Windows ends the wait with a service error, not a timeout.
		catch (AggregateException aggregate) when (aggregate.InnerException is System.Runtime.InteropServices.COMException)
		{
			throw new ShellException("unavailable");
		}
	}
}
