namespace Talvelor.Shell.Core.Native;

/// One keyboard input source — its id and its name.
public record KeyboardInputSource(string Id, string Name);
