/*
 * Validates and freezes a point-in-time record of a station host's input and output parameters,
 * including their wiring and a hash of each persistent value. Create checks the source
 * fingerprint, rejects duplicate direction-and-id keys and duplicate host instances across the
 * whole list, then runs ValidateParameter on each entry. If all checks pass, it stamps the
 * contract version, lowercases the fingerprint and stores a copied array.
 */
namespace DaltaLor.Core;

/// <summary>
/// Each capture flag works with the data beside it: WireEndpointIds may be non-empty only when
/// WiresCaptured is true, and PersistentValueSha256 may be set only when PersistentValueCaptured is
/// true.
/// </summary>
public sealed record StationHostParameterSnapshot(
    StationParameterDirection Direction,
    string ParameterId,
    string HostInstanceId,
    int Index,
    string Type,
    string Access,
    bool WiresCaptured,
    IReadOnlyList<string> WireEndpointIds,
    bool PersistentValueCaptured,
    string? PersistentValueSha256);

public sealed record FullStationHostSnapshot(
    string ContractVersion,
    string SourceFingerprint,
    IReadOnlyList<StationHostParameterSnapshot> Parameters)
{
    public const string CurrentContractVersion =
        "daltalor-full-station-host-snapshot/v1";

    public static FullStationHostSnapshot Create(
        string sourceFingerprint,
        IReadOnlyList<StationHostParameterSnapshot> parameters)
    {
        if (!StationFileFingerprint.IsValidSha256(sourceFingerprint)) {
            throw new ArgumentException(
                "Host snapshot source fingerprint must be a SHA-256 value.",
                nameof(sourceFingerprint));
        }
        ArgumentNullException.ThrowIfNull(parameters);
        // The key joins the direction's enum name and the id, compared case-insensitively, so
        // Input "Gain" and Input "gain" collide, but Input "Gain" and Output "Gain" do not.
        var duplicate = parameters
            .GroupBy(
                parameter => $"{parameter.Direction}:{parameter.ParameterId}",
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null) {
            throw new ArgumentException(
                $"Host snapshot contains duplicate parameter '{duplicate.Key}'.",
                nameof(parameters));
        }
        // Blank host instance ids are skipped here so several of them are not reported as
        // duplicates; ValidateParameter still rejects each blank id with its own message.
        var duplicateHost = parameters
            .GroupBy(
                parameter => parameter.HostInstanceId,
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group =>
                !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1);
        if (duplicateHost is not null) {
            throw new ArgumentException(
                $"Host snapshot contains duplicate host instance '{duplicateHost.Key}'.",
                nameof(parameters));
        }
        foreach (var parameter in parameters) {
            ValidateParameter(parameter, parameters);
        }
        // ToArray copies the caller's list, so later changes to that list do not reach the
        // snapshot, and lowercasing makes equal hashes compare equal as strings.
        return new FullStationHostSnapshot(
            CurrentContractVersion,
            sourceFingerprint.ToLowerInvariant(),
            parameters.ToArray());
    }

    /// <summary>
    /// Called once per parameter with the full list, so the index check below scans the list for
    /// each entry.
    /// </summary>
    private static void ValidateParameter(
        StationHostParameterSnapshot parameter,
        IReadOnlyList<StationHostParameterSnapshot> allParameters)
    {
        if (parameter.Direction is not StationParameterDirection.Input and
            not StationParameterDirection.Output) {
            throw new ArgumentException(
                "Host snapshot parameters require input or output direction.");
        }
        if (string.IsNullOrWhiteSpace(parameter.ParameterId) ||
            string.IsNullOrWhiteSpace(parameter.HostInstanceId) ||
            string.IsNullOrWhiteSpace(parameter.Type) ||
            string.IsNullOrWhiteSpace(parameter.Access)) {
            throw new ArgumentException(
                "Host snapshot parameter identity, instance, type and access are required.");
        }
        if (parameter.Index < 0) {
            throw new ArgumentException(
                "Host snapshot parameter index cannot be negative.");
        }
        // Index uniqueness is scoped to a direction, so input 0 and output 0 may coexist.
        // ReferenceEquals keeps an entry from matching itself.
        if (allParameters.Any(other =>
            !ReferenceEquals(other, parameter) &&
            other.Direction == parameter.Direction &&
            other.Index == parameter.Index)) {
            throw new ArgumentException(
                $"Host snapshot contains duplicate {parameter.Direction} index " +
                $"{parameter.Index}.");
        }
        // Record properties are not null-checked on construction, so a null list is caught here
        // before LINQ runs over it.
        if (parameter.WireEndpointIds is null) {
            throw new ArgumentException(
                "Host snapshot wire endpoint list cannot be null.");
        }
        // Endpoint ids are compared case-insensitively, so "A1" and "a1" in one list count as a
        // duplicate.
        if (parameter.WireEndpointIds.Any(string.IsNullOrWhiteSpace) ||
            parameter.WireEndpointIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                parameter.WireEndpointIds.Count) {
            throw new ArgumentException(
                $"Host snapshot parameter '{parameter.ParameterId}' contains invalid " +
                $"or duplicate wire endpoints.");
        }
        // Captured with an empty list is allowed and means no wires; uncaptured must be empty.
        if (!parameter.WiresCaptured && parameter.WireEndpointIds.Count > 0) {
            throw new ArgumentException(
                $"Host snapshot parameter '{parameter.ParameterId}' lists wires " +
                $"without a complete capture marker.");
        }
        if (!string.IsNullOrWhiteSpace(parameter.PersistentValueSha256) &&
            !StationFileFingerprint.IsValidSha256(parameter.PersistentValueSha256)) {
            throw new ArgumentException(
                $"Host snapshot parameter '{parameter.ParameterId}' has an invalid " +
                $"persistent-value fingerprint.");
        }
        // The reverse case, captured with no hash, passes.
        if (!parameter.PersistentValueCaptured && !string.IsNullOrWhiteSpace(
            parameter.PersistentValueSha256)) {
            throw new ArgumentException(
                $"Host snapshot parameter '{parameter.ParameterId}' has a value " +
                $"fingerprint without a complete capture marker.");
        }
    }
}
