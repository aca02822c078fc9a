/*
 * Holds data for validating a candidate: a request naming the file, expected fingerprint and
 * content, and staged, graded diagnostics.
 */
namespace DaltaLor.Core;

public sealed record StationCandidateDiagnostic(
    StationCandidateValidationStage Stage,
    StationCandidateDiagnosticSeverity Severity,
    string Code,
    string Message
);

public sealed record StationCandidateValidationRequest(
    string StationFilePath,
    string ExpectedSourceFingerprint,
    string CandidateContent
);
