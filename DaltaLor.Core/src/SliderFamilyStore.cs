/*
 * Reads and writes slider-family documents as markdown files, and reconciles several documents so
 * that each controlId ends up with one shared value. Load accepts a marked editable format, parsed
 * by EditableSliderMarkdown, or JSON between '---json' and '---' lines; Save always writes through
 * EditableSliderMarkdown. Synchronize and ReconcileFiles first pick a winning entry per controlId,
 * then SynchronizeWithWinners copies those winners into every document and counts what changed.
 * SynchronizeFiles chains ReconcileFiles and Save to rewrite the files in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed record SliderFamilyDocument
{
    /// <summary>
    /// The default equals the only schema Validate accepts, so a document only fails this check if
    /// it sets a different value.
    /// </summary>
    public string SchemaVersion { get; init; } = "daltalor_slider_family_v1";
    /// <summary>
    /// Scope and UpdatedAtUtc default to empty strings, which Validate rejects, so callers must set
    /// both before Save or Synchronize.
    /// </summary>
    public string Scope { get; init; } = string.Empty;
    public string? GroupName { get; init; }
    public string UpdatedAtUtc { get; init; } = string.Empty;
    public IReadOnlyList<SliderFamilyEntry> Entries { get; init; }
        = Array.Empty<SliderFamilyEntry>();
}

public static class SliderFamilyStore
{
    private const string OpeningMarker = "---json\n";
    private const string ClosingMarker = "\n---\n";

    /// <summary>
    /// Property names must match case exactly. Comments and trailing commas are tolerated so
    /// hand-edited frontmatter still parses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static string BuildAllSlidersFilePath(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Path.Combine(layout.ProjectDirectory, "all_sliders.md");
    }

    public static string BuildGroupFilePath(ProjectLayout layout, string groupName)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Group names that differ only in punctuation or spacing map to the same file, e.g. "A-B"
        // and "A B" both become "A_B.md". A name with no letter or digit sanitizes to empty and is
        // rejected here.
        var segment = SanitizeFileSegment(groupName);
        if (string.IsNullOrWhiteSpace(segment))
            throw new ArgumentException(
                "Slider group name must contain at least one letter or digit.",
                nameof(groupName)
            );
        return Path.Combine(layout.ProjectDirectory, "slider_groups", segment + ".md");
    }

    public static string BuildStationFilePath(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Path.Combine(layout.StationDirectory, "sliders.md");
    }

    public static void Save(string path, SliderFamilyDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);

        // GetDirectoryName returns null for a root path, which is turned into an ArgumentException
        // before anything is written.
        Directory.CreateDirectory(
            Path.GetDirectoryName(path)
                ?? throw new ArgumentException(
                    "Slider-family file path has no parent directory.",
                    nameof(path)
                )
        );
        // Entries are sorted case-insensitively by ControlId, so the written order does not depend
        // on the order in memory.
        var orderedDocument = document with
        {
            Entries = document
                .Entries.OrderBy(entry => entry.ControlId, StringComparer.OrdinalIgnoreCase)
                .Select(CloneEntry)
                .ToArray(),
        };
        File.WriteAllText(path, EditableSliderMarkdown.Serialize(orderedDocument));
    }

    public static SliderFamilyDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Removes a leading byte-order mark and converts CRLF to LF, so the LF-only markers below
        // also match files saved with Windows line endings.
        var markdown = File.ReadAllText(path).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal);
        if (markdown.StartsWith("<!-- daltalor-slider-values/v2 -->", StringComparison.Ordinal))
        {
            var editableDocument = EditableSliderMarkdown.Parse(markdown);
            Validate(editableDocument);
            return editableDocument with
            {
                Entries = editableDocument.Entries.Select(CloneEntry).ToArray(),
            };
        }
        if (!markdown.StartsWith(OpeningMarker, StringComparison.Ordinal))
            throw new SliderFamilyException(
                "Slider-family file must start with a '---json' frontmatter block."
            );
        // The search starts after the opening marker so that marker's own newline cannot be
        // matched. The closing '---' must be followed by a newline, so a file ending in "\n---"
        // with no final newline is rejected.
        var closingIndex = markdown.IndexOf(
            ClosingMarker,
            OpeningMarker.Length,
            StringComparison.Ordinal
        );
        if (closingIndex < 0)
            throw new SliderFamilyException("Slider-family file is missing its closing '---' line.");
        // Only the text between the two markers is deserialized. Anything after the closing line
        // is ignored.
        var jsonStart = OpeningMarker.Length;
        var document =
            JsonSerializer.Deserialize<SliderFamilyDocument>(
                markdown[jsonStart..closingIndex],
                JsonOptions
            )
            ?? throw new SliderFamilyException("Slider-family file has no valid document.");
        Validate(document);
        return document with
        {
            Entries = document.Entries.Select(CloneEntry).ToArray(),
        };
    }

    /// <summary>
    /// Selects each control's newest entry across the provided documents.
    /// </summary>
    public static SliderFamilySynchronizationResult Synchronize(
        IReadOnlyCollection<SliderFamilyDocument> documents,
        Func<DateTimeOffset>? clock = null
    )
    {
        ArgumentNullException.ThrowIfNull(documents);
        if (documents.Count == 0)
            throw new ArgumentException(
                "At least one Slider Family document is required.",
                nameof(documents)
            );
        foreach (var document in documents)
            Validate(document);
        // Entries are validated before the winners are resolved, so a malformed timestamp or a
        // duplicate controlId throws SliderFamilyException before any comparison is made.
        var bestByControl = ResolveWinnersByEntryTimestamp(documents);
        return SynchronizeWithWinners(documents, bestByControl, clock);
    }

    /// <summary>
    /// Resolves shared truth by comparing every matching controlId across the provided files.
    /// The entry timestamp remains the preferred measure. File write time is a deliberate fallback
    /// for hand edits that did not update JSON; document timestamps are not used.
    /// </summary>
    public static SliderFamilyFileSynchronizationResult ReconcileFiles(
        IReadOnlyCollection<string> paths,
        Func<DateTimeOffset>? clock = null
    )
    {
        ArgumentNullException.ThrowIfNull(paths);
        var normalizedPaths = NormalizeFilePaths(paths);
        // Load validates each file. Documents stay index-aligned with normalizedPaths, and
        // ResolveFileWinners and SynchronizeFiles both rely on that alignment.
        var documents = normalizedPaths.Select(Load).ToArray();
        var winners = ResolveFileWinners(normalizedPaths, documents);
        var synchronization = SynchronizeWithWinners(documents, winners, clock);
        return new SliderFamilyFileSynchronizationResult(
            normalizedPaths,
            synchronization.Documents,
            synchronization.ChangedDocumentCount,
            synchronization.ChangedEntryCount
        );
    }

    private static IReadOnlyDictionary<string, SliderFamilyEntry> ResolveWinnersByEntryTimestamp(
        IReadOnlyCollection<SliderFamilyDocument> documents
    )
    {
        var bestByControl = new Dictionary<string, SliderFamilyEntry>(
            StringComparer.OrdinalIgnoreCase
        );
        // Entries are grouped case-insensitively, matching the duplicate check in Validate, so
        // "Gain" and "gain" in different documents count as one control.
        var allEntries = documents.SelectMany(document => document.Entries);
        foreach (var group in allEntries.GroupBy(
            entry => entry.ControlId,
            StringComparer.OrdinalIgnoreCase
        ))
        {
            // Timestamps are compared in UTC, so "10:00+02:00" and "08:00Z" tie. A tie only throws
            // when the tied entries' raw value texts differ; identical values at the same time are
            // fine.
            var latest = group.MaxBy(entry => ParseUpdatedAt(entry.UpdatedAtUtc));
            // Differing values with the same newest timestamp cannot be resolved.
            if (
                group
                    .Where(entry => ParseUpdatedAt(entry.UpdatedAtUtc)
                        == ParseUpdatedAt(latest!.UpdatedAtUtc))
                    .ToArray()
                    .Select(ValueSignature)
                    .Distinct(StringComparer.Ordinal)
                    .Skip(1)
                    .Any()
            )
                throw new SliderFamilyConflictException(
                    $"Control '{group.Key}' has conflicting values with the "
                        + "same updatedAtUtc timestamp."
                );
            bestByControl.Add(group.Key, CloneEntry(latest!));
        }
        return bestByControl;
    }

    /// <summary>
    /// Resolves one file versus another with data-intrinsic times. The entry timestamp matters
    /// most, with the file write time as a fallback when the entry timestamps are identical.
    /// </summary>
    private static IReadOnlyDictionary<string, SliderFamilyEntry> ResolveFileWinners(
        IReadOnlyList<string> paths,
        IReadOnlyList<SliderFamilyDocument> documents
    )
    {
        // Each entry is paired with the UTC last-write time of the file it came from. The index
        // into paths works because documents and paths have the same order.
        var occurrences = documents.SelectMany(
            (document, index) =>
                document.Entries.Select(entry => new FileEntryOccurrence(
                    entry,
                    paths[index],
                    new DateTimeOffset(File.GetLastWriteTimeUtc(paths[index]))
                ))
        );
        var bestByControl = new Dictionary<string, SliderFamilyEntry>(
            StringComparer.OrdinalIgnoreCase
        );
        foreach (var group in occurrences.GroupBy(
            occurrence => occurrence.Entry.ControlId,
            StringComparer.OrdinalIgnoreCase
        ))
        {
            var latestEntryAt = group.Max(
                occurrence => ParseUpdatedAt(occurrence.Entry.UpdatedAtUtc)
            );
            var latestEntryMatches = group
                .Where(occurrence =>
                    ParseUpdatedAt(occurrence.Entry.UpdatedAtUtc) == latestEntryAt
                )
                .ToArray();
            // If every entry carrying the newest entry timestamp has the same raw value, the first
            // one wins unchanged and file times are never consulted.
            if (latestEntryMatches.Select(occurrence => ValueSignature(occurrence.Entry)).Distinct(StringComparer.Ordinal).Skip(1).Any() is false)
            {
                bestByControl.Add(group.Key, CloneEntry(latestEntryMatches[0].Entry));
                continue;
            }
            // Only compare file times when the application timestamps fail to distinguish values.
            var latestFileAt = latestEntryMatches.Max(
                occurrence => occurrence.FileWrittenAtUtc
            );
            var latestMatches = latestEntryMatches
                .Where(occurrence => occurrence.FileWrittenAtUtc == latestFileAt)
                .ToArray();
            if (latestMatches.Select(occurrence => ValueSignature(occurrence.Entry)).Distinct(StringComparer.Ordinal).Skip(1).Any())
                throw new SliderFamilyConflictException(
                    $"Control '{group.Key}' has conflicting values with the "
                        + "same entry timestamp and file write time."
                );
            var winner = latestMatches[0].Entry;
            // The winner is restamped so it is strictly newer than the tied entries, which keeps
            // the next reconcile from seeing a tie again. Example: entries stamped 10:00 in files
            // written at 10:05 and 10:07 give 10:07. If both files were written at 09:00, the
            // stamp becomes 10:00 plus one tick.
            var winnerTimestamp = latestFileAt > latestEntryAt
                ? latestFileAt
                : latestEntryAt.AddTicks(1);
            bestByControl.Add(
                group.Key,
                CloneEntry(winner) with
                {
                    UpdatedAtUtc = winnerTimestamp.ToUniversalTime().ToString("O"),
                }
            );
        }
        return bestByControl;
    }

    private static SliderFamilySynchronizationResult SynchronizeWithWinners(
        IReadOnlyCollection<SliderFamilyDocument> documents,
        IReadOnlyDictionary<string, SliderFamilyEntry> bestByControl,
        Func<DateTimeOffset>? clock
    )
    {
        // The clock is read once, so every document in one pass gets the same UpdatedAtUtc.
        clock ??= () => DateTimeOffset.UtcNow;
        var synchronizedAtUtc = clock().ToUniversalTime().ToString("O");

        var changedDocumentCount = 0;
        var changedEntryCount = 0;
        // This Select is lazy and increments the captured counters as it runs. The counts are only
        // correct because synchronized.ToArray() is evaluated before they are read in the
        // constructor call below. Reordering those arguments or enumerating twice would return
        // wrong counts.
        var synchronized = documents.Select(document =>
        {
            var changed = false;
            var entries = document
                .Entries.Select(entry =>
                {
                    // The indexer cannot miss, because the winners were built from these same
                    // documents with the same case-insensitive key comparison.
                    var best = bestByControl[entry.ControlId];
                    // An entry stays as it is only if both its raw value and its exact timestamp
                    // string match the winner. A different timestamp text for the same instant
                    // still counts as a change.
                    if (
                        ValueSignature(entry) == ValueSignature(best)
                        && entry.UpdatedAtUtc.Equals(best.UpdatedAtUtc, StringComparison.Ordinal)
                    )
                        return CloneEntry(entry);
                    changed = true;
                    changedEntryCount += 1;
                    return CloneEntry(best);
                })
                .ToArray();
            if (changed)
                changedDocumentCount += 1;
            // Each document gets the synchronization time as its UpdatedAtUtc, including documents
            // with no changed entries.
            return document with
            {
                UpdatedAtUtc = synchronizedAtUtc,
                Entries = entries,
            };
        });
        return new SliderFamilySynchronizationResult(
            synchronized.ToArray(),
            changedDocumentCount,
            changedEntryCount
        );
    }

    /// <summary>
    /// Reconciles slider files in-place.
    /// </summary>
    public static SliderFamilyFileSynchronizationResult SynchronizeFiles(
        IReadOnlyCollection<string> paths,
        Func<DateTimeOffset>? clock = null
    )
    {
        var result = ReconcileFiles(paths, clock);
        // Every reconciled document is saved, unchanged ones included. Save re-validates and
        // re-sorts each document before writing.
        for (var index = 0; index < result.Paths.Count; index += 1)
            Save(result.Paths[index], result.Documents[index]);
        return result;
    }

    private static string[] NormalizeFilePaths(IReadOnlyCollection<string> paths)
    {
        // Blank paths are dropped and the rest are made absolute. Case-insensitive de-duplication
        // keeps the first spelling, so the same file listed twice is loaded once.
        var normalized = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalized.Length == 0)
            throw new ArgumentException(
                "At least one Slider Family file is required.",
                nameof(paths)
            );
        return normalized;
    }

    private sealed record FileEntryOccurrence(
        SliderFamilyEntry Entry,
        string Path,
        DateTimeOffset FileWrittenAtUtc
    );

    private static void Validate(SliderFamilyDocument document)
    {
        // Only this exact schema string is accepted, compared ordinally and case-sensitively.
        if (!document.SchemaVersion.Equals("daltalor_slider_family_v1", StringComparison.Ordinal))
            throw new SliderFamilyException(
                $"Unsupported Slider Family schema '{document.SchemaVersion}'."
            );
        if (string.IsNullOrWhiteSpace(document.Scope))
            throw new SliderFamilyException("Slider Family scope is required.");
        if (
            string.IsNullOrWhiteSpace(document.UpdatedAtUtc)
            || !DateTimeOffset.TryParse(document.UpdatedAtUtc, out _)
        )
            throw new SliderFamilyException("Slider Family updatedAtUtc must be an ISO timestamp.");
        foreach (var entry in document.Entries)
        {
            if (
                string.IsNullOrWhiteSpace(entry.ControlId)
                || string.IsNullOrWhiteSpace(entry.ControlType)
            )
                throw new SliderFamilyException(
                    "Every Slider Family entry needs controlId and controlType."
                );
            // Called only to throw on an unparseable entry timestamp; the parsed value is
            // discarded.
            ParseUpdatedAt(entry.UpdatedAtUtc);
        }
        // Duplicates are matched case-insensitively, because the winner dictionaries are keyed
        // that way and "Gain" and "gain" would collide there.
        var duplicate = document
            .Entries.GroupBy(entry => entry.ControlId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new SliderFamilyException(
                $"Slider Family document contains duplicate controlId '{duplicate.Key}'."
            );
    }

    private static DateTimeOffset ParseUpdatedAt(string value)
    {
        // TryParse uses the current culture. Converting the result to UTC makes timestamps with
        // different offsets compare by instant.
        if (!DateTimeOffset.TryParse(value, out var timestamp))
            throw new SliderFamilyException($"Invalid entry updatedAtUtc '{value}'.");
        return timestamp.ToUniversalTime();
    }

    private static SliderFamilyEntry CloneEntry(SliderFamilyEntry entry) =>
        entry with
        {
            Value = entry.Value.Clone(),
        };

    /// <summary>
    /// Values are compared as ordinal strings of GetRawText, so differently formatted but
    /// equal-looking values count as different values.
    /// </summary>
    private static string ValueSignature(SliderFamilyEntry entry) => entry.Value.GetRawText();

    private static string SanitizeFileSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        // Letters and digits are kept. A run of other valid characters collapses to one '_', and
        // characters invalid in file names are dropped without starting a run. Example: "Bass /
        // Treble!!" becomes "Bass_Treble_", and trimming gives "Bass_Treble".
        var invalidCharacters = Path.GetInvalidFileNameChars().ToHashSet();
        var result = new System.Text.StringBuilder(value.Length);
        var pendingSeparator = false;
        foreach (var character in value.Trim())
        {
            if (char.IsLetterOrDigit(character))
            {
                result.Append(character);
                pendingSeparator = false;
                continue;
            }
            // An invalid character does not clear pendingSeparator, so "a / b" yields one
            // underscore rather than two.
            if (invalidCharacters.Contains(character) || pendingSeparator)
                continue;
            result.Append('_');
            pendingSeparator = true;
        }
        // Trimming can empty the result, e.g. "!!!" becomes "_" and then "", which
        // BuildGroupFilePath rejects.
        return result.ToString().Trim('_');
    }
}
