/*
 * Ranks the parameters of a project manifest against a free-text query and formats each hit as a
 * one-line report. Search checks its arguments, normalizes the query and splits it into distinct
 * terms. It then passes every parameter through Score, drops those scoring zero, sorts the rest
 * and keeps the first maxResults. Score and Search share Normalize, so the query and every field
 * are lowercased and stripped of accents the same way before any ordinal comparison.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaLor.Core;

public sealed record ProjectParameterSearchResult(
    ProjectParameterManifestEntry Parameter,
    int Score,
    IReadOnlyList<string> MatchedTerms
)
{
    /// <summary>
    /// The key joins instance id and parameter id with "::". Score builds and normalizes the same
    /// string, so a query equal to this key earns the 1000-point bonus.
    /// </summary>
    public string StableKey => Parameter.InstanceId + "::" + Parameter.ParameterId;

    public string BuildReportLine()
    {
        // A missing unit, tag list or dependency list prints as "-", so every column of the report
        // line always has text.
        var unit = string.IsNullOrWhiteSpace(Parameter.Unit) ? "-" : Parameter.Unit;
        var tags = Parameter.Tags.Count == 0 ? "-" : string.Join(",", Parameter.Tags);
        var dependsOn = Parameter.DependsOn.Count == 0 ? "-" : string.Join(",", Parameter.DependsOn);
        return $"{Score:0000} | {Parameter.StationName} | {Parameter.Name} [{Parameter.ParameterId}] | {Parameter.Type}/{Parameter.Access} | " +
               $"unit: {unit} | default: {FormatValue(Parameter.DefaultValue)} | " +
               $"tags: {tags} | dependsOn: {dependsOn} | key: {StableKey}";
    }

    /// <summary>
    /// A JSON string is shown without quotes through GetString, while any other kind is shown as
    /// raw JSON text. For example, the number 5 gives "5", true gives "true" and an absent value
    /// gives "&lt;null&gt;".
    /// </summary>
    private static string FormatValue(System.Text.Json.JsonElement? value)
    {
        return value switch
        {
            null => "<null>",
            { ValueKind: System.Text.Json.JsonValueKind.String } => value.Value.GetString() ?? string.Empty,
            _ => value.Value.GetRawText()
        };
    }
}

public static class ProjectParameterSearch
{
    public static IReadOnlyList<ProjectParameterSearchResult> Search(
        ProjectManifest manifest,
        string query,
        int maxResults = 20)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The count is checked before the query, so a non-positive maxResults throws even when the
        // query is blank.
        if (maxResults <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxResults), "maxResults must be positive.");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<ProjectParameterSearchResult>();
        }

        var normalizedQuery = Normalize(query);
        // Terms are runs of letters, digits, underscores, colons and hyphens taken from the
        // normalized query. For example, "Temp-Set, TEMP-set" becomes the single term "temp-set",
        // because Distinct stops a repeated word from being scored twice. The whole normalized
        // query is kept separately for the exact-match bonuses.
        var terms = Regex.Matches(normalizedQuery, @"[\p{L}\p{N}_:-]+").Cast<Match>()
            .Select(match => match.Value)
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A query made only of punctuation, such as "!!!", yields no terms and so returns an empty
        // list.
        if (terms.Length == 0)
        {
            return Array.Empty<ProjectParameterSearchResult>();
        }

        // Equal scores are broken by station name, then name, then instance id, all compared
        // case-insensitively, so results with the same score come back in a fixed order.
        return manifest.Parameters
            .Select(parameter => Score(parameter, normalizedQuery, terms))
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .ThenBy(result => result.Parameter.StationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(result => result.Parameter.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(result => result.Parameter.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToArray();
    }

    private static ProjectParameterSearchResult Score(
        ProjectParameterManifestEntry parameter,
        string normalizedQuery,
        IReadOnlyList<string> terms)
    {
        // Every field is normalized just like the query, so the later ordinal Contains checks
        // ignore case and accents.
        var stableKey = Normalize(parameter.InstanceId + "::" + parameter.ParameterId);
        var parameterId = Normalize(parameter.ParameterId);
        var stationName = Normalize(parameter.StationName);
        var name = Normalize(parameter.Name);
        var nickname = Normalize(parameter.Nickname);
        var semanticLabel = Normalize(parameter.SemanticLabel);
        var description = Normalize(parameter.Description);
        var unit = Normalize(parameter.Unit);
        var type = Normalize(parameter.Type);
        var tags = parameter.Tags.Select(Normalize).ToArray();
        var dependsOn = parameter.DependsOn.Select(Normalize).ToArray();

        var score = 0;
        var matchedTerms = new List<string>();

        // The bonuses compare the whole normalized query, not single terms, and add to the term
        // scores. For example, the query "st1::speed" matching this key adds 1000 plus whatever
        // its terms earn.
        if (stableKey.Equals(normalizedQuery, StringComparison.Ordinal))
        {
            score += 1000;
        }

        if (parameterId.Equals(normalizedQuery, StringComparison.Ordinal))
        {
            score += 500;
        }

        foreach (var term in terms)
        {
            // A term earns the weight of every field it appears in, summed. For example, "speed"
            // found in the name (80) and the description (30) gives 110. Tags and dependencies add
            // their weight once per term, however many entries match.
            var termScore = 0;
            if (semanticLabel.Contains(term, StringComparison.Ordinal)) termScore += 90;
            if (name.Contains(term, StringComparison.Ordinal)) termScore += 80;
            if (nickname.Contains(term, StringComparison.Ordinal)) termScore += 70;
            if (parameterId.Contains(term, StringComparison.Ordinal)) termScore += 65;
            if (tags.Any(tag => tag.Contains(term, StringComparison.Ordinal))) termScore += 60;
            if (stationName.Contains(term, StringComparison.Ordinal)) termScore += 40;
            if (description.Contains(term, StringComparison.Ordinal)) termScore += 30;
            if (unit.Contains(term, StringComparison.Ordinal)) termScore += 20;
            if (type.Contains(term, StringComparison.Ordinal)) termScore += 15;
            if (dependsOn.Any(dependency => dependency.Contains(term, StringComparison.Ordinal))) termScore += 10;

            // Only terms that hit at least one field are recorded, and they keep the order they
            // had in the query.
            if (termScore > 0)
            {
                score += termScore;
                matchedTerms.Add(term);
            }
        }

        return new ProjectParameterSearchResult(parameter, score, matchedTerms);
    }

    /// <summary>
    /// Null or blank input becomes empty. Other text is trimmed, lowercased invariantly and
    /// decomposed to FormD, then its non-spacing marks are dropped and the result is recomposed, so
    /// "Café" becomes "cafe".
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
