/*
 * Bundles a title, its node list, and a truncation flag.
 */
using System.Collections.Generic;

namespace Talvelor.Shell.Core.Native;

public sealed record CuTree(string Title, IReadOnlyList<CuNode> Nodes, bool Truncated);
