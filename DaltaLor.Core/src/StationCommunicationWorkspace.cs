/*
 * Writes one communication artifact to disk in three steps. First comes the artifact file itself.
 * Then a materialized copy of its body goes to the target's fixed path in the project layout.
 * Last, the station state entry is updated to point at both files. For target "code" the copy
 * holds only the contents of a leading fenced block. Because the state is updated last, both files
 * already exist when it runs.
 */
namespace DaltaLor.Core;

public sealed record StationCommunicationPersistResult(
    string ArtifactPath,
    string MaterializedFilePath,
    StationCommunicationStateDocument StateDocument);

public static class StationCommunicationWorkspaceStore
{
    public static StationCommunicationPersistResult PersistArtifact(
        ProjectLayout layout,
        StationCommunicationArtifactDocument document,
        string markdownBody,
        string? stationNameOverride = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(markdownBody);

        // Directories are ensured first so that BuildFilePath and the artifact save have somewhere
        // to write. The artifact path is then kept for the state entry.
        layout.EnsureDirectories();

        var artifactPath = StationCommunicationArtifactStore.BuildFilePath(layout, document);
        StationCommunicationArtifactStore.Save(artifactPath, document, markdownBody);

        var materializedFilePath = ResolveMaterializedFilePath(layout, document);
        var materializedContent = BuildMaterializedContent(document, markdownBody);
        var directory = Path.GetDirectoryName(materializedFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(materializedFilePath, materializedContent);

        var stateDocument = StationCommunicationStateStore.UpsertFromArtifact(
            layout.StationCommunicationStateFilePath,
            document,
            stationNameOverride,
            artifactPath,
            materializedFilePath);

        return new StationCommunicationPersistResult(
            artifactPath,
            materializedFilePath,
            stateDocument);
    }

    /// <summary>
    /// Maps the target to its output path: vision is resolved through AiStationWorkflow, and the
    /// other two are fixed layout properties. Any other target throws.
    /// </summary>
    private static string ResolveMaterializedFilePath(
        ProjectLayout layout,
        StationCommunicationArtifactDocument document)
    {
        if (document.Target.Equals("vision", StringComparison.OrdinalIgnoreCase))
        {
            return AiStationWorkflow.ResolveVisionFilePath(layout);
        }

        if (document.Target.Equals("specification", StringComparison.OrdinalIgnoreCase))
        {
            return layout.SpecificationFilePath;
        }

        if (document.Target.Equals("code", StringComparison.OrdinalIgnoreCase))
        {
            return layout.GeneratedCodeFilePath;
        }

        throw new StationCommunicationArtifactException(
            $"Unsupported communication target '{document.Target}'.");
    }

    private static string BuildMaterializedContent(
        StationCommunicationArtifactDocument document,
        string markdownBody)
    {
        var normalizedBody = NormalizeBody(markdownBody);
        if (document.Target.Equals("code", StringComparison.OrdinalIgnoreCase))
        {
            return ExtractCodeBlockOrRaw(normalizedBody);
        }

        return normalizedBody;
    }

    /// <summary>
    /// Strips a leading byte order mark and turns CRLF into LF, so fence detection only has to look
    /// for "\n".
    /// </summary>
    private static string NormalizeBody(string markdownBody)
    {
        return markdownBody
            .TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a body that begins with a fence is unwrapped; otherwise, or when no newline or closing
    /// fence follows, the text is returned whole. Example: "```cs\nx\n```" has headerEnd 5 and
    /// closingFence 7, and the slice 6..7 gives "x".
    /// </summary>
    private static string ExtractCodeBlockOrRaw(string normalizedMarkdown)
    {
        if (!normalizedMarkdown.StartsWith("```", StringComparison.Ordinal))
        {
            return normalizedMarkdown;
        }

        var headerEnd = normalizedMarkdown.IndexOf('\n');
        if (headerEnd < 0)
        {
            return normalizedMarkdown;
        }

        var closingFence = normalizedMarkdown.IndexOf("\n```", headerEnd + 1, StringComparison.Ordinal);
        if (closingFence < 0)
        {
            return normalizedMarkdown;
        }

        return normalizedMarkdown[(headerEnd + 1)..closingFence].Trim('\n', '\r');
    }
}
