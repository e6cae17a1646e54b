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
