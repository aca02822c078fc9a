using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>Agent Start's project workspace and the coordinators it starts (canvas mirror, canvas plans, workflow bundles,
/// typed agent operations), Settings and Soul, run from the host start.</summary>
public sealed class Issue6Tests : IDisposable
{
    private const string Slider = "57da07bd-ecab-415d-9d86-af36d7073abc";
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void AgentStartBootstrapsTheWorkspaceAndMirrorsTheCanvas()
    {
        var output = _host.Run("""
            new {doc}
            place Agent Start as a
            pump
            solve
            print a
            objects
            """);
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
        var graph = JsonDocument.Parse(_host.ReadProjectFile("canvas/graph.full.json")).RootElement;
        Assert.Contains(graph.GetProperty("nodes").EnumerateArray(), n => n.GetProperty("nickName").GetString() == "Transparenz");
        Assert.Contains(graph.GetProperty("graphSha256").GetString()!, _host.ReadProjectFile("canvas/OVERVIEW.md"));
        Assert.Contains("Geometry Station", _host.ReadProjectFile("canvas/component_catalog.json"));
    }

    [Fact]
    public void LegacyAgentStartsStillSolve()
    {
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
        Assert.EndsWith("done", output.TrimEnd());
    }

    [Fact]
    public void CanvasPlansCreateEditAndDeleteEachAsOneUndoRecord()
    {
        using var run = Start();
        run.Send("place Geometry Station as g at 0 1000", "pump 300", "solve");
        var create = run.Plan("make a slider called Width", null, $$"""
            {"op":"create","ref":"w","componentGuid":"{{Slider}}","x":0,"y":600,"nickName":"Width"},
            {"op":"set_control_value","target":"w","value":7,"minimum":0,"maximum":20,"decimalPlaces":1},
            {"op":"create_scribble","ref":"h","x":0,"y":540,"text":"Dimensions"},
            {"op":"create_group","ref":"grp","members":["w","h"],"nickName":"Dims"}
            """);
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(create).ToString());
        Assert.Contains("| Width | number_slider | 7 |", _host.ReadProjectFile("project/all_sliders.md"));
        var edit = run.Plan("wire Width into the radius and delete the heading", "delete the heading", """
            {"op":"move","target":"{Width}","x":-600,"y":700},
            {"op":"nickname","target":"{Width}","nickName":"Radius Control"},
            {"op":"connect","source":"{Width}","sourceOutput":0,"destination":"{Sphere}","destinationInput":1,"replaceExisting":false},
            {"op":"set_preview","target":"{Sphere}","previewHidden":true},
            {"op":"delete","target":"{Dimensions}"}
            """);
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(edit).ToString());
        var cut = run.Plan("disconnect the radius control", "disconnect the radius control", """
            {"op":"disconnect","source":"{Radius Control}","sourceOutput":0,"destination":"{Sphere}","destinationInput":1}
            """);
        Assert.Contains("\"status\": \"Activated\"", run.Receipt(cut).ToString());
        run.Send("objects", "undo", "objects");
        var output = run.Finish();
        Assert.Contains("undo records: DaltaLor Canvas Plan | DaltaLor Canvas Plan | DaltaLor Canvas Plan", output);
        var after = output[output.LastIndexOf("> undo", StringComparison.Ordinal)..];
        var before = output[..output.LastIndexOf("> undo", StringComparison.Ordinal)];
        Assert.Contains("Number Slider (Radius Control) Grasshopper.Kernel.Special.GH_NumberSlider at -600,700", before);
        Assert.DoesNotContain("Scribble (Dimensions)", before[before.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        Assert.DoesNotContain("Radius <- Radius Control", before[before.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        Assert.Contains("Radius <- Radius Control.Number Slider", after);
    }

    [Fact]
    public void CanvasPlansAreRefusedWhenStaleUnconfirmedOrAimedAtAgentStart()
    {
        using var run = Start();
        var stale = run.Plan("rename the slider", null, """{"op":"nickname","target":"{Transparenz}","nickName":"X"}""", sha: new string('0', 64));
        var unconfirmed = run.Plan("remove the slider", null, """{"op":"delete","target":"{Transparenz}"}""");
        var guarded = run.Plan("rename agent start", null, """{"op":"nickname","target":"{Agent Start}","nickName":"X"}""");
        Assert.Contains("STALE_CANVAS_PLAN", run.Receipt(stale).ToString());
        Assert.Contains("confirmationExcerpt", run.Receipt(unconfirmed).ToString());
        var receipt = run.Receipt(guarded);
        run.Send("objects");
        var output = run.Finish();
        Assert.Contains("\"status\": \"Rejected\"", receipt.ToString());
        Assert.Contains("protected from Canvas plans", receipt.ToString());
        Assert.Contains("(Transparenz) Grasshopper.Kernel.Special.GH_NumberSlider", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
        Assert.Contains("Agent Start (Agent Start) DaltaLor.DaltaLorAgentStartV3Component", output[output.LastIndexOf("> objects", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void WorkflowBundleFromTheProjectTemplateBuildsAStationWithItsControlGroup()
    {
        using var run = Start();
        var bundle = File.ReadAllText(Path.Combine(_host.Project, "agent/knowledge/WORKFLOW_BUNDLE_TEMPLATE.json"));
        var id = Guid.NewGuid().ToString("D");
        bundle = bundle.Replace("10000000-0000-4000-8000-000000000001", id).Replace("REPLACE WITH THE EXACT CURRENT HUMAN REQUEST", "build a parametric cube");
        run.Write("canvas/requests/pending/" + id + ".json", bundle);
        run.Send("pump 2500", "solve", "print Cube");
        var receipt = run.Receipt(id);
        Assert.Contains("\"status\": \"Activated\"", receipt.ToString());
        Assert.Equal(1, receipt.GetProperty("stations")[0].GetProperty("outputs")[0].GetProperty("validGeometryCount").GetInt32());
        var output = run.Finish();
        Assert.Contains("Cube generated from the current shared Size control.", output);
        Assert.Single(Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories));
        Assert.Contains("| Size | number_slider | 20 |", _host.ReadProjectFile("project/all_sliders.md"));
    }

    [Fact]
    public void TypedAgentOperationsRunUntilSettingsTurnThemOff()
    {
        using var run = Start();
        run.Send("place DaltaLor Settings as s at 0 -600", "pump 300", "solve");
        var save = run.Operation("""{"kind":"save_camera","slot":1}""");
        var capture = run.Operation("""{"kind":"restore_camera","slot":1},{"kind":"capture_viewport","fileName":"preview","width":320,"height":240,"hideGrasshopperPreview":false,"autoOpenResult":false,"openCaptureFolder":false,"openCapturedImage":false}""");
        run.Send("set \"Componentless Actions\" Off", "set \"Canvas Scope\" \"DaltaLor Only\"", "solve", "pump 1500");
        var refused = run.Operation("""{"kind":"save_camera","slot":2}""");
        run.Send("place DaltaLor Settings as s2 at 0 -1200", "pump 300", "solve", "print s2");
        Assert.Contains("Saved the active Rhino camera in DaltaLor slot 1.", run.Receipt(save, "operations").ToString());
        var captured = run.Receipt(capture, "operations");
        Assert.Contains("\"status\": \"Executed\"", captured.ToString());
        Assert.Single(Directory.GetFiles(Path.Combine(_host.Project, "rendering/viewport_inputs"), "*_preview.png"));
        Assert.Contains("AGENT_OPERATIONS_DISABLED", run.Receipt(refused, "operations").ToString());
        var output = run.Finish();
        Assert.Contains("Mirror status: **DaltaLorOnly**", _host.ReadProjectFile("canvas/OVERVIEW.md"));
        Assert.Contains("Error: Use exactly one DaltaLor Settings component per document.", output);
    }

    [Fact]
    public void SoulWritesThePersonaAndRefreshesAgentStart()
    {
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

    private Run Start()
    {
        var run = new Run(_host);
        run.Send($"new {_host.Document}", "place Agent Start as a", "pump 300", "solve", "save");
        run.Sync();
        return run;
    }

    /// <summary>The host fed line by line on standard input, so plans can be written against the mirror of the running canvas.</summary>
    private sealed class Run : IDisposable
    {
        private readonly Host _host;
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public Run(Host host)
        {
            _host = host;
            var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = host.Folder };
            start.ArgumentList.Add(Path.Combine(Host.Repository, "stubs/GrasshopperHost/bin/Debug/net48/GrasshopperHost.exe"));
            start.ArgumentList.Add(Path.Combine(Host.Repository, "001_DaltaLor/bin/Debug/net48/DaltaLor.dll"));
            start.ArgumentList.Add("-");
            start.Environment["HOME"] = host.Folder;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(host.Folder, "local");
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Send(params string[] lines)
        {
            foreach (var line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until the host has run everything sent so far (its echo of a marker command).</summary>
        public void Sync()
        {
            var count = Regex.Matches(Text(), "> pump 0\n").Count;
            Send("pump 0");
            for (var i = 0; i < 600 && Regex.Matches(Text(), "> pump 0\n").Count == count; i++) Thread.Sleep(50);
        }

        public void Write(string relativePath, string text)
        {
            var path = Path.Combine(_host.Project, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        /// <summary>Writes a canvas plan against the current mirror; {NickName} in the operations becomes that object's id.</summary>
        public string Plan(string task, string? confirmation, string operations, string? sha = null)
        {
            var graph = Graph();
            var id = Guid.NewGuid().ToString("D");
            var ops = Regex.Replace(operations, @"\{([^{}""]+)\}", m => graph.GetProperty("nodes").EnumerateArray()
                .First(n => n.GetProperty("nickName").GetString() == m.Groups[1].Value).GetProperty("objectId").GetString()!);
            Write($"canvas/requests/pending/{id}.json", $$"""
                {"schema":"daltalor-canvas-plan/v1","planId":"{{id}}","sourceGraphSha256":"{{sha ?? graph.GetProperty("graphSha256").GetString()}}","humanTask":"{{task}}","confirmationExcerpt":{{(confirmation is null ? "null" : "\"" + confirmation + "\"")}},"createdAtUtc":"{{DateTimeOffset.UtcNow:O}}","recompute":true,"saveDocument":false,"operations":[{{ops}}]}
                """);
            Send("pump 2000");
            return id;
        }

        public string Operation(string operations)
        {
            var id = Guid.NewGuid().ToString("D");
            Write($"operations/requests/pending/{id}.json", $$"""
                {"schema":"daltalor-agent-operation-plan/v1","planId":"{{id}}","sourceGraphSha256":"{{Graph().GetProperty("graphSha256").GetString()}}","operations":[{{operations}}]}
                """);
            Send("pump 2500");
            return id;
        }

        public JsonElement Receipt(string id, string area = "canvas")
        {
            Sync();
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(_host.Project, area, "receipts/current", id + ".json"))).RootElement;
        }

        public string Finish()
        {
            _process.StandardInput.Close();
            _process.WaitForExit();
            return Text();
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }

        private JsonElement Graph()
        {
            Sync();
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(_host.Project, "canvas/graph.full.json"))).RootElement;
        }

        private string Text() { lock (_output) return _output.ToString(); }
    }
}
