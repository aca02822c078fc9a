/*
 * Immutable records pairing a backup id and directory with its files or display name.
 */
namespace DaltaLor.Core;

public sealed record SliderFamilyBackupResult(string DirectoryPath, string BackupId, IReadOnlyList<string> Files);
public sealed record SliderFamilyBackupEntry(string BackupId, string DirectoryPath, string DisplayName);
