namespace DaltaLor.Core;

/// <summary>Labels, main/extra tiers and value resolution of linked control views.</summary>
public static class LinkedControlPolicy
{
    private const string CopySuffix = " (Copy)";
    private const string ThemePrefix = "group:";

    /// <summary>Local main views end in " (Copy)"; the base label drops it.</summary>
    public static string BaseLabel(string label)
    {
        var text = (label ?? "").Trim();
        while (text.EndsWith(CopySuffix, StringComparison.Ordinal)) text = text[..^CopySuffix.Length].TrimEnd();
        return text;
    }

    /// <summary>An input tagged "secondary" is an extra control, kept local to its Station.</summary>
    public static bool IsExtra(StationParameterDefinition port) =>
        port.Tags.Any(tag => string.Equals(tag?.Trim(), "secondary", StringComparison.OrdinalIgnoreCase));

    /// <summary>The theme from a "group:&lt;theme&gt;" tag (1..60 chars), else "Allgemein".</summary>
    public static string ExtraTheme(StationParameterDefinition? port) =>
        port?.Tags.Select(tag => tag?.Trim() ?? "")
            .Where(tag => tag.StartsWith(ThemePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(tag => tag[ThemePrefix.Length..].Trim())
            .FirstOrDefault(theme => theme.Length is > 0 and <= 60) ?? "Allgemein";

    /// <summary>
    /// A view whose value left its baseline was changed by a person and wins over the source;
    /// otherwise the source value stands. Views changed to different values conflict.
    /// </summary>
    public static string Resolve(string source, IReadOnlyList<(string Value, string Baseline)> views)
    {
        var changed = views.Where(view => view.Value != view.Baseline).Select(view => view.Value)
            .Distinct(StringComparer.Ordinal).ToArray();
        if (changed.Length > 1)
            throw new SliderFamilyException("TWIN_CONFLICT: linked views were changed to different values; choose one.");
        return changed.Length == 1 ? changed[0] : source;
    }
}
