/*
 * Filters variant parameter entries by parameter keys and by tags. Blank filter values are
 * ignored, and an entry must pass both lists.
 */
namespace DaltaLor.Core;

public sealed class VariantSelection
{
    public IReadOnlyCollection<string> ParameterKeys { get; init; } = Array.Empty<string>();

    public IReadOnlyCollection<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True when both lists are empty or hold only blank strings, in which case Matches accepts
    /// every entry.
    /// </summary>
    public bool IsEmpty => !ParameterKeys.Any(value => !string.IsNullOrWhiteSpace(value))
        && !Tags.Any(value => !string.IsNullOrWhiteSpace(value));

    public bool Matches(VariantParameterEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var normalizedParameterKeys = ParameterKeys
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();
        var normalizedTags = Tags
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();

        // A key matches the bare ParameterId or InstanceId::ParameterId, ignoring case; e.g. " p1
        // " trims to "p1" and matches ParameterId "P1".
        var matchesParameter = normalizedParameterKeys.Length == 0
            || normalizedParameterKeys.Any(key =>
                key.Equals(entry.ParameterId, StringComparison.OrdinalIgnoreCase)
                || key.Equals(entry.InstanceId + "::" + entry.ParameterId, StringComparison.OrdinalIgnoreCase));
        // One shared tag is enough; the entry need not carry all of them.
        var matchesTags = normalizedTags.Length == 0
            || normalizedTags.Any(tag => entry.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));

        return matchesParameter && matchesTags;
    }
}
