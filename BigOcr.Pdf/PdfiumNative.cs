/*
 * Declares PDFium's C exports for P/Invoke, with the cdecl convention and `nint` handles, plus two
 * sequential structs and two callback delegate types that mirror PDFium's custom file read and
 * write interfaces. The declared exports cover the library, documents, pages, fonts, text and path
 * objects, text extraction, saving, and bitmaps. A declaration binds lazily, on its first call,
 * through whatever resolver the assembly has registered. `Gate` is the shared lock that
 * `PdfRaster` holds around each load, use and close sequence.
 */
using System.Runtime.InteropServices;

namespace BigOcr.Pdf;

/// <summary>
/// PDFium native exports. Every pointer is an <c>IntPtr</c> handle; the caller owns
/// lifetime and must pair every Load with the matching Close.
/// </summary>
internal static class PdfiumNative
{
    /// <summary>
    /// This exact string is what the import resolver in `Pdfium` compares against, so renaming it
    /// here means changing that comparison too.
    /// </summary>
    private const string PDFIUM = "pdfium.dll";

    // FPDF_FILEACCESS { unsigned long m_FileLen; int (*m_GetBlock)(void* param,
    //   unsigned long position, unsigned char* pBuf, unsigned long size); void* m_Param; }
    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_FILEACCESS
    {
        /// <summary>
        /// On Windows, C `unsigned long` is 32 bits, so `uint` matches its width. Field order must
        /// stay as declared because PDFium reads the struct by offset.
        /// </summary>
        public uint m_FileLen;
        /// <summary>
        /// A function pointer made from a managed delegate stays valid only while that delegate
        /// object remains reachable, so the delegate must outlive every native call that could
        /// invoke it.
        /// </summary>
        public nint m_GetBlock; // FPDF_FILEACCESS_GETBLOCK delegate
        /// <summary>
        /// This value is handed back unchanged as the callback's first argument, which lets one
        /// callback serve several sources.
        /// </summary>
        public nint m_Param;
    }

    // FPDF_FILEWRITE { int version; int (*WriteBlock)(FPDF_FILEWRITE* pThis, const void* pData, unsigned long size); }
    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_FILEWRITE
    {
        public int version; // = 1
        public nint WriteBlock; // FPDF_FILEWRITE_WRITEBLOCK delegate
    }

    // int (*)(void* param, unsigned long position, unsigned char* pBuf, unsigned long size); return 1 on success else 0.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int FpdfGetBlockDelegate(nint param, uint position, nint pBuf, uint size);

    // int (*)(FPDF_FILEWRITE* pThis, const void* pData, unsigned long size); return 1 on success else 0.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int FpdfWriteBlockDelegate(nint pThis, nint pData, uint size);

    /// <summary>
    /// `PdfRaster` holds this lock from document load through close, so PDFium calls made from
    /// different threads never interleave.
    /// </summary>
    public static readonly object Gate = new();

    /// <summary>
    /// Must run before any other PDFium call; `Pdfium.Prepare` calls it once per process.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_InitLibrary();

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_DestroyLibrary();

    /// <summary>
    /// The path is marshalled as UTF-8, and passing `IntPtr.Zero` for the password means no
    /// password. A zero return means the file could not be opened, which `PdfRaster` turns into an
    /// exception.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDF_LoadDocument(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string file_path, nint password);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDF_CreateNewDocument();

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_CloseDocument(nint document);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetPageCount(nint document);

    /// <summary>
    /// The page index is zero-based; a zero handle comes back when the page cannot be loaded.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDF_LoadPage(nint document, int page_index);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPage_New(nint document, int page_index, double width, double height);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_ClosePage(nint page);

    /// <summary>
    /// Returns the width in points (1/72 inch), which `RenderOpenPage` converts to pixels by
    /// multiplying by dpi/72.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDF_GetPageWidth(nint page);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDF_GetPageHeight(nint page);

    /// <summary>
    /// The font name is marshalled as an ANSI string.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_LoadStandardFont(
        nint document, [MarshalAs(UnmanagedType.LPStr)] string font);

    /// <summary>
    /// The byte array is pinned and passed as a pointer only for the duration of this call; `size`
    /// should equal the number of bytes to read.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_LoadFont(
        nint document, byte[] data, uint size, int font_type, int cid);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFFont_Close(nint font);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float font_size);

    /// <summary>
    /// The text is marshalled as UTF-16, which is PDFium's wide-string format.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_SetText(
        nint text_object, [MarshalAs(UnmanagedType.LPWStr)] string text);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFTextObj_SetTextRenderMode(nint text, int render_mode);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFTextObj_GetTextRenderMode(nint text);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPageObj_Transform(
        nint page_object, double a, double b, double c, double d, double e, double f);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPage_InsertObject(nint page, nint page_obj);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFPageObj_Destroy(nint page_obj);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_CreateNewRect(float x, float y, float w, float h);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPath_SetDrawMode(nint path, int fillmode, int stroke);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_SetStrokeColor(nint page_object, uint R, uint G, uint B, uint A);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_SetStrokeWidth(nint page_object, float width);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_SetFillColor(nint page_object, uint R, uint G, uint B, uint A);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_GenerateContent(nint page);

    /// <summary>
    /// `pFileWrite` points to an `FPDF_FILEWRITE` whose `WriteBlock` receives the serialized bytes
    /// in chunks.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_SaveAsCopy(nint document, nint pFileWrite, uint flags);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPageObj_NewImageObj(nint document);

    /// <summary>
    /// `fileAccess` points to an `FPDF_FILEACCESS` that supplies the JPEG bytes through its
    /// `m_GetBlock` callback.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFImageObj_LoadJpegFileInline(nint pages, int count, nint image_object, nint fileAccess);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPage_CountObjects(nint page);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_GetType(nint page_object);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFPageObj_GetBounds(
        nint page_object, out float left, out float bottom, out float right, out float top);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFText_LoadPage(nint page);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_ClosePage(nint textPage);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountChars(nint textPage);

    // Output buffer of UTF-16 characters plus a trailing NUL when `buffer` is large enough.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetText(nint textPage, int start, int count, [Out] byte[] buffer);

    // Rect runs covering [startIndex, startIndex + count).
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountRects(nint textPage, int startIndex, int count);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetRect(
        nint textPage, int rectIndex, out double left, out double top, out double right, out double bottom);

    /// <summary>
    /// With a non-zero `firstScan`, PDFium draws into the caller's memory, so that memory must stay
    /// pinned until the bitmap is destroyed. `stride` is the number of bytes per row.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    /// <summary>
    /// The color is a 32-bit ARGB value; the rectangle is given in pixel coordinates.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_FillRect(
        nint bitmap, int left, int top, int width, int height, uint color);

    /// <summary>
    /// `rotate` 0 means no rotation, and `flags` is a bitmask of render options such as
    /// `RenderAnnot`.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_RenderPageBitmap(
        nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// `RenderOpenPage` calls this before unpinning the buffer the bitmap wraps.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    public const int BitmapBgra = 4;  // BGRA byte order in memory: B,G,R,A per pixel
    public const int RenderAnnot = 1; // FPDF_ANNOT
}
