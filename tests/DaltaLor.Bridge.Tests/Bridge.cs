/*
 * Test helpers that start DaltaLor.AcpBridge.dll under dotnet with redirected standard streams,
 * exchange newline-delimited JSON-RPC 2.0 messages with it, and build a throwaway project folder
 * and small PDF, XLSX and PNG files for the bridge to read. Bridge.Request writes one numbered
 * request line and reads exactly one stdout line as its reply, asserting the ids match. Call and
 * CallJson build tool invocations on top of Request. Run starts a separate process whose input is
 * closed at once and returns its exit code and stderr text. Project roots its files in a folder
 * named DaltaLor inside a fresh temp directory and deletes that directory on Dispose.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaLor.Bridge.Tests;

/// <summary>The bridge as an agent starts it: a process fed one JSON-RPC message a line.</summary>
internal sealed class Bridge : IDisposable
{
    private static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "DaltaLor.AcpBridge.dll");
    private readonly Process _process;
    private int _id;

    public Bridge(params string[] arguments)
    {
        _process = Process.Start(Start(arguments))!;
    }

    public static ProcessStartInfo Start(params string[] arguments)
    {
        // UTF8Encoding(false) writes no byte-order mark, so the first line the bridge reads starts
        // directly with the JSON text rather than with a BOM.
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), UseShellExecute = false,
        };
        start.ArgumentList.Add(Dll);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return start;
    }

    public static (int ExitCode, string Error) Run(params string[] arguments)
    {
        using var process = Process.Start(Start(arguments))!;
        // Closing input first gives the bridge end-of-input at once. Reading stderr to the end
        // before WaitForExit keeps the child from stalling on a full error pipe.
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    public JsonNode Request(string method, object? parameters = null)
    {
        // Ids start at 1 and rise by one per request on this instance, so each reply can be paired
        // with the request just sent.
        var id = ++_id;
        Send(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
        var reply = JsonNode.Parse(_process.StandardOutput.ReadLine()!)!;
        // The cast throws if the reply has no id, and the assertion fails if the line belongs to
        // another message.
        Assert.Equal(id, (int)reply["id"]!);
        return reply;
    }

    /// <summary>Calls a tool; returns its content items, or throws with the JSON-RPC error message.</summary>
    public JsonArray Call(string tool, object arguments)
    {
        var reply = Request("tools/call", new { name = tool, arguments });
        // A JSON-RPC error object becomes a BridgeError carrying its message. Otherwise the tool's
        // items are read from result.content.
        if (reply["error"] is { } error)
            throw new BridgeError((string)error["message"]!);
        return reply["result"]!["content"]!.AsArray();
    }

    /// <summary>
    /// Parses the text of the first content item as JSON. For example, an item whose text is
    /// {"ok":true} yields an object with ok set to true.
    /// </summary>
    public JsonNode CallJson(string tool, object arguments) => JsonNode.Parse((string)Call(tool, arguments)[0]!["text"]!)!;

    public void Dispose()
    {
        _process.StandardInput.Close();
        // Closing input asks the bridge to finish. If it is still running after 10 seconds, it is
        // killed along with its child processes.
        if (!_process.WaitForExit(10000))
            _process.Kill(true);
        _process.Dispose();
    }
}

internal sealed class BridgeError(string message) : Exception(message);

/// <summary>A project folder named DaltaLor with the files a user would have.</summary>
internal sealed class Project : IDisposable
{
    public Project()
    {
        // The inner folder is named DaltaLor so the project's folder name is fixed. Dispose
        // deletes the random temp parent, which removes everything below it.
        Root = Path.Combine(Directory.CreateTempSubdirectory("daltalor-bridge").FullName, "DaltaLor");
        Write("project/project_manifest.json", "{}");
        Write("AGENTS.md", "# Agents\nThe station reads its width.\n");
        Write("agent/acp/current-human-instruction.txt", "Please write notes.md with the bridge plan and save it.");
    }

    public string Root { get; }

    public string Write(string relativePath, string text) => Write(relativePath, Encoding.UTF8.GetBytes(text));

    public string Write(string relativePath, byte[] bytes)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(Root)!, true);

    /// <summary>A small PDF with one Helvetica text line on each page.</summary>
    public static byte[] Pdf(params string[] pageTexts)
    {
        // Object numbers are list positions plus one: 1 is the catalog, 2 is the page tree (filled
        // in after the pages are known), and 3 is the font.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var text in pageTexts)
        {
            // Texts go into the PDF string unescaped, and Length counts chars as bytes. The file
            // holds together only for ASCII texts without parentheses or backslashes.
            var stream = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET";
            objects.Add($"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream");
            // After the stream is added, objects.Count equals that stream's object number. For the
            // first page the stream is 4, this page refers to 4 0 R, and once added the page
            // itself becomes 5, the kid 5 0 R.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // StringBuilder length equals the byte offset here because the output is encoded as
            // ASCII, one byte per char.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The table starts with the usual free entry for object 0, so it has one more entry than
        // there are objects, matching /Size.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>A one-sheet workbook ("Sizes") whose cells hold inline strings.</summary>
    public static byte[] Xlsx(params string[][] rows)
    {
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var sheet = new StringBuilder($"<worksheet xmlns=\"{Main}\"><sheetData>");
        for (var r = 0; r < rows.Length; r++)
        {
            sheet.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Append($"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{rows[r][c]}</t></is></c>");
            sheet.Append("</row>");
        }
        var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing it
        // first writes the zip's central directory, which ToArray then includes.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            Add("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Relations}\"><sheets><sheet name=\"Sizes\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Add("xl/worksheets/sheet1.xml", sheet.Append("</sheetData></worksheet>").ToString());
        }
        return memory.ToArray();
    }

    /// <summary>A 2 x 1 PNG (RGB, no filter).</summary>
    public static byte[] Png()
    {
        // A PNG chunk is the data length (4 bytes big-endian, data only), the type, the data, then
        // a CRC over type plus data.
        static byte[] Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            return BigEndian(data.Length).Concat(body).Concat(BigEndian((int)Crc(body))).ToArray();
        }
        // IHDR holds width 2 and height 1, followed by bit depth, colour type, compression, filter
        // and interlace bytes.
        var header = BigEndian(2).Concat(BigEndian(1)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray();
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            zlib.Write([0, 255, 0, 0, 0, 0, 255]);
        // The fixed eight-byte PNG signature comes first, then the IHDR, IDAT and IEND chunks in
        // that order.
        return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }
            .Concat(Chunk("IHDR", header)).Concat(Chunk("IDAT", compressed.ToArray())).Concat(Chunk("IEND", [])).ToArray();
    }

    /// <summary>
    /// PNG stores its integers most significant byte first. For example, 2 becomes 0, 0, 0, 2.
    /// </summary>
    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    /// <summary>
    /// CRC-32 as PNG uses it: reflected polynomial 0xEDB88320, a register starting at all ones, and
    /// the result complemented.
    /// </summary>
    private static uint Crc(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
