/*
 * Stand-in for GemBox.Document (a commercial library no registry here serves): the types and
 * members that BigConvWorker's WordConverter calls, and WpfHelper, whose dispatcher does nothing here. .docx
 * documents are read with DocumentFormat.OpenXml (paragraphs in order, page breaks kept) and laid
 * onto A4 pages; .doc, .rtf and .odt, which no served package reads, make Load throw. Save draws
 * the pages (GemBox.StandIn.TextPages, SkiaSharp) into a PDF, or one page into a PNG or JPEG.
 * SetLicense checks nothing and unlocks nothing.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using GemBox.StandIn;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace GemBox.Document;

public static class ComponentInfo
{
    public static void SetLicense(string key) { }
}

public static class WpfHelper
{
    private sealed class Nothing : IDisposable { public void Dispose() { } }

    /// <summary>There is no WPF here; the dispatcher to shut down is a no-op.</summary>
    public static IDisposable CreateDispatcherForCurrentThread() => new Nothing();
}

public class LoadOptions
{
    public static LoadOptions DocxDefault { get; } = new();
}

public enum ImageSaveFormat { Png, Jpeg }

public sealed class ProgressEventArgs : EventArgs
{
    public bool Cancelled { get; private set; }
    public void CancelOperation() => Cancelled = true;
}

public abstract class SaveOptions
{
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    internal bool Report()
    {
        var e = new ProgressEventArgs();
        ProgressChanged?.Invoke(this, e);
        return !e.Cancelled;
    }
}

public sealed class PdfSaveOptions : SaveOptions { }

public sealed class ImageSaveOptions : SaveOptions
{
    public ImageSaveOptions(ImageSaveFormat format) => Format = format;
    public ImageSaveFormat Format { get; }
    public int Width { get; set; }
    public int PageNumber { get; set; }
}

public sealed class DocumentPaginator
{
    internal DocumentPaginator(List<TextPage> pages) => Pages = pages.Select(p => string.Join("\n", p.Texts.Select(t => t.Text))).ToList();
    /// <summary>Each laid-out page's text.</summary>
    public List<string> Pages { get; }
}

public sealed class DocumentModel
{
    private const float PageWidth = 595f, PageHeight = 842f, Margin = 72f, TextSize = 12f, Leading = 18f;
    private readonly List<TextPage> _pages = new();

    public StringBuilder Content { get; } = new();

    public DocumentPaginator GetPaginator() => new(_pages);

    public static DocumentModel Load(string path) => Load(path, null);

    public static DocumentModel Load(string path, LoadOptions? options)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (options is null && ext is not (".docx" or ".docm" or ".dotx" or ".dotm"))
            throw new NotSupportedException("이 형식의 문서는 읽을 수 없습니다: " + ext);
        var model = new DocumentModel();
        using var package = WordprocessingDocument.Open(path, false);
        var body = package.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("문서 본문이 없습니다.");
        var page = model.NewPage();
        float y = Margin;
        foreach (var paragraph in body.Descendants<W.Paragraph>())
        {
            if (paragraph.ParagraphProperties?.PageBreakBefore is not null && y > Margin) { page = model.NewPage(); y = Margin; }
            // Runs are gathered into pieces split at page breaks; each piece goes on its own page.
            var pieces = new List<StringBuilder> { new() };
            foreach (var element in paragraph.Descendants())
            {
                if (element is W.Text text) pieces[^1].Append(text.Text);
                else if (element is W.TabChar) pieces[^1].Append('\t');
                else if (element is W.Break br && br.Type?.Value == W.BreakValues.Page) pieces.Add(new());
            }
            model.Content.AppendLine(string.Concat(pieces.Select(p => p.ToString())));
            for (int i = 0; i < pieces.Count; i++)
            {
                if (i > 0) { page = model.NewPage(); y = Margin; }
                foreach (var line in TextPages.Wrap(pieces[i].ToString(), TextSize, PageWidth - 2 * Margin))
                {
                    if (y + Leading > PageHeight - Margin) { page = model.NewPage(); y = Margin; }
                    y += Leading;
                    if (line.Length > 0) page.Texts.Add((Margin, y, TextSize, line));
                }
            }
        }
        return model;
    }

    private TextPage NewPage()
    {
        var page = new TextPage(PageWidth, PageHeight);
        _pages.Add(page);
        return page;
    }

    public void Save(string path, SaveOptions options)
    {
        switch (options)
        {
            case PdfSaveOptions:
                TextPages.SavePdf(_pages, path, _ => options.Report());
                break;
            case ImageSaveOptions image:
                if (image.PageNumber < 0 || image.PageNumber >= _pages.Count)
                    throw new ArgumentOutOfRangeException(nameof(options), $"page {image.PageNumber} of {_pages.Count}");
                TextPages.SaveImage(_pages[image.PageNumber], path, image.Format == ImageSaveFormat.Png, image.Width, 90, _ => options.Report());
                break;
        }
    }
}
