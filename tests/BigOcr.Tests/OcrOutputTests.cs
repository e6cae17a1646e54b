/*
 * Builds the sample document from Samples.TableDoc, turns it into JSON text and parses it back
 * with ReadJson.Parse, then checks each consumer of the parsed document: the lint, the table grid,
 * the HTML and plain-text writers, and the PDF text layer.
 */
using BigOcr.Html;
using BigOcr.Json;
using BigOcr.Pdf;
using BigOcr.Table;
using BigOcr.Txt;
using System.Text.Json.Nodes;
using Xunit;

namespace BigOcr.Tests;

public class OcrOutputTests
{
    [Fact]
    public void LintPassesAGoodDocAndNamesTheBrokenRules()
    {
        Assert.Empty(ReadJsonLint.CheckText(Samples.TableDoc().ToJsonString()));
        var bad = Samples.TableDoc();
        bad["reader"] = "other";
        var page = (JsonObject)bad["pages"]![0]!;
        page.Remove("space");
        ((JsonObject)page["lines"]![0]!)["box"] = new JsonArray(0.8, 0.1, 0.4, 0.03);
        var rules = ReadJsonLint.CheckText(bad.ToJsonString()).Select(v => v.Rule).ToList();
        // The rules are expected in this order: first the changed reader, then the page missing
        // its space, then the first line's box, whose x plus width is 0.8 + 0.4 = 1.2.
        Assert.Equal(new[] { "D3", "P3", "L1" }, rules);
        Assert.False(ReadJson.TryParse(bad.ToJsonString(), out _, out _));
    }

    [Fact]
    public void TableLayoutMarksOriginCoveredAndHole()
    {
        var doc = ReadJson.Parse(Samples.TableDoc().ToJsonString());
        var grid = TableModel.Layout(doc.Pages[0].Tables[0]);
        Assert.Equal(TableModel.Slot.Origin, grid.At(0, 0));
        Assert.Equal(TableModel.Slot.Covered, grid.At(0, 1));
        // The first cell spans one row and two columns, so it covers (0,1). The second cell fills
        // only (1,0), which leaves (1,1) as the single hole.
        Assert.Equal(TableModel.Slot.Hole, grid.At(1, 1));
        Assert.Equal(1, grid.Holes);
    }

    [Fact]
    public void HtmlAndTxtCarryEveryLine()
    {
        var doc = ReadJson.Parse(Samples.TableDoc().ToJsonString());
        var html = Ocr2Html.FromJson(doc);
        Assert.Contains("colspan=\"2\"", html);
        Assert.Contains("Apple 사과", html);
        Assert.True(Ocr2Html.EveryCellLineAppearsIn(doc, html, out _));
        var txt = Ocr2Txt.FromJson(doc);
        Assert.True(Ocr2Txt.EveryLineAppearsIn(doc, txt, out var missing), missing);
    }

    [Fact]
    public void DocPdfWritesVisibleKoreanTextOverASourcePdf()
    {
        Assert.True(Pdfium.EnsureLoaded(null, out var note), note);
        var dir = Samples.TempDir();
        var doc = ReadJson.Parse(Samples.TableDoc().ToJsonString());
        var src = Path.Combine(dir, "src.pdf");
        Ocr2Pdf.WriteSpike(src, 595, 842, Array.Empty<Ocr2Pdf.Piece>());
        var outPdf = Path.Combine(dir, "out.pdf");
        var runs = Ocr2DocPdf.WriteTextPdf(src, doc, outPdf, new TextLayerOptions { TtfPath = Samples.Ttf });
        Assert.True(runs > 0);
        var back = Ocr2Pdf.ReadBackFirstPage(outPdf);
        Assert.Contains("사과", back.Text);
        Assert.Contains("Total", back.Text);
        // Render mode 3 is the PDF invisible-text mode, so none of the written text may use it.
        Assert.DoesNotContain(3, back.TextRenderModes);
    }
}
