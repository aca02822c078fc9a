using System.Text.Json;

namespace DaltaLor.Core;

public sealed record StationReadableNameResolution(
    string ReadableName,
    StationReadableNameSource Source,
    bool ChangedFromBaseline);

/// <summary>
/// Keeps one readable Station name in step across the Grasshopper nickname, the station.md
/// nickname and the folder suffix. The one that moved away from the last synchronized name wins.
/// </summary>
public static class StationReadableNameSynchronizer
{
    public static string? Normalize(string? name)
    {
        var parts = (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? null : string.Join(" ", parts);
    }

    public static bool AreEquivalent(string? left, string? right)
        => string.Equals(Normalize(left), Normalize(right), StringComparison.Ordinal);

    public static StationReadableNameResolution Resolve(StationReadableNameRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var baseline = Normalize(request.LastSyncedName);
        var component = Normalize(request.GrasshopperNickname);
        var definition = Normalize(request.StationNickname);
        var folder = Normalize(request.FolderSuffix);
        if (baseline is not null)
        {
            // The folder suffix is a sanitized form, so it only counts as changed when its
            // sanitized form differs from the baseline's.
            if (component is not null && !AreEquivalent(component, baseline))
                return new(component, StationReadableNameSource.ComponentNickname, true);
            if (definition is not null && !AreEquivalent(definition, baseline))
                return new(definition, StationReadableNameSource.StationDefinition, true);
            if (folder is not null && FolderForm(folder) != FolderForm(baseline))
                return new(folder, StationReadableNameSource.FolderName, true);
            return new(baseline, StationReadableNameSource.Baseline, false);
        }

        // First synchronization: the file's own nickname wins over the folder and the component's
        // default nickname.
        if (definition is not null)
            return new(definition, StationReadableNameSource.StationDefinition, true);
        if (folder is not null)
            return new(folder, StationReadableNameSource.FolderName, true);
        return component is not null
            ? new(component, StationReadableNameSource.ComponentNickname, true)
            : new("Station", StationReadableNameSource.None, false);
    }

    /// <summary>
    /// Returns the same instance when the nickname already matches, so callers can tell by
    /// reference whether station.md must be rewritten.
    /// </summary>
    public static StationDefinition ApplyToDefinition(StationDefinition definition, string readableName)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.Equals(definition.Nickname, readableName, StringComparison.Ordinal))
            return definition;
        var node = JsonSerializer.SerializeToNode(definition)!;
        node["nickname"] = readableName;
        return node.Deserialize<StationDefinition>()!;
    }

    private static string FolderForm(string name) => MachineIdentifier.FromDisplayName(name, "Station", 96);
}
