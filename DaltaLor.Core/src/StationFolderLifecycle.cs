namespace DaltaLor.Core;

public sealed record StationFolderReconcileResult(
    IReadOnlyList<string> ArchivedDirectoryNames,
    IReadOnlyList<string> ConflictDirectoryNames);

/// <summary>
/// Moves a Station's folder between active/stations and removed/stations. A folder belongs to a
/// component when the identity in its name is that component's 32-digit InstanceGuid (or, for
/// older folders, its 8-digit short form). Nothing is ever overwritten or deleted.
/// </summary>
public static class StationFolderLifecycle
{
    /// <summary>
    /// The layout of the active folder this component owns, whatever its readable suffix; the
    /// given layout when no such folder exists yet.
    /// </summary>
    public static ProjectLayout ResolveActiveLayout(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (Directory.Exists(layout.StationDirectory))
            return layout;
        var owned = FindOwned(layout.StationsDirectory, layout.InstanceId).FirstOrDefault();
        return owned is null ? layout : layout.WithStationDirectoryName(owned);
    }

    public static bool HasOwnedDirectory(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return FindOwned(layout.StationsDirectory, layout.InstanceId).Any()
            || FindOwned(layout.RemovedStationsDirectory, layout.InstanceId).Any();
    }

    /// <summary>
    /// Moves the active folder to removed/stations under the same name; returns false when there
    /// is no active folder. An existing removed folder of that name is an IOException.
    /// </summary>
    public static bool Archive(ProjectLayout layout)
    {
        var active = ResolveActiveLayout(layout);
        if (!Directory.Exists(active.StationDirectory))
            return false;
        Directory.CreateDirectory(active.RemovedStationsDirectory);
        if (Directory.Exists(active.RemovedStationDirectory))
            throw new IOException("Removed station folder '" + Path.GetFileName(active.RemovedStationDirectory) + "' already exists; nothing was moved.");
        Directory.Move(active.StationDirectory, active.RemovedStationDirectory);
        return true;
    }

    /// <summary>
    /// Brings an archived folder back (for example after undoing a deletion) when the component
    /// has no active folder. Returns true when a folder was moved.
    /// </summary>
    public static bool Restore(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (FindOwned(layout.StationsDirectory, layout.InstanceId).Any())
            return false;
        var removed = FindOwned(layout.RemovedStationsDirectory, layout.InstanceId).FirstOrDefault();
        if (removed is null)
            return false;
        Directory.CreateDirectory(layout.StationsDirectory);
        Directory.Move(Path.Combine(layout.RemovedStationsDirectory, removed), Path.Combine(layout.StationsDirectory, removed));
        return true;
    }

    /// <summary>
    /// Renames the active folder of <paramref name="current"/> to that of <paramref name="target"/>.
    /// Returns false when both already name the same folder or there is nothing to move.
    /// </summary>
    public static bool AlignActiveDirectory(ProjectLayout current, ProjectLayout target)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(target);
        var from = Path.GetFullPath(current.StationDirectory);
        var to = Path.GetFullPath(target.StationDirectory);
        if (string.Equals(from, to, StringComparison.Ordinal) || !Directory.Exists(from))
            return false;
        if (Directory.Exists(to) && !string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Station folder '" + Path.GetFileName(to) + "' already exists; the folder was not renamed.");
        Directory.Move(from, to);
        return true;
    }

    /// <summary>
    /// Archives active folders whose owner is no longer on the canvas. Folders whose owner cannot
    /// be told from the name, or whose removed destination exists, are left and reported.
    /// </summary>
    public static StationFolderReconcileResult Reconcile(ProjectLayout layout, ISet<Guid> liveInstanceIds)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(liveInstanceIds);
        List<string> archived = [], conflicts = [];
        if (!Directory.Exists(layout.StationsDirectory))
            return new(archived, conflicts);
        foreach (var name in StationDirectoryNames(layout.StationsDirectory))
        {
            var identity = ProjectLayout.ExtractDirectoryIdentity(name);
            if (liveInstanceIds.Any(id => Owns(identity, id)))
                continue;
            var destination = Path.Combine(layout.RemovedStationsDirectory, name);
            if (!Guid.TryParseExact(identity, "N", out _) || Directory.Exists(destination))
            {
                conflicts.Add(name);
                continue;
            }
            Directory.CreateDirectory(layout.RemovedStationsDirectory);
            Directory.Move(Path.Combine(layout.StationsDirectory, name), destination);
            archived.Add(name);
        }
        return new(archived, conflicts);
    }

    private static IEnumerable<string> FindOwned(string parent, Guid instanceId)
        => Directory.Exists(parent)
            ? StationDirectoryNames(parent).Where(name => Owns(ProjectLayout.ExtractDirectoryIdentity(name), instanceId))
            : [];

    private static IEnumerable<string> StationDirectoryNames(string parent)
        => Directory.EnumerateDirectories(parent)
            .Select(path => Path.GetFileName(path))
            .Where(name => name.StartsWith(ProjectLayout.StationDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

    private static bool Owns(string identity, Guid instanceId)
        => identity.Equals(instanceId.ToString("N"), StringComparison.OrdinalIgnoreCase)
            || identity.Equals(ProjectLayout.GetShortInstanceId(instanceId), StringComparison.OrdinalIgnoreCase);
}
