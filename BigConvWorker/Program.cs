/*
 * Starts the persistent conversion worker. It refuses to run without --server, pins the culture,
 * logs address-space figures, then hands three callbacks to ServerLoop.Run. Each job goes through
 * DispatchJob, which picks one converter by output format, or otherwise by input extension
 * corrected by file signature. DispatchJob refuses layout-status queries not owned by the
 * .hwp/.hwpx converter, and refuses licensed converters when WorkerAuth reports no authorization.
 * The converters are static singletons shared by jobs and both ticks, so any state they hold
 * persists across jobs.
 */
using System.Globalization;
using BigConvWorker.Converters;

namespace BigConvWorker;

/// <summary>
/// 워커 진입점. MTA, --server 모드.
/// </summary>
internal static class Program
{
    private static readonly IConverter _wordConverter = new WordConverter();
    private static readonly IConverter _excelConverter = new ExcelConverter();
    private static readonly IConverter _presentationConverter = new PresentationConverter();
    private static readonly IConverter _bighwpConverter = new BigHwpConverter();
    private static readonly IConverter _cadConverter = new CadConverter();
    private static readonly IConverter _pdfiumConverter = new PdfiumConverter();
    private static readonly IConverter _shellConverter = new ShellConverter();
    private static readonly IConverter _ocrConverter = new OcrConverter();
    // 백그라운드/유휴 틱을 받을 모든 변환기
    private static readonly IConverter[] _allConverters =
        { _wordConverter, _excelConverter, _presentationConverter,
          _bighwpConverter, _cadConverter, _pdfiumConverter, _shellConverter,
          _ocrConverter };

    [MTAThread]
    internal static int Main(string[] args)
    {
        // A non-MTA thread only produces a warning; work continues anyway.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.MTA)
        {
            ServerLoop.EmitStderr("worker: warning — main thread not MTA");
        }

        bool serverMode = false;
        foreach (var a in args)
        {
            // The flag is accepted at any position, and all other arguments are ignored.
            if (a == "--server") serverMode = true;
        }

        if (!serverMode)
        {
            Console.Error.WriteLine("bigconv_worker: 영속 워커. --server 옵션으로 실행하세요.");
            Console.Error.WriteLine("  사용처: BigConvAPI.dll 의 WorkerPool 이 자동 spawn.");
            return 2;
        }

        // 워커 컬처 고정 — 사용자 재정의를 끈 현재 컬처를 모든 스레드의 기본값으로 삼는다.
        try
        {
            // Passing false ignores the user's regional customizations; for example, a changed
            // short-date pattern in system settings is replaced by the culture's default. The
            // Default properties cover threads created later, and the Current properties cover the
            // running thread.
            var ci = new CultureInfo(
                CultureInfo.CurrentCulture.Name, false);
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;
            ServerLoop.EmitStderr(
                $"culture: {ci.Name} userOverride=off ShortDate='{ci.DateTimeFormat.ShortDatePattern}' " +
                $"LongDate='{ci.DateTimeFormat.LongDatePattern}'");
        }
        catch (Exception ex)
        {
            ServerLoop.EmitStderr("culture: 고정 실패(무시하고 계속): " + ex.GetType().Name + ": " + ex.Message);
        }

        try
        {
            // 프로세스의 주소 공간 여유를 기록한다(시험용 예약이 설정돼 있으면 그 결과를).
            string reservation = AddressSpace.ApplyTestReservation();
            // reservation is null when the test variable is unset, so the log then falls back to plain
            // figures.
            ServerLoop.EmitStderr("worker: " + (reservation ?? AddressSpace.Describe()));
        }
        catch (Exception ex)
        {
            ServerLoop.EmitStderr("worker: address space 진단 실패(무시하고 계속): " + ex.GetType().Name + ": " + ex.Message);
        }

        // The value returned by Run becomes the process exit code.
        return ServerLoop.Run(DispatchJob, IdleTick, BackgroundTick);
    }

    // true=아직 할 백그라운드 작업이 남은 변환기가 있다.
    private static bool BackgroundTick()
    {
        bool active = false;
        foreach (var c in _allConverters)
        {
            // Using |= instead of || gives every converter its step even after one reports work. A
            // converter that throws counts as inactive for this tick.
            try { active |= c.BackgroundStep(); } catch { /* 백그라운드 준비 실패가 요청을 깎지 않는다 */ }
        }
        return active;
    }

    private static void IdleTick()
    {
        foreach (var c in _allConverters)
            try { c.CheckIdleTimeout(); } catch { /* 유휴 정리 실패는 무시한다 */ }
    }

    private static ServerJobResult DispatchJob(WorkerJobArgs job)
    {
        // The converter is picked first so that both refusal checks see the same
        // signature-corrected routing used for conversion.
        var converter = PickConverter(job);

        // 이어 계산 상태 조회는 한글 변환기가 맡는 문서에만 답한다 — 재시도 대상이 아니다.
        if (job.Fmt == WorkerFmt.LayoutStatus && converter != _bighwpConverter)
            return new ServerJobResult { Ok = false, ErrorCode = "NOT_HELD",
                ErrorMessage = "이어 계산 중인 문서가 아닙니다", CountsTowardRetire = false };

        // 라이선스가 필요한 변환기는 인증된 호출에서만 쓴다.
        if (!WorkerAuth.Authorized && IsLicensedConverter(converter))
            return new ServerJobResult { Ok = false, ErrorCode = "NOT_AUTHORIZED",
                ErrorMessage = "이 변환(문서·표·발표·도면)은 BigFind · BigHard 안에서만 쓸 수 있습니다",
                CountsTowardRetire = false };

        if (IsLicensedConverter(converter)) LicenseLoader.EnsureLoaded();

        if (converter == null)
            return ServerJobResult.Fail("NOT_IMPLEMENTED", $"converter for fmt={job.Fmt} ext={job.InputExtLower} not yet implemented (M3 pending)");

        try
        {
            // The converter reports through its out result; any exception becomes INTERNAL_ERROR
            // carrying the exception type name and message.
            converter.Convert(job, out var result);
            return result;
        }
        catch (Exception ex)
        {
            return ServerJobResult.Fail("INTERNAL_ERROR", ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>권한이 필요한 변환기(문서·표·발표·도면)인지.</summary>
    private static bool IsLicensedConverter(IConverter c) =>
        c is not null && (c == _wordConverter || c == _excelConverter || c == _presentationConverter || c == _cadConverter);

    private static IConverter PickConverter(WorkerJobArgs job)
    {
        // JpgMulti always goes to the PDF converter, whatever the input extension, before the
        // OCR-range and signature checks.
        if (job.Fmt == WorkerFmt.JpgMulti) return _pdfiumConverter;
        // OCR 출력 형식은 OCR 변환기로.
        if (job.Fmt >= WorkerFmt.OcrTxt && job.Fmt <= WorkerFmt.MdText) return _ocrConverter;
        string ext = job.InputExtLower;
        // 확장자와 파일 시그니처가 어긋나면 시그니처에 맞는 가상 확장자로 라우팅한다.
        if (!string.IsNullOrEmpty(job.InputPath) && File.Exists(job.InputPath))
        {
            var sig = FileSignature.Detect(job.InputPath);
            if (!FileSignature.MatchesExtension(sig, ext))
            {
                var v = FileSignature.ToVirtualExtension(sig);
                // A null virtual extension, meaning the signature has no mapping, keeps the
                // original extension.
                if (v != null && v != ext)
                {
                    ServerLoop.EmitStderr($"signature mismatch: ext={ext} detected={sig} → routing as {v} ({Path.GetFileName(job.InputPath)})");
                    ext = v;
                }
            }
        }
        return PickByExt(ext);
    }

    private static IConverter PickByExt(string extLower)
    {
        // Any unlisted extension, including null or empty, falls to the shell converter, so this
        // never returns null.
        return extLower switch
        {
            ".doc" or ".docx" or ".rtf" or ".odt" => _wordConverter,
            ".xls" or ".xlsx" or ".ods" => _excelConverter,
            ".ppt" or ".pptx" or ".odp" => _presentationConverter,
            ".hwp" or ".hwpx" => _bighwpConverter,
            ".dwg" or ".dxf" or ".dwt" or ".dgn" or ".dwf" or ".dwfx" or ".plt" or ".cf2" or ".ifc" or ".stl" or ".iges" or ".igs" => _cadConverter,
            ".pdf" => _pdfiumConverter,
            _ => _shellConverter,
        };
    }
}
