/*
 * Blocks the calling thread while it polls a reload receipt file kept beside a station file, until
 * a receipt for the given candidate hash and station id arrives or a bounded timeout passes. Wait
 * checks its arguments, works out the receipt path and then loops: it reads a proof through
 * StationReloadReceiptStore, returns once a matching receipt is no longer pending, reports an
 * unknown receipt header version, and sleeps. FromProof turns a found proof into a
 * HermesStationReloadResult with guidance text chosen by status. No state is kept between calls.
 */
using System.Diagnostics;

namespace DaltaLor.Core;

/// <summary>Bounded foreground wait for the candidate-specific record written by the active host.</summary>
public static class StationReloadProofWaiter
{
    /// <summary>
    /// Ten seconds, inside the 30-second cap that Wait enforces on its timeout argument.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used when pollInterval is null, giving ten reads per second at most.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Reads one file per poll; it never compiles or copies the station file.
    /// </summary>
    public static HermesStationReloadResult Wait(
        string stationFilePath,
        string stationId,
        string candidateSha256,
        string fallbackRelativePath,
        TimeSpan timeout,
        TimeSpan? pollInterval = null)
    {
        // All four strings must be non-blank, and the candidate must also pass IsValidSha256,
        // before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(stationFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackRelativePath);
        if (!StationFileFingerprint.IsValidSha256(candidateSha256))
            throw new ArgumentException("Candidate SHA-256 is invalid.", nameof(candidateSha256));
        // A zero timeout is allowed and still gives one full pass, because elapsed time is only
        // checked after the read.
        if (timeout < TimeSpan.Zero || timeout > TimeSpan.FromSeconds(30))
            throw new ArgumentOutOfRangeException(nameof(timeout), "Receipt timeout must be between 0 and 30 seconds.");
        var poll = pollInterval ?? DefaultPollInterval;
        // Zero or negative intervals are rejected, since a zero sleep would make the loop spin.
        if (poll <= TimeSpan.Zero || poll > TimeSpan.FromSeconds(1))
            throw new ArgumentOutOfRangeException(nameof(pollInterval), "Poll interval must be between 1 ms and 1 second.");

        // Relative paths are resolved against the process's current directory.
        var full = Path.GetFullPath(stationFilePath);
        // A root path has no parent directory, so GetDirectoryName returns null and the call
        // throws.
        var dir = Path.GetDirectoryName(full) ??
            throw new ArgumentException("Station file has no parent directory.", nameof(stationFilePath));
        // For /w/s/station.md this gives /w/s/assist/reload/latest.md.
        var latest = Path.Combine(dir, "assist", "reload", "latest.md");
        // Lowercased so that the mismatch and timeout results report a normalized hash; the proof
        // comparisons below ignore case anyway.
        var candidate = candidateSha256.ToLowerInvariant();
        var started = Stopwatch.StartNew();
        while (true)
        {
            // An unreadable receipt is ignored: it can be mid-write. The candidate and station
            // must both match so an older receipt is never returned for this candidate.
            if (StationReloadReceiptStore.TryReadProof(latest, out var proof) &&
                proof is not null &&
                proof.CandidateSha256.Equals(candidate, StringComparison.OrdinalIgnoreCase) &&
                proof.StationId.Equals(stationId, StringComparison.OrdinalIgnoreCase))
            {
                // A matching PendingExecution receipt keeps the wait going, and at the deadline
                // that pending proof is returned instead of a timeout result.
                if (proof.Status != StationReloadReceiptStatus.PendingExecution || started.Elapsed >= timeout)
                    return FromProof(proof) with { WaitMilliseconds = started.Elapsed.TotalMilliseconds };
            }
            // The header is checked on every pass, even when no proof could be read, so an
            // unsupported format ends the wait at once rather than at the timeout.
            if (File.Exists(latest))
            {
                try
                {
                    using var reader = File.OpenText(latest);
                    // An empty file gives an empty first line, which lacks the prefix and is
                    // ignored.
                    var firstLine = reader.ReadLine() ?? "";
                    // A header such as the prefix followed by v3 returns ProtocolMismatch; a line
                    // without the prefix at all is not treated as a receipt, and polling goes on.
                    if (firstLine.StartsWith("<!-- daltalor-generated: station-reload-receipt/", StringComparison.Ordinal) &&
                        firstLine != "<!-- daltalor-generated: station-reload-receipt/v2 -->" &&
                        firstLine != "<!-- daltalor-generated: station-reload-receipt/v1 -->")
                    {
                        return new HermesStationReloadResult(
                            false,
                            "ProtocolMismatch",
                            stationId,
                            fallbackRelativePath,
                            candidate,
                            null, null, null, null,
                            "HOST_BRIDGE_VERSION_MISMATCH: Reload receipt format is unsupported by this DaltaLor file service.",
                            "Stop writes. Update plugin and file service together; do not ask for repeated Reload clicks.",
                            started.Elapsed.TotalMilliseconds,
                            "HOST_BRIDGE_VERSION_MISMATCH",
                            "",
                            "");
                    }
                }
                catch (IOException)
                {
                    // The receipt can be briefly locked while it is being replaced.
                }
            }
            // With timeout 1 s, poll 300 ms and 950 ms elapsed, the next line computes 50 ms
            // remaining, so the last sleep never overshoots the deadline by more than one pass.
            if (started.Elapsed >= timeout) break;
            var remaining = timeout - started.Elapsed;
            Thread.Sleep(remaining < poll ? remaining : poll);
        }
        // The fallback path has its backslashes turned into forward slashes here, so a\b is
        // reported as a/b.
        return new HermesStationReloadResult(
            false,
            "ReceiptTimeout",
            stationId,
            fallbackRelativePath.Replace('\\', '/'),
            candidate,
            null, null, null, null,
            $"No reload receipt matching candidate {candidate} arrived within {timeout.TotalSeconds:0.#} seconds.",
            "Do not claim success or rewrite unchanged code. Read this Station's latest receipt once for a late result; distinguish a host/version problem from a compiled candidate waiting for Review & Reload.",
            started.Elapsed.TotalMilliseconds,
            "RELOAD_RECEIPT_NOT_MATCHED",
            "",
            "");
    }

    /// <summary>
    /// Success is true whenever a receipt was found, whatever its status, and WaitMilliseconds is
    /// left at 0 for Wait to overwrite.
    /// </summary>
    private static HermesStationReloadResult FromProof(StationReloadReceiptProof proof)
    {
        // Statuses not listed here get the default manual-reload message.
        var next = proof.Status switch
        {
            StationReloadReceiptStatus.Activated => "Technical gates passed. Ask the human whether the visible geometry is correct.",
            StationReloadReceiptStatus.Rejected => "For capsule-based edits the submitted capsule is consumed: read canonical station.md ONCE with the SAME exact stationEditTask for a fresh source SHA/capsule, then submit one complete corrected stationCandidate. File-only agents use STATION_EDIT_WORKFLOW.md. Repair only the exact diagnostic; use at most two automatic repair writes after the initial attempt, never new task/IDs to reset the limit. ActiveSourceSha256 is running Last-Good code, not necessarily the file candidate.",
            StationReloadReceiptStatus.RolledBack => "Previous source and wires restored. Repair only this diagnostic within the existing task and remaining repair budget.",
            StationReloadReceiptStatus.RuntimeError or StationReloadReceiptStatus.OutcomeUnknown => "Stop; restoration is unverified. Preserve evidence and do not retry.",
            StationReloadReceiptStatus.PendingExecution => "Wait for the complete first-solution receipt; do not repeat Reload or submit another candidate.",
            StationReloadReceiptStatus.StructuralReviewRequired => "Compiled, not yet active: review the listed connector changes and choose Review & Reload station.md once. Do not rewrite valid code.",
            _ => "Report the watcher warning and ask for one explicit manual Reload.",
        };
        // In the second-to-last field, RuntimeError and OutcomeUnknown report an empty hash.
        // Otherwise it is the candidate hash if the reload activated, else LoadedSha256, which is
        // the code still running.
        return new HermesStationReloadResult(
            true,
            proof.Status.ToString(),
            proof.StationId,
            proof.StationFilePath,
            proof.CandidateSha256,
            proof.ParserPassed,
            proof.InterfacePassed,
            proof.CompilerPassed,
            proof.ReloadActivated,
            proof.Diagnostic,
            next,
            0,
            proof.Status.ToString(),
            proof.Status == StationReloadReceiptStatus.RuntimeError || proof.Status == StationReloadReceiptStatus.OutcomeUnknown
                ? ""
                : proof.ReloadActivated ? proof.CandidateSha256 : proof.LoadedSha256,
            proof.OutputSummary);
    }
}
