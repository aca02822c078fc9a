/*
 * Tests Agent Start and the components that act around it through the Grasshopper host. Some tests
 * run one fixed script. Most use Run, a host fed command by command on standard input. Run writes
 * plan and operation JSON into the project's pending folders, pumps until the coordinators have
 * handled them, and reads the receipts from receipts/current. Plans address canvas objects by
 * nickname. Run.Plan replaces each {NickName} with an object id from the canvas mirror, and only
 * after Graph has seen the mirror stay unchanged across a pump. Helpers stamp a copy of the
 * project's workflow bundle template so tests can build a Cube station.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>Agent Start's project workspace and the coordinators it starts (canvas mirror, canvas plans, workflow bundles,
/// typed agent operations), Settings and Soul, run from the host start.</summary>
public sealed class AgentStartTests : IDisposable
{
    /// <summary>
    /// A component GUID used to create number sliders in plans and to place one on the canvas.
    /// </summary>
    private const string Slider = "57da07bd-ecab-415d-9d86-af36d7073abc";
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void AgentStartBootstrapsTheWorkspaceAndMirrorsTheCanvas()
    {
        // One solve after placing Agent Start is enough to create the workspace files and the
        // mirror checked below.
        var output = _host.Run("""
            new {doc}
            place Agent Start as a
            pump
            solve
            print a
            objects
            """);
        // The objects listing must show the Agent Start component along with the slider and button
        // it brings.
        Assert.Contains("DaltaLor.DaltaLorAgentStartV3Component", output);
        Assert.Contains("Transparenz (Transparenz) Grasshopper.Kernel.Special.GH_NumberSlider", output);
        Assert.Contains("Generate Agent Start Prompt (Generate Agent Start Prompt) Grasshopper.Kernel.Special.GH_ButtonObject", output);
        Assert.Contains(_host.Project, output);
        Assert.True(File.Exists(Path.Combine(_host.Project, "AGENTS.md")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_host.Project, "agent/knowledge/components"), "*.md"));
        Assert.True(File.Exists(Path.Combine(_host.Project, "agent/runtime/host_contract.json")));
        Assert.True(File.Exists(Path.Combine(_host.Project, "agent/runtime/render_return.json")));
        // The API reference comes from RhinoCommon.xml beside the RhinoCommon stand-in.
        Assert.Contains("Rhino.Geometry.Brep.CreateBaseballSphere", string.Concat(Directory.GetFiles(
            Path.Combine(_host.Project, "agent/knowledge/rhinocommon-api"), "*.md", SearchOption.AllDirectories).Select(File.ReadAllText)));
        // The mirror lists the Transparenz slider, and OVERVIEW.md quotes the mirror's own
        // graphSha256.
        var graph = JsonDocument.Parse(_host.ReadProjectFile("canvas/graph.full.json")).RootElement;
        Assert.Contains(graph.GetProperty("nodes").EnumerateArray(), n => n.GetProperty("nickName").GetString() == "Transparenz");
        Assert.Contains(graph.GetProperty("graphSha256").GetString()!, _host.ReadProjectFile("canvas/OVERVIEW.md"));
        Assert.Contains("Geometry Station", _host.ReadProjectFile("canvas/component_catalog.json"));
    }

    [Fact]
    public void LegacyAgentStartsStillSolve()
    {
        // One older Agent Start is placed by name and another by component GUID; both must solve
        // and print a prompt.
        var output = _host.Run("""
            new {doc}
            place DaltaLor Agent Start as v1
            place c4c6ad36-c5f4-4478-8fae-55c0879e904b as v2 at 0 800
            pump
            solve
            print v1
            print v2
            """);
        Assert.Equal(2, Regex.Matches(output, "Agent Start Prompt: 1 item").Count);
        // The output must end with "done", so the script ran to its end.
        Assert.EndsWith("done", output.TrimEnd());
    }

    [Fact]
    public void CanvasPlansCreateEditAndDeleteEachAsOneUndoRecord()
    {
        using var run = Start();
        // The Geometry Station brings the Sphere and its Radius input used by the later plans.
        run.Send("place Geometry Station as g at 0 1000", "pump 300", "solve");
        // Refs such as w and h name objects created in the same plan, so the group can list them
        // before they have ids.
        var create = run.Plan("make a slider called Width", null, $$"""
            {"op":"create","ref":"w","componentGuid":"{{Slider}}","x":0,"y":600,"nickName":"Width"},
            {"op":"set_control_value","target":"w","value":7,"minimum":0,"maximum":20,"decimalPlaces":1},
            {"op":"create_scribble","ref":"h","x":0,"y":540,"text":"Dimensions"},
            {"op":"create_group","ref":"grp","members":["w","h"],"nickName":"Dims"}
            """);
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(create).ToString());
        // The new slider's value 7 appears in the slider table.
        Assert.Contains("| Width | number_slider | 7 |", _host.ReadProjectFile("project/all_sliders.md"));
        // {Width} and the other braces are replaced with object ids by Plan. The delete is
        // confirmed by "delete the heading", which is a fragment of the task.
        var edit = run.Plan("wire Width into the radius and delete the heading", "delete the heading", """
            {"op":"move","target":"{Width}","x":-600,"y":700},
            {"op":"nickname","target":"{Width}","nickName":"Radius Control"},
            {"op":"connect","source":"{Width}","sourceOutput":0,"destination":"{Sphere}","destinationInput":1,"replaceExisting":false},
            {"op":"set_preview","target":"{Sphere}","previewHidden":true},
            {"op":"delete","target":"{Dimensions}"}
            """);
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(edit).ToString());
        // The disconnect also carries an excerpt of its task as confirmation.
        var cut = run.Plan("disconnect the radius control", "disconnect the radius control", """
            {"op":"disconnect","source":"{Radius Control}","sourceOutput":0,"destination":"{Sphere}","destinationInput":1}
            """);
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(cut).ToString());
        // The objects listing before undo shows the state after all three plans; the one after
        // undo shows the last plan reversed.
        run.Send("objects", "undo", "objects");
        var output = run.Finish();
        // Each plan is its own undo record, so three plans give three records.
        Assert.Contains("undo records: DaltaLor Canvas Plan | DaltaLor Canvas Plan | DaltaLor Canvas Plan", output);
        // The output is split at the last undo: what follows shows the canvas after undoing the
        // disconnect.
        var after = output[output.LastIndexOf("> undo", StringComparison.Ordinal)..];
        var before = output[..output.LastIndexOf("> undo", StringComparison.Ordinal)];
        Assert.Contains("Number Slider (Radius Control) Grasshopper.Kernel.Special.GH_NumberSlider at -600,700", before);
        // Only the last listing before undo is checked, because earlier listings still show the
        // heading and the wire.
        Assert.DoesNotContain("Scribble (Dimensions)", before[before.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        Assert.DoesNotContain("Radius <- Radius Control", before[before.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        // Undoing the last plan brings back the wire that plan removed.
        Assert.Contains("Radius <- Radius Control.Number Slider", after);
    }

    [Fact]
    public void CanvasPlansAreRefusedWhenStaleUnconfirmedOrAimedAtAgentStart()
    {
        using var run = Start();
        // sha replaces the mirror's hash, so the plan names a graph that is not the current one.
        var stale = run.Plan("rename the slider", null, """{"op":"nickname","target":"{Transparenz}","nickName":"X"}""", sha: new string('0', 64));
        // A delete without confirmationExcerpt must be refused and must name the missing field.
        var unconfirmed = run.Plan("remove the slider", null, """{"op":"delete","target":"{Transparenz}"}""");
        // Agent Start itself is protected from plan edits.
        var guarded = run.Plan("rename agent start", null, """{"op":"nickname","target":"{Agent Start}","nickName":"X"}""");
        Assert.Contains("STALE_CANVAS_PLAN", run.Receipt(stale).ToString());
        Assert.Contains("confirmationExcerpt", run.Receipt(unconfirmed).ToString());
        var receipt = run.Receipt(guarded);
        run.Send("objects");
        var output = run.Finish();
        Assert.Contains("\"status\": \"Rejected\"", receipt.ToString());
        Assert.Contains("protected from Canvas plans", receipt.ToString());
        // Neither refused plan changed the canvas: the slider and Agent Start keep their names.
        Assert.Contains("(Transparenz) Grasshopper.Kernel.Special.GH_NumberSlider", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        Assert.Contains("Agent Start (Agent Start) DaltaLor.DaltaLorAgentStartV3Component", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void WorkflowBundleFromTheProjectTemplateBuildsAStationWithItsControlGroup()
    {
        using var run = Start();
        // The template ships in the project's knowledge folder; its fixed id and its placeholder
        // task are replaced before submitting.
        var bundle = File.ReadAllText(Path.Combine(_host.Project, "agent/knowledge/WORKFLOW_BUNDLE_TEMPLATE.json"));
        var id = Guid.NewGuid().ToString("D");
        bundle = bundle.Replace("10000000-0000-4000-8000-000000000001", id).Replace("REPLACE WITH THE EXACT CURRENT HUMAN REQUEST", "build a parametric cube");
        run.Write("canvas/requests/pending/" + id + ".json", bundle);
        run.Send("pump 2500", "solve", "print Cube");
        var receipt = run.Receipt(id);
        Assert.Contains("\"status\": \"Activated\"", receipt.ToString());
        // The first station's first output reports exactly one valid geometry.
        Assert.Equal(1, receipt.GetProperty("stations")[0].GetProperty("outputs")[0].GetProperty("validGeometryCount").GetInt32());
        var output = run.Finish();
        Assert.Contains("Cube generated from the current shared Size control.", output);
        // The bundle creates exactly one station folder with a station.md.
        Assert.Single(Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories));
        Assert.Contains("| Size | number_slider | 20 |", _host.ReadProjectFile("project/all_sliders.md"));
    }

    [Fact]
    public void TypedAgentOperationsRunUntilSettingsTurnThemOff()
    {
        using var run = Start();
        run.Send("place DaltaLor Settings as s at 0 -600", "pump 300", "solve");
        // Request files stay in pending, so sixteen older ones must not hold back the requests written after them.
        for (var i = 0; i < 16; i++) run.Write($"operations/requests/pending/{Guid.NewGuid():D}.json", "{}");
        run.Send("pump 2000");
        // Saves a camera to slot 1; the next operation restores it before capturing, so both must
        // run in order.
        var save = run.Operation("""{"kind":"save_camera","slot":1}""");
        var capture = run.Operation("""{"kind":"restore_camera","slot":1},{"kind":"capture_viewport","fileName":"preview","width":320,"height":240,"hideGrasshopperPreview":false,"autoOpenResult":false,"openCaptureFolder":false,"openCapturedImage":false}""");
        // Componentless Actions off must refuse later operations, and the DaltaLor Only scope must
        // show in the mirror overview.
        run.Send("set \"Componentless Actions\" Off", "set \"Canvas Scope\" \"DaltaLor Only\"", "solve", "pump 1500");
        var refused = run.Operation("""{"kind":"save_camera","slot":2}""");
        // A second Settings component makes an error appear on it.
        run.Send("place DaltaLor Settings as s2 at 0 -1200", "pump 300", "solve", "print s2");
        Assert.Contains("Saved the active Rhino camera in DaltaLor slot 1.", run.Receipt(save, "operations").ToString());
        var captured = run.Receipt(capture, "operations");
        Assert.Contains("\"status\": \"Executed\"", captured.ToString());
        // The capture named preview lands as a single *_preview.png among the viewport inputs.
        Assert.Single(Directory.GetFiles(Path.Combine(_host.Project, "rendering/viewport_inputs"), "*_preview.png"));
        Assert.Contains("AGENT_OPERATIONS_DISABLED", run.Receipt(refused, "operations").ToString());
        var output = run.Finish();
        Assert.Contains("Mirror status: **DaltaLorOnly**", _host.ReadProjectFile("canvas/OVERVIEW.md"));
        Assert.Contains("Error: Use exactly one DaltaLor Settings component per document.", output);
    }

    [Fact]
    public void SoulWritesThePersonaAndRefreshesAgentStart()
    {
        // Setting Initiative and language after the first solve raises the soul to revision 2, and
        // Agent Start reports it after the pump.
        var output = _host.Run("""
            new {doc}
            place Agent Start as a
            place Soul as so at 0 -600
            pump
            solve
            set Initiative 0.1
            set "Agent Language" English
            solve
            pump 500
            solve
            print a
            """);
        var soul = _host.ReadProjectFile("agent/behavior/ACTIVE_SOUL.md");
        Assert.Contains("Initiative: 0.10", soul);
        Assert.Contains("Revision: `2`", soul);
        Assert.Contains("Active Agent Soul: Custom; agent language: English; revision: 2.", output);
    }

    [Fact]
    public void AgentStartMenuRefreshesPausedContextProcessesPlansShowsHelpAndSwitchesLanguage()
    {
        using var run = Start();
        // Context updates are paused before the probe slider is placed, so the mirror must not
        // count it yet.
        run.Send("place DaltaLor Settings as s at 0 -600", "pump 300", "solve", "set \"Context Updates\" Paused", "solve", "pump 500");
        run.Send($"place {Slider} as probe at 0 900", "pump 500");
        var paused = run.Graph().GetProperty("nodes").GetArrayLength();
        // The menu refresh updates the mirror even while paused, adding exactly the probe.
        run.Send("menu a Update Agent Context now", "pump 500");
        var refreshed = run.Graph().GetProperty("nodes").GetArrayLength();
        // Here the pending plan is processed through the Agent Start menu instead of by waiting;
        // {Slider} is the probe's default nickname.
        var plan = run.Plan("rename the slider to Probe", null, """{"op":"nickname","target":"{Slider}","nickName":"Probe"}""", pump: "menu a Process pending workflow now");
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(plan).ToString());
        // "answer ok" is queued for the help dialog the next menu item opens; the language is then
        // switched and Agent Start is printed.
        run.Send("answer ok", "menu a More start help / model choice", "menu a Sprache > English", "solve", "print a");
        var output = run.Finish();
        Assert.Equal(paused + 1, refreshed);
        // The help dialog's German title shows that the language was still German before the
        // switch.
        Assert.Contains("dialog 'DaltaLor': EXTERNEN AGENTEN STARTEN", output);
        Assert.Contains("# 1. Save the Grasshopper file", output);
    }

    [Fact]
    public void ImageOutputFolderIsAuthorisedOnlyAfterConfirmationAndRevoked()
    {
        // A real folder under the host folder, offered as the image output folder.
        var source = Directory.CreateDirectory(Path.Combine(_host.Folder, "image-tool")).FullName;
        var contract = Path.Combine(_host.Project, "agent/runtime/render_return.json");
        using var run = Start();
        // Queued answers feed the dialogs the menu item opens: first the folder, then "no", so the
        // contract must not gain the folder.
        run.Send($"answer {source}", "answer no", "menu a Authorize image output folder for this session", "pump 300");
        var declined = File.ReadAllText(contract);
        // The same sequence with "yes" adds the folder to the render return contract.
        run.Send($"answer {source}", "answer yes", "menu a Authorize image output folder for this session", "pump 300");
        var approved = File.ReadAllText(contract);
        // Revoking removes every session folder from the contract again.
        run.Send("menu a Revoke session image output folders");
        var revoked = File.ReadAllText(contract);
        var output = run.Finish();
        Assert.Contains("dialog 'DaltaLor image return': Allow requested PNG/JPEG imports", output);
        Assert.DoesNotContain(source, declined);
        Assert.Contains(source, approved);
        Assert.DoesNotContain(source, revoked);
    }

    [Fact]
    public void StationLayoutDefaultsApplyToManagedStationsFromMenuAndPlans()
    {
        using var run = Start();
        // Creates a Cube station managed by Agent Start.
        SubmitTemplateBundle(run, null);
        // New stations default to the compact layout, and that layout is applied to all managed
        // stations before listing the canvas.
        run.Send("menu a Station layout — defaults for NEW Stations > Compact layout", "menu a Apply current layout to existing managed Stations… > All managed Stations (up to 32)", "objects");
        run.Send("menu a Apply current layout to existing managed Stations… > Selected Stations", "print a");
        // Turns the guide back on for new stations through a plan aimed at Agent Start.
        var defaults = run.Plan("show the guide again for new stations", null, """{"op":"set_station_layout","target":"{Agent Start}","presentation":{"guide":true,"code":false}}""");
        // layout_stations relays out only the listed members, here the Cube station.
        var relayout = run.Plan("lay out the cube station", null, """{"op":"layout_stations","members":["{Cube}"]}""");
        run.Send("objects");
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(defaults).ToString());
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(relayout).ToString());
        var output = run.Finish();
        // The slice from the first to the last objects listing covers the compact state and the
        // output of the commands between.
        var compact = output[output.IndexOf("> objects", StringComparison.Ordinal)..output.LastIndexOf("> objects", StringComparison.Ordinal)];
        Assert.DoesNotContain("Guide — Cube", compact);
        Assert.Contains("Warning: layout_stations operation needs members.", compact);
        // After relayout the guide is back and the code panel is still hidden, as the defaults now
        // say.
        Assert.Contains("Guide — Cube", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        Assert.DoesNotContain("Running station.md / code — Cube", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void StationPlansDisconnectAWireTheyConnectedAndAddStateRelaysToTheStateGroup()
    {
        using var run = Start();
        // Rich panels are turned off for new stations before the bundle builds the Cube station.
        run.Plan("plain panels for new stations", null, """{"op":"set_station_layout","target":"{Agent Start}","presentation":{"guide":true,"code":false,"richPanels":false}}""");
        SubmitTemplateBundle(run, null);
        // Creates a component under the ref p and wires the Cube's first output into it, all
        // within one plan.
        var wire = run.Plan("show the cube output", null, """
            {"op":"create","ref":"p","componentGuid":"59e0b89a-e487-49f8-bab8-b5bab16be14c","x":0,"y":3000,"nickName":"Shown"},
            {"op":"connect","source":"{Cube}","sourceOutput":0,"destination":"p","destinationInput":0,"replaceExisting":false}
            """);
        // Removes exactly the wire made by the previous plan, confirmed by an excerpt of its task.
        var cut = run.Plan("disconnect the cube output", "disconnect the cube output", """
            {"op":"disconnect","source":"{Cube}","sourceOutput":0,"destination":"{Shown}","destinationInput":0}
            """);
        // Relays out the Cube station with rich panels on.
        var relayout = run.Plan("lay out the cube station", null, """{"op":"layout_stations","members":["{Cube}"],"presentation":{"guide":true,"code":false,"richPanels":true}}""");
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(wire).ToString());
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(cut).ToString());
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(relayout).ToString());
    }

    [Fact]
    public void SceneLayersPlanNamesTheChannelsOfTheNewNode()
    {
        using var run = Start();
        // Scene layer channels can be named in the same plan that creates the node, using the
        // workflow bundle schema.
        var plan = run.Plan("add scene layers for hull and glass", null, """
            {"op":"create_native","ref":"scene","componentGuid":"acbc2903-9f65-4e0c-9865-0f5e09194afb","x":0,"y":900,"nickName":"Scene"},
            {"op":"configure_scene_layers","target":"scene","channelNames":["Hull","Glass"]}
            """, schema: "daltalor-workflow-bundle/v1");
        // Renaming the channels of an existing scene node through a plan is rejected.
        var existing = run.Plan("rename the existing scene layers", null, """{"op":"configure_scene_layers","target":"{Scene}","channelNames":["X"]}""");
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(plan).ToString());
        Assert.Contains("\"status\": \"Rejected\"", run.Receipt(existing).ToString());
        var scene = run.Graph().GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("nickName").GetString() == "Scene");
        // The node's inputs carry the channel names, in order.
        Assert.Equal(["Hull", "Glass"], scene.GetProperty("inputs").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
    }

    [Fact]
    public void ProgressiveWorkflowStepIsJournalledAndItsStationBakesIntoRhino()
    {
        using var run = Start();
        var workflow = Guid.NewGuid().ToString("D");
        // Marks the bundle as step 1 of 2 of a workflow so it is journalled under that workflow.
        var step = SubmitTemplateBundle(run, $$"""{"workflowId":"{{workflow}}","index":1,"count":2}""");
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(step).ToString());
        // Builds a bake_scene operation for one channel; texture is spliced inside the channel
        // object so that a texture can be added or left out.
        string Bake(string texture) => run.Operation($$"""{"kind":"bake_scene","channels":[{"channelId":"{{Guid.NewGuid()}}","stationId":"30000000-0000-4000-8000-000000000001","outputId":"geometry","layerPath":"Tower","materialName":"Concrete","materialColor":"#808080","replacePrevious":true{{texture}}}]}""");
        // Write creates the textures folder; the bytes are then written directly over the empty
        // file.
        run.Write("rendering/textures/wood.png", "");
        File.WriteAllBytes(Path.Combine(_host.Project, "rendering/textures/wood.png"), [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 4, 0, 0, 0, 4]);
        // The first bake uses the texture, and the second bake below runs without one.
        Assert.Contains("\"status\": \"Executed\"", run.Receipt(Bake(",\"textureFileName\":\"wood.png\""), "operations").ToString());
        var baked = run.Receipt(Bake(""), "operations");
        // Lists the Rhino document, whose last section must show no texture on the material.
        run.Send("rhino");
        var output = run.Finish();
        // The workflow journal names the step's plan id.
        Assert.Contains(step, _host.ReadProjectFile($"canvas/workflows/{workflow}.json"));
        Assert.Contains("Baked 1 object(s) through 1 controlled channel(s).", baked.ToString());
        // A bake without a texture leaves no bitmap of the earlier bake on the material.
        Assert.DoesNotContain(" texture ", output[output.LastIndexOf("> rhino", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void SliderFamilyMirrorsCanvasToMarkdownAndBack()
    {
        using var run = Start();
        // A canvas change reaches the markdown table after the pump.
        run.Send("set Transparenz 0.25", "solve", "pump 1500");
        var sliders = Path.Combine(_host.Project, "project/all_sliders.md");
        var toFile = File.ReadAllText(sliders);
        Assert.Contains("| Transparenz | number_slider | 0.25 |", toFile);
        // Every edit of a run reaches the slider, though canvas probes follow each solution.
        foreach (var value in new[] { "0.75", "0.6", "0.45", "0.3", "0.9" })
        {
            // Rewrites only the value cell of the Transparenz row, keeping the rest of the table.
            File.WriteAllText(sliders, Regex.Replace(File.ReadAllText(sliders), @"\| Transparenz \| number_slider \| [^|]+\|", $"| Transparenz | number_slider | {value} |"));
            // Each edit must show on the slider after one pump, including several edits made in a
            // row.
            Assert.Contains("{0} " + value, run.Send("pump 2500", "print Transparenz"));
        }
    }

    [Fact]
    public void ProjectControlPlansAndReloadsChangedStationsWithTheirDependents()
    {
        // Uses a plain Run without Start, because this test builds its own document.
        using var run = new Run(_host);
        run.Send("new {doc}", "place Geometry Station as g1", "place Geometry Station as g2 at 0 2000", "pump 500", "save", "set g1.Radius 2", "set g2.Radius 2", // edited, so no longer pristine templates (those take a new station.md at once)
            "place DaltaLor Project Control as pc at 0 -1500", "pump 500", "solve");
        // files[0] is taken as the upstream station and files[1] as the dependent one.
        var files = Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories);
        var upstream = Regex.Match(File.ReadAllText(files[0]), "\"stationId\": \"([^\"]+)\"").Groups[1].Value;
        var dependent = File.ReadAllText(files[1]);
        // Finds the first empty dependsOn after the radius input's id in the dependent station.
        var radius = dependent.IndexOf("\"dependsOn\": []", dependent.IndexOf("\"id\": \"radius\"", StringComparison.Ordinal), StringComparison.Ordinal);
        // The literal "dependsOn": [] is 15 characters long, so skipping radius + 15 replaces
        // exactly it with a dependency on the upstream radius.
        File.WriteAllText(files[1], dependent[..radius] + $"\"dependsOn\": [\"{upstream}::radius\"]" + dependent[(radius + 15)..]);
        // A full reload in dependency order runs first, so the second reload sees only the later
        // text change.
        run.Send("pump 1000", "menu pc Reload all stations in dependency order now", "pump 1000", "solve");
        // Changes only a description in the upstream station.md, so it counts as changed.
        File.WriteAllText(files[0], File.ReadAllText(files[0]).Replace("Sphere radius.", "Sphere radius in model units."));
        // Asked at once: the station's own watcher would reload the edit within about a second.
        run.Send("set pc.Search radius", "solve", "print pc", "menu pc Reload changed stations and dependents now", "pump 1000", "solve", "print pc");
        var output = run.Finish();
        // The full reload loads both stations, and none of them is triggered by a dependency.
        Assert.Contains("Reloaded 2/2 station(s) in dependency order; 0 dependency-triggered", output);
        // The printed plan lists the changed station first, then its dependent with an after:
        // entry.
        Assert.Matches(@"01 \| CHANGED \| Sphere \[\w{8}\] \| 02 \| DEPENDENCY \| Sphere \[\w{8}\] \| after: Sphere", output);
        Assert.Contains($"dependsOn: {upstream}::radius", output);
        // The second reload loads the dependent because of its dependency.
        Assert.Contains("Reloaded 2/2 station(s) in dependency order; 1 dependency-triggered, 0 failed", output);
    }

    [Fact]
    public void ProjectVisionSavesAppendsAndRestoresItsStates()
    {
        // Saves the vision, then saves again with Append on, then saves the state "first". The
        // vision is then replaced and the state restored, after which the menu items run.
        var output = _host.Run("""
            new {doc}
            place Geometry Station as g1
            pump 500
            save
            place DaltaLor Project Vision as pv at 0 -1500
            pump 500
            set pv.Vision "A tower of stacked spheres."
            set pv.Append false
            set pv.Save true
            solve
            set pv.Save false
            solve
            set pv.Vision "Each floor rotates."
            set pv.Append true
            set pv.Save true
            solve
            set pv.Save false
            solve
            set "pv.State Name" first
            set "pv.Save Project Vision State" true
            solve
            set "pv.Save Project Vision State" false
            solve
            set pv.Vision "Replaced."
            set pv.Append false
            set pv.Save true
            solve
            set pv.Save false
            solve
            set "pv.Restore Project Vision State" true
            solve
            set "pv.Restore Project Vision State" false
            menu pv Refresh project context now
            pump 300
            menu pv Open project vision folder
            print pv
            """);
        // Appending joins the old and new text with a --- line, and restoring brings back that
        // text in place of "Replaced.".
        Assert.Matches(@"A tower of stacked spheres\.\s+---\s+Each floor rotates\.\s*$", _host.ReadProjectFile("project/vision/PROJECT_VISION.md"));
        // A history file holds the appended text without "Replaced.".
        Assert.Contains(Directory.GetFiles(Path.Combine(_host.Project, "project/vision/history"), "PROJECT_VISION_*.md").Select(File.ReadAllText), text => text.Contains("Replaced.") is false && text.Contains("Each floor rotates."));
        Assert.Contains("project/vision/stations/", output);
        Assert.Contains("Sphere Station (", output);
        Assert.Contains("MissingStationVision", output);
        // The saved state name shows in the last States listing.
        Assert.Contains("first", output[output.LastIndexOf("Project Vision States:", StringComparison.Ordinal)..]);
        // Mono finds no shell opener here: the click is reported on the component instead of failing in the host.
        Assert.Contains("Warning: Could not open project vision folder", output[output.LastIndexOf("> print pv", StringComparison.Ordinal)..]);
        Assert.EndsWith("done", output.TrimEnd());
    }

    [Fact]
    public void ScriptCodePlanWritesTheCodeOfItsNewScriptNodesAsOneUndoRecord()
    {
        using var run = Start();
        // The task contains "C# script", which is given as the confirmation.
        var plan = run.Plan("add a C# script that doubles x and a python twin", "C# script", """
            {"op":"create_native","ref":"cs","componentGuid":"a9a8ebd2-fff5-4c44-a8f5-739736d129ba","x":0,"y":900,"nickName":"Doubler"},
            {"op":"set_script_code","target":"cs","scriptLanguage":"csharp","scriptCode":"a = x * 2;"},
            {"op":"create_native","ref":"py","componentGuid":"410755b1-224a-4c1e-a407-bf32fb45ea7e","x":400,"y":900,"nickName":"Twin"},
            {"op":"set_script_code","target":"py","scriptLanguage":"python","scriptCode":"import Rhino.Geometry as rg\na = rg.Point3d(x, 0, 0)"}
            """, schema: "daltalor-workflow-bundle/v1");
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(plan).ToString());
        // Saves before undo, so the saved file still holds the code of both script nodes.
        run.Send("save", "undo", "objects");
        var output = run.Finish();
        var saved = File.ReadAllText(_host.Document);
        Assert.Contains("<item name=\"Code\">a = x * 2;</item>", saved);
        Assert.Contains("a = rg.Point3d(x, 0, 0)</item>", saved);
        // Both nodes and their code came from one plan, which makes a single undo record.
        Assert.Contains("undo records: DaltaLor Canvas Plan\n", output);
        // Undo removes the new script nodes from the canvas.
        Assert.DoesNotContain("(Doubler)", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void ScriptCodePlansAreRefusedUnconfirmedOnANonScriptNodeOrWithForbiddenCode()
    {
        using var run = Start();
        // Creating a script node and setting its code without confirmation is refused.
        var unconfirmed = run.Plan("add a C# script", null, """
            {"op":"create_native","ref":"cs","componentGuid":"a9a8ebd2-fff5-4c44-a8f5-739736d129ba","x":0,"y":900},
            {"op":"set_script_code","target":"cs","scriptLanguage":"csharp","scriptCode":"a = x;"}
            """, schema: "daltalor-workflow-bundle/v1");
        // Setting script code on a node that is not a script node is refused with the Rhino 8
        // message.
        var scene = run.Plan("script the probe scene layers", "script the probe", """
            {"op":"create_native","ref":"s","componentGuid":"acbc2903-9f65-4e0c-9865-0f5e09194afb","x":0,"y":900,"nickName":"Probe"},
            {"op":"set_script_code","target":"s","scriptLanguage":"csharp","scriptCode":"a = x;"}
            """, schema: "daltalor-workflow-bundle/v1");
        // Code that reads a file is blocked with SCRIPT_LAB_CAPABILITY_BLOCKED.
        var forbidden = run.Plan("add a C# script that reads a file", "C# script", """
            {"op":"create_native","ref":"cs","componentGuid":"a9a8ebd2-fff5-4c44-a8f5-739736d129ba","x":0,"y":900},
            {"op":"set_script_code","target":"cs","scriptLanguage":"csharp","scriptCode":"a = File.ReadAllText(x);"}
            """, schema: "daltalor-workflow-bundle/v1");
        Assert.Contains("confirmationExcerpt", run.Receipt(unconfirmed).ToString());
        Assert.Contains("C# Script Node Lab targets only Rhino 8", run.Receipt(scene).ToString());
        Assert.Contains("SCRIPT_LAB_CAPABILITY_BLOCKED", run.Receipt(forbidden).ToString());
        run.Send("objects");
        var output = run.Finish();
        var canvas = output[output.LastIndexOf("> objects", StringComparison.Ordinal)..];
        // None of the three refused plans left a node on the canvas.
        Assert.DoesNotContain("(Probe)", canvas);
        Assert.DoesNotContain("C# Script", canvas);
    }

    [Fact]
    public void ApprovingOneWorkflowRepairAdmitsOneMoreAttemptOnceTheRepairsRunOut()
    {
        using var run = Start();
        var workflow = Guid.NewGuid().ToString("D");
        var step = $$"""{"workflowId":"{{workflow}}","index":1,"count":2}""";
        // A station that never writes its output fails preflight: the first attempt and its three automatic repairs.
        for (var i = 0; i < 4; i++) SubmitTemplateBundle(run, step, broken: true);
        // The menu path names the step as 1/2 followed by the workflow id.
        var approve = $"menu a Approve one workflow repair > Step 1/2 · {workflow}";
        // Answering no to the repair dialog leaves the limit in place, so the next broken attempt
        // is refused.
        run.Send("answer no", approve);
        var refused = SubmitTemplateBundle(run, step, broken: true);
        // Answering yes allows one more attempt, which now succeeds with a working bundle.
        run.Send("answer yes", approve);
        var admitted = SubmitTemplateBundle(run, step);
        Assert.Contains("WORKFLOW_REPAIR_LIMIT", run.Receipt(refused).ToString());
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(admitted).ToString());
        var output = run.Finish();
        // The confirmation dialog was shown for both menu presses.
        Assert.Equal(2, Regex.Matches(output, "dialog 'DaltaLor – einmalige Wiederaufnahme': Einen weiteren Reparaturversuch").Count);
    }

    /// <summary>
    /// Submits a stamped copy of the workflow bundle template and returns its plan id; workflowStep
    /// is spliced in as raw JSON after saveDocument, and broken removes the line that sets the
    /// station's output.
    /// </summary>
    private string SubmitTemplateBundle(Run run, string? workflowStep, bool broken = false)
    {
        var id = Guid.NewGuid().ToString("D");
        var bundle = File.ReadAllText(Path.Combine(_host.Project, "agent/knowledge/WORKFLOW_BUNDLE_TEMPLATE.json"))
            .Replace("10000000-0000-4000-8000-000000000001", id).Replace("REPLACE WITH THE EXACT CURRENT HUMAN REQUEST", "build a parametric cube");
        // Inserts the step object right after the template's "saveDocument": false, entry.
        if (workflowStep is not null) bundle = bundle.Replace("\"saveDocument\": false,", $"\"saveDocument\": false, \"workflowStep\": {workflowStep},");
        // The code sits inside a JSON string, so the quotes in the removed line appear escaped.
        if (broken) bundle = bundle.Replace("context.Set(\\\"geometry\\\", cube);", "");
        run.Write("canvas/requests/pending/" + id + ".json", bundle);
        // Pumps long enough for the pending bundle to be handled before the receipt is read.
        run.Send("pump 2500", "solve");
        return id;
    }

    /// <summary>
    /// Creates a document with Agent Start, solves and saves, so the project workspace and mirror
    /// exist before any plan is written.
    /// </summary>
    private Run Start()
    {
        var run = new Run(_host);
        run.Send("new {doc}", "place Agent Start as a", "pump 300", "solve", "save");
        return run;
    }

    /// <summary>The host fed line by line on standard input, so plans can be written against the mirror of the running canvas.</summary>
    private sealed class Run(Host host) : LiveHost(host)
    {
        /// <summary>
        /// Writes a file under the project and creates any missing parent folders first.
        /// </summary>
        public void Write(string relativePath, string text)
        {
            var path = Path.Combine(Host.Project, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        /// <summary>Writes a canvas plan against the current mirror; {NickName} in the operations becomes that object's id.</summary>
        public string Plan(string task, string? confirmation, string operations, string? sha = null, string pump = "pump 2000", string schema = "daltalor-canvas-plan/v1")
        {
            // Plans are written against the settled mirror, both for the hash and for the nickname
            // lookup.
            var graph = Graph();
            var id = Guid.NewGuid().ToString("D");
            // A station's title scribble carries its nickname too; the object itself has no managed role.
            var ops = Regex.Replace(operations, @"\{([^{}""]+)\}", m => graph.GetProperty("nodes").EnumerateArray()
                .Where(n => n.GetProperty("nickName").GetString() == m.Groups[1].Value)
                .OrderBy(n => n.GetProperty("managedRole").ValueKind == JsonValueKind.Null ? 0 : 1).First().GetProperty("objectId").GetString()!);
            // confirmationExcerpt is written as JSON null when none is given, and
            // sourceGraphSha256 comes from sha if given, or else from the mirror.
            Write($"canvas/requests/pending/{id}.json", $$"""
                {"schema":"{{schema}}","planId":"{{id}}","sourceGraphSha256":"{{sha ?? graph.GetProperty("graphSha256").GetString()}}","humanTask":"{{task}}","confirmationExcerpt":{{(confirmation is null ? "null" : "\"" + confirmation + "\"")}},"createdAtUtc":"{{DateTimeOffset.UtcNow:O}}","recompute":true,"saveDocument":false,"operations":[{{ops}}]}
                """);
            // First the given pump, or a menu command that processes the plan, then a further 300
            // ms pump.
            Send(pump, "pump 300");
            return id;
        }

        /// <summary>
        /// Writes an agent operation plan with the current mirror hash and pumps 2500 ms, returning
        /// the plan id.
        /// </summary>
        public string Operation(string operations)
        {
            var id = Guid.NewGuid().ToString("D");
            Write($"operations/requests/pending/{id}.json", $$"""
                {"schema":"daltalor-agent-operation-plan/v1","planId":"{{id}}","sourceGraphSha256":"{{Graph().GetProperty("graphSha256").GetString()}}","operations":[{{operations}}]}
                """);
            Send("pump 2500");
            return id;
        }

        /// <summary>
        /// Reads &lt;area&gt;/receipts/current/&lt;id&gt;.json, so operation receipts need area
        /// "operations".
        /// </summary>
        public JsonElement Receipt(string id, string area = "canvas")
        {
            Send();
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(Host.Project, area, "receipts/current", id + ".json"))).RootElement;
        }

        /// <summary>The mirror once it has settled (unchanged over a short pump), so a plan is not written against a refresh still due.</summary>
        public JsonElement Graph()
        {
            // Reads the mirror and pumps 300 ms until two reads in a row match; for example, a
            // first read A differs from "" and pumps, then a second read A equals it and A is
            // returned.
            string text, settled = "";
            while ((text = Read()) != settled) { settled = text; Send("pump 300"); }
            return JsonDocument.Parse(text).RootElement;
            string Read() { Send(); return File.ReadAllText(Path.Combine(Host.Project, "canvas/graph.full.json")); }
        }
    }
}
