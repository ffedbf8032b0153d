/*
 * Three outcomes for launching a package: run, start again, or end.
 */
namespace Talvelor.Shell.Core.App;

public enum PackageLaunch { Run, StartAgain, End }
