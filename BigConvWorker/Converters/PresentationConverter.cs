/*
 * Converts a presentation either as a whole (to a PDF, a JPEG of the first slide, or the plain
 * text of all slides) or one slide at a time to PNG or JPEG. Convert checks that the input exists,
 * then sends PageSeq jobs to ConvertPageSeq and all others to ConvertSingle. PageSeq keeps the
 * last loaded presentation in fields shared across calls and guarded by _cacheLock. It reuses that
 * document while HeldFile.Same accepts the path and stamp, and any exception discards it.
 * CheckIdleTimeout drops the cached document after 60 idle seconds, and the next PageSeq reloads
 * it. Each conversion creates a WPF dispatcher for the current thread and disposes it in finally.
 */
using GemBox.Presentation;
using System;
using System.IO;
using System.Text;

namespace BigConvWorker.Converters;

internal sealed class PresentationConverter : IConverter
{
    /// <summary>
    /// Non-null only between a successful PageSeq load and the next CloseCacheLocked; all four
    /// cache fields are read and written under _cacheLock.
    /// </summary>
    private PresentationDocument? _cachedPresentation;
    private string? _cachedPath;
    /// <summary>
    /// Stamp taken when the file was loaded; HeldFile.Same compares against it to decide whether
    /// the cached document still matches the file.
    /// </summary>
    private FileStamp _cachedStamp;
    /// <summary>
    /// Set only after a slide is saved; CheckIdleTimeout measures idleness from this time.
    /// </summary>
    private DateTime _lastAccess;

    /// <summary>
    /// 60초 유휴(마지막 PageSeq 처리 후 경과) 시 캐시 해제 대상 임계.
    /// </summary>
    private const double IdleSeconds = 60;

    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        // A missing input returns FILE_NOT_FOUND before any dispatcher or load, so neither branch
        // below sees an absent file.
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND",
                "입력 파일이 존재하지 않습니다: " + args.InputPath);
            return false;
        }
        // Only PageSeq uses the cache; every other format loads the document afresh and lets it go
        // when the call ends.
        return args.Fmt == WorkerFmt.PageSeq
            ? ConvertPageSeq(args, out result)
            : ConvertSingle(args, out result);
    }

    // ---------- Single: 전체 문서 전환 → 단일 .pdf / .jpg / .txt ----------
    private bool ConvertSingle(WorkerJobArgs args, out ServerJobResult result)
    {
        // Created before loading and disposed in finally, so it covers the whole load and save on
        // this thread, including the error paths.
        var wpfDispatcherShutdowner = GemBox.Document.WpfHelper.CreateDispatcherForCurrentThread();
        try
        {
            // Started before the load, so the timeout budget includes load time as well as saving.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            GemBox.Presentation.PresentationDocument presentation;
            // When neither the content check nor the extension gives options, format handling is
            // left to the plain Load overload.
            var loadOptions = PickPresentationLoadOptions(args.InputPath);
            presentation = loadOptions != null
                ? PresentationDocument.Load(args.InputPath, loadOptions)
                : PresentationDocument.Load(args.InputPath);
            // The output format comes from the output path extension, compared case-insensitively,
            // so report.PDF counts as .pdf.
            var extension = Path.GetExtension(args.OutputPath).ToLowerInvariant();
            // A zero or negative Resolution falls back to an image width of 1024 pixels.
            int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;
            // A limit of 0 or less disables the timeout, because no ProgressChanged handler is
            // attached below.
            int timeoutSec = ConverterConstants.ConversionTimeoutSeconds;

            if (extension == ".pdf")
            {
                var pdfSaveOptions = new PdfSaveOptions();
                if (timeoutSec > 0)
                {
                    // The elapsed time is checked only when GemBox reports progress, so the limit
                    // takes effect at the first progress event after it passes.
                    pdfSaveOptions.ProgressChanged += (_, e) =>
                    {
                        if (sw.Elapsed.TotalSeconds >= timeoutSec)
                        {
                            e.CancelOperation();
                            throw new TimeoutException("PDF 변환 작업이 시간 제한을 초과했습니다.");
                        }
                    };
                }
                presentation.Save(args.OutputPath, pdfSaveOptions);
            }
            else if (extension is ".jpg" or ".jpeg")
            {
                // The empty-deck check guards only the JPEG branch; a PDF or text save of a deck
                // with no slides still succeeds and reports 0 pages.
                if (presentation.Slides.Count == 0)
                {
                    result = ServerJobResult.Fail("LOAD_FAIL", "빈 슬라이드입니다.");
                    return false;
                }
                // SlideNumber 0 renders only the first slide, scaled to the requested pixel width.
                var jpgFirstSaveOptions = new ImageSaveOptions(ImageSaveFormat.Jpeg)
                {
                    Width = resolution,
                    SlideNumber = 0
                };
                if (timeoutSec > 0)
                {
                    jpgFirstSaveOptions.ProgressChanged += (_, e) =>
                    {
                        if (sw.Elapsed.TotalSeconds >= timeoutSec)
                        {
                            e.CancelOperation();
                            throw new TimeoutException("이미지 변환 작업이 시간 제한을 초과했습니다.");
                        }
                    };
                }
                presentation.Save(args.OutputPath, jpgFirstSaveOptions);
            }
            else if (extension == ".txt")
            {
                var lines = new StringBuilder();
                foreach (var slide in presentation.Slides)
                {
                    string content = slide.TextContent.ToString();
                    // Blank or whitespace-only slides are skipped, so the output holds one block
                    // per slide that has text, with no empty separators.
                    if (!string.IsNullOrWhiteSpace(content)) lines.AppendLine(content);
                }
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(args.OutputPath, lines.ToString(), Encoding.UTF8);
            }
            else
            {
                result = ServerJobResult.Fail("INVALID_ARG",
                    "Presentation 변환기 지원하지 않는 출력 형식: " + extension);
                return false;
            }

            // The reported count is the deck's slide count for every output type, even the JPEG
            // that holds only the first slide.
            result = ServerJobResult.Success(presentation.Slides.Count, new[] { args.OutputPath });
            return true;
        }
        catch (TimeoutException ex)
        {
            result = ServerJobResult.Fail("TIMEOUT", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Every other load or save failure ends here. IsEncryptionException picks ENCRYPTED
            // over LOAD_FAIL, and the message carries the exception type and the file's reason
            // tag.
            bool isEnc = FileSignature.IsEncryptionException(ex);
            var code = isEnc ? "ENCRYPTED" : "LOAD_FAIL";
            result = ServerJobResult.Fail(code,
                (isEnc ? "암호 보호 문서" : "Presentation 변환 실패") + ": " + ex.GetType().Name
                + ": " + ex.Message + " [" + FileSignature.GetReasonTag(args.InputPath) + "]");
            return false;
        }
        finally
        {
            wpfDispatcherShutdowner.Dispose();
        }
    }

    // ---------- PageSeq: 슬라이드 1장 단일 PNG/JPEG ----------

    // lock: GemBox Presentation 스레드 안전.
    private readonly object _cacheLock = new();

    private bool ConvertPageSeq(WorkerJobArgs args, out ServerJobResult result)
    {
        var extension = Path.GetExtension(args.OutputPath).ToLowerInvariant();
        // PageSeq writes raster images only, so .pdf or .txt outputs are rejected before any load
        // or lock.
        if (extension != ".jpg" && extension != ".jpeg" && extension != ".png")
        {
            result = ServerJobResult.Fail("INVALID_ARG",
                "Presentation PageSeq 지원하지 않는 출력 형식: " + extension);
            return false;
        }
        var imageFormat = extension == ".png" ? ImageSaveFormat.Png : ImageSaveFormat.Jpeg;
        int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;
        var wpfDispatcherShutdowner = GemBox.Document.WpfHelper.CreateDispatcherForCurrentThread();
        try
        {
            // Held across load, range check and save, so CheckIdleTimeout or another PageSeq
            // cannot drop or replace the document in the middle of a render.
            lock (_cacheLock)
            {
                // 캐시: _cachedPresentation != null && HeldFile.Same(...) 일 때만 재사용.
                if (_cachedPresentation == null || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // Clears the previous document first, so a failure in the load below leaves
                    // the cache empty rather than pointing at the old file.
                    CloseCacheLocked();
                    // 이 스탬프는 GemBox 의 path 오픈보다 '앞서' 읽어야 의미가 있음.
                    var before = HeldFile.Before(args.InputPath);
                    var loadOptions = PickPresentationLoadOptions(args.InputPath);
                    _cachedPresentation = loadOptions != null
                        ? PresentationDocument.Load(args.InputPath, loadOptions)
                        : PresentationDocument.Load(args.InputPath);
                    _cachedPath = args.InputPath;
                    // Records the stamp built from the pre-open snapshot and the opened file; the
                    // next call compares against it to decide on reuse.
                    _cachedStamp = HeldFile.Opened(args.InputPath, before);
                }
                // A deck that loaded but has no slides stays cached, because only exceptions
                // discard the cache.
                var slideCount = _cachedPresentation.Slides.Count;
                if (slideCount == 0)
                {
                    result = ServerJobResult.Fail("LOAD_FAIL", "빈 슬라이드입니다.");
                    return false;
                }
                // PageIndex is zero-based: a 10-slide deck accepts 0 to 9, and 10 returns
                // OUT_OF_RANGE while keeping the cached document.
                if (args.PageIndex < 0 || args.PageIndex >= slideCount)
                {
                    result = ServerJobResult.Fail("OUT_OF_RANGE",
                        $"슬라이드 인덱스 범위 초과: {args.PageIndex} (총 {slideCount} 슬라이드)");
                    return false;
                }
                var imageSaveOptions = new ImageSaveOptions(imageFormat)
                {
                    Width = resolution,
                    SlideNumber = args.PageIndex,
                };
                _cachedPresentation.Save(args.OutputPath, imageSaveOptions);
                // Updated only after a successful save, so the idle clock restarts with each
                // rendered slide.
                _lastAccess = DateTime.UtcNow;
                // Reports the deck's total slide count rather than 1, even though a single image
                // was written.
                result = ServerJobResult.Success(slideCount, new[] { args.OutputPath });
                return true;
            }
        }
        catch (Exception ex)
        {
            // 실패 시 캐시 폐기.
            CloseCache();
            // Unlike ConvertSingle, failures that are not about encryption are reported as
            // RENDER_FAIL here, even when the load itself failed.
            bool isEnc = FileSignature.IsEncryptionException(ex);
            var code = isEnc ? "ENCRYPTED" : "RENDER_FAIL";
            result = ServerJobResult.Fail(code,
                (isEnc ? "암호 보호 문서" : "Presentation PageSeq 실패") + ": " + ex.GetType().Name
                + ": " + ex.Message + " [" + FileSignature.GetReasonTag(args.InputPath) + "]");
            return false;
        }
        finally
        {
            wpfDispatcherShutdowner.Dispose();
        }
    }

    /// <summary>
    /// 캐시 폐기 (lock 획득 후).
    /// </summary>
    private void CloseCache()
    {
        // Called from the catch in ConvertPageSeq, which runs after that method's lock block has
        // already been left.
        lock (_cacheLock)
        {
            CloseCacheLocked();
        }
    }

    /// <summary>
    /// 캐시 폐기 (lock 이 없는 내부 버전, lock 은 호출부 책임).
    /// </summary>
    private void CloseCacheLocked()
    {
        // The null check makes repeated calls harmless, because only the call that actually clears
        // a document emits EmitCacheClosed.
        if (_cachedPresentation != null)
        {
            var oldPath = _cachedPath;
            // Clearing the reference is the whole release. _cachedStamp and _lastAccess keep their
            // old values but are not read while the document is null.
            _cachedPresentation = null;
            _cachedPath = null;
            // Notification comes after the fields are cleared and carries the path the cache held.
            if (oldPath != null) ServerLoop.EmitCacheClosed(oldPath);
        }
    }

    /// <summary>
    /// 마지막 PageSeq 처리 후 <see cref="IdleSeconds"/>초 경과 시 캐시 해제(재호출 시 lazy 재로드).
    /// </summary>
    public void CheckIdleTimeout()
    {
        lock (_cacheLock)
        {
            // The check is strictly greater than 60 seconds: after a render at t=0, a check at
            // t=60 s keeps the cache and one at t=61 s closes it.
            if (_cachedPresentation != null
                && (DateTime.UtcNow - _lastAccess).TotalSeconds > IdleSeconds)
            {
                ServerLoop.EmitStderr($"presentation: idle {IdleSeconds:F0}s 경과 — 캐시 close ({_cachedPath})");
                CloseCacheLocked();
            }
        }
    }

    /// <summary>
    /// 파일 형식 판정 또는 확장자로 LoadOptions 선택 (알 수 없으면 null).
    /// </summary>
    private static LoadOptions? PickPresentationLoadOptions(string inputPath)
    {
        // 형식 판정 결과가 Pptx 이면 확장자와 무관하게 PptxLoadOptions 사용.
        if (FileSignature.Detect(inputPath) == DetectedFormat.Pptx)
        {
            // The content check comes first, so a PPTX saved with a .ppt extension still loads
            // with PptxLoadOptions.
            return new PptxLoadOptions();
        }
        var ext = Path.GetExtension(inputPath).ToLowerInvariant();
        // Reached when detection does not report Pptx; the extension then decides, and an
        // unrecognised one gives null.
        return ext switch
        {
            ".pptx" or ".pptm" or ".potx" or ".potm" => new PptxLoadOptions(),
            ".ppt" or ".pot" => new PptLoadOptions(),
            _ => null,
        };
    }
}
