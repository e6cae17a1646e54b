/*
 * Stand-in for GemBox.Spreadsheet (a commercial library no registry here serves): the types and
 * members that BigConvWorker's ExcelConverter calls. Workbooks are read with NPOI (.xls, .xlsx); .ods, which no
 * served package reads, makes Load throw. Save draws each sheet's used cells, formatted by their
 * number formats, as a ruled grid on a page (GemBox.StandIn.TextPages, SkiaSharp) into a PDF with a
 * page per sheet, or one sheet into a PNG or JPEG. SetLicense checks nothing and unlocks nothing.
 */
using System.Globalization;
using GemBox.StandIn;
using NPOI.SS.UserModel;

namespace GemBox.Spreadsheet;

public static class SpreadsheetInfo
{
    public static void SetLicense(string key) { }
}

public class LoadOptions { }
public sealed class XlsxLoadOptions : LoadOptions { }
public sealed class XlsLoadOptions : LoadOptions { }
public sealed class OdsLoadOptions : LoadOptions { }

public enum ImageSaveFormat { Png, Jpeg }
public enum SelectionType { EntireFile, ActiveSheet }

public sealed class ProgressEventArgs : EventArgs
{
    public bool Cancelled { get; private set; }
    public int Percent { get; internal set; }
    public void CancelOperation() => Cancelled = true;
}

public abstract class SaveOptions
{
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>Reports progress; false when a handler cancelled the operation.</summary>
    internal bool Report(int percent)
    {
        var e = new ProgressEventArgs { Percent = percent };
        ProgressChanged?.Invoke(this, e);
        return !e.Cancelled;
    }
}

public sealed class PdfSaveOptions : SaveOptions
{
    public SelectionType SelectionType { get; set; } = SelectionType.ActiveSheet;
}

public sealed class ImageSaveOptions : SaveOptions
{
    public ImageSaveOptions(ImageSaveFormat format) => Format = format;
    public ImageSaveFormat Format { get; }
    public int PageNumber { get; set; }
    public int Width { get; set; }
    /// <summary>
    /// CropToContent is never read in this stub, so the image always shows the whole page; in
    /// GemBox.Spreadsheet, true crops the image to the content.
    /// </summary>
    public bool CropToContent { get; set; }
}

public sealed class CellStyle
{
    public string NumberFormat { get; set; } = "General";
}

public sealed class CellRange
{
    public int FirstRowIndex { get; init; }
    public int LastRowIndex { get; init; }
    public int FirstColumnIndex { get; init; }
    public int LastColumnIndex { get; init; }
}

public sealed class ExcelCell
{
    public object? Value { get; set; }
    public CellStyle Style { get; } = new();
    public CellRange? MergedRange { get; internal set; }
    /// <summary>The value as its number format shows it (NPOI's formatter, in the current culture).</summary>
    public string GetFormattedValue() => Value switch
    {
        null => string.Empty,
        double d => new DataFormatter(CultureInfo.CurrentCulture).FormatRawCellContents(d, -1, string.IsNullOrEmpty(Style.NumberFormat) ? "General" : Style.NumberFormat),
        bool b => b ? "TRUE" : "FALSE",
        _ => Value.ToString() ?? string.Empty,
    };
}

public sealed class ExcelRow
{
    public bool Hidden { get; set; }
    public CellStyle Style { get; } = new();
}

public sealed class ExcelColumn
{
    public bool Hidden { get; set; }
    public CellStyle Style { get; } = new();
}

/// <summary>Rows or columns of a sheet, made on first use at an index.</summary>
public sealed class LineCollection<T> : IEnumerable<T> where T : new()
{
    private readonly List<T> _items = new();
    public T this[int index]
    {
        get
        {
            while (_items.Count <= index) _items.Add(new T());
            return _items[index];
        }
    }
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class CellCollection
{
    private readonly Dictionary<(int, int), ExcelCell> _cells = new();
    public ExcelCell this[int row, int column]
    {
        get
        {
            if (!_cells.TryGetValue((row, column), out var cell)) _cells[(row, column)] = cell = new ExcelCell();
            return cell;
        }
    }
    internal IEnumerable<KeyValuePair<(int Row, int Column), ExcelCell>> All => _cells;
}

public sealed class ExcelWorksheet
{
    public ExcelWorksheet(string name) => Name = name;
    public string Name { get; }
    public CellCollection Cells { get; } = new();
    public LineCollection<ExcelRow> Rows { get; } = new();
    public LineCollection<ExcelColumn> Columns { get; } = new();

    /// <summary>The smallest range holding every cell with a value; null for an empty sheet.</summary>
    public CellRange? GetUsedCellRange(bool ignoreCellsWithoutValue)
    {
        var used = Cells.All.Where(c => !ignoreCellsWithoutValue || c.Value.Value != null).Select(c => c.Key).ToList();
        if (used.Count == 0) return null;
        return new CellRange
        {
            FirstRowIndex = used.Min(k => k.Row), LastRowIndex = used.Max(k => k.Row),
            FirstColumnIndex = used.Min(k => k.Column), LastColumnIndex = used.Max(k => k.Column),
        };
    }
}

public sealed class ExcelFile
{
    public List<ExcelWorksheet> Worksheets { get; } = new();

    public static ExcelFile Load(string path) => Load(path, null);

    public static ExcelFile Load(string path, LoadOptions? options)
    {
        if (options is OdsLoadOptions || options is null && Path.GetExtension(path).Equals(".ods", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("OpenDocument 스프레드시트는 읽을 수 없습니다.");
        using var stream = File.OpenRead(path);
        using var book = WorkbookFactory.Create(stream);
        var file = new ExcelFile();
        for (int i = 0; i < book.NumberOfSheets; i++)
        {
            var source = book.GetSheetAt(i);
            var sheet = new ExcelWorksheet(source.SheetName);
            int lastColumn = 0;
            for (int r = source.FirstRowNum; r <= source.LastRowNum; r++)
            {
                var row = source.GetRow(r);
                if (row == null) continue;
                if (row.ZeroHeight) sheet.Rows[r].Hidden = true;
                foreach (var cell in row.Cells)
                {
                    var value = ValueOf(cell, cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType);
                    if (value == null) continue;
                    var target = sheet.Cells[r, cell.ColumnIndex];
                    target.Value = value;
                    target.Style.NumberFormat = cell.CellStyle?.GetDataFormatString() ?? "General";
                    lastColumn = Math.Max(lastColumn, cell.ColumnIndex);
                }
            }
            for (int c = 0; c <= lastColumn; c++) if (source.IsColumnHidden(c)) sheet.Columns[c].Hidden = true;
            foreach (var region in source.MergedRegions)
            {
                var range = new CellRange
                {
                    FirstRowIndex = region.FirstRow, LastRowIndex = region.LastRow,
                    FirstColumnIndex = region.FirstColumn, LastColumnIndex = region.LastColumn,
                };
                for (int r = region.FirstRow; r <= region.LastRow; r++)
                    for (int c = region.FirstColumn; c <= region.LastColumn; c++) sheet.Cells[r, c].MergedRange = range;
            }
            file.Worksheets.Add(sheet);
        }
        return file;
    }

    private static object? ValueOf(ICell cell, CellType type) => type switch
    {
        CellType.Numeric => cell.NumericCellValue,
        CellType.String => cell.StringCellValue,
        CellType.Boolean => cell.BooleanCellValue,
        _ => null,
    };

    public void Save(string path, SaveOptions options)
    {
        switch (options)
        {
            case PdfSaveOptions pdf:
                // ActiveSheet here means the first worksheet, because this stub keeps no
                // active-sheet setting; GemBox.Spreadsheet saves the workbook's active worksheet.
                var sheets = pdf.SelectionType == SelectionType.EntireFile ? Worksheets : Worksheets.Take(1).ToList();
                TextPages.SavePdf(sheets.Select(Page).ToList(), path, options.Report);
                break;
            case ImageSaveOptions image:
                if (image.PageNumber < 0 || image.PageNumber >= Worksheets.Count)
                    throw new ArgumentOutOfRangeException(nameof(options), $"page {image.PageNumber} of {Worksheets.Count}");
                TextPages.SaveImage(Page(Worksheets[image.PageNumber]), path, image.Format == ImageSaveFormat.Png, image.Width, 90, options.Report);
                break;
        }
    }

    private const float CellFont = 10f, RowHeight = 18f, Pad = 4f, Margin = 36f;

    /// <summary>The sheet's used cells as a ruled grid, hidden rows and columns left out.</summary>
    private static TextPage Page(ExcelWorksheet sheet)
    {
        // Merged ranges set in Load are not used here, so each cell of a merge gets its own text
        // slot and grid lines, unlike GemBox.Spreadsheet, which draws a merged range as one cell.
        var used = sheet.GetUsedCellRange(true);
        var rows = new List<int>();
        var columns = new List<int>();
        if (used != null)
        {
            for (int r = used.FirstRowIndex; r <= used.LastRowIndex; r++) if (!sheet.Rows[r].Hidden) rows.Add(r);
            for (int c = used.FirstColumnIndex; c <= used.LastColumnIndex; c++) if (!sheet.Columns[c].Hidden) columns.Add(c);
        }
        var text = rows.ToDictionary(r => r, r => columns.ToDictionary(c => c, c => sheet.Cells[r, c].GetFormattedValue()));
        var widths = columns.Select(c => Math.Max(30f, rows.Max(r => (float?)TextPages.Measure(text[r][c], CellFont)) ?? 0f) + 2 * Pad).ToList();
        float gridW = widths.Sum(), gridH = rows.Count * RowHeight;
        // Each sheet becomes exactly one page, at least A4 and grown to hold the whole grid;
        // GemBox.Spreadsheet splits a large sheet across several pages.
        var page = new TextPage(Math.Max(595f, gridW + 2 * Margin), Math.Max(842f, gridH + 2 * Margin));
        float y = Margin;
        foreach (var r in rows)
        {
            float x = Margin;
            for (int i = 0; i < columns.Count; i++)
            {
                if (text[r][columns[i]].Length > 0) page.Texts.Add((x + Pad, y + RowHeight - 5f, CellFont, text[r][columns[i]]));
                x += widths[i];
            }
            y += RowHeight;
        }
        for (int i = 0; i <= rows.Count; i++) page.Rules.Add((Margin, Margin + i * RowHeight, Margin + gridW, Margin + i * RowHeight));
        float cx = Margin;
        for (int i = 0; i <= columns.Count; i++)
        {
            page.Rules.Add((cx, Margin, cx, Margin + gridH));
            if (i < widths.Count) cx += widths[i];
        }
        return page;
    }
}
