using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
namespace DaltaLor.Core;
public sealed class StationComputeSettings
{
    /// <summary>
    /// Namespaced Grasshopper component GUID. Built-ins such as MD Slider and
    /// Number Slider are valid here; app custom components require the app's
    /// own component package/plugin to be installed first.
    /// </summary>
    [JsonPropertyName("operation")]
    public string Operation { get; init; } = string.Empty;

    /// <summary>grasshopper-mcp JSON-RPC endpoint used while evaluating this station.</summary>
    [JsonPropertyName("server")]
    public string Server { get; init; } = "http://localhost:6500/";

    /// <summary>Optional semantic model-input name for Point center.</summary>
    [JsonPropertyName("centerInput")]
    public string CenterInput { get; init; } = "center";

    /// <summary>Optional semantic model-input name for Number radius.</summary>
    [JsonPropertyName("radiusInput")]
    public string RadiusInput { get; init; } = "radius";

    /// <summary>Optional semantic model-input name for Number tolerance.</summary>
    [JsonPropertyName("toleranceInput")]
    public string ToleranceInput { get; init; } = "tolerance";

    /// <summary>Semantic model-output name for the resulting geometry.</summary>
    [JsonPropertyName("geometryOutput")]
    public string GeometryOutput { get; init; } = "geometry";
}

public sealed class StationStatus
{
    [JsonPropertyName("state")]
    public string State { get; init; } = "experimental";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "Not executed yet.";
}

public sealed class StationParameterDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("access")]
    public string Access { get; init; } = "item";

    [JsonPropertyName("semanticLabel")]
    public string SemanticLabel { get; init; } = string.Empty;

    [JsonPropertyName("unit")]
    public string Unit { get; init; } = string.Empty;

    /// <summary>
    /// Ordered, searchable descriptors. They make Station's interface
    /// understandable to an operator and deterministically ranked by an agent;
    /// they do not decide visibility or filesystem scope.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; init; } = new();

    /// <summary>Optional frontend control hint, for example "slider".</summary>
    [JsonPropertyName("uiHint")]
    public string UiHint { get; init; } = string.Empty;

    /// <summary>
    /// Optional display hint for a geometry output. It changes only how the
    /// JSON-safe result is drawn and is omitted from JSON when absent.
    /// </summary>
    [JsonPropertyName("display")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StationDisplayStyle? Display { get; init; }

    /// <summary>
    /// <c>true</c> makes this a host-displayed input setting rather than a
    /// reasonable default every run, and lets auto-fill skip it after the host
    /// has declined or failed. The station code still sees a normal string.
    /// </summary>
    [JsonPropertyName("optional")]
    public bool Optional { get; init; }

    /// <summary>
    /// Default, Min, Max and Step stay raw JSON so numbers, strings or other shapes survive a
    /// load-and-save round trip without being coerced to one type.
    /// </summary>
    [JsonPropertyName("default")]
    public JsonElement? Default { get; init; }

    [JsonPropertyName("min")]
    public JsonElement? Min { get; init; }

    [JsonPropertyName("max")]
    public JsonElement? Max { get; init; }

    [JsonPropertyName("step")]
    public JsonElement? Step { get; init; }

    /// <summary>
    /// Structured <c>multiple choice</c> option. The id is the exact string
    /// passed to Python; the label is what a human or agent chooses.
    /// </summary>
    [JsonPropertyName("options")]
    public List<StationParameterOptionDefinition> Options { get; init; } = new();

    [JsonPropertyName("dependsOn")]
    public List<string> DependsOn { get; init; } = new();

    /// <summary>
    /// Optional grass-block orientation contract. This never becomes a runtime
    /// Python input; the compiler generates and validates the main.py subtask.
    /// </summary>
    [JsonPropertyName("projectSource")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StationProjectInputSource? ProjectSource { get; init; }
}

public sealed class StationProjectInputSource
{
    /// <summary>
    /// Station-owned vocabulary. <c>slider_family</c> is the current target;
    /// <c>selected_slider</c> remains accepted for documents already in the
    /// wild.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "slider_family";

    /// <summary>
    /// Whether the named group contains sliders and other controls.
    /// <c>all_sliders</c> supplies exactly one ordered Python array named after
    /// the parameter; <c>selected_slider</c> supplies one number.
    /// </summary>
    [JsonPropertyName("scope")]
    public string Scope { get; init; } = "all_sliders";

    /// <summary>Required for <c>slider_family</c>.</summary>
    [JsonPropertyName("groupName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GroupName { get; init; }

    /// <summary>Optional immutable stable binding.</summary>
    [JsonPropertyName("controlId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ControlId { get; init; }

    /// <summary>Legacy sugar name; generator keeps the runtime input label exact.</summary>
    [JsonPropertyName("controlName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ControlName { get; init; }
}

public sealed class StationParameterOptionDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Value is optional raw JSON and is written as null when absent, because it has no
    /// WhenWritingNull ignore attribute.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }
}

/// <summary>
/// A parsed <c>.station</c> document. Markdown is retained verbatim so Station can
/// display it without a second Markdown parser or normalization pass.
/// </summary>
public sealed record ParsedStation(StationDefinition Definition, string Code, string Markdown);

/// <summary>
/// Inputs describing the state of a Station's development workflow: whether it
/// is saved and named, has a vision, an interface, wiring and an implementation,
/// and whether a load or runtime error or a pending reload is present.
/// </summary>
public sealed record StationDevelopmentStatusRequest(
    bool DocumentSaved,
    bool HasReadableName,
    bool HasVision,
    bool HasInterface,
    bool InterfaceConnected,
    bool HasImplementation,
    bool ReloadPending,
    string LoadError,
    string RuntimeError);

/// <summary>
/// Stable state keys. User-visible phrasing belongs to the operator stream;
/// keep these keys language-free.
/// </summary>
public sealed record StationDevelopmentStatus(string State, string MessageKey);

public static class StationDevelopmentStatusResolver
{
    public static StationDevelopmentStatus Resolve(StationDevelopmentStatusRequest request)
    {
        // The checks below run in a fixed priority order and the first unmet one wins. A load
        // error outranks a missing vision, and a runtime error is reported only once an
        // implementation exists.
        ArgumentNullException.ThrowIfNull(request);

        if (!request.DocumentSaved)
            return new("needs_save", "save_document");
        if (!request.HasReadableName)
            return new("needs_name", "name_station");
        // Whitespace-only error text counts as no error, so an empty string from the host never
        // blocks progress.
        if (!string.IsNullOrWhiteSpace(request.LoadError))
            return new("compile_error", "fix_compile_error");
        if (!request.HasVision)
            return new("needs_vision", "describe_vision");
        if (!request.HasInterface)
            return new("needs_interface", "define_interface");
        if (!request.InterfaceConnected)
            return new("ready_for_wiring", "wire_interface");
        if (!request.HasImplementation)
            return new("ready_for_code", "implement_code");
        if (!string.IsNullOrWhiteSpace(request.RuntimeError))
            return new("runtime_error", "fix_runtime_error");
        // A pending reload is reported only when no earlier step is outstanding, so "ready" means
        // every flag is satisfied and both error strings are blank.
        if (request.ReloadPending)
            return new("reload_pending", "reload_station");
        return new("ready", "station_ready");
    }
}
/// <summary>
/// A Grasshopper geometry output's display preferences: fill color, outline
/// color and width, and transparency.
/// </summary>
public sealed record StationDisplayStyle
{
    /// <summary>Fill color. Defaults to Station steel blue.</summary>
    [JsonPropertyName("color")]
    public string Color { get; init; } = "#8FB9D4";

    /// <summary>Outline color. Defaults to Station black lines.</summary>
    [JsonPropertyName("edgeColor")]
    public string EdgeColor { get; init; } = "#000000";

    /// <summary>Outline width in logical pixels, 1..8.</summary>
    [JsonPropertyName("edgeThickness")]
    public int EdgeThickness { get; init; } = 2;

    /// <summary>Background show-through, 0 opaque .. 1 invisible.</summary>
    [JsonPropertyName("transparency")]
    public double Transparency { get; init; }

    /// <summary>
    /// Every failing rule is yielded, not just the first, so a caller can show all problems at
    /// once. The style argument must not be null.
    /// </summary>
    public static IEnumerable<string> Validate(StationDisplayStyle style)
    {
        if (!IsHex(style.Color))
            yield return "display.color must be #RRGGBB.";
        if (!IsHex(style.EdgeColor))
            yield return "display.edgeColor must be #RRGGBB.";
        // The bounds are inclusive, so 1 and 8 are accepted and 0 or 9 are rejected.
        if (style.EdgeThickness is < 1 or > 8)
            yield return "display.edgeThickness must be 1..8 pixels.";
        // NaN and infinities are rejected explicitly because comparisons against NaN are false and
        // would otherwise pass the range test.
        if (!double.IsFinite(style.Transparency) || style.Transparency is < 0 or > 1)
            yield return "display.transparency must be 0..1 (0 opaque).";
    }

    /// <summary>
    /// Only the seven-character "#RRGGBB" form passes; "#FFF", an eight-digit alpha form or null
    /// all fail. Hex digits are accepted in either case.
    /// </summary>
    internal static bool IsHex(string? value) =>
        value is { Length: 7 } v && v[0] == '#' &&
        v.AsSpan(1).ToArray().All(Uri.IsHexDigit);
}

/// <summary>
/// Builds and persists .station documents: JSON frontmatter followed by the
/// operator's Markdown body.
/// </summary>
public static class StationDocumentStore
{
    /// <summary>
    /// Indented output keeps the frontmatter readable and diff-friendly for the operator editing
    /// the file by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Persists a Station document with an atomic temporary-file replacement.</summary>
    public static void Save(string path, StationDefinition definition, string originalMarkdown)
    {
        // Build checks its own arguments, so Save only has to guard the path.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The document is fully built before anything touches the disk, so a format error in the
        // existing Markdown leaves the file unchanged.
        WriteAtomically(path, Build(definition, originalMarkdown));
    }

    /// <summary>Creates a complete Station document while preserving its Markdown body.</summary>
    public static string Build(StationDefinition definition, string originalMarkdown)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(originalMarkdown);

        // The Markdown body belongs to the operator. Preserve it after replacing
        // only the first JSON frontmatter block.
        var normalized = originalMarkdown.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal);
        // The input is trimmed of a leading BOM and CRLF is folded to LF first, so a file saved on
        // Windows or with a BOM still matches this exact prefix check.
        if (!normalized.StartsWith("---json\n", StringComparison.Ordinal))
            throw new StationFormatException("station.md must start with a '---json' frontmatter block.");

        // The search starts after the opening marker, so the first "\n---\n" after it closes the
        // block; later "---" lines in the Markdown body are left alone. A frontmatter whose
        // closing line is the very last line with no trailing newline is not found and throws.
        var end = normalized.IndexOf("\n---\n", "---json\n".Length, StringComparison.Ordinal);
        if (end < 0)
            throw new StationFormatException("The JSON frontmatter is missing its closing '---' line.");

        // Everything after the closing marker is kept unchanged, except that its line endings are
        // now LF; the old frontmatter text is discarded entirely and only the serialized
        // definition replaces it.
        var markdown = normalized[(end + "\n---\n".Length)..];
        var content = new StringBuilder();
        // AppendLine uses Environment.NewLine, so the rebuilt header may end lines with CRLF while
        // the preserved body uses LF.
        content.AppendLine("---json");
        // Indented output spans several lines but never contains a bare "---" line, so the next
        // save finds the same closing marker.
        content.AppendLine(JsonSerializer.Serialize(definition, JsonOptions));
        content.AppendLine("---");
        content.Append(markdown);
        return content.ToString();
    }

    /// <summary>
    /// Atomically writes UTF-8 content. The temporary file is created in the
    /// destination directory;
    /// a failed replacement leaves the existing document untouched.
    /// </summary>
    public static void WriteAtomically(string path, string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(content);

        // Resolving to a full path first makes GetDirectoryName return a real directory for a bare
        // file name; it is null only for a root path, which is rejected.
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The Station document path has no parent directory.", nameof(path));

        // Creating the directory first lets a save into a new location succeed; it does nothing
        // when the directory already exists.
        Directory.CreateDirectory(directory);

        // The temporary file sits beside the target so the move stays on one volume. The leading
        // dot and random GUID keep concurrent saves from colliding; for example "a.station"
        // becomes ".a.station.<32 hex>.tmp".
        var temp = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // WriteAllText writes UTF-8 without a BOM, which Build tolerates either way on the
            // next read.
            File.WriteAllText(temp, content);
            // The move replaces the target only after the full content is on disk, so a failure
            // while writing leaves the old document as it was.
            File.Move(temp, fullPath, overwrite: true);
        }
        finally
        {
            // Cleanup only matters when the move did not happen. Errors here are swallowed so they
            // never hide the exception that caused the failure.
            try { if (File.Exists(temp)) File.Delete(temp); } catch
            {
            }
        }
    }

}
