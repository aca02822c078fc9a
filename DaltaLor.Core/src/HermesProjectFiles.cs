namespace DaltaLor.Core;

/// <summary>
/// Result of a project write; CanvasPlan and ProofHint default to null when omitted.
/// </summary>
public sealed record HermesProjectWriteResult(
    string RelativePath,
    string Sha256,
    string BackupRelativePath,
    HermesStationReloadResult StationReload,
    CanvasPlanReceipt CanvasPlan = null,
    ProjectProofHint ProofHint = null);

/// <summary>
/// Message-only exception, so catch sites can tell it apart from other failures.
/// </summary>
public sealed class HermesProjectFileAccessException(string message) : Exception(message);
