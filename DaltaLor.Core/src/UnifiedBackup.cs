/*
 * Records describing one backup: a manifest with schema tag, ids, timestamp text, captured content
 * kind and file list. Each file entry holds relative and payload paths, length, SHA-256 text and
 * an optional station id. An entry pairs a manifest with its directory.
 */
namespace DaltaLor.Core;

public sealed record UnifiedBackupManifest
{
    public string SchemaVersion { get; init; } = "daltalor-unified-backup/v1";
    public string BackupId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string CreatedAtUtc { get; init; } = string.Empty;
    public UnifiedBackupContent CapturedContent { get; init; } = default!;
    public string SourceDocumentName { get; init; } = string.Empty;
    public IReadOnlyList<UnifiedBackupFile> Files { get; init; } = [];
}

public sealed record UnifiedBackupFile(
    string RelativePath,
    string PayloadPath,
    UnifiedBackupContent Content,
    long Length,
    string Sha256,
    string? StationId = null);

public sealed record UnifiedBackupEntry(string DirectoryPath, UnifiedBackupManifest Manifest);
