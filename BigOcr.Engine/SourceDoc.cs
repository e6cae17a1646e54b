/*
 * Opens one scanned PDF or image, classified by header bytes and by Ocr2Pdf.KindOf, and serves its
 * pages two ways: ViewImage renders or loads a page, rotates it and caches it by page and
 * rotation, while OpenForRead builds a fresh uncached frame whose recognizer image is a JPEG
 * rendered into a work directory or the original file.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using BigOcr.Read;
using BigOcr.Pdf;

namespace BigOcr.Engine;

/// <summary>원천 파일의 종류.</summary>
public enum OriginalKind { Pdf, Jpeg, OtherImage }

/// <summary>원천 파일 하나.</summary>
public sealed class SourceDoc : IDisposable
{
    /// <summary>쪽별 그림 — 화면에 내놓은 것. 보려고 다시 그리지 않는다.</summary>
    private readonly Dictionary<(int page, int rot), Bitmap> _viewCache = new();

    private SourceDoc(string path, OriginalKind kind, string? label, int pageCount)
    {
        Path = path; Kind = kind; Label = label; PageCount = pageCount;
    }

    public string Path { get; }
    public OriginalKind Kind { get; }

    /// <summary>파일 형식 꼬리표 — PDF·JPEG·PNG 등.</summary>
    public string? Label { get; }

    public int PageCount { get; }

    /// <summary>파일 머리 바이트로 형식 꼬리표를 붙인다.</summary>
    public static string LabelOf(string path)
    {
        byte[] h = new byte[12];
        int n;
        using (var fs = File.OpenRead(path)) n = fs.Read(h, 0, 12);
        if (n >= 4 && h[0] == (byte)'%' && h[1] == (byte)'P' && h[2] == (byte)'D' && h[3] == (byte)'F') return "PDF";
        if (n >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) return "JPEG";
        if (n >= 8 && h[0] == 0x89 && h[1] == 'P' && h[2] == 'N' && h[3] == 'G') return "PNG";
        if (n >= 2 && h[0] == 'B' && h[1] == 'M') return "BMP";
        if (n >= 4 && ((h[0] == 'I' && h[1] == 'I') || (h[0] == 'M' && h[1] == 'M'))) return "TIFF";
        if (n >= 6 && h[0] == 'G' && h[1] == 'I' && h[2] == 'F') return "GIF";
        return "알 수 없음";
    }

    public static SourceDoc Open(string path)
    {
        // The label comes from the header bytes while the kind comes from Ocr2Pdf.KindOf, so the
        // two are settled separately.
        string label = LabelOf(path);
        var kind = Ocr2Pdf.KindOf(path);
        if (kind == Ocr2Pdf.SourceKind.Pdf)
        {
            if (!Pdfium.EnsureLoaded(null, out var err))
                throw new InvalidOperationException("PDF 를 열려면 pdfium.dll 이 필요합니다: " + err);
            int n = PdfRaster.PageCount(path);
            if (n <= 0) throw new InvalidOperationException("쪽이 없는 PDF 입니다: " + path);
            return new SourceDoc(path, OriginalKind.Pdf, label, n);
        }
        if (kind == Ocr2Pdf.SourceKind.Jpeg)
            return new SourceDoc(path, OriginalKind.Jpeg, label, 1);
        // Other images are decoded once and discarded so that an undecodable file fails here at
        // open rather than at first view.
        using (var chk = Pixels.LoadUnlocked(path))
        {
            _ = chk.Width;
        }
        return new SourceDoc(path, OriginalKind.OtherImage, label, 1);
    }

    public Bitmap ViewImage(int index, double dpi, int rotateDeg)
    {
        int rot = ReadSidecar.NormalizeRotate(rotateDeg);
        // Non-PDF sources have one page, so their key uses page 0 whatever index is passed.
        var key = (Kind == OriginalKind.Pdf ? index : 0, rot);
        // A hit returns the same cached instance; the cache owns it, so callers must not dispose
        // it.
        if (_viewCache.TryGetValue(key, out var cached)) return cached;

        // 쪽마다 그림이 쌓이지 않게, 지금 쪽에서 앞뒤 한 장보다 멀어진 것은 버린다.
        foreach (var k in _viewCache.Keys.Where(c => Math.Abs(c.page - key.Item1) > 1).ToList())
        {
            _viewCache[k].Dispose();
            _viewCache.Remove(k);
        }
        var bmp = Kind == OriginalKind.Pdf
            ? Pixels.FromRaster(PdfRaster.Render(Path, index, dpi))
            : Pixels.LoadUnlocked(Path);
        if (rot != 0) bmp.RotateFlip(FlipFor(rot));
        _viewCache[key] = bmp;
        return bmp;
    }

    /// <summary>
    /// Only 90 and 180 are matched; every other value falls through to a 270-degree turn, and
    /// callers skip this for 0.
    /// </summary>
    private static RotateFlipType FlipFor(int rot) =>
        rot switch { 90 => RotateFlipType.Rotate90FlipNone, 180 => RotateFlipType.Rotate180FlipNone, _ => RotateFlipType.Rotate270FlipNone };

    /// <summary>인식에 넘길 바탕을 만든다 — PDF 는 렌더해 jpg 로 저장하고, 받은 이미지는 원본 경로를 그대로 넘긴다.
    /// 보기 그림도 같은 원천에서 만든다.</summary>
    public ReadFrame OpenForRead(int index, double dpi, int rotateDeg, string workDir)
    {
        int rot = ReadSidecar.NormalizeRotate(rotateDeg);
        string image;
        Bitmap view;
        if (Kind == OriginalKind.Pdf)
        {
            var raster = PdfRaster.Render(Path, index, dpi);
            view = Pixels.FromRaster(raster);                   // 보기 그림 — 돌리기 전 바탕
            // Pages are numbered from one with three digits, so index 0 writes page-001.jpg and
            // index 11 writes page-012.jpg.
            image = System.IO.Path.Combine(workDir, $"page-{index + 1:D3}.jpg");
            // The JPEG is saved before rotation, so the recognizer reads the page unrotated while
            // the view bitmap is turned afterwards.
            Pixels.SaveJpeg(view, image, raster.Dpi);
        }
        else
        {
            image = Path;
            view = Pixels.LoadUnlocked(Path);
        }
        if (rot != 0) view.RotateFlip(FlipFor(rot));             // 보기가 보는 쪽의 그림을 읽게 한다
        // The returned frame owns its view bitmap, which is not cached; disposing the frame frees
        // it.
        return new ReadFrame { ImagePath = image, Seen = view };
    }

    public void Dispose()
    {
        foreach (var b in _viewCache.Values) b.Dispose();
        _viewCache.Clear();
    }
}
