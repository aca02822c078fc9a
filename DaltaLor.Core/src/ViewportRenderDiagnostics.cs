/*
 * Defines record shapes for render reconciliation diagnostics and capture quality assessments, and
 * a static policy that decides whether an imported render result belongs to a capture. Both policy
 * methods treat a case-insensitive match with the expected result file name as decisive. Otherwise
 * a correlation needs paired import and result stems, a result stem ending in _render, a matching
 * request .md and capture .png in the workspace, and a request written within 24 hours. Missing
 * companion files are retryable only while the import file is at most 30 seconds old.
 */
namespace DaltaLor.Core;

public sealed record ViewportRenderReconciliationDiagnostic(
    string Schema, string ImportFileName, string ResultFileName, string Outcome, string ReasonCode,
    bool Retryable, string Message, string ObservedAtUtc, double DurationMs);

public sealed record ViewportCaptureQualityAssessment(
    string Schema, string Status, int Width, int Height, int SampleCount,
    double LuminanceStandardDeviation, double DominantRedFraction, double EdgeFraction,
    IReadOnlyList<string> Issues);

public static class ViewportRenderReconciliationPolicy
{
    public const string DiagnosticSchema = "daltalor-render-reconciliation-diagnostic/v1";

    public static bool ShouldFinishScan(
        ViewportRenderImportRequest request,
        ViewportRenderImportResult result,
        string expectedResultFileName)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(result);
        // A result not already imported always finishes the scan; an already-imported one finishes
        // only when it is the active capture's expected result.
        if (!result.AlreadyImported) return true;
        return !string.IsNullOrWhiteSpace(expectedResultFileName) &&
            request.ResultFileName.Equals(expectedResultFileName, StringComparison.OrdinalIgnoreCase);
    }

    public static ViewportRenderImportCorrelation EvaluateCorrelation(
        ViewportRenderWorkspace workspace,
        string importPath,
        ViewportRenderImportRequest request,
        string expectedResultFileName,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentException.ThrowIfNullOrWhiteSpace(importPath);
        ArgumentNullException.ThrowIfNull(request);
        // An exact match with the active capture returns success before any stem, companion-file
        // or age check runs.
        if (!string.IsNullOrWhiteSpace(expectedResultFileName) &&
            request.ResultFileName.Equals(expectedResultFileName, StringComparison.OrdinalIgnoreCase))
            return new(true, false, "ACTIVE_CAPTURE_MATCH", "The result file matches the active componentless capture exactly.");

        var importStem = Path.GetFileNameWithoutExtension(importPath);
        var resultStem = Path.GetFileNameWithoutExtension(request.ResultFileName);
        // Three pairings pass: equal stems, import stem "shot" with result stem "shot_render", or
        // import stem "shot_import" with result stem "shot".
        if (!importStem.Equals(resultStem, StringComparison.OrdinalIgnoreCase) &&
            !(importStem + "_render").Equals(resultStem, StringComparison.OrdinalIgnoreCase) &&
            !(resultStem + "_import").Equals(importStem, StringComparison.OrdinalIgnoreCase))
            return new(false, false, "IMPORT_RESULT_NAME_MISMATCH", "The import file stem and requested result stem differ.");
        if (!resultStem.EndsWith("_render", StringComparison.OrdinalIgnoreCase))
            return new(false, false, "RESULT_SUFFIX_MISMATCH", "Restart reconciliation accepts only result names ending in _render.");
        // Result stem "shot_render" yields capture stem "shot", which is then looked up as shot.md
        // under requests and shot.png under inputs.
        var captureStem = resultStem[..^"_render".Length];
        var requestPath = Path.Combine(workspace.RequestsDirectory, captureStem + ".md");
        var capturePath = Path.Combine(workspace.InputsDirectory, captureStem + ".png");
        if (!File.Exists(requestPath) || !File.Exists(capturePath))
        {
            var age = now - File.GetLastWriteTimeUtc(importPath);
            // Only an import age of zero to 30 seconds inclusive counts as the companions still
            // arriving; a negative age from a future timestamp is not retryable.
            var waitable = age >= TimeSpan.Zero && age <= TimeSpan.FromSeconds(30);
            return new(false, waitable, "CAPTURE_COMPANION_MISSING",
                waitable ? "The matching capture/request pair is not visible yet; retry is bounded to 30 seconds." :
                "The matching capture/request pair is missing.");
        }
        var requestAge = now - File.GetLastWriteTimeUtc(requestPath);
        // The window is measured from the request file's write time, not the import's, and a
        // request timestamp in the future is rejected as well.
        if (requestAge < TimeSpan.Zero || requestAge > TimeSpan.FromHours(24))
            return new(false, false, "CAPTURE_REQUEST_EXPIRED", "The matching render request is outside the 24-hour restart window.");
        return new(true, false, "RESTART_CAPTURE_MATCH",
            "Import, result, request and capture names correlate inside the 24-hour restart window.");
    }
}
