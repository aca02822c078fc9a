/*
 * Record pairing a vision file path with a migrated-existing-file flag.
 */
namespace DaltaLor.Core;

public sealed record AiStationVisionSaveResult(
    string VisionFilePath,
    bool MigratedExistingFile);
