namespace DaltaLor.Core;

/// <summary>
/// Full Project restore: resolves a unified backup by its folder or ID and recovers it into a new
/// folder beside the document; the current project is never written.
/// </summary>
public static class ProjectBackupService
{
    public static string Restore(ProjectLayout layout, string backupPathOrId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The last path segment is the backup ID, so a path that no longer matches the unified
        // folder still finds its backup.
        string id = Path.GetFileName((backupPathOrId ?? string.Empty).TrimEnd('/', '\\'));
        UnifiedBackupEntry entry = UnifiedBackupStore.Select(layout, id, UnifiedBackupScope.FullProject);
        return UnifiedBackupStore.RestoreFullProject(layout, entry);
    }
}
