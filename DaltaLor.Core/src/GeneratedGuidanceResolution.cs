/*
 * Immutable record grouping requested and generated paths, resolution state, backup path and
 * warning.
 */
namespace DaltaLor.Core;

public sealed record GeneratedGuidanceResolution(
    string RequestedPath,
    string GeneratedPath,
    GeneratedGuidanceResolutionState State,
    string BackupPath,
    string Warning);
