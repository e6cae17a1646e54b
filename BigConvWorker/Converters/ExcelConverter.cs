/*
 * Converts a spreadsheet to PDF, JPEG or tab-separated text in one pass, or renders one sheet at a
 * time to JPEG or PNG while keeping the loaded workbook cached between calls. Convert checks that
 * the input exists, then sends page-sequence jobs to ConvertPageSeq and all other jobs to
 * ConvertSingle. Only the page-sequence path reads or writes the cache fields, and it does so
 * under _cacheLock. Both paths choose load options from the file's leading bytes or extension,
 * save through SaveWithFormatFallback (which retries on number-format errors) and turn exceptions
 * into coded ServerJobResult failures. CheckIdleTimeout drops the cached workbook when it is
 * polled after the workbook has gone unused past the idle limit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GemBox.Spreadsheet;
using WpfHelper = GemBox.Document.WpfHelper;

namespace BigConvWorker.Converters
{
    internal sealed class ExcelConverter : IConverter
    {
        /// <summary>
        /// Workbook kept open between page-sequence calls, or null when nothing is cached. It is
        /// set, read and cleared only while _cacheLock is held.
        /// </summary>
        private ExcelFile? _cachedWorkbook;
        private string? _cachedPath;
        /// <summary>
        /// Stamp recorded through HeldFile when the cached workbook was loaded. Each page-sequence
        /// call compares it against the input to decide whether the cache still matches.
        /// </summary>
        private FileStamp _cachedStamp;
        /// <summary>
        /// UTC time of the last successful page-sequence render. CheckIdleTimeout measures idleness
        /// from this value.
        /// </summary>
        private DateTime _lastAccess;
        private const double IdleSeconds = 60d;
        /// <summary>
        /// Guards every cache field, so an idle close cannot run while a sheet is being loaded or
        /// rendered.
        /// </summary>
        private readonly object _cacheLock = new object();

        public bool Convert(WorkerJobArgs args, out ServerJobResult result)
        {
            // Checked once here, so both conversion paths can assume the input exists.
            if (!File.Exists(args.InputPath))
            {
                result = ServerJobResult.Fail("FILE_NOT_FOUND", "입력 파일이 존재하지 않습니다: " + args.InputPath);
                return false;
            }

            // Only PageSeq jobs use the workbook cache. Every other job loads its own copy and
            // leaves the cache untouched.
            if (args.Fmt == WorkerFmt.PageSeq) return ConvertPageSeq(args, out result);
            return ConvertSingle(args, out result);
        }

        public void CheckIdleTimeout()
        {
            lock (_cacheLock)
            {
                if (_cachedWorkbook == null) return;
                // The comparison is strictly greater. A workbook last used at time t is kept by a
                // check at t+60s and closed by the first check after that.
                if ((DateTime.UtcNow - _lastAccess).TotalSeconds > IdleSeconds)
                {
                    ServerLoop.EmitStderr($"excel: idle {IdleSeconds:F0}s 경과 — 캐시 close ({_cachedPath})");
                    CloseCacheLocked();
                }
            }
        }

        // ---------- 단일 파일 변환 ----------

        private bool ConvertSingle(WorkerJobArgs args, out ServerJobResult result)
        {
            // A dispatcher exists for this thread for the duration of the job. It is disposed in
            // finally on every exit path, including the early failure returns.
            var disp = WpfHelper.CreateDispatcherForCurrentThread();
            try
            {
                // Started before loading, so load time counts against the first save's timeout.
                // For example, a 10-second load leaves 35 of the default 45 seconds for the first
                // save.
                var sw = Stopwatch.StartNew();
                // Null options fall back to the Load overload that takes no load options.
                var loadOpts = PickExcelLoadOptions(args.InputPath);
                var workbook = loadOpts != null
                    ? ExcelFile.Load(args.InputPath, loadOpts)
                    : ExcelFile.Load(args.InputPath);
                if (workbook.Worksheets.Count == 0)
                {
                    result = ServerJobResult.Fail("LOAD_FAIL", "엑셀 파일에 워크시트가 없습니다: " + Path.GetFileName(args.InputPath));
                    return false;
                }

                var ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();
                // A zero or negative resolution means an image width of 1024 pixels.
                var resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;
                var timeoutSec = ConverterConstants.ConversionTimeoutSeconds;

                if (ext == ".pdf")
                {
                    // 시트 수에 관계없이 전체 시트를 PDF로 저장
                    var po = new PdfSaveOptions { SelectionType = SelectionType.EntireFile };
                    // With a timeout of zero or less no progress handler is attached, so the save
                    // has no time limit.
                    if (timeoutSec > 0)
                    {
                        po.ProgressChanged += (_, e) =>
                        {
                            if (sw.Elapsed.TotalSeconds >= timeoutSec)
                            {
                                // After cancelling, the TimeoutException escapes Save and also
                                // SaveWithFormatFallback, which catches only FormatException. It
                                // lands in the TIMEOUT catch below.
                                e.CancelOperation();
                                throw new TimeoutException($"PDF 변환 작업이 시간 제한을 초과했습니다.");
                            }
                        };
                    }
                    SaveWithFormatFallback(workbook, args.OutputPath, po, "pdf", sw);
                }
                else if (ext == ".jpg" || ext == ".jpeg")
                {
                    // PageNumber 0 means only the first rendered page is written to the JPEG.
                    var io = new ImageSaveOptions(ImageSaveFormat.Jpeg) { PageNumber = 0, Width = resolution, CropToContent = false };
                    if (timeoutSec > 0)
                    {
                        io.ProgressChanged += (_, e) =>
                        {
                            if (sw.Elapsed.TotalSeconds >= timeoutSec)
                            {
                                e.CancelOperation();
                                throw new TimeoutException($"이미지 저장 작업이 시간 제한을 초과했습니다.");
                            }
                        };
                    }
                    SaveWithFormatFallback(workbook, args.OutputPath, io, "jpg", sw);
                }
                else if (ext == ".txt")
                {
                    // Text extraction has no timeout and no format fallback. A formatting failure
                    // is handled cell by cell inside.
                    ExtractText(workbook, args.OutputPath);
                }
                else
                {
                    result = ServerJobResult.Fail("INVALID_ARG", "Excel 변환기 지원하지 않는 출력 형식: " + ext);
                    return false;
                }

                // The reported count is the number of worksheets for every output format, not the
                // number of pages written.
                result = ServerJobResult.Success(workbook.Worksheets.Count, new[] { args.OutputPath });
                return true;
            }
            catch (TimeoutException tex)
            {
                result = ServerJobResult.Fail("TIMEOUT", tex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, including one raised while saving, is coded LOAD_FAIL unless
                // it looks like an encryption error. The detected file type is appended in
                // brackets.
                var isEncrypted = FileSignature.IsEncryptionException(ex);
                var reasonCode = isEncrypted ? "ENCRYPTED" : "LOAD_FAIL";
                result = ServerJobResult.Fail(reasonCode,
                    $"{(isEncrypted ? "암호 보호 문서" : "Excel 변환 실패")}: {ex.GetType().Name}: {ex.Message} [{FileSignature.GetReasonTag(args.InputPath)}]");
                return false;
            }
            finally
            {
                disp.Dispose();
            }
        }

        // ---------- PageSeq (시트 n장) ----------

        private bool ConvertPageSeq(WorkerJobArgs args, out ServerJobResult result)
        {
            // The extension is validated before a dispatcher is created, so an unsupported output
            // fails without touching the cache.
            var ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();
            var isJpeg = ext == ".jpg" || ext == ".jpeg";
            var isPng = ext == ".png";
            if (!isJpeg && !isPng)
            {
                result = ServerJobResult.Fail("INVALID_ARG", "Excel PageSeq 지원하지 않는 출력 형식: " + ext);
                return false;
            }
            var resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;

            var disp = WpfHelper.CreateDispatcherForCurrentThread();
            try
            {
                // The lock is held across loading and rendering, so concurrent page requests and
                // idle checks wait until this render ends.
                lock (_cacheLock)
                {
                    // 동일 파일 식별(경로+크기+수정시각)이 어긋나면 캐시를 닫고 다시 연다.
                    if (_cachedWorkbook == null || !HeldFile.Same(_cachedPath, _cachedStamp, args.InputPath))
                    {
                        // The old workbook is released before loading, so a load that throws
                        // leaves the cache empty rather than holding a workbook for a different
                        // file.
                        CloseCacheLocked();
                        // The stamp is taken before loading and handed to HeldFile.Opened
                        // afterwards. The value that call returns is what later calls compare
                        // against.
                        var stamp = HeldFile.Before(args.InputPath);
                        var loadOpts = PickExcelLoadOptions(args.InputPath);
                        _cachedWorkbook = loadOpts != null
                            ? ExcelFile.Load(args.InputPath, loadOpts)
                            : ExcelFile.Load(args.InputPath);
                        _cachedPath = args.InputPath;
                        _cachedStamp = HeldFile.Opened(args.InputPath, stamp);
                    }

                    var workbook = _cachedWorkbook;
                    var sheetCount = workbook.Worksheets.Count;
                    if (sheetCount == 0)
                    {
                        result = ServerJobResult.Fail("LOAD_FAIL", "엑셀 파일에 워크시트가 없습니다: " + Path.GetFileName(args.InputPath));
                        return false;
                    }
                    // A workbook with 3 sheets accepts PageIndex 0 to 2. PageIndex 3 or -1 returns
                    // OUT_OF_RANGE and keeps the cache open.
                    if (args.PageIndex < 0 || args.PageIndex >= sheetCount)
                    {
                        result = ServerJobResult.Fail("OUT_OF_RANGE", $"워크시트 인덱스 범위 초과: {args.PageIndex} (총 {sheetCount} 시트)");
                        return false;
                    }

                    var fmtKind = isPng ? ImageSaveFormat.Png : ImageSaveFormat.Jpeg;
                    var saveOpts = new ImageSaveOptions(fmtKind)
                    {
                        PageNumber = args.PageIndex,
                        Width = resolution,
                        CropToContent = false,
                    };
                    // No stopwatch or progress handler is given, so page renders have no time
                    // limit. If the fallback rewrites number formats, those changes stay in the
                    // cached workbook for later pages.
                    SaveWithFormatFallback(workbook, args.OutputPath, saveOpts, "page-seq");

                    // Only a successful render refreshes the idle clock. The early failure returns
                    // leave it unchanged.
                    _lastAccess = DateTime.UtcNow;
                    result = ServerJobResult.Success(sheetCount, new[] { args.OutputPath });
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception closes the cache, so the next call reloads from disk. Failures
                // here, load failures included, are coded RENDER_FAIL unless they look like
                // encryption.
                CloseCache();
                var isEncrypted = FileSignature.IsEncryptionException(ex);
                var reasonCode = isEncrypted ? "ENCRYPTED" : "RENDER_FAIL";
                result = ServerJobResult.Fail(reasonCode,
                    $"{(isEncrypted ? "암호 보호 문서" : "Excel PageSeq 실패")}: {ex.GetType().Name}: {ex.Message} [{FileSignature.GetReasonTag(args.InputPath)}]");
                return false;
            }
            finally
            {
                disp.Dispose();
            }
        }

        // ---------- 캐시 / 정리 ----------

        private void CloseCache()
        {
            // Entry point for callers that do not already hold _cacheLock.
            lock (_cacheLock) CloseCacheLocked();
        }

        /// <summary>
        /// The caller must hold _cacheLock. Clears the workbook and path and announces the closed
        /// path. Does nothing when no workbook is cached.
        /// </summary>
        private void CloseCacheLocked()
        {
            if (_cachedWorkbook != null)
            {
                var closed = _cachedPath;
                _cachedWorkbook = null;
                _cachedPath = null;
                if (closed != null) ServerLoop.EmitCacheClosed(closed);
            }
        }

        // 시그니처를 우선 보고, 그 다음 입력 확장자를 GemBox LoadOptions에 명시 매핑.
        private static LoadOptions? PickExcelLoadOptions(string inputPath)
        {
            // The signature wins over the extension, so an .xls file whose bytes form an XLSX
            // package loads as XLSX. Other signatures, OLE2 included, fall through to the
            // extension map. An unrecognised extension yields null.
            var detected = FileSignature.Detect(inputPath);
            if (detected == DetectedFormat.Xlsx) return new XlsxLoadOptions();
            if (detected == DetectedFormat.Ods) return new OdsLoadOptions();

            var ext = Path.GetExtension(inputPath).ToLowerInvariant();
            return ext switch
            {
                ".xlsx" or ".xlsm" or ".xltx" or ".xltm" => new XlsxLoadOptions(),
                ".xls" or ".xlt" => new XlsLoadOptions(),
                ".ods" or ".ots" => new OdsLoadOptions(),
                _ => null,
            };
        }

        // 저장 중 FormatException(엑셀 서식 문자열 오류) 발생 시
        // 1) Invariant 로캘로 저장 재시도, 2) 그래도 실패하면 의심 수식 서식을 General로 치환 후 최종 시도.
        private static void SaveWithFormatFallback(
            ExcelFile workbook,
            string outputPath,
            SaveOptions options,
            string tag,
            Stopwatch? stopwatch = null)
        {
            try
            {
                // Only FormatException leads to a retry. Any other exception propagates straight
                // from this first attempt.
                workbook.Save(outputPath, options);
                return;
            }
            catch (FormatException firstEx)
            {
                ServerLoop.EmitStderr($"excel: {tag} 서식 예외 → Invariant 재시도 ({firstEx.Message})");
            }

            // The culture is switched only for this retry and is restored in finally, even when
            // the retry throws.
            var prevCulture = CultureInfo.CurrentCulture;
            try
            {
                // Restarting gives each retry a full timeout window of its own.
                stopwatch?.Restart();
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                workbook.Save(outputPath, options);
                ServerLoop.EmitStderr($"excel: {tag} Invariant 재시도 성공");
                return;
            }
            catch (FormatException secondEx)
            {
                ServerLoop.EmitStderr($"excel: {tag} Invariant 재시도 실패 → 서식 정리 후 재시도 ({secondEx.Message})");
            }
            finally
            {
                CultureInfo.CurrentCulture = prevCulture;
            }

            // Sanitizing changes the workbook in place before the last attempt. A FormatException
            // from that attempt propagates to the caller.
            var cleaned = SanitizeNumberFormats(workbook);
            ServerLoop.EmitStderr($"excel: {tag} 의심 서식 {cleaned}개 General 치환");

            try
            {
                stopwatch?.Restart();
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                workbook.Save(outputPath, options);
                ServerLoop.EmitStderr($"excel: {tag} 서식 정리 재시도 성공");
            }
            finally
            {
                CultureInfo.CurrentCulture = prevCulture;
            }
        }

        // 작은따옴표 또는 큰따옴표 개수가 홀수인 서식만 골라 General로 교체.
        private static int SanitizeNumberFormats(ExcelFile workbook)
        {
            int changed = 0;
            foreach (var ws in workbook.Worksheets)
            {
                // Cells are checked only inside the used range. Row and column styles are checked
                // separately through the Rows and Columns collections.
                var used = ws.GetUsedCellRange(true);
                if (used != null)
                {
                    for (int r = used.FirstRowIndex; r <= used.LastRowIndex; r++)
                    {
                        for (int c = used.FirstColumnIndex; c <= used.LastColumnIndex; c++)
                        {
                            var cell = ws.Cells[r, c];
                            if (IsSuspectNumberFormat(cell.Style.NumberFormat))
                            {
                                cell.Style.NumberFormat = "General";
                                changed++;
                            }
                        }
                    }
                }

                foreach (var row in ws.Rows)
                {
                    if (IsSuspectNumberFormat(row.Style.NumberFormat))
                    {
                        row.Style.NumberFormat = "General";
                        changed++;
                    }
                }

                foreach (var col in ws.Columns)
                {
                    if (IsSuspectNumberFormat(col.Style.NumberFormat))
                    {
                        col.Style.NumberFormat = "General";
                        changed++;
                    }
                }
            }
            return changed;
        }

        private static bool IsSuspectNumberFormat(string? format)
        {
            // A null or empty format is never suspect.
            if (string.IsNullOrEmpty(format)) return false;
            int doubleQuotes = 0;
            int singleQuotes = 0;
            foreach (var ch in format)
            {
                if (ch == '"') doubleQuotes++;
                else if (ch == '\'') singleQuotes++;
            }
            // 0.00"kg has one double quote and is suspect, while 0.00"kg" has two and is kept.
            // Single and double quotes are counted separately, so a lone apostrophe inside a
            // quoted literal still counts.
            return (doubleQuotes % 2) != 0 || (singleQuotes % 2) != 0;
        }

        private static string SafeFormattedValue(ExcelCell cell)
        {
            try
            {
                // If formatting fails, the raw value's text is used. If that also throws, the cell
                // contributes an empty string so extraction can continue.
                return cell.GetFormattedValue() ?? string.Empty;
            }
            catch (FormatException)
            {
                try { return cell.Value?.ToString() ?? string.Empty; }
                catch { return string.Empty; }
            }
        }

        private static void ExtractText(ExcelFile workbook, string outputFile)
        {
            var sb = new StringBuilder();
            foreach (var ws in workbook.Worksheets)
            {
                // Each sheet opens with a bracketed name header and a blank line. A sheet with no
                // used range adds one more blank line and no rows.
                sb.Append('[').Append("시트: ").Append(ws.Name).AppendLine("]");
                sb.AppendLine();

                var used = ws.GetUsedCellRange(true);
                if (used == null)
                {
                    sb.AppendLine();
                    continue;
                }

                for (int r = used.FirstRowIndex; r <= used.LastRowIndex; r++)
                {
                    var row = ws.Rows[r];
                    // Hidden rows produce no line, and hidden columns produce neither a value nor
                    // a tab. For example, columns A to C with B hidden give "a", a tab, then "c".
                    if (row.Hidden) continue;
                    for (int c = used.FirstColumnIndex; c <= used.LastColumnIndex; c++)
                    {
                        var col = ws.Columns[c];
                        if (col.Hidden) continue;
                        var cell = ws.Cells[r, c];
                        // 병합영역은 첫 셀만 값을 내고 나머지는 탭만, 줄은 유지
                        if (cell.MergedRange != null &&
                            (r != cell.MergedRange.FirstRowIndex || c != cell.MergedRange.FirstColumnIndex))
                        {
                            // Covered cells of a merged range emit only a tab, even in the last
                            // column, so later values keep their column positions and only the
                            // top-left cell carries the value.
                            sb.Append('\t');
                            continue;
                        }
                        sb.Append(SafeFormattedValue(cell));
                        // No tab follows the last used column, so a line ends with the final
                        // value.
                        if (c < used.LastColumnIndex) sb.Append('\t');
                    }
                    sb.AppendLine();
                }
                sb.AppendLine();
            }

            // The text is built in memory and written in one call, replacing any existing output
            // file.
            File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
        }
    }
}
