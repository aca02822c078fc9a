/*
 * Positional record carrying a context string and a read-only list of type names.
 */
using System.Collections.Generic;

namespace DaltaLor.Core;

public sealed record AiStationApiGroundingResult(
    string Context,
    IReadOnlyList<string> RhinoTypeNames);
