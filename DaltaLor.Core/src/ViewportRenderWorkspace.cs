/*
 * Declares immutable records for a viewport render workspace's directory layout and readme path,
 * an import request naming schema, source image and result file name, and an import outcome with
 * paths, SHA-256 hash and an already-imported flag.
 */
namespace DaltaLor.Core;

public sealed record ViewportRenderWorkspace(
    string RootDirectory,
    string InputsDirectory,
    string RequestsDirectory,
    string ResultsDirectory,
    string ImportsDirectory,
    string ImportReceiptsDirectory,
    string ReconciliationDiagnosticsDirectory,
    string CaptureQualityDirectory,
    string ReadmePath);

public sealed record ViewportRenderImportRequest(
    string Schema,
    string SourceImagePath,
    string ResultFileName);

public sealed record ViewportRenderImportResult(
    string RequestPath,
    string ResultPath,
    string ReceiptPath,
    string Sha256,
    bool AlreadyImported);

/// <summary>
/// Pairs an eligibility verdict with a retryable flag, reason code and message; the record applies
/// no checks between these fields.
/// </summary>
public sealed record ViewportRenderImportCorrelation(
    bool Eligible,
    bool Retryable,
    string ReasonCode,
    string Message);
