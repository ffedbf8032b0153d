namespace Talvelor.Shell.Core.Native;

using System;

/// Raised when the side panel's target stops being the side panel.
public sealed class SidePanelPageChanged : Exception { }
