using System.Security.Cryptography;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Fixed <c>rendering/</c> folders of one project: viewport captures with their render requests,
/// and the local, path- and magic-byte-checked import of a returned image into <c>results/</c>.
/// </summary>
public static class ViewportRenderWorkspaceStore
{
    public const string ImportSchema = "daltalor-render-result-import/v1";
    public const string CaptureQualitySchema = "daltalor-viewport-capture-quality/v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static ViewportRenderWorkspace Ensure(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var root = Path.Combine(Path.GetFullPath(layout.RootDirectory), "rendering");
        var imports = Path.Combine(root, "imports");
        var workspace = new ViewportRenderWorkspace(root, Path.Combine(root, "viewport_inputs"), Path.Combine(root, "requests"),
            Path.Combine(root, "results"), imports, Path.Combine(imports, "receipts"), Path.Combine(imports, "reconciliation"),
            Path.Combine(root, "capture_quality"), Path.Combine(root, "README.md"));
        foreach (var directory in new[] { workspace.InputsDirectory, workspace.RequestsDirectory, workspace.ResultsDirectory, workspace.ImportsDirectory,
                     workspace.ImportReceiptsDirectory, workspace.ReconciliationDiagnosticsDirectory, workspace.CaptureQualityDirectory })
            Directory.CreateDirectory(directory);
        if (!File.Exists(workspace.ReadmePath) || File.ReadAllText(workspace.ReadmePath) != Readme) StationDocumentStore.WriteAtomically(workspace.ReadmePath, Readme);
        return workspace;
    }

    public static string BuildDefaultHermesImageCacheDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hermes", "cache", "images");

    public static IReadOnlyList<string> BuildDefaultImageOutputDirectories() =>
        new[] { BuildDefaultHermesImageCacheDirectory(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hermes", "cache", "images") }
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Result names keep only ASCII letters, digits, '_' and '-', and take a PNG/JPEG extension.</summary>
    public static string SanitizeResultFileName(string original, string extension)
    {
        var normalizedExtension = (extension ?? string.Empty).ToLowerInvariant();
        if (normalizedExtension is not (".png" or ".jpg" or ".jpeg")) throw new InvalidDataException("Only PNG/JPEG rendering results are accepted.");
        var stem = new string(Path.GetFileNameWithoutExtension(original ?? string.Empty)
            .Select(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-' ? character : '_').Take(120).ToArray()).Trim('_');
        return (stem.Length == 0 ? "render" : stem) + normalizedExtension;
    }

    /// <summary>Writes the render request for one capture in <c>viewport_inputs/</c> and returns its path.</summary>
    public static string CreateRequest(ViewportRenderWorkspace workspace, string imagePath)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var image = Path.GetFullPath(imagePath);
        if (!string.Equals(Path.GetDirectoryName(image), Path.GetFullPath(workspace.InputsDirectory), StringComparison.OrdinalIgnoreCase) || !File.Exists(image))
            throw new InvalidDataException("A render request needs an existing capture directly in rendering/viewport_inputs.");
        var stem = Path.GetFileNameWithoutExtension(image);
        var resultFileName = SanitizeResultFileName(stem + "_render", ".png");
        var import = JsonSerializer.Serialize(new { schema = ImportSchema, sourceImagePath = "<absolute local image path returned by the image tool>", resultFileName });
        var path = Path.Combine(workspace.RequestsDirectory, stem + ".md");
        StationDocumentStore.WriteAtomically(path, $"""
<!-- daltalor-generated: render-request/v1 -->
# Render request {stem}

- Viewport capture (immutable source evidence): `rendering/viewport_inputs/{Path.GetFileName(image)}`
- Import request to write after one approved image turn: `rendering/imports/{stem}.json`
- Project result written by DaltaLor: `rendering/results/{resultFileName}`

Brief: Preserve camera, perspective, framing, silhouette, proportions, object count, topology,
openings, edges and every modeled detail exactly. Do not add, remove, move, resize or reinterpret
geometry. Change only the requested materials, textures, light, atmosphere and background.

This file is not upload authority. Import JSON, with sourceImagePath replaced by the exact returned path:

```json
{import}
```

""".Replace("\r\n", "\n", StringComparison.Ordinal));
        return path;
    }

    public static ViewportRenderImportRequest ReadImportRequest(ViewportRenderWorkspace workspace, string requestPath)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var path = Path.GetFullPath(requestPath);
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(workspace.ImportsDirectory), StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Import requests must be .json files directly in rendering/imports.");
        if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("The import request exceeds 64 KB.");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        string? Text(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var source = Text("sourceImagePath");
        var result = Text("resultFileName");
        if (Text("schema") != ImportSchema || string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(result) || result!.IndexOfAny(['/', '\\', ':']) >= 0)
            throw new InvalidDataException("The import request needs schema " + ImportSchema + ", sourceImagePath and a bare resultFileName.");
        return new ViewportRenderImportRequest(ImportSchema, source!, result);
    }

    /// <summary>Copies the requested image into <c>results/</c> once, only from an approved source folder
    /// or the staged MCP return, and writes its receipt. The same bytes again report AlreadyImported.</summary>
    public static ViewportRenderImportResult ImportResult(ViewportRenderWorkspace workspace, string requestPath, IReadOnlyList<string> approvedSourceDirectories)
    {
        var request = ReadImportRequest(workspace, requestPath);
        var source = Path.GetFullPath(request.SourceImagePath);
        var roots = BuildDefaultImageOutputDirectories().Concat(approvedSourceDirectories ?? Array.Empty<string>())
            .Append(RenderImageIngress.DirectoryPath(Path.GetDirectoryName(workspace.RootDirectory)!));
        if (!Path.IsPathRooted(request.SourceImagePath) || source.StartsWith(@"\\", StringComparison.Ordinal)
            || !roots.Any(root => source.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("SOURCE_NOT_AUTHORIZED: the image is outside the built-in and human-approved image-output folders.");
        var info = new FileInfo(source);
        if (!info.Exists) throw new FileNotFoundException("The returned image does not exist yet.", source);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length is < 8 or > RenderImageIngress.MaximumBytes)
            throw new InvalidDataException("The returned image is a link, empty or larger than 50 MB.");
        var bytes = File.ReadAllBytes(source);
        var extension = Path.GetExtension(source).ToLowerInvariant();
        var isPng = bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var isJpeg = bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!(extension == ".png" ? isPng : extension is ".jpg" or ".jpeg" && isJpeg))
            throw new InvalidDataException("Only PNG/JPEG images whose bytes match their extension are imported.");
        var resultPath = Path.Combine(workspace.ResultsDirectory, SanitizeResultFileName(request.ResultFileName, extension));
        var receiptPath = Path.Combine(workspace.ImportReceiptsDirectory, Path.GetFileNameWithoutExtension(requestPath) + ".md");
        RenderReturnContract.ValidateHostWritePath(resultPath);
        RenderReturnContract.ValidateHostWritePath(receiptPath);
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
        var already = File.Exists(resultPath);
        if (already && !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(resultPath))).Equals(sha256, StringComparison.Ordinal))
            throw new InvalidDataException("RESULT_EXISTS: a different image already exists under this result name; it is never replaced.");
        if (!already)
        {
            var temporary = Path.Combine(workspace.ResultsDirectory, $".{Path.GetFileName(resultPath)}.{Guid.NewGuid():N}.tmp");
            try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, resultPath, overwrite: false); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        if (!already || !File.Exists(receiptPath))
            StationDocumentStore.WriteAtomically(receiptPath,
                $"# Render import receipt\n\n- Request: `rendering/imports/{Path.GetFileName(requestPath)}`\n- Source: `{source}`\n" +
                $"- Result: `rendering/results/{Path.GetFileName(resultPath)}`\n- SHA-256: `{sha256}`\n- Bytes: {bytes.Length}\n- Imported at: {DateTimeOffset.UtcNow:O}\n");
        return new ViewportRenderImportResult(Path.GetFullPath(requestPath), resultPath, receiptPath, sha256, already);
    }

    /// <summary>Advisory only: NeedsReview never blocks the capture or its render request.</summary>
    public static ViewportCaptureQualityAssessment AssessCaptureQuality(int width, int height, int sampleCount,
        double luminanceStandardDeviation, double dominantRedFraction, double edgeFraction)
    {
        var issues = new List<string>();
        if (sampleCount == 0) issues.Add("no_pixels_sampled");
        if (luminanceStandardDeviation < 4) issues.Add("nearly_blank_image");
        if (dominantRedFraction > 0.25) issues.Add("red_highlight_dominant");
        if (edgeFraction < 0.002) issues.Add("very_few_edges");
        return new ViewportCaptureQualityAssessment(CaptureQualitySchema, issues.Count == 0 ? "Ready" : "NeedsReview", width, height, sampleCount,
            luminanceStandardDeviation, dominantRedFraction, edgeFraction, issues);
    }

    public static string WriteCaptureQualityReport(ViewportRenderWorkspace workspace, string imagePath, ViewportCaptureQualityAssessment quality)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var path = Path.Combine(workspace.CaptureQualityDirectory, Path.GetFileNameWithoutExtension(imagePath) + ".json");
        StationDocumentStore.WriteAtomically(path, JsonSerializer.Serialize(quality, JsonOptions) + "\n");
        return path;
    }

    private const string Readme = """
# DaltaLor rendering

- `viewport_inputs/`: viewport captures (immutable source evidence).
- `requests/`: one render request per capture; not upload authority.
- `capture_quality/`: advisory capture quality reports.
- `imports/`: one `daltalor-render-result-import/v1` JSON per returned image; receipts in `imports/receipts/`.
- `results/`: imported results, written only by DaltaLor.

""";
}
