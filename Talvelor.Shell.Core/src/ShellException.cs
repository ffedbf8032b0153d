namespace Talvelor.Shell.Core.App;

using System;

/// <summary>
/// A failure the shell reports to the user as a readable message.
/// </summary>
public sealed class ShellException(string message) : Exception(message);
