/*
 * Runs bake, scene-layer, viewport-capture and Rhino action components through Host scripts. Each
 * test then checks the script's "rhino" listings of layers, materials, objects and undo records,
 * together with the JSON receipts, requests and history files under the project folder. Every test
 * owns a fresh Host folder. Pressed builds a button press with a pump after each solve. Output is
 * often split on "> rhino", so each part holds what was printed after one listing began. Ok
 * requires the script to have run to its final "done".
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>Bake to Rhino, Scene Layers, Structured Bake, Save Rhino Viewport and Rhino Actions, from the host start.</summary>
public sealed class RhinoTests : IDisposable
{
    /// <summary>
    /// Used as the image content for textures, returned renders and imports. The tests compare
    /// copied result files with these bytes exactly.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 4, 0, 0, 0, 4];
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Unlike the Ollama tests' press, this one pumps after each solve and is filled in with
    /// Replace. That way any other braces in a script are left alone.
    /// </summary>
    private const string Press = """
        set "{0}" true
        solve
        pump
        set "{0}" false
        solve
        pump
        """;

    private static string Pressed(string name) => Press.Replace("{0}", name);

    /// <summary>
    /// Keeps the output lines that start with the prefix; used to count or pick "object " and
    /// "material " lines in a listing.
    /// </summary>
    private static List<string> Lines(string output, string prefix) => output.Split('\n').Where(l => l.StartsWith(prefix)).ToList();

    /// <summary>
    /// Trailing whitespace is trimmed first, so the last printed line must be exactly done.
    /// </summary>
    private static void Ok(string output) => Assert.EndsWith("done", output.TrimEnd());

    private string Project(string relative) => Path.Combine(_host.Project, relative);

    [Fact]
    public void BakeToRhinoBakesLayerMaterialTextureAndReceiptAsOneUndoRecord()
    {
        Directory.CreateDirectory(Project("rendering/textures"));
        File.WriteAllBytes(Project("rendering/textures/wood.png"), Png);
        // With a single $, a literal {doc} must be written as {"{doc}"} so it survives
        // interpolation and Host.Run can replace it.
        var output = _host.Run($"""
            new {"{doc}"}
            save
            place Point as pt
            set pt 1,2,3
            place Bake to Rhino as b
            pump
            wire pt b.Geometry
            set "Layer Path" "Site::Trees!"
            set "Material Name" "Oak/Wood"
            set "Material Color" 3a7f20
            set "Texture Image" wood.png
            set "Texture Prompt" "weathered oak planks"
            {Pressed("Bake Now")}
            print b
            rhino
            """);
        Ok(output);
        // The layer path "Site::Trees!" ends up under the DaltaLor root without the '!', and
        // 3a7f20 is shown upper-case with a leading #.
        Assert.Contains("layer DaltaLor::Site::Trees color #3A7F20 material 0", output);
        // The material name "Oak/Wood" is listed as "Oak Wood".
        var material = Assert.Single(Lines(output, "material 0 Oak Wood color #3A7F20 texture "));
        // The text after " texture " is the path of the texture used by the material.
        var staged = material.Split(" texture ")[1].Trim();
        // The texture is staged as a copy in bake_textures, while the receipt still records the
        // original under rendering/textures.
        Assert.Equal(Project("rendering/bake_textures"), Path.GetDirectoryName(staged));
        var baked = Assert.Single(Lines(output, "object "));
        Assert.Contains("Point on DaltaLor::Site::Trees at 1,2,3 'DaltaLor Oak Wood'", baked);
        Assert.Contains("undo records: DaltaLor Bake to Rhino;", output);
        using var receipt = JsonDocument.Parse(_host.ReadProjectFile("bake/latest.json"));
        var root = receipt.RootElement;
        Assert.Equal("DaltaLor::Site::Trees", root.GetProperty("layerPath").GetString());
        // The second word of the object line is its id, and it must be the receipt's first object
        // id.
        Assert.Equal(baked.Split(' ')[1], root.GetProperty("objectIds")[0].GetString());
        Assert.Equal(staged, root.GetProperty("texturePath").GetString());
        Assert.Equal(Project("rendering/textures/wood.png"), root.GetProperty("textureSourcePath").GetString());
        Assert.Single(Directory.GetFiles(Project("bake/receipts")));
        // The texture prompt is written to a request file named after the material, with the slash
        // turned into an underscore: Oak_Wood.md.
        Assert.Contains("weathered oak planks", _host.ReadProjectFile("rendering/texture_requests/Oak_Wood.md"));
    }

    [Fact]
    public void BakeReplacesOnlyItsOwnEarlierObjectsAndOnlyWhenAsked()
    {
        // a bakes twice. b is wired to a Panel layer "Other" and a Boolean Toggle held true, then
        // baked by setting the toggle and solving.
        var output = _host.Run($"""
            new {"{doc}"}
            save
            place Point as pt
            set pt 0,0,0
            place Bake to Rhino as a
            pump
            wire pt a.Geometry
            {Pressed("Bake Now")}
            {Pressed("Bake Now")}
            place Bake to Rhino as b at 0 900
            place Panel as layer
            set layer Other
            place Boolean Toggle as now
            wire layer "b.Layer Path"
            wire now "b.Bake Now"
            wire pt b.Geometry
            pump
            set now true
            solve
            rhino
            set "Replace Previous" false
            {Pressed("Bake Now")}
            rhino
            """);
        Ok(output);
        // rhino[1] follows the first listing and rhino[2] follows the second.
        var rhino = output.Split("> rhino");
        // Two bakes by a with replace: one object of a; b's bake beside it survives.
        Assert.Equal(2, Lines(rhino[1], "object ").Count);
        Assert.Single(Lines(rhino[1], "object "), l => l.Contains("on DaltaLor::Landscape "));
        Assert.Contains("undo records: DaltaLor Bake to Rhino | DaltaLor Bake to Rhino | DaltaLor Bake to Rhino;", rhino[1]);
        // Replace Previous off: a's next bake adds beside its earlier object.
        Assert.Equal(2, Lines(rhino[2], "object ").Count(l => l.Contains("on DaltaLor::Landscape ")));
    }

    [Fact]
    public void BakeRefusesUnsavedDocumentsBadColoursAndForeignLayers()
    {
        // "new" without a path leaves the document unsaved, so the first press must be refused. It
        // is then saved under the test's document path.
        var output = _host.Run($"""
            new
            place Point as pt
            set pt 0,0,0
            place Bake to Rhino as b
            pump
            wire pt b.Geometry
            {Pressed("Bake Now")}
            print b
            save {"{doc}"}
            set "Material Color" "#12345"
            {Pressed("Bake Now")}
            print b
            set "Material Color" "#123456"
            set "Layer Path" "Site::Glass"
            {Pressed("Bake Now")}
            set "Layer Path" "Site"
            {Pressed("Bake Now")}
            print b
            rhino
            """);
        Ok(output);
        Assert.Contains("Save the Grasshopper document before baking.", output);
        // "#12345" has five hex digits, so it is rejected before any undo record opens.
        Assert.Contains("Error: Bake configuration rejected: A bake material colour must be #RRGGBB.", output);
        // DaltaLor::Site was made as a parent of Site::Glass, not by a bake: it is not reused, and nothing changes.
        Assert.Contains("Bake rejected: Layer 'DaltaLor::Site' already exists but is not owned by DaltaLor.", output);
        var rhino = output.Split("> rhino")[1];
        // The single object is the one from the Site::Glass bake.
        Assert.Single(Lines(rhino, "object "));
        // The rejected configuration opened no undo record; the refused layer's record stayed empty.
        Assert.Contains("undo records: DaltaLor Bake to Rhino | DaltaLor Bake to Rhino;", rhino);
    }

    [Fact]
    public void SceneLayersAndStructuredBakeMakeSublayersMaterialsOffsetsAndAVariantLabel()
    {
        // The first input is renamed to Glass, and Timber and Junk are added. Junk is then
        // removed, leaving two channels wired to the two points.
        var output = _host.Run($"""
            new {"{doc}"}
            save
            place Point as a
            set a 0,0,0
            place Point as c
            set c 10,5,0
            place Scene Layers as sl
            input rename sl.0 Glass
            input add sl Timber
            input add sl Junk
            input remove sl.Junk
            wire a sl.Glass
            wire c sl.Timber
            place Structured Bake as sb
            pump
            wire sl.Scene sb.Scene
            set "Variant Name" "Option A"
            set "Label Variant" true
            set "Offset X" 100
            {Pressed("Bake Now")}
            print sl
            print sb
            set "Variant Name" ""
            set "Label Variant" false
            {Pressed("Bake Now")}
            {Pressed("Bake Now")}
            rhino
            menu sb Kabelmarkierung aufheben
            """);
        Ok(output);
        Assert.Contains("Scene Layers inputs: Glass, Timber\n", output);
        Assert.Contains("Scene Layers (Scene Layers) message: 2 scene layers", output);
        // The document name Test, from Test.gh, comes after the DaltaLor root, and the variant
        // name is inserted before each channel.
        Assert.Contains("{0} DaltaLor::Test::Option A::Glass | DaltaLor::Test::Option A::Timber", output);
        var rhino = output.Split("> rhino")[1];
        Assert.Contains("layer DaltaLor::Test::Option A::Timber color #B58A62 material 1", rhino);
        Assert.Contains("material 3 Test - Timber color #B58A62", rhino);
        var objects = Lines(rhino, "object ");
        // The variant keeps its three objects (two offset points and the label); the plain bake, made twice, replaced its own.
        Assert.Equal(5, objects.Count);
        // Offset X 100 moves c from 10,5,0 to 110,5,0.
        Assert.Contains(objects, l => l.Contains("Point on DaltaLor::Test::Option A::Timber at 110,5,0"));
        Assert.Contains(objects, l => l.Contains("TextEntity on DaltaLor::Test::Option A::Glass") && l.EndsWith("text Option A"));
        // After the variant name is cleared, the plain bake puts Glass directly under
        // DaltaLor::Test, and the offset of 100 still applies: 0,0,0 becomes 100,0,0.
        Assert.Contains(objects, l => l.Contains("Point on DaltaLor::Test::Glass at 100,0,0"));
        Assert.Contains("undo records: DaltaLor Agent Bake Scene | DaltaLor Agent Bake Scene | DaltaLor Agent Bake Scene;", rhino);
        Assert.Equal(6, Directory.GetFiles(Project("bake/receipts")).Length);
    }

    [Fact]
    public void StructuredBakeWaitsForIdleWhileRhinoIsInACommand()
    {
        // "rhino busy solve" solves while Rhino is in a command, so the bake can only be queued.
        var output = _host.Run("""
            new {doc}
            save
            place Point as a
            set a 0,0,0
            place Scene Layers as sl
            wire a sl.0
            place Structured Bake as sb
            pump
            wire sl.Scene sb.Scene
            set "Bake Now" true
            rhino busy solve
            set "Bake Now" false
            rhino busy solve
            print sb
            rhino
            pump
            print sb
            rhino
            """);
        Ok(output);
        // parts[0] comes before the first listing, parts[1] holds the first listing and the status
        // after the pump, and parts[2] holds the second listing.
        var parts = output.Split("> rhino\n");
        Assert.Contains("message: Bake pending", parts[0]);
        // The first listing has no object yet, though the status printed after the pump already
        // says Baked 1, so the bake ran during that pump.
        Assert.Empty(Lines(parts[1], "object "));
        Assert.Contains("message: Baked 1", parts[1]);
        Assert.Single(Lines(parts[2], "object "));
        Assert.Contains("undo records: DaltaLor Agent Bake Scene;", parts[2]);
    }

    [Fact]
    public void StructuredBakeRefusesChannelsThatCollapseToOneLayerAndSkipsEmptyInputs()
    {
        // Glass and glass? are both wired to a. The input Empty has nothing wired and is not
        // counted, which leaves 2 scene layers.
        var output = _host.Run($"""
            new {"{doc}"}
            save
            place Point as a
            set a 0,0,0
            place Scene Layers as sl
            input rename sl.0 Glass
            input add sl glass?
            input add sl Empty
            wire a sl.Glass
            wire a sl.glass?
            place Structured Bake as sb
            pump
            wire sl.Scene sb.Scene
            {Pressed("Bake Now")}
            print sl
            print sb
            rhino
            """);
        Assert.Contains("message: 2 scene layers", output);
        // Glass and glass? collapse to one layer name after normalization, so the whole bake is
        // refused.
        Assert.Contains("Error: Structured Bake rejected: Every Scene Layers input needs a unique semantic name after Rhino layer normalization.", output);
        // No object at all was baked from the refused scene.
        Assert.Empty(Lines(output.Split("> rhino")[1], "object "));
    }

    [Fact]
    public async Task SaveRhinoViewportCapturesAPngAndImportsAReturnedRender()
    {
        // The script runs on another task because the test must write the returned render while
        // the script waits in "pump 4000".
        var run = Task.Run(() => _host.Run($"""
            new {"{doc}"}
            save
            place Point as a
            set a 0,0,0
            place Point as c
            set c 10,5,0
            place Scene Layers as sl
            input add sl
            wire a sl.0
            wire c sl.1
            place Structured Bake as sb
            place Save Rhino Viewport as v
            pump
            wire sl.Scene sb.Scene
            {Pressed("Bake Now")}
            set Width 800
            set Height 600
            {Pressed("Save Now")}
            pump 4000
            print v
            menu v Open viewport folder
            solve
            print v
            """));
        var requests = Project("rendering/requests");
        // Polls every 50 ms, up to 300 times (about 15 s), for the capture's request markdown.
        for (var i = 0; i < 300 && !(Directory.Exists(requests) && Directory.GetFiles(requests, "*.md").Length > 0); i++) await Task.Delay(50);
        // The request file's stem names every later artefact: the capture, quality report, result
        // and import status.
        var stem = Path.GetFileNameWithoutExtension(Assert.Single(Directory.GetFiles(requests, "*.md")));
        // What the bridge's daltalor_return_render_image stages: the image in rendering/incoming, its import request.
        var incoming = Directory.CreateDirectory(Project("rendering/incoming")).FullName;
        File.WriteAllBytes(Path.Combine(incoming, stem + "_render.png"), Png);
        // This import request points at the staged image and names the result file.
        File.WriteAllText(Project($"rendering/imports/{stem}.json"), JsonSerializer.Serialize(new
        {
            schema = "daltalor-render-result-import/v1", sourceImagePath = Path.Combine(incoming, stem + "_render.png"), resultFileName = stem + "_render.png",
        }));
        var output = await run;
        Ok(output);
        var png = File.ReadAllBytes(Project($"rendering/viewport_inputs/{stem}.png"));
        // By the PNG layout, the IHDR width is at byte 16 and the height at byte 20, both
        // big-endian, so the capture is 800 by 600.
        Assert.Equal(800, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(600, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        using (var quality = JsonDocument.Parse(_host.ReadProjectFile($"rendering/capture_quality/{stem}.json")))
            Assert.Equal("Ready", quality.RootElement.GetProperty("status").GetString());
        Assert.Contains($"`rendering/results/{stem}_render.png`", _host.ReadProjectFile($"rendering/requests/{stem}.md"));
        var result = Project($"rendering/results/{stem}_render.png");
        Assert.Equal(Png, File.ReadAllBytes(result));
        Assert.Contains("Imported", _host.ReadProjectFile($"rendering/imports/status/{stem}.json"));
        // The watcher itself brings the result to the output, before anything else re-solves the component.
        Assert.Contains("Latest Result: 1 item(s)\n    {0} " + result, output.Split("click 'Open viewport folder'")[0]);
        // Opening goes through the shell; without a desktop it fails, and the status says so instead of the host failing.
        Assert.Matches("Opened the fixed viewport-input folder|Could not open the viewport-input folder", output.Split("click 'Open viewport folder'")[1]);
    }

    [Fact]
    public void ImagesAreImportedOnlyFromAnAuthorizedFolderAndTheGrantIsRevoked()
    {
        // The import for a comes from an unauthorized folder, and the import for b comes from the
        // folder the script later authorizes.
        var allowed = Directory.CreateDirectory(Path.Combine(_host.Folder, "imgout")).FullName;
        var other = Directory.CreateDirectory(Path.Combine(_host.Folder, "imgother")).FullName;
        Directory.CreateDirectory(Project("rendering/imports"));
        foreach (var (name, folder) in new[] { ("a", other), ("b", allowed) })
        {
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), Png);
            File.WriteAllText(Project($"rendering/imports/{name}.json"), JsonSerializer.Serialize(new
            {
                schema = "daltalor-render-result-import/v1", sourceImagePath = Path.Combine(folder, name + ".png"), resultFileName = name + ".png",
            }));
        }
        // Each "answer" replies to the next dialog. The first authorization offers the project's
        // results folder and is declined with a warning; the second offers imgout and confirms it.
        var output = _host.Run($"""
            new {"{doc}"}
            save
            place Save Rhino Viewport as v
            pump
            solve
            pump 800
            answer {Project("rendering/results")}
            answer ok
            menu v Authorize image output folder
            pump 300
            answer {allowed}
            answer yes
            menu v Authorize image output folder
            pump 800
            menu v Revoke session image output folders
            """);
        Ok(output);
        Assert.Contains("This is the project's result DESTINATION, not the image tool's SOURCE folder.", output);
        // a's source was never authorized, so it is refused and no result is copied.
        Assert.Contains("SOURCE_NOT_AUTHORIZED", _host.ReadProjectFile("rendering/imports/status/a.json"));
        Assert.False(File.Exists(Project("rendering/results/a.png")));
        Assert.Contains("\"Imported\"", _host.ReadProjectFile("rendering/imports/status/b.json"));
        Assert.True(File.Exists(Project("rendering/results/b.png")));
        using var capabilities = JsonDocument.Parse(_host.ReadProjectFile("agent/runtime/render_return.json"));
        // After the revoke, the recorded list of approved output folders is empty.
        Assert.Equal(0, capabilities.RootElement.GetProperty("humanApprovedImageOutputDirectories").GetArrayLength());
    }

    [Fact]
    public void RhinoActionsRunEachAllowedActionThroughRunScriptWithAReceipt()
    {
        // These are the display names of the seven allowed actions, run one after another.
        string[] items = ["Redraw", "Zoom Extents", "Zoom Extents All Views", "View Perspective", "View Top", "View Front", "View Right"];
        var output = _host.Run($"""
            new {"{doc}"}
            save
            place Rhino Actions as ra
            pump
            {string.Join("\n", items.Select(i => $"set \"Rhino Action\" \"{i}\"\n" + Pressed("Run Now")))}
            print ra
            rhino
            """);
        Ok(output);
        // Each display name maps to one fixed RunScript command, listed in run order.
        Assert.Contains("commands: _Redraw | _Zoom _Extents | _Zoom _All _Extents | _-SetView _World _Perspective | _-SetView _World _Top | _-SetView _World _Front | _-SetView _World _Right\n", output);
        Assert.Contains("view right", output);
        var history = Directory.GetFiles(Project("rhino/actions/history")).Select(Path.GetFileNameWithoutExtension).Order().ToList();
        // History names have the form digits_digits_actionId_8 hex digits. After sorting they
        // follow the run order, and the regex takes out the action id.
        Assert.Equal(new[] { "redraw", "zoom_extents", "zoom_extents_all", "view_perspective", "view_top", "view_front", "view_right" }, history.Select(h => Regex.Match(h!, @"^\d+_\d+_(.+)_[0-9a-f]{8}$").Groups[1].Value));
        using var latest = JsonDocument.Parse(_host.ReadProjectFile("rhino/actions/latest.json"));
        Assert.Equal("Executed", latest.RootElement.GetProperty("status").GetString());
        Assert.Contains("{0} View Right (view_right)", output);
    }

    [Fact]
    public void RhinoActionsRefuseAnythingOutsideTheAllowlist()
    {
        // The action comes from a wired Panel. "Run Now" goes false and then true again so the
        // second, allowed text runs once.
        var output = _host.Run("""
            new {doc}
            save
            place Panel as p
            set p "_-Delete _All"
            place Rhino Actions as ra
            wire p ra.Action
            pump
            set "Run Now" true
            solve
            print ra
            set p "ZOOM EXTENTS"
            set "Run Now" false
            solve
            set "Run Now" true
            solve
            rhino
            """);
        // The refusal quotes the raw text and lists the allowed action ids.
        Assert.Contains("Error: Rhino Action '_-Delete _All' is not allowed. Allowed actions: redraw, zoom_extents, zoom_extents_all, view_perspective, view_top, view_front, view_right.", output);
        // A display name in any case resolves; only its fixed script reaches Rhino.
        Assert.Contains("commands: _Zoom _Extents\n", output);
        // Only the allowed run left a history file; the refused one wrote none.
        Assert.Single(Directory.GetFiles(Project("rhino/actions/history")));
    }
}
