/*
 * Keeps copies of project files under the layout's backups directory, in a slider_family folder
 * with one subfolder per backup. Save copies the files, preserving their paths relative to the
 * project root, then writes a manifest of those paths and a display-name file. List enumerates the
 * subfolders in descending name order. Restore picks one entry from that list and copies each
 * manifest path back under the root. Folder names begin with a UTC timestamp, so for folders made
 * by Save the descending order puts the newest first. Display names are kept unique by comparing
 * against the listed names.
 */
namespace DaltaLor.Core;

public static class SliderFamilyBackupStore
{
    /// <summary>
    /// The clock and idFactory parameters can be injected so tests get predictable folder names.
    /// </summary>
    public static SliderFamilyBackupResult Save(
        ProjectLayout layout,
        IReadOnlyCollection<string> sliderFilePaths,
        string? backupName = null,
        Func<DateTimeOffset>? clock = null,
        Func<Guid>? idFactory = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(sliderFilePaths);
        clock ??= () => DateTimeOffset.UtcNow;
        idFactory ??= Guid.NewGuid;

        // Paths that do not exist are skipped silently, and duplicates differing only in case are
        // collapsed. Only if nothing remains does the call throw.
        var existingFiles = sliderFilePaths
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (existingFiles.Length == 0)
        {
            throw new SliderFamilyException("No active Slider Family files exist to back up.");
        }

        // Converting to UTC keeps the literal "Z" in the folder name accurate whatever offset the
        // clock returns.
        var timestamp = clock().ToUniversalTime();
        // The first eight hex characters of the GUID separate backups made in the same second with
        // the same name.
        var identifier = idFactory().ToString("N")[..8];
        var displayName = BuildUniqueDisplayName(layout, backupName);
        var safeName = Sanitize(displayName);
        // Display name "My Variant (2)" sanitizes to "My_Variant__2", giving
        // yyyyMMdd_HHmmssZ_My_Variant__2_1a2b3c4d. An empty sanitized name becomes
        // "slider_family".
        var backupId = $"{timestamp:yyyyMMdd_HHmmss}Z_{(safeName.Length == 0 ? "slider_family" : safeName)}_{identifier}";
        var backupDirectory = Path.Combine(layout.BackupsDirectory, "slider_family", backupId);
        Directory.CreateDirectory(backupDirectory);

        var copied = new List<string>();
        foreach (var source in existingFiles)
        {
            // The same relative path positions the copy inside the backup and is written to the
            // manifest, which is how Restore maps each file back.
            var relative = Path.GetRelativePath(layout.RootDirectory, source);
            var destination = Path.Combine(backupDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, overwrite: false);
            copied.Add(relative);
        }

        // The manifest holds one relative path per line, in the order the files were copied.
        File.WriteAllText(
            Path.Combine(backupDirectory, "backup_manifest.txt"),
            string.Join(Environment.NewLine, copied));
        // The unsanitized display name is stored here so List can show it and
        // BuildUniqueDisplayName can compare against it.
        File.WriteAllText(Path.Combine(backupDirectory, "backup_name.txt"), displayName);
        return new SliderFamilyBackupResult(backupDirectory, backupId, copied);
    }

    public static IReadOnlyList<SliderFamilyBackupEntry> List(ProjectLayout layout)
    {
        var family = Path.Combine(layout.BackupsDirectory, "slider_family");
        // A project that has never been backed up yields an empty list instead of an error.
        if (!Directory.Exists(family))
        {
            return [];
        }

        // Sorting descending by folder name, ignoring case, puts the newest timestamped backup at
        // index 0.
        return Directory.EnumerateDirectories(family)
            .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => new SliderFamilyBackupEntry(
                Path.GetFileName(path),
                path,
                ReadDisplayName(path)))
            .ToArray();
    }

    public static SliderFamilyBackupResult Restore(ProjectLayout layout, string? backupId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var backups = List(layout);
        if (backups.Count == 0)
        {
            throw new SliderFamilyException("No Slider Family backups exist yet.");
        }

        // A blank id selects index 0, the newest. Otherwise the trimmed id must equal a folder
        // name, ignoring case.
        var selected = string.IsNullOrWhiteSpace(backupId)
            ? backups[0]
            : backups.FirstOrDefault(entry =>
                entry.BackupId.Equals(backupId.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? throw new SliderFamilyException($"Slider Family backup '{backupId}' was not found.");

        // Without the manifest the backup cannot name its files, so it is refused before anything
        // is written.
        var manifest = Path.Combine(selected.DirectoryPath, "backup_manifest.txt");
        if (!File.Exists(manifest))
        {
            throw new SliderFamilyException($"Slider Family backup '{selected.BackupId}' has no manifest.");
        }

        var restored = new List<string>();
        // Blank lines are ignored, so a trailing newline in the manifest does no harm.
        foreach (var relative in File.ReadAllLines(manifest).Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            var source = Path.Combine(selected.DirectoryPath, relative);
            // GetFullPath collapses ".." segments, and the result must lie strictly under the root
            // plus a separator. An entry such as "..\other\a.json" is therefore refused. Checks
            // run per entry, so entries before a refused one have already been restored.
            var destination = Path.GetFullPath(Path.Combine(layout.RootDirectory, relative));
            if (!destination.StartsWith(
                    Path.GetFullPath(layout.RootDirectory) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new SliderFamilyException("Backup contains an invalid relative path.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Overwriting is intended here: restoring replaces the live project files with the
            // backed-up copies.
            File.Copy(source, destination, overwrite: true);
            restored.Add(relative);
        }
        return new SliderFamilyBackupResult(selected.DirectoryPath, selected.BackupId, restored);
    }

    /// <summary>
    /// Keeps letters and digits, drops characters invalid in file names (using '\0', itself
    /// invalid, as the drop marker), and turns everything else into '_'. Edge underscores are then
    /// trimmed, so "  (x) " becomes "x".
    /// </summary>
    private static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        return new string(value.Trim()
            .Select(character =>
                char.IsLetterOrDigit(character) ? character :
                invalid.Contains(character) ? '\0' : '_')
            .Where(character => character != '\0')
            .ToArray()).Trim('_');
    }

    /// <summary>
    /// Falls back to "Slider Variant" and compares names case-insensitively against every listed
    /// backup. If "Slider Variant" and "Slider Variant (2)" exist, the result is "Slider Variant
    /// (3)".
    /// </summary>
    private static string BuildUniqueDisplayName(ProjectLayout layout, string? requestedName)
    {
        var baseName = string.IsNullOrWhiteSpace(requestedName)
            ? "Slider Variant"
            : requestedName.Trim();
        var usedNames = List(layout)
            .Select(entry => entry.DisplayName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!usedNames.Contains(baseName))
        {
            return baseName;
        }

        for (var ordinal = 2; ordinal < int.MaxValue; ordinal++)
        {
            var candidate = $"{baseName} ({ordinal})";
            if (!usedNames.Contains(candidate))
            {
                return candidate;
            }
        }
        // Reached only if every ordinal up to int.MaxValue is taken.
        throw new SliderFamilyException($"No unique backup name could be generated for '{baseName}'.");
    }

    /// <summary>
    /// Prefers a non-blank backup_name.txt. Otherwise the name comes from the folder:
    /// "yyyyMMdd_HHmmssZ_My_Variant_1a2b3c4d" splits into five parts, and skipping the first two
    /// and the last gives "My Variant". Three or fewer parts just turn underscores into spaces.
    /// </summary>
    private static string ReadDisplayName(string directory)
    {
        var namePath = Path.Combine(directory, "backup_name.txt");
        if (File.Exists(namePath))
        {
            var name = File.ReadAllText(namePath).Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        var directoryName = Path.GetFileName(directory);
        var parts = directoryName.Split('_', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 3
            ? directoryName.Replace('_', ' ')
            : string.Join(' ', parts.Skip(2).Take(parts.Length - 3));
    }
}
