/*
 * Defines FrameRect, an immutable rectangle value compared field by field.
 */
using System.Collections.Concurrent;
using Talvelor.Shell.Core.Frames;

namespace Talvelor.Shell.Core.Frames;

/// <summary>
/// Nothing here rejects zero or negative Width and Height.
/// </summary>
public readonly record struct FrameRect(int X, int Y, int Width, int Height);
