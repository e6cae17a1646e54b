/*
 * Builds small sample files in code (a two-sheet workbook, a three-slide deck, a two-page letter,
 * a DXF drawing, an HWPX report and a minimal compound-file HWP), writes each to a fresh folder
 * from Samples.TempDir, and runs the matching converter on it. Each class has a Run helper that
 * fills a WorkerJobArgs, calls Convert and returns the ServerJobResult from its out parameter, so
 * the tests check Ok, Pages, ErrorCode and the written file. With Fmt left at Auto, the output
 * path's extension (.pdf, .jpg, .png, .txt) is what picks the output; PageSeq with a zero-based
 * PageIndex draws one page. PDF text is read back through WorkerTests.PdfText and images through
 * System.Drawing, and the last test sends its jobs to a separate worker process instead.
 */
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
        // Both NPOI workbook classes implement IWorkbook, so the same steps write either the
        // binary .xls or the zip-based .xlsx; the flag also picks the file extension.
        IWorkbook book = xls ? new HSSFWorkbook() : new XSSFWorkbook();
        var money = book.CreateCellStyle();
        // The #,##0 format makes 1234567 read as "1,234,567" once formatted; the PDF and text
        // tests look for that form, not the raw number.
        money.DataFormat = book.CreateDataFormat().GetFormat("#,##0");
        var first = book.CreateSheet("견적");
        first.CreateRow(0).CreateCell(0).SetCellValue("품목");
        first.GetRow(0).CreateCell(1).SetCellValue("금액");
        var row = first.CreateRow(1);
        row.CreateCell(0).SetCellValue("사과");
        var cell = row.CreateCell(1);
        // Only this cell gets the money style; the 42 on the second sheet stays unformatted and is
        // expected back as a plain "42".
        cell.SetCellValue(1234567);
        cell.CellStyle = money;
        var second = book.CreateSheet("메모");
        second.CreateRow(0).CreateCell(0).SetCellValue("납기 확인");
        second.GetRow(0).CreateCell(1).SetCellValue(42);
        var path = Path.Combine(dir, xls ? "book.xls" : "book.xlsx");
        // The using block closes the stream before the path is returned, so the converter always
        // opens a finished file.
        using (var fs = File.Create(path)) book.Write(fs);
        return path;
    }

    /// <summary>
    /// A new ExcelConverter is made for every call, so no state carries from one run to the next in
    /// this class.
    /// </summary>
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
        // Fmt stays Auto, so the .pdf extension of the output path decides the format.
        var r = Run(Book(dir, xls: false), pdf);
        Assert.True(r.Ok, r.ErrorMessage);
        var one = WorkerTests.PdfText(pdf, 0);
        // One PDF page per sheet gives two pages, and page 0 must hold both the first sheet's text
        // and the formatted amount.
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
        // The xls variant is used here, so the older binary workbook is checked as well as xlsx.
        Assert.True(Run(Book(dir, xls: true), jpg).Ok);
        using var bmp = new System.Drawing.Bitmap(jpg);
        // With no Resolution set, the rendered image is expected to be 1024 px wide.
        Assert.Equal(1024, bmp.Width);
    }

    [Fact]
    public void TextHoldsTheTabSeparatedFormattedValues()
    {
        var dir = Samples.TempDir();
        var txt = Path.Combine(dir, "book.txt");
        Assert.True(Run(Book(dir, xls: true), txt).Ok);
        var text = File.ReadAllText(txt);
        // Each sheet's block is headed by its name in brackets, and the cells of a row are joined
        // by a tab.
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
        // Both runs read the same workbook; different bytes show index 1 draws the other sheet
        // rather than repeating the first.
        Assert.True(Run(book, p1, WorkerFmt.PageSeq, 0).Ok);
        var r = Run(book, p2, WorkerFmt.PageSeq, 1);
        Assert.True(r.Ok, r.ErrorMessage);
        // Pages reports the sheet count, 2, even though only one sheet was drawn.
        Assert.Equal(2, r.Pages);
        Assert.NotEqual(File.ReadAllBytes(p1), File.ReadAllBytes(p2));
        // Index 2 is past the last of two sheets, so the job fails with OUT_OF_RANGE; the output
        // path is reused but not inspected.
        Assert.Equal("OUT_OF_RANGE", Run(book, p2, WorkerFmt.PageSeq, 2).ErrorCode);
    }

    [Fact]
    public void MissingOrBrokenWorkbooksFail()
    {
        var dir = Samples.TempDir();
        // A path that does not exist gives FILE_NOT_FOUND, while plain text under an .xlsx name
        // exists but cannot be parsed and gives LOAD_FAIL.
        Assert.Equal("FILE_NOT_FOUND", Run(Path.Combine(dir, "none.xlsx"), Path.Combine(dir, "o.pdf")).ErrorCode);
        var junk = Path.Combine(dir, "junk.xlsx");
        File.WriteAllText(junk, "this is not a workbook");
        Assert.Equal("LOAD_FAIL", Run(junk, Path.Combine(dir, "o.pdf")).ErrorCode);
    }
}

/// <summary>
/// Covers the PowerPoint and Word converters through the shared IConverter interface, with both
/// sample documents generated by the Open XML SDK.
/// </summary>
public class PresentationAndWordConverterTests
{
    /// <summary>
    /// Three slides of two, two and one paragraphs; the text test compares its output with this
    /// array flattened in order.
    /// </summary>
    private static readonly string[][] Slides = [["첫 번째 슬라이드", "Quarterly plan"], ["두 번째 슬라이드", "Budget review"], ["세 번째 슬라이드"]];

    public static string Deck(string dir)
    {
        var path = Path.Combine(dir, "deck.pptx");
        using var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var part = doc.AddPresentationPart();
        var ids = new DocumentFormat.OpenXml.Presentation.SlideIdList();
        // Slide ids start at 256, the lowest PresentationML allows, giving 256, 257 and 258.
        uint n = 256;
        foreach (var texts in Slides)
        {
            var slidePart = part.AddNewPart<DocumentFormat.OpenXml.Packaging.SlidePart>();
            var tree = new DocumentFormat.OpenXml.Presentation.ShapeTree();
            // Each string becomes its own Drawing paragraph inside one shape, so a slide's lines
            // keep this order.
            tree.Append(new DocumentFormat.OpenXml.Presentation.Shape(new DocumentFormat.OpenXml.Presentation.TextBody(
                texts.Select(t => new DocumentFormat.OpenXml.Drawing.Paragraph(new DocumentFormat.OpenXml.Drawing.Run(new DocumentFormat.OpenXml.Drawing.Text(t)))))));
            slidePart.Slide = new DocumentFormat.OpenXml.Presentation.Slide(new DocumentFormat.OpenXml.Presentation.CommonSlideData(tree));
            // The relationship id ties the list entry to its slide part, and the list order is the
            // slide order.
            ids.Append(new DocumentFormat.OpenXml.Presentation.SlideId { Id = n++, RelationshipId = part.GetIdOfPart(slidePart) });
        }
        // 9144000 by 6858000 EMU is 10 by 7.5 inches at 914400 EMU per inch, a 4:3 slide.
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
        // The page break is the first child of the second paragraph's run, so that paragraph's
        // text starts page two and the letter has exactly two paragraphs.
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
            new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("계약서 초안 first page"))),
            new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.Break { Type = DocumentFormat.OpenXml.Wordprocessing.BreakValues.Page },
                new DocumentFormat.OpenXml.Wordprocessing.Text("납품 조건 second page")))));
        return path;
    }

    /// <summary>
    /// The converter is passed in, so one helper serves both PresentationConverter and
    /// WordConverter.
    /// </summary>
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
        // Pages counts the three slides; PdfText is zero-based, so index 1 is the second slide and
        // index 2 the third.
        Assert.Equal(3, r.Pages);
        Assert.Contains("Budget review", WorkerTests.PdfText(pdf, 1));
        Assert.Contains("세 번째", WorkerTests.PdfText(pdf, 2));
        var jpg = Path.Combine(dir, "deck.jpg");
        Assert.True(Run(new PresentationConverter(), deck, jpg).Ok);
        // A JPEG file begins with the byte 0xFF, so this checks that the .jpg path produced a
        // JPEG.
        Assert.Equal(0xFF, File.ReadAllBytes(jpg)[0]);
        var txt = Path.Combine(dir, "deck.txt");
        Assert.True(Run(new PresentationConverter(), deck, txt).Ok);
        // Blank lines are dropped before comparing, so slides may be separated by empty lines, but
        // every paragraph must come out in slide order.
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
        // One converter instance renders both slides, so nothing it keeps between calls may make
        // slide two repeat slide one.
        Assert.True(Run(converter, deck, p1, WorkerFmt.PageSeq, 0).Ok);
        Assert.True(Run(converter, deck, p2, WorkerFmt.PageSeq, 1).Ok);
        Assert.NotEqual(File.ReadAllBytes(p1), File.ReadAllBytes(p2));
        // With three slides, index 3 is the first one out of range.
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
        // No text from after the break may appear on the first page.
        Assert.DoesNotContain("납품", WorkerTests.PdfText(pdf, 0));
        var txt = Path.Combine(dir, "letter.txt");
        Assert.True(Run(new WordConverter(), letter, txt).Ok);
        // The text output holds only the two paragraphs, one per line, with no marker for the page
        // break.
        Assert.Equal(["계약서 초안 first page", "납품 조건 second page"], File.ReadAllLines(txt));
        var jpg = Path.Combine(dir, "p2.jpg");
        // PageSeq with index 1 and a .jpg path renders just the second page as a JPEG.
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
        // These are the same eight bytes Hwp writes at offset 0, with nothing after them; a .doc
        // holding only that prefix must give LOAD_FAIL.
        File.WriteAllBytes(oldLetter, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]);
        var outPdf = Path.Combine(dir, "o.pdf");
        // Both converters answer a missing input with FILE_NOT_FOUND and an existing file they
        // cannot read with LOAD_FAIL.
        Assert.Equal("FILE_NOT_FOUND", Run(new PresentationConverter(), Path.Combine(dir, "none.pptx"), outPdf).ErrorCode);
        Assert.Equal("FILE_NOT_FOUND", Run(new WordConverter(), Path.Combine(dir, "none.docx"), outPdf).ErrorCode);
        Assert.Equal("LOAD_FAIL", Run(new PresentationConverter(), junkDeck, outPdf).ErrorCode);
        Assert.Equal("LOAD_FAIL", Run(new WordConverter(), junkLetter, outPdf).ErrorCode);
        Assert.Equal("LOAD_FAIL", Run(new WordConverter(), oldLetter, outPdf).ErrorCode);
    }
}

/// <summary>
/// Feeds hand-written ASCII DXF to CadConverter and checks images by counting dark pixels rather
/// than comparing bytes.
/// </summary>
public class CadConverterTests
{
    /// <summary>A 200×100 frame, a diagonal line, and Korean and English TEXT/MTEXT on layers 벽 and NOTE.</summary>
    public static string Drawing(string dir)
    {
        // Each pair here is a DXF group code followed by its value, one per line; the four
        // entities under ENTITIES are what gets drawn and listed.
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
        // Joined with newlines and ended with one more, so the final EOF value is a complete line.
        File.WriteAllText(path, string.Join("\n", body) + "\n");
        return path;
    }

    private static ServerJobResult Run(WorkerJobArgs args)
    {
        new CadConverter().Convert(args, out var result);
        return result;
    }

    /// <summary>
    /// Counts pixels whose HSB brightness is below 0.8, whatever their colour, by visiting every
    /// pixel with GetPixel.
    /// </summary>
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
        // Resolution 400 sets the render size; more than 400 dark pixels shows the frame, line and
        // text were drawn, not a blank image.
        Assert.True(Run(new WorkerJobArgs { InputPath = dxf, OutputPath = jpg, Resolution = 400 }).Ok);
        Assert.True(DarkPixels(jpg) > 400);
        using (var bmp = new System.Drawing.Bitmap(jpg))
            Assert.True(bmp.GetPixel(1, 1).GetBrightness() > 0.9);
        var pdf = Path.Combine(dir, "plan.pdf");
        Assert.True(Run(new WorkerJobArgs { InputPath = dxf, OutputPath = pdf }).Ok);
        // Only the TEXT entity holds "Plan", so finding it shows text entities reach the PDF as
        // extractable text.
        Assert.Contains("Plan", WorkerTests.PdfText(pdf, 0));
    }

    [Fact]
    public void TextListsLayersAndTexts()
    {
        var dir = Samples.TempDir();
        var txt = Path.Combine(dir, "plan.txt");
        Assert.True(Run(new WorkerJobArgs { InputPath = Drawing(dir), OutputPath = txt }).Ok);
        var text = File.ReadAllText(txt);
        // Layers and text entities are each listed as "- " items; the MTEXT content only has to
        // appear somewhere in the output.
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
        // A drawing has one page, so index 1 is refused with INVALID_ARG, unlike the OUT_OF_RANGE
        // the office converters give.
        Assert.Equal("INVALID_ARG", Run(new WorkerJobArgs { InputPath = dxf, OutputPath = png, Fmt = WorkerFmt.PageSeq, PageIndex = 1 }).ErrorCode);
    }

    [Fact]
    public void TilesWriteAFolderAndManifest()
    {
        var dir = Samples.TempDir();
        var tiles = Path.Combine(dir, "tiles");
        // For Tiles the output path names a folder, not a file.
        var r = Run(new WorkerJobArgs { InputPath = Drawing(dir), OutputPath = tiles, Fmt = WorkerFmt.Tiles, Resolution = 512 });
        Assert.True(r.Ok, r.ErrorMessage);
        // OutputPaths holds only the manifest; the tiles are found by scanning the folder with the
        // manifest left out, so a folder holding just the manifest fails.
        var manifest = Assert.Single(r.OutputPaths);
        Assert.True(File.Exists(manifest));
        Assert.NotEmpty(Directory.GetFiles(tiles, "*.*", SearchOption.AllDirectories).Where(f => f != manifest));
    }

    [Fact]
    public void SheetsInOneColourThroughCadSend()
    {
        var dir = Samples.TempDir();
        var pdf = Path.Combine(dir, "sheets.pdf");
        // Sheets and Mono are set together through CadJobOptions; the test checks that the job
        // succeeds and that the title text survives, not the colours.
        var r = Run(new WorkerJobArgs { InputPath = Drawing(dir), OutputPath = pdf, Cad = new CadJobOptions { Sheets = true, Mono = true } });
        Assert.True(r.Ok, r.ErrorMessage);
        // The drawing has no paper layout, and the assertion leaves the exact page count open.
        Assert.True(r.Pages >= 1);
        Assert.Contains("Plan", WorkerTests.PdfText(pdf, 0));
    }

    [Fact]
    public void PdfDrawsThePaperLayoutThatCarriesTheDrawing()
    {
        // The model holds two short blue lines; the paper layout Layout1 (block record 1F) a red framed sheet and its title.
        string[] body =
        [
            "0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "*Paper_Space", "330", "1F", "70", "0",
            "0", "LWPOLYLINE", "8", "0", "62", "1", "90", "4", "70", "1", "10", "0", "20", "0", "10", "200", "20", "0", "10", "200", "20", "140", "10", "0", "20", "140",
            "0", "LWPOLYLINE", "8", "0", "62", "1", "90", "4", "70", "1", "10", "5", "20", "5", "10", "195", "20", "5", "10", "195", "20", "135", "10", "5", "20", "135",
            "0", "TEXT", "8", "0", "62", "1", "10", "20", "20", "15", "40", "12", "1", "SHEET TITLE",
            "0", "ENDBLK", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "0", "62", "5", "10", "0", "20", "0", "11", "10", "21", "0",
            "0", "LINE", "8", "0", "62", "5", "10", "0", "20", "0", "11", "0", "21", "10",
            "0", "ENDSEC",
            "0", "SECTION", "2", "OBJECTS", "0", "LAYOUT", "330", "1A", "1", "Layout1", "71", "1", "330", "1F", "0", "ENDSEC", "0", "EOF",
        ];
        var dir = Samples.TempDir();
        var dxf = Path.Combine(dir, "sheet.dxf");
        File.WriteAllText(dxf, string.Join("\n", body) + "\n");
        var pdf = Path.Combine(dir, "sheet.pdf");
        // SHEET TITLE exists only in the *Paper_Space block that the LAYOUT object reaches through
        // the shared 330 value 1F, so finding it in the PDF shows that layout was drawn, not only
        // the model lines.
        var r = Run(new WorkerJobArgs { InputPath = dxf, OutputPath = pdf });
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.Contains("SHEET TITLE", WorkerTests.PdfText(pdf, 0));
    }

    [Fact]
    public void MissingOrUnreadableDrawingsFail()
    {
        var dir = Samples.TempDir();
        // An input that does not exist is reported as FILE_NOT_FOUND.
        Assert.Equal("FILE_NOT_FOUND", Run(new WorkerJobArgs { InputPath = Path.Combine(dir, "none.dxf"), OutputPath = Path.Combine(dir, "o.png") }).ErrorCode);
        var dwg = Path.Combine(dir, "plan.dwg");
        // A .dwg made of the ASCII characters AC1032 and seven more bytes must give LOAD_FAIL.
        File.WriteAllBytes(dwg, [.. "AC1032"u8, 0, 0, 0, 0, 1, 2, 3]);
        Assert.Equal("LOAD_FAIL", Run(new WorkerJobArgs { InputPath = dwg, OutputPath = Path.Combine(dir, "o.png") }).ErrorCode);
    }
}

/// <summary>
/// Exercises BigHwpConverter on a generated HWPX zip and a hand-built compound-file HWP, including
/// the stateful layout, search, table of contents and selection formats.
/// </summary>
public class BigHwpConverterTests
{
    /// <summary>
    /// The word occurs only in paragraph 50, so search finds exactly one hit and PDF text places it
    /// on the second page.
    /// </summary>
    public const string Word = "바나나특가";

    /// <summary>An outline heading, then 80 paragraphs of Korean text (three A4 pages); paragraph 50 holds the word.</summary>
    public static string Hwpx(string dir)
    {
        var path = Path.Combine(dir, "report.hwpx");
        // Paragraph 0 refers to paraPr 1, the OUTLINE heading in header.xml, and is the only entry
        // the Toc output lists; &amp; must come back as a plain &.
        var paras = new System.Text.StringBuilder("<hp:p id=\"0\" paraPrIDRef=\"1\"><hp:run><hp:t>사업 계획 &amp; 개요</hp:t></hp:run></hp:p>");
        for (int i = 1; i <= 80; i++)
            paras.Append($"<hp:p id=\"{i}\" paraPrIDRef=\"0\"><hp:run><hp:t>{i}번째 문단입니다 {(i == 50 ? Word : "내용")}</hp:t></hp:run></hp:p>");
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        {
            // Each entry's writer is disposed before the next entry is created, since ZipArchive
            // in Create mode lets only one entry be open for writing.
            void Add(string name, string text)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
            Add("mimetype", "application/hwp+zip");
            Add("Contents/header.xml", "<hh:head><hh:paraPr id=\"0\"><hh:heading type=\"NONE\" idRef=\"0\" level=\"0\"/></hh:paraPr>"
                + "<hh:paraPr id=\"1\"><hh:heading type=\"OUTLINE\" idRef=\"0\" level=\"0\"/></hh:paraPr></hh:head>");
            Add("Contents/section0.xml", $"<hs:sec>{paras}</hs:sec>");
        }
        return path;
    }

    /// <summary>A compound file holding only a PrvText stream (UTF-16LE paragraphs), in regular sectors.</summary>
    public static string Hwp(string dir, string text)
    {
        // Padding to 2100 UTF-16 characters gives 4200 bytes, so dataSectors is (4200 + 511) / 512
        // = 9 and the file is 512 × 12 = 6144 bytes: a header, one FAT sector, one directory
        // sector and the data.
        var data = System.Text.Encoding.Unicode.GetBytes(text.PadRight(2100, ' '));
        int dataSectors = (data.Length + 511) / 512;
        var file = new byte[512 * (3 + dataSectors)];
        // Local helpers copy a value's BitConverter bytes into the buffer at a byte offset.
        void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(file, at);
        void U16(int at, ushort v) => BitConverter.GetBytes(v).CopyTo(file, at);
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
        U16(24, 0x3E); U16(26, 3); U16(28, 0xFFFE); U16(30, 9); U16(32, 6);
        U32(44, 1); U32(48, 1); U32(56, 4096); U32(60, 0xFFFFFFFE); U32(68, 0xFFFFFFFE);
        // Of the 109 four-byte slots from offset 76, only the first is set, to sector 0; the rest
        // are 0xFFFFFFFF.
        for (int i = 0; i < 109; i++) U32(76 + 4 * i, i == 0 ? 0 : 0xFFFFFFFF);
        // Sector n sits at byte 512 × (n + 1), so the FAT at offset 512 is sector 0, the directory
        // at 1024 is sector 1, and the data at 512 × 3 starts at sector 2.
        int fat = 512, dirs = 1024;
        for (int i = 0; i < 128; i++) U32(fat + 4 * i, 0xFFFFFFFF);
        // FAT entries 0 and 1 describe the FAT and directory sectors themselves; every other entry
        // starts as 0xFFFFFFFF.
        U32(fat, 0xFFFFFFFD); U32(fat + 4, 0xFFFFFFFE);
        // Data sector 2 + i points to 3 + i; the last one, sector 10 for 9 data sectors, gets the
        // same 0xFFFFFFFE written for entry 1.
        for (int i = 0; i < dataSectors; i++) U32(fat + 4 * (2 + i), i == dataSectors - 1 ? 0xFFFFFFFE : (uint)(3 + i));
        void Entry(int at, string name, byte type, uint start, uint size)
        {
            System.Text.Encoding.Unicode.GetBytes(name).CopyTo(file, at);
            // The stored name length is in bytes and counts the two-byte terminator: "PrvText"
            // gives 2 × 7 + 2 = 16.
            U16(at + 64, (ushort)(2 * name.Length + 2));
            file[at + 66] = type;
            // Only the type-5 root entry links to entry 1, the PrvText entry written 128 bytes
            // after it; every other link is 0xFFFFFFFF.
            U32(at + 68, 0xFFFFFFFF); U32(at + 72, 0xFFFFFFFF); U32(at + 76, type == 5 ? 1u : 0xFFFFFFFF);
            U32(at + 116, start); U32(at + 120, size);
        }
        Entry(dirs, "Root Entry", 5, 0xFFFFFFFE, 0);
        // The stream starts at sector 2, where the FAT chain begins, and its size is the full 4200
        // padded bytes.
        Entry(dirs + 128, "PrvText", 2, 2, (uint)data.Length);
        data.CopyTo(file, 512 * 3);
        var path = Path.Combine(dir, "memo.hwp");
        File.WriteAllBytes(path, file);
        return path;
    }

    [Fact]
    public void HwpPreviewTextIsRead()
    {
        var dir = Samples.TempDir();
        var txt = Path.Combine(dir, "memo.txt");
        var r = Run(new BigHwpConverter(), Job(Hwp(dir, "회의 메모\r\n다음 주 발표"), txt, WorkerFmt.Txt));
        Assert.True(r.Ok, r.ErrorMessage);
        // The \r\n splits the two lines, and trimming drops the trailing spaces the padding leaves
        // after the last one.
        Assert.Equal(["회의 메모", "다음 주 발표"], File.ReadAllLines(txt).Select(l => l.Trim()));
    }

    private static ServerJobResult Run(BigHwpConverter c, WorkerJobArgs args)
    {
        c.Convert(args, out var result);
        return result;
    }

    /// <summary>
    /// Covers the common fields only; tests that need Layout, SearchText or selection points build
    /// WorkerJobArgs themselves.
    /// </summary>
    private static WorkerJobArgs Job(string input, string output, WorkerFmt fmt = WorkerFmt.Auto, int page = 0) =>
        new() { InputPath = input, OutputPath = output, Fmt = fmt, PageIndex = page };

    [Fact]
    public void PngAndJpegOfPageOne()
    {
        var dir = Samples.TempDir();
        var hwpx = Hwpx(dir);
        var png = Path.Combine(dir, "p1.png");
        var r = Run(new BigHwpConverter(), Job(hwpx, png));
        Assert.True(r.Ok, r.ErrorMessage);
        // Fmt Auto with a .png path renders page one, while Pages reports all three laid-out
        // pages.
        Assert.Equal(3, r.Pages);
        // This image is checked for a height of 1024 px, where the workbook image was checked for
        // its width.
        using (var bmp = new System.Drawing.Bitmap(png)) Assert.Equal(1024, bmp.Height);
        var jpg = Path.Combine(dir, "p1.jpg");
        Assert.True(Run(new BigHwpConverter(), Job(hwpx, jpg)).Ok);
        Assert.Equal(0xFF, File.ReadAllBytes(jpg)[0]);
    }

    [Fact]
    public void PageSeqFullAndProgressiveWithLayoutStatus()
    {
        var dir = Samples.TempDir();
        var hwpx = Hwpx(dir);
        // The Full layout run uses its own converter and gives the reference image of page index
        // 1.
        var full = Run(new BigHwpConverter(), new WorkerJobArgs { InputPath = hwpx, OutputPath = Path.Combine(dir, "f2.png"), Fmt = WorkerFmt.PageSeq, PageIndex = 1, Layout = LayoutMode.Full });
        Assert.True(full.Ok, full.ErrorMessage);
        var converter = new BigHwpConverter();
        var before = Run(converter, Job(hwpx, Path.Combine(dir, "s.txt"), WorkerFmt.LayoutStatus));
        // A fresh converter answers LayoutStatus with NOT_HELD, so layout state lives in the
        // converter instance and appears after a job has laid the document out.
        Assert.Equal("NOT_HELD", before.ErrorCode);
        var progressive = Run(converter, new WorkerJobArgs { InputPath = hwpx, OutputPath = Path.Combine(dir, "p2.png"), Fmt = WorkerFmt.PageSeq, PageIndex = 1, Layout = LayoutMode.Progressive });
        Assert.True(progressive.Ok, progressive.ErrorMessage);
        // Progressive layout need only report at least two pages here, enough to reach index 1,
        // rather than all three.
        Assert.True(progressive.Pages >= 2);
        // The page drawn by progressive layout must match the full-layout page byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "f2.png")), File.ReadAllBytes(Path.Combine(dir, "p2.png")));
        var status = Run(converter, Job(hwpx, Path.Combine(dir, "s.txt"), WorkerFmt.LayoutStatus));
        Assert.True(status.Ok, status.ErrorMessage);
        // After the progressive job the same instance holds a layout and reports a non-empty
        // Layout string.
        Assert.False(string.IsNullOrEmpty(status.Layout));
        // Index 9 is beyond the three pages, so a fresh converter gives OUT_OF_RANGE.
        Assert.Equal("OUT_OF_RANGE", Run(new BigHwpConverter(), new WorkerJobArgs { InputPath = hwpx, OutputPath = Path.Combine(dir, "x.png"), Fmt = WorkerFmt.PageSeq, PageIndex = 9 }).ErrorCode);
    }

    [Fact]
    public void PdfAndTextHoldTheParagraphs()
    {
        var dir = Samples.TempDir();
        var hwpx = Hwpx(dir);
        var pdf = Path.Combine(dir, "r.pdf");
        var r = Run(new BigHwpConverter(), Job(hwpx, pdf));
        Assert.True(r.Ok, r.ErrorMessage);
        Assert.Contains("사업 계획", WorkerTests.PdfText(pdf, 0));
        // Paragraph 50 falls on the second page, PDF page index 1.
        Assert.Contains(Word, WorkerTests.PdfText(pdf, 1));
        var txt = Path.Combine(dir, "r.txt");
        Assert.True(Run(new BigHwpConverter(), Job(hwpx, txt, WorkerFmt.Txt)).Ok);
        var lines = File.ReadAllLines(txt);
        Assert.Equal("사업 계획 & 개요", lines[0]);
        // Entry 0 is the heading, so paragraph 50 is at index 50.
        Assert.Equal($"50번째 문단입니다 {Word}", lines[50]);
    }

    [Fact]
    public void SearchTocAndSelection()
    {
        var dir = Samples.TempDir();
        var hwpx = Hwpx(dir);
        var converter = new BigHwpConverter();
        var hits = Path.Combine(dir, "hits.txt");
        var r = Run(converter, new WorkerJobArgs { InputPath = hwpx, OutputPath = hits, Fmt = WorkerFmt.Search, SearchText = Word });
        Assert.True(r.Ok, r.ErrorMessage);
        // Only lines starting with a digit count as hits; the word occurs once, so there is
        // exactly one, and it starts with "1 ".
        Assert.StartsWith("1 ", Assert.Single(File.ReadAllLines(hits).Where(l => l.Length > 0 && char.IsDigit(l[0]))));
        var toc = Path.Combine(dir, "toc.txt");
        Assert.True(Run(converter, Job(hwpx, toc, WorkerFmt.Toc)).Ok);
        // Only the OUTLINE heading appears in the table of contents, as tab-separated fields.
        Assert.Equal(["1\t0\t사업 계획 & 개요"], File.ReadAllLines(toc).Where(l => l.Length > 0));
        // Paragraph 2 lies below the 1in margin, the heading's line and paragraph 1's: 195..227 of 1403 px.
        var sel = Path.Combine(dir, "sel.txt");
        // Coordinates are fractions of the page: FromY = ToY = 0.15 gives 0.15 × 1403 ≈ 210 px,
        // inside paragraph 2's 195..227, so the selection takes that line and nothing of paragraph
        // 3.
        r = Run(converter, new WorkerJobArgs { InputPath = hwpx, OutputPath = sel, Fmt = WorkerFmt.SelText, PageIndex = 0, FromX = 0.13f, FromY = 0.15f, ToX = 0.5f, ToY = 0.15f });
        Assert.True(r.Ok, r.ErrorMessage);
        var text = File.ReadAllText(sel);
        Assert.Contains("2번째 문단", text);
        Assert.DoesNotContain("3번째", text);
    }

    [Fact]
    public void MissingOrUnreadableDocumentsFail()
    {
        var dir = Samples.TempDir();
        // A missing .hwpx gives FILE_NOT_FOUND; plain text saved as .hwp gives LOAD_FAIL.
        Assert.Equal("FILE_NOT_FOUND", Run(new BigHwpConverter(), Job(Path.Combine(dir, "none.hwpx"), Path.Combine(dir, "o.png"))).ErrorCode);
        var junk = Path.Combine(dir, "junk.hwp");
        File.WriteAllText(junk, "not a document");
        Assert.Equal("LOAD_FAIL", Run(new BigHwpConverter(), Job(junk, Path.Combine(dir, "o.png"))).ErrorCode);
    }

    [Fact]
    public void WorkerServesAPageOfTheDocument()
    {
        var dir = Samples.TempDir();
        // Jobs go to a separate worker process as anonymous objects with camelCase fields and the
        // format named as a string; the reply is read as JSON.
        using var w = new WorkerProcess();
        var png = Path.Combine(dir, "w2.png");
        var hwpx = Hwpx(dir);
        var r = w.Job(new { inputPath = hwpx, outputPath = png, fmt = "PageSeq", pageIndex = 1 });
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, File.ReadAllBytes(png)[0]);
        var txt = Path.Combine(dir, "w.txt");
        // The same worker serves a second job on the same document, this time as text.
        r = w.Job(new { inputPath = hwpx, outputPath = txt, fmt = "Txt" });
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.Equal($"50번째 문단입니다 {Word}", File.ReadAllLines(txt)[50]);
    }
}
