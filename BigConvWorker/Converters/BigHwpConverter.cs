/*
 * Turns one input document into page images, a PDF, plain text, search hits, a table of contents
 * or a text selection, choosing the path from the job's format and then from the output extension.
 * One native document handle is kept open between jobs together with its path and file stamp. It
 * is reused only while HeldFile.Same reports the same unchanged file; any other file closes it
 * first. Layout is either computed in one call or stepped page by page, in which case _pagesDone
 * grows as the engine finishes pages, progressive page requests wait a bounded time, and
 * BackgroundStep continues during idle time while a lease is valid. Jobs that need the whole
 * document finish the stepping first, all held state changes under _cacheLock, and the held handle
 * is released only in CloseCacheLocked.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BigConvWorker.Converters;

/// <summary>
/// The held document and the stepping state live in instance fields, while the
/// engine-initialization and PDF-registration flags are static and shared by every instance in the
/// process.
/// </summary>
internal sealed class BigHwpConverter : IConverter
{
    /// <summary>
    /// A value of 0 means init was never claimed or the last attempt failed, and 1 means a caller
    /// claimed it. EnsureInitialized sets it with CompareExchange and puts it back to 0 on failure,
    /// so a later job tries again.
    /// </summary>
    private static int _initState;

    // HWP/HWPX는 열린 채 붙잡고 페이지를 그린다. 기본은 **점진**이다 — 요청한 쪽까지만 계산하고,
    // 그린 쪽은 MarkPageSent 로 표시한다. PDF·검색·목차처럼 전체가 필요한 때만 끝까지 계산한다.
    // 한 워커=한 엔진이라 문서는 하나만 붙잡는다 — 정적이 아니라 인스턴스로 다닌다.
    private nint _cachedDoc;
    /// <summary>
    /// Set together with _cachedDoc and cleared on close. On every reuse check it is compared with
    /// the job's input path, along with _cachedStamp.
    /// </summary>
    private string? _cachedPath;
    private FileStamp _cachedStamp;          // 붙잡은 파일의 식별/유효 판정 스냅샷
    /// <summary>
    /// Refreshed after successful work on the held document and by status queries; CheckIdleTimeout
    /// closes the document once this is more than IdleSeconds old. BackgroundStep does not refresh
    /// it.
    /// </summary>
    private DateTime _lastAccess;

    private const double IdleSeconds = 60.0; // 캐시 타임아웃 60초

    // 이어 계산 중일 때만 — 문서가 아직 끝까지 계산되지 않은 상태.
    private bool _stepping;                  // true: 더 계산할 것이 남았다
    /// <summary>
    /// Page indexes below this value can be rendered. After a one-call layout it is the page count;
    /// while stepping it is the cumulative done count the engine returned from the last step.
    /// </summary>
    private int _pagesDone;                  // 지금까지 나온 쪽 수
    private bool _bgWanted;                  // 명령이 "이어서 계산해" 라고 했다(--progressive)
    private DateTime _bgLeaseUntil;          // 쉴 때 계산을 이어 가도 되는 시각

    // 쉬는 계산의 조각(BigHwp_LayoutStep).
    private const double BgLeaseSeconds = 10; // "이어서 계산해" 의 유효 시간(명령 한 번치)
    /// <summary>
    /// BackgroundStep holds _cacheLock for a whole slice, so a short slice keeps an arriving
    /// command from waiting long.
    /// </summary>
    private const int BgStepBudgetMs = 100;   // 쉴 때 한 조각에 쓰는 길이

    /// <summary>
    /// Methods ending in Locked expect the caller to already hold this lock. Each conversion path
    /// and CheckIdleTimeout take it before touching the held document.
    /// </summary>
    private readonly object _cacheLock = new();

    // --wait-ms 가 0 이하일 때 요청한 쪽을 기다리는 기본 시간.
    private const int DefaultWaitMs = 3000;

    // 쪽·사각형·그림의 단위를 정하는 기준 해상도 — 레이아웃은 출력 해상도와 무관하게 이 값으로 계산한다.
    private const float BaseLayoutDpi = 120f;

    // 워커 프로세스마다 한 번만 등록한다.
    private static int _pdfRegistered;

    /// <summary>
    /// Caps the lines written for one search; ConvertSelText uses the same cap for selection
    /// rectangles. Engine results past the cap are skipped, but the whole result block is still
    /// freed.
    /// </summary>
    private const int MaxSearchResults = 2000;
    /// <summary>
    /// Counts only entries actually written, so entries skipped for an empty title do not use up
    /// the cap.
    /// </summary>
    private const int MaxTocEntries = 2000;

    /// <summary>
    /// Dispatch order matters. LayoutStatus is answered before the file check, so a status query
    /// works even after the input is gone. Search, ToC, selection and text are then chosen by
    /// format before the output extension is read, so those jobs may use any output name. Every
    /// engine path calls EnsureInitialized first, and an unsupported image extension is rejected
    /// before initialization.
    /// </summary>
    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        // 상태 질의는 산출물 없이 끝난다 — 입력 검사도 필요 없다.
        if (args.Fmt == WorkerFmt.LayoutStatus)
            return ConvertLayoutStatus(args, out result);

        // HWP 로더는 입력 파일이 없으면 크래시 종료(0xC0000005)하므로 사전 검사한다.
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND", "입력 파일이 존재하지 않습니다: " + args.InputPath);
            return false;
        }

        // 검색·목차·선택·텍스트는 출력 확장자가 아니라 명령으로 고른다.
        if (args.Fmt == WorkerFmt.Search)
        {
            if (!EnsureInitialized(out var initErrSearch))
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "bighwp 초기화 실패: " + initErrSearch);
                return false;
            }
            return ConvertSearch(args, out result);
        }
        if (args.Fmt == WorkerFmt.Toc)
        {
            if (!EnsureInitialized(out var initErrToc))
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "bighwp 초기화 실패: " + initErrToc);
                return false;
            }
            return ConvertToc(args, out result);
        }
        if (args.Fmt == WorkerFmt.SelText)
        {
            if (!EnsureInitialized(out var initErrSel))
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "bighwp 초기화 실패: " + initErrSel);
                return false;
            }
            return ConvertSelText(args, out result);
        }
        if (args.Fmt == WorkerFmt.Txt)
        {
            if (!EnsureInitialized(out var initErrTxt))
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "bighwp 초기화 실패: " + initErrTxt);
                return false;
            }
            return ConvertToText(args, out result);
        }

        // 출력 형식 — PDF 또는 PNG/JPG.
        var ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();
        if (ext == ".pdf")
        {
            if (!EnsureInitialized(out var initErrPdf))
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "bighwp 초기화 실패: " + initErrPdf);
                return false;
            }
            // A registration failure is only logged, and the PDF render below still runs.
            EnsurePdfRegistered();

            return ConvertToPdf(args, out result);
        }

        bool isJpg = ext == ".jpg" || ext == ".jpeg";
        bool isPng = ext == ".png";
        // Any other extension, including none at all, fails here with INVALID_ARG.
        if (!isJpg && !isPng)
        {
            result = ServerJobResult.Fail("INVALID_ARG", "HWP 변환기 지원하지 않는 출력 형식: " + ext);
            return false;
        }

        if (!EnsureInitialized(out var initErr))
        {
            result = ServerJobResult.Fail("INTERNAL_ERROR", "bighwp 초기화 실패: " + initErr);
            return false;
        }

        // Page-sequence jobs with Full layout finish the whole document first; any other layout
        // mode takes the progressive path, which may answer PENDING. Other image jobs fall through
        // to ConvertSingle, which always renders the first page.
        if (args.Fmt == WorkerFmt.PageSeq)
        {
            return args.Layout == LayoutMode.Full
                ? ConvertPageSeq(args, isJpg, out result)
                : ConvertPageProgressive(args, isJpg, out result);
        }
        return ConvertSingle(args, isJpg, out result);
    }

    /// <summary>
    /// Checks the idle age under the lock so it cannot close the document while a job is using it.
    /// The age is measured from _lastAccess, so status polling also keeps the document open.
    /// </summary>
    public void CheckIdleTimeout()
    {
        lock (_cacheLock)
        {
            // 60초 비활성 시 캐시 close
            if (_cachedDoc != IntPtr.Zero && (DateTime.UtcNow - _lastAccess).TotalSeconds > IdleSeconds)
            {
                ServerLoop.EmitStderr($"bighwp: idle {IdleSeconds:F0}s 경과 — 캐시 close ({_cachedPath})");
                CloseCacheLocked();
            }
        }
    }

    // ── 단일 페이지 변환하기 (기존 One-shot 호환성 유지하기) ────────

    private bool ConvertSingle(WorkerJobArgs args, bool isJpg, out ServerJobResult result)
    {
        // Holds a document opened only for this call. The finally block closes it, so it is never
        // adopted as the held document.
        IntPtr tempDoc = IntPtr.Zero;

        lock (_cacheLock)
        {
            try
            {
                // 붙잡은 문서는 **이 경로가 이 파일을 붙잡은 채로일 때만** 맞힘이다 —
                // 경로가 같아도 파일이 바뀌었을 수 있다.
                if (_cachedDoc != IntPtr.Zero && HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // A held document may still be stepping, so the rest is laid out before the
                    // page count is read and that count is final. On this path the first page and
                    // JPEG quality 90 are fixed, not taken from the job.
                    if (!FinishLayoutLocked(out var fin)) { result = fin; return false; }
                    int pageCountC = BigHwpNative.BigHwp_GetPageCount(_cachedDoc);
                    int rcC;
                    rcC = RenderScaledPageToFile(_cachedDoc, 0, args.OutputPath, isJpg, 90, args.Resolution, out var flagsC);
                    if (rcC != 0) { result = ServerJobResult.Fail("RENDER_FAIL", $"HWP 렌더링 실패 ({BigHwpNative.ErrorCodeToString(rcC)})"); return false; }
                    if (!File.Exists(args.OutputPath)) { result = ServerJobResult.Fail("RENDER_FAIL", "렌더링 후 출력 파일이 없습니다: " + args.OutputPath); return false; }
                    _lastAccess = DateTime.UtcNow;
                    result = ServerJobResult.Success(pageCountC, new[] { args.OutputPath });
                    result.RenderFlags = flagsC;
                    return true;
                }

                // 다른 문서면 임시로 열어 첫 쪽만 그린다(붙잡지 않음)
                int rc = BigHwpNative.BigHwp_LoadDocument(args.InputPath, out tempDoc);
                // A loader return of ERROR_ENCRYPTED is reported as ENCRYPTED; any other nonzero code becomes
                // LOAD_FAIL with the file name and a reason tag from FileSignature.
                if (rc == BigHwpNative.ERROR_ENCRYPTED) { result = ServerJobResult.Fail("ENCRYPTED", "암호화/DRM 문서입니다: " + Path.GetFileName(args.InputPath)); return false; }
                if (rc != 0)  { result = ServerJobResult.Fail("LOAD_FAIL", $"HWP 로드 실패 ({BigHwpNative.ErrorCodeToString(rc)}): {Path.GetFileName(args.InputPath)} [{FileSignature.GetReasonTag(args.InputPath)}]"); return false; }

                // The layout uses the fixed base DPI, so it does not depend on args.Resolution;
                // scaling to the output size happens only in RenderScaledPageToFile.
                rc = BigHwpNative.BigHwp_CalculateLayout(tempDoc, BaseLayoutDpi);
                if (rc != 0) { result = ServerJobResult.Fail("LAYOUT_FAIL", "HWP 레이아웃 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }

                int pageCount = BigHwpNative.BigHwp_GetPageCount(tempDoc);
                rc = RenderScaledPageToFile(tempDoc, 0, args.OutputPath, isJpg, 90, args.Resolution, out var flags);
                
                if (rc != 0) { result = ServerJobResult.Fail("RENDER_FAIL", "HWP 렌더링 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }
                if (!File.Exists(args.OutputPath)) { result = ServerJobResult.Fail("RENDER_FAIL", "렌더링 후 출력 파일이 없습니다: " + args.OutputPath); return false; }

                result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
                result.RenderFlags = flags;
                return true;
            }
            catch (Exception ex)
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 변환 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early failure returns inside the try block and
                // exceptions, so the temporary handle cannot outlive the call.
                if (tempDoc != IntPtr.Zero)
                {
                    BigHwpNative.BigHwp_CloseDocument(tempDoc);
                }
                if (_cachedDoc == IntPtr.Zero)
                {
                    // 붙잡은 문서가 없을 때만 — 붙잡은 문서가 있으면 지우면 안 된다
                    try { BigHwpNative.BigHwp_ResetCaches(); } catch { /* ignore */ }
                }
            }
        }
    }

    // ── PDF 변환하기 ──────────────────────────────
    // 붙잡은 문서가 있으면 끝까지 계산해 그대로 쓰고, 없으면 새로 열어 붙잡는다.
    private bool ConvertToPdf(WorkerJobArgs args, out ServerJobResult result)
    {
        // Nonzero only between a successful load and its adoption. If the load or layout fails,
        // the finally block closes it.
        IntPtr tempDoc = IntPtr.Zero;
        lock (_cacheLock)
        {
            try
            {
                IntPtr doc;
                if (_cachedDoc != IntPtr.Zero && HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // 붙잡은 문서를 쓴다 — 이어 계산 중이면 끝까지 계산한다.
                    if (_stepping)
                        ServerLoop.EmitProgress(args, Stage.Analysis, _pagesDone, 0);
                    if (!FinishLayoutLocked(out var fin)) { result = fin; return false; }
                    doc = _cachedDoc;
                }
                else
                {
                    // A different or changed file replaces the held document. Because it is closed
                    // first, a failed load leaves nothing held, and the finally block then resets
                    // the engine caches.
                    CloseCacheLocked();
                    // 직전 문서의 캐시·전역 상태 정리
                    try { BigHwpNative.BigHwp_ResetCaches(); } catch { /* ignore */ }
                    // Progress is reported as Load, then Analysis, then Render, with the page
                    // count as the total.
                    ServerLoop.EmitProgress(args, Stage.Load, 0, 0);
                    FileStamp before = HeldFile.Before(args.InputPath);
                    int rc = BigHwpNative.BigHwp_LoadDocument(args.InputPath, out tempDoc);
                    if (rc == BigHwpNative.ERROR_ENCRYPTED) { result = ServerJobResult.Fail("ENCRYPTED", "암호화/DRM 문서입니다: " + Path.GetFileName(args.InputPath)); return false; }
                    if (rc != 0)  { result = ServerJobResult.Fail("LOAD_FAIL", $"HWP 로드 실패 ({BigHwpNative.ErrorCodeToString(rc)}): {Path.GetFileName(args.InputPath)} [{FileSignature.GetReasonTag(args.InputPath)}]"); return false; }
                    ServerLoop.EmitProgress(args, Stage.Analysis, 0, 0);
                    rc = BigHwpNative.BigHwp_CalculateLayout(tempDoc, BaseLayoutDpi);
                    if (rc != 0) { result = ServerJobResult.Fail("LAYOUT_FAIL", "HWP 레이아웃 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }
                    // The laid-out document becomes the held one with stepping off and _pagesDone
                    // equal to the page count, so later page, search or ToC jobs on the same file
                    // reuse it.
                    AdoptHeldLocked(tempDoc, args.InputPath, false, before);
                    // Cleared so the finally block does not close the handle the cache now owns.
                    tempDoc = IntPtr.Zero;
                    doc = _cachedDoc;
                }
                _lastAccess = DateTime.UtcNow;
                int pageCount = BigHwpNative.BigHwp_GetPageCount(doc);
                ServerLoop.EmitProgress(args, Stage.Render, 0, pageCount);
                // The engine writes the file itself. After a zero return, a missing file is still
                // reported as RENDER_FAIL.
                int renderRc = BigHwpNative.BigHwp_RenderPdf(doc, args.OutputPath);
                _lastAccess = DateTime.UtcNow;
                if (renderRc != 0) { result = ServerJobResult.Fail("RENDER_FAIL", "HWP→PDF 변환 실패 (" + BigHwpNative.ErrorCodeToString(renderRc) + ")"); return false; }
                if (!File.Exists(args.OutputPath)) { result = ServerJobResult.Fail("RENDER_FAIL", "PDF 생성 후 출력 파일이 없습니다: " + args.OutputPath); return false; }
                result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
                return true;
            }
            catch (DllNotFoundException) { result = ServerJobResult.Fail("INVALID_ARG", "HWP→PDF 변환기(bighwp-pdf.dll)를 찾을 수 없습니다."); return false; }
            catch (Exception ex) { result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP→PDF 변환 예외: " + ex.GetType().Name + ": " + ex.Message); return false; }
            finally
            {
                if (tempDoc != IntPtr.Zero) BigHwpNative.BigHwp_CloseDocument(tempDoc);
                if (_cachedDoc == IntPtr.Zero)
                    try { BigHwpNative.BigHwp_ResetCaches(); } catch { /* ignore */ }
            }
        }
    }

    /// <summary>
    /// CompareExchange lets only one caller per process attempt registration. Only an exception
    /// resets the flag, and no return value from BigHwp_Pdf_RegisterAll is read.
    /// </summary>
    private static void EnsurePdfRegistered()
    {
        if (Interlocked.CompareExchange(ref _pdfRegistered, 1, 0) != 0) return; // 이미 시도함
        try { BigHwpNative.BigHwp_Pdf_RegisterAll(); }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _pdfRegistered, 0); // 재시도 허용(일시적 로딩 실패 대비)
            ServerLoop.EmitStderr("bighwp-pdf: RegisterAll 실패(직접 RenderPdf 로 진행): " + ex.Message);
        }
    }

    // ── 페이지 변환하기 ────────────────────────────────

    private bool ConvertPageSeq(WorkerJobArgs args, bool isJpg, out ServerJobResult result)
    {
        lock (_cacheLock)
        {
            try
            {
                // 이어 계산하던 문서면 끝까지 계산한다
                if (!HoldFullLayoutLocked(args, finishIfStepping: true, out var hold)) { result = hold; return false; }

                int pageCount = BigHwpNative.BigHwp_GetPageCount(_cachedDoc);
                // The index is checked against the final page count, so an index equal to the
                // count fails. For example, index 10 in a 10-page document returns OUT_OF_RANGE.
                if (args.PageIndex < 0 || args.PageIndex >= pageCount)
                {
                    result = ServerJobResult.Fail("OUT_OF_RANGE", $"페이지 인덱스 범위 초과: {args.PageIndex} (총 {pageCount} 페이지)");
                    return false;
                }

                int rc;
                // Unlike ConvertSingle, the page and the JPEG quality come from the job.
                rc = RenderScaledPageToFile(_cachedDoc, args.PageIndex, args.OutputPath, isJpg, args.JpegQuality, args.Resolution, out var flags);

                if (rc != 0) { result = ServerJobResult.Fail("RENDER_FAIL", "HWP 렌더링 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }
                if (!File.Exists(args.OutputPath)) { result = ServerJobResult.Fail("RENDER_FAIL", "렌더링 후 출력 파일이 없습니다: " + args.OutputPath); return false; }

                _lastAccess = DateTime.UtcNow;
                result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
                result.RenderFlags = flags;
                return true;
            }
            catch (Exception ex)
            {
                // An exception drops the held document, so the next job for this file loads it
                // again from disk.
                CloseCacheLocked();
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 변환 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    // ── 문서 붙잡고있기(PageSeq --progressive) ────────────────

    // 붙잡는 일 — 새 문서를 붙잡으면 쉬는 계산 요청은 초기화된다.
    private void AdoptHeldLocked(IntPtr doc, string path, bool stepping, FileStamp before)
    {
        // The caller must already have closed any previous held document, because these fields are
        // overwritten without releasing the old handle.
        _cachedDoc = doc;
        _cachedPath = path;
        // 연 뒤의 파일 식별·시각으로 바뀌었나를 잰다.
        _cachedStamp = HeldFile.Opened(path, before);
        _stepping = stepping;
        // A stepping document starts with 0 done pages. A fully laid-out one starts at its page
        // count, with a negative count clamped to 0.
        _pagesDone = stepping ? 0 : Math.Max(0, BigHwpNative.BigHwp_GetPageCount(doc));
        // Background stepping must be requested again for each new document;
        // ConvertPageProgressive sets it after adoption when the job asks for Progressive.
        _bgWanted = false;
        _bgLeaseUntil = default;
    }

    // 끝까지 계산한 채로 붙잡는다. 이미 붙잡은 같은 문서면 그대로 두고,
    // finishIfStepping 이면 이어 계산을 끝까지 마친다. 레이아웃은 BaseLayoutDpi 로 계산한다.
    private bool HoldFullLayoutLocked(WorkerJobArgs args, bool finishIfStepping, out ServerJobResult fail)
    {
        // The fail value means something only when false is returned. A held match returns at
        // once, and with finishIfStepping false a stepping document stays stepping, which
        // ConvertSelText relies on. A fresh load always uses the one-call layout, so it is adopted
        // with stepping off.
        fail = null!;
        if (_cachedDoc != IntPtr.Zero && HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
            return !finishIfStepping || FinishLayoutLocked(out fail);

        CloseCacheLocked();
        FileStamp before = HeldFile.Before(args.InputPath);
        // On load failure nothing is held, because the cache was closed just before.
        if (!LoadLocked(args.InputPath, out var doc, out fail)) return false;

        int rc = BigHwpNative.BigHwp_CalculateLayout(doc, BaseLayoutDpi);
        // The freshly loaded handle is not yet owned by the cache, so it is closed here before
        // returning.
        if (rc != 0) { BigHwpNative.BigHwp_CloseDocument(doc); fail = ServerJobResult.Fail("LAYOUT_FAIL", "HWP 레이아웃 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }

        AdoptHeldLocked(doc, args.InputPath, false, before);
        return true;
    }

    // 로드 — 암호·손상 판정은 여러 길이 같다.
    private static bool LoadLocked(string path, out IntPtr doc, out ServerJobResult fail)
    {
        // Uses the same -3 to ENCRYPTED and LOAD_FAIL mapping that ConvertSingle, ConvertToPdf and
        // ConvertToText write inline.
        fail = null!;
        int rc = BigHwpNative.BigHwp_LoadDocument(path, out doc);
        if (rc == BigHwpNative.ERROR_ENCRYPTED) { fail = ServerJobResult.Fail("ENCRYPTED", "암호화/DRM 문서입니다: " + Path.GetFileName(path)); return false; }
        if (rc != 0) { fail = ServerJobResult.Fail("LOAD_FAIL", $"HWP 로드 실패 ({BigHwpNative.ErrorCodeToString(rc)}): {Path.GetFileName(path)} [{FileSignature.GetReasonTag(path)}]"); return false; }
        return true;
    }

    /// <summary>
    /// Runs one engine layout slice capped by maxPages and budgetMs. It then copies the engine's
    /// cumulative done count into _pagesDone and clears _stepping when the engine reports finished
    /// equal to 1. Any nonzero return closes the held document, so after false the caller finds
    /// _cachedDoc set to zero.
    /// </summary>
    private bool StepLocked(int maxPages, int budgetMs, out ServerJobResult fail)
    {
        fail = null!;
        int rc = BigHwpNative.BigHwp_LayoutStep(_cachedDoc, maxPages, budgetMs, out var done, out var finished);
        if (rc != 0)
        {
            // 계산기에 걸린 문서에 묶여 있을 이유는 없다 — 닫고 잇는 일을 그만둔다.
            ServerLoop.EmitStderr($"bighwp: 이어 계산 실패 ({BigHwpNative.ErrorCodeToString(rc)}) — {_pagesDone}쪽에서 문서를 닫는다 ({_cachedPath})");
            CloseCacheLocked();
            fail = ServerJobResult.Fail("LAYOUT_FAIL", "HWP 레이아웃 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")");
            return false;
        }
        _pagesDone = done;
        if (finished == 1) _stepping = false;
        return true;
    }

    // 남은 계산을 전부 마친다.
    private bool FinishLayoutLocked(out ServerJobResult fail)
    {
        fail = null!;
        // With nothing held, or with stepping already over, this counts as success, so callers can
        // invoke it without checking first.
        if (_cachedDoc == IntPtr.Zero || !_stepping) return true;
        if (!StepLocked(maxPages: 0, 0, out fail)) return false;   // 남김 없이 — 남으면 실패
        // If the engine returns success but still reports unfinished, the document is closed and
        // LAYOUT_FAIL is returned. No caller then goes on with a partly laid-out document.
        if (_stepping) { CloseCacheLocked(); fail = ServerJobResult.Fail("LAYOUT_FAIL", "HWP 레이아웃 실패 (이어 계산이 끝나지 않음)"); return false; }
        return true;
    }

    // 엔진이 이어 계산을 알 때만 쪽별 표지를 묻는다 — 모르면 0.
    private int PageFlagsLocked(int page)
    {
        // A negative engine result is also reported as 0, so callers only ever see a non-negative
        // bit mask.
        if ((BigHwpNative.EngineFeatures() & (uint)EngineFeature.LayoutStep) == 0) return 0;
        int fl = BigHwpNative.BigHwp_GetPageFlags(_cachedDoc, page);
        return fl < 0 ? 0 : fl;
    }

    // 그 범위의 쪽이 전부 계산됐고 마무리됐는가.
    private bool PagesFinalLocked(int from, int to)
    {
        // For example, with _pagesDone at 5, the range 2..4 is checked page by page, but 2..5
        // fails at once because page 5 is not laid out yet. Any page whose flags share a bit with
        // ResultFlags makes the range not final.
        if (from < 0 || to >= _pagesDone) return false;
        for (int p = from; p <= to; p++)
            if ((PageFlagsLocked(p) & (int)PageFlags.ResultFlags) != 0) return false;
        return true;
    }

    // sinceSeq 뒤로 바뀐 쪽을 outList 에 담고, 엔진이 돌려준 seq 를 돌려준다.
    private int ChangedPagesLocked(int sinceSeq, List<(int Page, int Flags)>? outList)
    {
        // Uses two calls: the first passes no buffer to learn the needed length and the returned
        // finished/seq value, and the second fills the buffer. With a null list or nothing
        // changed, the first value is returned without allocating. A failed second call adds
        // nothing to the list.
        if ((BigHwpNative.EngineFeatures() & (uint)EngineFeature.LayoutStep) == 0) return 0;
        int ret = BigHwpNative.BigHwp_GetChangedPages(_cachedDoc, sinceSeq, null, 0, out var need, out var finished);
        if (ret != 0 && ret != BigHwpNative.ERROR_BUFFER_TOO_SMALL) return 0;              // 크기만 물은 결과
        if (outList == null || need <= 0) return finished;  // 크기만 묻는 호출
        var buf = new int[need];
        ret = BigHwpNative.BigHwp_GetChangedPages(_cachedDoc, sinceSeq, buf, buf.Length, out var wrote, out finished);
        if (ret != 0) return finished;
        // Bounded by both wrote and the buffer length, so a larger wrote value cannot index past
        // the array.
        for (int i = 0; i < wrote && i < buf.Length; i++)
        {
            int p = buf[i];
            // Pages at or beyond _pagesDone have no layout yet and are reported with flags 0. The
            // others carry only the OutcomeFlags bits.
            int flags = p < _pagesDone ? (PageFlagsLocked(p) & (int)PageFlags.OutcomeFlags) : 0;
            outList.Add((p, flags));
        }
        return finished;
    }

    // 표지 — done·finished·flags·seq·lease(남은 밀리초).
    // lease 는 "쉬는 계산을 이어 가도 되는 남은 시간"이다: 물어도 시계를 늦추지 않는다.
    private string LayoutStateLocked(int pageFlags, int seq)
    {
        // For example, 12 pages done, still stepping, background wanted and 7.35 s left on the
        // lease gives "done=12 finished=0 flags=0 seq=5 lease=7350" when seq is 5. The lease stays
        // 0 when not stepping or not requested, and also when the time is already past.
        int lease = 0;
        if (_bgWanted && _stepping)
        {
            double ms = (_bgLeaseUntil - DateTime.UtcNow).TotalMilliseconds;
            if (ms > 0) lease = (int)ms;
        }
        // 로캘 고정
        return string.Create(CultureInfo.InvariantCulture, $"done={_pagesDone} finished={(_stepping ? 0 : 1)} flags={pageFlags} seq={seq} lease={lease}");
    }

    // 쪽 하나씩 보이기 — 이 쪽까지 계산됐으면 그림을 그리고, 아직이면 PENDING 을 돌려준다.
    private bool ConvertPageProgressive(WorkerJobArgs args, bool isJpg, out ServerJobResult result)
    {
        lock (_cacheLock)
        {
            try
            {
                // Records whether this call loaded the document; only such calls count toward
                // worker retirement.
                bool opened = false;
                if (_cachedDoc == IntPtr.Zero || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // 다른 문서 — 지난 문서는 새 문서로 가기 전에 놓는다.
                    // 엔진이 이어 계산을 알면 점진으로, 모르면 한 번에 전부 계산한다.
                    CloseCacheLocked();
                    FileStamp before = HeldFile.Before(args.InputPath);
                    if (!LoadLocked(args.InputPath, out var doc, out result)) return false;
                    // With LayoutStep support, only the layout setup happens here and pages come
                    // from StepLocked. Without it, the full layout runs now and the document is
                    // held with stepping off, so the wait loop below does nothing.
                    bool stepping = (BigHwpNative.EngineFeatures() & (uint)EngineFeature.LayoutStep) != 0;
                    int lrc = stepping ? BigHwpNative.BigHwp_LayoutBegin(doc, BaseLayoutDpi) : BigHwpNative.BigHwp_CalculateLayout(doc, BaseLayoutDpi);
                    if (lrc != 0) { BigHwpNative.BigHwp_CloseDocument(doc); result = ServerJobResult.Fail("LAYOUT_FAIL", "HWP 레이아웃 실패 (" + BigHwpNative.ErrorCodeToString(lrc) + ")"); return false; }
                    AdoptHeldLocked(doc, args.InputPath, stepping, before);
                    opened = true;
                }
                // Each Progressive request renews the 10 s lease, so idle stepping continues only
                // while requests keep arriving.
                if (args.Layout == LayoutMode.Progressive)
                {
                    _bgWanted = true;
                    _bgLeaseUntil = DateTime.UtcNow.AddSeconds(BgLeaseSeconds);
                }

                int pageIndex = args.PageIndex;
                // 요청한 쪽이 나올 때까지 정해진 시간만큼 이어 계산한다(최소 한 번).
                var deadline = DateTime.UtcNow.AddMilliseconds(args.WaitMs > 0 ? args.WaitMs : DefaultWaitMs);
                bool first = true;
                // For example, requesting page 4 with 2 pages done asks for at most 3 more pages
                // within the time left. The first pass runs even when the deadline has already
                // passed, with a budget of at least 1 ms. A step error has already closed the
                // document and returns its LAYOUT_FAIL.
                while (_stepping && _pagesDone <= pageIndex)
                {
                    int waitMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (!first && waitMs <= 0) break;
                    first = false;
                    if (!StepLocked(maxPages: Math.Max(1, pageIndex + 1 - _pagesDone), Math.Max(1, waitMs), out result)) return false;
                }
                _lastAccess = DateTime.UtcNow;

                // There are three outcomes. A laid-out page is rendered; a negative index or a page
                // past the end of a finished layout is OUT_OF_RANGE; anything else is still being
                // computed and returns PENDING.
                if (pageIndex >= 0 && pageIndex < _pagesDone)
                {
                    int rc = RenderScaledPageToFile(_cachedDoc, pageIndex, args.OutputPath, isJpg, args.JpegQuality, args.Resolution, out var flags);
                    if (rc != 0) { result = ServerJobResult.Fail("RENDER_FAIL", "HWP 렌더링 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }
                    if (!File.Exists(args.OutputPath)) { result = ServerJobResult.Fail("RENDER_FAIL", "렌더링 후 출력 파일이 없습니다: " + args.OutputPath); return false; }
                    int pageFlags = PageFlagsLocked(pageIndex);
                    // 이어 계산 중이면 이 쪽을 보낸 것으로 표시한다.
                    if (_stepping)
                        BigHwpNative.BigHwp_MarkPageSent(_cachedDoc, pageIndex);
                    result = ServerJobResult.Success(_pagesDone, new[] { args.OutputPath });
                    // The seq value comes from a size-only ChangedPagesLocked call since 0, so no
                    // list of changed pages is built here.
                    result.Layout = LayoutStateLocked(pageFlags, ChangedPagesLocked(0, null));
                    result.RenderFlags = flags;
                }
                else if (!_stepping || pageIndex < 0)
                {
                    // Apart from a negative index, reached only after layout is finished, so
                    // _pagesDone is the real page count; for example, index 10 in a 10-page
                    // document fails here.
                    result = ServerJobResult.Fail("OUT_OF_RANGE", $"페이지 인덱스 범위 초과: {pageIndex} (총 {_pagesDone} 페이지)");
                    result.Layout = LayoutStateLocked(0, ChangedPagesLocked(0, null));
                }
                else
                {
                    // 남은 쪽은 아직 계산 중이다
                    result = ServerJobResult.Fail("PENDING", $"아직 계산 중: {_pagesDone}쪽까지 (요청 {pageIndex + 1}쪽)");
                    // PENDING reports page flags 0 and seq 0. The done count in the state string
                    // tells the client how far the layout has come.
                    result.Layout = LayoutStateLocked(0, 0);
                }
                result.CountsTowardRetire = opened;   // 새로 연 때만 처리량에 센다
                // Returns whatever result.Ok says, so the failure results built above come back
                // with their layout state string still attached.
                return result.Ok;
            }
            catch (Exception ex)
            {
                // An exception drops the held document, so the next request loads the file again.
                CloseCacheLocked();
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 변환 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    // 레이아웃 상태만 묻기 — 새 문서를 열지도, 계산을 이어 가지도 않는다.
    private bool ConvertLayoutStatus(WorkerJobArgs args, out ServerJobResult result)
    {
        // Never loads or steps. It only reports on a held document that matches this file and its
        // stamp, and none of its results count toward retirement.
        lock (_cacheLock)
        {
            try
            {
                if (_cachedDoc == IntPtr.Zero || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    result = ServerJobResult.Fail("NOT_HELD", "이 문서를 들고 있지 않습니다");
                    result.CountsTowardRetire = false;
                    return false;
                }
                // Polling refreshes the idle clock, so a client that keeps asking keeps the
                // document held past IdleSeconds.
                _lastAccess = DateTime.UtcNow;
                // 묻는 동안은 쉬는 계산의 시간창을 늘린다
                if (_bgWanted && _stepping)
                    _bgLeaseUntil = _lastAccess.AddSeconds(BgLeaseSeconds);

                var changed = new List<(int Page, int Flags)>();
                // The returned value fills the seq field. args.SinceSeq lets the client ask only
                // for changes after the seq it last saw; the tail of the output looks like "
                // changed=3:0,4:2".
                int finished = ChangedPagesLocked(args.SinceSeq, changed);
                var changedSb = new System.Text.StringBuilder(LayoutStateLocked(0, finished));
                if (changed.Count > 0)
                {
                    changedSb.Append(" changed=");
                    for (int i = 0; i < changed.Count; i++)
                    {
                        if (i > 0) changedSb.Append(',');
                        changedSb.Append(changed[i].Page).Append(':').Append(changed[i].Flags);
                    }
                }
                // The page count reported is _pagesDone, which during stepping is the number of
                // pages laid out so far.
                result = ServerJobResult.Success(_pagesDone, Array.Empty<string>());
                result.Layout = changedSb.ToString();
                result.CountsTowardRetire = false;
                return true;
            }
            catch (Exception ex)
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 상태 묻기 예외: " + ex.GetType().Name + ": " + ex.Message);
                result.CountsTowardRetire = false;
                return false;
            }
        }
    }

    // 쉬는 계산 — "이어서 계산해"를 보내 온 문서를 조금 이어 간다.
    // 시간창이 유효할 때만, 쉬는 동안만(명령 처리 중에는 부르지 않음).
    public bool BackgroundStep()
    {
        // Returns true only when a slice ran without error. False means there was nothing to do,
        // the lease had expired, or the document was closed after a failure. Stepping here does
        // not refresh _lastAccess.
        lock (_cacheLock)
        {
            if (_cachedDoc == IntPtr.Zero || !_stepping || !_bgWanted) return false;
            if (DateTime.UtcNow >= _bgLeaseUntil) return false;
            try
            {
                // Uses the same zero page cap as FinishLayoutLocked but bounded by BgStepBudgetMs,
                // so one call does at most one 100 ms slice.
                if (!StepLocked(maxPages: 0, BgStepBudgetMs, out _)) return false;
                if (!_stepping) ServerLoop.EmitStderr($"bighwp: 이어 계산 끝 — {_pagesDone}쪽 ({_cachedPath})");
                return true;
            }
            catch (Exception ex)
            {
                ServerLoop.EmitStderr("bighwp: 쉬는 동안 이어 계산 예외 — 문서를 닫는다: " + ex.GetType().Name + ": " + ex.Message);
                CloseCacheLocked();
                return false;
            }
        }
    }

    // ── 실제 픽셀 → 출력 px 축약 합성 렌더 ────────────────────────

    private static int RenderScaledPageToFile(IntPtr doc, int pageIndex, string outputPath, bool isJpg, int jpegQuality, int resolution, out int renderFlags)
    {
        // Makes three engine calls: two size queries with no buffer, then the real render. For
        // example, a page of 850×1100 px at scale 1 with resolution 0 gives scale 1024/1100 ≈
        // 0.931, so the long side comes out near 1024 px. Each pixel takes 4 bytes.
        renderFlags = 0;
        // 1. 배율 1 에서의 페이지 픽셀 크기 추출
        int rc = BigHwpNative.BigHwp_RenderPageToBuffer(doc, pageIndex, IntPtr.Zero, 0, out var w, out var h, 1.0f);
        // A size query with no buffer may return BufferTooSmall; both that and 0 mean w and h were
        // filled in.
        if (rc != (int)HwpError.BufferTooSmall && rc != 0) return rc;

        int maxNative = Math.Max(w, h);
        // Clamped to 1 so that a zero-size page does not cause a division by zero.
        if (maxNative < 1) maxNative = 1;

        // 1.5. 긴 변을 resolution(기본 1024) 픽셀로 맞출 배율(Scale-in-Render)
        float scale = (float)(resolution > 0 ? resolution : ConverterConstants.DefaultResolution) / maxNative;
        if (scale <= 0f) scale = 1f;

        // 2. 배율을 적용한 픽셀 크기만 계산 추출
        rc = BigHwpNative.BigHwp_RenderPageToBuffer(doc, pageIndex, IntPtr.Zero, 0, out w, out h, scale);
        if (rc != (int)HwpError.BufferTooSmall && rc != 0) return rc;
        if (w < 1 || h < 1) return (int)HwpError.InvalidParam;

        long requiredSize = (long)w * 4 * h;
        // For example, 25000×25000 px needs 2.5 billion bytes, which is over int.MaxValue, so
        // TooLarge is returned before allocating.
        if (requiredSize > int.MaxValue) return (int)HwpError.TooLarge;

        // 3. 고정한 관리 버퍼에 비트맵으로 렌더
        var pixelBuffer = new byte[requiredSize];
        // Pinned because the engine writes through the raw pointer and the Bitmap below reads the
        // same memory.
        var handle = GCHandle.Alloc(pixelBuffer, GCHandleType.Pinned);
        try
        {
            IntPtr bufPtr = handle.AddrOfPinnedObject();

            rc = BigHwpNative.BigHwp_RenderPageToBuffer(doc, pageIndex, bufPtr, (int)requiredSize, out w, out h, scale);
            if (rc != 0) return rc;
            renderFlags = BigHwpNative.LastRenderFlags(doc);   // 이 렌더가 그림을 제대로 그렸나
            if (renderFlags != 0)
                ServerLoop.EmitStderr($"bighwp: 그림을 제대로 못 그린 쪽 — {pageIndex}쪽 표시 0x{renderFlags:X} (보관하지 않게 알린다)");

            // 4. GDI+ 무손실 픽셀 비트맵 조립 (Format32bppArgb)
            using var bitmap = new Bitmap(w, h, w * 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb, bufPtr);

            // Saving happens while the buffer is still pinned. The bitmap, declared with using
            // var, is disposed at the end of the try block, before the finally block unpins the
            // buffer.
            if (isJpg)
            {
                SaveJpegWithQuality(bitmap, outputPath, jpegQuality);
            }
            else
            {
                bitmap.Save(outputPath, ImageFormat.Png);
            }
            return 0;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Looks up the JPEG encoder by MIME type so the quality can be passed. If none is found, the
    /// image is saved with default JPEG settings and the quality is ignored.
    /// </summary>
    private static void SaveJpegWithQuality(Bitmap bitmap, string outputPath, int quality)
    {
        ImageCodecInfo? jpegCodec = null;
        foreach (var codec in ImageCodecInfo.GetImageEncoders())
        {
            if (codec.MimeType == "image/jpeg")
            {
                jpegCodec = codec;
                break;
            }
        }

        if (jpegCodec != null)
        {
            var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(outputPath, jpegCodec, encoderParams);
        }
        else
        {
            bitmap.Save(outputPath, ImageFormat.Jpeg);
        }
    }

    private bool ConvertSearch(WorkerJobArgs args, out ServerJobResult result)
    {
        // An empty or null query fails before the lock is taken and before any document is loaded.
        if (string.IsNullOrEmpty(args.SearchText))
        {
            result = ServerJobResult.Fail("INVALID_ARG", "검색 질의(--text)가 비어 있습니다");
            return false;
        }

        lock (_cacheLock)
        {
            try
            {
                // 검색은 끝까지 계산된 문서에서 한다.
                if (!HoldFullLayoutLocked(args, finishIfStepping: true, out var hold)) { result = hold; return false; }

                IntPtr resPtr = IntPtr.Zero;
                int count = 0;
                int rc = BigHwpNative.BigHwp_Search(_cachedDoc, args.SearchText, 0, out resPtr, out count);

                var sb = new StringBuilder();
                int totalFound = 0;

                // Results are read as an array of SearchResult structs at resPtr. The engine owns
                // that memory, and it is freed in the finally block even if reading throws.
                if (rc == 0 && resPtr != IntPtr.Zero && count > 0)
                {
                    try
                    {
                        int structSize = Marshal.SizeOf<BigHwpNative.SearchResult>();
                        int limit = Math.Min(count, MaxSearchResults);
                        // 좌표는 나온 쪽의 페이지 크기에 대한 비율로 낸다.
                        var sizes = new Dictionary<int, (float W, float H)>();
                        for (int i = 0; i < limit; i++)
                        {
                            var res = Marshal.PtrToStructure<BigHwpNative.SearchResult>(resPtr + i * structSize);
                            // Hits with no known page, or on a page whose size cannot be read, are
                            // skipped and not counted, so totalFound can be lower than count.
                            if (res.pageIndex < 0) continue;   // -1: 쪽을 모르는 결과
                            if (!sizes.TryGetValue(res.pageIndex, out var sz))
                            {
                                if (BigHwpNative.BigHwp_GetPageSize(_cachedDoc, res.pageIndex, out var pw, out var ph) != 0
                                    || pw <= 0f || ph <= 0f) continue;
                                sz = (pw, ph);
                                sizes[res.pageIndex] = sz;
                            }
                            // For example, x 120, y 300, width 60, height 18 on a 600×900 page
                            // gives "p 0.200000 0.333333 0.100000 0.020000". The invariant culture
                            // keeps the decimal point a dot.
                            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{res.pageIndex} {res.x / sz.W:F6} {res.y / sz.H:F6} {res.width / sz.W:F6} {res.height / sz.H:F6}"));
                            totalFound++;
                        }
                    }
                    finally
                    {
                        BigHwpNative.BigHwp_FreeSearchResults(resPtr);
                    }
                }
                else if (rc != 0 && rc != (int)HwpError.NotFound)
                {
                    result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 검색 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")");
                    return false;
                }

                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(args.OutputPath, sb.ToString(), new UTF8Encoding(false));

                _lastAccess = DateTime.UtcNow;
                result = ServerJobResult.Success(totalFound, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                // An exception drops the held document, so the next job loads the file again.
                CloseCacheLocked();
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 검색 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    // 목차 추출 — 한 줄에 "깊이(1부터)\t쪽\t제목" 으로 UTF-8 파일에 쓴다. 빈 제목은 건너뛴다.
    private bool ConvertToc(WorkerJobArgs args, out ServerJobResult result)
    {
        // The engine returns a JSON array as a UTF-8 string it owns, which is freed in the finally
        // block. A null pointer gives an empty file and a count of 0.
        lock (_cacheLock)
        {
            try
            {
                if (!HoldFullLayoutLocked(args, finishIfStepping: true, out var hold)) { result = hold; return false; }

                IntPtr tocPtr = BigHwpNative.BigHwp_GetTableOfContents(_cachedDoc);
                var sb = new StringBuilder();
                int entryCount = 0;

                if (tocPtr != IntPtr.Zero)
                {
                    try
                    {
                        // A null string is read as an empty array. A value of the wrong JSON type
                        // throws, and the catch block then closes the held document.
                        using var json = JsonDocument.Parse(Marshal.PtrToStringUTF8(tocPtr) ?? "[]");
                        foreach (var item in json.RootElement.EnumerateArray())
                        {
                            if (entryCount >= MaxTocEntries) break;
                            // A missing level defaults to 1 and a missing pageIndex to -1, and
                            // levels below 1 are raised to 1. For example, level 2, page 5 and
                            // title "Intro\n" writes "2\t5\tIntro". Tabs and line breaks become
                            // spaces, so each entry stays on one line.
                            int level = item.TryGetProperty("level", out var levelEl) ? levelEl.GetInt32() : 1;
                            int page = item.TryGetProperty("pageIndex", out var pageEl) ? pageEl.GetInt32() : -1;
                            string title = item.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "" : "";
                            title = title.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
                            if (title.Length == 0) continue;
                            if (level < 1) level = 1;
                            sb.Append(level).Append('\t').Append(page).Append('\t').Append(title).Append('\n');
                            entryCount++;
                        }
                    }
                    finally
                    {
                        BigHwpNative.BigHwp_FreeString(tocPtr);
                    }
                }

                File.WriteAllText(args.OutputPath, sb.ToString(), new UTF8Encoding(false));

                _lastAccess = DateTime.UtcNow;
                result = ServerJobResult.Success(entryCount, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                CloseCacheLocked();
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 목차 추출 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    // 선택 영역 — 두 점(쪽 크기 비율 좌표)을 글자 자리로 맞춰, 그 사이의 사각형과 글을 낸다.
    // 출력: "RECTS n" 줄, 사각형 n줄, "TEXT" 줄, 그리고 글.
    private bool ConvertSelText(WorkerJobArgs args, out ServerJobResult result)
    {
        lock (_cacheLock)
        {
            try
            {
                // Reuses a held document without finishing its stepping; the layout is finished
                // below only when the chosen pages are not final yet.
                if (!HoldFullLayoutLocked(args, finishIfStepping: false, out var hold)) { result = hold; return false; }

                int fromPage = args.PageIndex;
                // A negative ToPageIndex means the selection starts and ends on one page.
                int toPage = args.ToPageIndex < 0 ? fromPage : args.ToPageIndex;
                // 이어 계산 중이라도 고른 쪽들이 이미 마무리됐으면 끝까지 계산하지 않는다
                if (_stepping && !PagesFinalLocked(Math.Min(fromPage, toPage), Math.Max(fromPage, toPage)) && !FinishLayoutLocked(out var fin))
                {
                    result = fin;
                    return false;
                }

                int pageCount = BigHwpNative.BigHwp_GetPageCount(_cachedDoc);
                var rects = new StringBuilder();
                int rectCount = 0;
                string text = string.Empty;

                // If either page is out of range or its size cannot be read, nothing is selected.
                // The file still gets "RECTS 0", "TEXT" and empty text, and the job succeeds.
                if (fromPage >= 0 && fromPage < pageCount && toPage >= 0 && toPage < pageCount
                    && BigHwpNative.BigHwp_GetPageSize(_cachedDoc, fromPage, out var fromW, out var fromH) == 0 && fromW > 0f && fromH > 0f
                    && BigHwpNative.BigHwp_GetPageSize(_cachedDoc, toPage, out var toW, out var toH) == 0 && toW > 0f && toH > 0f)
                {
                    // Fractions become page units; for example, FromX 0.25 on a 600-unit-wide page
                    // gives x 150.
                    float fromX = args.FromX * fromW;
                    float fromY = args.FromY * fromH;
                    float toX = args.ToX * toW;
                    float toY = args.ToY * toH;
                    int hitFrom = HitTestSnap(_cachedDoc, fromPage, fromX, fromY, fromW, fromH, out var secA, out var paraA, out var chA);
                    int hitTo = HitTestSnap(_cachedDoc, toPage, toX, toY, toW, toH, out var secB, out var paraB, out var chB);
                    // If either hit test fails even after snapping, the text and rectangles stay
                    // empty.
                    if (hitFrom == 0 && hitTo == 0)
                    {
                        // 거꾸로 고른 경우 앞뒤를 바꾼다
                        if (CompareAnchor(secA, paraA, chA, secB, paraB, chB) > 0)
                        {
                            (secA, secB) = (secB, secA);
                            (paraA, paraB) = (paraB, paraA);
                            (chA, chB) = (chB, chA);
                        }

                        // After the swap, A is never after B in section, paragraph and character
                        // order, so a selection dragged upward gives the same range as one dragged
                        // downward.
                        IntPtr textPtr = BigHwpNative.BigHwp_ExtractTextMulti(_cachedDoc, secA, paraA, chA, secB, paraB, chB);
                        if (textPtr != IntPtr.Zero)
                        {
                            try
                            {
                                text = Marshal.PtrToStringUTF8(textPtr) ?? string.Empty;
                            }
                            finally
                            {
                                BigHwpNative.BigHwp_FreeString(textPtr);
                            }
                        }

                        // Each rectangle is scaled by its own page's size. The two endpoint pages
                        // are cached in advance, and pages in between are looked up once and
                        // cached. The same cap as for search results applies.
                        if (BigHwpNative.BigHwp_GetSelectionRectsMulti(_cachedDoc, secA, paraA, chA, secB, paraB, chB, out var rectPtr, out var count) == 0
                            && rectPtr != IntPtr.Zero && count > 0)
                        {
                            try
                            {
                                int structSize = Marshal.SizeOf<BigHwpNative.SelectionRect>();
                                int limit = Math.Min(count, MaxSearchResults);
                                var sizes = new Dictionary<int, (float W, float H)>();
                                sizes[fromPage] = (fromW, fromH);
                                sizes[toPage] = (toW, toH);
                                for (int i = 0; i < limit; i++)
                                {
                                    var rect = Marshal.PtrToStructure<BigHwpNative.SelectionRect>(rectPtr + i * structSize);
                                    if (rect.pageIndex < 0) continue;
                                    if (!sizes.TryGetValue(rect.pageIndex, out var sz))
                                    {
                                        if (BigHwpNative.BigHwp_GetPageSize(_cachedDoc, rect.pageIndex, out var pw, out var ph) != 0
                                            || pw <= 0f || ph <= 0f) continue;
                                        sz = (pw, ph);
                                        sizes[rect.pageIndex] = sz;
                                    }
                                    rects.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{rect.pageIndex} {rect.x / sz.W:F6} {rect.y / sz.H:F6} {rect.width / sz.W:F6} {rect.height / sz.H:F6}"));
                                    rectCount++;
                                }
                            }
                            finally
                            {
                                BigHwpNative.BigHwp_FreeSelectionRects(rectPtr);
                            }
                        }
                    }
                }

                // The header count matches the number of rectangle lines that follow; the text
                // comes last and may span several lines.
                var sb = new StringBuilder();
                sb.Append("RECTS ").Append(rectCount).Append('\n');
                sb.Append(rects.ToString());
                sb.Append("TEXT\n");
                sb.Append(text);
                File.WriteAllText(args.OutputPath, sb.ToString(), new UTF8Encoding(false));

                _lastAccess = DateTime.UtcNow;
                result = ServerJobResult.Success(rectCount, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                CloseCacheLocked();
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 선택 추출 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    // 텍스트 추출 — 붙잡지 않고 임시로 열어 엔진의 내보내기로 쓴다.
    private bool ConvertToText(WorkerJobArgs args, out ServerJobResult result)
    {
        // Takes the cache lock even though it never touches the held document, so its engine use
        // does not overlap other jobs. No layout is calculated before the export, and the reported
        // count is 0.
        lock (_cacheLock)
        {
            IntPtr tempDoc = IntPtr.Zero;
            try
            {
                int rc = BigHwpNative.BigHwp_LoadDocument(args.InputPath, out tempDoc);
                if (rc == BigHwpNative.ERROR_ENCRYPTED) { result = ServerJobResult.Fail("ENCRYPTED", "암호화/DRM 문서입니다: " + Path.GetFileName(args.InputPath)); return false; }
                if (rc != 0)  { result = ServerJobResult.Fail("LOAD_FAIL", $"HWP 로드 실패 ({BigHwpNative.ErrorCodeToString(rc)}): {Path.GetFileName(args.InputPath)} [{FileSignature.GetReasonTag(args.InputPath)}]"); return false; }

                rc = BigHwpNative.BigHwp_Export_ToText(tempDoc, args.OutputPath, null);
                if (rc != 0) { result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 텍스트 추출 실패 (" + BigHwpNative.ErrorCodeToString(rc) + ")"); return false; }

                result = ServerJobResult.Success(0, new[] { args.OutputPath });
                return true;
            }
            catch (Exception ex)
            {
                result = ServerJobResult.Fail("INTERNAL_ERROR", "HWP 텍스트 추출 예외: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            finally
            {
                if (tempDoc != IntPtr.Zero)
                {
                    BigHwpNative.BigHwp_CloseDocument(tempDoc);
                }
            }
        }
    }

    // 글자 자리 찾기 — 빈 곳을 찍었으면 쪽을 20×30 칸으로 훑어 가장 가까운 글자 자리로 붙인다.
    private static int HitTestSnap(IntPtr doc, int pageIdx, float x, float y, float pw, float ph, out int sec, out int para, out int ch)
    {
        // Returns at once on a direct hit. Otherwise it probes the cell centres of a 20-column by
        // 30-row grid and keeps the hit nearest the click by squared distance. For example, a
        // 600×900 page gives 30-unit steps with probes at 15, 45 and so on, up to 600 hit tests.
        // If no probe hits, the first call's error and out values are returned.
        int rc = BigHwpNative.BigHwp_HitTest(doc, pageIdx, x, y, out sec, out para, out ch);
        if (rc == 0) return rc;

        float stepX = pw / 20f;
        // The floor of 1 keeps the loops moving forward even on a page narrower than 20 units.
        if (stepX < 1f) stepX = 1f;
        float stepY = ph / 30f;
        if (stepY < 1f) stepY = 1f;

        float bestDist = float.MaxValue;
        int bestSec = 0, bestPara = 0, bestCh = 0;
        bool found = false;
        for (float gy = stepY * 0.5f; gy < ph; gy += stepY)
        {
            for (float gx = stepX * 0.5f; gx < pw; gx += stepX)
            {
                if (BigHwpNative.BigHwp_HitTest(doc, pageIdx, gx, gy, out var s, out var p, out var c) != 0) continue;
                float dx = gx - x;
                float dy = gy - y;
                float dist = dx * dx + dy * dy;
                // Strict less-than keeps the first probe found on a tie, scanning rows from top to
                // bottom.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestSec = s;
                    bestPara = p;
                    bestCh = c;
                    found = true;
                }
            }
        }

        if (found)
        {
            sec = bestSec;
            para = bestPara;
            ch = bestCh;
            return 0;
        }
        return rc;
    }

    // 글자 자리 비교 — 구역, 문단, 글자 순.
    private static int CompareAnchor(int sa, int pa, int ca, int sb, int pb, int cb)
    {
        // For example, (0,3,10) against (0,2,50) returns 1 at the paragraph step, and
        // ConvertSelText then swaps them.
        if (sa != sb) return sa < sb ? -1 : 1;
        if (pa != pb) return pa < pb ? -1 : 1;
        if (ca != cb) return ca < cb ? -1 : 1;
        return 0;
    }

    /// <summary>
    /// Wraps CloseCacheLocked in the lock; the lock is re-entrant, so a thread that already holds
    /// it can call this too.
    /// </summary>
    private void CloseCache()
    {
        lock (_cacheLock)
        {
            CloseCacheLocked();
        }
    }

    private void CloseCacheLocked()
    {
        // Does nothing when no document is held, so callers can close without checking first.
        if (_cachedDoc == IntPtr.Zero) return;
        string? closedPath = _cachedPath;
        // Exceptions during close are swallowed so that the fields below are always reset.
        try { BigHwpNative.BigHwp_CloseDocument(_cachedDoc); } catch { /* ignore */ }
        _cachedDoc = IntPtr.Zero;
        _cachedPath = null;
        // Clears the stepping and lease state so the next document starts fresh. _cachedStamp and
        // _lastAccess are left as they are; they are only read after _cachedDoc is set again.
        _stepping = false;
        _pagesDone = 0;
        _bgWanted = false;
        _bgLeaseUntil = default;
        // The closed path is reported through ServerLoop only after every field has been reset.
        if (closedPath != null)
            ServerLoop.EmitCacheClosed(closedPath);
    }

    /// <summary>
    /// Claims _initState before calling init. A nonzero init code or an exception returns the error
    /// text and resets the flag, so the next job tries again. After success the GUI mode is set,
    /// and the version string, or an empty one when unavailable, is logged.
    /// </summary>
    private static bool EnsureInitialized(out string errMsg)
    {
        errMsg = string.Empty;
        if (Interlocked.CompareExchange(ref _initState, 1, 0) != 0) return true;
        try
        {
            int rc = BigHwpNative.BigHwp_Init();
            if (rc != 0)
            {
                errMsg = BigHwpNative.ErrorCodeToString(rc);
                Interlocked.Exchange(ref _initState, 0);
                return false;
            }
            BigHwpNative.BigHwp_SetGuiMode(0);
            IntPtr versionPtr = BigHwpNative.BigHwp_GetVersion();
            string version = versionPtr == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(versionPtr) ?? "";
            ServerLoop.EmitStderr("bighwp: 초기화 완료 (버전: " + version + ")");
            return true;
        }
        catch (Exception ex)
        {
            errMsg = ex.GetType().Name + ": " + ex.Message;
            Interlocked.Exchange(ref _initState, 0);
            return false;
        }
    }
}
