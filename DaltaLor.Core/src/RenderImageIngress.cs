/*
 * Accepts a base64 render image returned through the MCP tool and stores it once under
 * rendering/incoming of a generated project. Stage requires a matching viewport capture and a
 * render request younger than 24 hours. It decodes the image, sniffs it as PNG or JPEG, and writes
 * it through a temporary file while holding a per-capture lock. The import JSON is returned rather
 * than written, and an existing import file is only read to refuse a conflicting one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaLor.Core;

public sealed record RenderImageIngressResult(
    string SourceImagePath,
    string ImportRequestPath,
    string ImportJson,
    string Sha256);

/// <summary>
/// Bounds a generated project's native MCP image return to its one request file.
/// No outbound network call happens here.
/// </summary>
public static class RenderImageIngress
{
    /// <summary>
    /// This is 52,428,800 bytes. It bounds the decoded image and, through its base64 length, the
    /// encoded input.
    /// </summary>
    public const int MaximumBytes = 50 * 1024 * 1024;
    public const string ToolName = "daltalor_return_render_image";

    public static string DirectoryPath(string projectRoot) =>
        Path.Combine(projectRoot, "rendering", "incoming");

    public static RenderImageIngressResult Stage(string projectRoot, string captureName, string imageBase64)
    {
        // \A and \z anchor the whole string, so 1 to 120 letters, digits, underscores or hyphens
        // pass, while "a/b", "x.png" or a trailing newline fail.
        if (!Regex.IsMatch(captureName, @"\A[A-Za-z0-9_-]{1,120}\z"))
            throw new InvalidDataException("Use the exact capture stem, without a path or extension.");

        var root = Path.GetFullPath(projectRoot);
        if (root.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("A local project is required.");
        if (!Path.GetFileName(root).Equals("DaltaLor", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(root, "project", "project_manifest.json")))
            throw new InvalidDataException("Image return requires the confirmed generated project root.");

        var viewportPath = Path.Combine(root, "rendering", "viewport_inputs", captureName + ".png");
        var requestPath = Path.Combine(root, "rendering", "requests", captureName + ".md");
        RenderReturnContract.ValidateHostWritePath(viewportPath);
        RenderReturnContract.ValidateHostWritePath(requestPath);
        if (!File.Exists(viewportPath) || !File.Exists(requestPath))
            throw new InvalidDataException("Image return requires the existing matching viewport and render request.");

        // A negative age means a last-write time in the future. Both that and an age over 24 hours
        // reject the return.
        var requestAge = DateTime.UtcNow - File.GetLastWriteTimeUtc(requestPath);
        if (requestAge < TimeSpan.Zero || requestAge > TimeSpan.FromHours(24))
            throw new InvalidDataException("The matching render request has expired.");

        // A data URI passes only with the exact PNG or JPEG base64 header before the first comma,
        // and only the payload after the comma is kept. Any other data: prefix, such as a
        // text/plain URI, is rejected.
        if (imageBase64.StartsWith("data:", StringComparison.Ordinal))
        {
            var comma = imageBase64.IndexOf(',');
            if (comma < 0 || imageBase64[..comma] is not ("data:image/png;base64" or "data:image/jpeg;base64"))
                throw new InvalidDataException("Only PNG/JPEG base64 image results are accepted; no URL fetching.");
            imageBase64 = imageBase64[(comma + 1)..];
        }

        // Checks the length before decoding: (52,428,800 + 2) / 3 * 4 = 69,905,068 characters, the
        // base64 size of 50 MB rounded up to whole four-character groups.
        if (imageBase64.Length == 0 || imageBase64.Length > (MaximumBytes + 2) / 3 * 4)
            throw new InvalidDataException("Image return is empty or exceeds 50 MB.");

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(imageBase64);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Image result is not base64.");
        }

        // At least 8 bytes are required so the header checks below can index them without range
        // errors.
        if (bytes.Length < 8 || bytes.Length > MaximumBytes)
            throw new InvalidDataException("Image return is empty or exceeds 50 MB.");

        var isPng = bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var isJpeg = bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!isPng && !isJpeg)
            throw new InvalidDataException("Only PNG/JPEG image bytes are accepted.");

        // The header match picks the extension: PNG gives .png, otherwise JPEG gives .jpg.
        var fileName = captureName + "_render" + (isPng ? ".png" : ".jpg");
        var imagePath = Path.Combine(DirectoryPath(root), fileName);
        var importPath = Path.Combine(root, "rendering", "imports", captureName + ".json");
        RenderReturnContract.ValidateHostWritePath(imagePath);
        RenderReturnContract.ValidateHostWritePath(importPath);

        var importJson = JsonSerializer.Serialize(new
        {
            schema = "daltalor-render-result-import/v1",
            sourceImagePath = imagePath,
            resultFileName = fileName,
        });
        // An existing import file must equal this JSON after trimming. Repeating the same return
        // therefore passes, while a different path or name is refused.
        if (File.Exists(importPath) && File.ReadAllText(importPath).Trim() != importJson)
            throw new InvalidDataException("A different import request already exists for this capture.");

        Directory.CreateDirectory(DirectoryPath(root));
        var lockPath = Path.Combine(DirectoryPath(root), captureName + ".return.lock");
        RenderReturnContract.ValidateHostWritePath(lockPath);
        // The lock file is held with FileShare.None until Stage returns. A concurrent return for
        // the same capture then fails with an IOException instead of racing the checks below.
        using var returnLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
        // If the same bytes are already stored, the existing result is returned, so retries are
        // idempotent; different bytes throw.
        if (File.Exists(imagePath))
        {
            using var existing = File.OpenRead(imagePath);
            if (!Convert.ToHexString(SHA256.HashData(existing)).Equals(sha256, StringComparison.Ordinal))
                throw new InvalidDataException("An image already exists for this capture. It must not be replaced.");
            return new RenderImageIngressResult(imagePath, importPath, importJson, sha256);
        }

        // Catches an image stored under the other extension, for example name_render.jpg when this
        // return is PNG.
        if (Directory.Exists(DirectoryPath(root))
            && Directory.EnumerateFiles(DirectoryPath(root), captureName + "_render.*").Any())
            throw new InvalidDataException("An image already exists for this capture.");

        Directory.CreateDirectory(DirectoryPath(root));
        // The bytes go to a unique temporary file, are flushed to disk, and are then moved, so
        // imagePath is not created until the whole image is written. Move with overwrite false
        // throws if the target appeared meanwhile.
        var tempPath = imagePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(true);
            }

            File.Move(tempPath, imagePath, false);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed; after a successful
            // move it no longer exists.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }

        return new RenderImageIngressResult(imagePath, importPath, importJson, sha256);
    }
}
