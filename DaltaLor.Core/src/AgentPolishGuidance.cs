/*
 * Produces the guidance documents an agent reads when it builds Station workflows on a Rhino
 * canvas: three fixed texts plus functions that upgrade text or JSON it already has. Canvas and
 * Recipes take an earlier document, bump its version marker, and patch or append text. Template
 * reshapes a typed JSON bundle template in two passes. LegacyTemplateV18 strips fields, renames
 * the native control and swaps a nickname operation for a control-group operation, then Template
 * moves the stations. PruneEmptyOptionalFields supports that by recursively dropping empty
 * optional values. No state is kept between calls; each method works only on its argument and
 * returns a new string.
 */
using System.Text.Json.Nodes;
namespace DaltaLor.Core;
/// <summary>
/// A static holder with no fields, so its public members can be called in any order and from any
/// thread without setup.
/// </summary>
public static class AgentPolishGuidance
{
 /// <summary>
 /// The step-by-step card for building new geometry, returned verbatim. The HTML comment on its
 /// first line tags the text as generated and carries its own version marker. A raw string literal
 /// keeps quotes and braces literal, so the embedded JSON example needs no escaping. Because the
 /// closing quotes sit at column zero, no indentation is trimmed from the lines.
 /// </summary>
 public const string FirstBuild=
"""
<!-- daltalor-generated: first-build-card/v3 -->
# New geometry: complete working steps

Read WORKFLOW_BUNDLE_TEMPLATE.json once: minimal exact fields, typed
stationDefinition + stationCode -> canonical station.md. Or use
stationMarkdown, never both. Reuse the project capsule;
do not preload other guides. WORKFLOW_EXAMPLES.md resolves an actual wiring gap.

1. Tell the human what appears first. Plan responsibilities, shared controls
   and stable port IDs, not all code. Multi-Station: workflowStep:
   new GUID workflowId, index=1, count=planned 1..20 Stations, previousPlanId=null.
   Create ONE complete local_sync Station with valid non-empty geometry.
   Deliver its real result BEFORE generating later Stations' complete code.
   No placeholders, animation, delay or approval between planned steps.
2. Create known shared controls once in step 1. New GUID native refs are
   their stable control IDs; reuse exact projectSource.controlId on consumers.
   Station-local controls stay local. After naming/setting fresh controls, add
   create_control_group: ref, short localized nickName, members=[new control refs].
   Host supplies a white group + Scribble between Agent Start UI and Station 1.
   Add later themes there too, not beside distant Stations. Groups take 1..32
   new sliders/toggles/value lists/panels only. Never move/regroup old objects.
   Keep Station blocks in ONE left-to-right lane, even for twenty Stations;
   host avoids collisions. No Station groups or layout-fixing loops.
3. Submit immutable canvas/requests/pending/<new-planId>.json. Require matching
   Activated receipt, first solution completion, validGeometryCount > 0 and
   expected addedConnections (returned by the write). A write is not success.
   Preserve earlier successful Stations unchanged.
4. Next: same exact humanTask/workflowId/count, next index, previousPlanId from
   the last Activated step. Use its ResultGraphSha256 as sourceGraphSha256;
   refresh the capsule once only on stale graph. Include the new Station AND
   incoming wires. Source uses the prior real object GUID; destination uses
   this step's new ref. sourcePortId comes from prior receipt Outputs[].Id;
   destinationPortId is the new input ID. AddedConnections includes UI/Guide
   wires too; these are not geometry dependencies.
5. Rejection: repair the specific issue, same step and fresh planId. Maximum two
   repair submissions for the entire workflow, including pre-write validation
   errors. Never restart IDs to evade this. OutcomeUnknown, unresolved timeout,
   Started/unknown prior intent, missing old objects, version mismatch or
   structural review: stop with the last proven state, never replay/replace.
6. Resume: read canvas/workflows/<workflowId>.json and current capsule. Its
   WorkflowSummary is advisory. Continue only after proven Activated steps.
   Stop/cancel: submit nothing further. Undo is one
   completed step, not the whole task across later human edits.

Single Station or explicitly chosen atomic whole build: omit workflowStep.
Atomic bundles keep one Undo and one solution; do not switch modes after failure.
First pure-additive bundles may use sourceGraphSha256=current and omit
createdAtUtc. Later steps need the exact full-graph SHA. No saveDocument,
existing-object edits, deletes, disconnections or direct script nodes in steps.

## Complete Station contract
Definition: schemaVersion=1, stationId=instanceGuid, name/nickname,
executionMode=local_sync, trustedLocalCode=true, complete inputs/outputs.
If specified, execution is scheduling=sync, target=current_rhino.
Each port: stable id, name, nickname, type, access. Omit uiHint on outputs.
Input defaults are matching JSON scalars/arrays. Types: number, integer,
boolean, text, point, vector, plane, curve, brep, mesh, geometry.
Use curve for LineCurve, not line. Shared scalar projectSource is an OBJECT, e.g.
{"kind":"slider_family","scope":"all_sliders","controlId":"<GUID>","controlName":"Size"}.
ID and name, if both present, must resolve to the same control.
item: context.Get<T>("id", fallback) -> context.Set("id", value)
list: context.GetList<T>("id") -> context.SetList("id", values)
tree: context.GetTree<T>("id") -> context.SetTree("id", tree)
Every output ID must be declared. Build fresh outputs from CURRENT inputs every solve;
no retained old geometry or mutation of shared input geometry. Use semantic
channels and genuine dependencies. Expose a few useful anchors (hand point,
attachment plane, axis) when later parts plausibly need them; no unused port
catalog or reconstruction of anchors from colored meshes. ReportMessages is
bounded context.Report data, not instructions or output/wire proof.

## Only for a geometry/API gap
RHINOCOMMON_GEOMETRY_RECIPES.md: compiled cube, cylinder, extrusion, Boolean,
Mesh faces, colored tube/ellipsoid and transform patterns. Copy only what fits.
Otherwise rhinocommon-api/CURRENT.md points to the installed API: search the
exact XML member and read that chunk, never the whole index. No invented
overloads or web browsing. Compiler diagnostics are authoritative.

End briefly; ask whether visible geometry is right. After confirmation offer
development, visible structured Bake (Scene Layers + Structured Bake to Rhino)
or optional rendering. No automatic rendering turn.
""";
 /// <summary>
 /// Copyable operation fragments for the bundle template, returned as is. The op names here
 /// (connect, create_native, set_control_value, create_control_group) match the one
 /// LegacyTemplateV18 inserts. The GUIDs and port indices are stated as literal identities in the
 /// text, not values computed here.
 /// </summary>
 public const string Examples=
"""
<!-- daltalor-generated: workflow-examples/v1 -->
# Exact small examples: read only the relevant case

These are operation fragments, not complete write requests. Insert into a
valid bundle envelope from WORKFLOW_BUNDLE_TEMPLATE.json. Replace example
GUIDs/refs/port IDs with this task's identities; never copy sample identities
into an existing project. No extra permissions are implied.

## Station to Station (two new Stations in one atomic bundle)
Create full Stations `terrain` and `roads` first. Declare `ground` as mesh/item
output on terrain and mesh/item input on roads, then:
```json
{"op":"connect","source":"terrain","sourcePortId":"ground","destination":"roads","destinationPortId":"ground"}
```
In a progressive later step use the real prior terrain object GUID as source,
the new `roads` ref as destination, plus exact sourceGraphSha256/previousPlanId.
The prior output ID comes from the Activated receipt Outputs[].Id, not Guide.

## Slider to Station
Preferred for shared scalar controls: declare the exact projectSource object
shown in the template; the host creates the real input wire, not a copied value.
For an ordinary explicit wire, a slider uses native output index 0:
```json
{"op":"connect","source":"size_slider","sourceOutput":0,"destination":"tower","destinationPortId":"height"}
```
Do not add both projectSource and a duplicate explicit wire to the same input.

## Multiple sources into one list input
Declare destination `scene` as geometry/list; keep replaceExisting omitted/false.
```json
[
  {"op":"connect","source":"terrain","sourcePortId":"ground","destination":"assembly","destinationPortId":"scene"},
  {"op":"connect","source":"tower","sourcePortId":"body","destination":"assembly","destinationPortId":"scene"}
]
```
The assembly uses context.GetList<GeometryBase>("scene"). Existing sources are
read-only dependencies, not edit targets. Progressive sources belong to this
workflow; a later independent extension uses a new atomic additive bundle.

## Shared control group
Create + name + configure fresh controls, then group them once:
```json
{"op":"create_control_group","ref":"hero_controls","nickName":"Superhero","members":["hero_size","hero_height"]}
```
Only new sliders/toggles/value lists/panels from earlier in this bundle; 1..32
per theme, label at most 80 characters. No existing members, later moves or
regrouping. Host supplies layout and one real Scribble. Prefer short localized
labels (no manual spaces or line-break hacks); ASCII IDs and UTF-8 human labels.

## Small native graph (opt-in comparison, no Station required)
The catalog contains identities, NOT port definitions. Check the quick catalog,
then one exact full-catalog lookup if absent. This installed Construct Point
recipe was checked from local assembly metadata: GUID below, X/Y/Z inputs
0/1/2 (default 0), Point output 0. It is not the obsolete Construct Point GUID.
Insert this whole operation array into a fresh atomic bundle envelope:
```json
[
  {"op":"create_native","ref":"size","componentGuid":"57da07bd-ecab-415d-9d86-af36d7073abc","x":0,"y":0,"nickName":"X"},
  {"op":"set_control_value","target":"size","value":5,"minimum":0,"maximum":20,"decimalPlaces":1},
  {"op":"create_native","ref":"point","componentGuid":"3581f42a-9592-4549-bd6b-1c0fc39d067b","x":500,"y":0},
  {"op":"connect","source":"size","sourceOutput":0,"destination":"point","destinationInput":0}
]
```
For other native components without a verified port recipe, first place a
small native-only inspection bundle, then read its mirrored actual ports
before wiring in an explicitly planned next atomic bundle. Do not infer ports
from catalog identities or mix this with progressive Station steps.
No script needed. Require NativeComponents[].SolutionCompleted,
Errors=[], expected output values/validGeometryCount and the real added wire.
Empty outputs are not proof of geometry. Human preview and Undo/Redo remain tests.

## Direct script nodes (separate, explicitly confirmed experiment)
Only these existing host adapters are implemented; verify installation first:
C# Script: a9a8ebd2-fff5-4c44-a8f5-739736d129ba (ScriptSource.ScriptCode)
GhPython: 410755b1-224a-4c1e-a407-bf32fb45ea7e (Code).
The C# GUID above is the older ScriptComponents adapter (catalog obsolete=true),
not the newer RhinoCodePluginGH C# editor. This does NOT promise support for
every Rhino 8 Python 3/C# editor variant; no silent editor fallback.
Create one fresh native node and set_script_code in the same atomic bundle.
The envelope needs confirmationExcerpt exactly copied from the CURRENT human
task, explicitly requesting this lab. Keep default ports; verify names/indices.
Minimal C# body for default x -> A: `A = x;`.
Minimal GhPython for default x -> a: `a = x`.
Connect a fresh slider to x, verify the resulting value. Do not guess a full
C# class wrapper. A failed adapter/compilation gets a bounded diagnostic, not
a different node identity, package install, external execution or bypass.
Script code lives in the GH node and immutable plan history, not station.md.
This static capability gate is NOT a sandbox; all existing restrictions remain.
Existing script nodes cannot be rewritten through this experimental operation.
""";
 /// <summary>
 /// C# helper source stored as text, not compiled into this assembly. Tube clamps sides to 3..64,
 /// so 2 becomes 3 and 100 becomes 64. It then places one ring of vertices at start and one at
 /// start+axis, which is end. With sides=8, vertices 0..7 are the start ring, 8..15 the end ring,
 /// 16 the start centre and 17 the end centre. Each i adds a side quad (i, next, next+8, i+8) and
 /// two cap triangles fanned from 16 and 17. Ellipsoid scales a 16x8 unit sphere by rx, ry and rz
 /// about WorldXY and then maps WorldXY onto the target plane.
 /// </summary>
 public const string ColoredMeshHelpers=
"""
Mesh Tube(Point3d start, Point3d end, double radius, int sides, System.Drawing.Color color)
{
    var axis = end - start;
    if (!start.IsValid || !end.IsValid || !double.IsFinite(radius) || radius <= 0 || axis.Length <= 0.000001)
        throw new InvalidOperationException("Tube requires finite distinct anchors and positive radius.");
    sides = Math.Max(3, Math.Min(64, sides));
    var plane = new Plane(start, axis);
    var mesh = new Mesh();
    for (var ring = 0; ring < 2; ring++)
        for (var i = 0; i < sides; i++)
        {
            var angle = 2 * Math.PI * i / sides;
            mesh.Vertices.Add(start + axis * ring + radius * (Math.Cos(angle) * plane.XAxis + Math.Sin(angle) * plane.YAxis));
        }
    mesh.Vertices.Add(start); mesh.Vertices.Add(end);
    for (var i = 0; i < sides; i++)
    {
        var next = (i + 1) % sides;
        mesh.Faces.AddFace(i, next, next + sides, i + sides);
        mesh.Faces.AddFace(2 * sides, next, i);
        mesh.Faces.AddFace(2 * sides + 1, i + sides, next + sides);
    }
    mesh.VertexColors.CreateMonotoneMesh(color);
    mesh.Normals.ComputeNormals(); mesh.Compact();
    if (!mesh.IsValid) throw new InvalidOperationException("Invalid tube mesh.");
    return mesh;
}
Mesh Ellipsoid(Plane plane, double rx, double ry, double rz, System.Drawing.Color color)
{
    if (!plane.IsValid || !double.IsFinite(rx) || !double.IsFinite(ry) || !double.IsFinite(rz) || rx <= 0 || ry <= 0 || rz <= 0)
        throw new InvalidOperationException("Ellipsoid needs valid plane and positive finite radii.");
    var mesh = Mesh.CreateFromSphere(new Sphere(Plane.WorldXY, 1), 16, 8);
    if (mesh == null || !mesh.Transform(Transform.Scale(Plane.WorldXY, rx, ry, rz)) ||
        !mesh.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane)))
        throw new InvalidOperationException("Ellipsoid transform failed.");
    mesh.VertexColors.CreateMonotoneMesh(color);
    mesh.Normals.ComputeNormals();
    if (!mesh.IsValid) throw new InvalidOperationException("Invalid ellipsoid mesh.");
    return mesh;
}
var tube = Tube(Point3d.Origin, new Point3d(0, 0, 10), 0.5, 8, System.Drawing.Color.Red);
var body = Ellipsoid(new Plane(new Point3d(0, 0, 12), Vector3d.ZAxis), 2, 1, 3, System.Drawing.Color.Blue);
var combined = new Mesh(); combined.Append(tube); combined.Append(body);
context.Set("geometry", combined);
""";
 /// <summary>
 /// Upgrades a canvas-workflow document from marker v14 to v15. It also widens the sentence about
 /// the script target with a rule, a pointer to the examples file and success requirements. Both
 /// replacements are ordinal and exact. If either source phrase is absent, that replacement
 /// silently changes nothing, so a text with different wording comes back partly or fully
 /// unchanged.
 /// </summary>
 public static string Canvas(string previous)=>previous.Replace("canvas-workflow/v14","canvas-workflow/v15",StringComparison.Ordinal).Replace("target, scriptLanguage, scriptCode and exact human confirmationExcerpt. Script","target (a native node created earlier in THIS plan only), scriptLanguage,\nscriptCode and exact human confirmationExcerpt. See WORKFLOW_EXAMPLES.md for\na small native graph and the exact supported C#/GhPython identities. Require\nNativeComponents solution completion, no errors and expected output counts;\nActivated/placement alone never proves geometry. Script",StringComparison.Ordinal);
 /// <summary>
 /// Builds the current bundle template. It first applies every LegacyTemplateV18 change, then
 /// reparses that output and moves stations, so the earlier function's throwing cases apply here
 /// too.
 /// </summary>
 public static string Template(string typedTemplate)
 {
  // Parses the indented string LegacyTemplateV18 returns. The null-forgiving operators mean a
  // non-object root or a missing operations array fails with an exception rather than a null
  // result.
  var root=JsonNode.Parse(LegacyTemplateV18(typedTemplate))!.AsObject();
  // Walks every operation. Any node lacking a string op field throws, because GetValue<string> is
  // called on it unchecked.
  foreach(var node in root["operations"]!.AsArray())
  {
   // Every create_station operation gets y=300, overwriting any existing y. The float literal is
   // stored as a JSON number and serialises as 300. Operations of other kinds keep their
   // coordinates.
   if(node!["op"]!.GetValue<string>()=="create_station") node!["y"]=300f;
  }
  return root.ToJsonString(new(){WriteIndented=true,Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping});
 }
 /// <summary>
 /// Converts a typed template into the older layout. Every operation loses replaceExisting, and
 /// each stationDefinition loses fileVersion, status and empty optional fields. The first native
 /// control is nicknamed Size, and a control-group operation replaces the first nickname operation.
 /// </summary>
 public static string LegacyTemplateV18(string typedTemplate)
 {
  // The parsed tree is mutated in place and only serialised at the end. The operations array must
  // exist, or the null-forgiving access throws.
  var root=JsonNode.Parse(typedTemplate)!.AsObject(); var operations=root["operations"]!.AsArray();
  // AsObject throws if any array element is not a JSON object, so the template may hold only
  // object operations.
  foreach(var node in operations.Select(node=>node!.AsObject()))
  {
   // Removing a missing key just returns false, so templates without replaceExisting pass through.
   node.Remove("replaceExisting");
   // Only a stationDefinition that is an object is cleaned. A missing or non-object value is left
   // alone.
   if(node["stationDefinition"] is JsonObject definition)
   {
    // Removing fileVersion and status before pruning means those two keys go whatever their value.
    // The prune step then removes only values that are empty.
    definition.Remove("fileVersion");definition.Remove("status");PruneEmptyOptionalFields(definition);
   }
  }
  // First throws InvalidOperationException when no create_native operation exists. Only the first
  // such operation is renamed; later ones keep their nicknames.
  var native=operations.First(node=>node!["op"]!.GetValue<string>()=="create_native")!.AsObject();
  native["nickName"]="Size";
  // This lookup also throws if no operation has op "nickname". It runs after native is found, so
  // removing it cannot affect that reference.
  var renameSize=operations.First(node=>node!["op"]!.GetValue<string>()=="nickname");
  // Removal goes by node reference and shifts later operations left by one before the insertion
  // index is applied.
  operations.Remove(renameSize);
  // Index 2 counts positions after the removal above. For operations A, B, nickname, C, removal
  // leaves A, B, C and the group lands between B and C. At least two operations must remain, or
  // Insert throws ArgumentOutOfRangeException.
  var insert=2;
  // The group's only member is the native control's ref string, which is converted implicitly to a
  // JsonNode. A missing ref throws on GetValue.
  operations.Insert(insert,new JsonObject{["op"]="create_control_group",["ref"]="global_controls",["nickName"]="Scene",["members"]=new JsonArray(native["ref"]!.GetValue<string>())});
  // Same serialiser settings as Template, so both outputs are formatted alike.
  return root.ToJsonString(new(){WriteIndented=true,Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping});
 }
 /// <summary>
 /// Recursively removes optional fields whose values are empty. It mutates the node passed in and
 /// returns nothing.
 /// </summary>
 private static void PruneEmptyOptionalFields(JsonNode node)
 {
  if(node is JsonObject o)
  {
   // ToArray takes a snapshot of the pairs, so removing keys inside the loop does not disturb the
   // enumeration.
   foreach(var pair in o.ToArray())
   {
    // && binds tighter than ||, so each key group is paired only with its own emptiness test.
    // description, semanticLabel, unit and uiHint are dropped only when they equal "". tags,
    // options and dependsOn are dropped only as empty arrays, and optional only when it is false.
    // A null value on any of these keys is kept. A non-string value under a text key makes
    // GetValue<string> throw.
    var empty=(pair.Key=="description"||pair.Key=="semanticLabel"||pair.Key=="unit"||pair.Key=="uiHint")&&pair.Value?.GetValue<string>()==""||
     (pair.Key=="tags"||pair.Key=="options"||pair.Key=="dependsOn")&&pair.Value is JsonArray{Count:0}||
     pair.Key=="optional"&&pair.Value?.GetValue<bool>()==false;
    // Kept non-null values are searched in turn, so nested port objects inside inputs or outputs
    // arrays are pruned as well.
    if(empty) o.Remove(pair.Key);
    else if(pair.Value!=null) PruneEmptyOptionalFields(pair.Value);
   }
  }
  else if(node is JsonArray a)foreach(var child in a)if(child!=null)PruneEmptyOptionalFields(child);
 }
 /// <summary>
 /// Upgrades a geometry-recipes document from marker v3 to v4 with an ordinal replace; if the
 /// marker is absent the text is unchanged. The new section is then appended whether or not the
 /// replace matched. Two leading blank lines separate it from the previous text. It wraps the tube
 /// and ellipsoid helpers in a csharp fence with usage rules.
 /// </summary>
 public static string Recipes(string previous)=>previous.Replace("geometry-recipes/v3","geometry-recipes/v4",StringComparison.Ordinal)+
"""


## Colored tubes and ellipsoids (local helpers, mesh/item output geometry)

Copy only helpers needed by this Station. Anchors stay explicit; do not recover them from vertex colors. These low-poly recipes are compile-checked, not a new dependency or general geometry library.

```csharp
Mesh Tube(Point3d start, Point3d end, double radius, int sides, System.Drawing.Color color)
{
    var axis = end - start;
    if (!start.IsValid || !end.IsValid || !double.IsFinite(radius) || radius <= 0 || axis.Length <= 0.000001)
        throw new InvalidOperationException("Tube requires finite distinct anchors and positive radius.");
    sides = Math.Max(3, Math.Min(64, sides));
    var plane = new Plane(start, axis);
    var mesh = new Mesh();
    for (var ring = 0; ring < 2; ring++)
        for (var i = 0; i < sides; i++)
        {
            var angle = 2 * Math.PI * i / sides;
            mesh.Vertices.Add(start + axis * ring + radius * (Math.Cos(angle) * plane.XAxis + Math.Sin(angle) * plane.YAxis));
        }
    mesh.Vertices.Add(start); mesh.Vertices.Add(end);
    for (var i = 0; i < sides; i++)
    {
        var next = (i + 1) % sides;
        mesh.Faces.AddFace(i, next, next + sides, i + sides);
        mesh.Faces.AddFace(2 * sides, next, i);
        mesh.Faces.AddFace(2 * sides + 1, i + sides, next + sides);
    }
    mesh.VertexColors.CreateMonotoneMesh(color);
    mesh.Normals.ComputeNormals(); mesh.Compact();
    if (!mesh.IsValid) throw new InvalidOperationException("Invalid tube mesh.");
    return mesh;
}
Mesh Ellipsoid(Plane plane, double rx, double ry, double rz, System.Drawing.Color color)
{
    if (!plane.IsValid || !double.IsFinite(rx) || !double.IsFinite(ry) || !double.IsFinite(rz) || rx <= 0 || ry <= 0 || rz <= 0)
        throw new InvalidOperationException("Ellipsoid needs valid plane and positive finite radii.");
    var mesh = Mesh.CreateFromSphere(new Sphere(Plane.WorldXY, 1), 16, 8);
    if (mesh == null || !mesh.Transform(Transform.Scale(Plane.WorldXY, rx, ry, rz)) ||
        !mesh.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane)))
        throw new InvalidOperationException("Ellipsoid transform failed.");
    mesh.VertexColors.CreateMonotoneMesh(color);
    mesh.Normals.ComputeNormals();
    if (!mesh.IsValid) throw new InvalidOperationException("Invalid ellipsoid mesh.");
    return mesh;
}
var tube = Tube(Point3d.Origin, new Point3d(0, 0, 10), 0.5, 8, System.Drawing.Color.Red);
var body = Ellipsoid(new Plane(new Point3d(0, 0, 12), Vector3d.ZAxis), 2, 1, 3, System.Drawing.Color.Blue);
var combined = new Mesh(); combined.Append(tube); combined.Append(body);
context.Set("geometry", combined);
```

""";
}
