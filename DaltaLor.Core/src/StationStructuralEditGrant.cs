/*
 * Stores one pending confirmation grant per Station as a JSON file under the workspace's
 * .hermes-secure directory, and lets later repair runs spend that grant. CreatePending validates
 * its inputs and writes the grant. TryAcquire walks up from the Station file to find the workspace
 * root, then checks the schema, expiry, remaining attempts, path, id, active source hash and
 * definition hash. On success it writes the grant back with one fewer attempt. CompleteSuccess
 * moves the pending file into a consumed folder, and CancelPending deletes it only when the grant
 * id matches; all four methods touch the pending file only while holding the shared Gate lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>Full confirmation supplied out of band for a structural Station candidate.</summary>
public sealed record StationStructuralEditGrant(
    string Schema,
    string GrantId,
    string StationId,
    string StationFilePath,
    string SourceSha256,
    string DefinitionSha256,
    string InitialCandidateSha256,
    FullStationConfirmationKind ConfirmationKind,
    string HumanConfirmationExcerpt,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    int RemainingAttempts,
    string LastAttemptCandidateSha256);

/// <summary>
/// Result of TryAcquire: Grant is null for Missing and Invalid; otherwise it is the grant as read,
/// or for Acquired the rewritten grant with one fewer attempt.
/// </summary>
public sealed record StationStructuralEditGrantAcquireResult(
    StationStructuralEditGrantAcquireState State,
    StationStructuralEditGrant? Grant,
    string Message)
{
    /// <summary>
    /// Both conditions are required, so once this is true callers can use Grant without a null
    /// check.
    /// </summary>
    public bool IsAcquired => State == StationStructuralEditGrantAcquireState.Acquired && Grant is not null;
}

/// <summary>
/// Protected, short-lived store for structural Station edit grants.
/// </summary>
public static class StationStructuralEditGrantStore
{
    /// <summary>
    /// Stamped into every new grant and compared ordinally on read; a file carrying any other
    /// schema string makes TryAcquire return Invalid.
    /// </summary>
    public const string CurrentSchema = "daltalor-station-structural-edit-grant/v1";
    /// <summary>
    /// Doubles as the ceiling: CreatePending rejects any lifetime above 30 minutes, even an
    /// explicit one.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// CreatePending accepts only 1 to 5 attempts.
    /// </summary>
    public const int DefaultMaximumAttempts = 3;

    /// <summary>
    /// With case-sensitive matching, JSON properties bind only when their names match the record's
    /// property names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// Serializes reads, rewrites, moves and deletes of pending files between threads of this
    /// process; a C# lock does not coordinate separate processes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Builds a grant from the active Station's id, the full file path and the active source hash,
    /// plus the hash of the candidate's definition, and writes it over any earlier pending grant
    /// for the same Station id.
    /// </summary>
    public static StationStructuralEditGrant CreatePending(
        string approvedWorkspaceRoot,
        string stationFilePath,
        string activeSourceSha256,
        string initialCandidateSha256,
        ParsedStation active,
        ParsedStation candidate,
        FullStationConfirmationKind confirmationKind,
        string humanConfirmationExcerpt,
        int maximumAttempts = DefaultMaximumAttempts,
        TimeSpan? lifetime = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(approvedWorkspaceRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationFilePath);
        if (!StationFileFingerprint.IsValidSha256(activeSourceSha256) ||
            !StationFileFingerprint.IsValidSha256(initialCandidateSha256))
        {
            throw new ArgumentException("Structural grant source and candidate fingerprints must be SHA-256 values.");
        }
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(candidate);
        // None is rejected because a grant must record which kind of confirmation the human gave.
        if (confirmationKind == FullStationConfirmationKind.None)
        {
            throw new ArgumentException("A structural grant requires Standard or Destructive confirmation.");
        }
        // The length is checked before Trim, so surrounding whitespace counts toward the 500
        // characters, but the stored excerpt is trimmed.
        if (string.IsNullOrWhiteSpace(humanConfirmationExcerpt) ||
            humanConfirmationExcerpt.Length > 500)
        {
            throw new ArgumentException(
                "The structural confirmation excerpt must contain 1 to 500 characters.",
                nameof(humanConfirmationExcerpt));
        }

        if (maximumAttempts is < 1 or > 5)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAttempts));
        }

        var grantLifetime = lifetime ?? DefaultLifetime;
        // A null lifetime means 30 minutes; zero, negative or longer values throw, so an argument
        // of 45 minutes is refused.
        if (grantLifetime <= TimeSpan.Zero || grantLifetime > TimeSpan.FromMinutes(30))
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }

        var root = Path.GetFullPath(approvedWorkspaceRoot);
        var stationPath = Path.GetFullPath(stationFilePath);
        // Both paths are already absolute, so relative segments such as .. cannot slip the Station
        // outside the root.
        RequireDescendant(root, stationPath);
        var now = DateTimeOffset.UtcNow;
        // GrantId uses the "N" format, which gives 32 hex digits with no hyphens;
        // LastAttemptCandidateSha256 stays empty until the first acquisition.
        var grant = new StationStructuralEditGrant(
            CurrentSchema,
            Guid.NewGuid().ToString("N"),
            active.Definition.StationId,
            stationPath,
            activeSourceSha256.ToLowerInvariant(),
            ComputeDefinitionSha256(candidate.Definition),
            initialCandidateSha256.ToLowerInvariant(),
            confirmationKind,
            humanConfirmationExcerpt.Trim(),
            now,
            now.Add(grantLifetime),
            maximumAttempts,
            string.Empty);

        lock (Gate)
        {
            var path = PendingPath(root, grant.StationId);
            // Creates the pending directory on first use; the path is built by PendingPath, so it
            // always has a parent.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            WriteAtomically(path, JsonSerializer.Serialize(grant, JsonOptions));
        }

        return grant;
    }

    /// <summary>
    /// Every outcome except Acquired leaves the file untouched; Acquired rewrites it with the
    /// attempt count lowered by one.
    /// </summary>
    public static StationStructuralEditGrantAcquireResult TryAcquire(
        string stationFilePath,
        string activeSourceSha256,
        ParsedStation candidate,
        string candidateSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(activeSourceSha256);
        ArgumentNullException.ThrowIfNull(candidate);

        var fullStationPath = Path.GetFullPath(stationFilePath);
        // The nearest ancestor holding .hermes-secure wins, so a grant is found only if
        // CreatePending was given that same directory as its root.
        var workspaceRoot = FindApprovedWorkspaceRoot(fullStationPath);
        if (workspaceRoot is null)
        {
            return new(StationStructuralEditGrantAcquireState.Missing, null,
                "No protected structural confirmation root exists above this Station.");
        }

        // The file is chosen by the candidate's StationId, so a candidate that changes the id
        // looks up a different pending file.
        var path = PendingPath(workspaceRoot, candidate.Definition.StationId);
        lock (Gate)
        {
            if (!File.Exists(path))
            {
                return new(StationStructuralEditGrantAcquireState.Missing, null,
                    "No pending structural confirmation exists for this Station.");
            }

            StationStructuralEditGrant? grant;
            try
            {
                var json = File.ReadAllText(path);
                grant = JsonSerializer.Deserialize<StationStructuralEditGrant>(json, JsonOptions)
                    ?? throw new JsonException("The structural grant is empty.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return Invalid("The protected structural confirmation is invalid: " + exception.Message);
            }

            if (!grant.Schema.Equals(CurrentSchema, StringComparison.Ordinal))
            {
                return Invalid("The protected structural confirmation schema is unsupported.");
            }
            // Expiry is checked before attempts, so an expired grant with attempts left reports
            // Expired rather than Exhausted.
            if (grant.ExpiresUtc <= DateTimeOffset.UtcNow)
            {
                return State(StationStructuralEditGrantAcquireState.Expired, grant,
                    "The protected structural confirmation expired.");
            }
            if (grant.RemainingAttempts <= 0)
            {
                return State(StationStructuralEditGrantAcquireState.Exhausted, grant,
                    "The protected structural confirmation exhausted its repair attempts.");
            }

            // All four checks ignore case, including the path comparison.
            if (!Path.GetFullPath(grant.StationFilePath).Equals(fullStationPath, StringComparison.OrdinalIgnoreCase)
                || !grant.StationId.Equals(candidate.Definition.StationId, StringComparison.OrdinalIgnoreCase)
                || !grant.SourceSha256.Equals(activeSourceSha256, StringComparison.OrdinalIgnoreCase)
                || !grant.DefinitionSha256.Equals(ComputeDefinitionSha256(candidate.Definition), StringComparison.OrdinalIgnoreCase))
            {
                // When several checks fail, the source mismatch is reported first, then the
                // definition mismatch, and only then id or path.
                var detail = !grant.SourceSha256.Equals(activeSourceSha256, StringComparison.OrdinalIgnoreCase)
                    ? "ACTIVE_SOURCE_MISMATCH: confirmation refers to a different running Last-Good Station; refresh the active snapshot, not only the candidate file."
                    : !grant.DefinitionSha256.Equals(ComputeDefinitionSha256(candidate.Definition), StringComparison.OrdinalIgnoreCase)
                        ? "CONNECTOR_DEFINITION_MISMATCH: confirmation does not cover these exact connectors."
                        : "STATION_ID_OR_PATH_MISMATCH: confirmation belongs to another Station or path.";
                return State(StationStructuralEditGrantAcquireState.Mismatch, grant, detail);
            }

            // For a grant created with 3 attempts, the first acquisition stores 2 and the third
            // stores 0; a fourth call then returns Exhausted.
            var consumedAttempt = grant with
            {
                RemainingAttempts = grant.RemainingAttempts - 1,
                LastAttemptCandidateSha256 = candidateSha256.ToLowerInvariant()
            };
            WriteAtomically(path, JsonSerializer.Serialize(consumedAttempt, JsonOptions));
            return State(StationStructuralEditGrantAcquireState.Acquired, consumedAttempt,
                $"Protected structural confirmation acquired; {consumedAttempt.RemainingAttempts} repair attempt(s) remain.");
        }
    }

    /// <summary>
    /// Does nothing when no .hermes-secure root is found above the Station or no pending file
    /// exists; otherwise it moves the file into consumed, so later TryAcquire calls report Missing.
    /// </summary>
    public static void CompleteSuccess(string stationFilePath, StationStructuralEditGrant grant)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationFilePath);
        ArgumentNullException.ThrowIfNull(grant);
        var workspaceRoot = FindApprovedWorkspaceRoot(Path.GetFullPath(stationFilePath));
        if (workspaceRoot is null)
        {
            return;
        }

        lock (Gate)
        {
            var pendingPath = PendingPath(workspaceRoot, grant.StationId);
            if (!File.Exists(pendingPath))
            {
                return;
            }

            var consumedDirectory = Path.Combine(workspaceRoot, ".hermes-secure", "structural-confirmations", "consumed");
            Directory.CreateDirectory(consumedDirectory);
            // The name is a UTC timestamp with milliseconds plus the GrantId; because the move
            // below does not overwrite, an existing file with the same name makes it throw.
            var archivedPath = Path.Combine(
                consumedDirectory,
                $"{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}_{grant.GrantId}.json");
            File.Move(pendingPath, archivedPath, false);
        }
    }

    public static void CancelPending(string approvedWorkspaceRoot, string stationId, string grantId)
    {
        var root = Path.GetFullPath(approvedWorkspaceRoot);
        lock (Gate)
        {
            var path = PendingPath(root, stationId);
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                var grant = JsonSerializer.Deserialize<StationStructuralEditGrant>(File.ReadAllText(path), JsonOptions);
                // The id is compared ordinally, and a file that deserializes to null is kept.
                if (grant?.GrantId.Equals(grantId, StringComparison.Ordinal) == true)
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // A pending grant that cannot be attributed is not silently deleted by a mismatched caller.
            }
        }
    }

    /// <summary>Durable identity of connector opportunities across candidate repairs.</summary>
    public static string ComputeDefinitionSha256(StationDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Default serializer options are used, so any change to a serialized property value
        // changes the hash, which is 64 lowercase hex digits.
        var canonical = JsonSerializer.Serialize(definition);
        var bytes = Encoding.UTF8.GetBytes(canonical);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static string? FindApprovedWorkspaceRoot(string stationFilePath)
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(stationFilePath) ?? throw new ArgumentException("Station path has no parent directory."));
        // The search starts at the Station file's own directory and examines at most 24
        // directories, counting that one, before giving up with null.
        for (var depth = 0; directory is not null && depth < 24; depth++, directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, ".hermes-secure")))
            {
                return directory.FullName;
            }
        }
        return null;
    }

    /// <summary>
    /// For example, Station id Pump-A maps to
    /// root/.hermes-secure/structural-confirmations/pending/pump-a.json, so ids that differ only by
    /// case share one file.
    /// </summary>
    private static string PendingPath(string workspaceRoot, string stationId) =>
        Path.Combine(workspaceRoot, ".hermes-secure", "structural-confirmations", "pending", stationId.ToLowerInvariant() + ".json");

    private static void RequireDescendant(string root, string path)
    {
        // Adding a separator stops prefix collisions: a root of C:\ws becomes C:\ws\, so
        // C:\ws2\a.json is rejected while C:\ws\a.json passes.
        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The Station path is outside the approved workspace.");
        }
    }

    private static void WriteAtomically(string path, string content)
    {
        // The temporary file sits beside the target, and the GUID suffix keeps concurrent writers
        // from sharing one temporary name.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes only
            // what a failed write or move left behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Invalid results carry no grant because the file could not be read or its schema is
    /// unsupported.
    /// </summary>
    private static StationStructuralEditGrantAcquireResult Invalid(string message) =>
        new(StationStructuralEditGrantAcquireState.Invalid, null, message);

    /// <summary>
    /// Used for outcomes where the grant was read, so callers can inspect it even when acquisition
    /// failed.
    /// </summary>
    private static StationStructuralEditGrantAcquireResult State(
        StationStructuralEditGrantAcquireState state,
        StationStructuralEditGrant grant,
        string message) => new(state, grant, message);
}
