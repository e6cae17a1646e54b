/*
 * Converts between page rasters, image files and GDI+ bitmaps: a PDFium BGRA raster becomes a
 * 32bpp bitmap tagged with its DPI, image files load into an independent in-memory bitmap, a
 * bitmap reduces to a row-major dark-pixel mask, and bitmaps are written as JPEG at a chosen
 * quality.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BigOcr.Pdf;
using BigOcr.Table;

namespace BigOcr.Engine;

/// <summary>래스터와 이미지를 다루는 얕은 도구.</summary>
public static class Pixels
{
    /// <summary>pdfium 이 채운 BGRA 래스터로 비트맵을 만든다.</summary>
    public static Bitmap FromRaster(PageRaster r)
    {
        var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        var d = bmp.LockBits(new Rectangle(0, 0, r.Width, r.Height),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time because the bitmap's stride and the raster's stride
            // need not match; each copy moves r.Stride bytes into the start of a bitmap row.
            for (int y = 0; y < r.Height; y++)
                Marshal.Copy(r.Pixels, y * r.Stride, d.Scan0 + y * d.Stride, r.Stride);
        }
        finally { bmp.UnlockBits(d); }
        bmp.SetResolution((float)r.Dpi, (float)r.Dpi);
        return bmp;
    }

    /// <summary>파일을 잠그지 않는 비트맵.
    /// new Bitmap(path) 는 파일을 잠그므로 바이트로 읽어 메모리 스트림으로 푼다.</summary>
    public static Bitmap LoadUnlocked(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        using var ms = new MemoryStream(bytes, writable: false);
        using var img = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
        // Copying into a new Bitmap frees the result from the stream, which GDI+ otherwise needs
        // open for the image's lifetime, so both can be disposed here.
        return new Bitmap(img);
    }

    /// <summary>비트맵에서 잉크(어두운 픽셀) 마스크를 뽑는다.</summary>
    public static Png.Ink InkOf(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        bool[] dark = new bool[w * h];
        byte[] row = new byte[w * 4];
        var d = bmp.LockBits(new Rectangle(0, 0, w, h),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(d.Scan0 + y * d.Stride, row, 0, row.Length);
                // The mask is row-major: with w=100, pixel x=3, y=2 lands at index 203.
                int off = y * w;
                for (int x = 0; x < w; x++)
                {
                    // 32bpp ARGB memory stores each pixel as blue, green, red, alpha, so red,
                    // green, blue and alpha are passed in that order; pixel x=3 starts at byte 12.
                    int i = x * 4;
                    dark[off + x] = Png.IsInk(row[i + 2], row[i + 1], row[i], row[i + 3]);
                }
            }
        }
        finally { bmp.UnlockBits(d); }
        return Png.Ink.FromDark(w, h, dark);
    }

    /// <summary>비트맵을 JPEG 로 저장한다 — dpi 가 주어지면 해상도를 적어 둔다.</summary>
    public static void SaveJpeg(Bitmap bmp, string path, double dpi, long quality = 92)
    {
        // This changes the resolution on the caller's bitmap itself.
        if (dpi > 0) bmp.SetResolution((float)dpi, (float)dpi);
        var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/jpeg")
            ?? throw new InvalidOperationException("이 기계에 JPEG 인코더가 없습니다");
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        bmp.Save(path, codec, p);
    }
}
