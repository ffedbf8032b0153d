namespace Talvelor.Shell.Core.Native;

/// <summary>What an association opens with: the application's display name, its id (the
/// registered app id, else the executable's path), and the path of its icon as a PNG, "" for
/// none.</summary>
public sealed record DefaultApp(string Name, string AppId, string Icon);
