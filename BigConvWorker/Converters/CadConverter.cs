/*
 * Converts a CAD drawing into a PDF, JPEG or PNG picture or a UTF-8 text summary, through three
 * paths chosen in Convert. The first is a one-shot path that loads, renders and closes for each
 * job. The second is a page-sequence path that keeps one loaded image under a lock for repeated
 * requests on the same file. The third hands tile jobs and jobs with CAD options to CadSend. Both
 * render paths pick a layout by rendering each candidate small and counting colored pixels, then
 * render a probe to measure how far the ink spreads and how far it stands from the background.
 * Thin drawings get their model extents recomputed and faint ones are redrawn in one color; loads
 * share one static lock, and StageClock times every stage for the log lines.
 */
using System;
using Aspose.CAD;
using Aspose.CAD.FileFormats.Cad;
using Aspose.CAD.FileFormats.Cad.CadObjects;
using Aspose.CAD.ImageOptions;
using BigConvWorker;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace BigConvWorker.Converters;

/// <summary>
/// CAD → PDF/JPG/PNG/TXT 변환(Aspose.CAD).
///
/// - TXT 출력 → 레이어 목록과 CadText / CadMText 엔티티의 텍스트 추출
/// - 모델 + paper_space 의 "지배적 layout" 자동 선택 (색상 픽셀 스코어)
/// </summary>
internal sealed class CadConverter : IConverter
{
    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND", "입력 파일이 존재하지 않습니다: " + args.InputPath);
            return false;
        }

        // The PageSeq test runs before the CadSend test, so a PageSeq job that also carries CAD
        // options still takes the cached path.
        if (args.Fmt == WorkerFmt.PageSeq)
        {
            return ConvertPageSeq(args, out result);
        }

        // 타일 출력이나 CAD 전용 옵션이 있는 잡은 CadSend 가 처리한다.
        if (args.Fmt == WorkerFmt.Tiles || args.Cad.Any)
        {
            return CadSend.Convert(args, out result);
        }

        return ConvertSingle(args, out result);
    }

    /// <summary>단발(PDF/JPG/TXT) 경로 — 매 건 로드해 변환하고 닫는다. 시간 제한은 Aspose Timeout 으로 건다.</summary>
    private bool ConvertSingle(WorkerJobArgs args, out ServerJobResult result)
    {
        // The clock starts in the load stage; each Mark closes the running stage, so the timeout
        // and failure logs can name the stage that was still open.
        var clock = new StageClock("로드");
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // 로드는 캐시에 넣지 않고 건이 끝나면 이미지와 원본 스트림을 닫는다.
            var image = LoadShared(args.InputPath, out var source);
            using var sourceHandle = source;
            using var imageHandle = image;
            var loadMs = sw.Elapsed.TotalMilliseconds;
            // The stage after loading is labeled metadata for a .txt output and layout otherwise,
            // matching what the switch below does next.
            clock.Mark(string.Equals(Path.GetExtension(args.OutputPath), ".txt", StringComparison.OrdinalIgnoreCase) ? "메타데이터" : "레이아웃");

            // The budget is the job's TimeoutSec if positive, else the shared constant. Load time
            // is subtracted and the rest floored at 1000 ms: a 30 s budget with a 12 s load leaves
            // 18000 ms, and a 29.5 s load still leaves 1000 ms rather than 500.
            int budgetMs = args.TimeoutSec > 0 ? args.TimeoutSec * 1000 : ConverterConstants.ConversionTimeoutSeconds * 1000;
            int remainingMs = Math.Max(1000, (int)(budgetMs - loadMs));
            // A zero or negative resolution falls back to a 1024 px square page.
            int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;

            // Only .pdf, .jpg, .jpeg and .txt are handled on this path, compared lowercased; any
            // other extension, .png included, ends in INVALID_ARG.
            switch (Path.GetExtension(args.OutputPath).ToLowerInvariant())
            {
                case ".pdf":
                {
                    var layouts = ResolveLayouts(image, args.InputPath);
                    clock.Mark("그리기");
                    // PDF 는 판정용 작은 그림을 따로 찍고, 범위를 다시 잡으면 그리기가 한 번 더 돈다.
                    SaveFitIfCramped(image, layouts, args.OutputPath, args.BgColor, remainingMs, clock, timeoutMs =>
                    {
                        // The factory takes the timeout as an argument so SaveFitIfCramped can
                        // build fresh options with whatever time is left at each save; the white
                        // BackgroundColor is replaced right after by ApplyBackground.
                        var options = new PdfOptions
                        {
                            VectorRasterizationOptions = new CadRasterizationOptions
                            {
                                PageWidth = resolution,
                                PageHeight = resolution,
                                DrawType = CadDrawTypeMode.UseObjectColor,
                                BackgroundColor = Color.White,
                                Layouts = layouts
                            },
                            Timeout = timeoutMs
                        };
                        // ApplyBackground sets the job's background and, on a dark one, switches
                        // every line to white.
                        ApplyBackground((CadRasterizationOptions)options.VectorRasterizationOptions, args.BgColor);
                        return options;
                    }, outputIsImage: false, resolution);
                    break;
                }
                case ".jpg":
                case ".jpeg":
                {
                    var layouts = ResolveLayouts(image, args.InputPath);
                    clock.Mark("그리기");
                    SaveFitIfCramped(image, layouts, args.OutputPath, args.BgColor, remainingMs, clock, timeoutMs =>
                    {
                        // Unlike the PDF options, these enable AutomaticLayoutsScaling, and
                        // outputIsImage is true, so at 2048 px or less this very render doubles as
                        // the probe; no Quality is set here, unlike MakePageOptions.
                        var options = new JpegOptions
                        {
                            VectorRasterizationOptions = new CadRasterizationOptions
                            {
                                PageWidth = resolution,
                                PageHeight = resolution,
                                DrawType = CadDrawTypeMode.UseObjectColor,
                                BackgroundColor = Color.White,
                                AutomaticLayoutsScaling = true,
                                Layouts = layouts
                            },
                            Timeout = timeoutMs
                        };
                        ApplyBackground((CadRasterizationOptions)options.VectorRasterizationOptions, args.BgColor);
                        return options;
                    }, outputIsImage: true, resolution);
                    break;
                }
                // The text output skips layout selection and rendering, and no timeout applies to
                // the extraction.
                case ".txt":
                    ExtractCadMetadata(image, args.InputPath, args.OutputPath);
                    break;
                default:
                    result = ServerJobResult.Fail("INVALID_ARG", "CAD 변환기 지원하지 않는 출력 형식: " + Path.GetExtension(args.OutputPath).ToLowerInvariant());
                    return false;
            }

            // The final Mark closes the last stage so that Text includes it in the summary line.
            clock.Mark("끝");
            ServerLoop.EmitStderr($"cad: 단발 소요 {clock.Text} · 상한 {budgetMs / 1000}s");
            result = ServerJobResult.Success(1, new[] { args.OutputPath });
            return true;
        }
        catch (Exception ex) when (IsTimeout(ex))
        {
            // This filter is tried before the general catch, so a cancellation or timeout anywhere
            // in the exception chain, including the one FitModelExtents throws, is reported as
            // TIMEOUT; TextWithCurrent adds the unfinished stage to the log.
            ServerLoop.EmitStderr($"cad: 단발 시간 초과 — «{clock.Current}» 단계 · {clock.TextWithCurrent}");
            result = ServerJobResult.Fail("TIMEOUT", $"CAD 변환 시간 초과: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            // 예외 타입과 어느 단계에서 터졌는지를 남긴다.
            ServerLoop.EmitStderr($"cad: 단발 실패 — «{clock.Current}» 단계 · {clock.TextWithCurrent}");
            // Every exception that is not a timeout, whichever stage raised it, is reported with
            // the LOAD_FAIL code.
            result = ServerJobResult.Fail("LOAD_FAIL", $"CAD 변환 실패: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 예외 사슬(AggregateException 의 안쪽 포함)에 취소·타임아웃이 있으면 true.
    /// </summary>
    internal static bool IsTimeout(Exception ex)
    {
        // Walks the InnerException chain; at each AggregateException, Flatten unwraps nested
        // aggregates so a cancellation wrapped twice is still found, though the flattened items'
        // own InnerException chains are not walked.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is OperationCanceledException || e is TimeoutException) return true;
            if (e is AggregateException agg)
                foreach (var inner in agg.Flatten().InnerExceptions)
                    if (inner is OperationCanceledException || inner is TimeoutException) return true;
        }
        return false;
    }

    // PageSeq 모드: 같은 InputPath 의 로드 결과(Aspose.CAD.Image)를 캐시해 다음 요청에 재사용한다.

    /// <summary>CAD.Image 캐싱 (파일 단위 — 같은 InputPath 의 다음 Page 요청은 캐시 재사용)</summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// The image and the stream it was loaded from are opened and closed together; path and stamp
    /// identify which file version is loaded. Every field here is read and written only under
    /// _cacheLock.
    /// </summary>
    private Aspose.CAD.Image? _cachedImage;
    private FileStream? _cachedStream;
    private string? _cachedPath;
    /// <summary>
    /// Compared with the requested path through HeldFile.Same to decide whether the cached image
    /// can be reused.
    /// </summary>
    private FileStamp _cachedStamp;
    /// <summary>
    /// Set once the first request after a load has run the fit check; _cachedSingleColor keeps that
    /// check's faint verdict for later requests.
    /// </summary>
    private bool _cachedFitDone;
    private bool _cachedSingleColor;
    /// <summary>
    /// Updated only after a successful save, so a failing request does not keep the cache alive.
    /// </summary>
    private DateTime _lastAccess;
    /// <summary>
    /// Compared with the UtcNow difference in seconds, strictly greater: 60.5 s idle closes the
    /// cache, exactly 60 s does not.
    /// </summary>
    private const double IdleSeconds = 60.0;

    /// <summary>
    /// Aspose.CAD.Image.Load 직렬화. 로드만 이 락으로 묶고, Save 는 이 락 밖에서 수행된다.
    /// </summary>
    private static readonly object _cadLoadLock = new();
    /// <summary>
    /// The same array instance is returned from every fallback, so writing into it would change
    /// what later calls get.
    /// </summary>
    private static readonly string[] ModelOnly = new[] { "Model" };

    /// <summary>
    /// 원본을 읽기 전용 스트림(다른 프로세스의 읽기·쓰기·삭제 허용)으로 열어 로드한다.
    /// 스트림은 호출자가 이미지와 함께 닫는다. 로드가 실패하면 스트림을 바로 닫는다.
    /// </summary>
    internal static Aspose.CAD.Image LoadShared(string path, out FileStream stream)
    {
        // FileShare.ReadWrite | FileShare.Delete lets other processes write, rename or delete the
        // file while it is open; the stream is handed out and stays open as long as the image.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            Aspose.CAD.Image image;
            // Only Load is serialized, across all instances because the lock is static; saves run
            // concurrently outside it.
            lock (_cadLoadLock)
            {
                image = Aspose.CAD.Image.Load(fs);
            }
            stream = fs;
            return image;
        }
        catch
        {
            // On a failed load the stream is closed here and the exception rethrown, so the caller
            // never receives an open stream without an image.
            fs.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes the lock for callers that do not hold it; CloseCacheLocked expects the caller to hold
    /// _cacheLock already.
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
        // Dispose errors are swallowed so the fields are always cleared; the stamp and fit flags
        // are left as they are and are overwritten by the next load.
        if (_cachedImage != null)
        {
            // The path is captured before the fields are cleared so the closed-cache notice can
            // still name it.
            var closedPath = _cachedPath;
            try { _cachedImage.Dispose(); }
            catch { /* Dispose 실패는 무시 */ }
            try { _cachedStream?.Dispose(); }
            catch { /* Dispose 실패는 무시 */ }
            _cachedImage = null;
            _cachedStream = null;
            _cachedPath = null;
            // 닫은 경로를 메인 루프에 알린다.
            if (closedPath != null) ServerLoop.EmitCacheClosed(closedPath);
        }
    }

    /// <summary>
    /// 모델 + paper_space layout 의 "지배적 layout" 자동 선택.
    /// 1순위 파일 크기(상한 초과 시 스코어링 자체를 생략), 2순위 모델 vs best paper 색상 픽셀 비교(1.2배 초과일 때만 paper 우선).
    /// layout enum 실패·전체 실패 시 "Model" 로 폴백(안전).
    /// </summary>
    private static string[] ResolveLayouts(Aspose.CAD.Image image, string inputPath)
    {
        // Any exception anywhere in the selection falls through to the catch and yields Model. A
        // file is scored only if it has a paper layout with TabOrder above 0, paper_space block
        // entities and a size within the cap.
        try
        {
            if (!(image is Aspose.CAD.FileFormats.Cad.CadImage cad))
                return ModelOnly;

            var paperNames = new List<string>();
            // Layouts is read as a non-generic IEnumerable and each entry through reflection, so
            // entries may be layout objects or KeyValuePair wrappers.
            System.Collections.IEnumerable? layoutsEnum = cad.Layouts;
            if (layoutsEnum != null)
            {
                foreach (object? entry in layoutsEnum)
                {
                    // KeyValuePair<object,object> 은 value 에서 꺼냄
                    object? v = entry;
                    var t = entry?.GetType();
                    // A generic KeyValuePair type's Name begins with KeyValuePair followed by a
                    // backtick arity, which this prefix test matches.
                    if (t != null && t.IsGenericType && t.Name.StartsWith("KeyValuePair", StringComparison.Ordinal))
                        v = t.GetProperty("Value")?.GetValue(entry);

                    var name = GetProp(v, "LayoutName") as string;
                    var tabOrder = GetProp(v, "TabOrder");
                    // A missing or non-convertible TabOrder becomes 0, so that layout is treated
                    // like the model tab and skipped; a value too large for Int32 throws and the
                    // whole selection falls back to Model.
                    var order = tabOrder is IConvertible ? System.Convert.ToInt32(tabOrder) : 0;
                    // TabOrder 0 인 Model 은 paperNames 에서 제외하고,
                    // BlockEntities 근거로만 "paper 실재" 를 판단한다.
                    if (!string.IsNullOrEmpty(name) && order > 0)
                        paperNames.Add(name!);
                }
            }
            if (paperNames.Count == 0) return ModelOnly;

            // BlockEntities 에서 paper_space* 엔티티 개수 근거로만 "진짜 paper 존재" 판정
            long paperEntCount = 0;
            System.Collections.IDictionary? be = cad.BlockEntities;
            if (be != null)
            {
                foreach (System.Collections.DictionaryEntry kv in be)
                {
                    // Any block key containing paper_space, in any letter case, adds the count of
                    // its block's Entities; a value that is not a block adds 0.
                    if (kv.Key is string s && s.IndexOf("paper_space", StringComparison.OrdinalIgnoreCase) >= 0)
                        paperEntCount += CountEnum((kv.Value as CadBlockEntity)?.Entities);
                }
            }
            if (paperEntCount == 0) return ModelOnly;

            // 스코어링은 layout 마다 파일을 다시 로드해 그리므로 상한 이하 파일만 스코어링한다.
            var fileBytes = new FileInfo(inputPath).Length;
            // The cap is 4 MB, 4,194,304 bytes; a 5 MB file skips scoring and renders Model.
            if (fileBytes > AutoLayoutMaxFileBytes)
            {
                ServerLoop.EmitStderr($"cad: auto-layout 생략(파일 {fileBytes / 1024}KB > 상한) → Model");
                return ModelOnly;
            }

            // 각 layout 별로 PNG 렌더 → 색상 픽셀 카운트 (AutoLayoutScorePx 정사각, Timeout 없음)
            long modelScore = ScoreLayout(inputPath, "Model");
            // Starting at -1 means the first paper layout is always taken even with a score of 0;
            // on equal scores the earlier layout in the list stays.
            long bestPaperScore = -1;
            string bestPaper = "";
            foreach (var p in paperNames)
            {
                long s = ScoreLayout(inputPath, p);
                if (s > bestPaperScore) { bestPaperScore = s; bestPaper = p; }
            }

            // paper 가 모델보다 20% 넘게 많은 픽셀을 가질 때만 paper 선택
            if (bestPaperScore > (long)(modelScore * 1.20) && bestPaper.Length > 0)
            {
                ServerLoop.EmitStderr($"cad: auto-layout '{bestPaper}' 선택(paper={bestPaperScore} vs model={modelScore})");
                return new[] { bestPaper };
            }
            // Model is kept unless the best paper score exceeds 1.2 times the model score: with a
            // model score of 10,000 a paper needs 12,001. Both at 0 keeps Model, while a model
            // score of 0 and any positive paper score picks the paper.
            return ModelOnly;
        }
        catch (Exception ex)
        {
            // ScoreLayout failures return 0 themselves, so only errors in enumeration or file size
            // reach this fallback.
            ServerLoop.EmitStderr($"cad: auto-layout 실패({ex.GetType().Name}: {ex.Message}) → Model");
            return ModelOnly;
        }
    }

    /// <summary>
    /// 도면이 그림 범위를 못 채우고 몰렸으면 모델 범위를 다시 잡아 다시 그리고,
    /// 배경과 거의 구분되지 않을 만큼 옅으면 한 색으로 다시 그린다. 한 색으로 그렸으면 true.
    /// Model 한 벌만 그리는 CAD 도면이 아니면 판정 없이 바로 저장한다.
    /// </summary>
    private static bool SaveFitIfCramped(Aspose.CAD.Image image, string[] layouts, string outputPath,
        string bgSpec, int budgetMs, StageClock clock,
        Func<int, ImageOptionsBase> makeOptions, bool outputIsImage, int resolution)
    {
        // Model 한 벌만 그리는 CAD 도면이 아니면 판정·다시 그리기를 하지 않는다.
        if (image is not Aspose.CAD.FileFormats.Cad.CadImage || layouts.Length != 1
            || !string.Equals(layouts[0], "Model", StringComparison.Ordinal))
        { image.Save(outputPath, makeOptions(budgetMs)); return false; }

        // Remaining counts from the start of this method, not from the load, and never drops below
        // 1000 ms: a 20000 ms budget with 6500 ms spent leaves 13500.
        var sw = Stopwatch.StartNew();
        int Remaining() => Math.Max(1000, budgetMs - (int)sw.ElapsedMilliseconds);
        // 산출물이 이미지이고 해상도가 FitMeasureMaxPx 이하면 판정 그림을 산출물 옵션 그대로 찍어,
        // 범위가 맞으면 그 그림을 그대로 산출물로 쓴다.
        bool captureDirect = outputIsImage && resolution <= FitMeasureMaxPx;
        // The probe holds the whole render in memory. A JPEG at 1024 px is rendered with the
        // output options and may become the output itself; a PDF or a 4096 px image gets a
        // separate 512 px PNG probe.
        using var probe = new MemoryStream();
        // The probe render gets the full budget, not Remaining, because nothing has been spent yet
        // in this method.
        image.Save(probe, captureDirect ? makeOptions(budgetMs) : MakeFitProbe(layouts, bgSpec, budgetMs));
        clock.Mark("판정");
        double ratio;
        int maxDiff;
        // If measuring fails, ratio 0 marks the drawing as thin while maxDiff 255 marks it as not
        // faint, so the extents are refit but the colors are kept.
        try { ratio = InkLongSideRatio(probe, ParseBg(bgSpec), out maxDiff); }
        catch (Exception ex)
        {
            ServerLoop.EmitStderr($"cad: 도면 크기 재기 실패({ex.GetType().Name}: {ex.Message}) → 범위 다시 잡음");
            ratio = 0.0;
            maxDiff = 255;
        }
        // 배경과의 최대 차이가 FaintMaxDiff 이하면 옅은 도면, 잉크 긴 변이 FitInkRatio 미만이면 몰린 도면으로 본다.
        bool faint = maxDiff <= FaintMaxDiff;
        // Example: a 512 px probe whose ink spans 300 × 380 px gives 380/512 ≈ 0.74, below 0.8, so
        // it counts as thin; a maxDiff of 50 is at most 64, so it counts as faint.
        bool cramped = ratio < FitInkRatio;
        if (!faint && !cramped)
        {
            // With captureDirect the probe bytes are already the finished output and are written
            // as they are, so there is no second render; otherwise the output is rendered again
            // with the time that remains.
            ServerLoop.EmitStderr($"cad: 도면 긴 변 {ratio * 100.0:F0}% — 범위 그대로");
            if (captureDirect)
                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    probe.WriteTo(fs);
            else
            { clock.Mark("저장"); image.Save(outputPath, makeOptions(Remaining())); }
            return false;
        }

        if (faint)
            ServerLoop.EmitStderr($"cad: 도면이 아주 옅음(배경과 최대 차이 {maxDiff}) — 한 색으로 다시 그림 · 도면 긴 변 {ratio * 100.0:F0}%"
                + (cramped ? " — 작게 몰림, 범위 다시 잡음" : ""));
        else
            ServerLoop.EmitStderr($"cad: 도면 긴 변 {ratio * 100.0:F0}% — 작게 몰림, 범위 다시 잡음");
        // Taken after measuring; when the extents are refit, FitModelExtents returns its own
        // leftover in place of this value.
        var redrawMs = Remaining();
        if (cramped)
        {
            clock.Mark("범위");
            // An OperationCanceledException from the bounds calculation is not caught here and
            // goes up to the caller's timeout handling.
            redrawMs = FitModelExtents(image, layouts, redrawMs);
        }
        clock.Mark("다시 그리기");
        var options = makeOptions(redrawMs);
        // Applied after makeOptions so the forced color overrides the draw type ApplyBackground
        // chose; when captureDirect was used, the probe render is discarded here.
        if (faint) ForceSingleColor(options, bgSpec);
        image.Save(outputPath, options);
        // The faint verdict is returned so the page-sequence path can repeat the single color on
        // later pages.
        return faint;
    }

    /// <summary>
    /// 옅은 도면을 한 색으로 다시 그리는 분기의 플래그 강제 — 배경 밝기로 색을 고른다.
    /// 밝은 배경이면 전 선을 검정, 어두운 배경이면 전 선을 흰색으로 강제한다.
    /// </summary>
    private static void ForceSingleColor(ImageOptionsBase options, string bgSpec)
    {
        // Luma uses the 0.299/0.587/0.114 weights: #202020 gives 32, below 128, so lines turn
        // white; white gives 255, so lines turn black. Unlike ApplyBackground, a light background
        // here forces black instead of keeping object colors.
        var opts = (CadRasterizationOptions)options.VectorRasterizationOptions;
        var bg = ParseBg(bgSpec);
        double luma = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
        opts.DrawType = CadDrawTypeMode.UseDrawColor;
        opts.DrawColor = luma < 128.0 ? Color.White : Color.Black;
    }

    /// <summary>'몰렸는지' 재기용 작은 PNG 그림(FitProbePx 정사각).</summary>
    private static ImageOptionsBase MakeFitProbe(string[] layouts, string bgSpec, int timeoutMs)
    {
        // A fixed 512 px square PNG with the same layouts and background handling as the output,
        // and without AutomaticLayoutsScaling.
        var options = new PngOptions
        {
            VectorRasterizationOptions = new CadRasterizationOptions
            {
                PageWidth = FitProbePx,
                PageHeight = FitProbePx,
                DrawType = CadDrawTypeMode.UseObjectColor,
                BackgroundColor = Color.White,
                Layouts = layouts
            },
            Timeout = timeoutMs
        };
        ApplyBackground((CadRasterizationOptions)options.VectorRasterizationOptions, bgSpec);
        return options;
    }

    /// <summary>
    /// A pixel is ink when some channel differs from the background by more than 16; a drawing
    /// whose largest difference is 64 or less counts as faint.
    /// </summary>
    private const int InkMinDiff = 16;
    private const int FaintMaxDiff = 64;

    /// <summary>그림 안 잉크(배경과 R/G/B 최대차 InkMinDiff 초과 픽셀) 바운딩 박스의 폭·높이를
    /// 그림 폭·높이로 나눈 비율 중 큰 쪽. maxDiff 는 배경과의 최대 차이.</summary>
    private static double InkLongSideRatio(MemoryStream image, Color bg, out int maxDiff)
    {
        maxDiff = 0;
        // Rewinds the stream, since the save that filled it leaves the position at the end.
        image.Position = 0;
        using var bmp = new System.Drawing.Bitmap(image);
        int w = bmp.Width, h = bmp.Height;
        // LockBits converts to 32bpp ARGB, whose bytes lie in B, G, R, A order, hence offset 2 for
        // red and 0 for blue below.
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        int minX = w, minY = h, maxX = -1, maxY = -1;
        try
        {
            // One row buffer is copied per row through Stride, so any row padding is skipped.
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < w; x++)
                {
                    int i = x * 4;
                    int diff = Math.Max(Math.Abs(row[i + 2] - bg.R),
                           Math.Max(Math.Abs(row[i + 1] - bg.G), Math.Abs(row[i] - bg.B)));
                    // maxDiff is taken over every pixel, including those below the ink threshold,
                    // so a faint drawing reports its strongest pixel even with no ink box.
                    if (diff > maxDiff) maxDiff = diff;
                    if (diff <= InkMinDiff) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        // With no ink pixel the ratio is 0, which the caller treats as thin.
        if (maxX < 0) return 0.0;
        // The box is inclusive, hence +1: in a 512 px wide probe, ink from x 50 to 449 spans 400
        // px, giving 400/512 ≈ 0.78 unless the height ratio is larger.
        return Math.Max((double)(maxX - minX + 1) / w, (double)(maxY - minY + 1) / h);
    }

    /// <summary>이보다 큰 파일은 auto-layout 스코어링을 생략한다.</summary>
    private const long AutoLayoutMaxFileBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Side length of the square PNG each layout is scored at.
    /// </summary>
    private const int AutoLayoutScorePx = 350;

    private const double FitInkRatio = 0.8;    // 긴 변이 그림의 80% 미만이면 몰렸다고 본다
    private const int FitProbePx = 512;        // 판정 그림 한 변 픽셀
    private const int FitMeasureMaxPx = 2048;  // 이 해상도 이하의 이미지 산출물은 산출물 옵션으로 판정 그림을 찍는다

    /// <summary>
    /// 모델 공간 경계를 다시 구해(GetBounds, 상한 timeoutMs) 도면 범위를 갱신하고 남은 시간(ms)을 돌려준다.
    /// 상한을 넘기면 워커 은퇴를 요청하고 OperationCanceledException 을 던진다.
    /// </summary>
    private static int FitModelExtents(Aspose.CAD.Image image, string[] layouts, int timeoutMs)
    {
        // Non-CAD images and anything but a single Model layout return the full time unchanged.
        if (image is not Aspose.CAD.FileFormats.Cad.CadImage cad) return timeoutMs;
        // Model 한 벌만 그리는 도면이 대상이다.
        if (layouts.Length != 1 || !string.Equals(layouts[0], "Model", StringComparison.Ordinal)) return timeoutMs;

        var sw = Stopwatch.StartNew();
        var cpuBefore = ProcessCpuTime();
        var before = ExtentText(cad);
        // GetBounds runs on a pool thread so the wait can be bounded; Wait only stops waiting, the
        // task keeps running, and the worker is asked to retire before the exception is thrown.
        var work = System.Threading.Tasks.Task.Run(() => { cad.GetBounds(); });
        try
        {
            if (!work.Wait(timeoutMs))
            {
                ServerLoop.EmitStderr($"cad: 경계 계산 상한 초과 — {sw.ElapsedMilliseconds}ms 기다림"
                    + $"(CPU {(ProcessCpuTime() - cpuBefore).TotalMilliseconds:F0}ms) · 상한 {timeoutMs}ms · 범위 {before}");
                ServerLoop.RequestRetire("도면 경계 계산이 상한을 넘겨 버렸다");
                throw new OperationCanceledException("도면 경계 계산(GetBounds)이 상한을 넘겼다");
            }
            // UpdateSize runs only after GetBounds finished in time; the extent text logged before
            // and after shows whether MinPoint and MaxPoint changed.
            cad.UpdateSize(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures, including a faulted GetBounds that Wait rethrows as
            // AggregateException, keep the old extents and return the time left.
            ServerLoop.EmitStderr($"cad: 범위 다시 잡기 실패({ex.GetType().Name}: {ex.Message}) → 기존 범위");
            return Math.Max(1000, timeoutMs - (int)sw.ElapsedMilliseconds);
        }
        ServerLoop.EmitStderr($"cad: 범위 다시 잡음 {sw.ElapsedMilliseconds}ms(CPU {(ProcessCpuTime() - cpuBefore).TotalMilliseconds:F0}ms)"
            + $" · 상한 {timeoutMs}ms · {before} → {ExtentText(cad)}");
        // Example: a 15000 ms limit with 3200 ms spent returns 11800; the result never drops below
        // 1000.
        return Math.Max(1000, timeoutMs - (int)sw.ElapsedMilliseconds);
    }

    /// <summary>이 프로세스가 실제로 쓴 CPU 시간 — 로그에 벽시계와 함께 남겨, 느린 단계가
    /// 대기인지 계산인지 가를 수 있게 한다. 실패 시 0.</summary>
    private static TimeSpan ProcessCpuTime()
    {
        // TotalProcessorTime covers every thread of the process, so other work running in the
        // worker at the same time is included.
        try { return System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime; }
        catch { return TimeSpan.Zero; }
    }

    private static string ExtentText(Aspose.CAD.FileFormats.Cad.CadImage cad)
    {
        // Width and height of the model extents, rounded to whole drawing units; any exception
        // gives a question mark.
        try { return $"{cad.MaxPoint.X - cad.MinPoint.X:F0} × {cad.MaxPoint.Y - cad.MinPoint.Y:F0}"; }
        catch { return "?"; }
    }

    /// <summary>layout 을 AutoLayoutScorePx 정사각 PNG 로 렌더해 비트맵을 스캔, 색상 픽셀 수 반환. 실패 시 0.</summary>
    private static long ScoreLayout(string inputPath, string layout)
    {
        try
        {
            // A fresh copy is loaded for each layout, so the caller's image is never rendered with
            // other layouts; scoring n paper layouts costs n + 1 extra loads, each through the
            // static load lock.
            var image = LoadShared(inputPath, out var stream);
            using (stream)
            using (image)
            using (var ms = new MemoryStream())
            {
                var op = new PngOptions
                {
                    VectorRasterizationOptions = new CadRasterizationOptions
                    {
                        PageWidth = AutoLayoutScorePx,
                        PageHeight = AutoLayoutScorePx,
                        DrawType = CadDrawTypeMode.UseObjectColor,
                        BackgroundColor = Color.White,
                        AutomaticLayoutsScaling = true,
                        Layouts = new[] { layout }
                    }
                    // Timeout 은 걸지 않는다 — 고정 크기의 작은 그림이다.
                };
                image.Save(ms, op);
                ms.Position = 0;
                return CountColoredPixels(ms);
            }
        }
        catch
        {
            // Any failure scores 0, so a layout that cannot render is not chosen over a model that
            // scores.
            return 0;
        }
    }

    /// <summary>PNG 스트림에서 색상 픽셀(R,G,B 채널 간 최대 차이 > 28) 수 카운트</summary>
    private static long CountColoredPixels(Stream pngStream)
    {
        // Counts saturated pixels, not contrast with the background: black or gray lines on white
        // score 0.
        using var bmp = new System.Drawing.Bitmap(pngStream);
        var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        long colored = 0;
        try
        {
            int stride = data.Stride;
            int byteCount = Math.Abs(stride) * bmp.Height;
            var buf = new byte[byteCount];
            Marshal.Copy(data.Scan0, buf, 0, byteCount);
            for (int y = 0; y < bmp.Height; y++)
            {
                int rowStart = y * stride;
                for (int x = 0; x < bmp.Width; x++)
                {
                    // Bytes are in B, G, R, A order; alpha is ignored. Pure red (255, 0, 0) has a
                    // spread of 255 and counts, while (120, 120, 130) has 10 and does not.
                    int p = rowStart + x * 4;
                    int b = buf[p + 0];
                    int g = buf[p + 1];
                    int r = buf[p + 2];
                    int maxDelta = Math.Max(Math.Abs(r - g), Math.Max(Math.Abs(g - b), Math.Abs(r - b)));
                    if (maxDelta > 28) colored++;
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return colored;
    }

    /// <summary>System.Collections.IEnumerable 의 항목 수. 열거할 수 없으면 0.</summary>
    private static long CountEnum(object? o)
    {
        // The whole sequence is enumerated to count it, so the cost grows with the number of
        // entities.
        if (o is System.Collections.IEnumerable e)
        {
            long n = 0;
            foreach (var _ in e) n++;
            return n;
        }
        return 0;
    }

    /// <summary>리플렉션으로 속성 안전 접근 — 실패 시 null</summary>
    private static object? GetProp(object? o, string prop)
    {
        // A null object or a missing property gives null; an exception from the lookup or the
        // getter is swallowed and also gives null.
        try { return o?.GetType().GetProperty(prop)?.GetValue(o); }
        catch { return null; }
    }

    /// <summary>
    /// 배경색을 적용한다. 어두운 배경(luma &lt; 128)이면 전 선을 흰색(UseDrawColor)으로,
    /// 아니면 원본 선색(UseObjectColor)으로 그린다.
    /// </summary>
    private static void ApplyBackground(CadRasterizationOptions opts, string bgSpec)
    {
        // Example: #1E1E1E has luma 30, so every line is drawn white; #C0C0C0 has luma 192, so
        // lines keep their object colors.
        var bg = ParseBg(bgSpec);
        opts.BackgroundColor = bg;

        double luma = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
        if (luma < 128)
        {
            opts.DrawType = CadDrawTypeMode.UseDrawColor;
            opts.DrawColor = Color.White;
        }
        else
        {
            opts.DrawType = CadDrawTypeMode.UseObjectColor;
        }
    }

    private static Color ParseBg(string? s)
    {
        // Null or empty gives white, and the names white and black match in any case after
        // trimming; short forms like #FFF or other color names also give white.
        if (string.IsNullOrEmpty(s)) return Color.White;
        s = s.Trim();
        if (s.Equals("white", StringComparison.OrdinalIgnoreCase)) return Color.White;
        if (s.Equals("black", StringComparison.OrdinalIgnoreCase)) return Color.Black;
        // "#RRGGBB" 헥스 — 정확히 7자(해시+6자리). 실패 시 White.
        if (s.Length == 7 && s[0] == '#')
        {
            try
            {
                // Each pair is read as base-16, so invalid digits throw FormatException and end in
                // white; FromArgb with three values gives an opaque color.
                int r = System.Convert.ToInt32(s.Substring(1, 2), 16);
                int g = System.Convert.ToInt32(s.Substring(3, 2), 16);
                int b = System.Convert.ToInt32(s.Substring(5, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            catch { /* 잘못된 16진수는 White */ }
        }
        return Color.White;
    }

    /// <summary>
    /// 단계별 소요시간(벽시계·프로세스 CPU) 기록 — 실패·시간 초과 로그에 어느 단계가 시간을 썼는지 남긴다.
    /// </summary>
    private sealed class StageClock
    {
        public StageClock(string first) => Current = first;

        /// <summary>
        /// Both the wall and CPU marks start when the clock is constructed, so the first stage
        /// includes any time spent before the first Mark.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private long _wallMark;
        private TimeSpan _cpuMark = ProcessCpuTime();
        private readonly StringBuilder _done = new();
        public string Current { get; private set; }

        // 벽시계와 CPU 를 같은 줄에 남겨, 느린 단계가 계산인지 대기인지 가른다.
        private string Segment()
            => $"{Current} {_sw.ElapsedMilliseconds - _wallMark}ms(CPU {(ProcessCpuTime() - _cpuMark).TotalMilliseconds:F0}ms) · ";

        /// <summary>
        /// Appends an entry such as «load 1200ms(CPU 900ms) · » for the closing stage, then resets
        /// both marks and opens the next stage.
        /// </summary>
        public void Mark(string next)
        {
            _done.Append(Segment());
            _wallMark = _sw.ElapsedMilliseconds;
            _cpuMark = ProcessCpuTime();
            Current = next;
        }

        /// <summary>
        /// Text lists only closed stages; TextWithCurrent also adds the stage still running, which
        /// the failure logs need.
        /// </summary>
        public string Text => $"{_done}합계 {_sw.ElapsedMilliseconds}ms";
        public string TextWithCurrent => $"{_done}{Segment()}합계 {_sw.ElapsedMilliseconds}ms";
    }

    /// <summary>
    /// PageSeq 경로 — 캐싱된 Image 로 같은 파일의 요청을 연달아 PNG/JPG 로 내보낸다.
    /// </summary>
    private bool ConvertPageSeq(WorkerJobArgs args, out ServerJobResult result)
    {
        // Only PNG and JPEG are accepted here; PDF and text outputs go through the one-shot path.
        var ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();
        bool isPng = ext == ".png";
        if (ext != ".jpg" && ext != ".jpeg" && !isPng)
        {
            result = ServerJobResult.Fail("INVALID_ARG", $"CAD PageSeq 지원하지 않는 출력 형식: {ext}");
            return false;
        }

        if (args.PageIndex != 0)
        {
            // CAD 는 "layout 1장 = 페이지 1장" 이라 PageIndex 는 0 만 지원한다.
            result = ServerJobResult.Fail("INVALID_ARG", $"CAD PageSeq 는 PageIndex=0 만 지원 (요청: {args.PageIndex})");
            return false;
        }

        // A zero or negative resolution falls back to 1024 px.
        int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;

        var clock = new StageClock("로드");
        try
        {
            // The whole reuse-or-load, layout and save sequence holds _cacheLock, so requests on
            // this instance render one at a time.
            lock (_cacheLock)
            {
                // Reload when nothing is cached or HeldFile.Same reports that the path or file
                // stamp differs.
                if (_cachedImage == null || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                {
                    // 남은 캐시는 먼저 닫고 다시 로드한다.
                    CloseCacheLocked();
                    // 스탬프는 파일을 읽기 '전에' 찍는다 — 읽는 사이 파일이 바뀌어도 옛 파일의 것으로 기록되지 않게.
                    var beforeStamp = HeldFile.Before(args.InputPath);
                    // If LoadShared throws, the image and stream fields stay null after the close
                    // above, so the next request loads again.
                    _cachedImage = LoadShared(args.InputPath, out _cachedStream);
                    _cachedPath = args.InputPath;
                    _cachedStamp = HeldFile.Opened(args.InputPath, beforeStamp);
                    _cachedFitDone = false;
                    _cachedSingleColor = false;
                }

                clock.Mark("레이아웃");
                // The budget here is always the shared constant; the job's TimeoutSec is not read
                // on this path.
                int budgetMs = ConverterConstants.ConversionTimeoutSeconds * 1000;
                // Layout selection runs on every request, cache hit or not, including its scoring
                // loads for files that qualify.
                var layouts = ResolveLayouts(_cachedImage, args.InputPath);
                clock.Mark("그리기");
                // Any extents refit that FitModelExtents makes is applied to the cached image
                // itself, so the check is not repeated for later requests on it.
                if (!_cachedFitDone)
                {
                    // 범위 판정은 캐시된 도면의 첫 건에서만 하고, 한 색 여부를 다음 건에 재사용한다.
                    _cachedSingleColor = SaveFitIfCramped(_cachedImage, layouts, args.OutputPath, args.BgColor, budgetMs, clock,
                        timeoutMs => MakePageOptions(args, isPng, resolution, layouts, timeoutMs), outputIsImage: true, resolution);
                    // Set only after the save returns; if it throws, the catch closes the cache
                    // and the next request loads and measures again.
                    _cachedFitDone = true;
                }
                else
                {
                    var options = MakePageOptions(args, isPng, resolution, layouts, budgetMs);
                    // Repeats the first request's single-color choice so later pages are drawn the
                    // same way.
                    if (_cachedSingleColor) ForceSingleColor(options, args.BgColor);
                    _cachedImage.Save(args.OutputPath, options);
                }

                _lastAccess = DateTime.UtcNow;
            }
            clock.Mark("끝");
            ServerLoop.EmitStderr("cad: page-seq 소요 " + clock.Text);
            result = ServerJobResult.Success(1, new[] { args.OutputPath });
            return true;
        }
        catch (Exception ex)
        {
            ServerLoop.EmitStderr("cad: page-seq 실패 — «" + clock.Current + "» 단계 · " + clock.TextWithCurrent);
            // Any failure, timeout included, closes the cache so the next request starts from a
            // fresh load; the code becomes TIMEOUT or RENDER_FAIL.
            CloseCache();
            result = ServerJobResult.Fail(IsTimeout(ex) ? "TIMEOUT" : "RENDER_FAIL", "CAD PageSeq 실패: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Both formats use AutomaticLayoutsScaling and the same background handling; JPEG also takes
    /// the job's quality as it is given.
    /// </summary>
    private static Aspose.CAD.ImageOptions.ImageOptionsBase MakePageOptions(WorkerJobArgs args, bool isPng, int resolution, string[] layouts, int timeoutMs)
    {
        if (isPng)
        {
            var options = new PngOptions
            {
                VectorRasterizationOptions = new CadRasterizationOptions
                {
                    PageWidth = resolution,
                    PageHeight = resolution,
                    DrawType = CadDrawTypeMode.UseObjectColor,
                    BackgroundColor = Color.White,
                    AutomaticLayoutsScaling = true,
                    Layouts = layouts
                },
                Timeout = timeoutMs
            };
            ApplyBackground((CadRasterizationOptions)options.VectorRasterizationOptions, args.BgColor);
            return options;
        }
        else
        {
            var options = new JpegOptions
            {
                VectorRasterizationOptions = new CadRasterizationOptions
                {
                    PageWidth = resolution,
                    PageHeight = resolution,
                    DrawType = CadDrawTypeMode.UseObjectColor,
                    BackgroundColor = Color.White,
                    AutomaticLayoutsScaling = true,
                    Layouts = layouts
                },
                Quality = args.JpegQuality,
                Timeout = timeoutMs
            };
            ApplyBackground((CadRasterizationOptions)options.VectorRasterizationOptions, args.BgColor);
            return options;
        }
    }

    /// <summary>캐시가 IdleSeconds 넘게 쓰이지 않았으면 닫는다.</summary>
    public void CheckIdleTimeout()
    {
        lock (_cacheLock)
        {
            // The idle time is measured from the last successful request, and only a loaded image
            // is closed.
            if (_cachedImage != null && (DateTime.UtcNow - _lastAccess).TotalSeconds > IdleSeconds)
            {
                ServerLoop.EmitStderr($"cad: idle {IdleSeconds:F0}s 경과 — 캐시 close ({_cachedPath})");
                CloseCacheLocked();
            }
        }
    }

    /// <summary>
    /// CAD 메타데이터(파일 이름·도면 크기·레이어 목록)와 텍스트 엔티티(CadText/CadMText)를 UTF-8 텍스트 파일로 쓴다.
    /// </summary>
    private static void ExtractCadMetadata(Aspose.CAD.Image cadImage, string inputFile, string outputFile)
    {
        var sb = new StringBuilder();

        // Anything that is not a CadImage gets a single line saying the text could not be
        // extracted.
        if (cadImage is Aspose.CAD.FileFormats.Cad.CadImage cadImg)
        {
            sb.AppendLine("CAD 파일 정보:");
            sb.AppendLine("-------------");
            sb.AppendLine($"파일 이름: {Path.GetFileName(inputFile)}");
            sb.AppendLine($"도면 크기: {cadImg.Width} x {cadImg.Height}");

            if (cadImg.Layers != null)
            {
                sb.AppendLine("\n레이어 목록:");
                // Each layer name is read through reflection; a missing Name property or a null
                // value gives Unknown, and an exception gives a line with the layer's type name.
                foreach (object layer in cadImg.Layers)
                {
                    try
                    {
                        string layerName = "Unknown";
                        PropertyInfo propInfo = layer.GetType().GetProperty("Name");
                        if (propInfo != null)
                        {
                            object nameValue = propInfo.GetValue(layer);
                            if (nameValue != null)
                                layerName = nameValue.ToString() ?? "Unknown";
                        }
                        sb.AppendLine($"- {layerName}");
                    }
                    catch
                    {
                        sb.AppendLine($"- Unknown layer: {layer.GetType().Name}");
                    }
                }
            }

            sb.AppendLine("\n텍스트 항목:");
            // Only entities in cadImg.Entities are scanned: CadText writes its DefaultValue,
            // CadMText its Text, and every other entity type is skipped.
            foreach (var entity in cadImg.Entities)
            {
                if (entity is CadText textEntity)
                {
                    sb.AppendLine($"- {textEntity.DefaultValue}");
                }
                else if (entity is CadMText mTextEntity)
                {
                    sb.AppendLine($"- {mTextEntity.Text}");
                }
            }
        }
        else
        {
            sb.AppendLine("CAD 파일에서 텍스트를 추출할 수 없습니다.");
        }

        // Encoding.UTF8 writes a byte order mark at the start of the file.
        File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
    }
}
