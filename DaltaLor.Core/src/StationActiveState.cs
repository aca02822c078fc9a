/*
 * Saves a JSON snapshot of the currently active Station beside its Station file. Read returns that
 * snapshot, parsed again, only when the schema, Station ID, source hash and a recomputed Markdown
 * hash all agree; otherwise it throws. Save and Read both locate the snapshot through PathFor.
 */
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record StationActiveState(string Schema, string StationId, string SourceSha256, string MarkdownSha256, string Markdown);

public static class StationActiveStateStore
{
    public const string Schema = "daltalor-active-station/v1";

    public static string PathFor(string stationFile)
    {
        // Example: "/p/s/station.md" maps to "/p/s/assist/reload/active.json", using the
        // platform's path separator.
        return Path.Combine(Path.GetDirectoryName(stationFile)!, "assist", "reload", "active.json");
    }

    public static void Save(string stationFile, string sourceSha, ParsedStation active)
    {
        // An invalid source hash makes Save return without writing and without throwing.
        if (!StationFileFingerprint.IsValidSha256(sourceSha)) return;
        string path = PathFor(stationFile);
        string json = JsonSerializer.Serialize(new StationActiveState(
            Schema,
            active.Definition.StationId,
            sourceSha,
            FullStationCandidate.ComputeSourceSha256(active.Markdown),
            active.Markdown));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is rewritten only when the serialized text differs, so saving an unchanged
        // snapshot leaves the file untouched.
        if (!File.Exists(path) || File.ReadAllText(path) != json)
            StationDocumentStore.WriteAtomically(path, json);
    }

    public static ParsedStation Read(string stationFile, string stationId, string expectedActiveSha)
    {
        string path = PathFor(stationFile);
        // A snapshot larger than 2,000,000 bytes is treated the same as a missing file.
        if (!File.Exists(path) || new FileInfo(path).Length > 2_000_000)
            throw new InvalidOperationException("ACTIVE_STATE_UNAVAILABLE: The host must provide its active Station snapshot before repairing this rejected candidate. Do not guess the last-good interface.");
        StationActiveState? state = JsonSerializer.Deserialize<StationActiveState>(File.ReadAllText(path));
        // The source hash is compared ignoring case, but the recomputed Markdown hash must equal
        // the stored one exactly, including case.
        if (state is null || state.Schema != Schema || state.StationId != stationId ||
            string.IsNullOrEmpty(state.SourceSha256) || string.IsNullOrEmpty(state.Markdown) ||
            !state.SourceSha256.Equals(expectedActiveSha, StringComparison.OrdinalIgnoreCase) ||
            FullStationCandidate.ComputeSourceSha256(state.Markdown) != state.MarkdownSha256)
            throw new InvalidOperationException("ACTIVE_STATE_STALE: Active Station snapshot and manifest do not agree. Wait for the host status, without overwriting the candidate.");
        ParsedStation parsed = StationParser.Parse(state.Markdown);
        // The parsed Markdown's own Station ID is checked again, because the JSON StationId field
        // and the Markdown it carries can disagree.
        return parsed.Definition.StationId == stationId ? parsed : throw new InvalidOperationException("ACTIVE_STATE_ID_MISMATCH");
    }
}
