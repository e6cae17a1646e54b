/*
 * Pairs the path the recognizer reads with the bitmap shown for it; Dispose releases only that
 * bitmap, not the file.
 */
using System.Drawing;
using BigOcr.Read;

namespace BigOcr.Engine;

/// <summary>인식에 넘기는 한 장과, 화면이 읽기로 본 바탕.</summary>
public sealed class ReadFrame : IDisposable
{
    /// <summary>인식프로그램이 읽는 이미지 — PDF 는 렌더해 jpg 로 넘기고, 받은 이미지는 원본 그대로.</summary>
    public required string ImagePath { get; init; }

    /// <summary>'보기' 그림 — 인식에 넘긴 이미지와 같은 원천에서 만든다.</summary>
    public required Bitmap Seen { get; init; }

    public void Dispose() => Seen.Dispose();
}
