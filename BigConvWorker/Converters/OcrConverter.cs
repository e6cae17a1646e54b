/*
 * Maps an OCR job format to an engine job kind, runs the OCR engine synchronously on the input,
 * and turns its outcome into a ServerJobResult. Checks for a missing input, an unsupported format
 * or an output folder that cannot be created return before the engine runs. Any exception thrown
 * along the way becomes INTERNAL_ERROR.
 */
using BigOcr.Common;
using BigOcr.Engine;
using static BigOcr.Engine.OcrJobKind;

namespace BigConvWorker.Converters;

/// <summary>
/// OCR 엔진으로 입력을 텍스트·PDF·DOCX+PDF·HTML로 변환한다.
/// </summary>
internal sealed class OcrConverter : IConverter
{
    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND",
                $"입력 파일이 존재하지 않습니다: {args.InputPath}");
            return false;
        }
        if (!TryKind(args.Fmt, out var kind))
        {
            result = ServerJobResult.Fail("INVALID_ARG",
                $"OCR 변환기가 받지 않는 fmt 입니다: {args.Fmt}");
            return false;
        }
        try
        {
            var outDir = Path.GetDirectoryName(args.OutputPath);
            // An empty directory name, as for a bare file name, skips folder creation.
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
            {
                try { Directory.CreateDirectory(outDir); }
                catch (Exception dex)
                {
                    result = ServerJobResult.Fail("IO_FAIL",
                        $"출력 디렉토리 생성 실패 ({outDir}): {dex.Message}");
                    return false;
                }
            }
            var req = new OcrJobRequest
            {
                Kind = kind,
                SourcePath = args.InputPath,
                OutputPath = args.OutputPath,
                WorkerPath = null,
                TtfPath = null,
                DetectTables = true,
                TimeoutMs = ConverterConstants.OcrTimeoutSeconds * 1000,
                OnNote = n => ServerLoop.EmitStderr($"ocr: {n}"),
            };
            var done = BigOcrEngine.Run(req);
            if (done.Ok)
            {
                result = ServerJobResult.Success(done.Pages, done.OutputPaths);
                return true;
            }
            // A null engine message is replaced by one that names the raw engine code.
            result = ServerJobResult.Fail(CodeOf(done.Code), done.Message ?? $"판독 실패({done.Code})");
            return false;
        }
        catch (Exception ex)
        {
            result = ServerJobResult.Fail("INTERNAL_ERROR",
                $"OCR 변환 예외: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// This relies on none of the four mapped kinds equalling default(OcrJobKind): every other
    /// format maps to default, which makes this return false.
    /// </summary>
    private static bool TryKind(WorkerFmt fmt, out OcrJobKind kind) => (kind = fmt switch
    {
        WorkerFmt.OcrTxt    => Txt,
        WorkerFmt.OcrPdf    => SearchablePdf,
        WorkerFmt.OcrDocPdf => DocPdf,
        WorkerFmt.OcrHtml   => Html,
        _                   => default,
    }) != default;

    // OcrCode → BigConv 오류 코드.
    private static string CodeOf(OcrCode code) => code switch
    {
        OcrCode.PdfGarbage     => "INVALID_ARG",
        OcrCode.LoadFail       => "LOAD_FAIL",
        OcrCode.NoText         => "RENDER_FAIL",
        OcrCode.EngineCorrupt  => "INTERNAL_ERROR",
        OcrCode.EngineVersion  => "INTERNAL_ERROR",
        _                      => "INTERNAL_ERROR",
    };

}
