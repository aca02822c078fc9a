/*
 * Checks a proposed replacement for an active station markdown file through a fixed run of stages.
 * Each stage either appends an Info diagnostic and goes on, or appends one Error diagnostic
 * through Invalid and returns at once. The active file is read under a byte cap with strict UTF-8
 * and hashed with SHA-256. That hash must equal the caller's expected fingerprint. Both stations
 * are then parsed, their IDs and serialized definitions must match, and the candidate code is
 * checked against the interface and by the injected compiler. The file is hashed again at the end,
 * so a change during the run rejects the candidate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Fields whose stage was never reached stay empty or null. A request-stage failure has an empty
/// CurrentSourceFingerprint, and a stale-fingerprint failure carries the current fingerprint but no
/// candidate hash or stations.
/// </summary>
public sealed record StationCandidateValidationResult(
    bool IsValid,
    string CurrentSourceFingerprint,
    string CandidateSha256,
    string CandidateMarkdown,
    string CandidateCode,
    ParsedStation? ActiveStation,
    ParsedStation? CandidateStation,
    IReadOnlyList<StationCandidateDiagnostic> Diagnostics)
{
    /// <summary>
    /// Only Error entries are joined, one per line as "[Stage/Code] Message", and Info entries are
    /// dropped. Validate adds at most one Error, so a valid result gives an empty string.
    /// </summary>
    public string FormatErrors() => string.Join(
        Environment.NewLine,
        Diagnostics
            .Where(diagnostic => diagnostic.Severity == StationCandidateDiagnosticSeverity.Error)
            .Select(diagnostic => $"[{diagnostic.Stage}/{diagnostic.Code}] {diagnostic.Message}"));
}

/// <summary>
/// Holds no state beyond the compiler, so one instance can run Validate for many requests.
/// </summary>
public sealed class StationCandidateValidator
{
    /// <summary>
    /// ReadBounded checks this against the stream length before allocating, so an oversized file is
    /// refused without being read.
    /// </summary>
    public const int MaximumActiveStationBytes = 1_500_000;
    /// <summary>
    /// Compared with string Length, which counts UTF-16 code units, not bytes.
    /// </summary>
    public const int MaximumCandidateCharacters = 500_000;

    /// <summary>
    /// With throwOnInvalidBytes, malformed input raises DecoderFallbackException instead of being
    /// replaced, and Validate reports that as an unreadable active station.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Compact settings used only so DefinitionsEqual compares two serializations made the same
    /// way.
    /// </summary>
    private static readonly JsonSerializerOptions DefinitionJson = new() { WriteIndented = false };

    private readonly IStationCandidateCompiler _compiler;

    public StationCandidateValidator(IStationCandidateCompiler compiler)
    {
        // Null is refused here, so the compile stage can call _compiler without a check.
        _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
    }

    /// <summary>
    /// Once the request checks pass, the diagnostics list passed to Invalid already holds the Info
    /// entries of every passed stage. A failing result therefore shows how far validation got.
    /// </summary>
    public StationCandidateValidationResult Validate(StationCandidateValidationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var diagnostics = new List<StationCandidateDiagnostic>();
        // Request checks run before any file access, and their failures carry no fingerprint.
        if (string.IsNullOrWhiteSpace(request.StationFilePath))
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Request,
                "station_path_missing",
                "The active Station path is required.");
        }

        if (!StationFileFingerprint.IsValidSha256(request.ExpectedSourceFingerprint))
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Request,
                "fingerprint_invalid",
                "The expected source fingerprint must be a SHA-256 value.");
        }

        // Whitespace-only content is refused along with empty content. Length is in UTF-16 code
        // units.
        if (string.IsNullOrWhiteSpace(request.CandidateContent)
            || request.CandidateContent.Length > MaximumCandidateCharacters)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Request,
                "candidate_size_invalid",
                $"The Station candidate must contain 1 to {MaximumCandidateCharacters:N0} characters.");
        }

        string activePath;
        byte[] activeBytes;
        string activeMarkdown;
        string currentFingerprint;
        try
        {
            // The resolved full path is kept so the final recheck hashes the same file even if the
            // current directory changes.
            activePath = Path.GetFullPath(request.StationFilePath);
            activeBytes = ReadBounded(activePath);
            activeMarkdown = StrictUtf8.GetString(activeBytes);
            // Lowercase hex of the raw bytes. The comparison below ignores case, so an uppercase
            // expected fingerprint still matches.
            currentFingerprint = Convert.ToHexString(SHA256.HashData(activeBytes)).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or DecoderFallbackException
            or ArgumentException
            or NotSupportedException)
        {
            // Only these exception types become active_station_unreadable; any other exception
            // leaves Validate uncaught.
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Fingerprint,
                "active_station_unreadable",
                "The active Station could not be read safely: " + exception.Message);
        }

        // The hash covers raw bytes, so any change at all, even line endings alone, makes the
        // request stale.
        if (!currentFingerprint.Equals(request.ExpectedSourceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Fingerprint,
                "stale_source_fingerprint",
                "The active station.md changed after the candidate request. Start again from the current Station.",
                currentFingerprint);
        }

        diagnostics.Add(Info(
            StationCandidateValidationStage.Fingerprint,
            "source_fingerprint_current",
            "The active station.md matches the bound source fingerprint."));

        ParsedStation activeStation;
        try
        {
            // A parse failure of the active file is reported before any candidate work is done.
            activeStation = StationParser.Parse(activeMarkdown);
        }
        catch (StationFormatException exception)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.ActiveParse,
                "active_station_invalid",
                exception.Message,
                currentFingerprint);
        }

        diagnostics.Add(Info(
            StationCandidateValidationStage.ActiveParse,
            "active_station_parsed",
            "The active station.md parsed successfully."));

        string candidateMarkdown;
        ParsedStation candidateStation;
        try
        {
            // Leading BOM characters are trimmed only to test for the "---json" marker. Content
            // with the marker is taken as complete markdown. Otherwise the untrimmed original
            // content goes, with the active station, to AiStationWorkflow to build the markdown.
            var content = request.CandidateContent.TrimStart('\uFEFF');
            candidateMarkdown = content.StartsWith("---json", StringComparison.Ordinal)
                ? content
                : AiStationWorkflow.BuildUnvalidatedStationMarkdownCandidate(activeStation, request.CandidateContent);
            // Both paths are parsed, so a built candidate faces the same format rules as a
            // complete one.
            candidateStation = StationParser.Parse(candidateMarkdown);
        }
        catch (Exception exception) when (exception is StationFormatException or AiStationWorkflowException)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.CandidateParse,
                "candidate_parse_failed",
                exception.Message,
                currentFingerprint,
                activeStation: activeStation);
        }

        // Hashes the UTF-8 bytes of the exact markdown that was parsed, in the same lowercase hex
        // form as the source fingerprint.
        var candidateSha256 = Convert.ToHexString(SHA256.HashData(StrictUtf8.GetBytes(candidateMarkdown)))
            .ToLowerInvariant();
        diagnostics.Add(Info(
            StationCandidateValidationStage.CandidateParse,
            "candidate_parsed",
            "The candidate parsed successfully."));

        // Both IDs must parse as GUIDs, and they are compared as Guid values. So "ABC…" and
        // "abc…", or braced and plain forms of one GUID, count as equal. An unparsable ID on
        // either side fails.
        if (!Guid.TryParse(activeStation.Definition.StationId, out var activeId)
            || !Guid.TryParse(candidateStation.Definition.StationId, out var candidateId)
            || activeId != candidateId)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Identity,
                "station_identity_changed",
                "The candidate Station ID does not match the active Station.",
                currentFingerprint,
                candidateSha256,
                candidateMarkdown,
                candidateStation.Code,
                activeStation,
                candidateStation);
        }

        diagnostics.Add(Info(
            StationCandidateValidationStage.Identity,
            "station_identity_preserved",
            "The stable Station ID is preserved."));

        // Any serialized difference in the definition, including item order in a list, rejects the
        // candidate, so only the code may differ.
        if (!DefinitionsEqual(activeStation.Definition, candidateStation.Definition))
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Definition,
                "station_definition_changed",
                "This read-only P4 validator accepts code changes only. The candidate frontmatter differs from the active Station; use the later Full Station Candidate workflow for structural or metadata changes.",
                currentFingerprint,
                candidateSha256,
                candidateMarkdown,
                candidateStation.Code,
                activeStation,
                candidateStation);
        }

        diagnostics.Add(Info(
            StationCandidateValidationStage.Definition,
            "station_definition_preserved",
            "Station frontmatter, inputs, outputs, stable IDs and defaults are unchanged."));

        try
        {
            // Candidate code is checked against the active station, which the previous stage
            // proved has an identical definition.
            AiStationWorkflow.ValidateGeneratedCodeAgainstInterface(activeStation, candidateStation.Code);
        }
        catch (AiStationWorkflowException exception)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Interface,
                "interface_validation_failed",
                exception.Message,
                currentFingerprint,
                candidateSha256,
                candidateMarkdown,
                candidateStation.Code,
                activeStation,
                candidateStation);
        }

        diagnostics.Add(Info(
            StationCandidateValidationStage.Interface,
            "interface_validation_passed",
            "The candidate code uses the unchanged declared Station interface."));

        try
        {
            // The compiler signals failure by throwing. Any exception is caught here and its
            // message becomes the diagnostic.
            _compiler.Validate(candidateStation.Code);
        }
        catch (Exception exception)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Compile,
                "candidate_compile_failed",
                exception.Message,
                currentFingerprint,
                candidateSha256,
                candidateMarkdown,
                candidateStation.Code,
                activeStation,
                candidateStation);
        }

        diagnostics.Add(Info(
            StationCandidateValidationStage.Compile,
            "candidate_compile_passed",
            "The candidate code compiled successfully."));

        string recheckedFingerprint;
        try
        {
            // Only IOException and UnauthorizedAccessException are turned into
            // source_recheck_failed.
            recheckedFingerprint = StationFileFingerprint.ComputeSha256(activePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Fingerprint,
                "source_recheck_failed",
                "The active Station could not be rechecked after validation: " + exception.Message,
                currentFingerprint,
                candidateSha256,
                candidateMarkdown,
                candidateStation.Code,
                activeStation,
                candidateStation);
        }

        // On a mismatch, the result carries the rechecked fingerprint rather than the one the run
        // started with.
        if (!recheckedFingerprint.Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return Invalid(
                diagnostics,
                StationCandidateValidationStage.Fingerprint,
                "source_changed_during_validation",
                "The active station.md changed during candidate validation. No candidate may be accepted.",
                recheckedFingerprint,
                candidateSha256,
                candidateMarkdown,
                candidateStation.Code,
                activeStation,
                candidateStation);
        }

        // Success holds the fingerprint from the first read, which the recheck just confirmed.
        return new StationCandidateValidationResult(
            true,
            currentFingerprint,
            candidateSha256,
            candidateMarkdown,
            candidateStation.Code,
            activeStation,
            candidateStation,
            diagnostics);
    }

    /// <summary>
    /// The sharing flags let other processes keep writing or deleting the file while it is read,
    /// which is why the later recheck exists.
    /// </summary>
    private static byte[] ReadBounded(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // For example, a 0-byte or 1,500,001-byte file throws IOException here, and Validate
        // reports it as unreadable.
        if (stream.Length <= 0 || stream.Length > MaximumActiveStationBytes)
        {
            throw new IOException($"Active station.md must contain 1 to {MaximumActiveStationBytes:N0} bytes.");
        }

        // The cap sits far below int.MaxValue, so the checked cast cannot overflow once the length
        // check has passed. ReadExactly fills the whole buffer.
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Both definitions are serialized with the same options and compared ordinally, so equality
    /// means equal JSON text rather than reference or record equality.
    /// </summary>
    private static bool DefinitionsEqual(StationDefinition left, StationDefinition right)
    {
        var leftJson = JsonSerializer.Serialize(left, DefinitionJson);
        var rightJson = JsonSerializer.Serialize(right, DefinitionJson);
        return leftJson.Equals(rightJson, StringComparison.Ordinal);
    }

    private static StationCandidateDiagnostic Info(
        StationCandidateValidationStage stage,
        string code,
        string message)
    {
        return new StationCandidateDiagnostic(
            stage,
            StationCandidateDiagnosticSeverity.Info,
            code,
            message);
    }

    /// <summary>
    /// Appends the single Error entry to the shared list and returns IsValid false. The optional
    /// parameters default to empty strings or null for values not yet computed.
    /// </summary>
    private static StationCandidateValidationResult Invalid(
        List<StationCandidateDiagnostic> diagnostics,
        StationCandidateValidationStage stage,
        string code,
        string message,
        string currentSourceFingerprint = "",
        string candidateSha256 = "",
        string candidateMarkdown = "",
        string candidateCode = "",
        ParsedStation? activeStation = null,
        ParsedStation? candidateStation = null)
    {
        diagnostics.Add(new StationCandidateDiagnostic(
            stage,
            StationCandidateDiagnosticSeverity.Error,
            code,
            message));

        return new StationCandidateValidationResult(
            false,
            currentSourceFingerprint,
            candidateSha256,
            candidateMarkdown,
            candidateCode,
            activeStation,
            candidateStation,
            diagnostics);
    }
}
