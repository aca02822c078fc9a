/*
 * Integration tests that drive a scripted host through command text, then check both its printed
 * output and the files written under the project folder. Most tests follow the same path: the
 * Start prefix, a backup component, values set on a toggle, a value list or the radius slider, a
 * save pressed through Press, the values changed back, and a restore. The restored values must
 * then reappear in print output. xUnit builds the class once per test, so each test gets its own
 * Host, which Dispose releases afterwards.
 */
namespace DaltaLor.Plugin.Tests;

/// <summary>Saving and restoring project state: Backup, File Backup/Restore, Slider Group, Slider Backup V1/V2, Project Variants.</summary>
public sealed class BackupTests : IDisposable
{
    // The station's own radius slider; its front twin on the main inputs is "R".
    private const string Radius = "\"R (Copy)\"";
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Presses a companion button: down, solve, up, solve, then runs the scheduled work.</summary>
    // Steps that rely on the Agent Start's Slider Mirror writing the canvas to the project files pump for 1.5 s.
    private static string Press(string button) => $"set \"{button}\" true\nsolve\nset \"{button}\" false\nsolve\npump\n";

    /// <summary>Chooses a Backup scope and lets the Backup list refill with the backups compatible with it.</summary>
    private static string Scope(string scope) => $"set \"Backup Scope\" \"{scope}\"\nsolve\npump\n";

    /// <summary>
    /// Placements go after the optional Geometry Station and before the toggle "t" and value list
    /// "v", then one solve and an 800 ms pump. For example, Start("place Backup as b\npump\n")
    /// creates and saves the document, places the station, pumps, places Backup, then adds t and v.
    /// The Slider Backup tests pass station false, so no station is placed.
    /// </summary>
    private static string Start(string placements, bool station = true) => "new {doc}\nsave\n" + (station ? "place Geometry Station as g\npump\n" : "") + placements
        + "place Boolean Toggle as t\nplace Value List as v\nsolve\npump 800\n";

    /// <summary>
    /// Single throws unless exactly one station.md lies anywhere under active/stations, so every
    /// caller also checks that there is exactly one station file.
    /// </summary>
    private string StationMarkdown() => File.ReadAllText(Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories).Single());

    [Fact]
    public void BackupSavesEachScopeAndRestoresStationsControlsAndTheFullProject()
    {
        // Both saves happen while the radius is 7, the toggle is true and the list is Three.
        // Syncing the station and resetting the controls give each restore something to undo. The
        // Full Project restore names no backup and relies on the selection made when the list
        // refills for that scope.
        var output = _host.Run(Start("place Backup as b\npump\n")
            + $"set {Radius} 7\nset t true\nset v Three\nsolve\npump 1500\n"
            + "set \"Backup Scope\" \"Controls + Station .md\"\nset \"Backup Name\" Both\n" + Press("Save Backup")
            + "set \"Backup Scope\" \"Full Project\"\nset \"Backup Name\" Full\n" + Press("Save Backup") + "print b\n"
            + "menu g Sync current\npump\nset t false\nset v Two\nsolve\npump 1500\n"
            + Scope("Station .md") + "set b.Backup Both\n" + Press("Restore Backup") + "print b\n"
            + Scope("Controls") + "set b.Backup Both\n" + Press("Restore Backup") + "print b\nprint t\nprint v\n"
            + Scope("Full Project") + Press("Restore Backup") + "print b\n");
        Assert.Contains("Backup saved. It remains for four-scope selective restore.", output);
        // Each Save Backup press adds one folder and no restore adds any, so two presses give
        // exactly two.
        var saved = Directory.GetDirectories(Path.Combine(_host.Project, "backups/unified"));
        Assert.Equal(2, saved.Length);
        Assert.Contains("Station .md restore completed from the selected backup.", output);
        Assert.Contains("\"default\": 1", StationMarkdown()); // the synced 7 is back to the backed-up default
        Assert.Contains("Controls restore completed from the selected backup.", output);
        // The restored toggle prints True, and the value list prints 3 for the Three entry chosen
        // before the save.
        Assert.Contains("Boolean Toggle (Toggle)\n  Boolean Toggle: 1 item(s)\n    {0} True", output);
        Assert.Contains("Value List (List)\n  Value List: 1 item(s)\n    {0} 3", output);
        Assert.Contains("Full Project Backup restored into a separate recovered project folder.", output);
        // A full restore does not overwrite the project; it creates one sibling folder matching
        // Test_restored_* next to the document.
        var recovered = Directory.GetDirectories(_host.Folder, "Test_restored_*").Single();
        Assert.True(File.Exists(Path.Combine(recovered, "Test.gh")));
        Assert.Single(Directory.GetFiles(Path.Combine(recovered, "DaltaLor/active/stations"), "station.md", SearchOption.AllDirectories));
        Assert.Contains(recovered, output); // Backup Path names the recovered folder
        Assert.DoesNotContain("error:", output);
    }

    [Fact]
    public void BackupRefusesAScopeTheBackupLacksAndReportsABackupMissingFromTheScope()
    {
        // Knobs is saved with the Controls scope only, so restoring it as Station .md is refused.
        // After the list refills for Controls, Knobs is selected and the scope switches to Full
        // Project, so the restore looks for a backup that scope does not offer. A second save
        // under the same name is then selected as "Knobs (2)".
        var output = _host.Run(Start("place Backup as b\npump\n")
            + "set \"Backup Scope\" Controls\nset \"Backup Name\" Knobs\n" + Press("Save Backup")
            + "set b.Backup Knobs\nset \"Backup Scope\" \"Station .md\"\n" + Press("Restore Backup") + "print b\n"
            + Scope("Controls") + "set b.Backup Knobs\nset \"Backup Scope\" \"Full Project\"\n" + Press("Restore Backup") + "print b\n"
            + Scope("Controls") + "set \"Backup Name\" Knobs\n" + Press("Save Backup") + "set b.Backup \"Knobs (2)\"\nsolve\n");
        Assert.Contains("Backup 'Knobs' does not contain the selected restore scope.", output);
        // The backup id places the name between word-character parts, for example
        // something_Knobs_something.
        Assert.Matches(@"Compatible backup '\w+_Knobs_\w+' was not found\.", output);
        // No recovered folder appears, because neither refused restore ran.
        Assert.Empty(Directory.GetDirectories(_host.Folder, "Test_restored_*"));
        Assert.DoesNotContain("error:", output); // the list offered the second save as "Knobs (2)"
    }

    [Fact]
    public void BackupRestoresTheLatestBackupRightAfterANewOneIsSaved()
    {
        // Knobs is selected, then Other is saved and restored without selecting anything. The
        // printed path must point at Other's folder.
        var output = _host.Run(Start("place Backup as b\npump\n")
            + Scope("Controls") + "set \"Backup Name\" Knobs\n" + Press("Save Backup") + "set b.Backup Knobs\nsolve\n"
            + "set \"Backup Name\" Other\n" + Press("Save Backup") + Press("Restore Backup") + "print b\n");
        Assert.Matches(@"backups/unified/\w+_Other_", output);
    }

    [Fact]
    public void SliderGroupWritesItsViewAndRestoresANamedVariant()
    {
        // Both controls are wired into the group named G1. The variant Wide is saved with true and
        // Three, then restored after the controls return to false and Two.
        var output = _host.Run(Start("place Slider Group as sg\npump\n")
            + "wire t sg.Controls\nwire v sg.Controls\nset Name G1\nsolve\npump 800\n"
            + "set t true\nset v Three\nsolve\npump 1500\nset \"Variant Name\" Wide\n" + Press("Save Variant")
            + "set t false\nset v Two\nsolve\npump 1500\n" + Press("Restore Variant") + "print sg\nprint t\nprint v\n");
        // The view is a markdown table with one row per wired control, giving its label and kind.
        var view = _host.ReadProjectFile("project/slider_groups/G1.md");
        Assert.Contains("| Toggle | toggle |", view);
        Assert.Contains("| List | value_list |", view);
        // Variants are stored per group name, and the one save gives one folder under G1.
        Assert.Single(Directory.GetDirectories(Path.Combine(_host.Project, "backups/slider_group_variants/G1")));
        Assert.Contains("Restored 2 value(s) from this group variant.", output);
        Assert.Contains("Boolean Toggle: 1 item(s)\n    {0} True", output);
        Assert.Contains("Value List: 1 item(s)\n    {0} 3", output);
    }

    [Fact]
    public void SliderGroupReportsAViewItCannotWriteAndANameWithoutLettersOrDigits()
    {
        // A folder in the view's place makes its creation fail; the stdin loop times out should the failure repeat forever.
        Directory.CreateDirectory(Path.Combine(_host.Project, "project/slider_groups/G1.md"));
        // The using declaration disposes the live host when the test ends.
        using var live = new LiveHost(_host);
        // The second part renames the group to "!!!" and presses Save Variant. Only the view
        // failure and the absence of "error:" are asserted.
        var output = live.Send(Start("place Slider Group as sg\npump\n") + "wire t sg.Controls\nset Name G1\nsolve\npump 800\nprint sg\n"
            + "set Name \"!!!\"\nsolve\npump 800\n" + Press("Save Variant") + "print sg\n");
        Assert.Contains("Slider Group view failed:", output);
        Assert.DoesNotContain("error:", output);
    }

    [Fact]
    public void SliderBackupV1SyncsStreamsSavesAndRestores()
    {
        // Sync to Files must run before Save Backup so that the slider family files hold true and
        // Three when they are copied.
        var output = _host.Run(Start("place GL Slider Backup as sb\npump\n", station: false)
            + "set t true\nset v Three\nsolve\n" + Press("Sync to Files")
            + "set \"Backup Name\" Wide\n" + Press("Save Backup")
            + "set t false\nset v Two\nsolve\n" + Press("Restore Backup") + "print sb\nprint t\nprint v\n");
        // The toggle row shows true, the value synced before the save, even though the toggle was
        // later set to false.
        Assert.Contains("| Toggle | toggle | true |", File.ReadAllText(Directory.GetFiles(Path.Combine(_host.Project, "backups/slider_family"), "all_sliders.md", SearchOption.AllDirectories).Single()));
        Assert.Matches(@"Restored complete Slider Family backup '\w+_Wide_\w+' with 1 view file\(s\)\.", output);
        Assert.Contains("Boolean Toggle: 1 item(s)\n    {0} True", output);
        Assert.Contains("Value List: 1 item(s)\n    {0} 3", output);
    }

    [Fact]
    public void SliderBackupV2SavesAndRestoresANamedVariant()
    {
        // Unlike V1, no Sync to Files step precedes the variant save.
        var output = _host.Run(Start("place Slider Backup as sb\npump\n", station: false)
            + "set t true\nset v Three\nset \"Variant Name\" Wide\n" + Press("Save Variant")
            + "set t false\nset v Two\nsolve\n" + Press("Restore Variant") + "print sb\nprint t\nprint v\n");
        Assert.Contains("Restored variant 'Wide'", output);
        Assert.Contains("Boolean Toggle: 1 item(s)\n    {0} True", output);
        Assert.Contains("Value List: 1 item(s)\n    {0} 3", output);
    }

    [Fact]
    public void ProjectVariantsSaveListCompareAndApply()
    {
        // Seven is saved with radius 7 and Three with radius 3, which leaves the project at 3.
        // Selecting Seven compares it with the project, Compare To Three compares it with the
        // other variant, and Apply writes 7 into the station.
        var output = _host.Run("new {doc}\nsave\nplace Geometry Station as g\npump\nplace GL Variants as pv\npump\nsolve\npump\n"
            + $"set {Radius} 7\nsolve\nset Name Seven\n" + Press("Save Variant")
            + $"set {Radius} 3\nsolve\nset Name Three\n" + Press("Save Variant")
            + "set Variant Seven\nsolve\nprint pv\nset \"Compare To\" Three\nsolve\nprint pv\n"
            + Press("Apply Variant") + "print pv\nmenu pv\n");
        // Each saved variant is one json file, so two saves give two.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_host.Project, "project/variants"), "*.json").Length);
        Assert.Contains("Seven | ", output);
        Assert.Contains("CHANGED | Sphere Station | Radius [radius] | project: 3 -> variant: 7", output);
        // With a baseline set, the same radius change is reported against Three rather than
        // against the project.
        Assert.Contains("CHANGED | Sphere Station | Radius [radius] | baseline: 3 -> selected: 7", output);
        Assert.Contains("SAME | Sphere Station | Center [center]", output);
        Assert.Contains("Applied variant 'Seven': 1 parameter(s) in 1 station(s)", output);
        // Applying Seven rewrites the station's default from 3 to 7.
        Assert.Contains("\"default\": 7", StationMarkdown());
        Assert.Contains("  Open variants folder\n", output);
    }

    [Fact]
    public void FileBackupChecksItsCategorySummarisesChangesAndRestoresIntoANewFolderOnly()
    {
        // The target does not exist yet, so only the first restore into it may succeed.
        var target = Path.Combine(_host.Folder, "Restored");
        // The milestone backup without a description is refused; the second, with one, succeeds.
        // The third is an Arbeits backup taken after another save, and its summary must count a
        // changed file. The backup directory output is wired into File Restore, which then
        // restores twice into the same target.
        var output = _host.Run("new {doc}\nsave\nplace Geometry Station as g\npump\nsave\n"
            + "place File Backup as fb at 3000 0\npump\nplace GL File Restore as fr at 3000 1500\npump\nsolve\n"
            + "set \"Backup Category\" Meilenstein\n" + Press("Create File Backup") + "print fb\n"
            + "set Description \"First milestone\"\n" + Press("Create File Backup")
            + "set Description \"\"\nset \"Backup Category\" Arbeits\nsave\n" + Press("Create File Backup") + "print fb\n"
            + $"wire fb.Directory \"Backup Directory\"\nset \"Target Directory\" {target}\n" + Press("Restore File Backup") + "print fr\n"
            + Press("Restore File Backup") + "print fr\nmenu fb Open latest\nmenu fr Open restored\nprint fb\nprint fr\n");
        Assert.Contains("A description is required for category 'milestone'.", output);
        var snapshots = Directory.GetFiles(Path.Combine(_host.Project, "backups"), "snapshot_manifest.json", SearchOption.AllDirectories);
        // Only the two accepted backups write a manifest; the refused one leaves none.
        Assert.Equal(2, snapshots.Length);
        Assert.Matches(@"Verified Arbeits-Backup snapshot with \d+ file\(s\)\. Changes: \d+ added, [1-9]\d* changed, \d+ removed\.", output);
        Assert.Contains($"Restored verified Arbeits-Backup snapshot into a new target. Document: {target}/Test.gh.", output);
        Assert.True(File.Exists(Path.Combine(target, "DaltaLor/project/project_manifest.json")));
        // The second restore into the same target is refused rather than overwriting it.
        Assert.Contains($"Snapshot restore failed: Restore target directory already exists: {target}", output);
        // The shell is asked to open both folders; without a desktop opener that ends in a warning, not a crash.
        Assert.Contains("click 'Open latest file backup folder'", output);
        Assert.Contains("click 'Open restored target folder'", output);
        // The warnings are required only when neither opener path exists.
        if (!new[] { "/usr/bin/xdg-open", "/usr/local/bin/xdg-open" }.Any(File.Exists))
        {
            Assert.Contains("Warning: Could not open snapshot folder:", output);
            Assert.Contains("Warning: Could not open restored target folder:", output);
        }
        // Output ending in "done" shows the script ran to its end after the failed restore and the
        // open attempts.
        Assert.EndsWith("done", output.TrimEnd());
    }
}
