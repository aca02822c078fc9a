/*
 * Embeds a short id marker at the end of a parameter description and reads it back, so a parameter
 * can be matched by that id or by its runtime Guid.
 */
using System.Text.RegularExpressions;

namespace DaltaLor.Core;

/// <summary>Small stable identity contract embedded in Grasshopper descriptions.</summary>
public static partial class ParameterIdentity
{
    private const string MarkerPrefix="[DaltaLor:id=";

    public static string BuildDescription(string? description,string id)
    {
        // Validating first guarantees that TryReadId's pattern, which allows the same letters,
        // digits, underscores and hyphens, can read the id back.
        if(!IsValidId(id))throw new ArgumentException("Invalid parameter id.",nameof(id));
        var visible=(description??string.Empty).Trim();
        return visible.Length==0
            ? MarkerPrefix+id+"]"
            : $"{visible}{Environment.NewLine}{Environment.NewLine}{MarkerPrefix}{id}]";
    }

    public static bool TryReadId(string? description,out string id)
    {
        // The pattern is unanchored and the first marker wins, so if the visible text already
        // carries a marker, that earlier id is returned.
        var match=MarkerRegex().Match(description??string.Empty);
        id=match.Success ? match.Groups[1].Value : string.Empty;
        return match.Success;
    }

    public static bool IsValidId(string? id)=>
        !string.IsNullOrWhiteSpace(id) && ValidIdRegex().IsMatch(id);

    public static bool MatchesConnectionId(string? description,Guid runtimeId,string requestedId)
    {
        if(!TryReadId(description,out var actual))return false;
        // A marker must be present even when matching by Guid; the Guid is compared in its
        // hyphenated "D" form, ignoring case.
        return actual.Equals(requestedId,StringComparison.OrdinalIgnoreCase) ||
            runtimeId.ToString("D").Equals(requestedId,StringComparison.OrdinalIgnoreCase);
    }

    private static readonly Regex MarkerRegexInstance = new(@"\[DaltaLor:id=([A-Za-z0-9_-]+)\]",RegexOptions.CultureInvariant);
    private static Regex MarkerRegex() => MarkerRegexInstance;

    private static readonly Regex ValidIdRegexInstance = new("^[A-Za-z0-9_-]+$",RegexOptions.CultureInvariant);
    private static Regex ValidIdRegex() => ValidIdRegexInstance;
}
