/*
 * Each test drives a Geometry Station through a LiveHost session, sending batches of commands,
 * editing the station's station.md between batches, and then reading the printed output,
 * station.log or project files. After each file edit a batch starts with a long pump before
 * solving, so the plug-in's file watching and timers have time to act. station.md holds JSON
 * frontmatter between "---json\n" and "\n---\n", followed by a markdown body. Frontmatter reads
 * that JSON, WithFrontmatter writes it back with an optional new code body, and BoxStation builds
 * on both to turn the template into a width-by-height box.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Plugin.Tests;

/// <summary>These runs wait on file watchers and timers, so they run alone rather than beside other host runs.</summary>
[CollectionDefinition(nameof(StationTests), DisableParallelization = true)]
public sealed class StationCollection;

/// <summary>Geometry Station: station.md compiled and run, reload review, execution profiles, Local Compute, station state.</summary>
[Collection(nameof(StationTests))]
public sealed class StationTests : IDisposable
{
    /// <summary>
    /// A fresh temp folder for each test, deleted on Dispose.
    /// </summary>
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void PlacedStationsCompileAndRunTheirStationMdWithTheirOwnInputs()
    {
        // One host process lives for the whole test, so station.md can be edited between Send
        // calls while the document stays open.
        using var session = new LiveHost(_host);
        var first = session.Send("new {doc}", "place Geometry Station as g", "pump", "solve", "print g");
        Assert.Contains("Geometry: 1 item(s)", first);
        Assert.Contains("Remark: Sphere created successfully.", first);
        Assert.DoesNotContain("Reload outcome unknown", first);
        session.Send("place Geometry Station as b", "pump", "solve");
        // Editing the untouched template activates as the first definition, with no review.
        var stationMd = StationFiles().Single(f => File.ReadAllText(f).Contains(InstanceId(session, "b")));
        File.WriteAllText(stationMd, BoxStation(stationMd));
        // With the defaults width 3 and height 2, area is 3 × 2 = 6, and the summary joins the
        // label default "box" with it as "box=6"; g keeps its sphere.
        var box = session.Send("pump 3000", "solve", "pump 500", "solve", "print b", "print g");
        Assert.Contains("Area: 1 item(s)\n    {0} 6", box);
        Assert.Contains("{0} box=6", box);
        Assert.Contains("Geometry: 1 item(s)", box);
        // The edit must not create a third station; the two files remain.
        Assert.Equal(2, StationFiles().Length);
    }

    [Fact]
    public void AChangedStationMdIsCheckedAndAStructuralChangeWaitsForReview()
    {
        using var session = new LiveHost(_host);
        session.Send("new {doc}", "place Geometry Station as g", "pump", "solve");
        var path = StationFiles().Single();
        File.WriteAllText(path, BoxStation(path));
        Assert.Contains("{0} 6", session.Send("pump 3000", "solve", "pump 500", "solve", "print g"));
        // The same inputs and outputs with a new formula (3 × 2 × 10 = 60) reload without review.
        File.WriteAllText(path, BoxStation(path, "w * h * 10"));
        Assert.Contains("{0} 60", session.Send("pump 3000", "solve", "pump 500", "solve", "print g"));
        // A syntax error prints a compiler error, while the last good output, 60, stays in place.
        File.WriteAllText(path, BoxStation(path, "w * h +"));
        var bad = session.Send("pump 3000", "solve", "print g");
        Assert.Contains("error CS", bad);
        Assert.Contains("{0} 60", bad);
        // A text value for the numeric output "area" is rejected in station.log, and 60 stays.
        File.WriteAllText(path, BoxStation(path, "\"text\""));
        var contract = session.Send("pump 3000", "solve", "print g");
        Assert.Contains("Output contract mismatch for 'area'", File.ReadAllText(StationLog()));
        Assert.Contains("{0} 60", contract);
        var header = Frontmatter(path);
        header["description"] = "Box area";
        // The body is replaced by a block that sets only "volume", which the frontmatter does not
        // declare; the log names it and 60 stays.
        File.WriteAllText(path, WithFrontmatter(path, header, "context.Set(\"volume\", 1.0);"));
        var undeclared = session.Send("pump 3000", "solve", "print g");
        Assert.Contains("undeclared output ID(s): volume", File.ReadAllText(StationLog()));
        Assert.Contains("{0} 60", undeclared);
        // A new depth input is a structural change: the old result 60 stays until Review & Reload,
        // then area becomes 3 × 2 × 4 = 24.
        File.WriteAllText(path, BoxStation(path, "w * h * context.Get<double>(\"depth\", 1.0)", depth: true));
        var review = session.Send("pump 3000", "solve", "print g");
        Assert.Contains("Review & Reload station.md", review);
        Assert.Contains("{0} 60", review);
        var reloaded = session.Send("menu g Review & Reload", "pump 1000", "solve", "pump 500", "print g");
        Assert.Contains("{0} 24", reloaded);
    }

    [Fact]
    public void AReopenedDocumentKeepsTheStationsWiresAndJumpTargets()
    {
        using var session = new LiveHost(_host);
        session.Send("new {doc}", "place Geometry Station as g", "pump", "solve");
        var path = StationFiles().Single();
        File.WriteAllText(path, BoxStation(path));
        // The Panel wired to Area, together with the save and reopen, is what the reload after the
        // next edit must keep intact.
        session.Send("pump 3000", "solve", "pump 500", "solve", "place Panel as p at 600 0", "wire g.Area p", "solve", "save", "open {doc}", "pump 1000", "solve");
        // A new input re-runs the Station's layout, which checks its jumps.
        File.WriteAllText(path, BoxStation(path, "w * h * context.Get<double>(\"depth\", 1.0)", depth: true));
        // After the reopen, commands name the station by its name Sphere instead of the alias g.
        var reloaded = session.Send("pump 3000", "solve", "menu Sphere Review & Reload", "pump 1000", "solve", "pump 1000", "solve", "print Sphere", "print Panel");
        Assert.DoesNotContain("cable connections could not be preserved", reloaded);
        Assert.DoesNotContain("JUMP_OWNERSHIP", reloaded);
        // The panel's 24 (3 × 2 × 4) shows that the wire from Area survived both the reopen and
        // the reload.
        Assert.Contains("Panel: 1 item(s)\n    {0} 24", reloaded);
    }

    [Fact]
    public void TheLocalWorkerRunsAsynchronouslyAndCanBeCancelledAndRetried()
    {
        using var session = new LiveHost(_host);
        // Choosing the target from the menu writes it into station.md, which the next lines check.
        session.Send("new {doc}", "place Geometry Station as g", "pump", "solve",
            "menu g Execution > Execution target > Local Rhino worker", "pump 1000", "solve", "pump 1000");
        var path = StationFiles().Single();
        var text = File.ReadAllText(path);
        Assert.Contains("\"target\": \"local_worker\"", text);
        // The loop put in front of the template's "var center =" line runs 60 steps of 50 ms,
        // about 3 s, checking for cancellation at each step, so the worker is still busy when the
        // next batch prints.
        File.WriteAllText(path, text.Replace("var center =", "for (var i = 0; i < 60; i++) { context.ThrowIfCancellationRequested(); System.Threading.Thread.Sleep(50); }\nvar center ="));
        var running = session.Send("pump 3000", "solve", "pump 300", "print g");
        Assert.Contains("Worker running | Async @ Local Rhino worker", running);
        // Cancelling mid-run leaves the Geometry output empty.
        var cancelled = session.Send("menu g Execution > Cancel", "pump 1000", "solve", "print g");
        Assert.Contains("Worker cancelled", cancelled);
        Assert.Contains("Geometry: 0 item(s)", cancelled);
        // pump 4000 gives the roughly 3 s loop time to finish before the result is printed.
        var retried = session.Send("menu g Execution > Retry", "pump 300", "solve", "pump 4000", "solve", "print g");
        Assert.Contains("Worker ready", retried);
        Assert.Contains("Geometry: 1 item(s)", retried);
    }

    [Fact]
    public void LocalRhinoComputeStartsTheServiceAndReturnsTheSphereAndTheMenuStopsIt()
    {
        var compute = Path.Combine(Host.Repository, "stubs/RhinoCompute/rhino.compute");
        // The host process receives the path to the stub service through this environment
        // variable.
        using var session = new LiveHost(_host, new Dictionary<string, string> { ["DALTALOR_RHINO_COMPUTE_EXE"] = compute });
        session.Send("new {doc}", "place Geometry Station as g", "pump", "solve");
        var path = StationFiles().Single();
        var station = Frontmatter(path);
        // An optional tolerance input and a compute block are added, while WithFrontmatter with no
        // code keeps the existing body.
        station["inputs"]!.AsArray().Add(JsonNode.Parse("""{"id":"tolerance","name":"Tolerance","nickname":"T","description":"Tolerance","type":"number","access":"item","uiHint":"slider","optional":true,"default":0.01,"min":0.0,"max":1.0}"""));
        station["compute"] = JsonNode.Parse("""{"operation":"brep.create_baseball_sphere","server":"http://localhost:6500/"}""");
        File.WriteAllText(path, WithFrontmatter(path, station));
        // A compute block is security-sensitive: even the first definition waits for review.
        var review = session.Send("pump 3000", "solve", "print g");
        Assert.Contains("Review & Reload station.md", review);
        Assert.DoesNotContain("error:", review);
        // The reviewed definition is loaded first, then the execution target is switched to the
        // compute service and solved twice.
        var result = session.Send("menu g Review & Reload", "pump 1000", "solve",
            "menu g Execution > Execution target > Local Rhino Compute", "pump 1000", "solve", "pump 1000", "solve", "print g");
        Assert.Contains("Compute ready | Sync @ Local Rhino Compute", result);
        Assert.Contains("Local Rhino Compute 8.x stand-in returned the BREP from http://localhost:6500/.", result);
        Assert.Contains("Geometry: 1 item(s)", result);
        // Stop is checked only through the line it writes to station.log.
        session.Send("menu g Execution > Stop", "pump 2000");
        Assert.Contains("Local Compute service stop: Local Compute is stopped.", File.ReadAllText(StationLog()));
    }

    [Fact]
    public void SaveStationStateKeepsTheCurrentInputsAndRestoreThroughTheInputsBringsThemBack()
    {
        // R (Copy) is set to 3, saved as station state, changed to 5, and then brought back to 3
        // through the Restore State input.
        var output = _host.Run("""
            new {doc}
            place Geometry Station as g
            pump
            solve
            set "R (Copy)" 3
            solve
            menu g Save station state
            pump 500
            set "R (Copy)" 5
            solve
            pump 500
            set "Restore State" true
            solve
            pump 1000
            solve
            print Num Radius
            print g
            """);
        Assert.Contains("Num Radius: 1 item(s)\n    {0} 3\n", output);
        Assert.Contains("Geometry: 1 item(s)", output);
        // The save leaves exactly one snapshot in a history folder beside station.md, holding the
        // saved value as its default.
        var history = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(StationFiles().Single())!, "history"), "*.station.md");
        Assert.Contains("\"default\": 3", File.ReadAllText(Assert.Single(history)));
        var log = File.ReadAllText(StationLog());
        Assert.Contains("(1 auto UI, 0 manual live; 0 manual skipped)", log);
        Assert.Contains("Saved station state", log);
        Assert.Contains("Restored station state", log);
    }

    [Fact]
    public void ALinkedFrontSliderAndTheStationsOwnSliderFollowEachOther()
    {
        // Setting the front slider R to 3 must reach the station's Num Radius, and setting the
        // station's own R (Copy) to 5 must reach R; all_sliders.md then records 5.
        var output = _host.Run("""
            new {doc}
            place Geometry Station as g
            pump
            solve
            pump 1000
            solve
            set R 3
            solve
            pump 1000
            solve
            pump 500
            print Num Radius
            set "R (Copy)" 5
            solve
            pump 1000
            solve
            pump 500
            print R
            menu R Select linked Station
            """);
        Assert.Contains("Num Radius: 1 item(s)\n    {0} 3\n", output);
        Assert.Contains("radius Input: 1 item(s)\n    {0} 5\n", output);
        Assert.Contains("| R | number_slider | 5 |", _host.ReadProjectFile("project/all_sliders.md"));
        // Selecting the linked station from R's menu is the last command, and the script still
        // ends with "done".
        Assert.EndsWith("done\n", output);
    }

    [Fact]
    public void TheStationPreviewDrawsAtTheGlobalOpacityAndNotAtZero()
    {
        // The first draw uses the default opacity, then Transparenz is drawn at 0.2 and at 0.
        var output = _host.Run("""
            new {doc}
            place Geometry Station as g
            pump
            solve
            draw
            set Transparenz 0.2
            solve
            draw
            set Transparenz 0
            solve
            draw
            """);
        // The first draw reports 0.5.
        Assert.Contains("preview Sphere: 2 draw call(s), transparency 0.5\n", output);
        // With Transparenz at 0.2 the draw reports 0.8, and the echo of the next set pins this
        // line to the second draw.
        Assert.Contains("preview Sphere: 2 draw call(s), transparency 0.8\n> set Transparenz 0", output);
        // Nothing is printed between the last draw and "done", so with Transparenz at 0 no preview
        // line is drawn.
        Assert.EndsWith("> draw\ndone\n", output);
    }

    [Fact]
    public void StationSlidersExportsTheStationsControlsAndAppliesTheFileBackAndAllSlidersKeepsItsFile()
    {
        using var session = new LiveHost(_host);
        // sl reads the station through its Geometry output; the export runs with R (Copy) at 2.
        var export = session.Send("new {doc}", "place Geometry Station as g", "pump", "solve", "place DaltaLor Station Sliders as sl",
            "place DaltaLor All Sliders as all", "wire g.Geometry sl.Station", "set \"R (Copy)\" 2", "set sl.Export true", "solve", "pump 1000", "solve", "print sl", "print all");
        Assert.Contains("Exported 2 control(s) for station 'Sphere'.", export);
        Assert.Contains("Global file view is ready.", export);
        Assert.True(File.Exists(Path.Combine(_host.Project, "project/all_sliders.md")));
        var sliders = Path.Combine(Path.GetDirectoryName(StationFiles().Single())!, "sliders.md");
        var text = File.ReadAllText(sliders);
        Assert.Contains("| R (Copy) | number_slider | 2 |", text);
        // Changing the value in sliders.md from 2 to 4 and then applying it must move Num Radius
        // to 4.
        File.WriteAllText(sliders, text.Replace("| number_slider | 2 |", "| number_slider | 4 |"));
        var apply = session.Send("set sl.Apply true", "solve", "pump 1000", "solve", "print sl", "print Num Radius");
        Assert.Contains("station control value(s).", apply);
        Assert.Contains("Num Radius: 1 item(s)\n    {0} 4\n", apply);
    }

    [Fact]
    public void AllSlidersReportsAViewItCannotWriteWithoutRetryingInALoop()
    {
        // A folder in the view's place makes its creation fail; the stdin loop times out should the failure repeat forever.
        Directory.CreateDirectory(Path.Combine(_host.Project, "project/all_sliders.md"));
        using var session = new LiveHost(_host);
        var output = session.Send("new {doc}", "place Geometry Station as g", "pump", "place DaltaLor All Sliders as all", "pump 800", "print all");
        // The failure is reported, and Send returning at all shows that the pump 800 batch
        // finished.
        Assert.Contains("All Sliders view failed:", output);
    }

    /// <summary>The instance id of an alias, as `objects` prints it.</summary>
    private static string InstanceId(LiveHost session, string alias) =>
        Guid.Parse(session.Send("objects").Split('\n').First(l => l.StartsWith('#') && l.Split(' ')[1] == alias).Split(' ').Last()).ToString("D");

    /// <summary>
    /// One station.md per placed station, found at any depth under active/stations.
    /// </summary>
    private string[] StationFiles() => Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories);

    /// <summary>
    /// Single throws unless exactly one station.log exists, so callers work with a single placed
    /// station.
    /// </summary>
    private string StationLog() => Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.log", SearchOption.AllDirectories).Single();

    /// <summary>
    /// The JSON is the text after the first "---json\n", up to the first "\n---\n" that follows it.
    /// </summary>
    private static JsonObject Frontmatter(string path) =>
        JsonNode.Parse(File.ReadAllText(path).Split("---json\n", 2)[1].Split("\n---\n", 2)[0])!.AsObject();

    /// <summary>
    /// Rebuilds station.md from indented JSON and a body.
    /// </summary>
    private static string WithFrontmatter(string path, JsonObject station, string? code = null)
    {
        var text = File.ReadAllText(path);
        // The body after the closing "\n---\n" is kept as it is unless code is given.
        var body = text.Split("\n---\n", 2)[1];
        // Given code replaces the whole body with a heading and a single csharp block.
        if (code != null) body = "\n# Box area\n\n```csharp\n" + code + "\n```\n";
        return "---json\n" + station.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n---\n" + body;
    }

    /// <summary>The same Station (id and names kept) rewritten to multiply width by height; area is the given expression.</summary>
    private static string BoxStation(string path, string area = "w * h", bool depth = false)
    {
        // The template's frontmatter is read first, so every key other than inputs and outputs
        // stays as it was.
        var station = Frontmatter(path);
        // A slider input ranging from 0 to 10 whose nickname is the first letter of the id in
        // upper case, e.g. "width" gives "W".
        static JsonNode Number(string id, double value) => JsonNode.Parse($$"""{"id":"{{id}}","name":"{{id}}","nickname":"{{id.ToUpperInvariant()[0]}}","description":"{{id}}","type":"number","access":"item","uiHint":"slider","optional":true,"default":{{value}},"min":0.0,"max":10.0}""")!;
        var inputs = new JsonArray(Number("width", 3), Number("height", 2),
            JsonNode.Parse("""{"id":"label","name":"Label","nickname":"L","description":"Label","type":"text","access":"item","uiHint":"panel","optional":true,"default":"box"}"""));
        // The optional depth input, with default 4, is what turns the edit into a structural
        // change.
        if (depth) inputs.Add(Number("depth", 4));
        station["inputs"] = inputs;
        station["outputs"] = new JsonArray(
            JsonNode.Parse("""{"id":"area","name":"Area","nickname":"A","description":"Area","type":"number","access":"item"}"""),
            JsonNode.Parse("""{"id":"summary","name":"Summary","nickname":"S","description":"Summary","type":"text","access":"item"}"""));
        // The code reads width and height with a fallback of 1.0, sets area to the given
        // expression, and builds summary from the label plus w × h in invariant culture.
        return WithFrontmatter(path, station, $$"""
            var w = context.Get<double>("width", 1.0);
            var h = context.Get<double>("height", 1.0);
            context.Set("area", {{area}});
            context.Set("summary", context.Get<string>("label", "") + "=" + (w * h).ToString(System.Globalization.CultureInfo.InvariantCulture));
            """);
    }
}
