/*
 * Creates, lists, checks and restores backups of a project's control files, its station markdown
 * files and, at full scope, the whole project tree. Save gathers source files by scope and copies
 * them into a hidden staging folder. It records each file's length and SHA-256 in a JSON manifest,
 * moves the folder into place and checks it again. List reads manifests under the "unified"
 * folder, and Select and ReadSubset build on it. Scopes map to content flags, so a backup can
 * serve any restore scope whose flags it holds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace DaltaLor.Core;

public static class UnifiedBackupStore
{
    private const string ManifestName = "backup_manifest.json";
    /// <summary>
    /// Controls and StationMarkdown are single flags, ControlsAndStationMarkdown combines them, and
    /// FullProject adds its own flag on top of both. An undefined enum value throws.
    /// </summary>
    public static UnifiedBackupContent ToRequiredContent(UnifiedBackupScope scope) => scope switch
    {
        UnifiedBackupScope.Controls => UnifiedBackupContent.Controls,
        UnifiedBackupScope.StationMarkdown => UnifiedBackupContent.StationMarkdown,
        UnifiedBackupScope.ControlsAndStationMarkdown => UnifiedBackupContent.Controls | UnifiedBackupContent.StationMarkdown,
        UnifiedBackupScope.FullProject => UnifiedBackupContent.Controls | UnifiedBackupContent.StationMarkdown | UnifiedBackupContent.FullProject,
        _ => throw new System.ArgumentOutOfRangeException(nameof(scope)),
    };

    public static bool IsCompatible(UnifiedBackupContent captured, UnifiedBackupScope restoreScope)
    {
        UnifiedBackupContent required = ToRequiredContent(restoreScope);
        // This is a subset test. Captured Controls|StationMarkdown against the StationMarkdown
        // scope gives StationMarkdown & required == required, so it is true; against FullProject
        // the FullProject bit is missing, so it is false.
        return (captured & required) == required;
    }

    public static UnifiedBackupEntry Save(
        ProjectLayout layout, UnifiedBackupScope scope, string? requestedName,
        IReadOnlyCollection<string>? controlFiles = null,
        System.Func<System.DateTimeOffset>? clock = null, System.Func<System.Guid>? idFactory = null)
    {
        System.ArgumentNullException.ThrowIfNull(layout);
        // The clock and the id factory can be injected; the defaults are the current UTC time and
        // a fresh Guid.
        clock ??= static () => System.DateTimeOffset.UtcNow;
        idFactory ??= System.Guid.NewGuid;
        layout.EnsureProjectDirectories();

        UnifiedBackupContent captured = ToRequiredContent(scope);
        List<BackupSource> sources = CollectSources(layout, scope, controlFiles ?? System.Array.Empty<string>());
        // An empty scope is rejected before any folder is created.
        if (sources.Count == 0) throw new System.InvalidOperationException("The selected backup scope contains no files yet.");

        System.DateTimeOffset created = clock().ToUniversalTime();
        string display = BuildUniqueDisplayName(layout, requestedName);
        // The id joins a timestamp to the second, the sanitized display name and the Guid as 32
        // hex digits without hyphens, so two saves in the same second under the same name still
        // differ.
        string id = $"{created:yyyyMMdd_HHmmss}Z_{Sanitize(display)}_{idFactory():N}";
        string kindRoot = Path.Combine(layout.BackupsDirectory, "unified");
        // The backup is built in a ".staging_" folder, which List skips, so a half-written backup
        // is never listed. Directory.Move then publishes it in one step.
        string staging = Path.Combine(kindRoot, ".staging_" + id);
        string finalDir = Path.Combine(kindRoot, id);
        Directory.CreateDirectory(staging);
        try
        {
            List<UnifiedBackupFile> files = new();
            foreach (var source in sources)
            {
                string payload = Path.Combine("payload", source.RelativePath);
                string target = ResolveUnder(staging, payload);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source.Path, target, overwrite: false);
                // The hash is taken from the copied file rather than the source, so the manifest
                // describes exactly what landed in the payload.
                byte[] bytes = File.ReadAllBytes(target);
                files.Add(new UnifiedBackupFile(source.RelativePath.Replace('\\', '/'), payload.Replace('\\', '/'),
                    source.Content, bytes.LongLength, System.Convert.ToHexString(SHA256.HashData(bytes)), source.StationId));
            }
            UnifiedBackupManifest manifest = new()
            {
                BackupId = id, DisplayName = display, CreatedAtUtc = created.ToString("O"), CapturedContent = captured,
                SourceDocumentName = Path.GetFileName(layout.GrasshopperDocumentPath), Files = files,
            };
            // The manifest is written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(staging, ManifestName), JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(false));
            Directory.CreateDirectory(kindRoot);
            Directory.Move(staging, finalDir);
            var entry = new UnifiedBackupEntry(finalDir, manifest);
            // Each payload is read back from its final location before the entry is returned.
            Verify(entry);
            return entry;
        }
        catch
        {
            // A partial staging folder is deleted and the original exception is rethrown.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    public static IReadOnlyList<UnifiedBackupEntry> List(ProjectLayout layout, UnifiedBackupScope? compatibleWith = null)
    {
        string root = Path.Combine(layout.BackupsDirectory, "unified");
        if (!Directory.Exists(root)) return System.Array.Empty<UnifiedBackupEntry>();

        List<UnifiedBackupEntry> result = new();
        foreach (string directory in Directory.EnumerateDirectories(root).Where(path => !Path.GetFileName(path).StartsWith(".staging_", System.StringComparison.Ordinal)))
        {
            string manifestPath = Path.Combine(directory, ManifestName);
            if (!File.Exists(manifestPath)) continue;
            try
            {
                var manifest = JsonSerializer.Deserialize<UnifiedBackupManifest>(File.ReadAllText(manifestPath), JsonOptions);
                // A manifest with any other schema string is skipped rather than treated as an
                // error.
                if (manifest is null || manifest.SchemaVersion != "daltalor-unified-backup/v1") continue;
                if (compatibleWith is null || IsCompatible(manifest.CapturedContent, compatibleWith.Value))
                    result.Add(new UnifiedBackupEntry(directory, manifest));
            }
            catch (JsonException) { /* Hidden malformed metadata must never block or alter restoration. */ }
        }
        // Sorting is ordinal on the stored round-trip string. Save always writes UTC in the fixed
        // "O" format, so for those manifests string order is time order, newest first.
        return result.OrderByDescending(static entry => entry.Manifest.CreatedAtUtc, System.StringComparer.Ordinal).ToArray();
    }

    public static UnifiedBackupEntry Select(ProjectLayout layout, string backupId, UnifiedBackupScope scope)
    {
        IReadOnlyList<UnifiedBackupEntry> inventory = List(layout, scope);
        // A blank id picks the newest compatible backup; otherwise the id match ignores case.
        var selected = string.IsNullOrWhiteSpace(backupId) ? inventory.FirstOrDefault() : inventory.FirstOrDefault(candidate => candidate.Manifest.BackupId.Equals(backupId, System.StringComparison.OrdinalIgnoreCase));
        // This also throws when the backup exists but lacks the flags the scope needs, because
        // List has already filtered it out.
        if (selected is null) throw new System.InvalidOperationException($"Compatible backup '{backupId}' was not found.");
        Verify(selected);
        return selected;
    }

    public static IReadOnlyList<(UnifiedBackupFile File, byte[] Data)> ReadSubset(UnifiedBackupEntry entry, UnifiedBackupScope scope)
    {
        Verify(entry);
        if (!IsCompatible(entry.Manifest.CapturedContent, scope))
            throw new System.InvalidOperationException($"Backup '{entry.Manifest.DisplayName}' does not contain the selected restore scope.");
        var required = ToRequiredContent(scope);
        // FullProject returns every file. Other scopes keep files whose flags overlap the required
        // ones. For example, ControlsAndStationMarkdown drops files flagged only FullProject.
        return entry.Manifest.Files
            .Where(file => scope == UnifiedBackupScope.FullProject || (file.Content & required) != 0)
            .Select(file => (file, File.ReadAllBytes(ResolveUnder(entry.DirectoryPath, file.PayloadPath))))
            .ToArray();
    }

    public static string RestoreFullProject(ProjectLayout layout, UnifiedBackupEntry entry)
    {
        if (!entry.Manifest.CapturedContent.HasFlag(UnifiedBackupContent.FullProject))
            throw new System.InvalidOperationException("The selected backup is not a Full Project backup.");
        Verify(entry);
        string parent = Path.GetDirectoryName(layout.GrasshopperDocumentPath)!;
        // The restore goes into a new sibling folder named after the document plus a local
        // timestamp, with _2, _3 and so on added on collision. The current project folder is never
        // written to.
        string baseName = Path.GetFileNameWithoutExtension(layout.GrasshopperDocumentPath) + "_restored_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string target = Path.Combine(parent, baseName);
        for (int suffix = 2; Directory.Exists(target); suffix++) target = Path.Combine(parent, baseName + "_" + suffix.ToString());
        Directory.CreateDirectory(target);
        foreach (var (file, bytes) in ReadSubset(entry, UnifiedBackupScope.FullProject))
        {
            // Files go back by RelativePath, so the document lands at the target root and the
            // other files under "DaltaLor". ResolveUnder rejects any path that escapes the target.
            string destination = ResolveUnder(target, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, bytes);
        }
        string document = Path.Combine(target, entry.Manifest.SourceDocumentName);
        // When the document was restored, the project manifest is loaded or created for a layout
        // built from it, passing Guid.Empty.
        if (File.Exists(document)) ProjectManifestStore.LoadOrCreate(ProjectLayout.FromDocument(document, System.Guid.Empty));
        return target;
    }

    public static void Verify(UnifiedBackupEntry entry)
    {
        // After the schema check, each file's length and hex SHA-256 must match; the hash
        // comparison ignores case. A missing payload file throws from ReadAllBytes.
        if (entry.Manifest.SchemaVersion != "daltalor-unified-backup/v1")
            throw new System.IO.InvalidDataException($"Unsupported unified backup schema.");
        foreach (var file in entry.Manifest.Files)
        {
            byte[] bytes = File.ReadAllBytes(ResolveUnder(entry.DirectoryPath, file.PayloadPath));
            if (bytes.LongLength != file.Length || !System.Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(file.Sha256, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException($"Backup payload verification failed for '{file.RelativePath}'.");
        }
    }

    private static List<BackupSource> CollectSources(ProjectLayout layout, UnifiedBackupScope scope, IReadOnlyCollection<string> controlFiles)
    {
        // Keys are payload-relative paths compared without case, and a later TryAdd for the same
        // key replaces the earlier entry.
        Dictionary<string, BackupSource> sources = new(System.StringComparer.OrdinalIgnoreCase);
        void TryAdd(string path, string relative, UnifiedBackupContent content, string? stationId = null)
        { if (File.Exists(path)) sources[relative] = new BackupSource(path, relative, content, stationId); }

        if (scope is UnifiedBackupScope.Controls or UnifiedBackupScope.ControlsAndStationMarkdown or UnifiedBackupScope.FullProject)
        {
            foreach (string file in controlFiles.Where(File.Exists))
            {
                string under = Path.GetRelativePath(layout.RootDirectory, file);
                // Control files are stored under "DaltaLor" plus their path relative to the
                // project root; files that do not exist are skipped.
                TryAdd(file, Path.Combine("DaltaLor", under), UnifiedBackupContent.Controls);
            }
        }
        if (scope is UnifiedBackupScope.StationMarkdown or UnifiedBackupScope.ControlsAndStationMarkdown or UnifiedBackupScope.FullProject)
        {
            var files = Directory.Exists(layout.StationsDirectory)
                ? Directory.EnumerateFiles(layout.StationsDirectory, "station.md", SearchOption.AllDirectories)
                : System.Array.Empty<string>();
            foreach (string file in files)
            {
                string? id = null;
                // If the station file cannot be parsed, the id stays null and the file is still
                // backed up.
                try { id = StationParser.Parse(File.ReadAllText(file)).Definition.StationId; } catch { }
                string under = Path.GetRelativePath(layout.RootDirectory, file);
                TryAdd(file, Path.Combine("DaltaLor", under), UnifiedBackupContent.StationMarkdown, id);
            }
        }
        if (scope == UnifiedBackupScope.FullProject)
        {
            // The Grasshopper document is stored at the payload root under its file name.
            TryAdd(layout.GrasshopperDocumentPath, Path.GetFileName(layout.GrasshopperDocumentPath), UnifiedBackupContent.FullProject);
            // Enumerate the actual project root so that every file outside the excluded
            // folders enters the Full Project payload.
            foreach (string file in Directory.EnumerateFiles(layout.RootDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(layout.RootDirectory, file);
                // Only paths that start with "backups" or ".hermes-secure" followed by a separator
                // are excluded, so a file named just "backups" at the root is kept.
                if (relative.StartsWith("backups" + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) ||
                    relative.StartsWith(".hermes-secure" + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)) continue;
                string destination = Path.Combine("DaltaLor", relative);
                // Files already added as controls or station markdown keep those flags instead of
                // becoming FullProject.
                if (!sources.ContainsKey(destination)) TryAdd(file, destination, UnifiedBackupContent.FullProject);
            }
        }
        return sources.Values.ToList();
    }

    private static string BuildUniqueDisplayName(ProjectLayout layout, string? requested)
    {
        // A blank name defaults to "V1". Matching ignores case, so if "V1" and "v1 (2)" exist, the
        // result is "V1 (3)".
        string baseName = string.IsNullOrWhiteSpace(requested) ? "V1" : requested.Trim();
        var used = List(layout).Select(entry => entry.Manifest.DisplayName).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(baseName)) return baseName;
        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{baseName} ({suffix})";
            if (!used.Contains(candidate)) return candidate;
        }
    }

    private static string Sanitize(string value)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars().ToHashSet();
        // Letters and digits are kept and invalid file-name characters are dropped. Every other
        // character becomes '_', and outer underscores are trimmed, so "My V1" becomes "My_V1".
        return new string(value.Select(c => char.IsLetterOrDigit(c) ? c : invalid.Contains(c) ? '\0' : '_').Where(c => c != '\0').ToArray()).Trim('_');
    }

    private static string ResolveUnder(string root, string relative)
    {
        // The trailing separator stops a root such as "C:\a\b" from matching "C:\a\bc\file".
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(fullRoot, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("Backup contains a path outside its allowed root.");
        return fullPath;
    }

    /// <summary>
    /// This holds the absolute source path, the payload-relative path, the content flag and the
    /// station id, if one was parsed.
    /// </summary>
    private sealed record BackupSource(string Path, string RelativePath, UnifiedBackupContent Content, string? StationId);

    /// <summary>
    /// Indented JSON, shared by manifest writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
