/*
 * Prepares texture inputs and records bakes for Rhino: texture requests become Markdown files for
 * a person to act on, requested images are resolved inside two rendering folders, checked by their
 * leading bytes and copied to a hash-named file, and each bake writes a timestamped receipt plus a
 * latest copy. PrepareTexture's result supplies WriteReceipt's texture fields.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// A validated PNG/JPEG from rendering/results or rendering/textures, staged by hash under
/// rendering/bake_textures so later edits of the source never change a baked material.
/// </summary>
public sealed record RhinoBakePreparedTexture(string SourcePath, string TexturePath, string Sha256);

public static partial class RhinoBakeContract
{
    private static readonly JsonSerializerOptions ReceiptJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Writes rendering/texture_requests/&lt;material&gt;.md for a human-approved texture turn; nothing
    /// is sent. An unchanged request is not rewritten.
    /// </summary>
    public static string CreateTextureRequest(ProjectLayout layout, string materialName, string prompt)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(materialName);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        // MachineIdentifier builds the file name, e.g. "Stahl Grün" becomes Stahl_Gruen.md; a name
        // with no usable characters falls back to material.md, and names that map alike share one
        // file.
        string path = Path.Combine(layout.RootDirectory, "rendering", "texture_requests", MachineIdentifier.FromDisplayName(materialName, "material", 80) + ".md");
        string content = "# Texture request\n\n- Material: " + materialName + "\n- Status: waiting for explicit human approval of one image turn\n"
            + "- Import the result as PNG/JPEG into rendering/textures, then name it in Texture Image.\n\n## Prompt\n\n" + prompt.Trim() + "\n";
        // The prompt is trimmed, so a request differing only in surrounding whitespace leaves the
        // file untouched.
        if (!File.Exists(path) || File.ReadAllText(path) != content) StationDocumentStore.WriteAtomically(path, content);
        return path;
    }

    /// <summary>
    /// Null for a blank request. A file name is looked up in rendering/results and rendering/textures;
    /// a path must lie below one of them. The bytes must be PNG or JPEG.
    /// </summary>
    public static RhinoBakePreparedTexture? PrepareTexture(ProjectLayout layout, string? requested)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (string.IsNullOrWhiteSpace(requested)) return null;
        string rendering = Path.Combine(layout.RootDirectory, "rendering");
        string[] roots = [Path.GetFullPath(Path.Combine(rendering, "results")), Path.GetFullPath(Path.Combine(rendering, "textures"))];
        // Path.Combine returns an absolute request unchanged and GetFullPath resolves '..'
        // segments, so the StartsWith test against root plus separator is what keeps every
        // candidate inside one of the two folders; the separator also stops a sibling such as
        // results2 from matching.
        string[] found = roots.Select(root => Path.GetFullPath(Path.Combine(root, requested!.Trim())))
            .Where(path => File.Exists(path) && roots.Any(root => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An absolute path yields the same candidate from both roots and Distinct folds it into
        // one; a bare name present in both folders leaves two and is refused.
        if (found.Length != 1)
            throw new InvalidDataException(found.Length == 0
                ? $"Texture '{requested}' was not found in rendering/results or rendering/textures."
                : $"Texture '{requested}' is ambiguous between rendering/results and rendering/textures.");
        byte[] bytes = File.ReadAllBytes(found[0]);
        // The extension comes from the leading bytes, not the file name, so the staged copy is
        // named by its content type.
        string extension = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 ? ".png"
            : bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? ".jpg"
            : throw new InvalidDataException($"Texture '{Path.GetFileName(found[0])}' is not a PNG or JPEG image.");
        string sha = Convert.ToHexString(SHA256.HashData(bytes));
        // Naming the copy by lowercase hash means identical bytes from any source share one staged
        // file, which is not rewritten once present.
        string staged = Path.Combine(rendering, "bake_textures", sha.ToLowerInvariant() + extension);
        if (!File.Exists(staged))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            // Writing to a unique temp name and then moving means the staged name never shows a
            // half-written file; overwrite tolerates another writer finishing first.
            string temp = staged + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, staged, overwrite: true);
        }
        return new RhinoBakePreparedTexture(found[0], staged, sha);
    }

    /// <summary>
    /// Writes bake/receipts/&lt;time&gt;_&lt;batch&gt;_&lt;component&gt;.json and bake/latest.json with status Baked;
    /// returns the immutable receipt path.
    /// </summary>
    public static string WriteReceipt(ProjectLayout layout, Guid componentId, Guid batchId, string layerPath, string materialName,
        RhinoBakePreparedTexture? texture, IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(layout);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The IDs are materialised once so objectCount and objectIds agree.
        string[] ids = objectIds.Select(id => id.ToString("D")).ToArray();
        string json = JsonSerializer.Serialize(new
        {
            schema = "daltalor-rhino-bake-receipt/v1",
            status = "Baked",
            componentId = componentId.ToString("D"),
            batchId = batchId.ToString("D"),
            layerPath,
            materialName,
            texturePath = texture?.TexturePath,
            textureSourcePath = texture?.SourcePath,
            textureSha256 = texture?.Sha256,
            objectCount = ids.Length,
            objectIds = ids,
            bakedAtUtc = now.UtcDateTime.ToString("O"),
        }, ReceiptJsonOptions) + Environment.NewLine;
        string directory = Path.Combine(layout.RootDirectory, "bake");
        string receipt = Path.Combine(directory, "receipts", $"{now.UtcDateTime:yyyyMMdd_HHmmssfff}_{batchId:N}_{componentId.ToString("N")[..8]}.json");
        StationDocumentStore.WriteAtomically(receipt, json);
        // The receipt is written first, so a failure writing it leaves latest.json at the previous
        // bake.
        StationDocumentStore.WriteAtomically(Path.Combine(directory, "latest.json"), json);
        return receipt;
    }
}
