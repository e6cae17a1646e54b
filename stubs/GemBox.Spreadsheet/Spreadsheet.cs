/*
 * Stand-in for GemBox.Spreadsheet (a commercial library no registry here serves): the types and
 * members that 003's ExcelConverter calls. SetLicense checks nothing and unlocks nothing.
 */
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
    public string GetFormattedValue() => throw new NotSupportedException("GemBox.Spreadsheet stand-in: formatting is issue #24");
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

    public static ExcelFile Load(string path, LoadOptions? options) =>
        throw new NotSupportedException("GemBox.Spreadsheet stand-in: loading is issue #24");

    public void Save(string path, SaveOptions options) =>
        throw new NotSupportedException("GemBox.Spreadsheet stand-in: saving is issue #24");
}
