/*
 * Defines the execution contract for a station: two independent string vocabularies for where code
 * runs and whether the caller waits, a JSON settings object with defaults, and a resolved profile.
 * ExecutionContract.Resolve builds the profile from explicit settings or, when none are stored,
 * from a legacy single-string mode. Validate reports problems as text instead of throwing.
 * ExecutionContract matches values only after Normalize trims and lowercases them.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>Scheduling dimension orthogonal to where the code runs.</summary>
public static class ExecutionScheduling
{
    public const string Sync = "sync";
    public const string Async = "async";
    /// <summary>
    /// Allowed normalized values; Validate accepts a scheduling only if it appears here.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Sync, Async];
}

/// <summary>Execution target-and-isolation dimension of the assistant execution contract.</summary>
public static class ExecutionTarget
{
    public const string CurrentRhino = "current_rhino";
    public const string LocalWorker = "local_worker";
    public const string LocalCompute = "local_compute";
    public const string RemoteCompute = "remote_compute";
    public static IReadOnlyList<string> All { get; } = [CurrentRhino, LocalWorker, LocalCompute, RemoteCompute];
}

/// <summary>
/// Persisted form. A property missing from the JSON keeps its default, giving sync, current_rhino
/// and 120 seconds.
/// </summary>
public sealed class StationExecutionSettings
{
    [JsonPropertyName("scheduling")]
    public string Scheduling { get; init; } = ExecutionScheduling.Sync;

    [JsonPropertyName("target")]
    public string Target { get; init; } = ExecutionTarget.CurrentRhino;

    [JsonPropertyName("timeoutSeconds")]
    public int TimeoutSeconds { get; init; } = 120;
}

/// <summary>
/// Resolved result; MigratedFromLegacy is true only when the profile came from the legacy
/// executionMode string.
/// </summary>
public sealed record StationExecutionProfile(
    string Scheduling,
    string Target,
    int TimeoutSeconds,
    bool MigratedFromLegacy)
{
    /// <summary>
    /// Compares ordinally against the lowercase constants, which matches the normalized values
    /// Resolve produces.
    /// </summary>
    public bool RunsInCurrentRhinoSynchronously =>
        Scheduling.Equals(ExecutionScheduling.Sync, StringComparison.Ordinal) &&
        Target.Equals(ExecutionTarget.CurrentRhino, StringComparison.Ordinal);

    public string DisplayName => ExecutionContract.GetSchedulingLabel(Scheduling) + " | " +
                                 ExecutionContract.GetTargetLabel(Target);

    public string CompactDisplayName => (Scheduling.Equals(ExecutionScheduling.Sync, StringComparison.Ordinal)
                                             ? "Sync" : "Async") + " @ " + ExecutionContract.GetTargetLabel(Target);
}

public static class ExecutionContract
{
    public const int MinimumTimeoutSeconds = 1;
    public const int MaximumTimeoutSeconds = 86_400;

    /// <summary>
    /// Explicit settings take precedence, and the legacy mode is then ignored; their values are
    /// normalized but not checked here, which is Validate's job. Without settings, the legacy mode
    /// is normalized and mapped: " Compute_Async " becomes async on local_compute with 120 seconds
    /// and MigratedFromLegacy true. Null or any unmapped value throws ExecutionContractException.
    /// </summary>
    public static StationExecutionProfile Resolve(string legacyExecutionMode, StationExecutionSettings? settings)
    {
        if (settings is not null)
        {
            return new StationExecutionProfile(
                Normalize(settings.Scheduling),
                Normalize(settings.Target),
                settings.TimeoutSeconds,
                false);
        }

        return Normalize(legacyExecutionMode) switch
        {
            "local_sync" => new StationExecutionProfile(
                ExecutionScheduling.Sync, ExecutionTarget.CurrentRhino,
                120, true),
            "local_async" => new StationExecutionProfile(
                ExecutionScheduling.Async, ExecutionTarget.LocalWorker,
                120, true),
            "compute_sync" => new StationExecutionProfile(
                ExecutionScheduling.Sync, ExecutionTarget.LocalCompute,
                120, true),
            "compute_async" => new StationExecutionProfile(
                ExecutionScheduling.Async, ExecutionTarget.LocalCompute,
                120, true),
            _ => throw new ExecutionContractException("Unknown legacy executionMode '" +
                                                       legacyExecutionMode + "'.")
        };
    }

    /// <summary>
    /// Collects problems rather than stopping at the first. Without settings it reuses Resolve and
    /// turns its exception into a single message. With settings the legacy mode is ignored and
    /// scheduling, target and timeout are each checked, so up to three errors come back, prefixed
    /// by fieldName, as in execution.timeoutSeconds.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        string legacyExecutionMode,
        StationExecutionSettings? settings,
        string fieldName = "execution")
    {
        var errors = new List<string>();
        if (settings is null)
        {
            try { Resolve(legacyExecutionMode, null); }
            catch (ExecutionContractException error) { errors.Add(error.Message); }
            return errors;
        }

        var scheduling = Normalize(settings.Scheduling);
        var target = Normalize(settings.Target);
        if (!ExecutionScheduling.All.Contains(scheduling, StringComparer.Ordinal))
            errors.Add(fieldName + ".scheduling '" + settings.Scheduling +
                       "' is invalid; expected sync or async.");
        if (!ExecutionTarget.All.Contains(target, StringComparer.Ordinal))
            errors.Add(fieldName + ".target '" + settings.Target +
                       "' is invalid; expected current_rhino, local_worker, local_compute or remote_compute.");
        // Bounds are inclusive: 1 and 86400 (one day) pass, while 0 and 86401 fail.
        if (settings.TimeoutSeconds is < MinimumTimeoutSeconds or > MaximumTimeoutSeconds)
            errors.Add($"{fieldName}.timeoutSeconds must be between {MinimumTimeoutSeconds} and {MaximumTimeoutSeconds}.");
        return errors;
    }

    /// <summary>
    /// MigratedFromLegacy is dropped, so a migrated profile comes back as explicit settings.
    /// </summary>
    public static StationExecutionSettings ToSettings(StationExecutionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return new StationExecutionSettings
        {
            Scheduling = Normalize(profile.Scheduling),
            Target = Normalize(profile.Target),
            TimeoutSeconds = profile.TimeoutSeconds
        };
    }

    /// <summary>
    /// Unknown values are returned exactly as given, untrimmed, so labelling never throws.
    /// </summary>
    public static string GetSchedulingLabel(string scheduling) =>
        Normalize(scheduling) switch { "sync" => "Synchronous", "async" => "Asynchronous", _ => scheduling };

    public static string GetTargetLabel(string target) =>
        Normalize(target) switch
        {
            "current_rhino" => "Current Rhino",
            "local_worker" => "Local Rhino worker",
            "local_compute" => "Local Rhino Compute",
            "remote_compute" => "Remote Rhino Compute",
            _ => target
        };

    /// <summary>
    /// Null becomes the empty string, which matches no vocabulary entry.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
}

public sealed class ExecutionContractException(string message) : Exception(message);
