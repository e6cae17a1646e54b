/*
 * Drives the built worker process end to end. HandPdf writes a small two-page PDF with bookmarks
 * as raw PDF text, and WorkerProcess starts the worker with --server and exchanges one JSON line
 * per job over its standard streams. Each test sends jobs and checks either the files written or
 * the errorCode returned. A WorkerProcess is usable only after its constructor has read the ready
 * line, and it is disposed to stop the process.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BigOcr.Tests;

/// <summary>Small PDFs written by hand: Helvetica text lines per page and top-level bookmarks.</summary>
public static class HandPdf
{
    /// <summary>
    /// Objects are numbered from 1 in the order they are added: catalog, page tree and font take 1
    /// to 3, page i takes 4 + 2i with its content stream at 5 + 2i, then come the outline root and
    /// one item per bookmark. With two pages that gives pages 4 and 6, streams 5 and 7, outlines 8,
    /// and items 9 and 10.
    /// </summary>
    public static string Write(string path, string[][] pages, (string Title, int Page)[] bookmarks)
    {
        var objs = new List<string>();
        int n = pages.Length, first = 4, outlines = first + 2 * n;
        var kids = string.Join(" ", Enumerable.Range(0, n).Select(i => $"{first + 2 * i} 0 R"));
        objs.Add($"<< /Type /Catalog /Pages 2 0 R /Outlines {outlines} 0 R >>");
        objs.Add($"<< /Type /Pages /Kids [{kids}] /Count {n} >>");
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        for (int i = 0; i < n; i++)
        {
            var text = new StringBuilder("BT /F1 24 Tf ");
            for (int l = 0; l < pages[i].Length; l++) text.Append($"1 0 0 1 72 {720 - 40 * l} Tm ({pages[i][l]}) Tj ");
            text.Append("ET");
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {first + 2 * i + 1} 0 R >>");
            // The stream Length is the StringBuilder's character count, which equals its byte
            // count because the file is written as ASCII.
            objs.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }
        int m = bookmarks.Length, item = outlines + 1;
        objs.Add($"<< /Type /Outlines /First {item} 0 R /Last {item + m - 1} 0 R /Count {m} >>");
        for (int b = 0; b < m; b++)
        {
            // Items form a doubly linked list of siblings: every item but the first points back
            // with Prev, and every item but the last points forward with Next.
            var links = (b > 0 ? $" /Prev {item + b - 1} 0 R" : "") + (b < m - 1 ? $" /Next {item + b + 1} 0 R" : "");
            // Dest names the page object number, 4 + 2 × page, and /Fit shows the whole page.
            objs.Add($"<< /Title ({bookmarks[b].Title}) /Parent {outlines} 0 R{links} /Dest [{first + 2 * bookmarks[b].Page} 0 R /Fit] >>");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            // Each object's byte offset is recorded before the object is appended, for its xref
            // entry.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The xref table starts with the free entry for object 0, so its size is one more than the
        // object count. Offsets are written as ten digits.
        pdf.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    public static string TwoPages(string dir) => Write(Path.Combine(dir, "doc.pdf"),
        [["Hello first page", "Alpha line"], ["Second page here", "Banana split"]],
        [("Intro", 0), ("Fruit", 1)]);
}

/// <summary>The built worker (BigConvWorker) started with --server, spoken to one JSON line at a time.</summary>
public sealed class WorkerProcess : IDisposable
{
    /// <summary>
    /// Path to the worker in its project's build output for the harness configuration.
    /// </summary>
    public static string Exe => Path.Combine(McpHarness.Root, "BigConvWorker", "bin", McpHarness.Config, "net10.0", "bigconv-worker");
    private readonly Process _p;

    /// <summary>
    /// A retireAfterJobs above zero sets BIGCONV_RETIRE_JOBS, and zero leaves it unset. The
    /// constructor returns only after the worker's first output line has type ready.
    /// </summary>
    public WorkerProcess(int retireAfterJobs = 0)
    {
        var psi = new ProcessStartInfo(Exe, "--server")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.Environment["BIGOCR_TTF"] = Samples.Ttf;
        psi.Environment["BIGOCR_READ"] = Path.Combine(AppContext.BaseDirectory, "bigocr-read");
        if (retireAfterJobs > 0) psi.Environment["BIGCONV_RETIRE_JOBS"] = retireAfterJobs.ToString();
        _p = Process.Start(psi)!;
        // Standard error is read asynchronously and discarded, so its pipe keeps draining while
        // the tests read only standard output.
        _p.ErrorDataReceived += (_, _) => { };
        _p.BeginErrorReadLine();
        // AutoFlush sends each job line at once. Without it the worker could sit waiting for input
        // while Send waits for a reply.
        _p.StandardInput.AutoFlush = true;
        Assert.Equal("ready", Next().GetProperty("type").GetString());
    }

    /// <summary>
    /// At end of stream the line is read as an empty object, which has no type property, so callers
    /// that read type throw instead of looping.
    /// </summary>
    public JsonElement Next() => JsonDocument.Parse(_p.StandardOutput.ReadLine() ?? "{}").RootElement;

    /// <summary>Sends one line and returns the first result or error line that comes back.</summary>
    public JsonElement Send(string line)
    {
        _p.StandardInput.WriteLine(line);
        while (true)
        {
            var e = Next();
            // Lines of any other type are skipped.
            if (e.GetProperty("type").GetString() is "result" or "error") return e;
        }
    }

    /// <summary>
    /// The anonymous object's property names are serialized as written, so the names used in each
    /// test are the names sent.
    /// </summary>
    public JsonElement Job(object job) => Send(JsonSerializer.Serialize(job));

    /// <summary>Waits for the worker to end by itself and gives its exit code.</summary>
    public int WaitForExit()
    {
        Assert.True(_p.WaitForExit(20000));
        return _p.ExitCode;
    }

    public void Dispose()
    {
        _p.StandardInput.Close();
        // Standard input is closed first, and the process gets ten seconds to exit before it is
        // killed.
        if (!_p.WaitForExit(10000)) _p.Kill();
    }
}

public class WorkerTests
{
    private static void Ok(JsonElement r) => Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
    private static string Code(JsonElement r) => r.GetProperty("errorCode").GetString()!;

    public static string PdfText(string pdf, int page)
    {
        Assert.True(BigOcr.Pdf.Pdfium.EnsureLoaded(null, out var note), note);
        return BigOcr.Pdf.Ocr2Pdf.ReadBackPage(pdf, page).Text;
    }

    [Fact]
    public void RefusesToRunWithoutServerFlag()
    {
        // Started with no arguments, the worker is expected to exit with code 2.
        Assert.Equal(2, McpHarness.Run(WorkerProcess.Exe).Code);
    }

    [Fact]
    public void ServesAJobAndAnswersALineThatIsNotAJob()
    {
        var dir = Samples.TempDir();
        var pdf = HandPdf.TwoPages(dir);
        using var w = new WorkerProcess();
        // A line that is not a job is answered with BAD_JOB, and the same worker goes on to serve
        // the next job.
        var bad = w.Send("this is not a job");
        Assert.Equal("BAD_JOB", Code(bad));
        var png = Path.Combine(dir, "p1.png");
        var r = w.Job(new { id = "1", inputPath = pdf, outputPath = png, fmt = "PageSeq", pageIndex = 0 });
        Ok(r);
        Assert.Equal("1", r.GetProperty("id").GetString());
        Assert.Equal(2, r.GetProperty("pages").GetInt32());
        // 0x89 is the first byte of the PNG signature. pages reports both input pages even though
        // only page 0 is drawn.
        Assert.Equal(0x89, File.ReadAllBytes(png)[0]);
    }

    [Fact]
    public void RetiresAfterItsJobCountButNotForRefusals()
    {
        var dir = Samples.TempDir();
        var pdf = HandPdf.TwoPages(dir);
        using var w = new WorkerProcess(retireAfterJobs: 1);
        // A refusal does not count toward retiring; the next real job does, and the loop ends with 3.
        Assert.Equal("NOT_HELD", Code(w.Job(new { inputPath = pdf, outputPath = Path.Combine(dir, "s.txt"), fmt = "LayoutStatus" })));
        Ok(w.Job(new { inputPath = pdf, outputPath = Path.Combine(dir, "p.jpg") }));
        // The retire line follows the result, so it is read with Next after Send has already
        // returned.
        Assert.Equal("retire", w.Next().GetProperty("type").GetString());
        Assert.Equal(3, w.WaitForExit());
    }

    [Fact]
    public void PdfToJpegPdfAndPageTwo()
    {
        var dir = Samples.TempDir();
        var pdf = HandPdf.TwoPages(dir);
        using var w = new WorkerProcess();
        var jpg = Path.Combine(dir, "first.jpg");
        Ok(w.Job(new { inputPath = pdf, outputPath = jpg }));
        // 0xFF 0xD8 opens every JPEG file.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg)[..2]);
        // The out folder does not exist yet, so this job also checks that the worker creates it.
        var copy = Path.Combine(dir, "out", "copy.pdf");
        Assert.Equal(2, w.Job(new { inputPath = pdf, outputPath = copy }).GetProperty("pages").GetInt32());
        Assert.Contains("Banana", PdfText(copy, 1));
        var p1 = Path.Combine(dir, "p1.png");
        var p2 = Path.Combine(dir, "p2.png");
        Ok(w.Job(new { inputPath = pdf, outputPath = p1, fmt = "PageSeq", pageIndex = 0 }));
        Ok(w.Job(new { inputPath = pdf, outputPath = p2, fmt = "PageSeq", pageIndex = 1 }));
        Assert.NotEqual(File.ReadAllBytes(p1), File.ReadAllBytes(p2));
        // Page indexes start at 0, so index 2 is past the two pages.
        Assert.Equal("OUT_OF_RANGE", Code(w.Job(new { inputPath = pdf, outputPath = p2, fmt = "PageSeq", pageIndex = 2 })));
    }

    [Fact]
    public void JpgMultiWritesAPicturePerPage()
    {
        var dir = Samples.TempDir();
        var pdf = HandPdf.TwoPages(dir);
        using var w = new WorkerProcess();
        var folder = Path.Combine(dir, "pages");
        var r = w.Job(new { inputPath = pdf, outputPath = folder, fmt = "JpgMulti", baseFileName = "doc" });
        Ok(r);
        var files = Directory.GetFiles(folder, "*.jpg");
        Assert.Equal(2, files.Length);
        Assert.All(files, f => Assert.Equal(0xFF, File.ReadAllBytes(f)[0]));
    }

    [Fact]
    public void SearchTocAndSelectionReadTheText()
    {
        var dir = Samples.TempDir();
        var pdf = HandPdf.TwoPages(dir);
        using var w = new WorkerProcess();
        var hits = Path.Combine(dir, "hits.txt");
        Ok(w.Job(new { inputPath = pdf, outputPath = hits, fmt = "Search", searchText = "Banana" }));
        var hitLines = File.ReadAllLines(hits).Where(l => l.Length > 0).ToList();
        // Banana appears only on the second page, so exactly one non-empty line is expected.
        Assert.StartsWith("1 ", Assert.Single(hitLines));
        var toc = Path.Combine(dir, "toc.txt");
        Ok(w.Job(new { inputPath = pdf, outputPath = toc, fmt = "Toc" }));
        // The second field matches each bookmark's page index and the third its title.
        Assert.Equal(["1\t0\tIntro", "1\t1\tFruit"], File.ReadAllLines(toc).Where(l => l.Length > 0));
        var sel = Path.Combine(dir, "sel.txt");
        // fromY equals toY, so the selection runs along one horizontal band. It is expected to
        // catch the second line, holding Alpha, and not the first.
        Ok(w.Job(new { inputPath = pdf, outputPath = sel, fmt = "SelText", pageIndex = 0, fromX = 0.125f, fromY = 0.13f, toX = 0.25f, toY = 0.13f }));
        var text = File.ReadAllText(sel);
        Assert.Contains("Alpha", text);
        Assert.DoesNotContain("Hello", text);
    }

    [Fact]
    public void OcrJobsReadPrintedWords()
    {
        var dir = Samples.TempDir();
        var png = Printed.Image(dir, "words.png", ImageFormat.Png);
        using var w = new WorkerProcess();
        var txt = Path.Combine(dir, "o.txt");
        Ok(w.Job(new { inputPath = png, outputPath = txt, fmt = "OcrTxt" }));
        var read = File.ReadAllText(txt);
        Assert.Contains("Hello", read);
        Assert.Contains("사과", read);
        var pdf = Path.Combine(dir, "o.pdf");
        Ok(w.Job(new { inputPath = png, outputPath = pdf, fmt = "OcrPdf" }));
        Assert.Contains("Apple", PdfText(pdf, 0));
        var html = Path.Combine(dir, "o.html");
        // The ruled picture adds three horizontal and two vertical rules around the words, which
        // are expected to come back as an HTML table.
        Ok(w.Job(new { inputPath = Printed.Image(dir, "ruled.png", ImageFormat.Png, ruled: true), outputPath = html, fmt = "OcrHtml" }));
        var page = File.ReadAllText(html);
        Assert.Contains("<table", page);
        Assert.Contains("Hello", page);
    }

    [Fact]
    public void FileInformationOfAnUnknownKind()
    {
        var dir = Samples.TempDir();
        var file = Path.Combine(dir, "notes.xyz");
        File.WriteAllText(file, "12345");
        using var w = new WorkerProcess();
        var info = Path.Combine(dir, "info.txt");
        Ok(w.Job(new { inputPath = file, outputPath = info }));
        var text = File.ReadAllText(info);
        Assert.Contains("표시 이름: notes.xyz", text);
        Assert.Contains("형식: XYZ 파일", text);
        // The file holds the five characters 12345, hence five bytes.
        Assert.Contains("(5 바이트)", text);
    }

    [Fact]
    public void Refusals()
    {
        var dir = Samples.TempDir();
        var pdf = HandPdf.TwoPages(dir);
        var xlsx = Path.Combine(dir, "book.xlsx");
        File.WriteAllBytes(xlsx, [0x50, 0x4B, 3, 4, 0, 0]);
        using var w = new WorkerProcess();
        // The xlsx file holds only six bytes, and the request is refused with NOT_AUTHORIZED.
        Assert.Equal("NOT_AUTHORIZED", Code(w.Job(new { inputPath = xlsx, outputPath = Path.Combine(dir, "b.pdf") })));
        Assert.Equal("NOT_HELD", Code(w.Job(new { inputPath = pdf, outputPath = Path.Combine(dir, "s.txt"), fmt = "LayoutStatus" })));
        var missing = Path.Combine(dir, "m.png");
        Assert.Equal("FILE_NOT_FOUND", Code(w.Job(new { inputPath = Path.Combine(dir, "none.pdf"), outputPath = missing, fmt = "PageSeq" })));
        // A missing input must not leave an output file behind.
        Assert.False(File.Exists(missing));
    }
}
