/*
 * Turns a PDF into one output chosen by the job format and the output extension, using the PDFium
 * native API. The outputs are a byte copy, a UTF-8 text file, a first-page JPEG, one JPEG per
 * page, one rendered page, search-hit boxes, a selection's boxes and text, or a bookmark list.
 * Convert dispatches the job. PageSeq, Search, SelText and Toc share one cached document handle,
 * keyed by path and file stamp; the other paths close that cache and open a short-lived document
 * of their own. Conversion work runs under the lock shared with PdfiumNative. The cached paths
 * record a last-use time, and the main loop's CheckIdleTimeout compares it to close the document
 * after 60 idle seconds. Page-relative boxes are mapped onto a 100000-unit device grid and divided
 * back to 0..1, with the origin at the top left.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace BigConvWorker.Converters;

/// <summary>
/// PDF 를 pdfium native 로 변환.
/// 단일 파일 출력 형식: .pdf (단순 복사), .txt (텍스트 추출), .jpg/.jpeg (첫 페이지 렌더링).
/// 그 외 전체 페이지 jpg 변환, 페이지 1장 렌더링(PageSeq), 검색, 선택 영역 추출, 목차 추출.
/// </summary>
internal sealed class PdfiumConverter : IConverter
{
    // 문서 캐시. 같은 파일에 대한 연속 요청마다 문서를 다시 여는 것을 피한다.
    // pdfium 은 단일 스레드이므로 _pdfiumLock 하에서만 접근한다.
    private IntPtr _cachedDocHandle;         // FpdfDocument (0 = 없음)
    /// <summary>
    /// It is disposed only after FPDF_CloseDocument in CloseCacheLocked, because the open document
    /// still reads through it.
    /// </summary>
    private PdfFileAccess? _cachedReader;    // 문서가 열려 있는 동안 유지되는 파일 접근 객체
    /// <summary>
    /// This holds the path the cached handle was opened from. It is null whenever _cachedDocHandle
    /// is 0, and CloseCacheLocked uses it for the close notice.
    /// </summary>
    private string? _cachedPath;
    /// <summary>
    /// This stamp comes from HeldFile.Opened after a successful load. HeldFile.Same compares it so
    /// that a file changed on disk at the same path is reopened instead of served from the old
    /// handle.
    /// </summary>
    private FileStamp _cachedStamp;
    /// <summary>
    /// It is set only at the end of a successful cached request. An early failure return, such as
    /// an out-of-range page, leaves it at its previous value, and CheckIdleTimeout measures
    /// idleness from that value.
    /// </summary>
    private DateTime _lastAccess;

    /// <summary>마지막 사용 후 이 시간이 지나면 메인 루프가 캐시를 닫는다.</summary>
    private const double IdleSeconds = 60.0;

    /// <summary>
    /// This caps the match lines that Search writes. SelText reuses it as the cap on rectangle
    /// lines.
    /// </summary>
    private const int MaxSearchResults = 2000;
    private const int NormScale = 100000;
    /// <summary>
    /// This caps the bookmark lines that Toc writes. Only entries with a non-empty title count
    /// toward it.
    /// </summary>
    private const int MaxTocEntries = 2000;

    /// <summary>
    /// The lock is static and aliases PdfiumNative.Lock. Every converter instance, and any other
    /// code locking the same object, is therefore serialized against these PDFium calls.
    /// </summary>
    private static readonly object _pdfiumLock = PdfiumNative.Lock;

    public PdfiumConverter()
    {
        // PDFium must be initialized before the first document load, so initialization happens
        // when the converter is built.
        PdfiumNative.EnsureInit();
    }

    /// <summary>
    /// The method returns true with a Success result or false with a Fail result, and result is
    /// assigned on every path. A missing input file is reported as FILE_NOT_FOUND before any PDFium
    /// work.
    /// </summary>
    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND", $"입력 파일이 존재하지 않습니다: {args.InputPath}");
            return false;
        }

        try
        {
            // The resolution is the long side of a rendered page in pixels. Zero or negative
            // values fall back to 1024. Search, Toc and SelText ignore it.
            int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;

            // The four cached formats return before the CloseCache below, so the cached document
            // stays open between them.
            if (args.Fmt == WorkerFmt.Search)
                return ConvertSearch(args, out result);          // PDF 내 텍스트 검색
            if (args.Fmt == WorkerFmt.Toc)
                return ConvertToc(args, out result);             // PDF 목차(북마크) 추출
            if (args.Fmt == WorkerFmt.SelText)
                return ConvertSelText(args, out result);         // 선택 영역 사각형·문자열
            if (args.Fmt == WorkerFmt.PageSeq)
                return ConvertPageSeq(args, resolution, out result);

            // 나머지 경로는 캐시를 쓰지 않으므로 (캐시를 쓰는 것은 PageSeq/Search/SelText/Toc 뿐) 닫는다.
            CloseCache();

            switch (args.Fmt)
            {
                // For JpgMulti, OutputPath is a folder that receives one file per page, not a
                // single output file.
                case WorkerFmt.JpgMulti:
                {
                    if (!Directory.Exists(args.OutputPath))
                    {
                        try { Directory.CreateDirectory(args.OutputPath); }
                        catch (Exception ex)
                        {
                            result = ServerJobResult.Fail("IO_FAIL",
                                $"출력 폴더 생성 실패 ({args.OutputPath}): {ex.Message}");
                            return false;
                        }
                    }

                    List<string> outputs;
                    int count;
                    // The lock is held for the whole multi-page render. An open failure inside is
                    // thrown rather than returned, so the outer catch reports it as
                    // INTERNAL_ERROR.
                    lock (_pdfiumLock)
                    {
                        count = ConvertAllPagesToJpg(
                            args.InputPath, args.OutputPath, args.BaseFileName,
                            resolution, out outputs);
                    }

                    // Zero means the document has no pages, or every page failed to load, to
                    // allocate a bitmap or to save.
                    if (count <= 0)
                    {
                        result = ServerJobResult.Fail("RENDER_FAIL", "변환된 페이지가 없습니다");
                        return false;
                    }
                    result = ServerJobResult.Success(count, outputs);
                    return true;
                }

                default:
                {
                    // 단일 파일: outputPath 의 확장자에 따라 분기
                    string ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();

                    // A bare file name has no directory part, so nothing is created and the file
                    // is written relative to the current directory.
                    string? outDir = Path.GetDirectoryName(args.OutputPath);
                    if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    {
                        try { Directory.CreateDirectory(outDir); }
                        catch (Exception ex)
                        {
                            result = ServerJobResult.Fail("IO_FAIL",
                                $"출력 디렉토리 생성 실패 ({outDir}): {ex.Message}");
                            return false;
                        }
                    }

                    int pageCount = 0;
                    // The bytes are copied before any PDF check. If PDFium cannot load the copy
                    // source, GetPdfPageCount returns 0 and the job still succeeds with a count of
                    // 0.
                    if (ext == ".pdf")
                    {
                        // 입력 PDF 바이트를 그대로 복사
                        File.Copy(args.InputPath, args.OutputPath, overwrite: true);
                        // The page count is read from the input path; the output file is not
                        // reopened.
                        lock (_pdfiumLock) { pageCount = GetPdfPageCount(args.InputPath); }
                    }
                    else if (ext == ".jpg" || ext == ".jpeg")
                    {
                        lock (_pdfiumLock)
                        {
                            // Only the first page is rendered. pageCount is still the whole
                            // document's page count.
                            if (!ConvertToJpg(args.InputPath, args.OutputPath, resolution,
                                              out string err, out pageCount))
                            {
                                result = ServerJobResult.Fail("RENDER_FAIL", err);
                                return false;
                            }
                        }
                    }
                    else if (ext == ".txt")
                    {
                        lock (_pdfiumLock)
                        {
                            if (!ConvertToText(args.InputPath, args.OutputPath,
                                               out string err, out pageCount))
                            {
                                result = ServerJobResult.Fail("RENDER_FAIL", err);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // An unsupported extension is rejected only after the output directory may
                        // already have been created.
                        result = ServerJobResult.Fail("INVALID_ARG",
                            $"PDF 변환기 지원하지 않는 출력 형식: {ext}");
                        return false;
                    }

                    // The success count is the document's page count, not the number of files
                    // written.
                    result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // This also catches I/O errors from File.Copy and the open failure thrown by
            // ConvertAllPagesToJpg. The input's signature tag is added to the message.
            result = ServerJobResult.Fail("INTERNAL_ERROR",
                $"PDF 변환 예외: {ex.GetType().Name}: {ex.Message} [{FileSignature.GetReasonTag(args.InputPath)}]");
            return false;
        }
    }

    /// <summary>메인 루프가 폴링에서 호출 — 유휴가 길어진 캐시를 닫는다.</summary>
    public void CheckIdleTimeout()
    {
        // The lock keeps this from closing the handle while a cached request is using it.
        lock (_pdfiumLock)
        {
            // The elapsed time is measured from the last successful cached request. For example, a
            // PageSeq job that finishes at 10:00:00 UTC lets the document close on the first poll
            // after 10:01:00.
            if (_cachedDocHandle != 0 && (DateTime.UtcNow - _lastAccess).TotalSeconds > IdleSeconds)
            {
                ServerLoop.EmitStderr($"pdfium: idle {IdleSeconds:F0}s 경과 — 캐시 close ({_cachedPath})");
                CloseCacheLocked();
            }
        }
    }

    private void CloseCache()
    {
        // This is the entry point for callers that do not already hold the lock. It must not be
        // called from inside a region that already holds the lock.
        lock (_pdfiumLock) { CloseCacheLocked(); }
    }

    private void CloseCacheLocked()
    {
        // Each field is reset even when a native close throws, because both calls swallow
        // exceptions. This means a broken handle is never reused.
        if (_cachedDocHandle != 0)
        {
            string? closedPath = _cachedPath;      // 닫힘 통지용
            // The document is closed before its file access object is disposed, since PDFium may
            // read through that object until the close.
            try { PdfiumNative.FPDF_CloseDocument(_cachedDocHandle); } catch { }
            try { _cachedReader?.Dispose(); } catch { }
            _cachedReader = null;
            _cachedDocHandle = 0;
            _cachedPath = null;
            // The notice is sent after the fields are cleared, and only when there was a known
            // path.
            if (closedPath != null) ServerLoop.EmitCacheClosed(closedPath);
        }
    }

    /// <summary>
    /// 페이지 1장을 지정 출력 파일로 렌더링 (PageSeq).
    /// 단일 파일 경로와 달리 --output 은 디렉터리가 아니라 파일이다.
    /// </summary>
    private bool ConvertPageSeq(WorkerJobArgs args, int resolution, out ServerJobResult result)
    {
        string ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();
        // The extension is checked before the cache is touched. Only .jpg, .jpeg and .png are
        // accepted.
        bool isJpeg = ext is ".jpg" or ".jpeg";
        bool isPng = ext == ".png";
        if (!isJpeg && !isPng)
        {
            result = ServerJobResult.Fail("INVALID_ARG", $"PDF PageSeq 지원하지 않는 출력 형식: {ext}");
            return false;
        }

        string? outDir = Path.GetDirectoryName(args.OutputPath);
        if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
        {
            try { Directory.CreateDirectory(outDir); }
            catch (Exception ex)
            {
                result = ServerJobResult.Fail("IO_FAIL", $"출력 디렉토리 생성 실패 ({outDir}): {ex.Message}");
                return false;
            }
        }

        lock (_pdfiumLock)
        {
            try
            {
                // 캐시: 같은 파일(경로+스탬프)이면 문서 재오픈 생략.
                if (_cachedDocHandle == 0 || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // The previous document, which may be a different file or a changed version of
                    // this one, is released before the new load. The cache is empty if that load
                    // fails.
                    CloseCacheLocked();
                    // 파일 접근 객체는 문서가 열려 있는 동안 캐시에 보관한다.
                    FileStamp openStamp = HeldFile.Before(args.InputPath);
                    IntPtr doc = PdfFileAccess.Load(args.InputPath, out PdfFileAccess? access);
                    if (doc == IntPtr.Zero)
                    {
                        // FPDF_GetLastError returns PDFium's code for the load that just failed,
                        // so it is read before any other PDFium call.
                        uint err = PdfiumNative.FPDF_GetLastError();
                        result = ServerJobResult.Fail("LOAD_FAIL",
                            $"PDF 파일 열기 실패 (오류 코드: {err}) [{FileSignature.GetReasonTag(args.InputPath)}]");
                        return false;
                    }
                    _cachedDocHandle = doc;
                    _cachedReader = access;
                    _cachedPath = args.InputPath;
                    _cachedStamp = HeldFile.Opened(args.InputPath, openStamp);
                }

                int pageCount = PdfiumNative.FPDF_GetPageCount(_cachedDocHandle);
                // PageIndex is zero-based. For a 3-page file, only 0, 1 and 2 are accepted.
                if (args.PageIndex < 0 || args.PageIndex >= pageCount)
                {
                    result = ServerJobResult.Fail("OUT_OF_RANGE",
                        $"페이지 인덱스 범위 초과: {args.PageIndex} (총 {pageCount} 페이지)");
                    return false;
                }

                IntPtr page = PdfiumNative.FPDF_LoadPage(_cachedDocHandle, args.PageIndex);
                if (page == IntPtr.Zero)
                {
                    result = ServerJobResult.Fail("RENDER_FAIL", $"PDF 페이지 열기 실패 (idx={args.PageIndex})");
                    return false;
                }
                IntPtr bitmap = IntPtr.Zero;
                try
                {
                    double pageW = PdfiumNative.FPDF_GetPageWidth(page);
                    double pageH = PdfiumNative.FPDF_GetPageHeight(page);
                    int w, h;
                    // The long side gets the full resolution and the short side is scaled and
                    // truncated. For a 595×842 portrait page at 1024, h = 1024 and w = (int)(1024
                    // × 595 / 842) = 723.
                    if (pageW >= pageH) { w = resolution; h = (int)(resolution * (pageH / pageW)); }
                    else { h = resolution; w = (int)(resolution * (pageW / pageH)); }

                    // With alpha set to 1, PDFium allocates 4 bytes per pixel in BGRA order. GDI+
                    // Format32bppArgb uses the same byte order in memory, so the stride of w × 4
                    // below matches.
                    bitmap = PdfiumNative.FPDFBitmap_Create(w, h, 1);
                    if (bitmap == IntPtr.Zero)
                    {
                        result = ServerJobResult.Fail("RENDER_FAIL", "비트맵 생성 실패");
                        return false;
                    }
                    // The bitmap is filled with 0xFFFFFFFF, which is opaque white, before
                    // rendering. Areas the page leaves unpainted therefore come out white instead
                    // of transparent zero pixels.
                    PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, unchecked((uint)-1));
                    PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, 0);
                    IntPtr buffer = PdfiumNative.FPDFBitmap_GetBuffer(bitmap);

                    // This Bitmap constructor wraps PDFium's buffer without copying it. The using
                    // block must end before FPDFBitmap_Destroy in the finally, or GDI+ would read
                    // freed memory.
                    using (var bmp = new Bitmap(w, h, w * 4, PixelFormat.Format32bppArgb, buffer))
                    {
                        if (isPng) bmp.Save(args.OutputPath, ImageFormat.Png);
                        else SaveJpegWithQuality(bmp, args.OutputPath, args.JpegQuality);
                    }
                }
                finally
                {
                    // Only the page and bitmap are released here. The document stays cached for
                    // the next request.
                    if (bitmap != IntPtr.Zero) PdfiumNative.FPDFBitmap_Destroy(bitmap);
                    PdfiumNative.FPDF_ClosePage(page);
                }
                _lastAccess = DateTime.UtcNow;
                // 문서를 닫지 않고 캐시에 남겨 다음 페이지 요청을 재오픈 없이 처리한다.
                result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                // 실패한 핸들은 재사용하지 않는다.
                CloseCacheLocked();
                result = ServerJobResult.Fail("INTERNAL_ERROR", $"PDF PageSeq 예외: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// 문서 전체 텍스트 검색 (Search). 출력 형식:
    /// "페이지 nx ny nw nh" 줄들(페이지 내 0~1 정규화 좌상단 원점 사각형, 매치별 1줄)
    /// </summary>
    private bool ConvertSearch(WorkerJobArgs args, out ServerJobResult result)
    {
        // An empty query is rejected before the lock is taken or the document is opened.
        if (string.IsNullOrEmpty(args.SearchText))
        {
            result = ServerJobResult.Fail("INVALID_ARG", "검색 질의(--text)가 비어 있습니다");
            return false;
        }

        lock (_pdfiumLock)
        {
            try
            {
                // 캐시: PageSeq 와 문서핸들 공유 — 같은 파일이면 재오픈 생략
                if (_cachedDocHandle == 0 || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    CloseCacheLocked();
                    FileStamp openStamp = HeldFile.Before(args.InputPath);
                    IntPtr doc = PdfFileAccess.Load(args.InputPath, out PdfFileAccess? access);
                    if (doc == IntPtr.Zero)
                    {
                        uint err = PdfiumNative.FPDF_GetLastError();
                        result = ServerJobResult.Fail("LOAD_FAIL",
                            $"PDF 파일 열기 실패 (오류 코드: {err}) [{FileSignature.GetReasonTag(args.InputPath)}]");
                        return false;
                    }
                    _cachedDocHandle = doc;
                    _cachedReader = access;
                    _cachedPath = args.InputPath;
                    _cachedStamp = HeldFile.Opened(args.InputPath, openStamp);
                }

                // Pages are searched in order, and the output lines follow page order and then
                // match order within each page.
                int pageCount = PdfiumNative.FPDF_GetPageCount(_cachedDocHandle);
                var sb = new StringBuilder();
                int total = 0;

                // The loop stops at 2000 lines, even partway through the document.
                for (int pi = 0; pi < pageCount && total < MaxSearchResults; pi++)
                {
                    IntPtr page = PdfiumNative.FPDF_LoadPage(_cachedDocHandle, pi);
                    // Pages that fail to load, or that have no text page or search handle, are
                    // skipped without ending the search.
                    if (page == IntPtr.Zero) continue;
                    try
                    {
                        IntPtr textPage = PdfiumNative.FPDFText_LoadPage(page);
                        if (textPage == IntPtr.Zero) continue;
                        try
                        {
                            // Flags 0 request neither case matching nor whole-word matching. The
                            // search starts at character 0.
                            IntPtr sch = PdfiumNative.FPDFText_FindStart(textPage, args.SearchText, 0, 0);
                            if (sch == IntPtr.Zero) continue;
                            try
                            {
                                // Each FindNext moves to one match. The match is described by its
                                // first character index and its character count.
                                while (total < MaxSearchResults && PdfiumNative.FPDFText_FindNext(sch) != 0)
                                {
                                    int sIdx = PdfiumNative.FPDFText_GetSchResultIndex(sch);
                                    int sCnt = PdfiumNative.FPDFText_GetSchCount(sch);
                                    if (sCnt <= 0) continue;
                                    // CountRects computes the rectangles for these characters.
                                    // Each GetRect call below indexes into that latest
                                    // computation, so it must come after CountRects and before the
                                    // next one.
                                    int rectCount = PdfiumNative.FPDFText_CountRects(textPage, sIdx, sCnt);
                                    if (rectCount <= 0) continue;

                                    // 페이지 좌표 합집합 (PDF 좌표계: 좌하원점, y 위쪽)
                                    if (PdfiumNative.FPDFText_GetRect(textPage, 0,
                                            out double uL, out double uT, out double uR, out double uB) == 0)
                                        continue;
                                    // 첫 사각형과 같은 줄(수직으로 충분히 겹치는) 사각형만 합친다.
                                    for (int ri = 1; ri < rectCount; ri++)
                                    {
                                        // For example, with a first box of T = 700 and B = 688: a
                                        // box on the next line with T = 686 and B = 674 gives an
                                        // overlap of -2 and is skipped. A superscript with T = 706
                                        // and B = 698 overlaps by 2, which is below 0.5 × min(12,
                                        // 8) = 4, and is also skipped.
                                        if (PdfiumNative.FPDFText_GetRect(textPage, ri,
                                                out double rL, out double rT, out double rR, out double rB) == 0)
                                            continue;
                                        double ovTop = Math.Min(uT, rT), ovBot = Math.Max(uB, rB);
                                        double ov = ovTop - ovBot;
                                        if (ov <= 0) continue;                       // 줄바꿈된 매치(아래 rect는 다른 줄)
                                        if (ov < 0.5 * Math.Min(uT - uB, rT - rB)) continue;  // 수직 겹침 50% 미만(위첨자 등)
                                        // The union only grows around boxes on the first box's
                                        // line. A match that wraps onto another line is reported
                                        // by its first line alone, as one output line.
                                        uL = Math.Min(uL, rL); uR = Math.Max(uR, rR);
                                        uT = Math.Max(uT, rT); uB = Math.Min(uB, rB);
                                    }

                                    // 페이지 좌표 → 렌더링 좌표(1e5 정수 격자) → 0~1 정규화 좌상단
                                    PdfiumNative.FPDF_PageToDevice(page, 0, 0, NormScale, NormScale, 0,
                                        uL, uT, out int dx1, out int dy1);
                                    // Mapping onto a 100000×100000 device area with rotation 0
                                    // flips y to a top-left origin. For a 600×800 page, the point
                                    // (150, 600) maps to (25000, 25000), which becomes 0.25 and
                                    // 0.25.
                                    PdfiumNative.FPDF_PageToDevice(page, 0, 0, NormScale, NormScale, 0,
                                        uR, uB, out int dx2, out int dy2);
                                    // PDF top maps to the smaller device y, so Min and Abs put the
                                    // top-left corner and the size in order whichever corner comes
                                    // first. Device integers limit the precision to 0.00001.
                                    double nx = Math.Min(dx1, dx2) / (double)NormScale;
                                    double ny = Math.Min(dy1, dy2) / (double)NormScale;
                                    double nw = Math.Abs(dx2 - dx1) / (double)NormScale;
                                    double nh = Math.Abs(dy2 - dy1) / (double)NormScale;
                                    // The invariant culture keeps '.' as the decimal separator, so
                                    // the six-decimal output does not depend on the worker's
                                    // locale.
                                    sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                        $"{pi} {nx:F6} {ny:F6} {nw:F6} {nh:F6}"));
                                    total++;
                                }
                            }
                            finally { PdfiumNative.FPDFText_FindClose(sch); }
                        }
                        finally { PdfiumNative.FPDFText_ClosePage(textPage); }
                    }
                    finally { PdfiumNative.FPDF_ClosePage(page); }
                }

                // The file is UTF-8 without a byte-order mark. When nothing matches, the file is
                // empty and the success count is 0.
                File.WriteAllText(args.OutputPath, sb.ToString(), new UTF8Encoding(false));
                _lastAccess = DateTime.UtcNow;
                result = ServerJobResult.Success(total, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                CloseCacheLocked();   // 실패한 핸들은 재사용하지 않음
                result = ServerJobResult.Fail("INTERNAL_ERROR", $"PDF 검색 예외: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// 선택 영역 구간 추출 — (PageIndex,FromX,FromY)~(ToPageIndex,ToX,ToY) 글자 흐름(앞→뒤).
    /// ToPageIndex 가 음수면 같은 페이지 안의 구간이다. 좌표는 0~1 페이지 비례(좌상단 원점).
    /// 출력: 1행 "RECTS n", n줄 "페이지 px py pw ph"(정규화 좌상단), "TEXT" 뒤 구간 텍스트.
    /// </summary>
    private bool ConvertSelText(WorkerJobArgs args, out ServerJobResult result)
    {
        lock (_pdfiumLock)
        {
            try
            {
                // The document is opened and cached the same way as in PageSeq, so a selection on
                // a file that is already open reuses its handle.
                if (_cachedDocHandle == 0 || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    CloseCacheLocked();
                    FileStamp openStamp = HeldFile.Before(args.InputPath);
                    IntPtr doc = PdfFileAccess.Load(args.InputPath, out PdfFileAccess? access);
                    if (doc == IntPtr.Zero)
                    {
                        uint err = PdfiumNative.FPDF_GetLastError();
                        result = ServerJobResult.Fail("LOAD_FAIL",
                            $"PDF 파일 열기 실패 (오류 코드: {err}) [{FileSignature.GetReasonTag(args.InputPath)}]");
                        return false;
                    }
                    _cachedDocHandle = doc;
                    _cachedReader = access;
                    _cachedPath = args.InputPath;
                    _cachedStamp = HeldFile.Opened(args.InputPath, openStamp);
                }

                int pageCount = PdfiumNative.FPDF_GetPageCount(_cachedDocHandle);

                var rects = new StringBuilder();
                int rectCount = 0;

                var text = new StringBuilder();
                {
                    int fromIdx = args.PageIndex;
                    // A negative ToPageIndex makes the end lie on the same page as the start.
                    int toIdx = args.ToPageIndex < 0 ? fromIdx : args.ToPageIndex;
                    // When either page is out of range, nothing is collected, and the job still
                    // succeeds with "RECTS 0" and empty text.
                    if (fromIdx >= 0 && fromIdx < pageCount && toIdx >= 0 && toIdx < pageCount)
                    {
                        // HitCharSnap loads its pages from _cachedDocHandle, so it is only valid
                        // here, after the cache has been filled and while the lock is held.
                        int fromChar = HitCharSnap(fromIdx, args.FromX, args.FromY);      // 좌표 기준 글자 idx
                        int toChar = HitCharSnap(toIdx, args.ToX, args.ToY);
                        if (fromChar >= 0 && toChar >= 0)
                        {
                            // A drag that ran backwards is swapped so that the page loop and the
                            // character span run forwards. This covers an earlier end page, or an
                            // end character before the start character on the same page.
                            if (fromIdx > toIdx || (fromIdx == toIdx && fromChar > toChar))
                            {                                                  // 드래그 뒤집힘 → 앞→뒤
                                (fromIdx, toIdx) = (toIdx, fromIdx);
                                (fromChar, toChar) = (toChar, fromChar);
                            }
                            for (int page = fromIdx; page <= toIdx && rectCount < MaxSearchResults; page++)
                            {
                                IntPtr pageHandle = PdfiumNative.FPDF_LoadPage(_cachedDocHandle, page);
                                if (pageHandle == IntPtr.Zero) continue;
                                try
                                {
                                    IntPtr textPage = PdfiumNative.FPDFText_LoadPage(pageHandle);
                                    if (textPage == IntPtr.Zero) continue;
                                    try
                                    {
                                        int charsTotal = PdfiumNative.FPDFText_CountChars(textPage);
                                        if (charsTotal <= 0) continue;
                                        // The first page starts at its snapped character, the last
                                        // page ends at its snapped character, and pages in between
                                        // are taken whole. For example, page 2 char 10 to page 4
                                        // char 5 gives 10..last, then all of page 3, then 0..5.
                                        int start = page == fromIdx ? fromChar : 0;
                                        int end = page == toIdx ? toChar : charsTotal - 1;
                                        if (start < 0) start = 0;
                                        // The clamping keeps the span inside this page's
                                        // characters. A page where the span ends up empty is
                                        // skipped.
                                        if (end > charsTotal - 1) end = charsTotal - 1;
                                        if (end < start) continue;
                                        int count = end - start + 1;

                                        // 구간 텍스트 (UTF-16 + null terminator)
                                        var bytes = new byte[(count + 1) * 2];
                                        int written = PdfiumNative.FPDFText_GetText(textPage, start, count, bytes);
                                        if (written > 1)
                                            text.Append(Encoding.Unicode.GetString(bytes, 0, (written - 1) * 2));

                                        // CountRects merges the span's character boxes into line
                                        // rectangles. GetRect indexes into that result, in the
                                        // same way as in Search.
                                        int nRects = PdfiumNative.FPDFText_CountRects(textPage, start, count);
                                        // Once 2000 rectangles are reached, no further rectangles
                                        // or pages are read. The current page's text has already
                                        // been appended whole.
                                        for (int ri = 0; ri < nRects && rectCount < MaxSearchResults; ri++)
                                        {
                                            // 글자 box(페이지 좌표) 합집합 사각형 → 정규화 좌상단
                                            if (PdfiumNative.FPDFText_GetRect(textPage, ri, out double rL,
                                                    out double rT, out double rR, out double rB) == 0)
                                                continue;
                                            PdfiumNative.FPDF_PageToDevice(pageHandle, 0, 0, NormScale, NormScale, 0,
                                                rL, rT, out int dx1, out int dy1);
                                            PdfiumNative.FPDF_PageToDevice(pageHandle, 0, 0, NormScale, NormScale, 0,
                                                rR, rB, out int dx2, out int dy2);
                                            double nx = Math.Min(dx1, dx2) / (double)NormScale;
                                            double ny = Math.Min(dy1, dy2) / (double)NormScale;
                                            double nw = Math.Abs(dx2 - dx1) / (double)NormScale;
                                            double nh = Math.Abs(dy2 - dy1) / (double)NormScale;
                                            rects.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                                $"{page} {nx:F6} {ny:F6} {nw:F6} {nh:F6}"));
                                            rectCount++;
                                        }
                                    }
                                    finally { PdfiumNative.FPDFText_ClosePage(textPage); }
                                }
                                finally { PdfiumNative.FPDF_ClosePage(pageHandle); }
                            }
                        }
                    }
                }

                var sb = new StringBuilder();
                // The output is a header line with the rectangle count, then one line per
                // rectangle, then a line holding TEXT, and finally the raw selected text.
                sb.Append("RECTS ").Append(rectCount).Append('\n');
                sb.Append(rects.ToString());
                sb.Append("TEXT\n");
                sb.Append(text.ToString());

                File.WriteAllText(args.OutputPath, sb.ToString(), new UTF8Encoding(false));
                _lastAccess = DateTime.UtcNow;
                // The success count is the number of rectangles, not the number of characters.
                result = ServerJobResult.Success(rectCount, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                CloseCacheLocked();   // 실패한 핸들은 재사용하지 않음
                result = ServerJobResult.Fail("INTERNAL_ERROR", $"PDF 선택 추출 예외: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// 선택 드래그 좌표(0~1 페이지 비례, 좌상단 원점)를 글자(charIdx) 단위로 스냅한다.
    /// 해당 위치에 글자가 없으면 30×20 격자에서 가장 가까운 글자를 찾는다.
    /// 근처 글자 없음: -1
    /// </summary>
    private int HitCharSnap(int pageIdx, float nxf, float nyf)
    {
        // This page load is separate from the one in ConvertSelText and is released in the
        // finally, so the caller's page handles stay independent of it.
        IntPtr page = PdfiumNative.FPDF_LoadPage(_cachedDocHandle, pageIdx);
        if (page == IntPtr.Zero) return -1;
        try
        {
            IntPtr textPage = PdfiumNative.FPDFText_LoadPage(page);
            if (textPage == IntPtr.Zero) return -1;
            try
            {
                double pageW = PdfiumNative.FPDF_GetPageWidth(page);
                double pageH = PdfiumNative.FPDF_GetPageHeight(page);
                // The hit tolerance is in page units. For a 612×792 page, it is max(2, 792 ×
                // 0.015) = 11.88.
                double tol = Math.Max(2.0, Math.Max(pageW, pageH) * 0.015);  // 긴 변의 1.5% (최소 2)
                // The 0..1 input is scaled onto the same 100000-unit grid that CharAtDevice maps
                // back to page coordinates.
                double devX = nxf * NormScale, devY = nyf * NormScale;           // 정규 장치 격자

                int hit = CharAtDevice(page, textPage, devX, devY, tol);
                if (hit >= 0) return hit;

                // The fallback probes use a tighter tolerance. For a 612×792 page, it is max(1,
                // 612 × 0.01) = 6.12.
                double step = Math.Max(1.0, Math.Min(pageW, pageH) * 0.01);  // 격자 검색 허용 오차
                double best = double.MaxValue;
                int bestIdx = -1;
                // The grid has 30 rows and 20 columns, and each probe sits at a cell centre. Row 0
                // is at y ≈ 1666.7, and column 0 is at x = 2500.
                for (int ry = 0; ry < 30; ry++)
                {
                    double by = (ry + 0.5) / 30.0 * NormScale;
                    for (int rx = 0; rx < 20; rx++)
                    {
                        double bx = (rx + 0.5) / 20.0 * NormScale;
                        int c = CharAtDevice(page, textPage, bx, by, step);
                        if (c >= 0)
                        {
                            // The distance is measured in grid units from the requested point to
                            // the probe, not to the character itself. The character at the nearest
                            // hitting probe wins, and -1 remains when no probe hits.
                            double dx = bx - devX, dy = by - devY;
                            double d = dx * dx + dy * dy;
                            if (d < best) { best = d; bestIdx = c; }
                        }
                    }
                }
                return bestIdx;
            }
            finally { PdfiumNative.FPDFText_ClosePage(textPage); }
        }
        finally { PdfiumNative.FPDF_ClosePage(page); }
    }

    private static int CharAtDevice(IntPtr page, IntPtr textPage, double devX, double devY, double tol)
    {
        // The device coordinates are truncated to int. A failed mapping back to page space is
        // reported as -1.
        if (PdfiumNative.FPDF_DeviceToPage(page, 0, 0, NormScale, NormScale, 0,
                (int)devX, (int)devY, out double px, out double py) == 0) return -1;
        // This returns a negative value when no character lies within the tolerance. Callers treat
        // anything below 0 as no hit.
        return PdfiumNative.FPDFText_GetCharIndexAtPos(textPage, px, py, tol, tol);
    }

    /// <summary>
    /// 목차(북마크) 추출(Toc). 출력:
    /// 탭 구분 줄 level\tpage\ttitle — level 1-based, page 0-based 또는 -1(대상 없음).
    /// </summary>
    private bool ConvertToc(WorkerJobArgs args, out ServerJobResult result)
    {
        lock (_pdfiumLock)
        {
            try
            {
                // 캐시: PageSeq/Search/SelText 와 문서핸들 공유 — 같은 파일이면 재오픈 생략
                if (_cachedDocHandle == 0 || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    CloseCacheLocked();
                    FileStamp openStamp = HeldFile.Before(args.InputPath);
                    IntPtr doc = PdfFileAccess.Load(args.InputPath, out PdfFileAccess? access);
                    if (doc == IntPtr.Zero)
                    {
                        uint err = PdfiumNative.FPDF_GetLastError();
                        result = ServerJobResult.Fail("LOAD_FAIL",
                            $"PDF 파일 열기 실패 (오류 코드: {err}) [{FileSignature.GetReasonTag(args.InputPath)}]");
                        return false;
                    }
                    _cachedDocHandle = doc;
                    _cachedReader = access;
                    _cachedPath = args.InputPath;
                    _cachedStamp = HeldFile.Opened(args.InputPath, openStamp);
                }

                var sb = new StringBuilder();
                int written = 0;
                // A parent of zero starts the walk at the outline root, whose direct children are
                // written at level 1.
                WriteBookmarkLevel(_cachedDocHandle, IntPtr.Zero, 1, sb, ref written);

                File.WriteAllText(args.OutputPath, sb.ToString(), new UTF8Encoding(false));
                _lastAccess = DateTime.UtcNow;
                // The success count is the number of lines written.
                result = ServerJobResult.Success(written, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                CloseCacheLocked();   // 실패한 핸들은 재사용하지 않음
                result = ServerJobResult.Fail("INTERNAL_ERROR", $"PDF 목차 추출 예외: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>재귀 깊이 상한 — 순환 북마크 방어</summary>
    private const int MaxTocDepth = 32;

    private static void WriteBookmarkLevel(
        IntPtr doc, IntPtr parent, int level, StringBuilder sb, ref int written)
    {
        // Bookmarks deeper than 32 levels are dropped along with their subtrees.
        if (level > MaxTocDepth) return;
        // Once 2000 lines have been written, each remaining sibling loop stops at its condition.
        // Recursive calls then return without writing anything more.
        for (IntPtr bm = PdfiumNative.FPDFBookmark_GetFirstChild(doc, parent);
             bm != IntPtr.Zero && written < MaxTocEntries;
             bm = PdfiumNative.FPDFBookmark_GetNextSibling(doc, bm))
        {
            string title = GetBookmarkTitle(bm);

            int page = -1;
            // The target page comes from the bookmark's own destination or, failing that, from the
            // destination of its action.
            IntPtr dest = PdfiumNative.FPDFBookmark_GetDest(doc, bm);
            if (dest == IntPtr.Zero)
            {
                IntPtr action = PdfiumNative.FPDFBookmark_GetAction(bm);
                if (action != IntPtr.Zero)
                    dest = PdfiumNative.FPDFAction_GetDest(doc, action);
            }
            if (dest != IntPtr.Zero)
                page = PdfiumNative.FPDFDest_GetDestPageIndex(doc, dest);

            // 탭/개행은 줄 형식을 깨지 않도록 공백으로 치환
            title = title.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Bookmarks whose title is empty after trimming are not written. Their children are
            // still visited at the next level.
            if (title.Length > 0)
            {
                // An example line is "1\t0\tIntro": a top-level bookmark for page index 0.
                sb.Append(level).Append('\t').Append(page).Append('\t').Append(title).Append('\n');
                written++;
            }

            // The walk is depth-first, so each bookmark's line comes before its children's lines.
            WriteBookmarkLevel(doc, bm, level + 1, sb, ref written);
        }
    }

    /// <summary>북마크 제목(UTF-16LE, 종결 NUL 포함 바이트 크기) 추출</summary>
    private static string GetBookmarkTitle(IntPtr bookmark)
    {
        // The call with a null buffer returns the byte size the title needs, including the 2-byte
        // UTF-16 terminator. "Intro" needs 12 bytes.
        uint len = PdfiumNative.FPDFBookmark_GetTitle(bookmark, null, 0);
        if (len <= 2) return string.Empty;                 // NUL 만 있는 제목

        var buf = new byte[len];
        uint copied = PdfiumNative.FPDFBookmark_GetTitle(bookmark, buf, len);
        if (copied < 2) return string.Empty;

        // For "Intro", 12 copied bytes minus the 2-byte terminator leave 10 bytes, which decode to
        // 5 characters.
        int byteLen = (int)Math.Min(copied, len) - 2;      // 종결 UTF-16 NUL 제외
        if (byteLen <= 0) return string.Empty;
        return Encoding.Unicode.GetString(buf, 0, byteLen);
    }

    // ───────────── helpers ─────────────

    /// <summary>
    /// JPEG 품질 옵션을 적용해 이미지 저장.
    /// quality 1-100. ImageCodecInfo + EncoderParameter 로 제어.
    /// </summary>
    private static void SaveJpegWithQuality(Bitmap bitmap, string outputPath, int quality)
    {
        // The encoder list is searched on every save. When no JPEG encoder is found, the save uses
        // the default JPEG settings instead.
        ImageCodecInfo? jpegCodec = null;
        foreach (var codec in ImageCodecInfo.GetImageEncoders())
        {
            if (codec.MimeType == "image/jpeg") { jpegCodec = codec; break; }
        }

        if (jpegCodec is not null)
        {
            // The quality value is passed to GDI+ unchanged as a long. Only PageSeq calls this
            // method; the other JPEG outputs keep the default quality.
            using var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(outputPath, jpegCodec, encoderParams);
        }
        else
        {
            // JPEG 인코더 미발견 시 기본 저장
            bitmap.Save(outputPath, ImageFormat.Jpeg);
        }
    }

    /// <summary>PDF 페이지 수만 확인.</summary>
    private static int GetPdfPageCount(string pdfPath)
    {
        // This returns 0 when the document cannot be loaded. The file access object is disposed on
        // both paths.
        IntPtr doc = PdfFileAccess.Load(pdfPath, out PdfFileAccess? access);
        if (doc == IntPtr.Zero)
        {
            access?.Dispose();
            return 0;
        }
        try { return PdfiumNative.FPDF_GetPageCount(doc); }
        finally { PdfiumNative.FPDF_CloseDocument(doc); access?.Dispose(); }
    }

    /// <summary>
    /// 첫 페이지를 JPEG 로 렌더링.
    /// resolution 은 긴 변 픽셀 수 (예: 1024).
    /// </summary>
    private static bool ConvertToJpg(string pdfPath, string outPath, int resolution, out string err, out int pageCount)
    {
        // Every native handle starts at zero, so the finally releases only what was actually
        // created.
        err = string.Empty;
        pageCount = 0;

        IntPtr doc = IntPtr.Zero;
        IntPtr page = IntPtr.Zero;
        IntPtr bitmap = IntPtr.Zero;
        PdfFileAccess? access = null;
        try
        {
            doc = PdfFileAccess.Load(pdfPath, out access);
            if (doc == IntPtr.Zero)
            {
                uint lastErr = PdfiumNative.FPDF_GetLastError();
                err = $"PDF 파일 열기 실패 (오류 코드: {lastErr})";
                return false;
            }

            // A document with zero pages fails at the page load below and yields an error, not an
            // empty image.
            pageCount = PdfiumNative.FPDF_GetPageCount(doc);
            page = PdfiumNative.FPDF_LoadPage(doc, 0);
            if (page == IntPtr.Zero)
            {
                err = "PDF 첫 페이지 열기 실패";
                return false;
            }

            double pageW = PdfiumNative.FPDF_GetPageWidth(page);
            double pageH = PdfiumNative.FPDF_GetPageHeight(page);

            int w, h;
            // The sizing is the same long-side rule as in PageSeq. A 842×595 landscape page at
            // 1024 gives w = 1024 and h = 723.
            if (pageW >= pageH)
            {
                w = resolution;
                h = (int)(resolution * (pageH / pageW));
            }
            else
            {
                h = resolution;
                w = (int)(resolution * (pageW / pageH));
            }

            bitmap = PdfiumNative.FPDFBitmap_Create(w, h, alpha: 1);
            if (bitmap == IntPtr.Zero)
            {
                err = "비트맵 생성 실패";
                return false;
            }

            // 흰 배경
            PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, unchecked((uint)-1));

            PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, 0);

            IntPtr buffer = PdfiumNative.FPDFBitmap_GetBuffer(bitmap);

            // The GDI+ wrapper over PDFium's buffer is disposed before the finally destroys that
            // buffer.
            using (var bmp = new Bitmap(w, h, w * 4, PixelFormat.Format32bppArgb, buffer))
            {
                bmp.Save(outPath, ImageFormat.Jpeg);
            }

            return true;
        }
        finally
        {
            // Resources are released in reverse order of creation: bitmap, page, document, and
            // then file access.
            if (bitmap != IntPtr.Zero) PdfiumNative.FPDFBitmap_Destroy(bitmap);
            if (page != IntPtr.Zero) PdfiumNative.FPDF_ClosePage(page);
            if (doc != IntPtr.Zero) PdfiumNative.FPDF_CloseDocument(doc);
            access?.Dispose();
        }
    }

    /// <summary>
    /// PDF 의 모든 페이지 텍스트를 추출해 UTF-8 .txt 로 저장.
    /// 페이지별 텍스트는 빈 줄로 분리.
    /// </summary>
    private static bool ConvertToText(string pdfPath, string outPath, out string err, out int pageCount)
    {
        err = string.Empty;
        pageCount = 0;

        // Unlike the other loaders, this failure message carries no PDFium error code.
        IntPtr doc = PdfFileAccess.Load(pdfPath, out PdfFileAccess? access);
        if (doc == IntPtr.Zero)
        {
            access?.Dispose();
            err = "PDF 파일 열기 실패";
            return false;
        }

        try
        {
            var sb = new StringBuilder();
            pageCount = PdfiumNative.FPDF_GetPageCount(doc);

            // Pages that fail to load, or have no text page, are skipped.
            for (int i = 0; i < pageCount; i++)
            {
                IntPtr page = PdfiumNative.FPDF_LoadPage(doc, i);
                if (page == IntPtr.Zero) continue;

                try
                {
                    IntPtr textPage = PdfiumNative.FPDFText_LoadPage(page);
                    if (textPage == IntPtr.Zero) continue;

                    try
                    {
                        int charCount = PdfiumNative.FPDFText_CountChars(textPage);
                        if (charCount > 0)
                        {
                            // UTF-16 (2 바이트/문자) + null terminator
                            var bytes = new byte[(charCount + 1) * 2];
                            int written = PdfiumNative.FPDFText_GetText(textPage, 0, charCount, bytes);
                            if (written > 1)
                            {
                                // written 에는 null 포함이므로 1 빼기
                                string pageText = Encoding.Unicode.GetString(bytes, 0, (written - 1) * 2);
                                // Each page with text is followed by a line break and a blank
                                // line. Pages with no text add nothing.
                                sb.AppendLine(pageText);
                                sb.AppendLine();
                            }
                        }
                    }
                    finally
                    {
                        PdfiumNative.FPDFText_ClosePage(textPage);
                    }
                }
                finally
                {
                    PdfiumNative.FPDF_ClosePage(page);
                }
            }

            // Encoding.UTF8 makes File.WriteAllText start the file with a byte-order mark, unlike
            // the Search, SelText and Toc outputs.
            File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
            return true;
        }
        finally
        {
            PdfiumNative.FPDF_CloseDocument(doc);
            access?.Dispose();
        }
    }

    /// <summary>
    /// 모든 페이지를 jpg 로 변환 (PDF 페이지 N → 출력파일 N — 1-based 순차 번호).
    /// 예: 3페이지 PDF → outputFolder/&lt;base&gt;_1.jpg, &lt;base&gt;_2.jpg, &lt;base&gt;_3.jpg
    /// </summary>
    private static int ConvertAllPagesToJpg(
        string pdfPath, string outputFolder, string baseFileName, int resolution,
        out List<string> outputs)
    {
        outputs = new List<string>();

        // An open failure is thrown after disposing the access object, and Convert's catch turns
        // it into INTERNAL_ERROR.
        IntPtr doc = PdfFileAccess.Load(pdfPath, out PdfFileAccess? access);
        if (doc == IntPtr.Zero)
        {
            access?.Dispose();
            throw new Exception("PDF 파일 열기 실패");
        }

        int converted = 0;
        try
        {
            int pageCount = PdfiumNative.FPDF_GetPageCount(doc);

            // A page that cannot be loaded, or whose bitmap cannot be created, is skipped. Its
            // number is left as a gap in the file names.
            for (int i = 0; i < pageCount; i++)
            {
                IntPtr page = PdfiumNative.FPDF_LoadPage(doc, i);
                if (page == IntPtr.Zero) continue;

                try
                {
                    double pageW = PdfiumNative.FPDF_GetPageWidth(page);
                    double pageH = PdfiumNative.FPDF_GetPageHeight(page);

                    int w, h;
                    if (pageW >= pageH)
                    {
                        w = resolution;
                        h = (int)(resolution * (pageH / pageW));
                    }
                    else
                    {
                        h = resolution;
                        w = (int)(resolution * (pageW / pageH));
                    }

                    IntPtr bitmap = PdfiumNative.FPDFBitmap_Create(w, h, alpha: 1);
                    // This continue runs inside the page's try, so the finally still closes the
                    // page.
                    if (bitmap == IntPtr.Zero) continue;

                    try
                    {
                        PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, unchecked((uint)-1));
                        PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, 0);

                        IntPtr buffer = PdfiumNative.FPDFBitmap_GetBuffer(bitmap);
                        // 출력파일명 = <base>_<페이지번호>.jpg — PDF 페이지 N → 파일 N (1-based 순차).
                        string outFile = Path.Combine(outputFolder, $"{baseFileName}_{i + 1}.jpg");

                        using (var bmp = new Bitmap(w, h, w * 4, PixelFormat.Format32bppArgb, buffer))
                        {
                            bmp.Save(outFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                            // Outputs are listed in page order, and only pages that were saved are
                            // included.
                            outputs.Add(outFile);
                            converted++;
                        }
                    }
                    finally
                    {
                        // The bitmap is destroyed after the GDI+ wrapper is disposed, because the
                        // wrapper reads PDFium's buffer directly.
                        PdfiumNative.FPDFBitmap_Destroy(bitmap);
                    }
                }
                finally
                {
                    PdfiumNative.FPDF_ClosePage(page);
                }
            }

            // This count becomes the JpgMulti success count, and 0 makes Convert report
            // RENDER_FAIL.
            return converted;
        }
        finally
        {
            PdfiumNative.FPDF_CloseDocument(doc);
            access?.Dispose();
        }
    }
}
