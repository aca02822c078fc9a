/*
 * Looks up records in a published catalog or graph JSON by an exact, case-insensitive key and
 * returns them wrapped in an indented JSON envelope that carries the source hash and an authority
 * note. Select checks the key and the file name before parsing anything. It then filters the
 * components or nodes array through Match and enforces count and size limits. Every rejection
 * throws HermesProjectFileAccessException instead of returning a partial result.
 */
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>Bounded exact lookup of a published Canvas record without exposing raw catalog text.</summary>
public static class CanvasRecordQuery
{
    public static string Select(string fileName, string json, string key)
    {
        // The key must be non-blank, at most 120 characters long and free of control characters;
        // anything else is refused before the JSON is parsed.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 120 || key.Any(char.IsControl))
            throw new HermesProjectFileAccessException("RECORD_QUERY_KEY: use one exact component name/GUID or graph object GUID (1..120 characters).");
        var catalog = fileName.Equals("component_catalog.json", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("component_catalog.quick.json", StringComparison.OrdinalIgnoreCase);
        if (!catalog && !fileName.Equals("graph.full.json", StringComparison.OrdinalIgnoreCase))
            throw new HermesProjectFileAccessException("RECORD_QUERY_SCOPE: only canvas/component_catalog[.quick].json and canvas/graph.full.json support recordKey.");
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var nameArray = catalog ? "components" : "nodes";
        // Catalog records match on componentGuid or name, while graph records match on objectId
        // only. Take(9) stops after nine hits, one past the limit of eight, which is enough to
        // detect ambiguity without scanning the rest of the array.
        var matches = root.GetProperty(nameArray).EnumerateArray()
            .Where(item => Match(item, catalog ? "componentGuid" : "objectId", key) || (catalog && Match(item, "name", key)))
            .Take(9).ToArray();
        if (matches.Length > 8) throw new HermesProjectFileAccessException("RECORD_QUERY_AMBIGUOUS: more than eight exact names; use a component GUID.");
        var result = JsonSerializer.Serialize(new {
            schema = "daltalor-canvas-record-query/v1",
            key,
            sourceFileName = fileName,
            recordCount = matches.Length,
            hash = root.GetProperty(catalog ? "catalogSha256" : "graphSha256").GetString(),
            records = matches,
            authority = catalog
                ? "Identity metadata only; uninstantiated component ports are not claimed. Query an existing graph object for actual ports. No component was created or solved."
                : "Published graph record, not fresh runtime evaluation. Use snapshotSha256 for state comparison, not a replacement for a current task capsule."
        }, new JsonSerializerOptions { WriteIndented = true });
        // The budget is measured on the finished serialized text, so an oversized selection is
        // rejected whole rather than trimmed.
        if (result.Length > 40000) throw new HermesProjectFileAccessException("RECORD_QUERY_SIZE: selected records exceed the read budget; no partial record returned.");
        return result;
    }
    /// <summary>
    /// A missing or non-string property yields false instead of throwing, so records lacking the
    /// field are simply skipped.
    /// </summary>
    private static bool Match(JsonElement item, string property, string key)
        => item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String &&
            string.Equals(value.GetString(), key, StringComparison.OrdinalIgnoreCase);
}
