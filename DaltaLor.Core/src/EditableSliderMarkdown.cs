/*
 * Renders a SliderFamilyDocument as a Markdown value table followed by a JSON block holding every
 * entry's identity and metadata except Value, and parses that text back. Parse takes the entries
 * from the JSON block, matches each table row to an entry by Control ID, requires the name and
 * type cells to match, and then copies only the Value cell into the JSON before deserializing.
 * Label escaping is applied on both sides so that cell text and metadata compare equal.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

/// <summary>
/// Human view backed by the complete v2 model; only its Value column is accepted back.
/// </summary>
public static class EditableSliderMarkdown
{
    /// <summary>
    /// Parse requires this marker followed by a line feed as the very first line.
    /// </summary>
    public const string Marker = "<!-- daltalor-slider-values/v2 -->";
    private const string EndValues = "<!-- end-slider-values -->";

    /// <summary>
    /// The ampersand is escaped first, so the entities added afterwards are not double-escaped. For
    /// example, "A|B\n" becomes "A&amp;#124;B" and cannot split a cell. Parse compares Label of the
    /// metadata values with the trimmed cells, so both sides must escape the same way.
    /// </summary>
    private static string Label(string text) => text.Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("|", "&#124;", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal).Trim();

    public static string Serialize(SliderFamilyDocument document)
    {
        // Value is removed so the table is its only source; Parse rejects metadata that still
        // contains Value.
        var metadata = JsonSerializer.SerializeToNode(document)!.AsObject();
        foreach (JsonNode? entry in metadata["Entries"]!.AsArray())
            entry!.AsObject().Remove("Value");
        var text = new StringBuilder().AppendLine(Marker)
            .AppendLine($"# Regler / Controls — {Label(document.Scope)}").AppendLine()
            .AppendLine("Werte direkt in der Spalte Value ändern und speichern. Nur EIN Wert pro Regler;")
            .AppendLine("kein zweiter Wert unten. Die aktive Slider-Spiegelung überträgt gültige Änderungen.")
            .AppendLine("Edit Value only: numbers use a decimal point; true/false; text uses JSON quotes.")
            .AppendLine("Namen, Typen, IDs und Metadaten unverändert lassen. Konflikte werden gemeldet.").AppendLine()
            .AppendLine("| Control | Type | Value | Control ID |").AppendLine("|---|---|---|---|");
        foreach (var entry in document.Entries.OrderBy(e => e.ControlName, StringComparer.OrdinalIgnoreCase)
                                              .ThenBy(e => e.ControlId))
            text.AppendLine($"| {Label(entry.ControlName)} | {Label(entry.ControlType)} | " +
                $"{JsonSerializer.Serialize(entry.Value).Replace("|", "\\u007C")} | {Label(entry.ControlId)} |");
        // The metadata sits between a "---json" line and a "---" line, which Parse locates.
        return text.AppendLine(EndValues).AppendLine()
            .AppendLine("## Technische Zuordnung / identity — nicht bearbeiten")
            .AppendLine("---json")
            .AppendLine(metadata.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
            .AppendLine("---").ToString();
    }

    public static SliderFamilyDocument Parse(string text)
    {
        int valuesEnd = text.IndexOf(EndValues, StringComparison.Ordinal);
        // The boundaries are searched as line-feed-terminated lines; the 8 added to the index is
        // the length of "---json\n".
        int jsonStart = text.IndexOf("---json\n", StringComparison.Ordinal);
        int jsonEnd = jsonStart < 0 ? -1 : text.IndexOf("\n---\n", jsonStart + 8, StringComparison.Ordinal);
        // The text must start with the marker, contain exactly one end-of-values marker, put the
        // JSON block after it, and close that block.
        if (!text.StartsWith(Marker + "\n", StringComparison.Ordinal) || valuesEnd < 0 || jsonStart <= valuesEnd
            || jsonEnd < 0 || text.IndexOf(EndValues, valuesEnd + EndValues.Length, StringComparison.Ordinal) >= 0)
            throw new SliderFamilyException("Malformed editable slider table/metadata boundary.");
        string original = text;
        JsonObject metadata = JsonNode.Parse(original[(jsonStart + 8)..jsonEnd])?.AsObject()
            ?? throw new SliderFamilyException("Missing slider identities.");
        JsonArray entries = metadata["Entries"]?.AsArray()
            ?? throw new SliderFamilyException("Missing slider entries.");
        // Value rows are the lines before the end marker that start with "| ", excluding the
        // header. The "|---" separator line does not match this prefix.
        string[] rows = text[..valuesEnd].Split('\n').Where(line => line.StartsWith("| ")
            && !line.StartsWith("| Control | Type | Value | Control ID |", StringComparison.Ordinal)).ToArray();
        if (rows.Length != entries.Count)
            throw new SliderFamilyException("Exactly one value row per control required.");
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string row in rows)
        {
            // A well-formed row "| a | b | c | d |" splits into six cells with empty first and
            // last cells; an unescaped pipe in a cell gives seven cells and is rejected.
            string[] cells = row.Split('|');
            if (cells.Length != 6 || cells[0].Length != 0 || !string.IsNullOrWhiteSpace(cells[5]))
                throw new SliderFamilyException("Invalid slider row; encode a text pipe as \\u007C.");
            string id = cells[4].Trim();
            if (!identities.Add(id)) throw new SliderFamilyException("Duplicate slider row ID.");
            // Matching compares the Label form of each ID and ignores case, the same comparison
            // the duplicate check uses.
            JsonNode[] matches = entries.Where(e => string.Equals(Label(e!["ControlId"]!.GetValue<string>()),
                id, StringComparison.OrdinalIgnoreCase)).ToArray()!;
            if (matches.Length != 1) throw new SliderFamilyException("Unknown or duplicate slider identity.");
            JsonObject entry = matches[0]!.AsObject();
            if (entry.ContainsKey("Value")) throw new SliderFamilyException("Value belongs only in the table, never in metadata.");
            if (Label(entry["ControlName"]!.GetValue<string>()) != cells[1].Trim()
                || Label(entry["ControlType"]!.GetValue<string>()) != cells[2].Trim())
                throw new SliderFamilyException("Change only the Value column, not the identity/name/type.");
            // The cell must be valid JSON, such as 1.5, true or "text"; invalid JSON throws a
            // JsonException unwrapped.
            entry["Value"] = JsonNode.Parse(cells[3].Trim())!;
        }
        return metadata.Deserialize<SliderFamilyDocument>()
            ?? throw new SliderFamilyException("Invalid slider document.");
    }
}
