namespace BigOcr.Pdf;

/// <summary>되읽기로 잰 PDF — 글자층 본문과 실린 사각 영역.</summary>
public sealed class PdfReadBack
{
    /// <summary>글자층 본문.</summary>
    public required string Text { get; init; }
    /// <summary>실린 사각 영역 — PDF 사용자 좌표(원점은 아래).</summary>
    public required IReadOnlyList<(double X, double Y, double W, double H)> Rects { get; init; }
    /// <summary>선·도형 객체의 사각 영역 — PDF 사용자 좌표(원점은 아래).</summary>
    public IReadOnlyList<(double X, double Y, double W, double H)> PathRects { get; init; } = [];
    /// <summary>글자의 렌더 모드(Tr 0 = 보임, Tr 3 = 숨김).</summary>
    public required IReadOnlyList<int> TextRenderModes { get; init; }
    /// <summary>실린 이미지 객체 수.</summary>
    public int ImageCount { get; init; }
    /// <summary>실린 선·도형 객체 수.</summary>
    public int PathCount { get; init; }
    /// <summary>페이지 너비(pt).</summary>
    public required double PageWidth { get; init; }
    /// <summary>페이지 높이(pt).</summary>
    public required double PageHeight { get; init; }
}
