/*
 * Access returns one of three LocationAccess states, and Fix takes a timeout and returns a
 * nullable LocationFix.
 */
namespace Talvelor.Shell.Core.Native;

public interface ILocator
{
    LocationAccess Access();
    LocationFix? Fix(TimeSpan timeout);
}
