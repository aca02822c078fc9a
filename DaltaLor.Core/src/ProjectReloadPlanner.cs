/*
 * Builds an ordered reload plan for stations listed in a project manifest. Parameter dependencies
 * are resolved into station-to-station upstream edges. Seed ids are checked against the manifest,
 * stations downstream of them are optionally added by a breadth-first walk, and the included set
 * is then sorted topologically, breaking ties by station name and then by id. Unresolved,
 * ambiguous or inactive dependencies, unknown seeds and cycles are recorded as issue strings
 * returned beside the entries. Every id lookup ignores case.
 */
namespace DaltaLor.Core;

public static class ProjectReloadPlanner
{
    public static ProjectReloadPlan Create(
        ProjectManifest manifest,
        IEnumerable<string> seedStationInstanceIds,
        bool includeDependents = true)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(seedStationInstanceIds);

        var issues = new List<string>();
        // ToDictionary throws if two stations share an InstanceId ignoring case; the same holds
        // for duplicate instance::parameter keys on the next line.
        var stations = manifest.Stations.ToDictionary(s => s.InstanceId, StringComparer.OrdinalIgnoreCase);
        var parametersByKey = manifest.Parameters.ToDictionary(p => BuildParameterKey(p.InstanceId, p.ParameterId), StringComparer.OrdinalIgnoreCase);
        // Grouping by bare ParameterId lets an unqualified dependency name be matched against
        // parameters of any instance.
        var parametersById = manifest.Parameters
            .GroupBy(p => p.ParameterId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Each station starts with an empty upstream set, so later indexing by any station id
        // never misses.
        var upstreamByDependent = stations.Keys.ToDictionary(
            instanceId => instanceId,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        foreach (var parameter in manifest.Parameters)
        {
            // Parameters belonging to instances that are not stations contribute no edges.
            if (!stations.ContainsKey(parameter.InstanceId))
            {
                continue;
            }

            foreach (var dependency in parameter.DependsOn.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var resolved = ResolveDependency(parameter, dependency, parametersByKey, parametersById, issues);
                // Dependencies on the parameter's own station are dropped; they add no ordering
                // and would otherwise form a one-station cycle.
                if (resolved is null || resolved.InstanceId.Equals(parameter.InstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // parametersByKey also holds parameters of non-station instances, so a dependency
                // can resolve to something that cannot be reloaded.
                if (!stations.ContainsKey(resolved.InstanceId))
                {
                    issues.Add(
                        $"Dependency '{dependency}' of '{BuildParameterKey(parameter.InstanceId, parameter.ParameterId)}' " +
                        $"references inactive station '{resolved.InstanceId}'.");
                    continue;
                }

                // The edge points from the parameter's station to the station it needs loaded
                // first.
                upstreamByDependent[parameter.InstanceId].Add(resolved.InstanceId);
            }
        }

        var seedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank seeds are skipped without an issue; the rest are trimmed before lookup.
        foreach (var raw in seedStationInstanceIds.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            var instanceId = raw.Trim();
            if (stations.ContainsKey(instanceId))
            {
                seedIds.Add(instanceId);
            }
            else
            {
                issues.Add($"Reload seed station '{instanceId}' is not registered in the project manifest.");
            }
        }

        var included = new HashSet<string>(seedIds, StringComparer.OrdinalIgnoreCase);
        if (includeDependents)
        {
            var dependentsByUpstream = BuildDependentsIndex(upstreamByDependent);
            // Breadth-first walk over reversed edges. included.Add returns false for stations
            // already seen, so cycles terminate. Example: seed A, B depends on A, C depends on B
            // gives included {A, B, C}.
            var queue = new Queue<string>(seedIds);

            while (queue.TryDequeue(out var upstream))
            {
                if (!dependentsByUpstream.TryGetValue(upstream, out var dependents))
                {
                    continue;
                }

                foreach (var dependent in dependents)
                {
                    if (included.Add(dependent))
                    {
                        queue.Enqueue(dependent);
                    }
                }
            }
        }

        var ordered = TopologicalOrder(included, upstreamByDependent, stations, issues);
        // Order is 1-based. IsDependencyTriggered is the negation of IsSeed. Upstream ids are
        // limited to included stations and sorted by name, then id.
        var entries = ordered
            .Select((instanceId, index) => new ProjectReloadPlanEntry(
                index + 1,
                instanceId,
                stations[instanceId].Name,
                seedIds.Contains(instanceId),
                !seedIds.Contains(instanceId),
                upstreamByDependent[instanceId]
                    .Where(included.Contains)
                    .OrderBy(id => stations[id].Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(id => id, StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .ToArray();

        // Distinct removes repeated messages ignoring case and keeps the first occurrence of each.
        return new ProjectReloadPlan(entries, issues.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Qualified "instance::parameter" names are looked up exactly. A bare parameter id must belong
    /// to exactly one instance. Otherwise an issue is recorded and null is returned.
    /// </summary>
    private static ProjectParameterManifestEntry? ResolveDependency(
        ProjectParameterManifestEntry owner,
        string dependency,
        IReadOnlyDictionary<string, ProjectParameterManifestEntry> parametersByKey,
        IReadOnlyDictionary<string, ProjectParameterManifestEntry[]> parametersById,
        ICollection<string> issues)
    {
        var value = dependency.Trim();

        if (value.Contains("::", StringComparison.Ordinal))
        {
            if (parametersByKey.TryGetValue(value, out var explicitDependency))
            {
                return explicitDependency;
            }

            issues.Add($"Dependency '{value}' of '{BuildParameterKey(owner.InstanceId, owner.ParameterId)}' was not found.");
            return null;
        }

        if (!parametersById.TryGetValue(value, out var candidates) || candidates.Length == 0)
        {
            issues.Add($"Dependency '{value}' of '{BuildParameterKey(owner.InstanceId, owner.ParameterId)}' was not found.");
            return null;
        }

        // Ambiguity means the same bare id exists under more than one instance, such as "gain" on
        // stations X and Y; the qualified form is then required.
        if (candidates.Select(candidate => candidate.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray().Length > 1)
        {
            issues.Add(
                $"Dependency '{value}' of '{BuildParameterKey(owner.InstanceId, owner.ParameterId)}' is ambiguous; " +
                "use instanceGuid::parameterId.");
            return null;
        }

        return candidates[0];
    }

    /// <summary>
    /// Inverts upstream sets into dependent sets. Stations with no dependents get no key, so
    /// callers use TryGetValue.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildDependentsIndex(
        IReadOnlyDictionary<string, HashSet<string>> upstreamByDependent)
    {
        var dependentsByUpstream =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dependent, upstreams) in upstreamByDependent)
        {
            foreach (var upstream in upstreams)
            {
                if (!dependentsByUpstream.TryGetValue(upstream, out var children))
                {
                    children = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    dependentsByUpstream.Add(upstream, children);
                }

                children.Add(dependent);
            }
        }

        return dependentsByUpstream;
    }

    private static IReadOnlyList<string> TopologicalOrder(
        ISet<string> included,
        IReadOnlyDictionary<string, HashSet<string>> upstreamByDependent,
        IReadOnlyDictionary<string, ProjectStationManifestEntry> stations,
        ICollection<string> issues)
    {
        // Indegree counts only included upstreams, so a station whose upstream was left out of the
        // plan is not blocked by it.
        var indegree = included.ToDictionary(
            id => id,
            id => upstreamByDependent[id].Count(included.Contains),
            StringComparer.OrdinalIgnoreCase);
        // Sorting by name and then by id makes the output deterministic. Two entries compare equal
        // only when their ids match ignoring case, so the SortedSet never drops a distinct
        // station.
        var comparer = Comparer<string>.Create((left, right) =>
        {
            var byName = StringComparer.OrdinalIgnoreCase.Compare(stations[left].Name, stations[right].Name);
            return byName == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left, right) : byName;
        });
        var ready = new SortedSet<string>(comparer);
        foreach (var id in indegree.Where(pair => pair.Value == 0).Select(pair => pair.Key))
        {
            ready.Add(id);
        }

        var dependentsByUpstream = BuildDependentsIndex(upstreamByDependent);
        var ordered = new List<string>(included.Count);
        while (ready.Count > 0)
        {
            // Always taking the smallest ready station yields the lexically first valid order.
            var current = ready.Min!;
            ready.Remove(current);
            ordered.Add(current);

            if (!dependentsByUpstream.TryGetValue(current, out var dependents))
            {
                continue;
            }

            foreach (var dependent in dependents.Where(included.Contains))
            {
                indegree[dependent]--;
                if (indegree[dependent] == 0)
                {
                    ready.Add(dependent);
                }
            }
        }

        // Stations on a cycle, and any stations downstream of one, never reach indegree zero.
        // Example: if A and B depend on each other, neither is ready, so both land in the cyclic
        // list, sorted by name.
        if (ordered.Count == included.Count)
        {
            return ordered;
        }

        var cyclic = included.Except(ordered, StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, comparer)
            .ToArray();
        issues.Add(
            "Station dependency cycle detected: " +
            string.Join(", ", cyclic.Select(id => $"{stations[id].Name} [{id}]")) +
            ". Cyclic stations use deterministic fallback order.");
        ordered.AddRange(cyclic);
        return ordered;
    }

    /// <summary>
    /// Produces the same qualified form that ResolveDependency recognises by its "::" separator.
    /// </summary>
    private static string BuildParameterKey(string instanceId, string parameterId) =>
        instanceId + "::" + parameterId;
}

/// <summary>
/// One step of a reload plan, in execution order.
/// </summary>
public sealed record ProjectReloadPlanEntry(
    int Order,
    string InstanceId,
    string StationName,
    bool IsSeed,
    bool IsDependencyTriggered,
    IReadOnlyList<string> UpstreamStationInstanceIds);

/// <summary>
/// Ordered plan entries together with deduplicated diagnostic messages.
/// </summary>
public sealed record ProjectReloadPlan(
    IReadOnlyList<ProjectReloadPlanEntry> Entries,
    IReadOnlyList<string> Issues);
