/*
 * Carries a job's inputs into BigOcrEngine.Run and its outcome back out. Both types are init-only,
 * so a request cannot change while the engine reads it.
 */
namespace BigOcr.Engine;

/// <summary>잡 하나의 요청 (GUI 와 CLI 가 같은 객체를 보낸다)</summary>
public sealed class OcrJobRequest
{
    public required OcrJobKind Kind { get; init; }

    /// <summary>원본 (이미지 또는 PDF)</summary>
    public required string SourcePath { get; init; }

    /// <summary>이미 판독한 bigocr-json-v1 가 있으면 판독을 건너뛰고 이것을 쓴다</summary>
    public string? ReadJsonPath { get; init; }

    /// <summary>결과 파일 — PDF 잡에는 반드시 필요하다</summary>
    public string? OutputPath { get; init; }

    /// <summary>bigocr-read.exe 경로</summary>
    public string? WorkerPath { get; init; }

    /// <summary>한글 글자층용 TTF(없으면 번들 폰트)</summary>
    public string? TtfPath { get; init; }

    /// <summary>판독 제한 시간(ms)</summary>
    public int TimeoutMs { get; init; }

    /// <summary>그림 판독 해상도(dpi) — 쪽 단위 갈래</summary>
    public double ReadDpi { get; init; } = 300.0;

    /// <summary>그림 판독의 회전(0·90·180·270)</summary>
    public int Rotate { get; init; }

    /// <summary>판독기의 FUSE 스킴을 켠다</summary>
    public bool Fuse { get; init; }

    /// <summary>줄 분할 구제 끄기</summary>
    public bool NoRescue { get; init; }

    /// <summary>표 검출(docpdf·html 갈래): 첫 쪽 그림에서 격자를 찾아 tables[] 로 붙인다 — 판독·글자
    /// 재료는 그대로 두고 격자만 붙인다. 격자를 못 찾으면 아무 것도 짓지 않는다.</summary>
    public bool DetectTables { get; init; } = true;

    /// <summary>
    /// Invoked directly on the engine's calling thread with free-text notes; null silences them.
    /// </summary>
    public Action<string>? OnNote { get; init; }
}

/// <summary>잡 하나의 결과</summary>
public sealed class OcrJobResult
{
    /// <summary>
    /// Ok and Code are independent: a finished job can be Ok with Code NoText.
    /// </summary>
    public required bool Ok { get; init; }
    public required int Pages { get; init; }
    /// <summary>
    /// Empty by default, so callers can enumerate it without a null check. Text jobs leave it empty
    /// when no output path is given.
    /// </summary>
    public IReadOnlyList<string> OutputPaths { get; init; } = Array.Empty<string>();

    /// <summary>Txt·Html 갈래의 산출 텍스트</summary>
    public string? Text { get; init; }

    public required BigOcr.Common.OcrCode Code { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// A failure reports zero pages and no output paths, and leaves Text null.
    /// </summary>
    internal static OcrJobResult Fail(BigOcr.Common.OcrCode code, string message) =>
        new() { Ok = false, Pages = 0, Code = code, Message = message };
}
