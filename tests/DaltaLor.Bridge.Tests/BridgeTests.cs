/*
 * Checks the project-file bridge by running it as a separate process and talking to it over
 * JSON-RPC. Each test gets a fresh project root from the Project helper and starts a Bridge with
 * command-line arguments. It then sends raw messages or tool calls and inspects the JSON result. A
 * refused call surfaces as a BridgeError whose message the tests match. The tests cover start-up
 * argument checks, the handshake, reads and searches confined to the root, writes gated by an
 * authorization excerpt and the file's SHA-256, canvas plan parsing, reference images, tables and
 * PDFs, and approved-folder mode.
 */
using System.Text.Json.Nodes;

namespace DaltaLor.Bridge.Tests;

public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Passed as authorizationExcerpt on writes and expected to pass the bridge's exact-fragment
    /// check, whereas "delete everything" in the write test is refused; the canvas plan test also
    /// embeds it in its humanTask.
    /// </summary>
    private const string Excerpt = "write notes.md with the bridge plan";
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test works in its own
    /// project root, and Dispose hands it back.
    /// </summary>
    private readonly Project _project = new();

    public void Dispose() => _project.Dispose();

    [Fact]
    public void StartRefusesArgumentsWithoutExactlyOneExistingRoot()
    {
        // A fresh existing directory that is not a generated root: it serves both as a second root
        // and as an existing directory that must still be refused.
        var other = Directory.CreateTempSubdirectory().FullName;
        // No arguments at all count as zero roots.
        Assert.Contains("exactly one of --root", Bridge.Run().Error);
        // A root together with an approved folder counts as two choices and is refused the same
        // way as none.
        Assert.Contains("exactly one of --root", Bridge.Run("--root", _project.Root, "--approved-folder", other).Error);
        Assert.Contains("missing its root directory", Bridge.Run("--root").Error);
        // A path that does not exist under the temporary directory, so the refusal is about the
        // directory not existing.
        Assert.Contains("existing root directory", Bridge.Run("--root", Path.Combine(other, "DaltaLor")).Error);
        // The directory exists but was never generated; this case must end with exit code 2.
        var (exitCode, error) = Bridge.Run("--root", other);
        Assert.Equal(2, exitCode);
        Assert.Contains("only an existing generated DaltaLor root", error);
    }

    [Fact]
    public void AnswersTheMcpHandshakeAndRefusesUnknownMethods()
    {
        using var bridge = new Bridge("--root", _project.Root);
        Assert.Equal("daltalor-project-files", (string)bridge.Request("initialize")["result"]!["serverInfo"]!["name"]!);
        // A notification carries no id and gets no reply, so it is sent with Send instead of
        // Request.
        bridge.Send("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        var tools = bridge.Request("tools/list")["result"]!["tools"]!.AsArray().Select(tool => (string)tool!["name"]!).ToArray();
        // The tool list is fixed at eight entries, and the write tool must be among them.
        Assert.Equal(8, tools.Length);
        Assert.Contains("daltalor_write_text", tools);
        // A message that is not an object, or a call whose params are not an object, leaves the bridge running.
        bridge.Send("[1,2]");
        // The 5 passed here becomes params that are not an object, so the call has no tool name
        // and returns an error instead of stopping the bridge.
        Assert.Contains("requires a tool name", (string)bridge.Request("tools/call", 5)["error"]!["message"]!);
        // ping answers with an empty result object.
        Assert.Empty(bridge.Request("ping")["result"]!.AsObject());
        Assert.Contains("Unsupported DaltaLor MCP method 'resources/list'", (string)bridge.Request("resources/list")["error"]!["message"]!);
    }

    [Fact]
    public void ListsReadsAndSearchesInsideTheRootOnly()
    {
        // The mirror file is written before the bridge starts, so it already exists when the
        // bridge lists, reads or searches the root.
        _project.Write("canvas/graph.full.json", """{"nodes":[{"id":"n1","name":"Width"}]}""");
        using var bridge = new Bridge("--root", _project.Root);
        // "." lists the root itself, which holds the AGENTS.md that the Project helper writes.
        Assert.Contains("AGENTS.md", (string)bridge.Call("daltalor_list", new { relativeDirectory = "." })[0]!["text"]!);
        var read = bridge.CallJson("daltalor_read_text", new { relativePath = "AGENTS.md" });
        Assert.Contains("reads its width", (string)read["content"]!);
        // The hash is returned as hex, so SHA-256's 32 bytes give 64 characters.
        Assert.Equal(64, ((string)read["sha256"]!).Length);
        Assert.Contains("AGENTS.md:2:", (string)bridge.Call("daltalor_search_text", new { query = "width" })[0]!["text"]!);
        // A relative path that climbs out of the root is refused even though it is relative.
        Assert.Throws<BridgeError>(() => bridge.Call("daltalor_read_text", new { relativePath = "../outside.txt" }));
    }

    [Fact]
    public void WritesOnlyWhatTheHumanInstructionAuthorizes()
    {
        using var bridge = new Bridge("--root", _project.Root);
        // A file that does not exist yet is created without expectedSha256.
        var first = bridge.CallJson("daltalor_write_text", new { relativePath = "notes.md", content = "one\n", authorizationExcerpt = Excerpt });
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(_project.Root, "notes.md")));

        // An existing file is replaced only with its current SHA-256, and the old text is kept as a backup.
        Assert.Throws<BridgeError>(() => bridge.Call("daltalor_write_text", new { relativePath = "notes.md", content = "two\n", authorizationExcerpt = Excerpt }));
        // Replacing the file needs the sha256 returned by the first write.
        var second = bridge.CallJson("daltalor_write_text", new { relativePath = "notes.md", content = "two\n", expectedSha256 = (string)first["sha256"]!, authorizationExcerpt = Excerpt });
        // The backup path in the result is relative to the root and holds the text that was there
        // before.
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(_project.Root, (string)second["backupRelativePath"]!)));

        // A refused excerpt must leave no file behind, as the next assertion checks.
        var refused = Assert.Throws<BridgeError>(() => bridge.Call("daltalor_write_text", new { relativePath = "other.md", content = "x", authorizationExcerpt = "delete everything" }));
        Assert.Contains("not an exact fragment", refused.Message);
        Assert.False(File.Exists(Path.Combine(_project.Root, "other.md")));
    }

    [Fact]
    public void CanvasPlansAreParsedBeforeTheyAreWritten()
    {
        using var bridge = new Bridge("--root", _project.Root);
        // The plan has a 64-character sourceGraphSha256 and no graph mirror exists, yet the write
        // succeeds, so writing checks the plan's shape and not its hash.
        var plan = new JsonObject
        {
            ["schema"] = "daltalor-canvas-plan/v1", ["planId"] = Guid.NewGuid().ToString(), ["sourceGraphSha256"] = new string('A', 64),
            ["humanTask"] = "Please " + Excerpt, ["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["operations"] = new JsonArray(new JsonObject { ["op"] = "create_scribble", ["ref"] = "note", ["x"] = 10, ["y"] = 20, ["text"] = "Plan" }),
        };
        // A .json file under canvas/requests/pending is parsed as a canvas plan before it is
        // written.
        var pending = "canvas/requests/pending/plan.json";
        var written = bridge.CallJson("daltalor_write_text", new { relativePath = pending, content = plan.ToJsonString(), authorizationExcerpt = Excerpt });
        Assert.Equal(pending, (string)written["relativePath"]!);
        Assert.True(File.Exists(Path.Combine(_project.Root, pending)));

        // Renaming the only operation to an unknown op turns the same plan into one that parsing
        // must reject.
        plan["operations"]![0]!["op"] = "explode";
        var rejected = Assert.Throws<BridgeError>(() => bridge.Call("daltalor_write_text", new { relativePath = "canvas/requests/pending/bad.json", content = plan.ToJsonString(), authorizationExcerpt = Excerpt }));
        Assert.Contains("Unsupported Canvas operation 'explode'", rejected.Message);
    }

    [Fact]
    public void ReadsReferenceImagesAndTables()
    {
        // A PNG, a CSV and an XLSX with the same header and data row are placed under
        // geometry_references/user, where the reference tools read.
        _project.Write("geometry_references/user/sketch.png", Project.Png());
        _project.Write("geometry_references/user/sizes.csv", "part,width\nplate,120\n");
        _project.Write("geometry_references/user/sizes.xlsx", Project.Xlsx(["part", "width"], ["plate", "120"]));
        using var bridge = new Bridge("--root", _project.Root);
        // The image result holds two content items: JSON text with metadata such as width, which
        // is 2 for Project.Png, and the image with its MIME type.
        var image = bridge.Call("daltalor_read_image", new { projectDirectory = _project.Root, relativePath = "geometry_references/user/sketch.png" });
        Assert.Equal(2, (int)JsonNode.Parse((string)image[0]!["text"]!)!["width"]!);
        Assert.Equal("image/png", (string)image[1]!["mimeType"]!);

        // A CSV is read by giving the sheet name "CSV".
        var csv = bridge.CallJson("daltalor_read_table", new { projectDirectory = _project.Root, relativePath = "geometry_references/user/sizes.csv", sheet = "CSV" });
        // Cells are addressed as R<row>C<column>, so R2C2 is row 2, column 2: the "120" under
        // width.
        Assert.Contains(csv["Cells"]!.AsArray(), cell => (string)cell!["Address"]! == "R2C2" && (string)cell["Value"]! == "120");
        // rowCount 1 keeps only the first row, so exactly the header cells part and width come
        // back, in order.
        var xlsx = bridge.CallJson("daltalor_read_table", new { projectDirectory = _project.Root, relativePath = "geometry_references/user/sizes.xlsx", sheet = "Sizes", rowCount = 1 });
        Assert.Equal(["part", "width"], xlsx["Cells"]!.AsArray().Select(cell => (string)cell!["Value"]!));
        // A rowCount of 501 is outside the allowed range and fails with TABLE_RANGE.
        Assert.Contains("TABLE_RANGE", Assert.Throws<BridgeError>(() => bridge.Call("daltalor_read_table", new { projectDirectory = _project.Root, relativePath = "geometry_references/user/sizes.csv", sheet = "CSV", rowCount = 501 })).Message);
    }

    [Fact]
    public void ReturnsARenderImageForAWaitingViewportRequest()
    {
        // A viewport input and a request file for view_01 make a render request that is waiting
        // for its image.
        _project.Write("rendering/viewport_inputs/view_01.png", Project.Png());
        _project.Write("rendering/requests/view_01.md", "# Render request\n");
        using var bridge = new Bridge("--root", _project.Root);
        // The image is sent as a data URL, with the MIME prefix in front of the base64 text.
        var image = "data:image/png;base64," + Convert.ToBase64String(Project.Png());
        bridge.Call("daltalor_return_render_image", new { projectDirectory = _project.Root, captureName = "view_01", imageBase64 = image, authorizationExcerpt = Excerpt });
        // The image is stored as <capture>_render.png in rendering/incoming, and an import record
        // with the same name goes to rendering/imports.
        Assert.True(File.Exists(Path.Combine(_project.Root, "rendering/incoming/view_01_render.png")));
        Assert.Contains("daltalor-render-result-import/v1", File.ReadAllText(Path.Combine(_project.Root, "rendering/imports/view_01.json")));
    }

    [Fact]
    public void ReadsPdfPagesThroughTheLocalReader()
    {
        // A two-page PDF, and a file with a .pdf name whose content is not a PDF.
        _project.Write("geometry_references/user/plan.pdf", Project.Pdf("First floor", "Second floor"));
        _project.Write("geometry_references/user/fake.pdf", "not a pdf");
        using var bridge = new Bridge("--root", _project.Root);
        // Builds the call arguments for one page of a file under geometry_references/user.
        object Page(string file, int page) => new { projectDirectory = _project.Root, relativePath = "geometry_references/user/" + file, page };
        // Page 0 asks only for the page count.
        Assert.Equal(2, (int)bridge.CallJson("daltalor_read_pdf", Page("plan.pdf", 0))["pageCount"]!);
        // A real page returns JSON text with the extracted words plus a rendered PNG as base64
        // data.
        var second = bridge.Call("daltalor_read_pdf", Page("plan.pdf", 2));
        Assert.Contains("Second floor", (string)JsonNode.Parse((string)second[0]!["text"]!)!["text"]!);
        Assert.StartsWith("iVBORw0KGgo", (string)second[1]!["data"]!);

        // Content that is not a PDF fails with PDF_FORMAT whatever its file name says.
        Assert.Contains("PDF_FORMAT", Assert.Throws<BridgeError>(() => bridge.Call("daltalor_read_pdf", Page("fake.pdf", 1))).Message);
        // Pages count from 1, so page 3 of a two-page file is refused.
        Assert.Contains("Page outside PDF", Assert.Throws<BridgeError>(() => bridge.Call("daltalor_read_pdf", Page("plan.pdf", 3))).Message);
        // A file outside geometry_references fails with REFERENCE_PATH even though it lies inside
        // the root.
        Assert.Contains("REFERENCE_PATH", Assert.Throws<BridgeError>(() => bridge.Call("daltalor_read_pdf", new { projectDirectory = _project.Root, relativePath = "AGENTS.md", page = 1 })).Message);
    }

    [Fact]
    public void PdfWorkerReportsUnreadableInputOnItsOwn()
    {
        // The bridge is started in its PDF worker mode directly, with a truncated PDF header on
        // standard input.
        using var worker = System.Diagnostics.Process.Start(Bridge.Start("--reference-pdf-worker", "1"))!;
        worker.StandardInput.Write("%PDF-1.4 broken");
        worker.StandardInput.Close();
        // Standard error is read to the end before waiting, so the worker can finish writing and
        // exit.
        var error = worker.StandardError.ReadToEnd();
        worker.WaitForExit();
        Assert.Equal(1, worker.ExitCode);
        Assert.Contains("Unreadable or password-protected PDF", error);
    }

    [Fact]
    public void ApprovedFolderModeTakesAbsolutePathsInsideTheFolder()
    {
        // The parent of the generated root is approved, so AGENTS.md can be reached by absolute
        // path.
        var approved = Path.GetDirectoryName(_project.Root)!;
        using var bridge = new Bridge("--approved-folder", approved);
        var agents = Path.Combine(_project.Root, "AGENTS.md");
        Assert.Contains("reads its width", (string)bridge.CallJson("daltalor_read_text", new { relativePath = agents })["content"]!);
        // In this mode the write succeeds with the excerpt "any", outside any generated root.
        bridge.Call("daltalor_write_text", new { relativePath = Path.Combine(approved, "free.md"), content = "free\n", authorizationExcerpt = "any" });
        Assert.Equal("free\n", File.ReadAllText(Path.Combine(approved, "free.md")));
        // An absolute path outside the approved folder is refused.
        Assert.Throws<BridgeError>(() => bridge.Call("daltalor_read_text", new { relativePath = "/etc/hostname" }));
    }
}
