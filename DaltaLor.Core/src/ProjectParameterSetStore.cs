/*
 * Maintains a per-project parameters.md file that records selected station input defaults as
 * editable desired values, and syncs that file with the station files in both directions. The file
 * has a "---json" frontmatter block holding the serialized document, followed by a generated
 * Markdown table; Save and Load handle this framing, and both run Validate. Capture reads the
 * project manifest and each station file through BuildCurrentEntries. Refresh compares each
 * entry's baseValue, its edited value and the project's current value to decide what to keep.
 * Apply runs the same comparison as a preview, refuses to write if any entry is missing,
 * conflicting or unsupported, rewrites the station defaults, and saves a refreshed parameters.md
 * whose base values match the project.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Core;

public static class ProjectParameterSetStore
{
    /// <summary>
    /// Load requires the text to begin with exactly this marker after a leading BOM is removed and
    /// CRLF is turned into LF. Save produces it with AppendLine("---json").
    /// </summary>
    private const string OpeningMarker = "---json\n";
    /// <summary>
    /// The JSON block ends at the first line that is exactly "---" and is followed by a newline. A
    /// file that ends on "---" with no newline after it fails to load; Save's AppendLine always
    /// writes one.
    /// </summary>
    private const string ClosingMarker = "\n---\n";
    /// <summary>
    /// Used as the "kind" field of every normalized tree value, so all tree values in the file
    /// share one object shape.
    /// </summary>
    private const string TreeKind = "daltalor_tree_v1";

    /// <summary>
    /// A parameter whose value source is in this set is eligible for the file whatever its UI hint.
    /// Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> ParameterFileUiValueSources = new(StringComparer.OrdinalIgnoreCase)
    {
        "ui_slider",
        "ui_toggle",
        "ui_panel",
        "ui_value_list",
        "manual_live"
    };

    /// <summary>
    /// Output is indented so people can edit it by hand. On read, comments and trailing commas in
    /// that hand-edited block are accepted, but property names must match the serialized names
    /// exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Builds the path only and does not check that the file exists.
    /// </summary>
    public static string BuildFilePath(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Path.Combine(layout.ProjectDirectory, "parameters.md");
    }

    /// <summary>
    /// Captures the project as it is now. Each entry starts with base and value equal, both taken
    /// from the station input's normalized default. The same clock is passed to manifest loading
    /// and stamps CapturedAtUtc in round-trip "O" format, converted to UTC. Nothing is written to
    /// parameters.md here.
    /// </summary>
    public static ProjectParameterSetDocument CreateFromProject(
        ProjectLayout layout,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // A caller can pin the time by passing a clock; otherwise the current UTC time is used.
        // The other entry points default the clock the same way.
        clock ??= () => DateTimeOffset.UtcNow;
        var manifest = ProjectManifestStore.LoadOrCreate(layout, clock);
        var entries = BuildCurrentEntries(layout, manifest);

        return new ProjectParameterSetDocument
        {
            ProjectId = manifest.ProjectId,
            ProjectName = manifest.ProjectName,
            CapturedAtUtc = clock().ToUniversalTime().ToString("O"),
            Entries = entries
        };
    }

    public static ProjectParameterSetDocument ExportCurrent(
        ProjectLayout layout,
        Func<DateTimeOffset>? clock = null,
        bool overwrite = false)
    {
        ArgumentNullException.ThrowIfNull(layout);
        clock ??= () => DateTimeOffset.UtcNow;

        var filePath = BuildFilePath(layout);
        // An existing file is replaced only when overwrite is true, which discards any edits in
        // it. Otherwise the call throws before anything is captured.
        if (File.Exists(filePath) && !overwrite)
        {
            throw new ProjectParameterSetException(
                $"parameters.md already exists at '{filePath}'. Use Refresh or explicit overwrite.");
        }

        var document = CreateFromProject(layout, clock);
        Save(filePath, document);
        return document;
    }

    /// <summary>
    /// Loads the file, merges it through the private preview and saves the merged document back to
    /// the same path. Unlike UpsertFromProject, this requires the file to exist. It writes even
    /// when some entries end in Conflict; those entries keep their previous base and edited value,
    /// so a later apply stays blocked.
    /// </summary>
    public static ProjectParameterSetRefreshResult RefreshFromProject(
        ProjectLayout layout,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        clock ??= () => DateTimeOffset.UtcNow;

        var filePath = BuildFilePath(layout);
        if (!File.Exists(filePath))
        {
            throw new ProjectParameterSetException($"parameters.md does not exist at '{filePath}'.");
        }

        var existing = Load(filePath);
        var result = PreviewRefreshFromProject(layout, existing, clock);
        var refreshed = result.Document;
        Save(filePath, refreshed);
        return new ProjectParameterSetRefreshResult(filePath, refreshed, result.Entries);
    }

    /// <summary>
    /// Refreshes the file when it exists. Otherwise it creates the file from a fresh capture and
    /// reports every captured key as Added.
    /// </summary>
    public static ProjectParameterSetRefreshResult UpsertFromProject(
        ProjectLayout layout,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        clock ??= () => DateTimeOffset.UtcNow;

        var filePath = BuildFilePath(layout);
        if (File.Exists(filePath))
        {
            return RefreshFromProject(layout, clock);
        }

        var created = CreateFromProject(layout, clock);
        Save(filePath, created);
        return new ProjectParameterSetRefreshResult(
            filePath,
            created,
            created.Entries
                .Select(entry => new ProjectParameterSetRefreshEntry(
                    entry.Key,
                    ProjectParameterSetRefreshState.Added,
                    "parameters.md created from the current project state."))
                .ToArray());
    }

    /// <summary>
    /// Computes the same merge and per-key states as RefreshFromProject but writes nothing.
    /// </summary>
    public static ProjectParameterSetRefreshResult PreviewRefreshFromProject(
        ProjectLayout layout,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        clock ??= () => DateTimeOffset.UtcNow;

        var filePath = BuildFilePath(layout);
        if (!File.Exists(filePath))
        {
            throw new ProjectParameterSetException($"parameters.md does not exist at '{filePath}'.");
        }

        var existing = Load(filePath);
        return PreviewRefreshFromProject(layout, existing, clock);
    }

    /// <summary>
    /// Reports what ApplyToProject would do without writing anything. The current state is captured
    /// with the default clock.
    /// </summary>
    public static ProjectParameterSetApplyResult PreviewApplyToProject(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var filePath = BuildFilePath(layout);
        if (!File.Exists(filePath))
        {
            throw new ProjectParameterSetException($"parameters.md does not exist at '{filePath}'.");
        }

        var parameterSet = Load(filePath);
        var current = CreateFromProject(layout);
        return PreviewApplyToProject(layout, parameterSet, current);
    }

    /// <summary>
    /// Runs in this order: load the file, capture the project, gate on the preview, rewrite the
    /// station files one instance at a time, capture again, and rewrite parameters.md. The second
    /// capture is what makes the saved base values match the station files as written.
    /// </summary>
    public static ProjectParameterSetApplyResult ApplyToProject(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var filePath = BuildFilePath(layout);
        if (!File.Exists(filePath))
        {
            throw new ProjectParameterSetException($"parameters.md does not exist at '{filePath}'.");
        }

        var parameterSet = Load(filePath);
        var current = CreateFromProject(layout);
        var preview = PreviewApplyToProject(layout, parameterSet, current);

        // Disabled entries never block. Any enabled entry that is missing, conflicting or
        // unsupported stops the whole apply before any station file is touched.
        if (preview.ConflictCount > 0 || preview.MissingCount > 0 || preview.UnsupportedCount > 0)
        {
            throw new ProjectParameterSetException(
                $"parameters.md apply is blocked: {preview.ConflictCount} conflict(s), {preview.MissingCount} missing entr{(preview.MissingCount == 1 ? "y" : "ies")}, {preview.UnsupportedCount} unsupported entr{(preview.UnsupportedCount == 1 ? "y" : "ies")}.");
        }

        var currentByKey = current.Entries.ToDictionary(entry => entry.Key, StringComparer.OrdinalIgnoreCase);
        // The manifest is read again here to find each instance's station file path.
        var manifest = ProjectManifestStore.LoadOrCreate(layout);
        var eligibleEntries = parameterSet.Entries
            .Where(entry => entry.Enabled)
            .ToArray();

        // Only enabled entries whose key exists in the project are kept. Once the gate has passed,
        // that is every enabled entry. Grouping by instance id (ignoring case) means each station
        // file is parsed and saved once.
        var grouped = eligibleEntries
            .Where(entry => currentByKey.ContainsKey(entry.Key))
            .GroupBy(entry => entry.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

        var updatedStations = 0;
        var updatedParameters = 0;
        foreach (var (instanceIdText, entries) in grouped)
        {
            // The parsed Guid is needed to derive a fallback station path from the layout.
            if (!Guid.TryParse(instanceIdText, out var instanceId))
            {
                throw new ProjectParameterSetException($"parameters.md instanceId '{instanceIdText}' is not a valid GUID.");
            }

            // The instance id is matched against the manifest stations ignoring case. If no
            // station matches, the apply throws.
            var stationEntry = manifest.Stations.FirstOrDefault(entry =>
                entry.InstanceId.Equals(instanceIdText, StringComparison.OrdinalIgnoreCase))
                ?? throw new ProjectParameterSetException($"Project manifest has no active station for instance '{instanceIdText}'.");

            var stationFilePath = ResolveStationFilePath(layout, stationEntry, instanceId);
            if (!File.Exists(stationFilePath))
            {
                throw new ProjectParameterSetException($"Station file for instance '{instanceIdText}' does not exist: {stationFilePath}");
            }

            var parsedStation = StationParser.ParseFile(stationFilePath);
            // Entries whose value already equals the input default add nothing to changedInFile. A
            // station with no changed inputs is left unwritten.
            var definition = ApplyEntriesToDefinition(parsedStation.Definition, entries, out var changedInFile);
            if (changedInFile == 0)
            {
                continue;
            }

            // The parsed Markdown body is passed back with the new definition.
            StationDocumentStore.Save(stationFilePath, definition, parsedStation.Markdown);
            updatedStations++;
            updatedParameters += changedInFile;
        }

        // Capturing again after the writes makes the reloaded values the ones now held by the
        // station files.
        var reloaded = CreateFromProject(layout);
        var reloadedByKey = reloaded.Entries.ToDictionary(entry => entry.Key, StringComparer.OrdinalIgnoreCase);
        var mergedEntries = new List<ProjectParameterSetEntry>();
        // Builds the merged list. Entries missing from the project are kept as they are; after the
        // gate, only disabled entries can be in that state. Disabled entries that are present take
        // fresh metadata but keep their own base and value. Enabled entries get both base and
        // value set to the reloaded value: an entry with base 5 and value 8 becomes base 8, value
        // 8 once 8 has been written.
        foreach (var entry in parameterSet.Entries)
        {
            if (!reloadedByKey.TryGetValue(entry.Key, out var reloadedEntry))
            {
                mergedEntries.Add(entry);
                continue;
            }

            if (!entry.Enabled)
            {
                mergedEntries.Add(MergeMetadata(reloadedEntry, entry));
                continue;
            }

            mergedEntries.Add(new ProjectParameterSetEntry
            {
                Key = reloadedEntry.Key,
                InstanceId = reloadedEntry.InstanceId,
                StationId = reloadedEntry.StationId,
                StationName = reloadedEntry.StationName,
                ParameterId = reloadedEntry.ParameterId,
                ParameterName = reloadedEntry.ParameterName,
                SemanticLabel = reloadedEntry.SemanticLabel,
                ParameterType = reloadedEntry.ParameterType,
                Access = reloadedEntry.Access,
                Unit = reloadedEntry.Unit,
                Enabled = true,
                BaseValue = CloneNullable(reloadedEntry.Value),
                Value = CloneNullable(reloadedEntry.Value),
                SourceKind = reloadedEntry.SourceKind
            });
        }

        // Parameters that became eligible in the project but have no entry in the file are
        // appended. Keys are compared ignoring case.
        foreach (var addedEntry in reloaded.Entries.Where(entry =>
                     !parameterSet.Entries.Any(existing =>
                         existing.Key.Equals(entry.Key, StringComparison.OrdinalIgnoreCase))))
        {
            mergedEntries.Add(addedEntry);
        }

        // Schema and file versions come from the loaded file. Identity and timestamp come from the
        // second capture.
        var refreshedDocument = new ProjectParameterSetDocument
        {
            SchemaVersion = parameterSet.SchemaVersion,
            FileVersion = parameterSet.FileVersion,
            ProjectId = reloaded.ProjectId,
            ProjectName = reloaded.ProjectName,
            CapturedAtUtc = reloaded.CapturedAtUtc,
            Entries = SortEntries(mergedEntries)
        };
        Save(filePath, refreshedDocument);

        // The returned entry states are the preview's, computed before any write. The station and
        // parameter counts are those actually rewritten.
        return new ProjectParameterSetApplyResult(
            filePath,
            refreshedDocument,
            preview.Entries,
            updatedStations,
            updatedParameters,
            eligibleEntries);
    }

    /// <summary>
    /// Validation runs first, so an invalid document is never written. The Markdown summary is
    /// rebuilt on every save, so hand edits below the JSON block are not kept.
    /// </summary>
    public static void Save(string path, ProjectParameterSetDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);

        // A path with no parent directory, such as a root, is rejected with ArgumentException.
        Directory.CreateDirectory(Path.GetDirectoryName(path)
            ?? throw new ArgumentException("parameters.md path has no parent directory.", nameof(path)));

        // The copy holds a sorted new list, so the caller's Entries list keeps its own order. The
        // file order does not depend on the input order.
        var normalized = new ProjectParameterSetDocument
        {
            SchemaVersion = document.SchemaVersion,
            FileVersion = document.FileVersion,
            ProjectId = document.ProjectId,
            ProjectName = document.ProjectName,
            CapturedAtUtc = document.CapturedAtUtc,
            Entries = SortEntries(document.Entries)
        };

        var builder = new StringBuilder();
        builder.AppendLine("---json");
        // AppendLine writes Environment.NewLine. Load turns CRLF back into "\n", so the markers
        // match whichever platform wrote the file.
        builder.AppendLine(JsonSerializer.Serialize(normalized, JsonOptions));
        builder.AppendLine("---");
        builder.Append(GenerateSummary(normalized));

        File.WriteAllText(path, builder.ToString());
    }

    /// <summary>
    /// Reverses Save. Only the text between the markers is parsed; the summary after the closing
    /// marker is ignored.
    /// </summary>
    public static ProjectParameterSetDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var text = File.ReadAllText(path).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!text.StartsWith(OpeningMarker, StringComparison.Ordinal))
        {
            throw new ProjectParameterSetException("parameters.md must start with a '---json' frontmatter block.");
        }

        // The search starts after the opening marker, so the opening line's own text cannot count
        // as the closing marker. The JSON slice excludes the newline that comes before "---".
        var closingIndex = text.IndexOf(ClosingMarker, OpeningMarker.Length, StringComparison.Ordinal);
        if (closingIndex < 0)
        {
            throw new ProjectParameterSetException("parameters.md is missing its closing '---' line.");
        }

        var json = text[OpeningMarker.Length..closingIndex];
        ProjectParameterSetDocument document;
        try
        {
            // A JSON literal null deserializes to null and is reported as empty frontmatter.
            // Syntax and type errors are wrapped with the JsonException message.
            document = JsonSerializer.Deserialize<ProjectParameterSetDocument>(json, JsonOptions)
                ?? throw new ProjectParameterSetException("The parameters.md JSON frontmatter is empty.");
        }
        catch (JsonException exception)
        {
            throw new ProjectParameterSetException(
                $"Invalid parameters.md JSON: {exception.Message}",
                exception);
        }

        // The document is validated and then returned with its entries sorted, the same order Save
        // writes.
        Validate(document);
        return new ProjectParameterSetDocument
        {
            SchemaVersion = document.SchemaVersion,
            FileVersion = document.FileVersion,
            ProjectId = document.ProjectId,
            ProjectName = document.ProjectName,
            CapturedAtUtc = document.CapturedAtUtc,
            Entries = SortEntries(document.Entries)
        };
    }

    /// <summary>
    /// Parses the station definitions once per manifest station whose instance id is a GUID, keyed
    /// by instance id ignoring case. Stations with non-GUID ids are left out, so their parameters
    /// are skipped in the loop below. A station file that cannot be found throws instead of being
    /// skipped.
    /// </summary>
    private static List<ProjectParameterSetEntry> BuildCurrentEntries(
        ProjectLayout layout,
        ProjectManifest manifest)
    {
        var definitions = manifest.Stations
            .Where(entry => Guid.TryParse(entry.InstanceId, out _))
            .ToDictionary(
                entry => entry.InstanceId,
                entry =>
                {
                    var instanceId = Guid.Parse(entry.InstanceId);
                    var stationPath = ResolveStationFilePath(layout, entry, instanceId);
                    if (!File.Exists(stationPath))
                    {
                        throw new ProjectParameterSetException(
                            $"Station file for instance '{entry.InstanceId}' does not exist: {stationPath}");
                    }

                    return StationParser.ParseFile(stationPath).Definition;
                },
                StringComparer.OrdinalIgnoreCase);

        var entries = new List<ProjectParameterSetEntry>();

        // A parameter is skipped when its station is unknown, its input id is not found, it fails
        // the inclusion rules, or its default cannot be normalized.
        foreach (var parameter in manifest.Parameters)
        {
            if (!definitions.TryGetValue(parameter.InstanceId, out var definition))
            {
                continue;
            }

            // The first input whose id matches, ignoring case, is used.
            var input = definition.Inputs.FirstOrDefault(candidate =>
                candidate.Id.Equals(parameter.ParameterId, StringComparison.OrdinalIgnoreCase));
            if (input is null || !ShouldIncludeInParameterFile(parameter, input))
            {
                continue;
            }

            // A default that does not normalize for its type and access leaves the parameter out
            // of the file instead of failing the capture. A null default gives an entry whose base
            // and value are both null.
            if (!TryNormalizeValue(input.Type, input.Access, input.Default, out var value))
            {
                continue;
            }

            // Base and value start as the same normalized element, so a fresh capture has no
            // edits.
            entries.Add(new ProjectParameterSetEntry
            {
                Key = BuildKey(parameter.InstanceId, parameter.ParameterId),
                InstanceId = parameter.InstanceId,
                StationId = parameter.StationId,
                StationName = parameter.StationName,
                ParameterId = parameter.ParameterId,
                ParameterName = parameter.Name,
                SemanticLabel = parameter.SemanticLabel,
                ParameterType = input.Type,
                Access = input.Access,
                Unit = input.Unit,
                Enabled = true,
                BaseValue = value,
                Value = value,
                SourceKind = ResolveSourceKind(parameter)
            });
        }

        return SortEntries(entries);
    }

    /// <summary>
    /// The three-way merge used by refresh. For each file entry, base is the project value at the
    /// last capture, desired is the file's value, and actual is the project value now. Every file
    /// entry gets exactly one state, and its Enabled flag is carried over unchanged.
    /// </summary>
    private static ProjectParameterSetRefreshResult PreviewRefreshFromProject(
        ProjectLayout layout,
        ProjectParameterSetDocument existing,
        Func<DateTimeOffset> clock)
    {
        var current = CreateFromProject(layout, clock);
        // Project ids are compared ignoring case. A file from another project throws before any
        // merging.
        if (!existing.ProjectId.Equals(current.ProjectId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProjectParameterSetException(
                $"parameters.md projectId '{existing.ProjectId}' does not match current project '{current.ProjectId}'.");
        }

        var currentByKey = current.Entries.ToDictionary(entry => entry.Key, StringComparer.OrdinalIgnoreCase);
        var mergedEntries = new List<ProjectParameterSetEntry>();
        var refreshEntries = new List<ProjectParameterSetRefreshEntry>();
        // Records the file's keys so the loop further down adds only keys the file does not
        // already have.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var existingEntry in existing.Entries)
        {
            seenKeys.Add(existingEntry.Key);
            // A parameter that no longer exists keeps its entry as it was, so its edits are not
            // lost. It is reported as Missing.
            if (!currentByKey.TryGetValue(existingEntry.Key, out var currentEntry))
            {
                mergedEntries.Add(existingEntry);
                refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                    existingEntry.Key,
                    ProjectParameterSetRefreshState.Missing,
                    "The parameter is no longer present in the current project."));
                continue;
            }

            // If the type or access changed, the entry takes the project's metadata but keeps its
            // values and is marked Unsupported. Apply blocks on such entries.
            if (!string.Equals(existingEntry.ParameterType, currentEntry.ParameterType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existingEntry.Access, currentEntry.Access, StringComparison.OrdinalIgnoreCase))
            {
                mergedEntries.Add(MergeMetadata(currentEntry, existingEntry));
                refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                    existingEntry.Key,
                    ProjectParameterSetRefreshState.Unsupported,
                    "The parameter type or access mode changed; values were preserved."));
                continue;
            }

            var previousBase = existingEntry.BaseValue;
            var desired = existingEntry.Value;
            var actual = currentEntry.Value;

            // Desired equals base, so there is no human edit and both base and value take the
            // project's value. Example: base 5, value 5, actual 7 gives Refreshed with 7 and 7;
            // actual 5 gives Unchanged.
            if (JsonValuesEqual(desired, previousBase))
            {
                mergedEntries.Add(MergeValues(currentEntry, existingEntry.Enabled, currentEntry.BaseValue, currentEntry.Value));
                refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                    existingEntry.Key,
                    JsonValuesEqual(actual, previousBase) ? ProjectParameterSetRefreshState.Unchanged : ProjectParameterSetRefreshState.Refreshed,
                    JsonValuesEqual(actual, previousBase)
                        ? "No human edit and no project drift."
                        : "No human edit; refreshed to current project value."));
                continue;
            }

            // Only the file was edited. Example: base 5, value 8, actual 5 keeps 5 and 8 as
            // PreservedEdit.
            if (JsonValuesEqual(actual, previousBase))
            {
                mergedEntries.Add(MergeValues(currentEntry, existingEntry.Enabled, previousBase, desired));
                refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                    existingEntry.Key,
                    ProjectParameterSetRefreshState.PreservedEdit,
                    "Human edit preserved because the project still matches the previous base value."));
                continue;
            }

            // The project already holds the edited value. Example: base 5, value 8, actual 8
            // becomes 8 and 8, reported as Reconciled.
            if (JsonValuesEqual(actual, desired))
            {
                mergedEntries.Add(MergeValues(currentEntry, existingEntry.Enabled, actual, actual));
                refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                    existingEntry.Key,
                    ProjectParameterSetRefreshState.Reconciled,
                    "The project already matches the edited value; base value was advanced."));
                continue;
            }

            // All three differ. Example: base 5, value 8, actual 7 keeps 5 and 8 and reports
            // Conflict, which blocks apply until the entry is resolved.
            mergedEntries.Add(MergeValues(currentEntry, existingEntry.Enabled, previousBase, desired));
            refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                existingEntry.Key,
                ProjectParameterSetRefreshState.Conflict,
                "baseValue, edited value and current project value all differ."));
        }

        foreach (var newEntry in current.Entries.Where(entry => !seenKeys.Contains(entry.Key)))
        {
            mergedEntries.Add(newEntry);
            refreshEntries.Add(new ProjectParameterSetRefreshEntry(
                newEntry.Key,
                ProjectParameterSetRefreshState.Added,
                "New project parameter added to parameters.md."));
        }

        // Schema and file versions are kept from the file. Project id, name and timestamp come
        // from the fresh capture.
        var document = new ProjectParameterSetDocument
        {
            SchemaVersion = existing.SchemaVersion,
            FileVersion = existing.FileVersion,
            ProjectId = current.ProjectId,
            ProjectName = current.ProjectName,
            CapturedAtUtc = current.CapturedAtUtc,
            Entries = SortEntries(mergedEntries)
        };

        return new ProjectParameterSetRefreshResult(
            BuildFilePath(layout),
            document,
            refreshEntries);
    }

    /// <summary>
    /// Decides a state for each file entry without writing anything. The station count is the
    /// number of distinct instance ids that have at least one Change entry.
    /// </summary>
    private static ProjectParameterSetApplyResult PreviewApplyToProject(
        ProjectLayout layout,
        ProjectParameterSetDocument parameterSet,
        ProjectParameterSetDocument current)
    {
        if (!parameterSet.ProjectId.Equals(current.ProjectId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProjectParameterSetException(
                $"parameters.md projectId '{parameterSet.ProjectId}' does not match current project '{current.ProjectId}'.");
        }

        var currentByKey = current.Entries.ToDictionary(entry => entry.Key, StringComparer.OrdinalIgnoreCase);
        var applyEntries = new List<ProjectParameterSetApplyEntry>(parameterSet.Entries.Count);
        var eligibleEntries = new List<ProjectParameterSetEntry>();
        var updatedParameters = 0;
        var updatedStations = 0;
        var seenInstanceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in parameterSet.Entries)
        {
            // Disabled entries are reported but left out of the eligible list, so they can never
            // block an apply.
            if (!entry.Enabled)
            {
                applyEntries.Add(new ProjectParameterSetApplyEntry(
                    entry.Key,
                    ProjectParameterSetApplyState.Disabled,
                    "Entry is disabled and will not be applied."));
                continue;
            }

            eligibleEntries.Add(entry);
            // An enabled entry whose parameter is no longer in the project is counted as Missing,
            // which blocks ApplyToProject.
            if (!currentByKey.TryGetValue(entry.Key, out var currentEntry))
            {
                applyEntries.Add(new ProjectParameterSetApplyEntry(
                    entry.Key,
                    ProjectParameterSetApplyState.Missing,
                    "The parameter is not present in the current project."));
                continue;
            }

            if (!string.Equals(entry.ParameterType, currentEntry.ParameterType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(entry.Access, currentEntry.Access, StringComparison.OrdinalIgnoreCase))
            {
                applyEntries.Add(new ProjectParameterSetApplyEntry(
                    entry.Key,
                    ProjectParameterSetApplyState.Unsupported,
                    "The parameter type or access mode changed."));
                continue;
            }

            var baseValue = entry.BaseValue;
            var desired = entry.Value;
            var actual = currentEntry.Value;

            // If the project already holds the desired value, nothing needs to be written,
            // whatever the base value is.
            if (JsonValuesEqual(desired, actual))
            {
                applyEntries.Add(new ProjectParameterSetApplyEntry(
                    entry.Key,
                    ProjectParameterSetApplyState.Unchanged,
                    "Project already matches the desired value."));
                continue;
            }

            // Conflict needs all three values to differ pairwise. Since desired and actual already
            // differ here, every other case is a Change. That includes desired equal to base after
            // the project has drifted: base 5, desired 5, actual 7 is a Change that sets the
            // project back to 5.
            if (!JsonValuesEqual(desired, baseValue)
                && !JsonValuesEqual(actual, baseValue)
                && !JsonValuesEqual(actual, desired))
            {
                applyEntries.Add(new ProjectParameterSetApplyEntry(
                    entry.Key,
                    ProjectParameterSetApplyState.Conflict,
                    "baseValue, desired value and current project value all differ."));
                continue;
            }

            applyEntries.Add(new ProjectParameterSetApplyEntry(
                entry.Key,
                ProjectParameterSetApplyState.Change,
                "Parameter will be applied to station.md and reloaded."));
            updatedParameters++;
            seenInstanceIds.Add(entry.InstanceId);
        }

        // Instance ids are counted ignoring case, matching the grouping ApplyToProject uses.
        updatedStations = seenInstanceIds.Count;

        return new ProjectParameterSetApplyResult(
            BuildFilePath(layout),
            parameterSet,
            applyEntries,
            updatedStations,
            updatedParameters,
            eligibleEntries);
    }

    /// <summary>
    /// Returns a new definition and leaves the passed one as it was. Inputs keep their order.
    /// Inputs with no entry, or whose default already equals the entry value, are reused as they
    /// are. Changed inputs are rebuilt with the fields listed and Default set to the entry's value
    /// as stored in the file.
    /// </summary>
    private static StationDefinition ApplyEntriesToDefinition(
        StationDefinition definition,
        IReadOnlyCollection<ProjectParameterSetEntry> entries,
        out int changedParameters)
    {
        changedParameters = 0;
        // Entries are keyed by parameter id. Validate's rules (the key must equal
        // instanceId::parameterId, and keys must be unique, both ignoring case) mean ids within
        // one instance's group cannot collide.
        var byParameter = entries.ToDictionary(entry => entry.ParameterId, StringComparer.OrdinalIgnoreCase);
        var inputs = new List<StationParameterDefinition>(definition.Inputs.Count);

        foreach (var input in definition.Inputs)
        {
            if (!byParameter.TryGetValue(input.Id, out var entry))
            {
                inputs.Add(input);
                continue;
            }

            // The comparison uses JsonValuesEqual, so 1 and 1.0 count as equal and do not trigger
            // a rewrite.
            if (JsonValuesEqual(input.Default, entry.Value))
            {
                inputs.Add(input);
                continue;
            }

            changedParameters++;
            inputs.Add(new StationParameterDefinition
            {
                Id = input.Id,
                Name = input.Name,
                Nickname = input.Nickname,
                Description = input.Description,
                Type = input.Type,
                Access = input.Access,
                Optional = input.Optional,
                Default = entry.Value,
                SemanticLabel = input.SemanticLabel,
                Unit = input.Unit,
                Min = input.Min,
                Max = input.Max,
                Step = input.Step,
                Tags = input.Tags.ToList(),
                UiHint = input.UiHint,
                Options = input.Options.ToList(),
                DependsOn = input.DependsOn.ToList(),
                ProjectSource = input.ProjectSource
            });
        }

        return new StationDefinition
        {
            SchemaVersion = definition.SchemaVersion,
            FileVersion = definition.FileVersion,
            StationId = definition.StationId,
            Name = definition.Name,
            Nickname = definition.Nickname,
            Description = definition.Description,
            ExecutionMode = definition.ExecutionMode,
            Execution = definition.Execution,
            Compute = definition.Compute,
            TrustedLocalCode = definition.TrustedLocalCode,
            Status = definition.Status,
            Inputs = inputs,
            Outputs = definition.Outputs.ToList()
        };
    }

    /// <summary>
    /// The path recorded in the manifest is preferred when that file exists. Otherwise the path is
    /// derived from the layout's document path and the instance id. If neither file exists, the
    /// manifest path is returned and the caller's File.Exists check throws.
    /// </summary>
    private static string ResolveStationFilePath(
        ProjectLayout projectLayout,
        ProjectStationManifestEntry entry,
        Guid instanceId)
    {
        if (File.Exists(entry.StationFilePath))
        {
            return entry.StationFilePath;
        }

        var resolvedLayout = ProjectLayout.FromDocument(projectLayout.GrasshopperDocumentPath, instanceId);
        return File.Exists(resolvedLayout.StationFilePath)
            ? resolvedLayout.StationFilePath
            : entry.StationFilePath;
    }

    /// <summary>
    /// Parameters with no recorded value source are labelled "station_default".
    /// </summary>
    private static string ResolveSourceKind(ProjectParameterManifestEntry parameter)
    {
        if (!string.IsNullOrWhiteSpace(parameter.ValueSource))
        {
            return parameter.ValueSource;
        }

        return "station_default";
    }

    /// <summary>
    /// A parameter is included only if it passes three checks in order: its type is supported, its
    /// access is item, list or tree, and its value source or UI hint marks it as a UI-driven value.
    /// </summary>
    private static bool ShouldIncludeInParameterFile(
        ProjectParameterManifestEntry parameter,
        StationParameterDefinition input)
    {
        if (!StationScalarValueSerializer.IsSupportedType(input.Type))
        {
            return false;
        }

        if (!input.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
            && !input.Access.Equals("list", StringComparison.OrdinalIgnoreCase)
            && !input.Access.Equals("tree", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (ParameterFileUiValueSources.Contains(parameter.ValueSource))
        {
            return true;
        }

        // When the value source is not in the set, the UI hint decides. Hints are compared
        // ignoring case.
        return parameter.UiHint.Equals("slider", StringComparison.OrdinalIgnoreCase)
            || parameter.UiHint.Equals("toggle", StringComparison.OrdinalIgnoreCase)
            || parameter.UiHint.Equals("panel", StringComparison.OrdinalIgnoreCase)
            || parameter.UiHint.Equals("value_list", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null value counts as valid, with a null normalized result. Validate uses only the success
    /// flag; capture stores the normalized element.
    /// </summary>
    private static bool TryNormalizeValue(
        string parameterType,
        string access,
        JsonElement? value,
        out JsonElement? normalized)
    {
        normalized = null;
        if (value is null)
        {
            return true;
        }

        if (access.Equals("item", StringComparison.OrdinalIgnoreCase))
        {
            return StationScalarValueSerializer.TrySerialize(parameterType, value.Value, out normalized);
        }

        if (access.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            // List access requires a JSON array. Each item is cloned so it remains valid apart
            // from the source element.
            if (value.Value.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            return StationScalarValueSerializer.TrySerializeList(
                parameterType,
                value.Value.EnumerateArray().Select(item => (object?)item.Clone()).ToArray(),
                out normalized);
        }

        if (access.Equals("tree", StringComparison.OrdinalIgnoreCase))
        {
            // A tree is read into branches and rewritten as {kind, branches:[{path, values}]}. The
            // property names come from the anonymous types exactly as written.
            if (!StationScalarValueSerializer.TryReadTree(parameterType, value.Value, out var branches))
            {
                return false;
            }

            normalized = JsonSerializer.SerializeToElement(new
            {
                kind = TreeKind,
                branches = branches.Select(branch => new
                {
                    path = branch.Path,
                    values = branch.Values
                })
            });
            return true;
        }

        // Any other access mode fails normalization.
        return false;
    }

    /// <summary>
    /// Entries are ordered by station name, then parameter name, then key, all ignoring case. The
    /// key tiebreak keeps the order deterministic when names repeat.
    /// </summary>
    private static List<ProjectParameterSetEntry> SortEntries(IEnumerable<ProjectParameterSetEntry> entries)
    {
        return entries
            .OrderBy(entry => entry.StationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.ParameterName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Produces one Markdown table per station, for reading only. Grouping uses the default
    /// case-sensitive string comparison while group order ignores case, so station names that
    /// differ only in case get separate sections.
    /// </summary>
    private static string GenerateSummary(ProjectParameterSetDocument document)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Project parameters");
        builder.AppendLine();
        builder.AppendLine("Generated summary. Edit values in the JSON block above.");
        builder.AppendLine();

        var grouped = document.Entries
            .GroupBy(entry => entry.StationName)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

        foreach (var group in grouped)
        {
            builder.AppendLine($"## {group.Key}");
            builder.AppendLine();
            builder.AppendLine("| Enabled | Parameter | Stable key | Type/access | Base | Desired | Unit | Source |");
            builder.AppendLine("| --- | --- | --- | --- | --- | --- | --- | --- |");
            foreach (var entry in group.OrderBy(item => item.ParameterName, StringComparer.OrdinalIgnoreCase)
                                      .ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append("| ");
                builder.Append(entry.Enabled ? "yes" : "no");
                builder.Append(" | ");
                builder.Append(EscapeTable(entry.ParameterName));
                builder.Append(" | ");
                builder.Append(EscapeTable(entry.Key));
                builder.Append(" | ");
                builder.Append(EscapeTable($"{entry.ParameterType}/{entry.Access}"));
                builder.Append(" | ");
                builder.Append(EscapeTable(FormatValue(entry.BaseValue)));
                builder.Append(" | ");
                builder.Append(EscapeTable(FormatValue(entry.Value)));
                builder.Append(" | ");
                builder.Append(EscapeTable(string.IsNullOrWhiteSpace(entry.Unit) ? "-" : entry.Unit));
                builder.Append(" | ");
                builder.Append(EscapeTable(string.IsNullOrWhiteSpace(entry.SourceKind) ? "-" : entry.SourceKind));
                builder.AppendLine(" |");
            }

            builder.AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// Pipes are escaped and line breaks become spaces, so each value stays inside one table cell
    /// on one row.
    /// </summary>
    private static string EscapeTable(string value)
    {
        return value.Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, instance id G and parameter id "width" give "G::width". Validate requires every
    /// stored key to equal this form, ignoring case.
    /// </summary>
    private static string BuildKey(string instanceId, string parameterId)
    {
        return $"{instanceId}::{parameterId}";
    }

    /// <summary>
    /// Strings are shown without quotes; other kinds show their raw JSON text, so 2.50 stays 2.50.
    /// An absent value is shown as "&lt;null&gt;".
    /// </summary>
    private static string FormatValue(JsonElement? value)
    {
        return value.HasValue
            ? value.Value.ValueKind switch
            {
                JsonValueKind.String => value.Value.GetString() ?? string.Empty,
                _ => value.Value.GetRawText()
            }
            : "<null>";
    }

    /// <summary>
    /// Descriptive fields and the source kind come from the project, while Enabled, base and value
    /// come from the file. The values are not cloned here.
    /// </summary>
    private static ProjectParameterSetEntry MergeMetadata(
        ProjectParameterSetEntry current,
        ProjectParameterSetEntry existing)
    {
        return new ProjectParameterSetEntry
        {
            Key = current.Key,
            InstanceId = current.InstanceId,
            StationId = current.StationId,
            StationName = current.StationName,
            ParameterId = current.ParameterId,
            ParameterName = current.ParameterName,
            SemanticLabel = current.SemanticLabel,
            ParameterType = current.ParameterType,
            Access = current.Access,
            Unit = current.Unit,
            Enabled = existing.Enabled,
            BaseValue = existing.BaseValue,
            Value = existing.Value,
            SourceKind = current.SourceKind
        };
    }

    /// <summary>
    /// Like MergeMetadata, but with the base and value chosen by the caller's merge case. Both are
    /// cloned.
    /// </summary>
    private static ProjectParameterSetEntry MergeValues(
        ProjectParameterSetEntry current,
        bool enabled,
        JsonElement? baseValue,
        JsonElement? desiredValue)
    {
        return new ProjectParameterSetEntry
        {
            Key = current.Key,
            InstanceId = current.InstanceId,
            StationId = current.StationId,
            StationName = current.StationName,
            ParameterId = current.ParameterId,
            ParameterName = current.ParameterName,
            SemanticLabel = current.SemanticLabel,
            ParameterType = current.ParameterType,
            Access = current.Access,
            Unit = current.Unit,
            Enabled = enabled,
            BaseValue = CloneNullable(baseValue),
            Value = CloneNullable(desiredValue),
            SourceKind = current.SourceKind
        };
    }

    private static JsonElement? CloneNullable(JsonElement? value)
    {
        // Clone detaches the element from its parent JsonDocument, so the value stays usable after
        // that document goes away.
        return value.HasValue ? value.Value.Clone() : null;
    }

    /// <summary>
    /// Compares by meaning, not by text. Two nulls are equal, while a null and any value are not.
    /// Different kinds are never equal, so the string "1" and the number 1 differ.
    /// </summary>
    private static bool JsonValuesEqual(JsonElement? left, JsonElement? right)
    {
        if (left is null || right is null)
        {
            return left is null && right is null;
        }

        if (left.Value.ValueKind != right.Value.ValueKind)
        {
            return false;
        }

        return left.Value.ValueKind switch
        {
            JsonValueKind.Number when left.Value.TryGetDecimal(out var leftDecimal)
                && right.Value.TryGetDecimal(out var rightDecimal) => leftDecimal == rightDecimal,
            JsonValueKind.Number => left.Value.GetDouble().Equals(right.Value.GetDouble()),
            JsonValueKind.String => string.Equals(left.Value.GetString(), right.Value.GetString(), StringComparison.Ordinal),
            JsonValueKind.True or JsonValueKind.False => left.Value.GetBoolean() == right.Value.GetBoolean(),
            JsonValueKind.Null => true,
            JsonValueKind.Array => JsonArraysEqual(left.Value, right.Value),
            JsonValueKind.Object => JsonObjectsEqual(left.Value, right.Value),
            _ => left.Value.GetRawText().Equals(right.Value.GetRawText(), StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Arrays are equal only if they have the same length and their items are equal position by
    /// position, so order matters.
    /// </summary>
    private static bool JsonArraysEqual(JsonElement left, JsonElement right)
    {
        var leftItems = left.EnumerateArray().ToArray();
        var rightItems = right.EnumerateArray().ToArray();
        if (leftItems.Length != rightItems.Length)
        {
            return false;
        }

        for (var index = 0; index < leftItems.Length; index++)
        {
            if (!JsonValuesEqual(leftItems[index], rightItems[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Property order is ignored. Both sides are sorted by name (ordinal) and then compared pair by
    /// pair, so {"a":1,"b":2} equals {"b":2,"a":1}.
    /// </summary>
    private static bool JsonObjectsEqual(JsonElement left, JsonElement right)
    {
        var leftProperties = left.EnumerateObject()
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();

        var rightProperties = right.EnumerateObject()
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();

        if (leftProperties.Length != rightProperties.Length)
        {
            return false;
        }

        for (var index = 0; index < leftProperties.Length; index++)
        {
            if (!leftProperties[index].Name.Equals(rightProperties[index].Name, StringComparison.Ordinal)
                || !JsonValuesEqual(leftProperties[index].Value, rightProperties[index].Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Collects every problem found and throws one exception with them joined by newlines. Only a
    /// null entries list throws early, because the per-entry checks need the list.
    /// </summary>
    private static void Validate(ProjectParameterSetDocument document)
    {
        var errors = new List<string>();
        if (document.SchemaVersion != 1)
        {
            errors.Add($"Unsupported parameters.md schemaVersion '{document.SchemaVersion}'; expected 1.");
        }

        if (!Guid.TryParse(document.ProjectId, out _))
        {
            errors.Add("projectId must be a GUID.");
        }

        if (string.IsNullOrWhiteSpace(document.ProjectName))
        {
            errors.Add("projectName is required.");
        }

        if (!DateTimeOffset.TryParse(document.CapturedAtUtc, out _))
        {
            errors.Add("capturedAtUtc must be an ISO-8601 timestamp.");
        }

        if (document.Entries is null)
        {
            errors.Add("entries is required.");
            throw new ProjectParameterSetException(string.Join(Environment.NewLine, errors));
        }

        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in document.Entries)
        {
            if (!Guid.TryParse(entry.InstanceId, out _))
            {
                errors.Add("entries[].instanceId must be a GUID.");
            }

            if (!Guid.TryParse(entry.StationId, out _))
            {
                errors.Add($"entry '{entry.Key}' has an invalid stationId.");
            }

            if (string.IsNullOrWhiteSpace(entry.ParameterId))
            {
                errors.Add($"entry '{entry.Key}' requires a parameterId.");
            }

            if (string.IsNullOrWhiteSpace(entry.ParameterName))
            {
                errors.Add($"entry '{entry.Key}' requires a parameterName.");
            }

            if (string.IsNullOrWhiteSpace(entry.ParameterType))
            {
                errors.Add($"entry '{entry.Key}' requires a parameterType.");
            }

            if (string.IsNullOrWhiteSpace(entry.Access))
            {
                errors.Add($"entry '{entry.Key}' requires an access mode.");
            }

            // The checks form an else-if chain, so the duplicate check runs only for keys that are
            // present and well formed. A repeated key that is also malformed is reported as a
            // mismatch.
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                errors.Add("entries[].key is required.");
            }
            else if (!entry.Key.Equals(BuildKey(entry.InstanceId, entry.ParameterId), StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"entry key '{entry.Key}' does not match instanceId::parameterId.");
            }
            else if (!seenKeys.Add(entry.Key))
            {
                errors.Add($"Duplicate parameter-set key '{entry.Key}'.");
            }

            if (!StationScalarValueSerializer.IsSupportedType(entry.ParameterType))
            {
                errors.Add($"entry '{entry.Key}' has unsupported parameterType '{entry.ParameterType}'.");
            }

            if (!entry.Access.Equals("item", StringComparison.OrdinalIgnoreCase)
                && !entry.Access.Equals("list", StringComparison.OrdinalIgnoreCase)
                && !entry.Access.Equals("tree", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"entry '{entry.Key}' has unsupported access '{entry.Access}'.");
            }

            // Base and value must each normalize for the entry's type and access. Null values
            // pass.
            if (!TryNormalizeValue(entry.ParameterType, entry.Access, entry.BaseValue, out _))
            {
                errors.Add($"entry '{entry.Key}' has an invalid baseValue for {entry.ParameterType}/{entry.Access}.");
            }

            if (!TryNormalizeValue(entry.ParameterType, entry.Access, entry.Value, out _))
            {
                errors.Add($"entry '{entry.Key}' has an invalid value for {entry.ParameterType}/{entry.Access}.");
            }
        }

        if (errors.Count > 0)
        {
            throw new ProjectParameterSetException(string.Join(Environment.NewLine, errors));
        }
    }
}
