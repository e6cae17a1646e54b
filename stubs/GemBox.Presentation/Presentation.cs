/*
 * Stand-in for GemBox.Presentation (a commercial library no registry here serves): the types and
 * members that BigConvWorker's PresentationConverter calls. .pptx decks are read with DocumentFormat.OpenXml
 * (each shape's paragraphs, in slide order, at the shape's place); .ppt and .odp, which no served
 * package reads, make Load throw. Save draws the slides (GemBox.StandIn.TextPages, SkiaSharp) into
 * a PDF, or one slide into a PNG or JPEG. SetLicense checks nothing and unlocks nothing.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using GemBox.StandIn;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace GemBox.Presentation;

public static class ComponentInfo
{
    public static void SetLicense(string key) { }
}

public class LoadOptions { }
public sealed class PptxLoadOptions : LoadOptions { }
public sealed class PptLoadOptions : LoadOptions { }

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
    public int SlideNumber { get; set; }
}

public sealed class Slide
{
    internal Slide(float width, float height) => Page = new TextPage(width, height);
    public StringBuilder TextContent { get; } = new();
    internal TextPage Page { get; }
}

public sealed class PresentationDocument
{
    /// <summary>
    /// Every line is drawn at 18 points whatever size the deck's runs set, whereas
    /// GemBox.Presentation keeps each run's own font size.
    /// </summary>
    private const float Emu = 12700f, TextSize = 18f, Margin = 36f;

    public List<Slide> Slides { get; } = new();

    public static PresentationDocument Load(string path) => Load(path, null);

    public static PresentationDocument Load(string path, LoadOptions? options)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (options is PptLoadOptions || options is null && ext is not (".pptx" or ".pptm" or ".potx" or ".potm"))
            throw new NotSupportedException("이 형식의 프레젠테이션은 읽을 수 없습니다: " + ext);
        var deck = new PresentationDocument();
        using var package = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(path, false);
        var part = package.PresentationPart ?? throw new InvalidDataException("프레젠테이션 부분이 없습니다.");
        var size = part.Presentation?.SlideSize;
        float width = (size?.Cx?.Value ?? 9144000) / Emu, height = (size?.Cy?.Value ?? 6858000) / Emu;
        foreach (var id in part.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? [])
        {
            var slide = new Slide(width, height);
            if (id.RelationshipId?.Value is string rel && part.GetPartById(rel) is SlidePart slidePart)
            {
                float nextY = Margin;
                // Only the text of P.Shape elements is drawn here; tables and charts in graphic
                // frames, and pictures, are left out, while GemBox.Presentation renders them.
                foreach (var shape in slidePart.Slide?.Descendants<P.Shape>() ?? [])
                {
                    var paragraphs = shape.TextBody?.Elements<A.Paragraph>()
                        .Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))).ToList() ?? [];
                    if (paragraphs.All(string.IsNullOrWhiteSpace)) continue;
                    var xfrm = shape.ShapeProperties?.Transform2D;
                    float x = xfrm?.Offset?.X?.Value is long ox ? ox / Emu : Margin;
                    float y = xfrm?.Offset?.Y?.Value is long oy ? oy / Emu : nextY;
                    float w = xfrm?.Extents?.Cx?.Value is long cx && cx > 0 ? cx / Emu : width - x - Margin;
                    foreach (var paragraph in paragraphs)
                    {
                        slide.TextContent.AppendLine(paragraph);
                        foreach (var line in TextPages.Wrap(paragraph, TextSize, Math.Max(w, TextSize)))
                        {
                            y += TextSize * 1.3f;
                            slide.Page.Texts.Add((x, y, TextSize, line));
                        }
                    }
                    nextY = Math.Max(nextY, y + TextSize);
                }
            }
            deck.Slides.Add(slide);
        }
        return deck;
    }

    public void Save(string path, SaveOptions options)
    {
        switch (options)
        {
            case PdfSaveOptions:
                TextPages.SavePdf(Slides.Select(s => s.Page).ToList(), path, _ => options.Report());
                break;
            case ImageSaveOptions image:
                if (image.SlideNumber < 0 || image.SlideNumber >= Slides.Count)
                    throw new ArgumentOutOfRangeException(nameof(options), $"slide {image.SlideNumber} of {Slides.Count}");
                TextPages.SaveImage(Slides[image.SlideNumber].Page, path, image.Format == ImageSaveFormat.Png, image.Width, 90, _ => options.Report());
                break;
        }
    }
}
