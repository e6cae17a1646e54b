/*
 * Runs BigOcrEngine end to end on a printed test image made by Printed.Image, one job kind per
 * test, and checks result codes and the expected words in the output. Every request goes through
 * Run, which supplies the sample TTF font and a 120 000 ms timeout and leaves the output, worker
 * and JSON paths optional.
 */
using System.Drawing.Imaging;
using BigOcr.Common;
using BigOcr.Engine;
using BigOcr.Json;
using BigOcr.Pdf;
using System.Text.Json.Nodes;
using Xunit;

namespace BigOcr.Tests;

public class EngineTests
{
    static OcrJobResult Run(OcrJobKind kind, string source, string? output = null, string? worker = null, string? json = null) =>
        BigOcrEngine.Run(new OcrJobRequest
        {
            Kind = kind, SourcePath = source, OutputPath = output, WorkerPath = worker, ReadJsonPath = json,
            TtfPath = Samples.Ttf, TimeoutMs = 120_000,
        });

    static void AssertWords(string text)
    {
        // Each expected word must appear; a failure message shows the missing word and the whole
        // text.
        foreach (var w in Printed.Words) Assert.True(text.Contains(w), w + " not in: " + text);
    }

    [Fact]
    public void TxtFromPngGoesThroughThePageLoop()
    {
        var dir = Samples.TempDir();
        var r = Run(OcrJobKind.Txt, Printed.Image(dir, "p.png", ImageFormat.Png), Path.Combine(dir, "out.txt"));
        Assert.True(r.Ok, r.Message);
        Assert.Equal(OcrCode.Ok, r.Code);
        AssertWords(File.ReadAllText(Path.Combine(dir, "out.txt")));
    }

    [Fact]
    public void HtmlFromJpegGoesThroughTheSingleRunAndFindsTheRuledTable()
    {
        var dir = Samples.TempDir();
        var r = Run(OcrJobKind.Html, Printed.Image(dir, "p.jpg", ImageFormat.Jpeg, ruled: true));
        Assert.True(r.Ok, r.Message);
        // With no output path the HTML comes back in Text and no file is written; splitting on
        // "<tr" and subtracting one counts the two table rows.
        Assert.Empty(r.OutputPaths);
        Assert.Equal(2, r.Text!.Split("<tr").Length - 1);
        AssertWords(r.Text!);
    }

    [Fact]
    public void SearchablePdfFromPngHidesTheWordsInItsTextLayer()
    {
        var dir = Samples.TempDir();
        var outPdf = Path.Combine(dir, "out.pdf");
        var r = Run(OcrJobKind.SearchablePdf, Printed.Image(dir, "p.png", ImageFormat.Png), outPdf);
        Assert.True(r.Ok, r.Message);
        var back = Ocr2Pdf.ReadBackFirstPage(outPdf);
        AssertWords(back.Text);
        // Text render mode 3 paints nothing, so every run in the text layer is invisible over the
        // image.
        Assert.All(back.TextRenderModes, m => Assert.Equal(3, m));
    }

    [Fact]
    public void DocPdfFromAOnePagePdfShowsTheWords()
    {
        var dir = Samples.TempDir();
        var jpeg = Printed.Image(dir, "p.jpg", ImageFormat.Jpeg);
        var src = Path.Combine(dir, "src.pdf");
        var blank = ReadJson.Parse(Samples.Doc(new JsonArray()).ToJsonString());
        Assert.True(Pdfium.EnsureLoaded(null, out var note), note);
        // Pdfium is loaded and checked first, then an OCR document with no lines is laid over the
        // JPEG at 300 dpi to make the one-page source PDF.
        Ocr2Pdf.LayOver(jpeg, blank, src, new TextLayerOptions { TtfPath = Samples.Ttf, ImageDpi = 300 });
        var outPdf = Path.Combine(dir, "out.pdf");
        var r = Run(OcrJobKind.DocPdf, src, outPdf);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(1, r.Pages);
        var back = Ocr2Pdf.ReadBackFirstPage(outPdf);
        AssertWords(back.Text);
        // Here the words must be visible, so no text on the page may use render mode 3.
        Assert.DoesNotContain(3, back.TextRenderModes);
    }

    [Fact]
    public void ErrorPathsGiveTheirCodes()
    {
        var dir = Samples.TempDir();
        var png = Printed.Image(dir, "p.png", ImageFormat.Png);
        Assert.Equal(OcrCode.BadInput, Run(OcrJobKind.Txt, " ").Code);
        // DocPdf refuses a PNG source with BadInput just as a blank source path is refused, and a
        // worker path that does not exist gives Io.
        Assert.Equal(OcrCode.BadInput, Run(OcrJobKind.DocPdf, png).Code);
        var missing = Run(OcrJobKind.Txt, png, worker: Path.Combine(dir, "no-such-reader"));
        Assert.False(missing.Ok);
        Assert.Equal(OcrCode.Io, missing.Code);
        var bad = Samples.Doc(new JsonArray(Samples.Line("x", 0.9, 0.1, 0.5, 0.1)));
        var json = Path.Combine(dir, "bad.json");
        File.WriteAllText(json, bad.ToJsonString());
        var r = Run(OcrJobKind.Txt, png, json: json);
        Assert.False(r.Ok);
        Assert.Equal(OcrCode.BadInput, r.Code);
    }
}
