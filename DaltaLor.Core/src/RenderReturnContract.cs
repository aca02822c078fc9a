/*
 * Validates the folders from which rendered images may be imported, and writes the two JSON files
 * an agent reads back: a capabilities discovery file and a status file for each import request.
 * ValidateSourceDirectory checks that a folder is local, narrow and free of links.
 * ValidateSourceSelection adds a check that the folder is not the project's own result
 * destination, and SourceApprovalMessage builds the approval prompt on top of that.
 * RenderReturnSession holds the approved folders for one open document and hands them to
 * WriteCapabilities. Before each host write, ValidateHostWritePath checks the target path.
 */
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>Desktop-local read-only discovery locator for the bounded render-import loop.</summary>

public static class RenderReturnContract
{
    public const string CapabilitiesRelativePath = "agent/runtime/render_return.json";
    public const string StatusSchema = "daltalor-render-import-status/v1";
    /// <summary>
    /// Indented output keeps the serialized text stable, so WriteCapabilities can compare it with
    /// the existing file by plain string equality.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static string ProjectResultDirectory(ProjectLayout layout) => Path.GetFullPath(Path.Combine(layout.RootDirectory, "rendering", "results"));

    public static string ValidateSourceSelection(ProjectLayout layout, string directory)
    {
        var selected = ValidateSourceDirectory(directory);
        // The trailing separator is trimmed here and added back in the StartsWith check. For a
        // destination of D:\p\rendering\results, the folder D:\p\rendering\results\a is rejected
        // but D:\p\rendering\results-old is accepted.
        var destination = ProjectResultDirectory(layout).TrimEnd(Path.DirectorySeparatorChar);
        if (selected.Equals(destination, StringComparison.OrdinalIgnoreCase) || selected.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("This is the project's result DESTINATION, not the image tool's SOURCE folder.\nChoose the actual output folder named by your image tool. Nothing was authorized.");
        }
        return selected;
    }

    public static string SourceApprovalMessage(ProjectLayout layout, string directory)
    {
        // Validating first means an invalid folder throws before any approval text is shown.
        var selected = ValidateSourceSelection(layout, directory);
        return "Allow requested PNG/JPEG imports (up to 50 MB) from this SOURCE and its subfolders?\n\n" +
            "Image tool SOURCE:\n" + selected + "\n\nProject DESTINATION (not the source):\n" + ProjectResultDirectory(layout) + "\n\n" +
            "For this document session only. Closing, Save As or revocation removes permission. No image generation, upload, provider or billing permission is granted.";
    }

    public static string ValidateSourceDirectory(string directory)
    {
        // Rejects relative paths, rooted paths with no drive such as \foo (root "\"),
        // drive-relative paths such as C:foo (root "C:", matched by the two-character list
        // pattern), and UNC paths starting with two backslashes.
        if (!Path.IsPathRooted(directory) || Path.GetPathRoot(directory) is "\\" or [_, ':'] || directory.StartsWith("\\\\", StringComparison.Ordinal))
            throw new InvalidDataException("Choose a local absolute image-output folder, not a network location.");
        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        // Only the last path segment is compared here. The ancestor walk below checks the .git and
        // .ssh names at every level.
        if (new[] { ".codex", ".hermes", ".config" }.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose the dedicated image-output folder, not an agent settings folder.");
        var broad = new[] { Path.GetPathRoot(full), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) };
        // Only an exact match is refused, so subfolders of these places are allowed. Both sides
        // are trimmed, so the drive root C:\ becomes C: on each side and matches. Empty entries,
        // which GetFolderPath returns for folders with no path, are skipped.
        if (broad.Any(root => !string.IsNullOrEmpty(root) && full.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Choose a dedicated image-output subfolder, not a broad personal or system folder.");
        var current = new DirectoryInfo(full);
        if (!current.Exists) throw new DirectoryNotFoundException("The selected image-output folder does not exist.");
        // Walks from the selected folder up to the drive root. A reparse point or a .git or .ssh
        // name at any level rejects the whole selection.
        while (current != null)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Image-output folders may not contain symbolic links or junctions.");
            if (current.Name.Equals(".git", StringComparison.OrdinalIgnoreCase) || current.Name.Equals(".ssh", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Repository metadata and credential folders are not image-output folders.");
            current = current.Parent;
        }
        return full;
    }
    public static void WriteCapabilities(ProjectLayout layout, IReadOnlyList<string> humanApprovedDirectories)
    {
        // The capabilities file sits at a fixed location under the project root, so discovery
        // never depends on the session state.
        var path = Path.Combine(layout.RootDirectory, CapabilitiesRelativePath);
        // The path is checked before the directory is created, so an occupied or linked ancestor
        // fails the call before anything is written.
        ValidateHostWritePath(path);
        var json = JsonSerializer.Serialize(new
        {
            schema = "daltalor-render-return-capabilities/v1",
            available = true,
            tool = new
            {
                toolName = "daltalor_return_render_image",
                parameters = "Exact PNG/JPEG bytes from the approved image result as base64 or data URI, plus matching captureName and projectDirectory. No source-file path or URL.",
                maximumImageBytes = 52428800,
                noticeRequired = false,
                callWhen = "Use only if this tool is actually callable AND the agent can forward actual image-tool bytes unchanged. Discovery does not install tools or prove availability. Otherwise use the known approved source-path route; never invent calls, bytes or paths."
            },
            builtInImageOutputDirectory = ViewportRenderWorkspaceStore.BuildDefaultHermesImageCacheDirectory(),
            builtInImageOutputDirectories = ViewportRenderWorkspaceStore.BuildDefaultImageOutputDirectories(),
            humanApprovedImageOutputDirectories = humanApprovedDirectories,
            projectDestinationNotSource = ProjectResultDirectory(layout),
            sourcePathScope = "Current open document session only; Save As, closing or revocation clears them.",
            reviewedAfterSourceChange = "No extra approval for a source within builtInImageOutputDirectory, builtInImageOutputDirectories or a matching humanApprovedImageOutputDirectories root. Only for a known source outside these roots, briefly explain why and name the exact SOURCE folder: Agent Start > Authorize image output folder for this session. Not the project result DESTINATION. Keep this action separate from the capture question. After confirmation, reread this discovery and verify the actual source before generating; unknown/mismatched source means stop.",
            statusStatePath = "rendering/imports/status/<import-request-name>.json",
            outputLimit = "Separate explicit one-image approval and the installation-approved subscription channel only. This local capability grants no provider, model, network or billing permission.",
            authority = "Read-only discovery, never authority. The host does not load grants from this file."
        }, JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is rewritten only when its content would change. An unchanged grant list leaves
        // the existing file untouched.
        if (!File.Exists(path) || File.ReadAllText(path) != json) StationDocumentStore.WriteAtomically(path, json);
    }

    public static string StatusPath(ViewportRenderWorkspace workspace, string requestPath)
    {
        var request = Path.GetFullPath(requestPath);
        // The request must sit directly in ImportsDirectory, not in a subfolder, and have a .json
        // extension. For example, imports/a.json is accepted, while imports/sub/a.json and
        // imports/a.txt throw.
        if (!string.Equals(Path.GetDirectoryName(request), Path.GetFullPath(workspace.ImportsDirectory), StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(request).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Import status requires a direct project import request.");
        // The status file keeps the request's file name under a status subfolder, so
        // imports/a.json maps to imports/status/a.json.
        return Path.Combine(workspace.ImportsDirectory, "status", Path.GetFileName(request));
    }

    /// <summary>Writes the import state the agent reads back from <c>rendering/imports/status/</c>.</summary>
    public static void WriteStatus(ViewportRenderWorkspace workspace, string requestPath, string state, string code, bool retryable, string message,
        ViewportRenderImportResult? result = null, bool? openRequested = null)
    {
        var path = StatusPath(workspace, requestPath);
        ValidateHostWritePath(path);
        // Each call replaces the whole status document. When no result is passed, the result
        // fields are serialized as null, not left out.
        StationDocumentStore.WriteAtomically(path, JsonSerializer.Serialize(new
        {
            schema = StatusSchema, state, reasonCode = code, retryable, message,
            resultPath = result?.ResultPath, receiptPath = result?.ReceiptPath, sha256 = result?.Sha256, alreadyImported = result?.AlreadyImported,
            opened = openRequested, updatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
        }, JsonOptions));
    }

    /// <summary>
    /// The window is zero to thirty seconds inclusive after the request file's time. A request
    /// modified at T may be retried at T+30s but not at T+31s. A modification time later than now
    /// is refused.
    /// </summary>
    public static bool IoRetryAllowed(DateTimeOffset requestModifiedAt, DateTimeOffset now) => now >= requestModifiedAt && now - requestModifiedAt <= TimeSpan.FromSeconds(30);

    public static void ValidateHostWritePath(string path)
    {
        // Walks every ancestor of the target up to the root. Ancestors that do not exist yet are
        // not checked for attributes, but a file standing where a directory is needed is rejected.
        for (var parent = new DirectoryInfo(Path.GetDirectoryName(path)!); parent != null; parent = parent.Parent)
        {
            if (File.Exists(parent.FullName)) throw new InvalidDataException("Host proof directory is occupied by a file.");
            if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Import status path contains a reparse point.");
        }
        // The target itself is checked only when it already exists. A new file passes as long as
        // no directory occupies its name.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Import status may not be a reparse point.");
        if (Directory.Exists(path)) throw new InvalidDataException("Host proof file is occupied by a directory.");
    }
}
// Internal only; never serialized to a project and never granted routing authority.
public sealed class RenderReturnSession
{
    /// <summary>
    /// Grants belong to one document path. Any other path, compared case-insensitively, starts an
    /// empty list.
    /// </summary>
    string _documentPath = string.Empty;
    readonly List<string> _directories = [];
    public IReadOnlyList<string> ForDocument(string documentPath)
    {
        if (!string.Equals(_documentPath, documentPath, StringComparison.OrdinalIgnoreCase)) { _documentPath = documentPath; _directories.Clear(); }
        // Returns a copy, so callers cannot change the stored list.
        return _directories.ToArray();
    }
    public void AuthorizeFromHumanUi(string documentPath, string directory)
    {
        if (string.IsNullOrWhiteSpace(documentPath)) throw new InvalidOperationException("Save the document before authorizing an image-output folder.");
        // Called first so that grants from a previously open document are cleared before the new
        // folder is added.
        ForDocument(documentPath);
        var full = RenderReturnContract.ValidateSourceDirectory(directory);
        // A folder that is already granted returns quietly, even when the list is full, because
        // this check comes before the limit.
        if (_directories.Contains(full, StringComparer.OrdinalIgnoreCase)) return;
        // The limit allows four folders. A fifth distinct folder throws until Revoke is called.
        if (_directories.Count >= 4) throw new InvalidOperationException("At most four image-output folders per session. Revoke unused grants first.");
        _directories.Add(full);
    }
    /// <summary>
    /// Clears the folders but keeps the document path, so the next ForDocument call with the same
    /// document returns an empty list.
    /// </summary>
    public void Revoke() => _directories.Clear();
}
