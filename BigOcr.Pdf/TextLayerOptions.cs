using System.Text.Json;
using System.Text.Json.Nodes;
using BigOcr.Json;
using BigOcr.Table;

namespace BigOcr.Pdf;

/// <summary>글자층 PDF 의 옵션.</summary>
public sealed class TextLayerOptions
{
    /// <summary>표준 14 폰트의 이름.</summary>
    public string StandardFont { get; init; } = "Helvetica";
    /// <summary>내장할 TTF 경로 — null 이면 자동 탐색(BIGOCR_TTF → 도구 폴더의 fonts).</summary>
    public string? TtfPath { get; init; }
    /// <summary>true 이면 쓰는 글자만 담은 서브셋 글꼴을 들인다.</summary>
    public bool SubsetFont { get; init; } = true;
    /// <summary>글줄 맞춤 — 글줄의 글자 폭을 글줄 상자 너비에 맞춘다.</summary>
    public bool FitWidth { get; init; } = true;
    /// <summary>원본 이미지의 해상도(dpi).</summary>
    public double ImageDpi { get; init; }
    /// <summary>안내 줄을 받는 콜백.</summary>
    public Action<string>? OnNote { get; init; }

    /// <summary>글자를 보이도록 실을 것인가. false 이면 안 보이게 깔아 원본의 글씨를 가리지 않는다.</summary>
    public bool VisibleText { get; init; }

    /// <summary>표 선 — 칸에 실린 줄의 경계로 칸 격자를 세워 가느다란 선으로 긋는다.</summary>
    public bool DrawTables { get; init; } = true;

    /// <summary>글줄 검출 상자의 unclip 비율.</summary>
    public double DetUnclipRatio { get; init; }

    /// <summary>글줄의 글씨 키를 페이지 이미지에서 잰다 — 글자층 줄의 박스는 로마자 기준 줄칸이라 글씨의 키를 대변하지 못한다.</summary>
    public bool MeasureInk { get; init; } = true;

}
