/*
 * Builds a new PDF in pdfium memory page by page and writes it out with Save. AddPdfPage imports
 * the first page of a given PDF and, when its size is off by more than 1%, scales and centres it
 * into the requested box. AddJpegPage creates a page and fills it with the JPEG. Source documents
 * and their unmanaged buffers are kept until Dispose because imported pages reference them. Native
 * calls report failure as a zero handle or zero result, which the methods turn into exceptions.
 */
using System.Runtime.InteropServices;

namespace BigConvWorker.Converters;

/// <summary>
/// pdfium으로 새 PDF를 만든다. 쪽 PDF를 가져오거나 JPEG 한 장을 한 쪽으로 넣은 뒤 저장한다.
/// </summary>
internal sealed class PdfBuilder : IDisposable
{
    /// <summary>
    /// Handle of the output document; it is zero after Dispose.
    /// </summary>
    private nint _doc;
    // AddPdfPage가 연 원본 문서와 그 메모리 버퍼. 가져온 쪽이 참조하므로 Dispose까지 유지한다.
    private readonly List<(nint doc, nint buf)> _sources = [];

    public PdfBuilder()
    {
        // Library initialisation must come before any pdfium call.
        PdfiumNative.EnsureInit();
        _doc = Native.FPDF_CreateNewDocument();
        if (_doc == nint.Zero) throw new InvalidOperationException("pdfium: 새 문서를 만들지 못했다");
    }

    public int PageCount => PdfiumNative.FPDF_GetPageCount(_doc);

    /// <summary>
    /// 한 쪽짜리 PDF의 첫 쪽을 문서 끝에 붙인다. 크기가 1% 넘게 다르면 비율을 유지해 가운데로 맞추고
    /// 쪽 상자를 요청 크기로 바꾼 뒤 true를 돌려준다.
    /// </summary>
    public bool AddPdfPage(byte[] pdf, double wPt, double hPt)
    {
        // The bytes go to unmanaged memory because pdfium reads a memory document from its buffer
        // until the document is closed, which a movable managed array cannot back.
        var buf = Marshal.AllocHGlobal(pdf.Length);
        Marshal.Copy(pdf, 0, buf, pdf.Length);
        var src = Native.FPDF_LoadMemDocument(buf, pdf.Length, nint.Zero);
        if (src == nint.Zero)
        {
            // On load failure the buffer is freed here, since it never joined _sources.
            Marshal.FreeHGlobal(buf);
            throw new InvalidOperationException($"pdfium: 쪽 PDF 를 열지 못했다(오류 {PdfiumNative.FPDF_GetLastError()})");
        }
        _sources.Add((src, buf));                     // Dispose에서 함께 닫는다

        // Inserting at index PageCount puts the page last, so dest is also the new page's index.
        var dest = PageCount;
        // Only page 0 of the source is imported; any further pages are ignored.
        if (Native.FPDF_ImportPagesByIndex(_doc, src, new[] { 0 }, 1, dest) == 0)
            throw new InvalidOperationException("pdfium: 쪽을 가져오지 못했다");

        Native.FPDF_GetPageSizeByIndex(_doc, dest, out var sw, out var sh);
        // The tolerance is 1% per side: for a requested 595×842 pt box, a 600×842 source (5 pt
        // off, under 5.95) is kept as is, while a 612×792 source is wrapped.
        var wrap = !(Math.Abs(sw - wPt) <= wPt * 0.01 && Math.Abs(sh - hPt) <= hPt * 0.01);
        if (wrap)
        {
            var page = PdfiumNative.FPDF_LoadPage(_doc, dest);
            if (page == nint.Zero) throw new InvalidOperationException("pdfium: 가져온 쪽을 열지 못했다");

            try
            {
                // Uniform scale that fits the page inside the box: 612×792 into 595×842 gives s =
                // min(0.972, 1.063) = 0.972, so the width fills and the spare 72 pt of height is
                // split 36 pt above and below.
                double s = Math.Min(wPt / sw, hPt / sh);
                var m = new Native.FS_MATRIX
                {
                    a = (float)s, b = 0, c = 0, d = (float)s,
                    e = (float)((wPt - sw * s) / 2), f = (float)((hPt - sh * s) / 2),
                };
                // The clip is the requested box, so nothing drawn outside it shows after the
                // transform.
                var clip = new Native.FS_RECTF { left = 0, bottom = 0, right = (float)wPt, top = (float)hPt };
                Native.FPDFPage_TransFormWithClip(page, ref m, ref clip);

                // Both boxes are reset so the page measures exactly wPt × hPt instead of the
                // source's original size.
                Native.FPDFPage_SetMediaBox(page, 0, 0, (float)wPt, (float)hPt);
                Native.FPDFPage_SetCropBox(page, 0, 0, (float)wPt, (float)hPt);
            }
            finally { PdfiumNative.FPDF_ClosePage(page); }
        }
        // True reports that the page was rescaled; false means the source size was kept unchanged.
        return wrap;
    }

    /// <summary>
    /// JPEG 한 장을 요청 크기의 새 쪽 전체에 넣는다.
    /// </summary>
    public void AddJpegPage(byte[] jpeg, double wPt, double hPt)
    {
        // The new page is inserted at index PageCount, which is the end.
        var page = Native.FPDFPage_New(_doc, PageCount, wPt, hPt);
        if (page == nint.Zero) throw new InvalidOperationException("pdfium: 새 쪽을 만들지 못했다");
        try
        {
            var img = Native.FPDFPageObj_NewImageObj(_doc);

            // Read callback through which pdfium pulls the JPEG bytes; a request past the end of
            // the array returns 0, which pdfium treats as a read failure.
            int GetBlock(nint param, uint position, nint pBuf, uint size)
            {
                if ((long)position + size > jpeg.Length) return 0;
                Marshal.Copy(jpeg, (int)position, pBuf, (int)size);
                return 1;
            }
            var getter = new PdfiumNative.FPDF_GetBlockDelegate(GetBlock);
            var fa = new PdfiumNative.FPDF_FILEACCESS
            {
                m_FileLen = (uint)jpeg.Length,
                m_GetBlock = Marshal.GetFunctionPointerForDelegate(getter),
                m_Param = nint.Zero,
            };
            // The inline variant reads the JPEG during this call, so the callback only has to live
            // until GC.KeepAlive below.
            var ok = Native.FPDFImageObj_LoadJpegFileInline(new[] { page }, 1, img, ref fa);
            GC.KeepAlive(getter);
            if (ok == 0) { Native.FPDFPageObj_Destroy(img); throw new InvalidOperationException("pdfium: JPEG 를 넣지 못했다"); }

            // An image object spans a unit square, so this matrix stretches it to wPt × hPt from
            // the origin and fills the page whatever the image's own aspect ratio.
            Native.FPDFImageObj_SetMatrix(img, wPt, 0, 0, hPt, 0, 0);
            Native.FPDFPage_InsertObject(page, img);
            // Without regenerating, the inserted object would not reach the page's content stream
            // when the document is saved.
            if (Native.FPDFPage_GenerateContent(page) == 0)
                throw new InvalidOperationException("pdfium: 쪽 내용을 짓지 못했다");
        }
        finally { PdfiumNative.FPDF_ClosePage(page); }
    }

    public void Save(string path)
    {
        // FileMode.Create truncates any existing file; other readers may open it while it is being
        // written.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        Exception? writeErr = null;
        // pdfium calls this once per output chunk, which is copied out of native memory and
        // written; an exception is stored and 0 is returned, so FPDF_SaveAsCopy fails.
        Native.WriteBlockDelegate write = (_, data, size) =>
        {
            try
            {
                var chunk = new byte[size];
                Marshal.Copy(data, chunk, 0, (int)size);
                fs.Write(chunk, 0, chunk.Length);
                return 1;                                   // pdfium에서 0은 오류
            }
            catch (Exception ex) { writeErr = ex; return 0; }
        };
        var fw = new Native.FPDF_FILEWRITE
        {
            version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(write),
        };
        // FPDF_NO_INCREMENTAL writes a complete document rather than an incremental update.
        var ok = Native.FPDF_SaveAsCopy(_doc, ref fw, Native.FPDF_NO_INCREMENTAL);
        GC.KeepAlive(write);
        // Both a pdfium failure and a stored write exception end as an IOException, carrying the
        // write error's message when there is one.
        if (ok == 0 || writeErr is not null)
            throw new IOException("pdfium: 저장 실패 " + writeErr?.Message);
    }

    /// <summary>
    /// Closes the output before the sources it imported from; a second call finds _doc zero and
    /// _sources empty, so it does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_doc != nint.Zero)
        {
            PdfiumNative.FPDF_CloseDocument(_doc);
            _doc = nint.Zero;
        }
        foreach (var (doc, buf) in _sources)
        {
            PdfiumNative.FPDF_CloseDocument(doc);
            Marshal.FreeHGlobal(buf);
        }
        _sources.Clear();
    }

    /// <summary>
    /// P/Invoke declarations for pdfium calls that PdfiumNative does not provide, all using Cdecl.
    /// </summary>
    private static class Native
    {
        private const string PDFIUM = "pdfium.dll";

        // FPDF_SaveAsCopy 플래그.
        public const uint FPDF_NO_INCREMENTAL = 2;

        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern nint FPDF_CreateNewDocument();
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern nint FPDF_LoadMemDocument(nint data, int size, nint password);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_ImportPagesByIndex(nint dest, nint src, int[] pageIndices, uint length, int index);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_GetPageSizeByIndex(nint document, int pageIndex, out double width, out double height);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_TransFormWithClip(nint page, ref FS_MATRIX matrix, ref FS_RECTF clipRect);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPage_SetMediaBox(nint page, float left, float bottom, float right, float top);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPage_SetCropBox(nint page, float left, float bottom, float right, float top);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern nint FPDFPage_New(nint document, int pageIndex, double width, double height);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern nint FPDFPageObj_NewImageObj(nint document);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPageObj_Destroy(nint pageObj);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_LoadJpegFileInline(nint[] pages, int count, nint imageObject, ref PdfiumNative.FPDF_FILEACCESS fileAccess);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_SetMatrix(nint imageObject, double a, double b, double c, double d, double e, double f);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPage_InsertObject(nint page, nint pageObj);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GenerateContent(nint page);
        [DllImport(PDFIUM, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_SaveAsCopy(nint document, ref FPDF_FILEWRITE fileWrite, uint flags);

        /// <summary>pdfium FPDF_FILEWRITE.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FPDF_FILEWRITE
        {
            public int version;              // = 1
            public nint WriteBlock;
        }

        /// <summary>pdfium FS_MATRIX.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_MATRIX
        {
            public float a, b, c, d, e, f;
        }

        /// <summary>pdfium FS_RECTF.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_RECTF
        {
            public float left, top, right, bottom;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WriteBlockDelegate(nint pThis, nint pData, uint size);
    }
}
