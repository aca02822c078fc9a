namespace DaltaLor.Core;

/// <summary>One reload outcome. Receipt means "this file was attempted", not "accepted".</summary>
public sealed record StationReloadReceipt(
    StationReloadReceiptStatus Status,
    DateTimeOffset CreatedAtUtc,
    string Trigger,
    string StationId,
    string StationFilePath,
    string LoadedSha256,
    string CandidateSha256,
    bool ParserPassed,
    bool InterfacePassed,
    bool CompilerPassed,
    bool ReloadActivated,
    string ChangeSummary,
    string Diagnostic,
    bool VisualCheckRequired = true,
    string OutputSummary = "");
