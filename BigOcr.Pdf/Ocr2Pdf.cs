/*
 * Builds searchable PDFs by turning each page's OCR lines and words into Pieces and drawing them
 * as text objects through PDFium, either over the pages of a source PDF or on a new page that
 * holds a JPEG scan. LayOver checks the file's leading bytes to pick the path, then LayPieces
 * loads one font per page, sizes and places each piece from its normalised box, and SaveAsCopy
 * streams the result to disk. Every PDFium call runs inside a lock on PdfiumNative.Gate, so these
 * methods can be called from several threads but run one at a time. The read-back methods reopen a
 * finished PDF and return its extracted text, character rectangles and object counts, and
 * EveryPieceAppearsIn checks that text against the pieces.
 */
using System.Runtime.InteropServices;
using System.Text;
using BigOcr.Json;
using BigOcr.Table;

namespace BigOcr.Pdf;

public static class Ocr2Pdf
{
    /// <summary>
    /// These are the PDF text render modes: 3 draws nothing but keeps the text searchable and
    /// selectable, and 0 fills the glyphs so they are seen.
    /// </summary>
    public const int TextRenderModeInvisible = 3;
    public const int TextRenderModeFill = 0;
    /// <summary>
    /// These match PDFium's font type and page object type codes: FontTypeTrueType is passed to
    /// FPDFText_LoadFont, and the object type codes are compared against FPDFPageObj_GetType in
    /// ReadBackPage.
    /// </summary>
    private const int FontTypeTrueType = 2;
    private const int PageObjectTypeText = 1;
    private const int PageObjectTypeImage = 3;
    private const int PageObjectTypePath = 2;
    /// <summary>
    /// TailHyphenAppearsIn puts this character in place of a trailing hyphen, because that is the
    /// character the existing comment says pdfium returns for it.
    /// </summary>
    private const char NoUnicode = '\uFFFE';

    /// <summary>
    /// Text is what gets drawn and may carry the separator that follows a word, while Verify holds
    /// only the bare word. Box is given as fractions of the page size, and LayPieces multiplies it
    /// by the page width and height.
    /// </summary>
    public readonly record struct Piece(string Text, Box Box, string? Verify = null)
    {
        /// <summary>씨앗이 붙잡을 때 쓰는 글자. Verify 가 없으면 Text 를 쓴다.</summary>
        public string Wanted => Verify ?? Text;
    }

    public enum SourceKind { Pdf, Jpeg, Unsupported }

    /// <summary>워드가 붙어 있으면 워드를 그대로 쓴다(토큰 수가 textBox 와 맞는다).
    /// 워드가 없으면 줄 전체를 한 조각으로 쓴다.</summary>
    public static IReadOnlyList<Piece> PiecesFor(ReadPage page)
    {
        // Pieces follow the page's line order. Lines with no words and no text add nothing, so an
        // empty page yields an empty list.
        var pieces = new List<Piece>();
        foreach (var line in page.Lines)
        {
            if (line.HasWords)
                pieces.AddRange(WordPieces(line));
            else if (line.Text.Length > 0)
                pieces.Add(new Piece(line.Text, line.Box));
        }
        return pieces;
    }

    /// <summary>워드를 그대로 쓰면 토큰 사이의 공백이 사라진다(공백은 토큰이 아니다).
    /// 워드 경계는 줄 텍스트의 어디인가 — 워드와 워드 사이의 글자를 앞 워드에 붙인다.
    /// 경계를 못 찾으면(정규화가 뒤섞은 경우) 사이 글자 없이 워드만 쓴다.</summary>
    private static List<Piece> WordPieces(ReadLine line)
    {
        // Words with empty text are dropped before separators are matched, so they produce no
        // piece and do not move the search cursor.
        var words = new List<ReadWord>();
        foreach (var w in line.Words)
            if (w.Text.Length > 0) words.Add(w);
        if (words.Count == 0) return new List<Piece>();

        // When this is null, each piece's Text is the bare word, and the spaces between words are
        // missing from the drawn layer.
        var sep = SeparatorsIn(line.Text, words);
        var pieces = new List<Piece>(words.Count);
        for (var i = 0; i < words.Count; i++)
        {
            // 씨앗이 잡는 글자는 워드와 같다.
            var text = words[i].Text + (sep is null ? string.Empty : sep[i]);
            pieces.Add(new Piece(text, words[i].Box, words[i].Text));
        }
        return pieces;
    }

    /// <summary>
    /// Finds each word in order in the line text, starting the search where the previous word
    /// ended, and returns the characters between words. For the line "ab, cd" with words "ab" and
    /// "cd", the first word is found at 0 and the cursor moves to 2. The second word is found at 4,
    /// so seps[0] is ", ", the cursor moves to 6, and seps[1] is "".
    /// </summary>
    private static string[]? SeparatorsIn(string lineText, List<ReadWord> words)
    {
        var seps = new string[words.Count];
        var cursor = 0;
        for (var i = 0; i < words.Count; i++)
        {
            var at = lineText.IndexOf(words[i].Text, cursor, StringComparison.Ordinal);
            if (at < 0) return null;
            // Text before the first word has no piece to attach to, so any leading characters make
            // the whole split fail.
            if (i == 0 && at != 0) return null;
            if (i > 0) seps[i - 1] = lineText[cursor..at];
            cursor = at + words[i].Text.Length;
        }
        // Whatever follows the last word, such as trailing punctuation or spaces, goes on the last
        // piece.
        seps[words.Count - 1] = lineText[cursor..];
        return seps;
    }

    /// <summary>씨앗이 붙잡을 글자가 되돌려 읽은 글자층에 들어 있는가.</summary>
    public static bool EveryPieceAppearsIn(IReadOnlyList<Piece> pieces, string back, out string? missing)
    {
        // The back text is folded only once, and only after some piece fails the exact match.
        string? folded = null;
        foreach (var p in pieces)
        {
            var wanted = p.Wanted;
            // Three matches are tried in turn: an exact ordinal match, a match after runs of
            // spaces in both strings are folded to one, and a match after a trailing hyphen is
            // swapped for NoUnicode. Pieces with empty Wanted always pass.
            if (wanted.Length == 0 || back.Contains(wanted, StringComparison.Ordinal)) continue;
            folded ??= FoldSpaceRuns(back);
            if (folded.Contains(FoldSpaceRuns(wanted), StringComparison.Ordinal)) continue;
            // 줄 끝의 붙임표는 pdfium 이 줄매듭표식으로 되돌려 읽는다.
            if (TailHyphenAppearsIn(wanted, folded)) continue;
            // Stops at the first piece that is not found and reports its Wanted text. Later pieces
            // are not checked.
            missing = wanted;
            return false;
        }
        missing = null;
        return true;
    }

    /// <summary>연달아 놓인 공백을 하나로 접는다.</summary>
    private static string FoldSpaceRuns(string s)
    {
        // Returns the same string when it has no double space, so the common case builds nothing
        // new.
        if (s.IndexOf("  ", StringComparison.Ordinal) < 0) return s;
        var sb = new StringBuilder(s.Length);
        var lastWasSpace = false;
        foreach (var ch in s)
        {
            if (ch == ' ' && lastWasSpace) continue;
            sb.Append(ch);
            lastWasSpace = ch == ' ';
        }
        return sb.ToString();
    }

    /// <summary>마지막 붙임표를 pdfium 의 글자 되돌림이 내놓는 줄매듭표식으로 옮긴 글이 들어 있는가.</summary>
    private static bool TailHyphenAppearsIn(string wanted, string foldedBack)
    {
        // Only the last character is checked. Callers pass only non-empty strings here, because
        // EveryPieceAppearsIn skips empty Wanted first.
        if (wanted[^1] != '-') return false;
        var stem = FoldSpaceRuns(wanted);
        // For example, "infor-" becomes "infor" followed by NoUnicode, and that string is then
        // searched for in the folded back text.
        var expected = stem[..^1] + NoUnicode;
        return foldedBack.Contains(expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Concatenates every page's pieces in page order, which matches the order the text is read
    /// back in when checking a whole document.
    /// </summary>
    public static IReadOnlyList<Piece> PiecesFor(ReadDoc doc)
    {
        var pieces = new List<Piece>();
        foreach (var p in doc.Pages)
            pieces.AddRange(PiecesFor(p));
        return pieces;
    }

    /// <summary>판정 모드: 주어진 위치에 텍스트를 얹은 PDF 조각을 만든다.</summary>
    public static void WriteSpike(string outPdf, double pageWidth, double pageHeight, IReadOnlyList<Piece> pieces,
        TextLayerOptions? options = null)
    {
        // Builds a one-page PDF of the given size with only the text layer, with no source page or
        // image, and writes it to outPdf.
        var o = options ?? new TextLayerOptions();
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) throw new InvalidOperationException("FPDF_CreateNewDocument 실패");
            try
            {
                var page = PdfiumNative.FPDFPage_New(doc, 0, pageWidth, pageHeight);
                if (page == IntPtr.Zero) throw new InvalidOperationException("FPDFPage_New 실패");
                try
                {
                    // The page is closed before saving, so GenerateContent must run first, or the
                    // new text objects are not written into the page content.
                    LayPieces(doc, page, pageWidth, pageHeight, pieces, o);
                    if (PdfiumNative.FPDFPage_GenerateContent(page) == 0) throw new InvalidOperationException("FPDFPage_GenerateContent 실패");
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
                SaveAsCopy(doc, outPdf);
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    /// <summary>원본 파일이 PDF 인지 JPEG 인지 내용으로 가른다.
    /// 확장자로 가르지 않는다 — 확장자는 흔히 틀린다.</summary>
    public static SourceKind KindOf(string path)
    {
        // Only up to the first 8 bytes are read. A PDF starts with "%PDF" and a JPEG with the
        // bytes FF D8 FF. Any other file, including one too short to hold a signature, is
        // Unsupported.
        Span<byte> head = stackalloc byte[8];
        int got;
        using (var fs = File.OpenRead(path)) got = fs.Read(head);
        if (got >= 5 && head[0] == '%' && head[1] == 'P' && head[2] == 'D' && head[3] == 'F') return SourceKind.Pdf;
        if (got >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return SourceKind.Jpeg;
        return SourceKind.Unsupported;
    }

    /// <summary>원본의 페이지 위에 판독을 얹어 새 PDF 로 저장한다(제품 경로, 규격서 9.1·12).</summary>
    public static int LayOver(string source, ReadDoc read, string outPdf, TextLayerOptions? options = null)
        => KindOf(source) switch
        {
            SourceKind.Pdf => LayOverPdf(source, read, outPdf, options),
            SourceKind.Jpeg => LayOverJpeg(source, read, outPdf, options),
            _ => throw new InvalidOperationException(
                "원본이 PDF 도 JPEG 도 아니다: " + source + "  (PNG·BMP·TIFF·GIF 는 JPEG 캐리어로 옮겨서 넘겨야 합니다 — BigOcrEngine 이 그것을 합니다)")
        };

    /// <summary>
    /// Opens the source PDF, draws each read page onto the page at the same index, and saves a copy
    /// to outPdf, leaving the source file as it was. Pages with no read page keep only their
    /// original content. Returns how many pieces were placed across all pages.
    /// </summary>
    private static int LayOverPdf(string sourcePdf, ReadDoc read, string outPdf, TextLayerOptions? options)
    {
        var o = options ?? new TextLayerOptions();
        var total = 0;
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_LoadDocument(sourcePdf, IntPtr.Zero);
            if (doc == IntPtr.Zero) throw new InvalidOperationException("원본 PDF 를 못 열었습니다: " + sourcePdf);
            try
            {
                var n = PdfiumNative.FPDF_GetPageCount(doc);
                foreach (var page in read.Pages)
                {
                    // A read page whose index is outside the source's page count aborts the whole
                    // run before anything is saved.
                    if (page.Index < 0 || page.Index >= n)
                        throw new InvalidOperationException($"판독 JSON 의 page index={page.Index} 가 원본 {n}쪽 밖입니다");
                    var p = PdfiumNative.FPDF_LoadPage(doc, page.Index);
                    if (p == IntPtr.Zero) throw new InvalidOperationException("FPDF_LoadPage 실패: " + page.Index);
                    try
                    {
                        // Page size comes from the source page in points, so the normalised boxes
                        // scale to that page's own size.
                        var w = PdfiumNative.FPDF_GetPageWidth(p);
                        var h = PdfiumNative.FPDF_GetPageHeight(p);
                        total += LayPieces(doc, p, w, h, PiecesFor(page), o);
                        if (PdfiumNative.FPDFPage_GenerateContent(p) == 0) throw new InvalidOperationException("FPDFPage_GenerateContent 실패: " + page.Index);
                    }
                    finally { PdfiumNative.FPDF_ClosePage(p); }
                }
                SaveAsCopy(doc, outPdf);
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
        return total;
    }

    /// <summary>JPEG 는 글자를 담지 않는다. 그림을 페이지로 삼고 첫 쪽의 판독을 글자층으로 얹는다.</summary>
    private static int LayOverJpeg(string sourceJpeg, ReadDoc read, string outPdf, TextLayerOptions? options)
    {
        var o = options ?? new TextLayerOptions();
        // The JPEG's own pixel size and DPI set the page size. Only the first read page is drawn,
        // and any other read pages are ignored.
        var jpeg = File.ReadAllBytes(sourceJpeg);
        if (!Jpeg.TryReadHeader(jpeg, out var pxW, out var pxH, out var dpiX, out var dpiY))
            throw new InvalidOperationException("JPEG 의 크기를 못 읽었습니다: " + sourceJpeg);

        // 쪽 크기: 옵션에 DPI 가 있으면 그것으로, 없으면 그림이 들고 있는 DPI 로 px 를 pt 로 옮긴다.
        var dpi = o.ImageDpi > 0 ? o.ImageDpi : 0.0;
        // Points are 1/72 inch. For example, 2480 px at 300 dpi gives 2480 × 72 / 300 = 595.2 pt.
        // A positive ImageDpi in the options replaces both the horizontal and vertical DPI from
        // the header.
        var pageW = pxW * 72.0 / (dpi > 0 ? dpi : dpiX);
        var pageH = pxH * 72.0 / (dpi > 0 ? dpi : dpiY);
        var first = read.Pages.Count > 0 ? read.Pages[0] : null;
        var readPx = first?.Size;
        // When the OCR ran on an image of a different size, the boxes still scale to this page.
        // The mismatch is only reported through OnNote and does not stop the run. A difference of
        // up to 1 px is tolerated.
        if (readPx is not null && readPx.Unit == "px"
            && (Math.Abs(readPx.W - pxW) > 1 || Math.Abs(readPx.H - pxH) > 1))
            o.OnNote?.Invoke($"판독은 {readPx.W}x{readPx.H}px 를 봤는데 이 그림은 {pxW}x{pxH}px 다");

        var total = 0;
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) throw new InvalidOperationException("FPDF_CreateNewDocument 실패");
            try
            {
                var page = PdfiumNative.FPDFPage_New(doc, 0, pageW, pageH);
                if (page == IntPtr.Zero) throw new InvalidOperationException("FPDFPage_New 실패");
                try
                {
                    PlaceJpeg(doc, page, jpeg, pageW, pageH);
                    if (first is not null)
                        total = LayPieces(doc, page, pageW, pageH, PiecesFor(first), o);
                    if (PdfiumNative.FPDFPage_GenerateContent(page) == 0)
                        throw new InvalidOperationException("FPDFPage_GenerateContent 실패");
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
                SaveAsCopy(doc, outPdf);
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
        return total;
    }

    /// <summary>The source page rendered for ink measurement: a PDF page as it is, a JPEG (one
    /// page only) placed on a page of its own size first; null for any other page.</summary>
    public static PageRaster? RasterOfSource(string source, int index, TextLayerOptions o)
    {
        var kind = KindOf(source);
        if (kind == SourceKind.Pdf) return PdfRaster.Render(source, index);
        var jpeg = File.ReadAllBytes(source);
        if (kind != SourceKind.Jpeg || index != 0 || !Jpeg.TryReadHeader(jpeg, out var pxW, out var pxH, out var dpiX, out var dpiY)) return null;
        double w = pxW * 72.0 / (o.ImageDpi > 0 ? o.ImageDpi : dpiX), h = pxH * 72.0 / (o.ImageDpi > 0 ? o.ImageDpi : dpiY);
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) return null;
            try
            {
                var page = PdfiumNative.FPDFPage_New(doc, 0, w, h);
                if (page == IntPtr.Zero) return null;
                try
                {
                    PlaceJpeg(doc, page, jpeg, w, h);
                    PdfiumNative.FPDFPage_GenerateContent(page);
                    return PdfRaster.RenderOpenPage(page, PdfRaster.DefaultDpi);
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    /// <summary>JPEG 를 페이지에 깐다. 글자보다 먼저 넣어 글자가 그림에 덮이지 않게 한다.</summary>
    private static void PlaceJpeg(IntPtr doc, IntPtr page, byte[] jpeg, double pageW, double pageH)
    {
        // If loading fails, the image object is destroyed here because it was never inserted into
        // the page. Once inserted, it belongs to the page.
        var img = PdfiumNative.FPDFPageObj_NewImageObj(doc);
        if (img == IntPtr.Zero) throw new InvalidOperationException("FPDFPageObj_NewImageObj 실패");

        // 바이트는 콜백이 불리는 동안만 핀으로 고정한다.
        var pin = GCHandle.Alloc(jpeg, GCHandleType.Pinned);
        // PDFium pulls the JPEG through this callback in blocks. A request that runs past the end
        // of the array returns 0, which PDFium takes as a read failure.
        PdfiumNative.FpdfGetBlockDelegate reader = (_, position, buf, size) =>
        {
            if (position + size > (uint)jpeg.Length) return 0;
            Marshal.Copy(jpeg, (int)position, buf, (int)size);
            return 1;
        };
        var fa = new PdfiumNative.FPDF_FILEACCESS
        {
            m_FileLen = (uint)jpeg.Length,
            m_GetBlock = Marshal.GetFunctionPointerForDelegate(reader),
            m_Param = IntPtr.Zero
        };
        var faPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PdfiumNative.FPDF_FILEACCESS>());
        try
        {
            Marshal.StructureToPtr(fa, faPtr, false);
            // Passing no pages and a count of 0 loads the data into only this image object,
            // without refreshing any page.
            if (PdfiumNative.FPDFImageObj_LoadJpegFileInline(IntPtr.Zero, 0, img, faPtr) == 0)
            {
                PdfiumNative.FPDFPageObj_Destroy(img);
                throw new InvalidOperationException("FPDFImageObj_LoadJpegFileInline 실패 (JPEG 를 pdfium 이 거부했습니다)");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(faPtr);
            if (pin.IsAllocated) pin.Free();
            // Keeps the delegate reachable until the native load has returned, because the
            // function pointer in the struct does not keep the delegate alive on its own.
            GC.KeepAlive(reader);
        }

        // 단위 정사각형인 그림을 페이지 크기로 늘려 깐다.
        PdfiumNative.FPDFPageObj_Transform(img, pageW, 0, 0, pageH, 0, 0);
        PdfiumNative.FPDFPage_InsertObject(page, img);
    }

    /// <summary>글자줄의 가로비율 — 글자 폭 합을 상자의 너비에 맞춘다. 1/8~8배를 벗어나면 맞추지 않는다.</summary>
    private static double HorizontalScale(Piece p, TrueType.Metrics? metrics, double size, double pageW, TextLayerOptions o)
    {
        // Returns 1, meaning no scaling, when fitting is off, there are no metrics (such as with a
        // standard font), the word is empty, or either width is zero.
        if (!o.FitWidth || metrics is null) return 1.0;
        // 워드 사이에 붙인 글자는 폭 계산에서 뺀다.
        var w = p.Wanted;
        if (w.Length == 0) return 1.0;
        // Only Wanted is measured, so separators added after a word do not count toward the width
        // being fitted. For example, a word 2 em wide at size 10 is 20 pt. In a box 0.1 of a 600
        // pt page, which is 60 pt, the ratio is 3.
        var widthPt = metrics.WidthEm(w) * size;
        var target = p.Box.W * pageW;
        if (widthPt <= 0 || target <= 0) return 1.0;
        var ratio = target / widthPt;
        // Ratios outside 1/8 to 8 are treated as bad measurements, and the text is left at its
        // natural width.
        return ratio is >= 1.0 / 8.0 and <= 8.0 ? ratio : 1.0;
    }

    /// <summary>검출기가 상자를 <paramref name="ratio"/> 로 부풀렸다고 보고, 부풀리기 전의 높이를 되돌려 놓는다.
    /// 풀 수 없으면 받은 높이를 그대로 돌려준다.</summary>
    public static double UnclippedHeight(double grownW, double grownH, double ratio)
    {
        // Undoes a growth that adds the same margin d to every side, so the width minus the height
        // stays the same before and after. Bisection on the height then finds the original size
        // that the grown box came from.
        if (ratio <= 0 || grownH <= 0 || grownW <= 0) return grownH;
        // 부풀린 폭 d = w·h·r / (2·(w+h)), 부풀린 높이 = h + 2d 를 이분법으로 푼다.
        var deficit = grownW - grownH; // w - h
        var lo = 0.0;
        var hi = grownH;
        // Sixty halvings of a range no wider than grownH narrow the result far below any useful
        // fraction of a point.
        for (var k = 0; k < 60; k++)
        {
            var mid = (lo + hi) / 2;
            var inner = mid + deficit;     // 부풀리기 전의 폭
            // A trial height that would give a width of zero or less is too small, so the search
            // moves up.
            if (inner <= 0) { lo = mid; continue; }
            var cw = inner * mid * ratio / (2 * (inner + mid));
            // The grown height rises as the trial height rises, so undershooting grownH raises lo.
            // For example, with a 125×45 box and ratio 1.5, the search finds 20 (the width is 100
            // and d is 12.5, so 20 + 25 = 45).
            if (mid + 2 * cw < grownH) lo = mid; else hi = mid;
        }
        var un = (lo + hi) / 2;
        // Results that are too small, or that are not smaller than the grown height, are taken as
        // having no solution, and the box height is kept.
        return un > 0.01 && un < grownH ? un : grownH;
    }

    /// <summary>Pieces 를 페이지에 그린다(순수 마스터 경로 — 어떤 엔진의 지오메트리도 타지 않는다).
    /// <paramref name="ink"/> 가 오면 그 글자가 실제로 덮은 세로 구간이 상자보다 클 때에는 그쪽을 쓴다 —
    /// 위치의 마스터를 흔들지 않는 범위에서만: 이 값은 크기에만 들어간다.</summary>
    internal static int LayPieces(IntPtr doc, IntPtr page, double pageW, double pageH, IReadOnlyList<Piece> pieces,
        TextLayerOptions o, PageRaster? ink = null)
    {
        // One font handle serves every piece on this page and is closed in the finally block once
        // they are placed. Missing glyphs and subsetting are worked out for this page's pieces
        // only.
        var font = LoadFont(doc, o, pieces, out var metrics);
        if (font == IntPtr.Zero) throw new InvalidOperationException("폰트를 못 실었습니다");
        var renderMode = o.VisibleText ? TextRenderModeFill : TextRenderModeInvisible;
        // Counts only the pieces actually inserted. Empty pieces are skipped.
        var n = 0;
        try
        {
            foreach (var p in pieces)
            {
                if (p.Text.Length == 0) continue;
                var hPt = p.Box.H * pageH;
                var x = p.Box.X * pageW;
                // PDF 좌표: y 는 페이지 하단에서 시작, 글자의 아래선을 상자 아래선에 맞춘다.
                var y = pageH - (p.Box.Y + p.Box.H) * pageH;
                // For invisible text the font size is the box height, with a floor of 1 pt, and
                // the width is matched by stretching the glyphs horizontally.
                var size = (float)Math.Max(1.0, hPt);
                var xScale = 1.0;
                // Visible text is never stretched: its size is set from the glyphs' ink height,
                // and it may only be shrunk to fit the width.
                if (o.VisibleText)
                {
                    var grownPt = p.Box.W * pageW; // 줄의 늘어난 폭
                    // 검출기가 부풀린 상자라면 부풀리기 전의 높이로 되돌린다.
                    var heightPt = UnclippedHeight(grownPt, hPt, o.DetUnclipRatio);
                    // 그림에서 읽은 글자 높이가 더 크면 그쪽을 쓴다.
                    if (ink is not null && InkScan.HeightIn(ink, p.Box) is { } inkFrac && inkFrac * pageH > heightPt)
                        heightPt = inkFrac * pageH;
                    if (metrics is not null && metrics.InkEm(p.Text, out var iTop, out var iBottom) && iTop - iBottom > 0.05)
                    {
                        // Scales so that the ink span of this text, from its top to its bottom in
                        // em, fills the chosen height. For example, with a height of 18 pt and ink
                        // from −0.2 to 0.7 em, the size is 18 / 0.9 = 20.
                        size = (float)Math.Max(1.0, heightPt / (iTop - iBottom));
                        var fit = HorizontalScale(p, metrics, size, pageW, o);
                        // A fit below 1 means the text would run wider than its box, so the size
                        // is reduced. A fit above 1 is ignored so the text never grows past its
                        // ink height.
                        if (fit > 0 && fit < 1) size = (float)Math.Max(1.0, size * fit);
                        // Moves the baseline so the ink sits centred in the box. With hPt = 20,
                        // size = 20 and ink from −0.2 to 0.7, the offset is (20 − 18) / 2 + 4 = 5
                        // pt, so the ink runs from 1 pt to 19 pt above the box bottom.
                        var baselineShift = (hPt - (iTop - iBottom) * size) / 2 - iBottom * size;
                        y += baselineShift;
                    }
                    else
                    {
                        var fit = HorizontalScale(p, metrics, size, pageW, o);
                        if (fit > 0 && fit < 1) size = (float)Math.Max(1.0, size * fit);
                    }
                }
                else
                {
                    xScale = HorizontalScale(p, metrics, size, pageW, o);
                }
                var obj = PdfiumNative.FPDFPageObj_CreateTextObj(doc, font, size);
                if (obj == IntPtr.Zero) throw new InvalidOperationException("FPDFPageObj_CreateTextObj 실패");
                // If any setting fails, the text object is destroyed before it is inserted, so a
                // failure leaves no half-made object on the page. Pieces inserted earlier stay on
                // the page.
                var ok = PdfiumNative.FPDFText_SetText(obj, p.Text) != 0;
                ok &= PdfiumNative.FPDFTextObj_SetTextRenderMode(obj, renderMode) != 0;
                if (o.VisibleText) ok &= PdfiumNative.FPDFPageObj_SetFillColor(obj, 0, 0, 0, 255) != 0;
                if (!ok) { PdfiumNative.FPDFPageObj_Destroy(obj); throw new InvalidOperationException("텍스트/렌더모드 설정 실패"); }
                // 변환: [수평비율, 0, 0, 세로비율, x, y]
                PdfiumNative.FPDFPageObj_Transform(obj, xScale, 0, 0, 1, x, y);
                PdfiumNative.FPDFPage_InsertObject(page, obj);
                n++;
            }
        }
        finally { PdfiumNative.FPDFFont_Close(font); }
        return n;
    }

    /// <summary>폰트에 없는 글자를 한 번에 집계해 알린다(보이는 층은 그 글자를 그림에 그리지 못했고, 보이지 않는 층에서도 검색·복사·추출에 빠진다).
    /// 목록이 길면 앞쪽 몇 자만 붙인다 — 한 줄을 이유로 창을 통째로 막지는 않는다(확인 창에서 읽힌다).</summary>
    private static void NoteGlyphsTheFontLacks(TrueType.Metrics metrics, IReadOnlyList<Piece> pieces, TextLayerOptions o)
    {
        if (o.OnNote is null) return;
        var missing = new List<int>();
        foreach (var cp in CodepointsOf(pieces))
        {
            // Space, line feed and tab are left out of the missing list because the existing
            // comment says they take up room even without a glyph.
            if (cp == 0x20 || cp == 0x0A || cp == 0x09) continue; // 글리프가 없어도 그려질 자리가 있다
            if (!metrics.HasGlyph(cp)) missing.Add(cp);
        }
        if (missing.Count == 0) return;

        missing.Sort();
        var sb = new StringBuilder();
        // At most 12 are listed, in code point order. Each is shown as the character followed by
        // its code point in hex, with at least four digits. More than 12 adds an ellipsis, and the
        // count in the note still gives the full total.
        for (var i = 0; i < missing.Count && i < 12; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(char.ConvertFromUtf32(missing[i])).Append("(U+").Append(missing[i].ToString("X4")).Append(')');
        }
        if (missing.Count > 12) sb.Append(" …");
        o.OnNote($"이 폰트에 없는 글자 {missing.Count}자 — 텍스트층에 안 담깁니다(검색·복사 안 됨 · 보이지 않는 층이라 눈에는 안 띕니다): {sb}");
    }

    private static IntPtr LoadFont(IntPtr doc, TextLayerOptions o, IReadOnlyList<Piece> pieces, out TrueType.Metrics? metrics)
    {
        metrics = null;
        // With no TrueType path, a standard PDF font is loaded, and the metrics stay null, which
        // turns off width fitting and the missing-glyph check.
        if (string.IsNullOrEmpty(o.TtfPath))
            return PdfiumNative.FPDFText_LoadStandardFont(doc, o.StandardFont);

        var bytes = File.ReadAllBytes(o.TtfPath);
        metrics = TrueType.Metrics.Open(bytes);
        if (metrics is null && o.FitWidth) o.OnNote?.Invoke("폰트 폭을 못 읽었습니다(폭 맞춤 없이 얹습니다)");
        // The missing-glyph check runs on the full font before subsetting, so the report covers
        // glyphs the font itself lacks.
        if (metrics is not null) NoteGlyphsTheFontLacks(metrics, pieces, o);
        if (o.SubsetFont)
        {
            // A subset built from this page's code points makes the embedded font smaller. If
            // subsetting fails, the full font is embedded and the failure is reported through
            // OnNote.
            var sub = TrueType.Subset(bytes, CodepointsOf(pieces), out var error);
            if (sub is not null) bytes = sub;
            else o.OnNote?.Invoke("폰트를 못 깎았습니다(통째로 싣습니다): " + error);
        }
        return PdfiumNative.FPDFText_LoadFont(doc, bytes, (uint)bytes.Length,
            FontTypeTrueType, 1 /*CIDInit*/);
    }

    private static HashSet<int> CodepointsOf(IReadOnlyList<Piece> pieces)
    {
        var set = new HashSet<int>();
        foreach (var p in pieces)
        {
            var t = p.Text;
            for (var i = 0; i < t.Length; i++)
            {
                // Surrogate pairs become one code point. A lone surrogate is added as its own
                // UTF-16 value.
                if (char.IsHighSurrogate(t[i]) && i + 1 < t.Length && char.IsLowSurrogate(t[i + 1]))
                {
                    set.Add(char.ConvertToUtf32(t[i], t[i + 1]));
                    i++;
                }
                else set.Add(t[i]);
            }
        }
        return set;
    }

    internal static void SaveAsCopy(IntPtr doc, string outPdf)
    {
        // FileMode.Create replaces any existing file at outPdf, and the stream is closed when the
        // method returns.
        using var fs = new FileStream(outPdf, FileMode.Create, FileAccess.Write, FileShare.None);
        // PDFium hands over the output in blocks. Each block is copied out of native memory and
        // written straight to the file, and a nonzero return tells PDFium to go on.
        PdfiumNative.FpdfWriteBlockDelegate write = (_, pData, size) =>
        {
            if (size == 0) return 1;
            var buf = new byte[size];
            Marshal.Copy(pData, buf, 0, (int)size);
            fs.Write(buf, 0, buf.Length);
            return 1;
        };
        var fw = new PdfiumNative.FPDF_FILEWRITE
        {
            version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(write)
        };
        var fwPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PdfiumNative.FPDF_FILEWRITE>());
        try
        {
            Marshal.StructureToPtr(fw, fwPtr, false);
            if (PdfiumNative.FPDF_SaveAsCopy(doc, fwPtr, 0) == 0) throw new InvalidOperationException("FPDF_SaveAsCopy 실패");
        }
        finally
        {
            Marshal.FreeHGlobal(fwPtr);
            // Keeps the write delegate reachable until FPDF_SaveAsCopy has returned, for the same
            // reason as the reader in PlaceJpeg.
            GC.KeepAlive(write);
        }
    }

    /// <summary>첫 페이지의 글자층에서 처음 나오는 <paramref name="needle"/> 이 차지하는 사각형들을 돌려준다.</summary>
    public static IReadOnlyList<(double L, double T, double R, double B)> RectsForSubstring(string pdfPath, string needle)
    {
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_LoadDocument(pdfPath, IntPtr.Zero);
            if (doc == IntPtr.Zero) throw new InvalidOperationException("PDF 를 못 열었습니다: " + pdfPath);
            try
            {
                var page = PdfiumNative.FPDF_LoadPage(doc, 0);
                if (page == IntPtr.Zero) throw new InvalidOperationException("FPDF_LoadPage(0) 실패");
                try
                {
                    var text = PdfiumNative.FPDFText_LoadPage(page);
                    if (text == IntPtr.Zero) throw new InvalidOperationException("FPDFText_LoadPage 실패");
                    try
                    {
                        var total = PdfiumNative.FPDFText_CountChars(text);
                        if (total <= 0) return Array.Empty<(double, double, double, double)>();

                        // The buffer holds one UTF-16 unit per character plus a terminator. The
                        // count returned includes that terminator, so one is taken off before
                        // decoding.
                        var buf = new byte[(total + 1) * 2];
                        var got = PdfiumNative.FPDFText_GetText(text, 0, total, buf);
                        var all = Encoding.Unicode.GetString(buf, 0, Math.Max(0, got - 1) * 2);
                        // Only the first match on page 0 is used, by ordinal comparison. No match,
                        // or a page with no text, returns an empty list.
                        var at = all.IndexOf(needle, StringComparison.Ordinal);
                        if (at < 0) return Array.Empty<(double, double, double, double)>();

                        // The character index and length are passed straight from the decoded
                        // string. The rectangles come back in page coordinates, in the order left,
                        // top, right, bottom.
                        var n = PdfiumNative.FPDFText_CountRects(text, at, needle.Length);
                        var rects = new List<(double, double, double, double)>();
                        for (var i = 0; i < n; i++)
                            if (PdfiumNative.FPDFText_GetRect(text, i, out var l, out var t, out var r, out var b) != 0)
                                rects.Add((l, t, r, b));
                        return rects;
                    }
                    finally { PdfiumNative.FPDFText_ClosePage(text); }
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }

    public static PdfReadBack ReadBackFirstPage(string pdfPath) => ReadBackPage(pdfPath, 0);

    public static PdfReadBack ReadBackPage(string pdfPath, int index)
    {
        lock (PdfiumNative.Gate)
        {
            var doc = PdfiumNative.FPDF_LoadDocument(pdfPath, IntPtr.Zero);
            if (doc == IntPtr.Zero) throw new InvalidOperationException("만든 PDF 를 못 열었습니다: " + pdfPath);
            try
            {
                var page = PdfiumNative.FPDF_LoadPage(doc, index);
                if (page == IntPtr.Zero) throw new InvalidOperationException("FPDF_LoadPage(" + index + ") 실패");
                try
                {
                    // Collects one render mode per text object, in page object order, along with
                    // counts of image and path objects, so callers can check that the text is
                    // invisible or visible and that the scan image is there.
                    var render = new List<int>();
                    int imageCount = 0, pathCount = 0;
                    var pathRects = new List<(double, double, double, double)>();
                    var objCount = PdfiumNative.FPDFPage_CountObjects(page);
                    for (var i = 0; i < objCount; i++)
                    {
                        var obj = PdfiumNative.FPDFPage_GetObject(page, i);
                        if (obj == IntPtr.Zero) continue;
                        var ty = PdfiumNative.FPDFPageObj_GetType(obj);
                        if (ty == PageObjectTypeText) render.Add(PdfiumNative.FPDFTextObj_GetTextRenderMode(obj));
                        else if (ty == PageObjectTypeImage) imageCount++;
                        else if (ty == PageObjectTypePath)
                        {
                            pathCount++;
                            if (PdfiumNative.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) != 0)
                                pathRects.Add((l, b, r, t));
                        }
                    }

                    var text = PdfiumNative.FPDFText_LoadPage(page);
                    if (text == IntPtr.Zero) throw new InvalidOperationException("FPDFText_LoadPage 실패");
                    try
                    {
                        var total = PdfiumNative.FPDFText_CountChars(text);
                        // A page with no characters reads back as an empty string with no
                        // rectangles, not as an error.
                        var s = "";
                        if (total > 0)
                        {
                            var buf = new byte[(total + 1) * 2];
                            var got = PdfiumNative.FPDFText_GetText(text, 0, total, buf);
                            var len = Math.Max(0, got - 1);
                            s = Encoding.Unicode.GetString(buf, 0, len * 2);
                        }
                        var rects = new List<(double, double, double, double)>();
                        if (total > 0)
                        {
                            // The rectangles cover the whole page's text, one for each run of
                            // characters that PDFium groups together, rather than one per
                            // character.
                            var n = PdfiumNative.FPDFText_CountRects(text, 0, total);
                            for (var i = 0; i < n; i++)
                                if (PdfiumNative.FPDFText_GetRect(text, i, out var l, out var t, out var r, out var b) != 0)
                                    rects.Add((l, t, r, b));
                        }
                        return new PdfReadBack { Text = s, Rects = rects, TextRenderModes = render, ImageCount = imageCount, PathCount = pathCount, PathRects = pathRects, PageWidth = PdfiumNative.FPDF_GetPageWidth(page), PageHeight = PdfiumNative.FPDF_GetPageHeight(page) };
                    }
                    finally { PdfiumNative.FPDFText_ClosePage(text); }
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
    }
}
