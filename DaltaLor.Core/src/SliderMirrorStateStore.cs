/*
 * Records each committed sync between the canvas sliders and their files as one JSON state in the
 * project folder. The state holds a revision counter, the origin, a canvas signature and a SHA-256
 * for each file. Commit reads the previous state through TryLoad to advance the revision, then
 * replaces the file atomically. ComputeSignature builds the canvas signature that callers pass to
 * Commit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record SliderMirrorFileState(string RelativePath, string Sha256);

/// <summary>
/// project/slider_mirror_state.json: the revision advances on every committed canvas/file sync.
/// </summary>
public sealed record SliderMirrorState(
    string Schema,
    long Revision,
    string Origin,
    string CanvasSignature,
    string CommittedAtUtc,
    IReadOnlyList<SliderMirrorFileState> Files);

public static class SliderMirrorStateStore
{
    public const string Schema = "daltalor-slider-mirror-state/v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string BuildFilePath(ProjectLayout layout) => Path.Combine(layout.ProjectDirectory, "slider_mirror_state.json");

    public static SliderMirrorState Commit(ProjectLayout layout, string origin, string canvasSignature, IEnumerable<string> files)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // With no readable state, or with a state of another schema, the revision restarts at 1.
        // Files that no longer exist are skipped, duplicates are removed case-insensitively, and
        // paths are stored relative to the root with forward slashes.
        var state = new SliderMirrorState(Schema, (TryLoad(layout)?.Revision ?? 0) + 1, origin, canvasSignature,
            DateTime.UtcNow.ToString("O"),
            files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(file => new SliderMirrorFileState(Path.GetRelativePath(layout.RootDirectory, file).Replace('\\', '/'), StationFileFingerprint.ComputeSha256(file)))
                .ToArray());
        StationDocumentStore.WriteAtomically(BuildFilePath(layout), JsonSerializer.Serialize(state, JsonOptions));
        return state;
    }

    /// <summary>Null when no state was committed yet or the file is unreadable.</summary>
    public static SliderMirrorState? TryLoad(ProjectLayout layout)
    {
        string path = BuildFilePath(layout);
        try
        {
            var state = File.Exists(path) ? JsonSerializer.Deserialize<SliderMirrorState>(File.ReadAllText(path), JsonOptions) : null;
            // A file with another schema reads as null, just like a missing one. Only JSON and IO
            // errors are caught here.
            return state?.Schema == Schema ? state : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException) { return null; }
    }

    /// <summary>
    /// SHA-256 over the controls sorted by id, so canvas order does not change the signature.
    /// </summary>
    public static string ComputeSignature(IEnumerable<(string Id, string Type, string Value)> controls)
    {
        var text = new StringBuilder();
        // Sorting ignores case, so controls "b" and "A" always hash in the order A, b whatever
        // their canvas order. Each control becomes one line of id, type and value separated by
        // tabs.
        foreach (var (id, type, value) in controls.OrderBy(control => control.Id, StringComparer.OrdinalIgnoreCase))
            text.Append(id).Append('\t').Append(type).Append('\t').Append(value).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
