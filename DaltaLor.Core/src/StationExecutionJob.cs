/*
 * Models one station execution as an immutable record serialized with camelCase JSON names. Create
 * validates the ids, the fingerprints and the execution profile, then builds a queued job. Each
 * transition checks the current state string and returns a copy made with "with". The paths run
 * queued to running, then to succeeded, failed or timed_out, and cancelled is reachable from
 * queued or running. AcceptResult applies only to a succeeded job and compares the stored
 * fingerprints with current ones, so a result computed from outdated inputs is rejected. Clocks
 * and the id factory can be passed in, with UtcNow and Guid.NewGuid as defaults.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed record StationExecutionJob
{
    [JsonPropertyName("jobId")]
    public required string JobId { get; init; }

    [JsonPropertyName("projectId")]
    public required string ProjectId { get; init; }

    [JsonPropertyName("instanceId")]
    public required string InstanceId { get; init; }

    [JsonPropertyName("stationContentSha256")]
    public required string StationContentSha256 { get; init; }

    [JsonPropertyName("inputFingerprintSha256")]
    public required string InputFingerprintSha256 { get; init; }

    /// <summary>
    /// Stays null until Succeed sets it.
    /// </summary>
    [JsonPropertyName("outputFingerprintSha256")]
    public string? OutputFingerprintSha256 { get; init; }

    /// <summary>
    /// These three defaults apply only when the JSON omits them; Create always copies them from the
    /// profile.
    /// </summary>
    [JsonPropertyName("scheduling")]
    public string Scheduling { get; init; } = "sync";

    [JsonPropertyName("target")]
    public string Target { get; init; } = "current_rhino";

    [JsonPropertyName("timeoutSeconds")]
    public int TimeoutSeconds { get; init; } = 120;

    /// <summary>
    /// One of queued, running, succeeded, failed, cancelled or timed_out; RequireState compares it
    /// ordinally, so case matters.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; init; } = "queued";

    /// <summary>
    /// Stays within 0 to 1 and never decreases while running; Succeed forces it to 1.
    /// </summary>
    [JsonPropertyName("progress")]
    public double Progress { get; init; }

    [JsonPropertyName("createdAtUtc")]
    public required string CreatedAtUtc { get; init; }

    [JsonPropertyName("startedAtUtc")]
    public string? StartedAtUtc { get; init; }

    [JsonPropertyName("completedAtUtc")]
    public string? CompletedAtUtc { get; init; }

    /// <summary>
    /// Only AcceptResult sets this to true.
    /// </summary>
    [JsonPropertyName("resultAccepted")]
    public bool ResultAccepted { get; init; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; init; }

    public static StationExecutionJob Create(
        string projectId,
        string instanceId,
        string stationContentSha256,
        string inputFingerprintSha256,
        StationExecutionProfile profile,
        Func<DateTimeOffset>? clock = null,
        Func<Guid>? idFactory = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ValidateGuid(projectId, nameof(projectId));
        ValidateGuid(instanceId, nameof(instanceId));
        ValidateFingerprint(stationContentSha256, nameof(stationContentSha256));
        ValidateFingerprint(inputFingerprintSha256, nameof(inputFingerprintSha256));

        // The profile is converted to settings and validated; any reported error rejects it with a
        // transition exception, not an argument exception.
        if (ExecutionContract.Validate(null, ExecutionContract.ToSettings(profile), "execution").Count > 0)
        {
            throw new ExecutionJobTransitionException("The execution profile is invalid.");
        }

        clock ??= static () => DateTimeOffset.UtcNow;
        idFactory ??= Guid.NewGuid;
        return new StationExecutionJob
        {
            JobId = idFactory().ToString("D"),
            ProjectId = projectId,
            InstanceId = instanceId,
            StationContentSha256 = stationContentSha256.ToLowerInvariant(),
            InputFingerprintSha256 = inputFingerprintSha256.ToLowerInvariant(),
            Scheduling = profile.Scheduling,
            Target = profile.Target,
            TimeoutSeconds = profile.TimeoutSeconds,
            CreatedAtUtc = FormatTimestamp(clock())
        };
    }

    public StationExecutionJob Start(Func<DateTimeOffset>? clock = null)
    {
        RequireState("queued", "start");
        clock ??= static () => DateTimeOffset.UtcNow;
        return this with { State = "running", StartedAtUtc = FormatTimestamp(clock()) };
    }

    public StationExecutionJob ReportProgress(double progress)
    {
        RequireState("running", "report progress for");
        // Rejects NaN, infinities and values outside [0, 1]; an equal value is allowed, but 0.4
        // after 0.5 throws.
        if (!double.IsFinite(progress) || progress is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(progress), "Progress must be between 0 and 1.");
        }

        if (progress < Progress)
        {
            throw new ExecutionJobTransitionException("Execution progress must not move backwards.");
        }

        return this with { Progress = progress };
    }

    public StationExecutionJob Succeed(string outputFingerprintSha256, Func<DateTimeOffset>? clock = null)
    {
        RequireState("running", "complete");
        ValidateFingerprint(outputFingerprintSha256, nameof(outputFingerprintSha256));
        clock ??= static () => DateTimeOffset.UtcNow;
        return this with
        {
            State = "succeeded",
            Progress = 1,
            OutputFingerprintSha256 = outputFingerprintSha256.ToLowerInvariant(),
            CompletedAtUtc = FormatTimestamp(clock())
        };
    }

    public StationExecutionJob Fail(string errorMessage, Func<DateTimeOffset>? clock = null)
    {
        RequireState("running", "fail");
        // Null or whitespace-only messages throw; the stored text is trimmed, and Progress keeps
        // its last reported value.
        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);
        clock ??= static () => DateTimeOffset.UtcNow;
        return this with
        {
            State = "failed",
            ErrorMessage = errorMessage.Trim(),
            CompletedAtUtc = FormatTimestamp(clock())
        };
    }

    public StationExecutionJob Cancel(Func<DateTimeOffset>? clock = null)
    {
        // Cancelling a queued job leaves StartedAtUtc null; terminal states cannot be cancelled.
        if (State is not ("queued" or "running"))
        {
            throw InvalidTransition("cancel");
        }

        clock ??= static () => DateTimeOffset.UtcNow;
        return this with { State = "cancelled", CompletedAtUtc = FormatTimestamp(clock()) };
    }

    public StationExecutionJob TimeOut(Func<DateTimeOffset>? clock = null)
    {
        // No elapsed time is measured here; the caller decides when the timeout has passed.
        RequireState("running", "time out");
        clock ??= static () => DateTimeOffset.UtcNow;
        return this with
        {
            State = "timed_out",
            ErrorMessage = $"Execution exceeded the configured timeout of {TimeoutSeconds} seconds.",
            CompletedAtUtc = FormatTimestamp(clock())
        };
    }

    public StationExecutionJob AcceptResult(
        string currentStationContentSha256,
        string currentInputFingerprintSha256)
    {
        RequireState("succeeded", "accept the result of");
        ValidateFingerprint(currentStationContentSha256, nameof(currentStationContentSha256));
        ValidateFingerprint(currentInputFingerprintSha256, nameof(currentInputFingerprintSha256));

        // Both hashes must match, ignoring case, so uppercase current values still match the
        // lowercase stored ones. On a mismatch the exception leaves this job unchanged and
        // ResultAccepted false.
        if (!StationContentSha256.Equals(currentStationContentSha256, StringComparison.OrdinalIgnoreCase) ||
            !InputFingerprintSha256.Equals(currentInputFingerprintSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new StaleExecutionResultException(
                "The station definition or its inputs changed while the job was running; the result was not accepted.");
        }

        return this with { ResultAccepted = true };
    }

    private void RequireState(string requiredState, string action)
    {
        if (!State.Equals(requiredState, StringComparison.Ordinal))
        {
            throw InvalidTransition(action);
        }
    }

    /// <summary>
    /// The message names the job id, the attempted action and the current state.
    /// </summary>
    private ExecutionJobTransitionException InvalidTransition(string action) =>
        new($"Cannot {action} execution job '{JobId}' while it is '{State}'.");

    private static void ValidateGuid(string value, string parameterName)
    {
        // Any format Guid.TryParse accepts passes, and Create stores the value as given without
        // normalizing it.
        if (!Guid.TryParse(value, out _))
        {
            throw new ArgumentException("Value must be a GUID.", parameterName);
        }
    }

    private static void ValidateFingerprint(string value, string parameterName)
    {
        if (!StationFileFingerprint.IsValidSha256(value))
        {
            throw new ArgumentException("Value must be a SHA-256 hex string.", parameterName);
        }
    }

    /// <summary>
    /// Converts to UTC before round-trip "O" formatting, so stored timestamps carry a +00:00
    /// offset.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset timestamp) => timestamp.ToUniversalTime().ToString("O");
}

/// <summary>
/// Thrown for a transition the current state does not allow, for backward progress, and by Create
/// for an invalid profile.
/// </summary>
public sealed class ExecutionJobTransitionException : Exception
{
    public ExecutionJobTransitionException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown by AcceptResult when the station content or input fingerprint no longer matches the job.
/// </summary>
public sealed class StaleExecutionResultException : Exception
{
    public StaleExecutionResultException(string message)
        : base(message)
    {
    }
}
