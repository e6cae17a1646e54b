/*
 * Locates the PDFium library and initializes it once, then rasterizes PDF pages. Each public
 * `PdfRaster` method opens the file, does its work and closes it again, all under
 * `PdfiumNative.Gate`, so calls are independent but reopen the document every time. Rendering
 * converts the page's point size to pixels at a DPI clamped by `FitDpi`, draws into a pinned
 * managed BGRA array, and returns a `PageRaster` with both pixel and point sizes so pixel
 * coordinates can be mapped back to the page.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace BigOcr.Pdf;

/// <summary>
/// Locates the PDFium native library. pdfium.dll ships as a NuGet runtime asset
/// (bblanchon/pdfium-binaries) and lands next to the executable on Windows. Lookup order:
/// (1) the explicit path the caller hands over,
/// (2) the BIGOCR_PDFIUM environment variable,
/// (3) AppContext.BaseDirectory.
/// The first successful load pins the file by absolute path for the whole process run —
/// once the runtime binds a library name it never rebinds.
/// </summary>
public static class Pdfium
{
    /// <summary>
    /// `SetDllImportResolver` throws if a resolver is already set for the assembly, so this flag
    /// keeps registration to a single call.
    /// </summary>
    private static bool _resolverSet;
    private static bool _libraryInit;
    /// <summary>
    /// The resolver reads this field; while it is null, the resolver returns zero and the runtime
    /// falls back to its default probing for `pdfium.dll`.
    /// </summary>
    private static string? _path;

    /// <summary>Absolute path of the library actually loaded, or null if none resolved.</summary>
    public static string? LoadedFrom => _path;

    /// <summary>Reports the resolved absolute path without loading, or null if none exists.</summary>
    public static string? Find(string? explicitPath = null)
    {
        // A non-empty explicit path is final: if that file is missing, the result is null without
        // trying the environment variable or the base directory.
        if (!string.IsNullOrEmpty(explicitPath))
            return File.Exists(explicitPath) ? explicitPath : null;
        var env = Environment.GetEnvironmentVariable("BIGOCR_PDFIUM");
        // An empty variable or a missing file falls through to the executable's own directory.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        var local = Path.Combine(AppContext.BaseDirectory, "pdfium.dll");
        return File.Exists(local) ? local : null;
    }

    /// <summary>
    /// Finds the library (see <see cref="Find"/>), pins that path for the resolver and initializes
    /// PDFium once. False, with the reason in <paramref name="note"/>, when no library is found
    /// or it fails to load; the first path that loads stays for the rest of the run.
    /// </summary>
    public static bool EnsureLoaded(string? explicitPath, out string? note)
    {
        note = null;
        if (_libraryInit) return true;
        var found = Find(explicitPath);
        if (found is null)
        {
            note = "pdfium.dll 을 찾지 못했습니다 (BIGOCR_PDFIUM 또는 실행 파일 폴더)";
            return false;
        }
        _path ??= Path.GetFullPath(found);
        try { Prepare(); return true; }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            note = "pdfium 을 불러오지 못했습니다: " + _path + " — " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// This lock is separate from `PdfiumNative.Gate` and guards the one-time resolver
    /// registration and the one-time `FPDF_InitLibrary` call.
    /// </summary>
    private static readonly object InitGate = new();

    /// <summary>
    /// The resolver is registered before `FPDF_InitLibrary` because that call is the first binding
    /// of `pdfium.dll`, and the name is not rebound after it resolves.
    /// </summary>
    private static void Prepare()
    {
        lock (InitGate)
        if (!_resolverSet)
        {
            // The resolver matches only the exact library name; returning `IntPtr.Zero` for
            // anything else leaves that import to default resolution.
            NativeLibrary.SetDllImportResolver(
                typeof(PdfiumNative).Assembly,
                static (name, asm, path) =>
                    name == "pdfium.dll" && _path != null
                        ? NativeLibrary.Load(_path)
                        : IntPtr.Zero);
            _resolverSet = true;
        }

        if (!_libraryInit)
        {
            lock (InitGate)
            {
                // This second check inside the lock stops two threads that both saw `false` from
                // initializing the library twice.
                if (!_libraryInit)
                {
                    PdfiumNative.FPDF_InitLibrary();
                    _libraryInit = true;
                }
            }
        }
    }
}

/// <summary>
/// One rendered page. <see cref="Pixels"/> is BGRA, rows top-to-bottom, and
/// <see cref="Stride"/> is Width*4.
/// <see cref="PageWidth"/> / <see cref="PageHeight"/> are the PDF page MediaBox size in
/// points; pixel X/Y scale proportionally onto it.
/// </summary>
public sealed class PageRaster
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Stride { get; init; }
    public required byte[] Pixels { get; init; }
    public required double PageWidth { get; init; }
    public required double PageHeight { get; init; }
    /// <summary>
    /// This is the DPI actually used after clamping, which can be lower than the requested value.
    /// </summary>
    public required double Dpi { get; init; }
}

public static class PdfRaster
{
    public const double DefaultDpi = 150.0;
    /// <summary>
    /// 16,000,000 pixels × 4 bytes gives a buffer of 64,000,000 bytes.
    /// </summary>
    public const int MaxPixels = 16_000_000; // ~67 MB at 4 bytes/px; see FitDpi

    /// <summary>
    /// Opens, counts pages, and closes. Cheap relative to rendering.
    /// </summary>
    public static int PageCount(string pdfPath)
    {
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_LoadDocument(pdfPath, IntPtr.Zero);
            if (doc == IntPtr.Zero)
                throw new InvalidOperationException($"PDF 를 못 열었습니다: {pdfPath}");
            // The count is evaluated before the `finally` closes the document.
            try { return PdfiumNative.FPDF_GetPageCount(doc); }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    /// <summary>
    /// Returns the page's MediaBox size in points without rendering.
    /// </summary>
    public static (double Width, double Height) PageSize(string pdfPath, int index)
    {
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_LoadDocument(pdfPath, IntPtr.Zero);
            if (doc == IntPtr.Zero)
                throw new InvalidOperationException($"PDF 를 못 열었습니다: {pdfPath}");
            try
            {
                // An out-of-range index yields a zero handle, which is reported as an exception
                // rather than passed on.
                var page = PdfiumNative.FPDF_LoadPage(doc, index);
                if (page == IntPtr.Zero)
                    throw new InvalidOperationException($"FPDF_LoadPage 실패: {index}");
                try
                {
                    return (
                        PdfiumNative.FPDF_GetPageWidth(page),
                        PdfiumNative.FPDF_GetPageHeight(page));
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    /// <summary>
    /// Renders the given page at the requested DPI (72 pt → dpi px). Loads and closes
    /// the document around the single call; for doc+page handles in one native load use
    /// <see cref="RenderOpenPage"/> directly.
    /// </summary>
    public static PageRaster Render(string pdfPath, int index, double dpi = DefaultDpi)
    {
        // Zero or negative DPI falls back to 150 instead of producing a zero-sized bitmap.
        if (dpi <= 0) dpi = DefaultDpi;
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_LoadDocument(pdfPath, IntPtr.Zero);
            if (doc == IntPtr.Zero)
                throw new InvalidOperationException($"PDF 를 못 열었습니다: {pdfPath}");
            try
            {
                var page = PdfiumNative.FPDF_LoadPage(doc, index);
                if (page == IntPtr.Zero)
                    throw new InvalidOperationException($"FPDF_LoadPage 실패: {index}");
                try
                {
                    // Rendering runs while both handles are open and the lock is held; the
                    // `finally` blocks close the page before the document.
                    return RenderOpenPage(page, dpi);
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    /// <param name="page">
    /// An open FPDF_PAGE handle (caller already holds <see cref="PdfiumNative.Gate"/>
    /// and owns its lifetime).
    /// </param>
    internal static PageRaster RenderOpenPage(IntPtr page, double dpi)
    {
        // The guard is repeated here because internal callers reach this method without going
        // through `Render`.
        if (dpi <= 0) dpi = DefaultDpi;
        var w = PdfiumNative.FPDF_GetPageWidth(page);
        var h = PdfiumNative.FPDF_GetPageHeight(page);
        if (w <= 0 || h <= 0) throw new InvalidOperationException("페이지 크기가 0 입니다");

        var dpiUsed = FitDpi(w, h, dpi);
        // For example, an A4 page of 595 × 842 pt at 150 DPI gives 595 × 150 / 72 = 1239.6, which
        // rounds to 1240, and 842 × 150 / 72 = 1754.2, which rounds to 1754. That is 2,174,960
        // pixels, well under the cap.
        var pixelW = Math.Max(1, (int)Math.Round(w * dpiUsed / 72.0));
        var pixelH = Math.Max(1, (int)Math.Round(h * dpiUsed / 72.0));

        // hard ceiling backstop (FitDpi enforces it; this guards rounding past the limit)
        if ((long)pixelW * pixelH > MaxPixels)
        {
            // Scaling both sides by the square root of the ratio scales the area by the ratio
            // itself. Truncating with `(int)` rounds down, so the product lands at or under
            // `MaxPixels`, and the DPI is then recomputed from the final width.
            var shrink = Math.Sqrt(MaxPixels / ((double)pixelW * pixelH));
            pixelW = Math.Max(1, (int)(pixelW * shrink));
            pixelH = Math.Max(1, (int)(pixelH * shrink));
            dpiUsed = pixelW * 72.0 / w;
        }

        var stride = pixelW * 4;
        // The multiplication is done in `long` so that the size computation for a large raster
        // does not overflow `int`.
        var pixels = new byte[(long)stride * pixelH];
        // The array is pinned because PDFium writes through a raw pointer into it, and the GC must
        // not move it while the bitmap exists.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var bitmap = PdfiumNative.FPDFBitmap_CreateEx(
                pixelW, pixelH, PdfiumNative.BitmapBgra, handle.AddrOfPinnedObject(), stride);
            if (bitmap == IntPtr.Zero)
                throw new InvalidOperationException("FPDFBitmap_CreateEx 실패");
            try
            {
                // The new array is all zeros, which is transparent black, so it is filled with
                // opaque white first; areas the page does not paint then read as white paper.
                PdfiumNative.FPDFBitmap_FillRect(
                    bitmap, 0, 0, pixelW, pixelH, 0xFFFFFFFFu);
                PdfiumNative.FPDF_RenderPageBitmap(
                    bitmap, page, 0, 0, pixelW, pixelH, 0, PdfiumNative.RenderAnnot);
            }
            finally { PdfiumNative.FPDFBitmap_Destroy(bitmap); }
        }
        finally { handle.Free(); }

        // The pixels stay valid after unpinning because they live in the managed array, not in
        // PDFium memory.
        return new PageRaster
        {
            Width = pixelW,
            Height = pixelH,
            Stride = stride,
            Pixels = pixels,
            PageWidth = w,
            PageHeight = h,
            Dpi = dpiUsed,
        };
    }

    /// <summary>
    /// Clamps the requested DPI so an oversized page (e.g. a 14400x10800 pt poster at 150)
    /// can't allocate a multi-gigabyte bitmap — the failure would otherwise surface as an
    /// OOM far from the cause. Result preserves aspect (same dpi on both axes) and keeps
    /// W*H at or under <see cref="MaxPixels"/>.
    /// </summary>
    public static double FitDpi(double pageWidthPt, double pageHeightPt, double dpi)
    {
        // For example, a 14400 × 10800 pt poster at 150 DPI gives 30000 × 22500 = 675,000,000
        // pixels. The shrink factor is √(16,000,000 / 675,000,000) ≈ 0.154, so the DPI becomes
        // about 23.1, giving roughly 4619 × 3464 pixels.
        var requestedArea = pageWidthPt * dpi / 72.0 * (pageHeightPt * dpi / 72.0);
        if (requestedArea <= MaxPixels) return dpi;
        var shrink = Math.Sqrt(MaxPixels / requestedArea);
        // The 1 DPI floor can leave a page of extreme size above `MaxPixels`; in that case the
        // backstop in `RenderOpenPage` shrinks the pixel dimensions directly.
        return Math.Max(1.0, dpi * shrink);
    }
}
