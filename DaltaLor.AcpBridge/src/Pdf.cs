using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

/// <summary>
/// Result passed from the worker to the caller as JSON. Page is 1-based, and 0 means an overview
/// that carries only Pages, with zero size and no image. Width and Height are the rendered pixel
/// size, and PngBase64 holds the encoded page image.
/// </summary>
internal sealed record PdfPageResult(int Pages, int Page, string Text, bool TextTruncated, int Width, int Height, string? PngBase64);

/// <summary>
/// Bounded local PDF reader. PDFium is loaded only from the local DaltaLor.pdfium library in a separate worker process; never downloaded.
/// </summary>
internal static class PdfReferenceWorker
{
    internal const string ToolName = "daltalor_read_pdf";
    /// <summary>
    /// Lib is a logical name. Run maps it to the DLL beside the app through a DllImport resolver,
    /// so none of these imports may be called before that resolver is installed.
    /// </summary>
    private const string Lib = "DaltaLor.pdfium";
    [DllImport(Lib)] private static extern void FPDF_InitLibrary();
    [DllImport(Lib)] private static extern void FPDF_DestroyLibrary();
    /// <summary>
    /// A password pointer of 0 passes no password, so encrypted files fail to load.
    /// </summary>
    [DllImport(Lib)] private static extern nint FPDF_LoadMemDocument64(nint data, nuint size, nint password);
    [DllImport(Lib)] private static extern uint FPDF_GetLastError();
    [DllImport(Lib)] private static extern int FPDF_GetPageCount(nint doc);
    [DllImport(Lib)] private static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Lib)] private static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Lib)] private static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Lib)] private static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] private static extern void FPDF_CloseDocument(nint doc);
    [DllImport(Lib)] private static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Lib)] private static extern int FPDFText_CountChars(nint page);
    [DllImport(Lib)] private static extern int FPDFText_GetText(nint page, int start, int count, [Out] ushort[] result);
    [DllImport(Lib)] private static extern void FPDFText_ClosePage(nint page);
    [DllImport(Lib)] private static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Lib)] private static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Lib)] private static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib)] private static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Lib)] private static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Lib)] private static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);

    /// <summary>
    /// Checks the input, then starts this same assembly under dotnet with the worker flag and the
    /// page, streams the PDF to its stdin, and deserializes the JSON it prints on stdout. Time and
    /// memory limits are enforced from this side.
    /// </summary>
    internal static PdfPageResult Read(byte[] bytes, int page)
    {
        // Only the five-byte "%PDF-" signature is checked here; page 0 is accepted and requests
        // the overview.
        if (page < 0 || bytes.Length < 5 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            throw new InvalidDataException("PDF_FORMAT: PDF bytes and page >= 0 required (0 = overview).");
        string module = typeof(PdfReferenceWorker).Assembly.Location;
        var start = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add(module);
        start.ArgumentList.Add("--reference-pdf-worker");
        start.ArgumentList.Add(page.ToString(CultureInfo.InvariantCulture));
        using var child = Process.Start(start) ?? throw new IOException("PDF_WORKER: could not start reader.");
        // Both output pipes are drained concurrently while input is still being written, so a full
        // pipe buffer on either side cannot stall the child or this process.
        var output = child.StandardOutput.ReadToEndAsync();
        var error = child.StandardError.ReadToEndAsync();
        // Closing stdin after the write gives the worker's read loop its end of stream.
        var pump = Task.Run(async () => { await child.StandardInput.BaseStream.WriteAsync(bytes); child.StandardInput.Close(); });
        var sw = Stopwatch.StartNew();
        try
        {
            // Polls every 100 ms. Throwing here leaves through the finally block, which kills the
            // child.
            while (!child.WaitForExit(100))
            {
                // Refresh discards cached process data so WorkingSet64 reflects current memory.
                // 768L << 20 is 805,306,368 bytes.
                child.Refresh();
                if (sw.Elapsed.TotalSeconds > 25 || WorkingSet(child) > 768L << 20)
                    throw new InvalidDataException("PDF_BUDGET: reader exceeded 25 seconds or 768 MiB; choose a smaller PDF.");
            }
            // Rethrows any failure from writing the input.
            pump.GetAwaiter().GetResult();
            // On failure the worker writes only the exception message to stderr, which becomes the
            // text of this error.
            if (child.ExitCode != 0) throw new InvalidDataException("PDF_READ: " + error.GetAwaiter().GetResult());
            string json = output.GetAwaiter().GetResult();
            // 24 << 20 is 25,165,824 characters of JSON.
            if (json.Length > 24 << 20) throw new InvalidDataException("PDF_SIZE: output exceeds image budget.");
            return JsonSerializer.Deserialize<PdfPageResult>(json) ?? throw new InvalidDataException("PDF_READ: empty result.");
        }
        finally
        {
            if (!child.HasExited)
            {
                // Kills the whole process tree, then waits so the process is fully gone before
                // disposal.
                child.Kill(true);
                child.WaitForExit();
            }
        }
    }

    // On Linux the working set of a child that has just exited can't be read any more; it counts as none.
    private static long WorkingSet(Process child)
    {
        try { return child.WorkingSet64; }
        catch (InvalidOperationException) { return 0; }
    }

    /// <summary>
    /// Worker side. Reads the PDF from stdin, loads the local PDFium, and writes a PdfPageResult as
    /// JSON. It returns 0 on success, or 1 with only the error message written to stderr.
    /// </summary>
    internal static int Run(string pageText)
    {
        try
        {
            int page = int.Parse(pageText, CultureInfo.InvariantCulture);
            using var input = new MemoryStream();
            var stdin = Console.OpenStandardInput();
            byte[] chunk = new byte[64 << 10];
            int read;
            while ((read = stdin.Read(chunk)) > 0)
            {
                input.Write(chunk, 0, read);
                // The limit is checked after each 64 KiB chunk, so reading stops once the total
                // passes 33,554,432 bytes.
                if (input.Length > 32L << 20) throw new InvalidDataException("PDF exceeds 32 MiB.");
            }
            byte[] bytes = input.ToArray();
            string library = Path.Combine(AppContext.BaseDirectory, "DaltaLor.pdfium.dll");
            if (!File.Exists(library)) throw new InvalidDataException("Local PDF reader is not installed; no download attempted.");
            // Names other than Lib return IntPtr.Zero, which falls back to default resolution.
            NativeLibrary.SetDllImportResolver(typeof(PdfReferenceWorker).Assembly,
                (name, _, _) => name == Lib ? NativeLibrary.Load(library) : IntPtr.Zero);
            FPDF_InitLibrary();
            // Pinning keeps the GC from moving the array while PDFium reads from its address. The
            // array is released only after the document is closed.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            nint doc = 0, p = 0, text = 0, bitmap = 0;
            try
            {
                doc = FPDF_LoadMemDocument64(handle.AddrOfPinnedObject(), (nuint)bytes.Length, 0);
                if (doc == 0) throw new InvalidDataException("Unreadable or password-protected PDF (error " + FPDF_GetLastError() + ").");
                int count = FPDF_GetPageCount(doc);
                // Pages are 1-based here, so page == count is the last page.
                if (page < 0 || page > count) throw new InvalidDataException("Page outside PDF; use page 0 for overview.");
                if (page == 0)
                {
                    Console.Write(JsonSerializer.Serialize(new PdfPageResult(count, 0,
                        "Select one 1-based page to read its text and image.", false, 0, 0, null)));
                    return 0;
                }
                p = FPDF_LoadPage(doc, page - 1);
                if (p == 0) throw new InvalidDataException("Page could not be loaded.");
                float pw = FPDF_GetPageWidthF(p), ph = FPDF_GetPageHeightF(p);
                if (!float.IsFinite(pw) || !float.IsFinite(ph) || pw <= 0 || ph <= 0) throw new InvalidDataException("Invalid page dimensions.");
                // Allows at most 2 pixels per point and a longest side of about 2200 pixels. For
                // example, a 612×792 page gives min(2, 2.78) = 2, which renders at 1224×1584. An
                // 842×1191 page gives about 1.847, which renders at about 1556×2200.
                double scale = Math.Min(2, 2200 / Math.Max(pw, ph));
                int width = Math.Max(1, (int)Math.Ceiling(pw * scale)), height = Math.Max(1, (int)Math.Ceiling(ph * scale));
                text = FPDFText_LoadPage(p);
                // If the text page cannot be loaded, the result carries empty text.
                int totalChars = text == 0 ? 0 : FPDFText_CountChars(text);
                int wanted = Math.Clamp(totalChars, 0, 60000);
                // The extra slot holds the terminating NUL that FPDFText_GetText writes and
                // counts. Three characters return 4, and Take keeps 3.
                var units = new ushort[wanted + 1];
                int written = wanted == 0 ? 0 : FPDFText_GetText(text, 0, wanted, units);
                // UTF-16 code units are copied one to one, so surrogate pairs survive. A return of
                // 0 yields an empty string.
                string chars = new string(units.Take(Math.Max(0, written - 1)).Select(v => (char)v).ToArray());
                // Alpha 1 gives 4-byte BGRA pixels. Filling with 0xFFFFFFFF puts opaque white
                // under the page, so transparent areas come out white.
                bitmap = FPDFBitmap_Create(width, height, 1);
                if (bitmap == 0) throw new InvalidDataException("Page bitmap allocation failed.");
                FPDFBitmap_FillRect(bitmap, 0, 0, width, height, uint.MaxValue);
                // Flag 0x01 draws annotations; rotation 0 keeps the page's own orientation.
                FPDF_RenderPageBitmap(bitmap, p, 0, 0, width, height, 0, /*annotations*/0x01);
                int stride = FPDFBitmap_GetStride(bitmap);
                // Stride can exceed width × 4, so rows are copied with their padding. checked
                // throws OverflowException instead of wrapping.
                byte[] raw = new byte[checked(stride * height)];
                Marshal.Copy(FPDFBitmap_GetBuffer(bitmap), raw, 0, raw.Length);
                Console.Write(JsonSerializer.Serialize(new PdfPageResult(count, page, chars, totalChars > wanted, width, height,
                    Convert.ToBase64String(Png(raw, width, height, stride)))));
                return 0;
            }
            finally
            {
                // Handles are released in reverse order of creation, all before the library is
                // destroyed.
                if (bitmap != 0) FPDFBitmap_Destroy(bitmap);
                if (text != 0) FPDFText_ClosePage(text);
                if (p != 0) FPDF_ClosePage(p);
                if (doc != 0) FPDF_CloseDocument(doc);
                handle.Free();
                FPDF_DestroyLibrary();
            }
        }
        catch (Exception ex) { Console.Error.Write(ex.Message); return 1; }
    }

    /// <summary>
    /// Encodes the BGRA buffer as a minimal PNG: signature, an IHDR for 8-bit RGB, one zlib IDAT,
    /// and IEND. Alpha is dropped.
    /// </summary>
    private static byte[] Png(byte[] bgra, int w, int h, int stride)
    {
        using var output = new MemoryStream();
        // Writes one chunk as a big-endian data length, the type, the data, and then a CRC-32 over
        // type and data. The CRC uses the reflected polynomial 0xEDB88320, starts from all ones,
        // and is inverted at the end.
        static void Chunk(MemoryStream to, string type, byte[] bytes)
        {
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length); to.Write(length);
            byte[] body = Encoding.ASCII.GetBytes(type); to.Write(body); to.Write(bytes);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body.Concat(bytes)) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0); }
            Span<byte> outcrc = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(outcrc, ~crc); to.Write(outcrc);
        }
        output.Write([137,80,78,71,13,10,26,10]);
        // Bit depth 8 and color type 2 give truecolor RGB. The compression, filter and interlace
        // bytes stay 0.
        var ihdr = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(ihdr, w); BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h); ihdr[8]=8; ihdr[9]=2;
        Chunk(output, "IHDR", ihdr);
        using var compressed = new MemoryStream();
        // leaveOpen keeps compressed usable after the zlib stream is disposed. Disposal flushes
        // the zlib trailer before ToArray is called.
        using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true))
        {
            // Byte 0 of each row is the PNG filter type. It is never written, so it stays 0
            // (None).
            byte[] rowbuf = new byte[1 + w * 3];
            for (int y = 0; y < h; y++)
            {
                // Source pixels sit stride bytes apart per row and 4 bytes apart per pixel. Bytes
                // 2, 1 and 0 are copied as R, G and B.
                for (int x = 0; x < w; x++) { int s = y * stride + x * 4, d = 1 + x * 3; rowbuf[d]=bgra[s+2]; rowbuf[d+1]=bgra[s+1]; rowbuf[d+2]=bgra[s]; }
                z.Write(rowbuf);
            }
        }
        Chunk(output, "IDAT", compressed.ToArray()); Chunk(output, "IEND", []);
        return output.ToArray();
    }
}
