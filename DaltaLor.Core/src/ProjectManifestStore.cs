/*
 * Keeps a project's JSON manifest on disk in step with the project's folder layout and with the
 * stations, parameters and variants the project holds. Every public change method first calls
 * LoadOrCreate, which creates the folders, writes a default manifest if none exists, or loads,
 * validates and re-bases the stored paths onto the current layout. The method then builds a new
 * ProjectManifest with the changed lists and a fresh LastSyncedAtUtc, and writes it back whole
 * through Save. Load and the sync path run Validate, which gathers every rule break into one
 * ProjectManifestException, so a file that fails any rule cannot be loaded.
 */
using System.Linq;
using System.Text.Json;

namespace DaltaLor.Core;

public static class ProjectManifestStore
{
    /// <summary>
    /// The same options serve reading and writing. Skipping comments and allowing trailing commas
    /// lets hand-edited files load, but Save writes the file back without those comments.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Returns the manifest for the layout, creating or re-basing it as needed. The file is written
    /// only when it is new or when SyncWithLayout returned a different instance, so an unchanged
    /// project causes no write.
    /// </summary>
    public static ProjectManifest LoadOrCreate(ProjectLayout layout, Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The clock is injectable so callers can fix timestamps. It defaults to the current UTC
        // time.
        clock ??= () => DateTimeOffset.UtcNow;

        // The project and variants folders must exist before the manifest file can be written into
        // them. CreateDirectory does nothing when a folder already exists.
        Directory.CreateDirectory(layout.ProjectDirectory);
        Directory.CreateDirectory(layout.VariantsDirectory);

        if (!File.Exists(layout.ProjectManifestFilePath))
        {
            var created = CreateDefault(layout, clock());
            Save(layout.ProjectManifestFilePath, created);
            return created;
        }

        // Load throws ProjectManifestException for bad JSON or rule breaks, and that exception
        // passes through to the caller unchanged.
        var loaded = Load(layout.ProjectManifestFilePath);
        var synced = SyncWithLayout(loaded, layout, clock());
        // SyncWithLayout returns its input object when nothing moved, so a reference check is
        // enough to detect a change.
        if (!ReferenceEquals(loaded, synced))
        {
            Save(layout.ProjectManifestFilePath, synced);
        }

        return synced;
    }

    /// <summary>
    /// Replaces all manifest data for one station instance with data built from the given
    /// definition. The station entry, its parameter entries and the timestamps all change, while
    /// the variants stay as they are. LoadOrCreate may already have saved a re-based manifest
    /// before this method saves again.
    /// </summary>
    public static ProjectManifest UpsertStation(
        ProjectLayout layout,
        StationDefinition stationDefinition,
        Guid instanceId,
        Func<DateTimeOffset>? clock = null,
        string? stationContentSha256 = null,
        IReadOnlyDictionary<string, string?>? parameterValueSources = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(stationDefinition);
        clock ??= () => DateTimeOffset.UtcNow;

        var manifest = LoadOrCreate(layout, clock);
        // "O" is the round-trip ISO-8601 format, which Validate's DateTimeOffset.TryParse accepts
        // on the next load.
        var nowUtc = clock().ToUniversalTime().ToString("O");
        // Only a null fingerprint is computed here, and only if the station file exists; otherwise
        // it is stored as an empty string. An explicitly passed empty or whitespace string stays
        // as given and skips the hex check below.
        stationContentSha256 ??= File.Exists(layout.StationFilePath)
            ? StationFileFingerprint.ComputeSha256(layout.StationFilePath)
            : string.Empty;
        if (!string.IsNullOrWhiteSpace(stationContentSha256) &&
            !StationFileFingerprint.IsValidSha256(stationContentSha256))
        {
            throw new ArgumentException("The station content fingerprint must be a SHA-256 hex string.", nameof(stationContentSha256));
        }

        var entry = new ProjectStationManifestEntry
        {
            InstanceId = instanceId.ToString("D"),
            StationId = stationDefinition.StationId,
            Name = stationDefinition.Name,
            Nickname = stationDefinition.Nickname,
            StationDirectory = layout.StationDirectory,
            StationFilePath = layout.StationFilePath,
            FileVersion = stationDefinition.FileVersion,
            LastSeenAtUtc = nowUtc,
            StationContentSha256 = stationContentSha256
        };

        // Upsert by identity: any entry with the same instance id, compared without case, is
        // dropped before the new one is appended. The list is then sorted by name, with the
        // instance id breaking ties between stations of equal name, so the file order does not
        // depend on insertion order.
        var stations = manifest.Stations
            .Where(candidate => !candidate.InstanceId.Equals(entry.InstanceId, StringComparison.OrdinalIgnoreCase))
            .Append(entry)
            .OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // All old parameter rows for this instance are discarded and rebuilt from the definition's
        // inputs. An input that is no longer defined therefore disappears from the manifest. A
        // value source is looked up per input id; a missing dictionary or key gives null, and
        // ResolveValueSource then falls back to the UI hint.
        var parameters = manifest.Parameters
            .Where(candidate => !candidate.InstanceId.Equals(entry.InstanceId, StringComparison.OrdinalIgnoreCase))
            .Concat(stationDefinition.Inputs.Select(input =>
                CreateParameterEntry(
                    entry,
                    input,
                    parameterValueSources is not null &&
                    parameterValueSources.TryGetValue(input.Id, out var source) ? source : null)))
            .OrderBy(candidate => candidate.StationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.ParameterId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every project-level field is carried over unchanged; only LastSyncedAtUtc, Stations and
        // Parameters take new values.
        var updated = new ProjectManifest
        {
            SchemaVersion = manifest.SchemaVersion,
            FileVersion = manifest.FileVersion,
            ProjectId = manifest.ProjectId,
            ProjectName = manifest.ProjectName,
            GrasshopperDocumentFileName = manifest.GrasshopperDocumentFileName,
            GrasshopperDocumentPath = manifest.GrasshopperDocumentPath,
            CreatedAtUtc = manifest.CreatedAtUtc,
            LastSyncedAtUtc = nowUtc,
            DefaultExecutionMode = manifest.DefaultExecutionMode,
            DefaultExecution = manifest.DefaultExecution,
            TrustedLocalCodeDefault = manifest.TrustedLocalCodeDefault,
            Notes = manifest.Notes,
            Stations = stations,
            Parameters = parameters,
            Variants = manifest.Variants
        };

        Save(layout.ProjectManifestFilePath, updated);
        return updated;
    }

    /// <summary>
    /// Drops every station and parameter entry whose instance id is not in activeInstanceIds. An
    /// empty collection therefore clears both lists.
    /// </summary>
    public static ProjectManifest ReconcileStations(
        ProjectLayout layout,
        IReadOnlyCollection<Guid> activeInstanceIds,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(activeInstanceIds);
        clock ??= () => DateTimeOffset.UtcNow;

        var manifest = LoadOrCreate(layout, clock);
        // Guids are formatted with "D" to match how UpsertStation stores InstanceId, and the set
        // ignores case, so ids stored in upper case still match.
        var activeIds = activeInstanceIds
            .Select(id => id.ToString("D"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stations = manifest.Stations
            .Where(station => activeIds.Contains(station.InstanceId))
            .ToList();
        var parameters = manifest.Parameters
            .Where(parameter => activeIds.Contains(parameter.InstanceId))
            .ToList();

        // Filtering can only remove entries, so equal counts mean nothing was removed. In that
        // case the method returns without writing and without touching LastSyncedAtUtc.
        if (stations.Count == manifest.Stations.Count && parameters.Count == manifest.Parameters.Count)
        {
            return manifest;
        }

        var updated = CloneManifest(
            manifest,
            clock().ToUniversalTime().ToString("O"),
            stations,
            parameters,
            manifest.Variants);
        Save(layout.ProjectManifestFilePath, updated);
        return updated;
    }

    /// <summary>
    /// Removes one station instance and all of its parameter rows. An id that is not present leaves
    /// the file untouched and returns the loaded manifest.
    /// </summary>
    public static ProjectManifest RemoveStation(
        ProjectLayout layout,
        Guid instanceId,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        clock ??= () => DateTimeOffset.UtcNow;

        var manifest = LoadOrCreate(layout, clock);
        var instanceIdText = instanceId.ToString("D");
        var stations = manifest.Stations
            .Where(station => !station.InstanceId.Equals(instanceIdText, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var parameters = manifest.Parameters
            .Where(parameter => !parameter.InstanceId.Equals(instanceIdText, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (stations.Count == manifest.Stations.Count && parameters.Count == manifest.Parameters.Count)
        {
            return manifest;
        }

        var updated = CloneManifest(
            manifest,
            clock().ToUniversalTime().ToString("O"),
            stations,
            parameters,
            manifest.Variants);
        Save(layout.ProjectManifestFilePath, updated);
        return updated;
    }

    /// <summary>
    /// Adds a variant entry or replaces the one with the same VariantId, compared without case. The
    /// stored path is the caller's variantFilePath, and the count is the number of entries in the
    /// definition.
    /// </summary>
    public static ProjectManifest UpsertVariant(
        ProjectLayout layout,
        VariantDefinition variantDefinition,
        string variantFilePath,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(variantDefinition);
        ArgumentException.ThrowIfNullOrWhiteSpace(variantFilePath);
        clock ??= () => DateTimeOffset.UtcNow;

        var manifest = LoadOrCreate(layout, clock);
        var lastSyncedAtUtc = clock().ToUniversalTime().ToString("O");
        var entry = new ProjectVariantManifestEntry
        {
            VariantId = variantDefinition.VariantId,
            VariantName = variantDefinition.VariantName,
            VariantFilePath = variantFilePath,
            EntryCount = variantDefinition.Entries.Count,
            CreatedAtUtc = variantDefinition.CreatedAtUtc
        };

        // Sorting uses an ordinal comparison of the CreatedAtUtc strings, not parsed dates.
        // Newest-first order therefore holds when all values share one fixed-width UTC format,
        // such as "O" strings. Variants with equal timestamps are then ordered by name.
        var variants = manifest.Variants
            .Where(candidate => !candidate.VariantId.Equals(entry.VariantId, StringComparison.OrdinalIgnoreCase))
            .Append(entry)
            .OrderByDescending(candidate => candidate.CreatedAtUtc, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.VariantName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var updated = new ProjectManifest
        {
            SchemaVersion = manifest.SchemaVersion,
            FileVersion = manifest.FileVersion,
            ProjectId = manifest.ProjectId,
            ProjectName = manifest.ProjectName,
            GrasshopperDocumentFileName = manifest.GrasshopperDocumentFileName,
            GrasshopperDocumentPath = manifest.GrasshopperDocumentPath,
            CreatedAtUtc = manifest.CreatedAtUtc,
            LastSyncedAtUtc = lastSyncedAtUtc,
            DefaultExecutionMode = manifest.DefaultExecutionMode,
            DefaultExecution = manifest.DefaultExecution,
            TrustedLocalCodeDefault = manifest.TrustedLocalCodeDefault,
            Notes = manifest.Notes,
            Stations = manifest.Stations,
            Parameters = manifest.Parameters,
            Variants = variants
        };

        Save(layout.ProjectManifestFilePath, updated);
        return updated;
    }

    /// <summary>
    /// Reads and validates a manifest without changing or saving it. A JSON literal null
    /// deserializes to null and is reported as an empty manifest. File I/O exceptions are not
    /// caught here and reach the caller.
    /// </summary>
    public static ProjectManifest Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        ProjectManifest manifest;
        try
        {
            var json = File.ReadAllText(path);
            manifest = JsonSerializer.Deserialize<ProjectManifest>(json, JsonOptions)
                ?? throw new ProjectManifestException("The project manifest is empty.");
        }
        catch (JsonException ex)
        {
            // Wrapping keeps callers to one exception type for content problems while keeping the
            // parser's message and inner exception.
            throw new ProjectManifestException($"Invalid project manifest JSON: {ex.Message}", ex);
        }

        Validate(manifest);
        return manifest;
    }

    /// <summary>
    /// Builds a first manifest from the document path. For "C:\work\tower.gh" the project name
    /// becomes "tower" and the file name "tower.gh". The project id is a new GUID on each call, and
    /// both timestamps share one value. Properties not set here keep the initial values that
    /// ProjectManifest gives them.
    /// </summary>
    private static ProjectManifest CreateDefault(ProjectLayout layout, DateTimeOffset nowUtc)
    {
        var nowText = nowUtc.ToUniversalTime().ToString("O");

        return new ProjectManifest
        {
            ProjectId = Guid.NewGuid().ToString("D"),
            ProjectName = Path.GetFileNameWithoutExtension(layout.GrasshopperDocumentPath),
            GrasshopperDocumentFileName = Path.GetFileName(layout.GrasshopperDocumentPath),
            GrasshopperDocumentPath = layout.GrasshopperDocumentPath,
            CreatedAtUtc = nowText,
            LastSyncedAtUtc = nowText,
            DefaultExecution = new StationExecutionSettings(),
            Notes = "Created automatically by DaltaLor. Extend this file for future project-level settings and variants."
        };
    }

    /// <summary>
    /// Validates first, so an invalid stored manifest throws before any path is rewritten. The
    /// method returns a new manifest only when something differs from the layout; otherwise it
    /// returns the same instance, which LoadOrCreate relies on to skip the save.
    /// </summary>
    private static ProjectManifest SyncWithLayout(ProjectManifest manifest, ProjectLayout layout, DateTimeOffset nowUtc)
    {
        Validate(manifest);

        var expectedFileName = Path.GetFileName(layout.GrasshopperDocumentPath);
        var expectedProjectName = Path.GetFileNameWithoutExtension(layout.GrasshopperDocumentPath);
        // The document path is compared without case but the file name with ordinal case. A rename
        // that only changes the case of the file name still counts as a change and is written
        // back.
        var documentChanged =
            !string.Equals(manifest.GrasshopperDocumentPath, layout.GrasshopperDocumentPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.GrasshopperDocumentFileName, expectedFileName, StringComparison.Ordinal);

        var stations = RebaseStationPaths(manifest.Stations, layout, out var stationsChanged);
        var variants = RebaseVariantPaths(manifest.Variants, layout, out var variantsChanged);

        // A blank project name also forces a rebuild, so it gets filled from the document name
        // even when no path changed.
        if (!(documentChanged || string.IsNullOrWhiteSpace(manifest.ProjectName) || stationsChanged || variantsChanged))
        {
            return manifest;
        }

        // The project name is replaced only when the document changed or the name is blank. A
        // custom name in an unchanged project is kept. Parameters need no re-basing because they
        // store no paths.
        return new ProjectManifest
        {
            SchemaVersion = manifest.SchemaVersion,
            FileVersion = manifest.FileVersion,
            ProjectId = manifest.ProjectId,
            ProjectName = documentChanged || string.IsNullOrWhiteSpace(manifest.ProjectName) ? expectedProjectName : manifest.ProjectName,
            GrasshopperDocumentFileName = expectedFileName,
            GrasshopperDocumentPath = layout.GrasshopperDocumentPath,
            CreatedAtUtc = manifest.CreatedAtUtc,
            LastSyncedAtUtc = nowUtc.ToUniversalTime().ToString("O"),
            DefaultExecutionMode = manifest.DefaultExecutionMode,
            DefaultExecution = manifest.DefaultExecution,
            TrustedLocalCodeDefault = manifest.TrustedLocalCodeDefault,
            Notes = manifest.Notes,
            Stations = stations,
            Parameters = manifest.Parameters,
            Variants = variants
        };
    }

    /// <summary>
    /// Maps each station entry onto the current StationsDirectory, keeping list order and count.
    /// Entries whose folder name cannot be resolved are kept unchanged. The changed flag only ever
    /// moves from false to true, and it is set when at least one entry gets new paths.
    /// </summary>
    private static List<ProjectStationManifestEntry> RebaseStationPaths(
        IReadOnlyCollection<ProjectStationManifestEntry> stations,
        ProjectLayout layout,
        out bool changed)
    {
        changed = false;
        var normalized = new List<ProjectStationManifestEntry>(stations.Count);

        foreach (var station in stations)
        {
            var directoryName = ResolveStationDirectoryName(station);
            if (string.IsNullOrWhiteSpace(directoryName))
            {
                normalized.Add(station);
                continue;
            }

            var fileName = Path.GetFileName(station.StationFilePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // A stored path with no file part, such as one ending in a separator, falls back
                // to the default station file name.
                fileName = "station.md";
            }

            // Only the leaf folder name survives. For example,
            // D:\old\stations\DaltaLor_Station_x becomes
            // <StationsDirectory>\DaltaLor_Station_x.
            var expectedDirectory = Path.Combine(layout.StationsDirectory, directoryName);
            var expectedFilePath = Path.Combine(expectedDirectory, fileName);
            // The comparison ignores case, so entries differing from the expected paths only by
            // case are not rewritten.
            if (!string.Equals(station.StationDirectory, expectedDirectory, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(station.StationFilePath, expectedFilePath, StringComparison.OrdinalIgnoreCase))
            {
                changed = true;
                // Only the two path fields differ from the old entry; the fingerprint and
                // last-seen time are copied, not recomputed.
                normalized.Add(new ProjectStationManifestEntry
                {
                    InstanceId = station.InstanceId,
                    StationId = station.StationId,
                    Name = station.Name,
                    Nickname = station.Nickname,
                    StationDirectory = expectedDirectory,
                    StationFilePath = expectedFilePath,
                    FileVersion = station.FileVersion,
                    LastSeenAtUtc = station.LastSeenAtUtc,
                    StationContentSha256 = station.StationContentSha256
                });
                continue;
            }

            normalized.Add(station);
        }

        return normalized;
    }

    /// <summary>
    /// Keeps only each variant's file name and moves it under VariantsDirectory. For example,
    /// "E:\prev\variants\a.json" becomes "&lt;VariantsDirectory&gt;\a.json". Validate has already
    /// run in SyncWithLayout, so every VariantFilePath is non-blank here.
    /// </summary>
    private static List<ProjectVariantManifestEntry> RebaseVariantPaths(
        IReadOnlyCollection<ProjectVariantManifestEntry> variants,
        ProjectLayout layout,
        out bool changed)
    {
        changed = false;
        var normalized = new List<ProjectVariantManifestEntry>(variants.Count);

        foreach (var variant in variants)
        {
            var expectedFilePath = Path.Combine(layout.VariantsDirectory, Path.GetFileName(variant.VariantFilePath));
            if (!string.Equals(variant.VariantFilePath, expectedFilePath, StringComparison.OrdinalIgnoreCase))
            {
                changed = true;
                normalized.Add(new ProjectVariantManifestEntry
                {
                    VariantId = variant.VariantId,
                    VariantName = variant.VariantName,
                    VariantFilePath = expectedFilePath,
                    EntryCount = variant.EntryCount,
                    CreatedAtUtc = variant.CreatedAtUtc
                });
                continue;
            }

            normalized.Add(variant);
        }

        return normalized;
    }

    /// <summary>
    /// Tries three sources in order: the stored station folder, the folder part of the stored
    /// station file path, and finally a name rebuilt by ProjectLayout from the instance GUID and
    /// station name. An empty result tells RebaseStationPaths to leave the entry as it is.
    /// </summary>
    private static string ResolveStationDirectoryName(ProjectStationManifestEntry station)
    {
        if (TryExtractStationDirectoryName(station.StationDirectory, out var directoryName))
        {
            return directoryName;
        }

        var fileDirectory = Path.GetDirectoryName(station.StationFilePath);
        if (TryExtractStationDirectoryName(fileDirectory, out directoryName))
        {
            return directoryName;
        }

        if (!Guid.TryParse(station.InstanceId, out var instanceId))
        {
            return string.Empty;
        }

        return ProjectLayout.BuildStationDirectoryName(instanceId, station.Name);
    }

    /// <summary>
    /// Accepts a path only if its last segment starts with the station folder prefix, compared
    /// without case. Any other folder name is treated as unknown, so the next fallback is tried.
    /// </summary>
    private static bool TryExtractStationDirectoryName(string? path, out string directoryName)
    {
        directoryName = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Trailing separators are trimmed first. Otherwise Path.GetFileName of
        // "…\DaltaLor_Station_x\" would return an empty string.
        var candidate = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(candidate) ||
            !candidate.StartsWith("DaltaLor_Station_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        directoryName = candidate;
        return true;
    }

    /// <summary>
    /// Serializes the whole manifest and overwrites the file in one call, indented by JsonOptions.
    /// </summary>
    private static void Save(string path, ProjectManifest manifest)
    {
        var json = JsonSerializer.Serialize(manifest, JsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Collects every rule break before throwing, so one exception lists all problems, one per
    /// line. Timestamp checks accept any text DateTimeOffset.TryParse can read, including the "O"
    /// strings this class writes. Only schema version 1 is accepted.
    /// </summary>
    private static void Validate(ProjectManifest manifest)
    {
        var errors = new List<string>();

        if (manifest.SchemaVersion != 1)
        {
            errors.Add($"Unsupported project manifest schemaVersion '{manifest.SchemaVersion}'; expected 1.");
        }

        if (!Guid.TryParse(manifest.ProjectId, out _))
        {
            errors.Add("projectId must be a GUID.");
        }

        if (string.IsNullOrWhiteSpace(manifest.ProjectName))
        {
            errors.Add("projectName is required.");
        }

        if (string.IsNullOrWhiteSpace(manifest.GrasshopperDocumentFileName))
        {
            errors.Add("grasshopperDocumentFileName is required.");
        }

        if (string.IsNullOrWhiteSpace(manifest.GrasshopperDocumentPath))
        {
            errors.Add("grasshopperDocumentPath is required.");
        }

        // Execution settings are checked by ExecutionContract, and its messages are added under
        // the "defaultExecution" prefix.
        foreach (var executionError in ExecutionContract.Validate(
                     manifest.DefaultExecutionMode,
                     manifest.DefaultExecution,
                     "defaultExecution"))
        {
            errors.Add(executionError);
        }

        if (!manifest.TrustedLocalCodeDefault)
        {
            errors.Add("trustedLocalCodeDefault must be true in this prototype.");
        }

        if (!DateTimeOffset.TryParse(manifest.CreatedAtUtc, out _))
        {
            errors.Add("createdAtUtc must be an ISO-8601 timestamp.");
        }

        if (!DateTimeOffset.TryParse(manifest.LastSyncedAtUtc, out _))
        {
            errors.Add("lastSyncedAtUtc must be an ISO-8601 timestamp.");
        }

        ValidateStationEntries(manifest.Stations, errors);
        ValidateParameterEntries(manifest.Parameters, errors);
        ValidateVariantEntries(manifest.Variants, errors);

        if (errors.Count > 0)
        {
            throw new ProjectManifestException(string.Join(Environment.NewLine, errors));
        }
    }

    /// <summary>
    /// The identity "instanceId:parameterId" is what must be unique. The same parameter id may
    /// appear under different instances, and matching ignores case. The duplicate check runs only
    /// for non-blank parameter ids.
    /// </summary>
    private static void ValidateParameterEntries(
        IReadOnlyCollection<ProjectParameterManifestEntry> parameters,
        ICollection<string> errors)
    {
        var parameterIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var parameter in parameters)
        {
            // The identity is built before the id checks so every message names the entry, even
            // when the entry's own ids are invalid.
            var identity = $"{parameter.InstanceId}:{parameter.ParameterId}";
            if (!Guid.TryParse(parameter.InstanceId, out _))
            {
                errors.Add("parameters[].instanceId must be a GUID.");
            }

            if (!Guid.TryParse(parameter.StationId, out _))
            {
                errors.Add($"parameter entry '{identity}' has an invalid stationId.");
            }

            if (string.IsNullOrWhiteSpace(parameter.StationName))
            {
                errors.Add($"parameter entry '{identity}' requires a stationName.");
            }

            if (string.IsNullOrWhiteSpace(parameter.ParameterId))
            {
                errors.Add($"parameter entry '{identity}' requires a parameterId.");
            }
            else if (!parameterIds.Add(identity))
            {
                errors.Add($"Duplicate parameter identity '{identity}'.");
            }

            if (string.IsNullOrWhiteSpace(parameter.Name))
            {
                errors.Add($"parameter entry '{identity}' requires a name.");
            }

            if (string.IsNullOrWhiteSpace(parameter.Nickname))
            {
                errors.Add($"parameter entry '{identity}' requires a nickname.");
            }

            if (string.IsNullOrWhiteSpace(parameter.Type))
            {
                errors.Add($"parameter entry '{identity}' requires a type.");
            }

            if (string.IsNullOrWhiteSpace(parameter.Access))
            {
                errors.Add($"parameter entry '{identity}' requires an access mode.");
            }

            if (!IsSupportedValueSource(parameter.ValueSource))
            {
                errors.Add($"parameter entry '{identity}' has unsupported valueSource '{parameter.ValueSource}'.");
            }
        }
    }

    /// <summary>
    /// Turns one station input into a manifest row linked to its station by instance id, station id
    /// and name. Tags, dependencies and options are copied into new collections, so the row does
    /// not share those lists with the definition.
    /// </summary>
    private static ProjectParameterManifestEntry CreateParameterEntry(
        ProjectStationManifestEntry station,
        StationParameterDefinition parameter,
        string? valueSourceOverride)
    {
        return new ProjectParameterManifestEntry
        {
            InstanceId = station.InstanceId,
            StationId = station.StationId,
            StationName = station.Name,
            ParameterId = parameter.Id,
            Name = parameter.Name,
            Nickname = parameter.Nickname,
            Description = parameter.Description,
            SemanticLabel = parameter.SemanticLabel,
            Type = parameter.Type,
            Access = parameter.Access,
            Unit = parameter.Unit,
            Tags = [.. parameter.Tags],
            DependsOn = [.. parameter.DependsOn],
            UiHint = parameter.UiHint,
            Options = parameter.Options.Select(
                option => new ProjectParameterOptionManifestEntry
                {
                    Id = option.Id,
                    Label = option.Label,
                    Value = option.Value
                })
                .ToList(),
            Min = parameter.Min,
            Max = parameter.Max,
            Step = parameter.Step,
            DefaultValue = parameter.Default,
            ValueSource = ResolveValueSource(parameter, valueSourceOverride)
        };
    }

    /// <summary>
    /// The match is exact and case-sensitive, and null is unsupported. "manual_live" is allowed
    /// although ResolveValueSource never derives it, so it can only come from an override or from
    /// the stored file.
    /// </summary>
    private static bool IsSupportedValueSource(string? valueSource) =>
        valueSource switch
        {
            "station_default" => true,
            "ui_slider" => true,
            "ui_toggle" => true,
            "ui_panel" => true,
            "ui_button" => true,
            "ui_value_list" => true,
            "ui_geometry_input" => true,
            "manual_live" => true,
            _ => false
        };

    /// <summary>
    /// An override that is not blank wins and is stored as given, without being checked against
    /// IsSupportedValueSource; a value outside that list makes the next Load fail. Otherwise the UI
    /// hint is matched without case, so "Slider" gives "ui_slider", and any unknown hint gives
    /// "station_default".
    /// </summary>
    private static string ResolveValueSource(StationParameterDefinition parameter, string? valueSourceOverride)
    {
        if (!string.IsNullOrWhiteSpace(valueSourceOverride))
        {
            return valueSourceOverride;
        }

        return parameter.UiHint.ToLowerInvariant() switch
        {
            "slider" => "ui_slider",
            "toggle" => "ui_toggle",
            "panel" => "ui_panel",
            "button" => "ui_button",
            "value_list" => "ui_value_list",
            "geometry_input" => "ui_geometry_input",
            _ => "station_default"
        };
    }

    /// <summary>
    /// Copies every project-level field and swaps in the given timestamp and lists. The remove and
    /// reconcile paths use it.
    /// </summary>
    private static ProjectManifest CloneManifest(
        ProjectManifest manifest,
        string lastSyncedAtUtc,
        List<ProjectStationManifestEntry> stations,
        List<ProjectParameterManifestEntry> parameters,
        List<ProjectVariantManifestEntry> variants) =>
        new()
        {
            SchemaVersion = manifest.SchemaVersion,
            FileVersion = manifest.FileVersion,
            ProjectId = manifest.ProjectId,
            ProjectName = manifest.ProjectName,
            GrasshopperDocumentFileName = manifest.GrasshopperDocumentFileName,
            GrasshopperDocumentPath = manifest.GrasshopperDocumentPath,
            CreatedAtUtc = manifest.CreatedAtUtc,
            LastSyncedAtUtc = lastSyncedAtUtc,
            DefaultExecutionMode = manifest.DefaultExecutionMode,
            DefaultExecution = manifest.DefaultExecution,
            TrustedLocalCodeDefault = manifest.TrustedLocalCodeDefault,
            Notes = manifest.Notes,
            Stations = stations,
            Parameters = parameters,
            Variants = variants
        };

    /// <summary>
    /// The duplicate check runs only for ids that parse as GUIDs, so one bad id yields a single
    /// format error rather than also a duplicate error. An empty fingerprint is allowed, matching
    /// UpsertStation storing an empty string when no station file exists.
    /// </summary>
    private static void ValidateStationEntries(IReadOnlyCollection<ProjectStationManifestEntry> stations, ICollection<string> errors)
    {
        var instanceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var station in stations)
        {
            if (!Guid.TryParse(station.InstanceId, out _))
            {
                errors.Add("stations[].instanceId must be a GUID.");
            }
            else if (!instanceIds.Add(station.InstanceId))
            {
                errors.Add($"Duplicate stations[].instanceId '{station.InstanceId}'.");
            }

            if (!Guid.TryParse(station.StationId, out _))
            {
                errors.Add($"stations entry '{station.InstanceId}' has invalid stationId.");
            }

            if (string.IsNullOrWhiteSpace(station.Name))
            {
                errors.Add($"stations entry '{station.InstanceId}' requires a name.");
            }

            if (string.IsNullOrWhiteSpace(station.Nickname))
            {
                errors.Add($"stations entry '{station.InstanceId}' requires a nickname.");
            }

            if (string.IsNullOrWhiteSpace(station.StationDirectory))
            {
                errors.Add($"stations entry '{station.InstanceId}' requires a stationDirectory.");
            }

            if (string.IsNullOrWhiteSpace(station.StationFilePath))
            {
                errors.Add($"stations entry '{station.InstanceId}' requires a stationFilePath.");
            }

            if (!DateTimeOffset.TryParse(station.LastSeenAtUtc, out _))
            {
                errors.Add($"stations entry '{station.InstanceId}' requires an ISO-8601 lastSeenAtUtc.");
            }

            if (!string.IsNullOrWhiteSpace(station.StationContentSha256) &&
                !StationFileFingerprint.IsValidSha256(station.StationContentSha256))
            {
                errors.Add($"stations entry '{station.InstanceId}' has an invalid stationContentSha256.");
            }
        }
    }

    /// <summary>
    /// Variant ids must be unique GUIDs, compared without case, and the name and file path must be
    /// non-blank. An EntryCount of zero is allowed; only negative counts fail.
    /// </summary>
    private static void ValidateVariantEntries(IReadOnlyCollection<ProjectVariantManifestEntry> variants, ICollection<string> errors)
    {
        var variantIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var variant in variants)
        {
            if (!Guid.TryParse(variant.VariantId, out _))
            {
                errors.Add("variants[].variantId must be a GUID.");
            }
            else if (!variantIds.Add(variant.VariantId))
            {
                errors.Add($"Duplicate variants[].variantId '{variant.VariantId}'.");
            }

            if (string.IsNullOrWhiteSpace(variant.VariantName))
            {
                errors.Add($"variant entry '{variant.VariantId}' requires a variantName.");
            }

            if (string.IsNullOrWhiteSpace(variant.VariantFilePath))
            {
                errors.Add($"variant entry '{variant.VariantId}' requires a variantFilePath.");
            }

            if (variant.EntryCount < 0)
            {
                errors.Add($"variant entry '{variant.VariantId}' requires a non-negative entryCount.");
            }

            if (!DateTimeOffset.TryParse(variant.CreatedAtUtc, out _))
            {
                errors.Add($"variant entry '{variant.VariantId}' requires an ISO-8601 createdAtUtc.");
            }
        }
    }
}
