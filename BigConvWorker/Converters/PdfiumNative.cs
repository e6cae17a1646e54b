/*
 * Declares P/Invoke bindings to the native PDFium library for loading documents, rendering pages
 * into bitmaps, extracting and searching text, converting coordinates and walking bookmarks, plus
 * a one-time initialisation guarded by a lock. EnsureInit has to run before any other entry point,
 * and each handle returned by a Load, Create or FindStart call has a matching Close or Destroy
 * that the caller must pair with it. The shared Lock is public, so callers can put their own
 * native calls behind the same monitor that guards initialisation. Loading from a byte stream goes
 * through the FPDF_FILEACCESS struct and the block-read delegate declared at the end.
 */
using System;
using System.Runtime.InteropServices;

namespace BigConvWorker.Converters;

internal static class PdfiumNative
{
    /// <summary>
    /// Every declaration below binds to this one file name and uses Cdecl to match PDFium's
    /// exported C functions.
    /// </summary>
    private const string PDFIUM = "pdfium.dll";

    /// <summary>
    /// Calling this more than once per process is avoided by going through EnsureInit instead of
    /// calling it directly.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_InitLibrary();

    // 프로세스 종료 직전 호출 시 pdfium 전역 풀/자원 정리.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_DestroyLibrary();

    /// <summary>
    /// The path is marshalled as UTF-8, so non-ASCII paths pass through intact, and IntPtr.Zero for
    /// password means no password. A zero return means failure, and FPDF_GetLastError gives the
    /// reason.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDF_LoadDocument(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string file_path,
        IntPtr password);

    // FPDF_FILEACCESS 기반 로드 (문서 byte 스트림 직접 제공)
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDF_LoadCustomDocument(
        IntPtr fileAccess,
        IntPtr password);

    /// <summary>
    /// Releases a handle from either load function; pages loaded from it should be closed first.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetPageCount(IntPtr document);

    /// <summary>
    /// page_index is zero-based, and a non-zero result must be released with FPDF_ClosePage.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_ClosePage(IntPtr page);

    /// <summary>
    /// Width is in PDF points (1/72 inch), so a renderer scales by dpi/72: a 612-point page at 144
    /// dpi is 1224 pixels wide.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDF_GetPageWidth(IntPtr page);

    /// <summary>
    /// Height is in points, scaled the same way as the width.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDF_GetPageHeight(IntPtr page);

    /// <summary>
    /// A non-zero alpha allocates a buffer with an alpha channel; the bitmap must later be freed
    /// with FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

    /// <summary>
    /// color is packed as 0xAARRGGBB, so 0xFFFFFFFF fills opaque white; filling before rendering
    /// gives the page a background.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_FillRect(
        IntPtr bitmap, int left, int top, int width, int height, uint color);

    /// <summary>
    /// The pointer refers to memory owned by the bitmap and is valid only until FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

    /// <summary>
    /// size_x and size_y are the target size in pixels, rotate counts quarter turns (0 to 3), and
    /// flags is a bit mask of render options.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_RenderPageBitmap(
        IntPtr bitmap, IntPtr page,
        int start_x, int start_y, int size_x, int size_y,
        int rotate, int flags);

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    /// <summary>
    /// Reports the cause of the most recent failed load as a numeric code.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDF_GetLastError();

    // ---------- 텍스트 추출 ----------

    // 페이지의 텍스트 페이지 핸들 로드/해제.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFText_LoadPage(IntPtr page);

    /// <summary>
    /// Should run before FPDF_ClosePage on the page this text page was loaded from.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_ClosePage(IntPtr textPage);

    // 페이지 전체 글자 개수.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountChars(IntPtr textPage);

    // 글자 범위를 UTF-16 버퍼로 추출.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetText(IntPtr textPage, int start, int count,
        [Out] byte[] buffer);

    // 주어진 좌표(페이지 좌표계) 위에 있는 문자 인덱스.
    // xTolerance/yTolerance 는 페이지 좌표계의 포인트 단위.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetCharIndexAtPos(
        IntPtr textPage, double x, double y, double xTolerance, double yTolerance);

    // ---------- 텍스트 검색 ----------

    // findWhat 는 UTF-16.
    // 반환된 검색 핸들은 반드시 FPDFText_FindClose 로 해제해야 함.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFText_FindStart(
        IntPtr textPage,
        [MarshalAs(UnmanagedType.LPWStr)] string findWhat,
        uint flags,
        int startIndex);

    // 1 = 일치, 0 = 소진.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_FindNext(IntPtr searchHandle);

    /// <summary>
    /// Frees a handle from FPDFText_FindStart; this should happen before the text page it searches
    /// is closed.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_FindClose(IntPtr searchHandle);

    // 검색 결과의 시작 문자 인덱스.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetSchResultIndex(IntPtr searchHandle);

    /// <summary>
    /// Length of the current match, paired with FPDFText_GetSchResultIndex: a start of 10 and a
    /// count of 4 cover characters 10 to 13.
    /// </summary>
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetSchCount(IntPtr searchHandle);

    // ---------- 사각형/좌표 ----------

    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountRects(IntPtr textPage, int startIndex, int count);

    // 반환 0 = 실패.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetRect(IntPtr textPage, int rectIndex,
        out double left, out double top, out double right, out double bottom);

    // Page <-> device 좌표 변환.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_PageToDevice(IntPtr page,
        int startX, int startY, int sizeX, int sizeY, int rotate,
        double pageX, double pageY, out int deviceX, out int deviceY);

    // 반환 0 = 실패.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_DeviceToPage(IntPtr page,
        int startX, int startY, int sizeX, int sizeY, int rotate,
        int deviceX, int deviceY, out double pageX, out double pageY);

    // ---------- 책갈피 (문서 목차) ----------

    // (doc, NULL) = 최상위 첫 자식. 없으면 null.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);

    // (doc, bm) = bm 의 다음 형제. 없으면 null.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);

    // 책갈피 제목: UTF-16LE 인코딩.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFBookmark_GetTitle(IntPtr bookmark, [Out] byte[] buffer, uint buflen);

    // 책갈피의 dest 핸들 (없으면 null).
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);

    // 책갈피의 action 핸들 (없으면 null).
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);

    // action 에서 dest 추출.
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);

    // dest 의 대상 페이지 인덱스 반환 (음수면 실패).
    [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);

    /// <summary>
    /// Public so that callers can also hold it around their own PDFium calls and keep them on one
    /// monitor.
    /// </summary>
    public static readonly object Lock = new();
    /// <summary>
    /// Read and written only inside lock (Lock), so no other synchronisation is needed.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// The first caller runs FPDF_InitLibrary, and every later call returns at once.
    /// </summary>
    public static void EnsureInit()
    {
        lock (Lock)
        {
            if (_initialized) return;
            FPDF_InitLibrary();
            // Set only after the native call returns. If loading pdfium.dll throws, the flag stays
            // false and the next call tries again.
            _initialized = true;
        }
    }

    // FPDF_FILEACCESS: pdfium 파일 스트림 콜백
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int FPDF_GetBlockDelegate(IntPtr param, uint position, IntPtr pBuf, uint size);

    /// <summary>
    /// Sequential layout matches the native struct field order, so an unmanaged copy can be passed
    /// to FPDF_LoadCustomDocument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_FILEACCESS
    {
        /// <summary>
        /// Total document size in bytes; as a uint it limits streams to under 4 GiB.
        /// </summary>
        public uint m_FileLen;
        /// <summary>
        /// Holds a pointer from Marshal.GetFunctionPointerForDelegate. The delegate must stay
        /// referenced while the document is open, or the garbage collector may free the callback
        /// that PDFium calls.
        /// </summary>
        public IntPtr m_GetBlock; // FPDF_GetBlockDelegate
        /// <summary>
        /// Handed back unchanged as the first argument of each block read, so the callback can tell
        /// which source to read from.
        /// </summary>
        public IntPtr m_Param;
    }
}
