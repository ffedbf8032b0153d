/*
 * Three location permission states, numbered from zero, returned by ILocator.Access.
 */
namespace Talvelor.Shell.Core.Native;

public enum LocationAccess
{
    Allowed = 0,
    Denied = 1,
    Unavailable = 2
}
