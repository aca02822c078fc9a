/*
 * Keeps copies of one slider group file as named variants, each in its own folder with the copied
 * payload and a JSON manifest holding its length and SHA-256. Save validates the source through
 * SliderFamilyStore.Load, picks a display name not yet used by the group's variants, copies the
 * file and then writes the manifest. List reads the manifests back. LoadForRestore finds one
 * variant by id, checks its payload against the manifest and returns a filtered document. All
 * three find the group folder through GroupRoot.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// Named value variants of one slider group file, kept under backups/slider_group_variants/&lt;group&gt;/&lt;id&gt;/.
/// </summary>
public static class SliderGroupVariantStore
{
    private const string ManifestName = "variant_manifest.json";
    private const string PayloadName = "group.md";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static SliderGroupVariantEntry Save(ProjectLayout layout, string groupName, string groupFilePath, string? variantName)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Load validates the group file before anything is copied.
        SliderFamilyDocument document = SliderFamilyStore.Load(groupFilePath);
        DateTimeOffset created = DateTimeOffset.UtcNow;
        string baseName = string.IsNullOrWhiteSpace(variantName) ? "Group Variant" : variantName!.Trim();
        // Display names are compared case-insensitively. With "Group Variant" and "Group Variant
        // (2)" already stored, the loop tries "Group Variant (2)" and settles on "Group Variant
        // (3)".
        var used = List(layout, groupName).Select(entry => entry.Manifest.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string display = baseName;
        for (int suffix = 2; used.Contains(display); suffix++) display = $"{baseName} ({suffix})";
        // The UTC timestamp to the second, plus eight hex digits of a new Guid, keeps two saves in
        // the same second in separate folders.
        string id = $"{created:yyyyMMdd_HHmmss}Z_{Guid.NewGuid().ToString("N")[..8]}";
        string directory = Path.Combine(GroupRoot(layout, groupName), id);
        Directory.CreateDirectory(directory);
        string payload = Path.Combine(directory, PayloadName);
        File.Copy(groupFilePath, payload);
        // The hash is taken from the copied payload, not the source, so the manifest describes
        // exactly the stored bytes.
        byte[] bytes = File.ReadAllBytes(payload);
        var manifest = new SliderGroupVariantManifest
        {
            VariantId = id, DisplayName = display, GroupName = groupName.Trim(), CreatedAtUtc = created.ToString("O"),
            ControlIds = document.Entries.Select(entry => entry.ControlId).ToArray(),
            Length = bytes.LongLength, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
        };
        // The manifest is written last, so List never returns a variant without its payload.
        StationDocumentStore.WriteAtomically(Path.Combine(directory, ManifestName), JsonSerializer.Serialize(manifest, JsonOptions));
        return new SliderGroupVariantEntry(directory, manifest);
    }

    /// <summary>Newest first.</summary>
    public static IReadOnlyList<SliderGroupVariantEntry> List(ProjectLayout layout, string groupName)
    {
        string root = GroupRoot(layout, groupName);
        if (!Directory.Exists(root)) return [];
        var result = new List<SliderGroupVariantEntry>();
        foreach (string directory in Directory.EnumerateDirectories(root))
        {
            string path = Path.Combine(directory, ManifestName);
            if (!File.Exists(path)) continue;
            try
            {
                var manifest = JsonSerializer.Deserialize<SliderGroupVariantManifest>(File.ReadAllText(path), JsonOptions);
                // A manifest with another schema version or JSON that fails to parse is skipped
                // silently, and so is a folder with no manifest.
                if (manifest?.SchemaVersion == "daltalor-slider-group-variant/v1") result.Add(new SliderGroupVariantEntry(directory, manifest));
            }
            catch (JsonException) { }
        }
        // The ordinal sort matches time order because Save writes CreatedAtUtc as a UTC round-trip
        // string of fixed width.
        return result.OrderByDescending(entry => entry.Manifest.CreatedAtUtc, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns the stored group document limited to the given controls, every entry stamped now so
    /// it wins the timestamp reconciliation against the other slider views.
    /// </summary>
    public static SliderFamilyDocument LoadForRestore(ProjectLayout layout, string groupName, string variantId, IEnumerable<string> controlIds)
    {
        SliderGroupVariantEntry entry = List(layout, groupName)
            .FirstOrDefault(item => item.Manifest.VariantId.Equals(variantId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new SliderFamilyException($"Group variant '{variantId}' was not found.");
        string payload = Path.Combine(entry.DirectoryPath, PayloadName);
        byte[] bytes = File.ReadAllBytes(payload);
        // Length and hash are checked before parsing, so a payload that was changed or truncated
        // after saving is rejected. The hex comparison ignores case.
        if (bytes.LongLength != entry.Manifest.Length || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(entry.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new SliderFamilyException($"Group variant '{entry.Manifest.DisplayName}' failed its checksum.");
        SliderFamilyDocument document = SliderFamilyStore.Load(payload);
        var connected = controlIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string now = DateTimeOffset.UtcNow.ToString("O");
        // Control ids are matched case-insensitively. Entries for controls that are not connected
        // are dropped.
        SliderFamilyEntry[] entries = document.Entries.Where(item => connected.Contains(item.ControlId)).Select(item => item with { UpdatedAtUtc = now }).ToArray();
        if (entries.Length == 0) throw new SliderFamilyException("None of the connected controls is stored in this group variant.");
        return document with { GroupName = groupName.Trim(), UpdatedAtUtc = now, Entries = entries };
    }

    /// <summary>
    /// The folder name is the group file's name without its extension, so variants follow the same
    /// naming as the group files.
    /// </summary>
    private static string GroupRoot(ProjectLayout layout, string groupName) =>
        Path.Combine(layout.BackupsDirectory, "slider_group_variants", Path.GetFileNameWithoutExtension(SliderFamilyStore.BuildGroupFilePath(layout, groupName)));
}
