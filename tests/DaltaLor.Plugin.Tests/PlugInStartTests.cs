using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>The plug-in's start in the host: loading and a first solve, the auto-placed Agent Start, the language menu, save and reopen.</summary>
public sealed class PlugInStartTests : IDisposable
{
    /// <summary>
    /// The full type name as the objects listing prints it; tests look for it in the output lines.
    /// </summary>
    private const string AgentStart = "DaltaLor.DaltaLorAgentStartV3Component";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own temp folder as
    /// HOME.
    /// </summary>
    private readonly Host _host = new();

    /// <summary>
    /// Host ignores an IOException here, so a folder the host process still holds does not fail the
    /// test.
    /// </summary>
    public void Dispose() => _host.Dispose();

    [Fact]
    public void LoadsThePlugInAndSolvesAPlacedStation()
    {
        // Host.Run replaces {doc} with Folder/Test.gh; the final save must create that file.
        var output = _host.Run("""
            new {doc}
            place Geometry Station as g
            pump
            solve
            print g
            save
            """);
        Assert.Contains("plug-in: DaltaLor 2.40.2", output);
        Assert.Contains("component: Geometry Station (Geometry Station) DaltaLor/1 Start", output);
        Assert.Contains("Geometry Station (Sphere) message", output);
        // Searched recursively because the test does not fix the name of the station's own
        // subfolder under active/stations.
        var station = Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories);
        Assert.Single(station);
        Assert.True(File.Exists(_host.Document));
    }

    [Fact]
    public void PlacingAStationUpgradesACanvasWorkflowThatAnOlderVersionWrote()
    {
        // canvas-workflow/v3 as an older DaltaLor wrote it: it is replaced after a backup, not kept as an edit beside a companion.
        var knowledge = Directory.CreateDirectory(Path.Combine(_host.Project, "agent/knowledge")).FullName;
        // The fixture is copied in before the host starts, so the plug-in meets it when the
        // station is first placed.
        File.Copy(Path.Combine(Host.Repository, "tests/DaltaLor.Plugin.Tests/Data/CANVAS_WORKFLOW.v3.md"), Path.Combine(knowledge, "CANVAS_WORKFLOW.md"));
        _host.Run("new {doc}\nplace Geometry Station as g\npump\n");
        // Neither a companion file nor more than one backup may appear: the old file is replaced,
        // with exactly one before-* copy.
        Assert.False(File.Exists(Path.Combine(knowledge, "CANVAS_WORKFLOW.generated.md")));
        Assert.Single(Directory.GetFiles(Path.Combine(_host.Project, "agent/backups/guidance-migrations"), "CANVAS_WORKFLOW.before-*"));
    }

    [Fact]
    public void LoadingPlacesOneAgentStartBesideTheFirstDroppedComponent()
    {
        var output = _host.Run("""
            new {doc}
            place DaltaLor Settings as st
            pump
            place Soul
            pump
            objects
            """);
        Assert.Contains("plug-in: DaltaLor 2.40.2 - Universal file-defined stations for Grasshopper.", output);
        Assert.Contains("component: Agent Start (Agent Start) DaltaLor/1 Start\n", output);
        Assert.Contains("component: DaltaLor Slider Backup (GL Slider Backup) DaltaLor/Project hidden", output);
        // Two components are placed, yet exactly one Agent Start line may appear in the listing.
        var starts = Lines(output).Where(l => l.Contains(AgentStart)).ToList();
        Assert.Single(starts);
        // 1680 left of the Settings component's left edge (its box is 120 wide around pivot 0,0).
        Assert.Contains($"{AgentStart} at -1740,", starts[0]);
        // The host's last line must be "done", which shows the whole script ran.
        Assert.EndsWith("done", output.TrimEnd());
    }

    [Fact]
    public void NoAgentStartIsPlacedOnFileLoadNorIntoADocumentAlreadyInUse()
    {
        // Saving and reopening the same file takes the file-load path; the Soul placed afterwards
        // lands in a document already in use.
        var output = _host.Run("""
            new {doc}
            place DaltaLor Settings
            save
            open {doc}
            pump
            place Soul
            pump
            objects
            """);
        Assert.Contains("placed Soul", output);
        Assert.DoesNotContain(AgentStart, output);
    }

    [Fact]
    public void TheLanguageMenuChangesTheComponentsTexts()
    {
        var output = _host.Run("""
            new {doc}
            place DaltaLor Settings as st
            pump
            solve
            print st
            menu st Sprache > English
            pump
            print st
            print Agent Start
            menu st
            objects
            """);
        // Everything from the echo of the English click to the end of the output; the text before
        // it is the German state.
        var english = output.Substring(output.IndexOf("click 'English'", StringComparison.Ordinal));
        Assert.Contains("Canvas Scope = WAS der Agent vom Canvas liest.", output.Substring(0, output.Length - english.Length));
        Assert.Contains("Canvas Scope = WHAT canvas structure the agent reads.", english);
        Assert.Contains("# 1. Save the Grasshopper file", english);
        // The second menu listing marks the chosen language with [x].
        Assert.Contains("    English [x]", english);
        Assert.Contains("(Explanation & Status) Grasshopper.Kernel.Special.GH_Panel", english);
        Assert.DoesNotContain("error:", output);
    }

    [Fact]
    public void AComponentWiredToASliderIsSolvedSavedAndReopenedWithTheSameState()
    {
        var output = _host.Run("""
            new {doc}
            place Soul as s
            place Number Slider as n
            set n.max 1
            set n.digits 2
            wire n s.Initiative
            pump
            set n 0.9
            solve
            pump
            print s
            objects
            save
            open {doc}
            pump
            print Soul
            objects
            """);
        // The echo of the open command splits the output into the state before the save and the
        // state after the reopen.
        var reopened = output.IndexOf("> open", StringComparison.Ordinal);
        Assert.Contains("Active Soul: 1 item(s)\n    {0} Custom · Deutsch", output.Substring(0, reopened));
        // The slider value 0.9 with two digits reaches the project file as 0.90.
        Assert.Contains("Initiative: 0.90", _host.ReadProjectFile("agent/behavior/ACTIVE_SOUL.md"));
        var after = output.Substring(reopened);
        Assert.Contains("Active Soul: 1 item(s)\n    {0} Custom · Deutsch", after);
        // Same objects, places, ids and wires (aliases aside) after the GH_IO round trip.
        Assert.Equal(Objects(output.Substring(0, reopened)), Objects(after));
        Assert.Contains("Initiative <- Slider.Number Slider", after);
        Assert.EndsWith("done", output.TrimEnd());
    }

    /// <summary>
    /// Carriage returns are removed so that splitting on '\n' works for either line ending.
    /// </summary>
    private static IEnumerable<string> Lines(string output) => output.Replace("\r", "").Split('\n');

    /// <summary>
    /// Takes the text after the last "&gt; objects" echo and drops the echo line itself. It keeps
    /// object lines starting with '#' and wire lines starting with four spaces, and removes the
    /// second word of each object line, e.g. "#2 n Number Slider" becomes "#2 Number Slider".
    /// </summary>
    private static List<string> Objects(string output) => Lines(output.Substring(output.LastIndexOf("> objects", StringComparison.Ordinal)))
        .Skip(1).TakeWhile(l => l.StartsWith('#') || l.StartsWith("    ")).Select(l => Regex.Replace(l, @"^#(\d+) \S+ ", "#$1 ")).ToList();
}
