using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Creates and refreshes the optional project vision workspace.
/// </summary>
public static class ProjectVisionStore
{
    public const string DirectoryName = "vision";
    public const string VisionFileName = "PROJECT_VISION.md";
    public const string OverviewFileName = "PROJECT_OVERVIEW.md";
    public const string StationIndexFileName = "STATION_INDEX.md";
    public const string AgentContextFileName = "AGENT_CONTEXT.md";
    public const string ReadmeFileName = "README.md";

    private const long MaxSourceFileBytes = 1_000_000;
    private const int MaxContextCharacters = 4_000_000;

    public static ProjectVisionWorkspace Ensure(
        ProjectLayout layout,
        ProjectManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(manifest);

        string visionDirectory = BuildDirectoryPath(layout);
        string stationsDirectory = Path.Combine(visionDirectory, "stations");
        string historyDirectory = Path.Combine(visionDirectory, "history");
        Directory.CreateDirectory(visionDirectory);
        Directory.CreateDirectory(stationsDirectory);
        Directory.CreateDirectory(historyDirectory);

        string readmePath = Path.Combine(visionDirectory, ReadmeFileName);
        string visionPath = Path.Combine(visionDirectory, VisionFileName);
        string overviewPath = Path.Combine(visionDirectory, OverviewFileName);
        string stationIndexPath = Path.Combine(visionDirectory, StationIndexFileName);
        string agentContextPath = Path.Combine(visionDirectory, AgentContextFileName);

        CreateIfMissing(readmePath, BuildReadme());
        CreateIfMissing(visionPath, BuildInitialVision(manifest.ProjectName));
        CreateIfMissing(overviewPath, BuildInitialOverview());

        ProjectVisionStationView[] stations = manifest.Stations
            .OrderBy(station => station.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(station => station.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Select(station => BuildStationView(
                layout,
                stationsDirectory,
                station))
            .ToArray();

        foreach (ProjectVisionStationView station in stations)
        {
            CreateIfMissing(
                station.SummaryFilePath,
                BuildStationSummaryTemplate(station));
        }

        stations = stations
            .Select(LoadStationSummary)
            .ToArray();

        WriteGenerated(
            stationIndexPath,
            BuildStationIndex(
                manifest,
                stations));

        string agentContext = BuildAgentContext(
            manifest,
            visionPath,
            overviewPath,
            stationIndexPath,
            stations);
        WriteGenerated(agentContextPath, agentContext);

        string[] importantPaths = [
            readmePath,
            visionPath,
            overviewPath,
            stationIndexPath,
            agentContextPath,
            ..stations
                .Select(station => station.SummaryFilePath),
            ..stations
                .Where(station => station.HasLocalVision)
                .Select(station => station.LocalVisionFilePath)
        ];

        return new ProjectVisionWorkspace(
            visionDirectory,
            visionPath,
            overviewPath,
            stationIndexPath,
            agentContextPath,
            stationsDirectory,
            historyDirectory,
            agentContext,
            importantPaths
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            stations
                .Select(station => station.SummaryStatus)
                .ToArray(),
            stations.Length);
    }

    public static ProjectVisionSaveResult SaveVision(
        ProjectLayout layout,
        string text,
        bool append,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ProjectVisionException(
                "Vision text is empty; nothing was saved.");
        }

        clock ??= () => DateTimeOffset.UtcNow;
        string visionDirectory = BuildDirectoryPath(layout);
        string historyDirectory = Path.Combine(visionDirectory, "history");
        Directory.CreateDirectory(visionDirectory);
        Directory.CreateDirectory(historyDirectory);

        string visionPath = Path.Combine(visionDirectory, VisionFileName);
        string previousContent = File.Exists(visionPath)
            ? ReadBounded(visionPath, MaxSourceFileBytes)
            : string.Empty;
        string normalizedNewText = Normalize(text).Trim();
        string nextContent = append && !string.IsNullOrWhiteSpace(previousContent)
            ? previousContent.TrimEnd() + "\n\n---\n\n" + normalizedNewText + "\n"
            : normalizedNewText + "\n";

        if (string.Equals(Normalize(previousContent), nextContent, StringComparison.Ordinal))
        {
            return new ProjectVisionSaveResult(
                false,
                visionPath,
                null);
        }

        string? historyPath = null;
        if (!string.IsNullOrWhiteSpace(previousContent))
        {
            historyPath = BuildAvailableHistoryPath(
                historyDirectory,
                clock());
            WriteAtomically(historyPath, previousContent);
        }

        WriteAtomically(visionPath, nextContent);
        return new ProjectVisionSaveResult(
            true,
            visionPath,
            historyPath);
    }

    public static string BuildDirectoryPath(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Path.Combine(layout.ProjectDirectory, DirectoryName);
    }

    private static ProjectVisionStationView BuildStationView(
        ProjectLayout layout,
        string stationsDirectory,
        ProjectStationManifestEntry station)
    {
        bool hasStableId = Guid.TryParse(station.InstanceId, out Guid instanceId);
        if (!hasStableId)
        {
            throw new ProjectVisionException(
                $"Station '{station.Name}' has no usable instance ID.");
        }

        string stationFile = Path.GetFullPath(station.StationFilePath);
        string stationDirectory = string.IsNullOrWhiteSpace(station.StationDirectory)
            ? Path.GetDirectoryName(stationFile) ?? layout.StationsDirectory
            : Path.GetFullPath(station.StationDirectory);
        EnsureContained(stationDirectory, layout.StationsDirectory, "Station directory");
        EnsureContained(stationFile, stationDirectory, "Station file");

        string localVisionFilePath;
        try
        {
            localVisionFilePath = AiStationWorkflow.ResolveVisionFilePath(stationDirectory, null);
        }
        catch (AiStationWorkflowException exception)
        {
            throw new ProjectVisionException(
                $"Station '{station.Name}' has an ambiguous local vision: "
                + exception.Message,
                exception);
        }

        string summaryFilePath = Path.Combine(
            stationsDirectory,
            instanceId.ToString("N") + ".md");
        string shortSummaryFilePath = Path.Combine(
            stationsDirectory,
            ProjectLayout.GetShortInstanceId(instanceId) + ".md");
        if (!File.Exists(summaryFilePath)
            && File.Exists(shortSummaryFilePath)
            && TryParseSummaryDocument(
                ReadBounded(shortSummaryFilePath, MaxSourceFileBytes),
                out ProjectVisionSummaryMetadata legacyMetadata,
                out _,
                out _)
            && legacyMetadata.StationInstanceId.Equals(
                station.InstanceId,
                StringComparison.OrdinalIgnoreCase))
        {
            summaryFilePath = shortSummaryFilePath;
        }

        ProjectVisionStationDigest digest = TryReadDigest(stationFile, station);
        bool hasLocalVision = File.Exists(localVisionFilePath)
            && !string.IsNullOrWhiteSpace(
                ReadBounded(localVisionFilePath, MaxSourceFileBytes));
        string localVisionSha256 = hasLocalVision
            ? ComputeSha256(localVisionFilePath)
            : string.Empty;

        ProjectVisionStationSummaryStatus initialStatus = new(
            station.InstanceId,
            digest.Name,
            hasLocalVision
                ? ProjectVisionSummaryState.NeedsAgentSummary
                : ProjectVisionSummaryState.MissingStationVision,
            summaryFilePath,
            localVisionFilePath,
            localVisionSha256,
            string.Empty,
            hasLocalVision
                ? "The external agent must create a short summary from the Station vision."
                : "Create the detailed vision in the Station folder first.");

        return new ProjectVisionStationView(
            station,
            digest,
            summaryFilePath,
            localVisionFilePath,
            hasLocalVision,
            localVisionSha256,
            string.Empty,
            initialStatus);
    }

    private static ProjectVisionStationView LoadStationSummary(
        ProjectVisionStationView station)
    {
        string raw = ReadBounded(station.SummaryFilePath, MaxSourceFileBytes);
        string body = raw;
        string sourceHash = string.Empty;
        ProjectVisionSummaryState state = station.HasLocalVision
            ? ProjectVisionSummaryState.NeedsAgentSummary
            : ProjectVisionSummaryState.MissingStationVision;
        string message = station.HasLocalVision
            ? "The external agent must read the Station vision and write this short summary."
            : "Create the detailed vision in the Station folder before summarizing it.";

        if (TryParseSummaryDocument(
            raw,
            out ProjectVisionSummaryMetadata metadata,
            out string parsedBody,
            out string parseError))
        {
            body = parsedBody;
            sourceHash = metadata.SourceVisionSha256;

            if (!metadata.StationInstanceId.Equals(
                station.ManifestEntry.InstanceId,
                StringComparison.OrdinalIgnoreCase))
            {
                state = ProjectVisionSummaryState.Invalid;
                message = "Summary metadata belongs to a different Station instance ID.";
            }
            else if (!station.HasLocalVision)
            {
                state = ProjectVisionSummaryState.MissingStationVision;
                message = "Create the detailed vision in the Station folder before summarizing it.";
            }
            else if (string.IsNullOrWhiteSpace(sourceHash))
            {
                state = ProjectVisionSummaryState.NeedsAgentSummary;
                message = "Summary channel is ready; an external agent must write the summary and source hash.";
            }
            else if (!IsSha256(sourceHash))
            {
                state = ProjectVisionSummaryState.Invalid;
                message = "sourceVisionSha256 is not a valid SHA-256 value.";
            }
            else if (sourceHash.Equals(
                station.LocalVisionSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                state = ProjectVisionSummaryState.Current;
                message = "Agent summary matches the current Station vision hash.";
            }
            else
            {
                state = ProjectVisionSummaryState.Stale;
                message = "Station vision changed; ask the external agent to refresh this short summary.";
            }
        }
        else if (!string.IsNullOrWhiteSpace(parseError))
        {
            state = ProjectVisionSummaryState.Invalid;
            message = parseError;
        }

        return station with
        {
            SummaryBody = body,
            SummaryStatus = new ProjectVisionStationSummaryStatus(
                station.ManifestEntry.InstanceId,
                station.Digest.Name,
                state,
                station.SummaryFilePath,
                station.LocalVisionFilePath,
                station.LocalVisionSha256,
                sourceHash,
                message)
        };
    }

    private static ProjectVisionStationDigest TryReadDigest(
        string stationFilePath,
        ProjectStationManifestEntry fallback)
    {
        if (!File.Exists(stationFilePath))
        {
            return new ProjectVisionStationDigest(
                fallback.Name,
                fallback.Nickname,
                "Station file is currently missing.",
                Array.Empty<string>(),
                Array.Empty<string>());
        }

        try
        {
            ParsedStation package = StationParser.Parse(
                ReadBounded(stationFilePath, MaxSourceFileBytes));
            StationDefinition definition = package.Definition;
            return new ProjectVisionStationDigest(
                definition.Name,
                definition.Nickname,
                definition.Description,
                definition.Inputs
                    .Select(input => $"{input.Name} [{input.Id}] – {input.Type}/{input.Access}")
                    .ToArray(),
                definition.Outputs
                    .Select(output => $"{output.Name} [{output.Id}] – {output.Type}/{output.Access}")
                    .ToArray());
        }
        catch (Exception exception) when (exception is StationFormatException
            or IOException
            or UnauthorizedAccessException)
        {
            return new ProjectVisionStationDigest(
                fallback.Name,
                fallback.Nickname,
                "Station metadata could not be summarized: " + exception.Message,
                Array.Empty<string>(),
                Array.Empty<string>());
        }
    }

    private static string BuildReadme()
    {
        return """
            # DaltaLor Project Vision Workspace

            This folder is the project-wide editorial home for human-agent collaboration.

            - `PROJECT_VISION.md`: the intended purpose and desired result of the whole Grasshopper definition.
            - `PROJECT_OVERVIEW.md`: architecture, workflows, decisions, open questions and project-wide constraints.
            - `stations/<ID>.md`: empty communication channels for short summaries written by an external agent after reading each Station's local vision.md.
            - `STATION_INDEX.md`: generated catalog of current Stations, interfaces and summary links. Do not edit it.
            - `AGENT_CONTEXT.md`: generated compact reading bundle. Do not edit it.
            - `history/`: earlier project-vision versions created before a component save.

            GL Project Vision is not an LLM and creates no vision or semantic summary by itself. A human must instruct an external agent to fill the editable channels. Keep detailed Station visions and implementation code in each Station's own folder.

            """;
    }

    private static string BuildInitialVision(string projectName)
    {
        return $"""
            # Project Vision – {projectName}

            Describe what the complete Grasshopper definition should achieve, for whom it is built, and what a successful result looks like.

            ## Purpose

            <!-- Human or agent: define the overall purpose here. -->

            ## Desired result

            <!-- Define geometry, data, decisions or fabrication outcomes. -->

            ## Boundaries and priorities

            <!-- Record constraints, non-goals and priorities. -->

            """;
    }

    private static string BuildInitialOverview()
    {
        return """
            # Project Overview

            This is an empty project-level communication channel. Ask your external agent to derive shared architecture, workflows, decisions and open questions. GL Project Vision does not generate that content itself.

            ## Architecture

            <!-- Agent-curated overview. -->

            ## Workflows

            <!-- Describe the important end-to-end flows. -->

            ## Decisions

            <!-- Record decisions that affect several Stations. -->

            ## Open questions

            <!-- Keep unresolved project-level questions visible. -->

            """;
    }

    private static string BuildStationSummaryTemplate(
        ProjectVisionStationView station)
    {
        string stationDirectory = Path.GetDirectoryName(station.SummaryFilePath)!;
        // This relative path is only an editor link. Agents must follow it to the detailed vision.
        string relativeVisionPath = ToForwardSlashes(Path.GetRelativePath(
            stationDirectory,
            station.LocalVisionFilePath));
        return $$"""
            ---json
            {
              "schemaVersion": 1,
              "stationInstanceId": "{{station.ManifestEntry.InstanceId}}",
              "sourceVisionSha256": "",
              "summarizedAtUtc": ""
            }
            ---

            # Station Summary – {{station.Digest.Name}}

            > COMMUNICATION CHANNEL, NOT AN AUTOMATIC SUMMARY. GL Project Vision has no LLM. An external agent must read the detailed Station vision, write a short project-level summary here, and record that vision file's SHA-256 above.

            - Detailed Station vision: [`{{relativeVisionPath}}`]({{relativeVisionPath}})
            - Stable Canvas ID: `{{station.ManifestEntry.InstanceId}}`

            ## Role in the whole project

            <!-- External agent: explain in a few sentences why this Station exists. -->

            ## Short functional summary

            <!-- External agent: summarize the detailed Station vision without copying it. -->

            ## Relationships

            <!-- External agent: name important upstream/downstream Stations and shared controls. -->

            ## Risks or next step

            <!-- External agent: keep only the project-relevant point. -->

            """;
    }

    private static string BuildStationIndex(
        ProjectManifest manifest,
        IReadOnlyList<ProjectVisionStationView> stations)
    {
        StringBuilder builder = new();
        builder.AppendLine("# Station Index");
        builder.AppendLine();
        builder.AppendLine("> Generated structural index. Current Station names and paths come from project/project_manifest.json. GL Project Vision has no LLM and does not create semantic summaries.");
        builder.AppendLine();
        builder.AppendLine($"Project: **{manifest.ProjectName}**  ");
        builder.AppendLine($"Manifest last synced UTC: `{manifest.LastSyncedAtUtc}`  ");
        builder.AppendLine($"Stations: **{stations.Count}**");
        builder.AppendLine();

        foreach (ProjectVisionStationView station in stations)
        {
            string summaryLink = "stations/" + Path.GetFileName(station.SummaryFilePath);
            string currentVisionPath = Path.GetDirectoryName(
                Path.GetDirectoryName(station.SummaryFilePath))!;
            string visionLink = ToForwardSlashes(Path.GetRelativePath(
                currentVisionPath,
                station.LocalVisionFilePath));
            string stationFileLink = ToForwardSlashes(Path.GetRelativePath(
                currentVisionPath,
                station.ManifestEntry.StationFilePath));
            builder.AppendLine($"## {station.Digest.Name}");
            builder.AppendLine();
            builder.AppendLine($"- Summary: [{summaryLink}]({summaryLink})");
            builder.AppendLine($"- Current Station file: [`{stationFileLink}`]({stationFileLink})");
            builder.AppendLine($"- Detailed Station vision: [`{visionLink}`]({visionLink})");
            builder.AppendLine($"- Summary status: **{station.SummaryStatus.State}** – {station.SummaryStatus.Message}");
            builder.AppendLine($"- Current detailed-vision SHA-256: `{(string.IsNullOrWhiteSpace(station.LocalVisionSha256) ? "not available" : station.LocalVisionSha256)}`");
            builder.AppendLine($"- Stable Canvas ID: `{station.ManifestEntry.InstanceId}`");
            builder.AppendLine($"- Function: {OneLine(station.Digest.Description)}");
            builder.AppendLine($"- Local Station vision: {(station.HasLocalVision ? "available by link; not copied" : "not written yet")}");
            builder.AppendLine($"- Inputs: {FormatInterface(station.Digest.Inputs)}");
            builder.AppendLine($"- Outputs: {FormatInterface(station.Digest.Outputs)}");
            builder.AppendLine();
        }

        if (stations.Count == 0)
        {
            builder.AppendLine("No active Station is registered yet. Add Stations after defining the project vision.");
        }

        return builder.ToString();
    }

    private static string BuildAgentContext(
        ProjectManifest manifest,
        string visionPath,
        string overviewPath,
        string stationIndexPath,
        IReadOnlyList<ProjectVisionStationView> stations)
    {
        StringBuilder builder = new();
        builder.AppendLine("# DaltaLor Agent Context");
        builder.AppendLine();
        builder.AppendLine("> Generated project-wide reading bundle. Current structure, names and paths come from project/project_manifest.json. Agent-curated Station summary text is included only while its source-vision hash is current.");
        builder.AppendLine();
        builder.AppendLine($"Project: **{manifest.ProjectName}**  ");
        builder.AppendLine($"Manifest last synced UTC: `{manifest.LastSyncedAtUtc}`");

        AppendSource(builder, VisionFileName, ReadBounded(visionPath));
        AppendSource(builder, OverviewFileName, ReadBounded(overviewPath));
        AppendSource(builder, StationIndexFileName, ReadBounded(stationIndexPath));

        foreach (ProjectVisionStationView station in stations)
        {
            builder.AppendLine();
            builder.AppendLine("---");
            builder.AppendLine();
            builder.AppendLine($"# Station Context – {station.Digest.Name}");
            builder.AppendLine();
            string stationFileLink = ToForwardSlashes(Path.GetRelativePath(
                Path.GetDirectoryName(stationIndexPath)!,
                station.ManifestEntry.StationFilePath));
            builder.AppendLine($"Stable Canvas ID: `{station.ManifestEntry.InstanceId}`  ");
            builder.AppendLine($"Current Station file: [`{stationFileLink}`]({stationFileLink})");
            builder.AppendLine();
            builder.AppendLine("## Agent-curated project summary");
            builder.AppendLine();
            builder.AppendLine($"Status: **{station.SummaryStatus.State}** – {station.SummaryStatus.Message}");
            builder.AppendLine();
            builder.AppendLine(station.SummaryStatus.State == ProjectVisionSummaryState.Current
                ? station.SummaryBody.Trim()
                : "No summary body is loaded while this summary is missing, stale or invalid. Use the current manifest and detailed Station vision instead.");
            builder.AppendLine();
            builder.AppendLine("## Detailed Station vision");
            builder.AppendLine();
            string visionLink = ToForwardSlashes(Path.GetRelativePath(
                Path.GetDirectoryName(stationIndexPath)!,
                station.LocalVisionFilePath));
            builder.AppendLine(station.HasLocalVision
                ? $"Available at [`{visionLink}`]({visionLink}). It is intentionally not copied into this compact context."
                : "Not written yet. Expected path: `" + visionLink + "`.");
        }

        if (builder.Length > MaxContextCharacters)
        {
            throw new ProjectVisionException(
                $"Generated agent context exceeds {MaxContextCharacters:N0} characters. Shorten project or Station vision files.");
        }

        return builder.ToString();
    }

    private static void AppendSource(
        StringBuilder builder,
        string name,
        string content)
    {
        builder.AppendLine();
        builder.AppendLine("---");
        builder.AppendLine();
        builder.AppendLine($"# Source: {name}");
        builder.AppendLine();
        builder.AppendLine(content.Trim());
    }

    private static bool TryParseSummaryDocument(
        string content,
        out ProjectVisionSummaryMetadata metadata,
        out string body,
        out string error)
    {
        metadata = new ProjectVisionSummaryMetadata(
            string.Empty,
            string.Empty,
            string.Empty);
        body = Normalize(content);
        error = string.Empty;
        const string opening = "---json\n";
        const string closing = "\n---\n";
        if (!body.StartsWith(opening, StringComparison.Ordinal))
        {
            return false;
        }

        int closingIndex = body.IndexOf(closing, opening.Length, StringComparison.Ordinal);
        if (closingIndex < 0)
        {
            error = "Station summary has an opening JSON fence but no closing fence.";
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(
                body[opening.Length..closingIndex]);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schemaVersion", out JsonElement schema)
                || schema.GetInt32() != 1
                || !root.TryGetProperty("stationInstanceId", out JsonElement idElement)
                || idElement.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("sourceVisionSha256", out JsonElement hashElement)
                || hashElement.ValueKind != JsonValueKind.String)
            {
                error = "Station summary metadata must contain schemaVersion 1, stationInstanceId and sourceVisionSha256.";
                return false;
            }

            string summarizedAtUtc = root.TryGetProperty(
                "summarizedAtUtc",
                out JsonElement timeElement)
                && timeElement.ValueKind == JsonValueKind.String
                    ? timeElement.GetString() ?? string.Empty
                    : string.Empty;
            metadata = new ProjectVisionSummaryMetadata(
                idElement.GetString() ?? string.Empty,
                hashElement.GetString() ?? string.Empty,
                summarizedAtUtc);
            body = body[(closingIndex + closing.Length)..].TrimStart();
            return true;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidOperationException
            or FormatException)
        {
            error = "Invalid Station summary metadata: " + exception.Message;
            return false;
        }
    }

    private static string ComputeSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        byte[] hash = System.Security.Cryptography.SHA256.HashData(stream);
        return Convert.ToHexString(hash);
    }

    private static bool IsSha256(string value)
    {
        return value.Length == 64
            && value.All(character => character is
                >= '0' and <= '9'
                or >= 'a' and <= 'f'
                or >= 'A' and <= 'F');
    }

    private static string ReadBounded(string path, long maxBytes = MaxSourceFileBytes)
    {
        FileInfo info = new(path);
        if (info.Length > maxBytes)
        {
            throw new ProjectVisionException(
                $"Vision source is larger than {maxBytes:N0} bytes: {path}");
        }

        return Normalize(File.ReadAllText(path));
    }

    private static void CreateIfMissing(string path, string content)
    {
        if (!File.Exists(path))
        {
            WriteAtomically(path, content);
        }
    }

    private static void WriteGenerated(string path, string content)
    {
        long limit = Path.GetFileName(path).Equals(
            AgentContextFileName,
            StringComparison.OrdinalIgnoreCase)
            ? MaxContextCharacters * 4L
            : MaxSourceFileBytes;
        string? current = File.Exists(path)
            ? ReadBounded(path, limit)
            : null;
        if (!string.Equals(current, Normalize(content), StringComparison.Ordinal))
        {
            WriteAtomically(path, content);
        }
    }

    private static void WriteAtomically(string path, string content)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(
                tempPath,
                Normalize(content),
                new UTF8Encoding(false));
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private static string BuildAvailableHistoryPath(
        string historyDirectory,
        DateTimeOffset now)
    {
        string stem = "PROJECT_VISION_" + now.ToUniversalTime().ToString("yyyyMMdd_HHmmss");
        string path = Path.Combine(historyDirectory, stem + ".md");
        int counter = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(historyDirectory, stem + $"_{counter++}.md");
        }

        return path;
    }

    private static string FormatInterface(IReadOnlyCollection<string> values)
    {
        return values.Count == 0
            ? "none declared"
            : string.Join("; ", values.Select(OneLine));
    }

    private static string OneLine(string value)
    {
        return string.Join(
            " ",
            Normalize(value)
                .Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0))
            .Replace("|", "\\|", StringComparison.Ordinal);
    }

    private static string Normalize(string value)
    {
        return value
            .TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
    }

    private static string ToForwardSlashes(string value)
    {
        return value.Replace('\\', '/');
    }

    private static void EnsureContained(
        string candidatePath,
        string rootDirectory,
        string label)
    {
        string fullCandidate = Path.GetFullPath(candidatePath);
        string fullRoot = Path.GetFullPath(rootDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullCandidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProjectVisionException(
                $"{label} is outside the active DaltaLor Stations directory: {fullCandidate}");
        }
    }

    private sealed record ProjectVisionStationDigest(
        string Name,
        string Nickname,
        string Description,
        IReadOnlyList<string> Inputs,
        IReadOnlyList<string> Outputs);

    private sealed record ProjectVisionStationView(
        ProjectStationManifestEntry ManifestEntry,
        ProjectVisionStationDigest Digest,
        string SummaryFilePath,
        string LocalVisionFilePath,
        bool HasLocalVision,
        string LocalVisionSha256,
        string SummaryBody,
        ProjectVisionStationSummaryStatus SummaryStatus);

    private sealed record ProjectVisionSummaryMetadata(
        string StationInstanceId,
        string SourceVisionSha256,
        string SummarizedAtUtc);
}
