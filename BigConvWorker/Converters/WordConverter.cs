/*
 * Converts a word-processor document either as a whole (to a PDF, a JPEG of the first page, or
 * the plain text) or one page at a time to PNG or JPEG, in the manner of PresentationConverter.
 * PageSeq keeps the last loaded document in fields guarded by _cacheLock, reuses it while
 * HeldFile.Same accepts the path and stamp, and drops it on any exception or after 60 idle
 * seconds. Each conversion creates a WPF dispatcher for the current thread and disposes it after.
 */
using GemBox.Document;
using System;
using System.IO;
using System.Text;

namespace BigConvWorker.Converters;

/// <summary>
/// The cache fields below are read and written only while _cacheLock is held. ConvertSingle never
/// touches them, so whole-document jobs always load their own copy.
/// </summary>
internal sealed class WordConverter : IConverter
{
    /// <summary>
    /// Null when nothing is cached. CloseCacheLocked clears it together with _cachedPath but leaves
    /// _cachedStamp and _lastAccess as they were, so those two only matter while a document is
    /// held.
    /// </summary>
    private DocumentModel? _cachedDocument;
    private string? _cachedPath;
    /// <summary>
    /// Holds the value HeldFile.Opened returned when the document was loaded. Each PageSeq call
    /// passes it, with the path, to HeldFile.Same.
    /// </summary>
    private FileStamp _cachedStamp;
    /// <summary>
    /// UTC time of the last successful page render. Early failure returns leave it unchanged, and
    /// CheckIdleTimeout measures idleness from it.
    /// </summary>
    private DateTime _lastAccess;

    /// <summary>
    /// 60초 유휴(마지막 PageSeq 처리 후 경과) 시 캐시 해제 대상 임계.
    /// </summary>
    private const double IdleSeconds = 60;

    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        // Checked before dispatch, so neither path creates a dispatcher for a missing input.
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND",
                "입력 파일이 존재하지 않습니다: " + args.InputPath);
            return false;
        }
        return args.Fmt == WorkerFmt.PageSeq
            ? ConvertPageSeq(args, out result)
            : ConvertSingle(args, out result);
    }

    // ---------- Single: 전체 문서 전환 → 단일 .pdf / .jpg / .txt ----------
    private bool ConvertSingle(WorkerJobArgs args, out ServerJobResult result)
    {
        // Disposed in finally on every exit path, including the INVALID_ARG return.
        var wpfDispatcherShutdowner = WpfHelper.CreateDispatcherForCurrentThread();
        try
        {
            // Started before Load, so load and pagination time count against the PDF timeout. For
            // example, with a 45-second limit, a 15-second load leaves 30 seconds for saving.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var document = Load(args.InputPath);
            var extension = Path.GetExtension(args.OutputPath).ToLowerInvariant();
            int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;
            int timeoutSec = ConverterConstants.ConversionTimeoutSeconds;
            // Pagination runs for every output, even .txt and an extension that is about to be
            // rejected. This page count is what a successful result reports.
            int pageCount = document.GetPaginator().Pages.Count;

            if (extension == ".pdf")
            {
                var pdfSaveOptions = new PdfSaveOptions();
                // A limit of zero or less attaches no handler, so the PDF save runs without a time
                // limit. JPEG and text outputs never have one.
                if (timeoutSec > 0)
                {
                    pdfSaveOptions.ProgressChanged += (_, e) =>
                    {
                        if (sw.Elapsed.TotalSeconds >= timeoutSec)
                        {
                            // The TimeoutException thrown after cancelling escapes Save and lands
                            // in the TIMEOUT catch rather than the general one.
                            e.CancelOperation();
                            throw new TimeoutException("PDF 변환 작업이 시간 제한을 초과했습니다.");
                        }
                    };
                }
                document.Save(args.OutputPath, pdfSaveOptions);
            }
            else if (extension is ".jpg" or ".jpeg")
            {
                // PageNumber 0 renders only the first page, scaled to the requested pixel width.
                document.Save(args.OutputPath, new ImageSaveOptions(ImageSaveFormat.Jpeg)
                {
                    Width = resolution,
                    PageNumber = 0,
                });
            }
            else if (extension == ".txt")
            {
                // Writes the document's whole content text as UTF-8, replacing any existing output
                // file.
                File.WriteAllText(args.OutputPath, document.Content.ToString(), Encoding.UTF8);
            }
            else
            {
                result = ServerJobResult.Fail("INVALID_ARG",
                    "Word 변환기 지원하지 않는 출력 형식: " + extension);
                return false;
            }

            result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
            return true;
        }
        catch (TimeoutException ex)
        {
            result = ServerJobResult.Fail("TIMEOUT", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, save failures included, is coded LOAD_FAIL unless it looks like
            // an encryption error. The detected file tag is appended in brackets.
            bool isEnc = FileSignature.IsEncryptionException(ex);
            var code = isEnc ? "ENCRYPTED" : "LOAD_FAIL";
            result = ServerJobResult.Fail(code,
                (isEnc ? "암호 보호 문서" : "Word 변환 실패") + ": " + ex.GetType().Name
                + ": " + ex.Message + " [" + FileSignature.GetReasonTag(args.InputPath) + "]");
            return false;
        }
        finally
        {
            wpfDispatcherShutdowner.Dispose();
        }
    }

    // ---------- PageSeq: 쪽 1장 단일 PNG/JPEG ----------

    private readonly object _cacheLock = new();

    private bool ConvertPageSeq(WorkerJobArgs args, out ServerJobResult result)
    {
        var extension = Path.GetExtension(args.OutputPath).ToLowerInvariant();
        // The extension is validated before a dispatcher is created or the lock is taken, so an
        // unsupported output leaves the cache untouched.
        if (extension != ".jpg" && extension != ".jpeg" && extension != ".png")
        {
            result = ServerJobResult.Fail("INVALID_ARG",
                "Word PageSeq 지원하지 않는 출력 형식: " + extension);
            return false;
        }
        var imageFormat = extension == ".png" ? ImageSaveFormat.Png : ImageSaveFormat.Jpeg;
        int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;
        var wpfDispatcherShutdowner = WpfHelper.CreateDispatcherForCurrentThread();
        try
        {
            // The lock is held across loading and rendering, so idle checks and other page
            // requests wait until this render ends.
            lock (_cacheLock)
            {
                if (_cachedDocument == null || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // Releasing the old document first means a load that throws leaves the cache
                    // empty instead of holding a document for another file.
                    CloseCacheLocked();
                    // The stamp is taken before Load and handed to HeldFile.Opened afterwards. The
                    // value that call returns is what later calls compare against.
                    var before = HeldFile.Before(args.InputPath);
                    _cachedDocument = Load(args.InputPath);
                    _cachedPath = args.InputPath;
                    _cachedStamp = HeldFile.Opened(args.InputPath, before);
                }
                // Pagination runs on every request, cache hits included.
                var pageCount = _cachedDocument.GetPaginator().Pages.Count;
                // With 5 pages, indices 0 to 4 render. An index of 5 or -1 returns OUT_OF_RANGE
                // and keeps the document cached.
                if (args.PageIndex < 0 || args.PageIndex >= pageCount)
                {
                    result = ServerJobResult.Fail("OUT_OF_RANGE",
                        $"쪽 인덱스 범위 초과: {args.PageIndex} (총 {pageCount} 쪽)");
                    return false;
                }
                _cachedDocument.Save(args.OutputPath, new ImageSaveOptions(imageFormat)
                {
                    Width = resolution,
                    PageNumber = args.PageIndex,
                });
                // Only a successful render refreshes the idle clock.
                _lastAccess = DateTime.UtcNow;
                result = ServerJobResult.Success(pageCount, new[] { args.OutputPath });
                return true;
            }
        }
        catch (Exception ex)
        {
            // Any exception, load failures and timeouts included, drops the cache, so the next
            // request reloads from disk. Failures are coded RENDER_FAIL unless they look like
            // encryption.
            CloseCache();
            bool isEnc = FileSignature.IsEncryptionException(ex);
            var code = isEnc ? "ENCRYPTED" : "RENDER_FAIL";
            result = ServerJobResult.Fail(code,
                (isEnc ? "암호 보호 문서" : "Word PageSeq 실패") + ": " + ex.GetType().Name
                + ": " + ex.Message + " [" + FileSignature.GetReasonTag(args.InputPath) + "]");
            return false;
        }
        finally
        {
            wpfDispatcherShutdowner.Dispose();
        }
    }

    /// <summary>
    /// Entry point for callers that do not already hold _cacheLock.
    /// </summary>
    private void CloseCache()
    {
        lock (_cacheLock)
        {
            CloseCacheLocked();
        }
    }

    /// <summary>
    /// The caller must hold _cacheLock. Does nothing when no document is cached. Otherwise it
    /// clears the document and path, then announces the closed path.
    /// </summary>
    private void CloseCacheLocked()
    {
        if (_cachedDocument != null)
        {
            var oldPath = _cachedPath;
            _cachedDocument = null;
            _cachedPath = null;
            if (oldPath != null) ServerLoop.EmitCacheClosed(oldPath);
        }
    }

    public void CheckIdleTimeout()
    {
        lock (_cacheLock)
        {
            // The comparison is strictly greater. A document last used at time t survives a check
            // at t+60s and is closed by the first check after that.
            if (_cachedDocument != null
                && (DateTime.UtcNow - _lastAccess).TotalSeconds > IdleSeconds)
            {
                ServerLoop.EmitStderr($"word: idle {IdleSeconds:F0}s 경과 — 캐시 close ({_cachedPath})");
                CloseCacheLocked();
            }
        }
    }

    /// <summary>
    /// 형식 판정이 Docx 면 확장자와 무관하게 DOCX 로 읽고, 아니면 확장자로 맞는 형식을 고른다.
    /// </summary>
    private static DocumentModel Load(string inputPath)
    {
        if (FileSignature.Detect(inputPath) == DetectedFormat.Docx)
            return DocumentModel.Load(inputPath, LoadOptions.DocxDefault);
        return DocumentModel.Load(inputPath);
    }
}
