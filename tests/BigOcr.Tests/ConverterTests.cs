using BigConvWorker;
using BigConvWorker.Converters;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace BigOcr.Tests;

/// <summary>The licensed converters, called directly: the worker's authorization gate stays closed.</summary>
public class ExcelConverterTests
{
    /// <summary>Two sheets: Korean text, and numbers shown through the #,##0 format.</summary>
    public static string Book(string dir, bool xls)
    {
        IWorkbook book = xls ? new HSSFWorkbook() : new XSSFWorkbook();
        var money = book.CreateCellStyle();
        money.DataFormat = book.CreateDataFormat().GetFormat("#,##0");
        var first = book.CreateSheet("견적");
        first.CreateRow(0).CreateCell(0).SetCellValue("품목");
        first.GetRow(0).CreateCell(1).SetCellValue("금액");
        var row = first.CreateRow(1);
        row.CreateCell(0).SetCellValue("사과");
        var cell = row.CreateCell(1);
        cell.SetCellValue(1234567);
        cell.CellStyle = money;
        var second = book.CreateSheet("메모");
        second.CreateRow(0).CreateCell(0).SetCellValue("납기 확인");
        second.GetRow(0).CreateCell(1).SetCellValue(42);
        var path = Path.Combine(dir, xls ? "book.xls" : "book.xlsx");
        using (var fs = File.Create(path)) book.Write(fs);
        return path;
    }

    private static ServerJobResult Run(string input, string output, WorkerFmt fmt = WorkerFmt.Auto, int page = 0)
    {
        new ExcelConverter().Convert(new WorkerJobArgs { InputPath = input, OutputPath = output, Fmt = fmt, PageIndex = page }, out var result);
        return result;
    }

    [Fact]
    public void PdfHasAPagePerSheetWithTheFormattedCells()
    {
        var dir = Samples.TempDir();
        var pdf = Path.Combine(dir, "book.pdf");
        var r = Run(Book(dir, xls: false), pdf);
        Assert.True(r.Ok, r.ErrorMessage);
        var one = WorkerTests.PdfText(pdf, 0);
        Assert.Equal(2, BigOcr.Pdf.PdfRaster.PageCount(pdf));
        Assert.Contains("사과", one);
        Assert.Contains("1,234,567", one);
        Assert.Contains("납기 확인", WorkerTests.PdfText(pdf, 1));
    }

    [Fact]
    public void JpegOfTheFirstSheet()
    {
        var dir = Samples.TempDir();
        var jpg = Path.Combine(dir, "book.jpg");
        Assert.True(Run(Book(dir, xls: true), jpg).Ok);
        using var bmp = new System.Drawing.Bitmap(jpg);
        Assert.Equal(1024, bmp.Width);
    }

    [Fact]
    public void TextHoldsTheTabSeparatedFormattedValues()
    {
        var dir = Samples.TempDir();
        var txt = Path.Combine(dir, "book.txt");
        Assert.True(Run(Book(dir, xls: true), txt).Ok);
        var text = File.ReadAllText(txt);
        Assert.Contains("[시트: 견적]", text);
        Assert.Contains("사과\t1,234,567", text);
        Assert.Contains("납기 확인\t42", text);
    }

    [Fact]
    public void PageSeqDrawsTheSecondSheet()
    {
        var dir = Samples.TempDir();
        var book = Book(dir, xls: false);
        var p1 = Path.Combine(dir, "s1.png");
        var p2 = Path.Combine(dir, "s2.png");
        Assert.True(Run(book, p1, WorkerFmt.PageSeq, 0).Ok);
        var r = Run(book, p2, WorkerFmt.PageSeq, 1);
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.Equal(2, r.Pages);
        Assert.NotEqual(File.ReadAllBytes(p1), File.ReadAllBytes(p2));
        Assert.Equal("OUT_OF_RANGE", Run(book, p2, WorkerFmt.PageSeq, 2).ErrorCode);
    }

    [Fact]
    public void MissingOrBrokenWorkbooksFail()
    {
        var dir = Samples.TempDir();
        Assert.Equal("FILE_NOT_FOUND", Run(Path.Combine(dir, "none.xlsx"), Path.Combine(dir, "o.pdf")).ErrorCode);
        var junk = Path.Combine(dir, "junk.xlsx");
        File.WriteAllText(junk, "this is not a workbook");
        Assert.Equal("LOAD_FAIL", Run(junk, Path.Combine(dir, "o.pdf")).ErrorCode);
    }
}

public class PresentationAndWordConverterTests
{
    private static readonly string[][] Slides = [["첫 번째 슬라이드", "Quarterly plan"], ["두 번째 슬라이드", "Budget review"], ["세 번째 슬라이드"]];

    public static string Deck(string dir)
    {
        var path = Path.Combine(dir, "deck.pptx");
        using var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var part = doc.AddPresentationPart();
        var ids = new DocumentFormat.OpenXml.Presentation.SlideIdList();
        uint n = 256;
        foreach (var texts in Slides)
        {
            var slidePart = part.AddNewPart<DocumentFormat.OpenXml.Packaging.SlidePart>();
            var tree = new DocumentFormat.OpenXml.Presentation.ShapeTree();
            tree.Append(new DocumentFormat.OpenXml.Presentation.Shape(new DocumentFormat.OpenXml.Presentation.TextBody(
                texts.Select(t => new DocumentFormat.OpenXml.Drawing.Paragraph(new DocumentFormat.OpenXml.Drawing.Run(new DocumentFormat.OpenXml.Drawing.Text(t)))))));
            slidePart.Slide = new DocumentFormat.OpenXml.Presentation.Slide(new DocumentFormat.OpenXml.Presentation.CommonSlideData(tree));
            ids.Append(new DocumentFormat.OpenXml.Presentation.SlideId { Id = n++, RelationshipId = part.GetIdOfPart(slidePart) });
        }
        part.Presentation = new DocumentFormat.OpenXml.Presentation.Presentation(ids,
            new DocumentFormat.OpenXml.Presentation.SlideSize { Cx = 9144000, Cy = 6858000 });
        return path;
    }

    /// <summary>Two pages: a Korean paragraph, a page break, then the second page's words.</summary>
    public static string Letter(string dir)
    {
        var path = Path.Combine(dir, "letter.docx");
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
            new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("계약서 초안 first page"))),
            new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.Break { Type = DocumentFormat.OpenXml.Wordprocessing.BreakValues.Page },
                new DocumentFormat.OpenXml.Wordprocessing.Text("납품 조건 second page")))));
        return path;
    }

    private static ServerJobResult Run(IConverter converter, string input, string output, WorkerFmt fmt = WorkerFmt.Auto, int page = 0)
    {
        converter.Convert(new WorkerJobArgs { InputPath = input, OutputPath = output, Fmt = fmt, PageIndex = page }, out var result);
        return result;
    }

    [Fact]
    public void DeckToPdfJpegAndText()
    {
        var dir = Samples.TempDir();
        var deck = Deck(dir);
        var pdf = Path.Combine(dir, "deck.pdf");
        var r = Run(new PresentationConverter(), deck, pdf);
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.Equal(3, r.Pages);
        Assert.Contains("Budget review", WorkerTests.PdfText(pdf, 1));
        Assert.Contains("세 번째", WorkerTests.PdfText(pdf, 2));
        var jpg = Path.Combine(dir, "deck.jpg");
        Assert.True(Run(new PresentationConverter(), deck, jpg).Ok);
        Assert.Equal(0xFF, File.ReadAllBytes(jpg)[0]);
        var txt = Path.Combine(dir, "deck.txt");
        Assert.True(Run(new PresentationConverter(), deck, txt).Ok);
        Assert.Equal(Slides.SelectMany(s => s), File.ReadAllLines(txt).Where(l => l.Length > 0));
    }

    [Fact]
    public void DeckPageSeqDrawsSlideTwo()
    {
        var dir = Samples.TempDir();
        var deck = Deck(dir);
        var converter = new PresentationConverter();
        var p1 = Path.Combine(dir, "s1.png");
        var p2 = Path.Combine(dir, "s2.png");
        Assert.True(Run(converter, deck, p1, WorkerFmt.PageSeq, 0).Ok);
        Assert.True(Run(converter, deck, p2, WorkerFmt.PageSeq, 1).Ok);
        Assert.NotEqual(File.ReadAllBytes(p1), File.ReadAllBytes(p2));
        Assert.Equal("OUT_OF_RANGE", Run(converter, deck, p2, WorkerFmt.PageSeq, 3).ErrorCode);
    }

    [Fact]
    public void LetterToPdfTextAndPageTwo()
    {
        var dir = Samples.TempDir();
        var letter = Letter(dir);
        var pdf = Path.Combine(dir, "letter.pdf");
        var r = Run(new WordConverter(), letter, pdf);
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.Equal(2, r.Pages);
        Assert.Contains("납품 조건", WorkerTests.PdfText(pdf, 1));
        Assert.DoesNotContain("납품", WorkerTests.PdfText(pdf, 0));
        var txt = Path.Combine(dir, "letter.txt");
        Assert.True(Run(new WordConverter(), letter, txt).Ok);
        Assert.Equal(["계약서 초안 first page", "납품 조건 second page"], File.ReadAllLines(txt));
        var jpg = Path.Combine(dir, "p2.jpg");
        Assert.True(Run(new WordConverter(), letter, jpg, WorkerFmt.PageSeq, 1).Ok);
        Assert.Equal(0xFF, File.ReadAllBytes(jpg)[0]);
    }

    [Fact]
    public void MissingOrUnreadableDocumentsFail()
    {
        var dir = Samples.TempDir();
        var junkDeck = Path.Combine(dir, "junk.pptx");
        var junkLetter = Path.Combine(dir, "junk.docx");
        File.WriteAllText(junkDeck, "not a deck");
        File.WriteAllText(junkLetter, "not a letter");
        var oldLetter = Path.Combine(dir, "old.doc");
        File.WriteAllBytes(oldLetter, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]);
        var outPdf = Path.Combine(dir, "o.pdf");
        Assert.Equal("FILE_NOT_FOUND", Run(new PresentationConverter(), Path.Combine(dir, "none.pptx"), outPdf).ErrorCode);
        Assert.Equal("FILE_NOT_FOUND", Run(new WordConverter(), Path.Combine(dir, "none.docx"), outPdf).ErrorCode);
        Assert.Equal("LOAD_FAIL", Run(new PresentationConverter(), junkDeck, outPdf).ErrorCode);
        Assert.Equal("LOAD_FAIL", Run(new WordConverter(), junkLetter, outPdf).ErrorCode);
        Assert.Equal("LOAD_FAIL", Run(new WordConverter(), oldLetter, outPdf).ErrorCode);
    }
}

public class CadConverterTests
{
    /// <summary>A 200×100 frame, a diagonal line, and Korean and English TEXT/MTEXT on layers 벽 and NOTE.</summary>
    public static string Drawing(string dir)
    {
        string[] body =
        [
            "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "4", "0", "ENDSEC",
            "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER",
            "0", "LAYER", "2", "벽", "62", "1", "0", "LAYER", "2", "NOTE", "62", "5", "0", "ENDTAB", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LWPOLYLINE", "8", "벽", "90", "4", "70", "1", "10", "0", "20", "0", "10", "200", "20", "0", "10", "200", "20", "100", "10", "0", "20", "100",
            "0", "LINE", "8", "벽", "10", "0", "20", "0", "11", "200", "21", "100",
            "0", "TEXT", "8", "NOTE", "10", "20", "20", "70", "40", "10", "1", "도면 제목 Plan",
            "0", "MTEXT", "8", "NOTE", "10", "20", "20", "30", "40", "8", "1", "{\\fArial|b0;설명}\\PNotes here",
            "0", "ENDSEC", "0", "EOF",
        ];
        var path = Path.Combine(dir, "plan.dxf");
        File.WriteAllText(path, string.Join("\n", body) + "\n");
        return path;
    }

    private static ServerJobResult Run(WorkerJobArgs args)
    {
        new CadConverter().Convert(args, out var result);
        return result;
    }

    private static int DarkPixels(string path)
    {
        using var bmp = new System.Drawing.Bitmap(path);
        int dark = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                if (bmp.GetPixel(x, y).GetBrightness() < 0.8) dark++;
        return dark;
    }

    [Fact]
    public void JpegAndPdfOfTheDrawing()
    {
        var dir = Samples.TempDir();
        var dxf = Drawing(dir);
        var jpg = Path.Combine(dir, "plan.jpg");
        Assert.True(Run(new WorkerJobArgs { InputPath = dxf, OutputPath = jpg, Resolution = 400 }).Ok);
        Assert.True(DarkPixels(jpg) > 400);
        using (var bmp = new System.Drawing.Bitmap(jpg))
            Assert.True(bmp.GetPixel(1, 1).GetBrightness() > 0.9);
        var pdf = Path.Combine(dir, "plan.pdf");
        Assert.True(Run(new WorkerJobArgs { InputPath = dxf, OutputPath = pdf }).Ok);
        Assert.Contains("Plan", WorkerTests.PdfText(pdf, 0));
    }

    [Fact]
    public void TextListsLayersAndTexts()
    {
        var dir = Samples.TempDir();
        var txt = Path.Combine(dir, "plan.txt");
        Assert.True(Run(new WorkerJobArgs { InputPath = Drawing(dir), OutputPath = txt }).Ok);
        var text = File.ReadAllText(txt);
        Assert.Contains("- 벽", text);
        Assert.Contains("- NOTE", text);
        Assert.Contains("- 도면 제목 Plan", text);
        Assert.Contains("설명", text);
    }

    [Fact]
    public void PngPageSeqDrawsAndRefusesOtherPages()
    {
        var dir = Samples.TempDir();
        var dxf = Drawing(dir);
        var png = Path.Combine(dir, "seq.png");
        var r = Run(new WorkerJobArgs { InputPath = dxf, OutputPath = png, Fmt = WorkerFmt.PageSeq, Resolution = 300 });
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.True(DarkPixels(png) > 400);
        Assert.Equal("INVALID_ARG", Run(new WorkerJobArgs { InputPath = dxf, OutputPath = png, Fmt = WorkerFmt.PageSeq, PageIndex = 1 }).ErrorCode);
    }

    [Fact]
    public void TilesWriteAFolderAndManifest()
    {
        var dir = Samples.TempDir();
        var tiles = Path.Combine(dir, "tiles");
        var r = Run(new WorkerJobArgs { InputPath = Drawing(dir), OutputPath = tiles, Fmt = WorkerFmt.Tiles, Resolution = 512 });
        Assert.True(r.Ok, r.ErrorMessage);
        var manifest = Assert.Single(r.OutputPaths);
        Assert.True(File.Exists(manifest));
        Assert.NotEmpty(Directory.GetFiles(tiles, "*.*", SearchOption.AllDirectories).Where(f => f != manifest));
    }

    [Fact]
    public void SheetsInOneColourThroughCadSend()
    {
        var dir = Samples.TempDir();
        var pdf = Path.Combine(dir, "sheets.pdf");
        var r = Run(new WorkerJobArgs { InputPath = Drawing(dir), OutputPath = pdf, Cad = new CadJobOptions { Sheets = true, Mono = true } });
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.True(r.Pages >= 1);
        Assert.Contains("Plan", WorkerTests.PdfText(pdf, 0));
    }

    [Fact]
    public void MissingOrUnreadableDrawingsFail()
    {
        var dir = Samples.TempDir();
        Assert.Equal("FILE_NOT_FOUND", Run(new WorkerJobArgs { InputPath = Path.Combine(dir, "none.dxf"), OutputPath = Path.Combine(dir, "o.png") }).ErrorCode);
        var dwg = Path.Combine(dir, "plan.dwg");
        File.WriteAllBytes(dwg, [.. "AC1032"u8, 0, 0, 0, 0, 1, 2, 3]);
        Assert.Equal("LOAD_FAIL", Run(new WorkerJobArgs { InputPath = dwg, OutputPath = Path.Combine(dir, "o.png") }).ErrorCode);
    }
}
