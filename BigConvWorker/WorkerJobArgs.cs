/*
 * One conversion job as the worker reads it from a line of standard input (see ServerLoop): the
 * input and output paths, the output format, page and selection fields, image settings, layout
 * and CAD options. Every field has a default, so a job line names only what it needs.
 */
using BigConvWorker.Converters;

namespace BigConvWorker;

/// <summary>출력 형식. Auto 는 출력 경로의 확장자로 고른다. OcrTxt…MdText 는 OCR 변환기가 맡고, Txt 는 입력 파일로 고른다.</summary>
public enum WorkerFmt
{
    Auto = 0, PageSeq, JpgMulti, Tiles, Search, Toc, SelText, LayoutStatus,
    Txt, OcrTxt, OcrPdf, OcrDocPdf, OcrHtml, MdText,
}

/// <summary>한글 문서 쪽 그림의 배치 계산: 전부 마친 뒤(Full) 또는 이어 계산하며(Progressive).</summary>
public enum LayoutMode { Full = 0, Progressive }

/// <summary>진행 알림의 단계.</summary>
public enum Stage { Load, Analysis, Render }

/// <summary>도면 작업의 선택 사항. 하나라도 켜지면 CadSend 경로로 간다.</summary>
public sealed class CadJobOptions
{
    public bool Fit { get; set; }
    public bool Sheets { get; set; }
    public bool Mono { get; set; }
    public bool QualityLow { get; set; }
    public long MaxPageBytes { get; set; }
    public string? ShxDir { get; set; }

    public bool Any => Fit || Sheets || Mono || QualityLow || MaxPageBytes > 0 || !string.IsNullOrEmpty(ShxDir);
}

public sealed class WorkerJobArgs
{
    /// <summary>결과 줄에 그대로 돌려주는 작업 번호.</summary>
    public string? Id { get; set; }
    public string InputPath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    /// <summary>JpgMulti 가 쪽마다 쓰는 파일 이름의 앞부분.</summary>
    public string BaseFileName { get; set; } = "page";
    public WorkerFmt Fmt { get; set; }
    public int PageIndex { get; set; }
    /// <summary>SelText 의 끝 쪽. 음수면 PageIndex 와 같다.</summary>
    public int ToPageIndex { get; set; } = -1;
    /// <summary>쪽 그림의 긴 변 픽셀. 0 이하면 변환기 기본값.</summary>
    public int Resolution { get; set; } = ConverterConstants.DefaultResolution;
    public string? BgColor { get; set; }
    public int JpegQuality { get; set; } = 90;
    public int TimeoutSec { get; set; }
    public int WaitMs { get; set; }
    public string? SearchText { get; set; }
    /// <summary>SelText 사각형의 시작·끝 점, 쪽 크기에 대한 0~1 비율.</summary>
    public float FromX { get; set; }
    public float FromY { get; set; }
    public float ToX { get; set; }
    public float ToY { get; set; }
    public int SinceSeq { get; set; }
    public LayoutMode Layout { get; set; }
    public CadJobOptions Cad { get; set; } = new();

    public string InputExtLower => Path.GetExtension(InputPath ?? string.Empty).ToLowerInvariant();
}
