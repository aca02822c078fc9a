using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Creates and verifies human-readable project snapshots under the project's Backups folder.
/// </summary>
public static class SnapshotStore
{
    public const string ManifestFileName = "snapshot_manifest.json";
    public const string InfoFileName = "SNAPSHOT_INFO.md";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static SnapshotCreationResult Create(
        ProjectLayout layout,
        SnapshotCreationRequest request,
        Func<DateTimeOffset>? clock = null,
        Func<Guid>? idFactory = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(request);
        SnapshotCategoryPolicy.Validate(request);
        clock ??= () => DateTimeOffset.UtcNow;
        idFactory ??= Guid.NewGuid;

        string sourceDocument = Path.GetFullPath(layout.GrasshopperDocumentPath);
        if (!File.Exists(sourceDocument))
        {
            throw new SnapshotDefinitionException(
                "Grasshopper document does not exist: " + sourceDocument);
        }

        if (!Directory.Exists(layout.RootDirectory))
        {
            throw new SnapshotDefinitionException(
                "DaltaLor project directory does not exist: " + layout.RootDirectory);
        }

        Directory.CreateDirectory(layout.BackupsDirectory);
        // The clock value is converted to UTC, so the folder name and CreatedAtUtc agree whatever
        // offset the injected clock returns.
        DateTimeOffset createdAt = clock().ToUniversalTime();
        Guid snapshotId = idFactory();
        // The name sorts by UTC time first, e.g. 20240102_030405Z_<category>_<32 hex digits>; the
        // GUID in "N" form keeps two snapshots in the same second apart.
        string snapshotName = $"{createdAt:yyyyMMdd_HHmmss}Z_{SnapshotCategoryPolicy.GetId(request.Category)}_{snapshotId:N}";
        string finalDirectory = Path.Combine(layout.BackupsDirectory, snapshotName);
        // The staging name starts with ".creating_", which TryLoadLatestSnapshot skips, so a
        // half-written copy is never picked as the previous snapshot for a change list.
        string stagingDirectory = Path.Combine(layout.BackupsDirectory, ".creating_" + snapshotId.ToString("N"));
        // Neither path is ever reused; the check refuses rather than merging into an existing
        // folder.
        if (Directory.Exists(finalDirectory) || Directory.Exists(stagingDirectory))
        {
            throw new SnapshotDefinitionException(
                "Snapshot destination already exists; no directory was overwritten.");
        }

        Directory.CreateDirectory(stagingDirectory);
        try
        {
            List<SnapshotSourceFile> sources = BuildSourceFileList(layout);
            List<SnapshotFileEntry> files = new(sources.Count);
            foreach (SnapshotSourceFile source in sources)
            {
                string destination = Path.Combine(stagingDirectory, source.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // overwrite is false, so two sources mapping to the same relative path throw
                // instead of one silently replacing the other.
                File.Copy(source.SourcePath, destination, false);
                FileInfo info = new(destination);
                files.Add(new SnapshotFileEntry
                {
                    RelativePath = source.RelativePath,
                    Length = info.Length,
                    Sha256 = StationFileFingerprint.ComputeSha256(destination),
                });
            }

            ProjectManifest? projectManifest = TryLoadProjectManifest(layout.ProjectManifestFilePath);
            // The previous snapshot is chosen by the manifest's last write time, not by folder
            // name, and only after this copy's files are staged, so a copy made within the same
            // run is not yet visible.
            SnapshotDefinition? previous = TryLoadLatestSnapshot(layout.BackupsDirectory);
            SnapshotDefinition definition = new()
            {
                SnapshotId = snapshotId.ToString("D"),
                Category = SnapshotCategoryPolicy.GetId(request.Category),
                CategoryDisplayName = SnapshotCategoryPolicy.GetDisplayName(request.Category),
                Description = request.Description?.Trim() ?? string.Empty,
                CreatedAtUtc = createdAt.ToString("O"),
                PluginVersion = request.PluginVersion.Trim(),
                SourceProjectId = projectManifest?.ProjectId ?? string.Empty,
                SourceProjectName = projectManifest?.ProjectName ?? Path.GetFileNameWithoutExtension(sourceDocument),
                SourceGrasshopperDocumentPath = sourceDocument,
                SourceGrasshopperDocumentFileName = Path.GetFileName(sourceDocument),
                ProtectionLevel = SnapshotCategoryPolicy.GetProtectionLevel(request.Category),
                OverwriteAllowed = false,
                Checklist = request.Checklist,
                ChangeSummary = BuildChangeSummary(previous, files),
                Files = files,
            };

            // The info file is written before the manifest and is itself inventoried, so Verify
            // checks its checksum too; it cannot list its own hash, which is why it is added after
            // the definition is built.
            string infoPath = Path.Combine(stagingDirectory, InfoFileName);
            string infoText = BuildHumanReadableInfo(definition);
            File.WriteAllText(infoPath, infoText);
            FileInfo infoFile = new(infoPath);
            files.Add(new SnapshotFileEntry
            {
                RelativePath = InfoFileName,
                Length = infoFile.Length,
                Sha256 = StationFileFingerprint.ComputeSha256(infoPath),
            });
            // The sort runs after BuildChangeSummary and BuildHumanReadableInfo, so it only orders
            // the serialized manifest, and the info file lands in sorted position among the copied
            // files.
            files.Sort(static (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.RelativePath, right.RelativePath));
            string manifestPath = Path.Combine(stagingDirectory, ManifestFileName);
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(definition, JsonOptions));

            // Verification reads the manifest back from disk, so a serialization round-trip
            // problem fails here, inside the try, and the staging folder is deleted instead of
            // being published.
            var verification = Verify(stagingDirectory);
            if (!verification.IsValid)
            {
                throw new SnapshotDefinitionException(
                    "Snapshot verification failed: " + string.Join("; ", verification.Errors));
            }

            // The move happens only after a passing verification, so a folder under its final name
            // always holds a complete, checked snapshot; a failure before this line leaves only
            // the staging folder, which the catch removes.
            Directory.Move(stagingDirectory, finalDirectory);
            string finalManifestPath = Path.Combine(finalDirectory, ManifestFileName);
            return new SnapshotCreationResult(finalDirectory, finalManifestPath, verification.Definition);
        }
        catch
        {
            if (Directory.Exists(stagingDirectory))
            {
                // Only the incomplete staging directory we created is removed.
                Directory.Delete(stagingDirectory, true);
            }

            throw;
        }
    }

    public static SnapshotDefinition Load(string manifestFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestFilePath);
        try
        {
            string json = File.ReadAllText(manifestFilePath);
            return JsonSerializer.Deserialize<SnapshotDefinition>(json, JsonOptions)
                ?? throw new SnapshotDefinitionException("Snapshot manifest is empty.");
        }
        catch (JsonException ex)
        {
            throw new SnapshotDefinitionException("Invalid snapshot manifest JSON: " + ex.Message, ex);
        }
    }

    public static SnapshotVerificationResult Verify(string snapshotDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotDirectory);
        string root = Path.GetFullPath(snapshotDirectory);
        string manifest = Path.Combine(root, ManifestFileName);
        SnapshotDefinition definition = Load(manifest);

        List<string> errors = [];
        ValidateDefinition(definition, errors);
        // A null file list is already reported by ValidateDefinition; the empty fallback only
        // keeps this loop from throwing.
        foreach (SnapshotFileEntry file in definition.Files ?? [])
        {
            // Entry paths come from the manifest on disk, so each one is resolved to a full path
            // and must stay inside the snapshot folder before it is read.
            string path = Path.GetFullPath(Path.Combine(root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsWithin(path, root))
            {
                errors.Add("Snapshot file path escapes the snapshot directory: " + file.RelativePath);
                continue;
            }

            if (!File.Exists(path))
            {
                errors.Add("Snapshot file is missing: " + file.RelativePath);
                continue;
            }

            var info = new FileInfo(path);
            if (info.Length != file.Length)
            {
                errors.Add("Snapshot file length changed: " + file.RelativePath);
            }

            // Hex case is ignored, so an upper-case hash in an edited manifest still matches.
            if (!StationFileFingerprint.ComputeSha256(path)
                .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("Snapshot file checksum changed: " + file.RelativePath);
            }
        }

        return new SnapshotVerificationResult(errors.Count == 0, errors, definition);
    }

    public static SnapshotRestoreResult Restore(
        string snapshotDirectory,
        SnapshotRestoreRequest request,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotDirectory);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TargetDirectory);
        clock ??= () => DateTimeOffset.UtcNow;

        var verification = Verify(snapshotDirectory);
        if (!verification.IsValid)
        {
            throw new SnapshotDefinitionException(
                "Snapshot verification failed: " + string.Join("; ", verification.Errors));
        }

        SnapshotDefinition definition = verification.Definition;
        // Exactly one document entry is required because its file name becomes the restored
        // document at the target root.
        var documentEntries = definition.Files.Where(IsDocumentEntry).ToArray();
        if (documentEntries.Length != 1)
        {
            throw new SnapshotDefinitionException("Snapshot restore requires exactly one document/<file> entry.");
        }

        SnapshotFileEntry documentEntry = documentEntries[0];
        string root = Path.GetFullPath(snapshotDirectory);
        string documentFileName = Path.GetFileName(documentEntry.RelativePath);
        if (string.IsNullOrWhiteSpace(documentFileName))
        {
            throw new SnapshotDefinitionException("Snapshot document entry does not contain a file name.");
        }

        string target = Path.GetFullPath(request.TargetDirectory);
        // The target must not exist at all; restore builds a new folder and never writes into an
        // existing one.
        EnsureFreshRestoreTarget(target);
        string? parent = Path.GetDirectoryName(target);
        if (parent is null)
        {
            throw new SnapshotDefinitionException("Restore target directory must have a parent directory.");
        }

        Directory.CreateDirectory(parent);
        Guid restoreId = Guid.NewGuid();
        // Staging sits beside the target under the same parent, so the final Directory.Move stays
        // on one volume.
        string stagingDirectory = Path.Combine(parent, ".restoring_" + restoreId.ToString("N"));
        if (Directory.Exists(stagingDirectory) || File.Exists(stagingDirectory))
        {
            throw new SnapshotDefinitionException("Snapshot restore staging directory already exists; no files were overwritten.");
        }

        Directory.CreateDirectory(stagingDirectory);
        try
        {
            // Entries not mapped by TryMapRestoredRelativePath are skipped, so only the document
            // and the DaltaLor folder are restored.
            foreach (SnapshotFileEntry entry in definition.Files.OrderBy(static entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase))
            {
                if (!TryMapRestoredRelativePath(entry.RelativePath, out string restoredRelativePath))
                {
                    continue;
                }

                string source = Path.GetFullPath(Path.Combine(root, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                string destination = Path.GetFullPath(Path.Combine(stagingDirectory, restoredRelativePath.Replace('/', Path.DirectorySeparatorChar)));
                // The mapped path is checked again against staging, since a DaltaLor/ entry
                // keeps its own subpath and could contain "..".
                if (!IsWithin(destination, stagingDirectory))
                {
                    throw new SnapshotDefinitionException(
                        "Restore target path escapes the staging directory: " + restoredRelativePath);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, false);
            }

            if (!File.Exists(Path.Combine(stagingDirectory, documentFileName)))
            {
                throw new SnapshotDefinitionException(
                    "Restored Grasshopper document is missing from staging: " + documentFileName);
            }

            // The entire staging folder becomes the target, so no legacy project file is overwritten.
            Directory.Move(stagingDirectory, target);
            try
            {
                // Guid.Empty is passed when rebuilding the layout from the restored document; an
                // existing project manifest is then loaded through LoadOrCreate with the given
                // clock.
                ProjectLayout restoredLayout = ProjectLayout.FromDocument(
                    Path.Combine(target, documentFileName),
                    Guid.Empty);
                if (File.Exists(restoredLayout.ProjectManifestFilePath))
                {
                    ProjectManifestStore.LoadOrCreate(restoredLayout, clock);
                }

                return new SnapshotRestoreResult(
                    target,
                    restoredLayout.GrasshopperDocumentPath,
                    restoredLayout.RootDirectory,
                    restoredLayout.ProjectManifestFilePath,
                    definition);
            }
            catch
            {
                // Never leave a partially restored target in place after a later initialization failure.
                if (Directory.Exists(target))
                {
                    // Once the move has happened, staging no longer exists, so this inner cleanup
                    // removes the target itself; the outer catch then finds nothing to delete.
                    Directory.Delete(target, true);
                }

                throw;
            }
        }
        catch
        {
            // Reached for failures before the move, and also rethrown from the inner catch, where
            // the staging folder is already gone.
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, true);
            }

            throw;
        }
    }

    private sealed record SnapshotSourceFile(string SourcePath, string RelativePath);

    private static List<SnapshotSourceFile> BuildSourceFileList(ProjectLayout layout)
    {
        List<SnapshotSourceFile> sources =
        [
            new SnapshotSourceFile(
                layout.GrasshopperDocumentPath,
                "document/" + Path.GetFileName(layout.GrasshopperDocumentPath)),
        ];

        var root = new DirectoryInfo(layout.RootDirectory);
        string backupsPath = Path.GetFullPath(layout.BackupsDirectory);
        Stack<DirectoryInfo> pending = [];
        pending.Push(root);
        while (pending.Count > 0)
        {
            DirectoryInfo directory = pending.Pop();
            foreach (DirectoryInfo childDirectory in directory.EnumerateDirectories())
            {
                // Skipping the backups folder keeps a snapshot from containing earlier snapshots;
                // reparse points are skipped so links cannot pull in files from outside the
                // project tree or loop.
                if (Path.GetFullPath(childDirectory.FullName).Equals(backupsPath, StringComparison.OrdinalIgnoreCase)
                    || childDirectory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                pending.Push(childDirectory);
            }

            foreach (FileInfo file in directory.EnumerateFiles())
            {
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                string relative = Path.GetRelativePath(layout.RootDirectory, file.FullName)
                    .Replace(Path.DirectorySeparatorChar, '/');
                sources.Add(new SnapshotSourceFile(file.FullName, "DaltaLor/" + relative));
            }
        }

        // Sources are ordered case-insensitively so the copy order and inventory are stable across
        // runs.
        return sources.OrderBy(static source => source.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static ProjectManifest? TryLoadProjectManifest(string path)
    {
        try
        {
            // A corrupt project manifest only costs the project id and name, which fall back to
            // empty and the document file name; it does not block the snapshot.
            return File.Exists(path) ? ProjectManifestStore.Load(path) : null;
        }
        catch (ProjectManifestException)
        {
            return null;
        }
    }

    private static SnapshotDefinition? TryLoadLatestSnapshot(string backupsDirectory)
    {
        if (!Directory.Exists(backupsDirectory))
        {
            return null;
        }

        foreach (string directory in Directory.EnumerateDirectories(backupsDirectory)
            .Where(static directory => !Path.GetFileName(directory).StartsWith(".creating_", StringComparison.OrdinalIgnoreCase))
            .Select(directory => Path.Combine(directory, ManifestFileName))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc))
        {
            try
            {
                return Load(directory);
            }
            catch (SnapshotDefinitionException)
            {
                // An unreadable or invalid-JSON manifest is skipped so the next most recent
                // snapshot is used as the comparison base.
                continue;
            }
        }

        return null;
    }

    private static SnapshotChangeSummary BuildChangeSummary(
        SnapshotDefinition? previous,
        IReadOnlyCollection<SnapshotFileEntry> currentFiles)
    {
        // The info file is left out of both sides because its text changes with every snapshot and
        // would always show as changed.
        SnapshotFileEntry[] current = currentFiles
            .Where(static file => !file.RelativePath.Equals(InfoFileName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (previous is null)
        {
            // With no previous snapshot every file counts as added and ComparedToSnapshotId stays
            // at its default.
            return new SnapshotChangeSummary
            {
                AddedFiles = current.Select(static file => file.RelativePath).Order(StringComparer.OrdinalIgnoreCase).ToList(),
            };
        }

        // ToDictionary throws on case-insensitive duplicate paths in the previous manifest; that
        // manifest was only loaded, not verified.
        Dictionary<string, SnapshotFileEntry> previousByPath = previous.Files
            .Where(static file => !file.RelativePath.Equals(InfoFileName, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(static file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, SnapshotFileEntry> currentByPath = current.ToDictionary(
            static file => file.RelativePath,
            StringComparer.OrdinalIgnoreCase);

        return new SnapshotChangeSummary
        {
            ComparedToSnapshotId = previous.SnapshotId,
            AddedFiles = currentByPath.Keys.Except(previousByPath.Keys, StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase).ToList(),
            RemovedFiles = previousByPath.Keys.Except(currentByPath.Keys, StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase).ToList(),
            ChangedFiles = currentByPath.Keys.Intersect(previousByPath.Keys, StringComparer.OrdinalIgnoreCase)
                .Where(path => !currentByPath[path].Sha256.Equals(previousByPath[path].Sha256, StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    private static string BuildHumanReadableInfo(SnapshotDefinition definition)
    {
        string description = string.IsNullOrWhiteSpace(definition.Description) ? "(No description provided.)" : definition.Description;
        SnapshotChangeSummary changes = definition.ChangeSummary;
        return $"""
            # DaltaLor Project Snapshot

            - Snapshot ID: `{definition.SnapshotId}`
            - Category: **{definition.CategoryDisplayName}** (`{definition.Category}`)
            - Created UTC: `{definition.CreatedAtUtc}`
            - Project: **{definition.SourceProjectName}**
            - Grasshopper file: `{definition.SourceGrasshopperDocumentFileName}`
            - Plugin version: `{definition.PluginVersion}`
            - Protection level: `{definition.ProtectionLevel}`

            ## Description

            {description}

            ## Release Checklist

            - Geometry checked: {FormatChecklistValue(definition.Checklist.GeometryChecked)}
            - Inputs validated: {FormatChecklistValue(definition.Checklist.InputsValidated)}
            - Fabrication parameters checked: {FormatChecklistValue(definition.Checklist.FabricationParametersChecked)}

            ## Changes From Previous Snapshot

            - Added files: {changes.AddedFiles.Count}
            - Changed files: {changes.ChangedFiles.Count}
            - Removed files: {changes.RemovedFiles.Count}

            The complete machine-readable metadata and SHA-256 inventory are stored in `{ManifestFileName}`.
            """;
    }

    private static string FormatChecklistValue(bool value)
    {
        return value ? "yes" : "no";
    }

    private static void ValidateDefinition(SnapshotDefinition definition, ICollection<string> errors)
    {
        if (definition.SchemaVersion != 1)
        {
            errors.Add($"Unsupported snapshot schemaVersion '{definition.SchemaVersion}'.");
        }

        if (!Guid.TryParse(definition.SnapshotId, out _))
        {
            errors.Add("snapshotId must be a GUID.");
        }

        // Only parseability is checked; the offset is not required to be UTC.
        if (!DateTimeOffset.TryParse(definition.CreatedAtUtc, out _))
        {
            errors.Add("createdAtUtc must be an ISO-8601 timestamp.");
        }

        if (string.IsNullOrWhiteSpace(definition.Category))
        {
            errors.Add("category is required.");
        }

        if (string.IsNullOrWhiteSpace(definition.PluginVersion))
        {
            errors.Add("pluginVersion is required.");
        }

        if (definition.OverwriteAllowed)
        {
            errors.Add("overwriteAllowed must be false.");
        }

        if (definition.Checklist is null)
        {
            errors.Add("checklist is required.");
        }
        else
        {
            try
            {
                // Parse and Validate run inside the try so an unknown category or a checklist
                // rejected by the category policy becomes an error entry rather than an exception.
                SnapshotCategory category = SnapshotCategoryPolicy.Parse(definition.Category);
                SnapshotCategoryPolicy.Validate(new SnapshotCreationRequest(
                    category,
                    definition.Description,
                    definition.PluginVersion,
                    definition.Checklist));
                if (!string.Equals(definition.CategoryDisplayName, SnapshotCategoryPolicy.GetDisplayName(category), StringComparison.Ordinal))
                {
                    errors.Add("categoryDisplayName does not match category.");
                }

                if (!string.Equals(definition.ProtectionLevel, SnapshotCategoryPolicy.GetProtectionLevel(category), StringComparison.Ordinal))
                {
                    errors.Add("protectionLevel does not match category.");
                }
            }
            catch (SnapshotDefinitionException ex)
            {
                errors.Add(ex.Message);
            }
        }

        if (definition.Files is null || definition.Files.Count == 0)
        {
            errors.Add("Snapshot file inventory is empty.");
            // Without an inventory the per-file checks below have nothing to inspect.
            return;
        }

        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (SnapshotFileEntry file in definition.Files)
        {
            if (string.IsNullOrWhiteSpace(file.RelativePath))
            {
                errors.Add("files[].relativePath is required.");
            }
            else if (!paths.Add(file.RelativePath))
            {
                errors.Add("Duplicate snapshot file path '" + file.RelativePath + "'.");
            }

            if (file.Length < 0)
            {
                errors.Add("Invalid length for '" + file.RelativePath + "'.");
            }

            if (!StationFileFingerprint.IsValidSha256(file.Sha256))
            {
                errors.Add("Invalid SHA-256 for '" + file.RelativePath + "'.");
            }
        }
    }

    private static bool IsWithin(string path, string root)
    {
        // The trailing separator stops a sibling such as "root2" from matching the prefix "root";
        // comparison ignores case.
        string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDocumentEntry(SnapshotFileEntry file)
    {
        return file.RelativePath.StartsWith("document/", StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsureFreshRestoreTarget(string targetDirectory)
    {
        // Restore is intentionally a fresh-directory operation; it never merges over user/source files.
        if (File.Exists(targetDirectory))
        {
            throw new SnapshotDefinitionException(
                "Restore target path is an existing file: " + targetDirectory);
        }

        if (Directory.Exists(targetDirectory))
        {
            throw new SnapshotDefinitionException(
                "Restore target directory already exists: " + targetDirectory);
        }
    }

    private static bool TryMapRestoredRelativePath(string snapshotRelativePath, out string restoredRelativePath)
    {
        restoredRelativePath = string.Empty;

        // Backup metadata is informative only and is not restored.
        if (snapshotRelativePath.Equals(InfoFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (snapshotRelativePath.StartsWith("document/", StringComparison.OrdinalIgnoreCase))
        {
            string fileName = Path.GetFileName(snapshotRelativePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new SnapshotDefinitionException(
                    "Snapshot document entry is invalid: " + snapshotRelativePath);
            }

            // Document entries are flattened to the bare file name at the restore root, matching
            // the layout ProjectLayout.FromDocument expects.
            restoredRelativePath = fileName;
            return true;
        }

        if (snapshotRelativePath.StartsWith("DaltaLor/", StringComparison.OrdinalIgnoreCase))
        {
            restoredRelativePath = snapshotRelativePath;
            return true;
        }

        return false;
    }
}
