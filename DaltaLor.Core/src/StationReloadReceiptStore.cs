/*
 * Records each Station reload outcome as generated markdown and reads proof fields back from such
 * files. Save builds one receipt text and writes it atomically twice: to a new attempt file and
 * over the fixed latest-receipt path. It then replaces the single current-status file with a
 * shorter summary. TryReadProof accepts only text carrying a generated receipt marker, and reads
 * the "- Label: `value`" lines and "## Heading" sections that Format emits, so labels and layout
 * in Format and in the readers must change together. Both formatters share the status mappings, so
 * receipt and current-status file always agree.
 */
using System.Globalization;
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Parsed receipt declarations consumed by optional complete-turn proof
/// fields. Hand-written receipts are rejected by reading only structured
/// declarations from generated markdown.
/// </summary>
public sealed record StationReloadReceiptProof(
    StationReloadReceiptStatus Status,
    string StationId,
    string StationFilePath,
    string LoadedSha256,
    string CandidateSha256,
    bool ParserPassed,
    bool InterfacePassed,
    bool CompilerPassed,
    bool ReloadActivated,
    string Diagnostic,
    string OutputSummary = "");

/// <summary>
/// Persists evidence-based reload outcomes under the project's reload directory.
/// <para>
/// Unorthodox decision: the Lobster model does not need to mutate PROJECT/
/// Station.md to provide an outcome receipt. Writing attempt-scoped human
/// evidence and an independently overwritten latest pointer gives DaltaLor
/// a durable source for the next-turn current-status Zone while preserving the
/// fixed PROJECT/Station.md model state.
/// </para>
/// </summary>
public static class StationReloadReceiptStore
{
    /// <summary>
    /// The marker lines in Format, FormatCurrentStatus and TryReadProof spell these versions out as
    /// literal strings rather than using these constants, so a version change has to be made at
    /// those lines as well.
    /// </summary>
    public const string ContractVersion = "station-reload-receipt/v2";
    public const string LegacyContractVersion = "station-reload-receipt/v1";
    public const string CurrentStatusContractVersion = "station-reload-current-status/v2";

    /// <summary>
    /// Longer diagnostics are cut to this many characters by NormalizeDiagnostic and then get a
    /// truncation note appended, so stored text can exceed the limit by the length of that note.
    /// </summary>
    public const int MaximumDiagnosticCharacters = 12_000;

    /// <summary>
    /// Order matters: both receipt copies are written before the current-status file, so a failure
    /// while writing the status still leaves the full receipt on disk; if the latest write fails,
    /// the attempt file exists but the latest path still holds the previous receipt.
    /// </summary>
    public static StationReloadReceiptSaveResult Save(
        ProjectLayout layout,
        StationReloadReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(receipt);

        // Creating the directory first lets the atomic writes succeed on a fresh project;
        // CreateDirectory does nothing when the directory already exists.
        _ = Directory.CreateDirectory(layout.StationReloadDirectory);

        var content = Format(layout, receipt);
        // A compact UTC stamp with milliseconds and a literal Z makes attempt file names sort
        // chronologically.
        var timestamp = receipt.CreatedAtUtc.UtcDateTime.ToString(
            "yyyyMMddTHHmmssfffZ",
            CultureInfo.InvariantCulture);
        var fingerprint = NormalizeFingerprint(receipt.CandidateSha256);
        // A valid hash gives its first 12 characters; the "unavailable" placeholder from
        // NormalizeFingerprint has only 11, so it becomes "no-fingerprint".
        var shortFingerprint = fingerprint.Length >= 12 ? fingerprint[..12] : "no-fingerprint";
        var absolutePath = Path.Combine(
            layout.StationReloadDirectory,
            $"{timestamp}_{shortFingerprint}_{Guid.NewGuid():N}.md");

        StationDocumentStore.WriteAtomically(absolutePath, content);
        StationDocumentStore.WriteAtomically(layout.StationReloadLatestReceiptFilePath, content);
        var currentStatusPath = WriteCurrentStatus(layout, receipt);

        return new StationReloadReceiptSaveResult(absolutePath, layout.StationReloadLatestReceiptFilePath, currentStatusPath);
    }

    /// <summary>
    /// Returns false rather than throwing when the path is blank or absent, the marker is missing,
    /// the status does not parse, Station ID or Station file is empty, the candidate hash is
    /// invalid, or reading fails with an I/O or access error.
    /// </summary>
    public static bool TryReadProof(string receiptFilePath, out StationReloadReceiptProof? proof)
    {
        proof = null;
        if (string.IsNullOrWhiteSpace(receiptFilePath) || !File.Exists(receiptFilePath))
        {
            return false;
        }

        try
        {
            // AppendLine writes Environment.NewLine, so receipts saved on Windows contain CRLF;
            // folding it to LF lets ReadInlineValue split on '\n' and ReadSection match its "##
            // Heading\n" marker.
            var content = File.ReadAllText(receiptFilePath, Encoding.UTF8)
                .Replace("\r\n", "\n", StringComparison.Ordinal);
            // Both the current and the legacy receipt markers are accepted; the current-status
            // file carries a different marker and is therefore never read as proof.
            if (!content.Contains("<!-- daltalor-generated: station-reload-receipt/v2 -->", StringComparison.Ordinal)
                && !content.Contains("<!-- daltalor-generated: station-reload-receipt/v1 -->", StringComparison.Ordinal))
            {
                return false;
            }

            // A missing Status line yields an empty string, which fails to parse; matching is
            // case-sensitive, so "rejected" would not be read as Rejected.
            if (!Enum.TryParse<StationReloadReceiptStatus>(ReadInlineValue(content, "Status"), false, out var status))
            {
                return false;
            }

            var stationId = ReadInlineValue(content, "Station ID");
            var stationFile = ReadInlineValue(content, "Station file");
            var loaded = ReadInlineValue(content, "Last loaded SHA-256");
            var candidate = ReadInlineValue(content, "Candidate SHA-256");
            // Format writes "unavailable" for a missing or invalid candidate hash, so such
            // receipts never produce proof; the loaded hash is passed through without this check.
            if (stationId.Length == 0
                || stationFile.Length == 0
                || !StationFileFingerprint.IsValidSha256(candidate))
            {
                return false;
            }

            proof = new StationReloadReceiptProof(
                status,
                stationId,
                stationFile,
                loaded,
                candidate.ToLowerInvariant(),
                ReadYesNo(content, "Parser passed"),
                ReadYesNo(content, "Interface gate passed"),
                ReadYesNo(content, "Compiler passed"),
                ReadYesNo(content, "Reload activated"),
                ReadSection(content, "Diagnostic"),
                ReadSection(content, "Output evidence"));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static string Format(ProjectLayout layout, StationReloadReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(receipt);

        // The station path is stored relative to the project root with forward slashes, e.g. a
        // file at root/PROJECT/Station.md becomes "PROJECT/Station.md"; Path.GetRelativePath
        // returns the absolute path when the two are on different roots.
        var absoluteStationPath = Path.GetFullPath(receipt.StationFilePath);
        var relativeStationPath = Path.GetRelativePath(layout.RootDirectory, absoluteStationPath)
            .Replace('\\', '/');
        var diagnostic = NormalizeDiagnostic(receipt.Diagnostic);

        var builder = new StringBuilder();
        // The marker lets receipt readers distinguish DaltaLor's bounded
        // diagnostic artifact from a human note that happens to live in .grass/.
        builder.AppendLine("<!-- daltalor-generated: station-reload-receipt/v2 -->");
        builder.AppendLine("# Station Reload Receipt");
        builder.AppendLine();
        // The enum's ToString name is written here, and that is exactly what TryReadProof's
        // Enum.TryParse reads back.
        builder.Append("- Status: `").Append(receipt.Status).AppendLine("`");
        builder.Append("- Candidate result: `").Append(CandidateResult(receipt)).AppendLine("`");
        builder.Append("- Active Station: `").Append(ActiveStationState(receipt)).AppendLine("`");
        builder.Append("- Reason code: `").Append(ReasonCode(receipt)).AppendLine("`");
        // The round-trip "O" format keeps full precision and a trailing Z for UTC.
        builder.Append("- Created UTC: `")
            .Append(receipt.CreatedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture))
            .AppendLine("`");
        // Backticks in free text are replaced with apostrophes, so each value stays a single code
        // span ending at the line's final backtick, the shape ReadInlineValue requires.
        builder.Append("- Trigger: `").Append(EscapeInline(receipt.Trigger)).AppendLine("`");
        builder.Append("- Station ID: `").Append(EscapeInline(receipt.StationId)).AppendLine("`");
        builder.Append("- Station file: `").Append(EscapeInline(relativeStationPath)).AppendLine("`");
        // Missing or invalid hashes are written as "unavailable" rather than left blank.
        builder.Append("- Last loaded SHA-256: `").Append(NormalizeFingerprint(receipt.LoadedSha256)).AppendLine("`");
        builder.Append("- Candidate SHA-256: `").Append(NormalizeFingerprint(receipt.CandidateSha256)).AppendLine("`");
        builder.Append("- Parser passed: `").Append(receipt.ParserPassed ? "yes" : "no").AppendLine("`");
        builder.Append("- Interface gate passed: `").Append(receipt.InterfacePassed ? "yes" : "no").AppendLine("`");
        builder.Append("- Compiler passed: `").Append(receipt.CompilerPassed ? "yes" : "no").AppendLine("`");
        builder.Append("- Reload activated: `").Append(receipt.ReloadActivated ? "yes" : "no").AppendLine("`");
        builder.Append("- Visual check required: `").Append(receipt.VisualCheckRequired ? "yes" : "no").AppendLine("`");
        builder.AppendLine();
        // Sections appear in a fixed order, and ReadSection ends a body at the next "\n## ", so
        // the Diagnostic body stops where "## Output evidence" begins and the last section runs to
        // the end of the text.
        builder.AppendLine("## Change summary");
        builder.AppendLine();
        builder.AppendLine(string.IsNullOrWhiteSpace(receipt.ChangeSummary)
            ? "No change summary was available."
            : receipt.ChangeSummary.Trim());
        builder.AppendLine();
        builder.AppendLine("## Diagnostic");
        builder.AppendLine();
        builder.AppendLine(string.IsNullOrWhiteSpace(diagnostic) ? "No additional diagnostic." : diagnostic);

        builder.AppendLine();
        builder.AppendLine("## Output evidence");
        builder.AppendLine();
        builder.AppendLine(string.IsNullOrWhiteSpace(receipt.OutputSummary)
            ? "No first-execution output evidence was available."
            : receipt.OutputSummary.Trim());

        return builder.ToString();
    }

    /// <summary>
    /// Deletes every top-level .md file in the current-status directory before writing, so
    /// afterwards exactly one status file remains there. Between the deletes and the write, no
    /// status file exists.
    /// </summary>
    private static string WriteCurrentStatus(ProjectLayout layout, StationReloadReceipt receipt)
    {
        _ = Directory.CreateDirectory(layout.StationReloadCurrentStatusDirectory);

        // Exactly one current-status Zone file is kept: obsolete files are
        // removed before the new status is written atomically.
        foreach (var path in Directory.EnumerateFiles(
            layout.StationReloadCurrentStatusDirectory,
            "*.md",
            SearchOption.TopDirectoryOnly))
        {
            File.Delete(path);
        }

        var fingerprint = NormalizeFingerprint(receipt.CandidateSha256);
        var shortFingerprint = fingerprint.Length >= 12 ? fingerprint[..12] : "no-fingerprint";
        // Four statuses collapse to ERROR, and any enum value not listed becomes WATCHER_WARNING.
        // Example: a Rejected receipt whose hash starts "abcdef012345" produces
        // "ERROR_abcdef012345.md".
        var status = receipt.Status switch
        {
            StationReloadReceiptStatus.Activated => "TECHNICAL_OK",
            StationReloadReceiptStatus.Rejected => "ERROR",
            StationReloadReceiptStatus.PendingExecution => "PENDING_EXECUTION",
            StationReloadReceiptStatus.RolledBack => "ERROR",
            StationReloadReceiptStatus.RuntimeError => "ERROR",
            StationReloadReceiptStatus.OutcomeUnknown => "ERROR",
            StationReloadReceiptStatus.StructuralReviewRequired => "STRUCTURAL_REVIEW",
            _ => "WATCHER_WARNING"
        };
        var absolutePath = Path.Combine(
            layout.StationReloadCurrentStatusDirectory,
            $"{status}_{shortFingerprint}.md");
        StationDocumentStore.WriteAtomically(absolutePath, FormatCurrentStatus(layout, receipt, status));
        return absolutePath;
    }

    private static string FormatCurrentStatus(ProjectLayout layout, StationReloadReceipt receipt, string statusName)
    {
        var stationPath = Path.GetRelativePath(layout.RootDirectory, Path.GetFullPath(receipt.StationFilePath))
            .Replace('\\', '/');
        // The guidance sentence is chosen per status; RuntimeError and OutcomeUnknown share one
        // stop instruction.
        var next = receipt.Status switch
        {
            StationReloadReceiptStatus.Activated => "The candidate is active and executed without a runtime exception. Ask the human whether the visible geometry is correct.",
            StationReloadReceiptStatus.Rejected => "The candidate is not active; the last working Station remains active when one exists. Repair this exact diagnostic at the canonical Station path without delete/add replacement.",
            StationReloadReceiptStatus.PendingExecution => "Wait for the complete first-solution receipt; do not rewrite or click Reload again.",
            StationReloadReceiptStatus.RolledBack => "Previous Station restored and verified; repair the exact candidate within the existing task and repair budget.",
            StationReloadReceiptStatus.RuntimeError or StationReloadReceiptStatus.OutcomeUnknown => "Stop. Restoration was not verified. Do not retry; preserve the evidence for diagnosis.",
            StationReloadReceiptStatus.StructuralReviewRequired => "The candidate parsed and compiled successfully but is not active. The last working Station remains active until the human reviews wires and chooses Review & Reload station.md.",
            _ => "The watcher did not activate a candidate. Report the warning and preserve the last working Station."
        };
        var diagnostic = NormalizeDiagnostic(receipt.Diagnostic);
        var builder = new StringBuilder();
        builder.AppendLine("<!-- daltalor-generated: station-reload-current-status/v2 -->");
        builder.AppendLine("# Latest Station Candidate Result");
        builder.AppendLine();
        builder.Append("- Status: `").Append(statusName).AppendLine("`");
        builder.Append("- Candidate result: `").Append(CandidateResult(receipt)).AppendLine("`");
        builder.Append("- Active Station: `").Append(ActiveStationState(receipt)).AppendLine("`");
        builder.Append("- Reason code: `").Append(ReasonCode(receipt)).AppendLine("`");
        builder.Append("- Station ID: `").Append(EscapeInline(receipt.StationId)).AppendLine("`");
        builder.Append("- Station file: `").Append(EscapeInline(stationPath)).AppendLine("`");
        builder.Append("- Candidate SHA-256: `").Append(NormalizeFingerprint(receipt.CandidateSha256)).AppendLine("`");
        builder.Append("- Next: ").AppendLine(next);
        // A non-activated candidate gets the diagnostic section; an activated one gets output
        // evidence instead, because its diagnostic is not the point of the summary.
        if (receipt.Status != StationReloadReceiptStatus.Activated)
        {
            builder.AppendLine();
            builder.AppendLine("## Diagnostic");
            builder.AppendLine();
            builder.AppendLine(string.IsNullOrWhiteSpace(diagnostic) ? "No additional diagnostic." : diagnostic);
        }
        else
        {
            builder.AppendLine();
            builder.AppendLine("## First-execution output evidence");
            builder.AppendLine();
            builder.AppendLine(string.IsNullOrWhiteSpace(receipt.OutputSummary)
                ? "No output evidence was available; visual confirmation remains required."
                : receipt.OutputSummary.Trim());
        }
        return builder.ToString();
    }

    /// <summary>
    /// The first matching line wins, and its text between the prefix and the trailing backtick is
    /// trimmed. A missing label gives an empty string. Example: label "Status" against "- Status:
    /// `Rejected`" returns "Rejected". The ": `" suffix stops "Station ID" and "Station file" from
    /// matching each other.
    /// </summary>
    private static string ReadInlineValue(string content, string label)
    {
        var prefix = "- " + label + ": `";
        foreach (var line in content.Split('\n'))
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal)
                && line.EndsWith('`'))
            {
                return line[prefix.Length..^1].Trim();
            }
        }

        return string.Empty;
    }

    private static bool ReadYesNo(string content, string label)
    {
        // Anything but exact lowercase "yes", including a missing line, counts as false.
        return ReadInlineValue(content, label).Equals("yes", StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: for heading "Diagnostic", the body runs from just after "## Diagnostic\n" to just
    /// before "\n## Output evidence", and is then trimmed; an absent heading gives an empty string.
    /// </summary>
    private static string ReadSection(string content, string heading)
    {
        var marker = "## " + heading + "\n";
        var start = content.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        var bodyStart = start + marker.Length;
        var next = content.IndexOf("\n## ", bodyStart, StringComparison.Ordinal);
        var body = next < 0 ? content[bodyStart..] : content[bodyStart..next];
        return body.Trim();
    }

    /// <summary>
    /// The shared status text used by both the receipt and the current-status file; unlisted
    /// statuses fall to the watcher-warning value.
    /// </summary>
    private static string CandidateResult(StationReloadReceipt receipt) => receipt.Status switch
    {
        StationReloadReceiptStatus.Activated => "activated",
        StationReloadReceiptStatus.StructuralReviewRequired => "compiled-awaiting-human-structural-review",
        StationReloadReceiptStatus.Rejected => "rejected-before-activation",
        StationReloadReceiptStatus.RuntimeError => "execution-failed-restoration-not-proven",
        StationReloadReceiptStatus.PendingExecution => "awaiting-complete-first-solution",
        StationReloadReceiptStatus.RolledBack => "failed-first-solution-rollback-verified",
        StationReloadReceiptStatus.OutcomeUnknown => "restoration-unverified-stop",
        _ => "watcher-warning-no-activation"
    };

    /// <summary>
    /// Activated counts as "candidate-is-active" only when ReloadActivated is also true; otherwise
    /// it falls through to the default, which reports that the last working Station remains active.
    /// </summary>
    private static string ActiveStationState(StationReloadReceipt receipt) => receipt.Status switch
    {
        StationReloadReceiptStatus.Activated when receipt.ReloadActivated => "candidate-is-active",
        StationReloadReceiptStatus.RolledBack => "previous-station-restoration-verified",
        StationReloadReceiptStatus.RuntimeError or StationReloadReceiptStatus.OutcomeUnknown => "unverified-inspect-active-evidence",
        StationReloadReceiptStatus.PendingExecution => "candidate-provisional-previous-source-retained",
        _ => "last-working-station-remains-active"
    };

    private static string ReasonCode(StationReloadReceipt receipt) => receipt.Status switch
    {
        StationReloadReceiptStatus.Activated => "ACTIVATED",
        StationReloadReceiptStatus.StructuralReviewRequired => "STRUCTURAL_REVIEW_REQUIRED",
        StationReloadReceiptStatus.Rejected => "CANDIDATE_REJECTED",
        StationReloadReceiptStatus.RuntimeError => "CANDIDATE_RUNTIME_ERROR",
        StationReloadReceiptStatus.PendingExecution => "FIRST_SOLUTION_PENDING",
        StationReloadReceiptStatus.RolledBack => "ROLLBACK_VERIFIED",
        StationReloadReceiptStatus.OutcomeUnknown => "RELOAD_OUTCOME_UNKNOWN",
        _ => "WATCHER_WARNING"
    };

    /// <summary>
    /// Null becomes empty, and line endings are folded to LF before trimming and measuring.
    /// Example: a 12,500-character diagnostic keeps its first 12,000 characters plus the truncation
    /// note.
    /// </summary>
    private static string NormalizeDiagnostic(string? diagnostic)
    {
        var normalized = (diagnostic ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        if (normalized.Length <= MaximumDiagnosticCharacters)
        {
            return normalized;
        }

        return normalized[..MaximumDiagnosticCharacters] + "\n[diagnostic truncated]";
    }

    /// <summary>
    /// Validity is decided by StationFileFingerprint; valid hashes are lowercased, and anything
    /// else becomes the fixed word "unavailable".
    /// </summary>
    private static string NormalizeFingerprint(string? fingerprint)
    {
        if (!StationFileFingerprint.IsValidSha256(fingerprint))
        {
            return "unavailable";
        }

        return fingerprint!.ToLowerInvariant();
    }

    private static string EscapeInline(string value)
    {
        // A null value is written as empty text rather than throwing.
        return (value ?? string.Empty).Replace("`", "'", StringComparison.Ordinal);
    }

}
