/*
 * The outcome codes of an OCR job. The recognizer's exit status carries the same numbers, so a
 * failed run maps straight back to one of these.
 */
namespace BigOcr.Common;

/// <summary>OCR 잡과 판독기 종료 코드.</summary>
public enum OcrCode
{
    Ok = 0,
    /// <summary>끝났지만 글자가 없다</summary>
    NoText = 1,
    BadInput = 2,
    Io = 3,
    Internal = 4,
    BadImage = 5,
    PdfGarbage = 6,
    LoadFail = 7,
    EngineCorrupt = 8,
    EngineVersion = 9,
}
