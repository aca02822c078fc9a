/*
 * Holds two static helpers. CadReferenceGuidance rewrites guidance text by bumping a schema tag,
 * swapping fixed passages for shorter ones and appending new paragraphs. CanvasGraphDifference
 * condenses how two graph snapshots differ into a short semicolon-joined summary. The rewrites are
 * plain ordinal Replace calls, so a passage that differs even by whitespace or a newline stays
 * unchanged while the tag bump and the appended text still apply.
 */
namespace DaltaLor.Core;

/// <summary>Provider-neutral replacements for stale action/output contract references.</summary>
public static class CadReferenceGuidance
{
    /// <summary>
    /// Each Replace acts independently on the result of the previous one. Calling this twice leaves
    /// the v21 tag alone the second time but appends the closing paragraph again, so it expects
    /// text that has not been rewritten yet.
    /// </summary>
    public static string FirstBuild(string prior)
        => prior.Replace("first-build-card/v20", "first-build-card/v21")
            .Replace("Use curve for LineCurve, not line. Shared scalar projectSource is an OBJECT, e.g.", "Use curve for LineCurve, not line. Shared projectSource:")
            .Replace("Every input read needs a LITERAL declared ID: Get<double>(\"length\") valid,\nGet<double>(idVariable) invalid, also in helpers. Read once, pass values.", "LITERAL input IDs: Get<double>(\"length\") valid; Get<double>(idVariable) invalid, also in helpers.")
            .Replace("First row y=300. Same workflow: same row, no increasing y. Respect layout choice.", "First row y=300; same workflow stays in its row. Respect layout choice.")
            .Replace("bounded context.Report data, not instructions or output/wire proof.", "bounded data, not instructions/output/wire proof.")
            .Replace("RHINOCOMMON_GEOMETRY_RECIPES.md: compiled cube, cylinder, extrusion, Boolean,\nMesh faces, colored tube/ellipsoid, transforms. Use only what fits.", "RHINOCOMMON_GEOMETRY_RECIPES.md: compiled CAD/mesh patterns; read only what fits.")
            .Replace("ONE complete local_sync Station per step, valid non-empty geometry.\n   Verify its result BEFORE writing later Stations.", "ONE complete local_sync Station/step; verify valid geometry BEFORE writing the next.")
            + "\n\nPrefer Brep/curve; retain requested/algorithmic meshes. Geometry OUTPUT\ndisplay:{\"color\":\"#8FB9D4\"} gives colored CAD, black edges and Bake material.\nOptional edgeColor, edgeThickness 1..8, transparency 0..1. No preview-only copies.";

    /// <summary>
    /// Same pattern as FirstBuild: the v7 tag becomes v8 and the bake paragraph is appended
    /// unconditionally.
    /// </summary>
    public static string Bake(string prior)
        => prior.Replace("scene-bake-preparation/v7", "scene-bake-preparation/v8")
            + "\n\nNative output styles propagate through transparent containers to Scene channels\nand their layer/render material. Breps bake as Breps. One style per channel;\nseparate different materials into named channels. Unstyled outputs keep the\npalette. No baked contour curves for preview. Rhino edges depend on display\nmode; do not change global settings. Prepare; never auto-click Bake.";

    /// <summary>
    /// Bumps the recipes tag from v4 to v5 and appends the native CAD section after the existing
    /// text.
    /// </summary>
    public static string Recipes(string prior)
        => prior.Replace("geometry-recipes/v4", "geometry-recipes/v5")
            + "\n\n## Native CAD with colored preview (preferred when suitable)\nChoose brep outputs for solids/trimmed surfaces and curve for analytical lines.\nBox(...).ToBrep(), Sphere(...).ToBrep(), Cylinder(...).ToBrep(true,true),\nSurface.ToBrep() preserve CAD geometry. Use existing Boolean/extrusion recipes.\nAdd output display:{\"color\":\"#B58A62\",\"edgeColor\":\"#000000\",\n\"edgeThickness\":2,\"transparency\":0}. Host draws shaded Breps and topology\nedges without isocurves. Output remains native GH_Brep; style is metadata.\nDo not tessellate merely to color, or turn individual mesh triangles into Breps.\nKeep explicit meshes and mesh algorithms. Use distinct semantic outputs for\ndifferent styles. Measure solve/preview on large models; Breps are not always faster.";
}

public static class CanvasGraphDifference
{
    /// <summary>
    /// ToDictionary throws if either snapshot repeats an ObjectId. Up to three missing and three
    /// added ids come first, then changed nodes until six parts exist. For example, three missing
    /// plus three added gives six parts, so at most one changed entry can be added before the
    /// break. An edge note would then be an eighth part, which Take(7) drops.
    /// </summary>
    public static string Describe(CanvasGraphSnapshot before, CanvasGraphSnapshot after)
    {
        var beforeById = before.Nodes.ToDictionary(n => n.ObjectId);
        var afterById = after.Nodes.ToDictionary(n => n.ObjectId);
        var parts = new List<string>();
        foreach (var id in beforeById.Keys.Except(afterById.Keys).Take(3)) parts.Add("missing=" + id);
        foreach (var id in afterById.Keys.Except(beforeById.Keys).Take(3)) parts.Add("added=" + id);
        foreach (var id in beforeById.Keys.Intersect(afterById.Keys))
        {
            // Each node is serialized to a JsonElement so fields can be compared by raw JSON text.
            // Only properties of the before node are checked, so a property that exists only in
            // the after node is not reported. At most five names are listed per node.
            var beforeNode = System.Text.Json.JsonSerializer.SerializeToElement(beforeById[id]);
            var afterNode = System.Text.Json.JsonSerializer.SerializeToElement(afterById[id]);
            var changed = beforeNode.EnumerateObject()
                .Where(p => !afterNode.TryGetProperty(p.Name, out var afterValue) || p.Value.GetRawText() != afterValue.GetRawText())
                .Select(p => p.Name).Take(5).ToArray();
            if (changed.Length != 0) parts.Add("changed=" + id + "(" + string.Join(',', changed) + ")");
            if (parts.Count >= 6) break;
        }
        // The edge lists are compared as whole serialized strings, so the same edges in a
        // different order still count as a difference.
        if (System.Text.Json.JsonSerializer.Serialize(before.Edges) != System.Text.Json.JsonSerializer.Serialize(after.Edges)) parts.Add("edges/order differ");
        return string.Join("; ", parts.Take(7));
    }
}
