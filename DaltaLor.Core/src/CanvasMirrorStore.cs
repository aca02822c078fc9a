/*
 * Mirrors a canvas graph snapshot and a component catalog into workspace files, then writes a
 * Markdown overview of them. Write normalizes and hashes the full graph, derives the DaltaLor view
 * and the quick catalog, and writes each graph or catalog file only when its stored hash differs
 * from the new one. BuildOverview turns the two graphs into counts, a size class and an
 * architecture review, using CountContainerDependencies for Station flows that pass through
 * managed parameter nodes. Every write goes through WriteIfChanged, which compares text and
 * replaces the target by moving a temporary file over it.
 */
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DaltaLor.Core;

public static class CanvasMirrorStore
{
    /// <summary>
    /// Component GUID that marks a node as a Station; BuildOverview compares it ignoring case.
    /// </summary>
    private const string StandardStationComponentGuid = "13C5A273-E4F8-4F5A-A736-D1FF8FF1D3D0";

    public static CanvasMirrorWriteResult Write(
        ProjectLayout layout,
        CanvasGraphSnapshot fullSnapshot,
        CanvasComponentCatalog catalog,
        CanvasMirrorScope scope,
        CanvasMirrorUpdateMode updateMode)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var workspace = CanvasWorkspace.FromLayout(layout);
        workspace.EnsureDirectories();

        // Scope is forced to "FullDefinition" before hashing, so the stored full-graph hash does
        // not depend on the Scope value the caller passed in.
        var full = CanvasGraphContract.NormalizeAndHash(fullSnapshot with { Scope = "FullDefinition" });
        var daltaLorGraph = CanvasGraphContract.BuildDaltaLorView(full);
        // The caller's catalog is used as given only when its schema is exactly v1 and it already
        // carries a valid SHA-256; otherwise it is normalized and rehashed first.
        var normalizedCatalog = catalog.Schema.Equals(
            "daltalor-component-catalog/v1",
            StringComparison.Ordinal)
            && StationFileFingerprint.IsValidSha256(catalog.CatalogSha256)
            ? catalog
            : CanvasGraphContract.NormalizeAndHash(catalog);
        var quickCatalog = CanvasGraphContract.BuildQuickCatalog(normalizedCatalog);
        // The && short-circuits, so the full graph file is written only in FullDefinition scope,
        // and no graph file is written when scope is Off; files already on disk are left in place.
        var fullWritten = scope == CanvasMirrorScope.FullDefinition &&
            WriteGraphIfChanged(workspace.FullGraphFilePath, full);
        var daltaLorGraphWritten = scope != CanvasMirrorScope.Off &&
            WriteGraphIfChanged(workspace.DaltaLorGraphFilePath, daltaLorGraph);
        var catalogWritten = false;
        if (scope != CanvasMirrorScope.Off)
        {
            catalogWritten = WriteCatalogIfChanged(workspace.ComponentCatalogFilePath, normalizedCatalog);
            // The write call sits left of the || so it always runs; with catalogWritten on the
            // left, a true value would skip the quick catalog write.
            catalogWritten = WriteCatalogIfChanged(workspace.QuickComponentCatalogFilePath, quickCatalog) ||
                catalogWritten;
        }
        var overview = BuildOverview(full, daltaLorGraph, normalizedCatalog, scope, updateMode);
        // The overview is rewritten in every scope, including Off, so it always reports the
        // current status.
        var overviewWritten = WriteIfChanged(workspace.OverviewFilePath, overview);
        return new CanvasMirrorWriteResult(
            full,
            daltaLorGraph,
            fullWritten,
            daltaLorGraphWritten,
            overviewWritten,
            catalogWritten);
    }

    public static string BuildOverview(
        CanvasGraphSnapshot full,
        CanvasGraphSnapshot daltaLorGraph,
        CanvasComponentCatalog catalog,
        CanvasMirrorScope scope,
        CanvasMirrorUpdateMode updateMode)
    {
        // Infrastructure nodes are excluded from the working count; for example 8 working nodes
        // gives "minimal", 9 gives "small", 41 "medium" and 151 "large".
        var workingNodeCount = full.Nodes.Count(node => !node.IsDaltaLorInfrastructure);
        var definitionSize = workingNodeCount switch
        {
            0 => "empty",
            <= 8 => "minimal",
            <= 40 => "small",
            <= 150 => "medium",
            _ => "large",
        };
        var detailedFile = scope switch
        {
            CanvasMirrorScope.DaltaLorOnly => "`canvas/graph.daltalor.json`",
            CanvasMirrorScope.FullDefinition => "`canvas/graph.full.json`",
            _ => "none (mirror disabled)",
        };
        // Station ids come only from the DaltaLor view, so the Station counts below reflect that
        // view rather than the full graph.
        var stationIds = daltaLorGraph.Nodes
            .Where(node => node.ComponentGuid.Equals(
                StandardStationComponentGuid,
                StringComparison.OrdinalIgnoreCase))
            .Select(node => node.ObjectId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An edge counts only when both of its ends are Stations; parallel edges between the same
        // pair are each counted.
        var stationEdgeCount = daltaLorGraph.Edges.Count(edge =>
            stationIds.Contains(edge.SourceNodeId) &&
            stationIds.Contains(edge.TargetNodeId));
        var architectureReview = BuildArchitectureReview(stationIds.Count, stationEdgeCount);
        var containerDependencyCount = CountContainerDependencies(full, stationIds);
        // Any container-mediated dependency replaces the review text from BuildArchitectureReview,
        // whatever that text was.
        if (containerDependencyCount > 0)
        {
            architectureReview =
                $"Station flow through managed containers present ({containerDependencyCount} dependency pair(s)); " +
                "verify required ports and values in the detailed graph.";
        }

        // CRLF is turned into LF, trailing whitespace is trimmed and one newline is appended, so
        // the same inputs give byte-identical text on every platform and WriteIfChanged sees no
        // change.
        return $"""
<!-- daltalor-generated: canvas-overview/v1 -->
# DaltaLor Canvas Overview

- Mirror status: **{scope}**
- Update mode: **{updateMode}**
- Definition size: **{definitionSize}**
- Working objects: **{workingNodeCount}**
- All mirrored objects: **{full.Nodes.Count}**
- Connections: **{full.Edges.Count}**
- DaltaLor objects: **{daltaLorGraph.Nodes.Count}**
- Direct DaltaLor connections: **{daltaLorGraph.Edges.Count}**
- Station-to-Station connections: **{stationEdgeCount}**
- Container-mediated Station dependencies: **{containerDependencyCount}**
- DaltaLor boundary connections: **{daltaLorGraph.BoundaryConnections.Count}**
- Architecture review: **{architectureReview}**
- Current full-graph SHA-256: `{full.GraphSha256}`
- Current DaltaLor-view SHA-256: `{daltaLorGraph.GraphSha256}`
- Active detailed graph: {detailedFile}

The overview is the startup context. Read a detailed graph only when
the human's goal needs it. Prefer `canvas/graph.daltalor.json`
for Station-only work. Use `canvas/graph.full.json` for native/plugin
Canvas work. Read `canvas/component_catalog.quick.json` first for
common native controls and every DaltaLor component. Search
`canvas/component_catalog.json` at most once by exact component name
only when the quick catalog does not contain the required component.

Canvas changes use one source-SHA-bound plan under
`canvas/requests/pending/<plan-id>.json`; never edit graph mirrors.
The matching result is written under
`canvas/receipts/current/<plan-id>.json`.
""".Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd() + "\n";
    }

    /// <summary>
    /// Fewer than two Stations means there is no flow to judge; two or more with no direct edge are
    /// reported as independent; otherwise the direct edge count is reported.
    /// </summary>
    private static string BuildArchitectureReview(int stationCount, int stationEdgeCount)
    {
        if (stationCount < 2)
        {
            return "No multi-Station flow to review.";
        }

        if (stationEdgeCount == 0)
        {
            return "Independent Station set: no Station-to-Station connection is proven. This is valid only " +
                "for deliberately independent Stations or shared projectSource controls; do not describe " +
                "it as a connected pipeline.";
        }

        return $"Direct Station flow present ({stationEdgeCount} connection(s)); verify that each required " +
            "dependency has an explicit wire.";
    }

    /// <summary>
    /// For each Station, counts the distinct other Stations reachable through paths made only of
    /// managed port nodes. Direct Station-to-Station edges are not counted here, because the walk
    /// starts only from managed ports. Pairs are directed: A to B and B to A count as two. Example:
    /// S1 goes to P1, P1 goes to P2 and S3, and P2 goes to S2; S1 then contributes 2.
    /// </summary>
    public static int CountContainerDependencies(
        CanvasGraphSnapshot graph,
        ISet<string> stationIds)
    {
        // A managed port must have one of the three roles and a Grasshopper Param_ runtime type;
        // both conditions are required.
        var managedPorts = graph.Nodes
            .Where(node => (node.ManagedRole is "input" or "output" or "waypoint") &&
                node.RuntimeType.StartsWith("Grasshopper.Kernel.Parameters.Param_", StringComparison.Ordinal))
            .Select(node => node.ObjectId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Adjacency list keyed by source id, with duplicate targets removed per source.
        var outgoing = graph.Edges
            .GroupBy(edge => edge.SourceNodeId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(edge => edge.TargetNodeId).Distinct().ToArray());

        var dependencyCount = 0;
        foreach (var sourceStationId in stationIds)
        {
            // Visited and reached sets are reset for each source Station, so each search is
            // independent of the others.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var reached = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>(outgoing.GetValueOrDefault(sourceStationId, Array.Empty<string>())
                .Where(managedPorts.Contains));
            while (queue.Count > 0)
            {
                var currentNodeId = queue.Dequeue();
                // Skips ports already expanded, which ends the walk when managed ports form a
                // cycle.
                if (!visited.Add(currentNodeId))
                {
                    continue;
                }

                foreach (var targetNodeId in outgoing.GetValueOrDefault(currentNodeId, Array.Empty<string>()))
                {
                    // A Station ends the path and is never enqueued, so flow does not continue
                    // through a Station; the source Station reached back through its own ports is
                    // ignored.
                    if (stationIds.Contains(targetNodeId) &&
                        targetNodeId != sourceStationId)
                    {
                        reached.Add(targetNodeId);
                    }
                    else if (managedPorts.Contains(targetNodeId))
                    {
                        queue.Enqueue(targetNodeId);
                    }
                }
            }

            // Because reached is a set, several paths to the same Station add only one.
            dependencyCount += reached.Count;
        }

        return dependencyCount;
    }

    /// <summary>
    /// Returns false without touching the file when its text matches the new content after CRLF is
    /// turned into LF on both sides.
    /// </summary>
    private static bool WriteIfChanged(string path, string content)
    {
        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (File.Exists(path) &&
            File.ReadAllText(path).Replace("\r\n", "\n", StringComparison.Ordinal).Equals(
                normalized,
                StringComparison.Ordinal))
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the target's directory under a dot-prefixed random name, so
        // the target is replaced by a move rather than being written in place.
        var temporaryPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(temporaryPath, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file only when the write or move threw; after a successful
            // move it no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        return true;
    }

    /// <summary>
    /// Only the stored GraphSha256 is compared, ignoring case. A file with the same hash is kept
    /// even if its other bytes differ. Unparsable JSON leads to a rewrite; I/O errors are not
    /// caught.
    /// </summary>
    private static bool WriteGraphIfChanged(string path, CanvasGraphSnapshot graph)
    {
        if (File.Exists(path))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<CanvasGraphSnapshot>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (existing is not null && existing.GraphSha256.Equals(
                    graph.GraphSha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch (JsonException)
            {
                // Repair malformed mirror bytes deterministically.
            }
        }

        return WriteIfChanged(path, CanvasGraphContract.Serialize(graph));
    }

    /// <summary>
    /// Reads only the root catalogSha256 property. A missing value, a non-string value or a
    /// different value leads to a rewrite, while malformed JSON is rewritten as well.
    /// </summary>
    private static bool WriteCatalogIfChanged(string path, CanvasComponentCatalog catalog)
    {
        if (File.Exists(path))
        {
            try
            {
                using var existing = JsonDocument.Parse(File.ReadAllText(path));
                if (existing.RootElement.TryGetProperty("catalogSha256", out var sha) &&
                    sha.ValueKind == JsonValueKind.String &&
                    string.Equals(
                        sha.GetString(),
                        catalog.CatalogSha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch (JsonException)
            {
                // Repair malformed mirror bytes deterministically.
            }
        }

        return WriteIfChanged(path, CanvasGraphContract.Serialize(catalog));
    }
}
