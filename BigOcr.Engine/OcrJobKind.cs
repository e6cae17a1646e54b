using BigOcr.Read;
using BigOcr.Pdf;
using BigOcr.Json;

namespace BigOcr.Engine;

/// <summary>만드는 물건.</summary>
public enum OcrJobKind { Txt = 1, SearchablePdf = 2, DocPdf = 3, Html = 4 }
