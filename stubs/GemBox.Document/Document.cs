/*
 * Stand-in for GemBox.Document (a commercial library no registry here serves): the types and
 * members that 003's WordConverter calls, and WpfHelper, whose dispatcher does nothing here.
 * SetLicense checks nothing and unlocks nothing.
 */
using System.Text;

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
    public List<string> Pages { get; } = new();
}

public sealed class DocumentModel
{
    public StringBuilder Content { get; } = new();

    public DocumentPaginator GetPaginator() =>
        throw new NotSupportedException("GemBox.Document stand-in: pages are issue #25");

    public static DocumentModel Load(string path) => Load(path, null);

    public static DocumentModel Load(string path, LoadOptions? options) =>
        throw new NotSupportedException("GemBox.Document stand-in: loading is issue #25");

    public void Save(string path, SaveOptions options) =>
        throw new NotSupportedException("GemBox.Document stand-in: saving is issue #25");
}
