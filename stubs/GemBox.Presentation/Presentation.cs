/*
 * Stand-in for GemBox.Presentation (a commercial library no registry here serves): the types and
 * members that 003's PresentationConverter calls. SetLicense checks nothing and unlocks nothing.
 */
using System.Text;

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
    public StringBuilder TextContent { get; } = new();
}

public sealed class PresentationDocument
{
    public List<Slide> Slides { get; } = new();

    public static PresentationDocument Load(string path) => Load(path, null);

    public static PresentationDocument Load(string path, LoadOptions? options) =>
        throw new NotSupportedException("GemBox.Presentation stand-in: loading is issue #25");

    public void Save(string path, SaveOptions options) =>
        throw new NotSupportedException("GemBox.Presentation stand-in: saving is issue #25");
}
