namespace DaltaLor.Core;

/// <summary>
/// AdoptedFileName is set only for AdoptedAlternative.
/// </summary>
public sealed record StationFileBootstrapResult(
    StationFileBootstrapAction Action,
    string StationFilePath,
    string? AdoptedFileName);

/// <summary>
/// Makes sure a Station folder has its station.md: an existing file is kept, a single other
/// Markdown file in the folder that parses as this Station is renamed to station.md, and
/// otherwise the default sphere template is written.
/// </summary>
public static class StationFileBootstrap
{
    public static StationFileBootstrapResult EnsureStationFile(ProjectLayout layout, Guid instanceId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var path = layout.StationFilePath;
        if (File.Exists(path))
            return new(StationFileBootstrapAction.UsedExisting, path, null);

        Directory.CreateDirectory(layout.StationDirectory);
        var candidates = Directory.EnumerateFiles(layout.StationDirectory, "*.md")
            .Where(file => BelongsTo(file, instanceId))
            .ToArray();
        // Two or more candidates are ambiguous, so none is picked over the other.
        if (candidates.Length == 1)
        {
            File.Move(candidates[0], path);
            return new(StationFileBootstrapAction.AdoptedAlternative, path, Path.GetFileName(candidates[0]));
        }

        StationDocumentStore.WriteAtomically(path, StationTemplate.CreateDefault(instanceId));
        return new(StationFileBootstrapAction.CreatedDefault, path, null);
    }

    private static bool BelongsTo(string file, Guid instanceId)
    {
        try
        {
            return Guid.TryParse(StationParser.ParseFile(file).Definition.StationId, out var id) && id == instanceId;
        }
        catch (Exception exception) when (exception is StationFormatException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
