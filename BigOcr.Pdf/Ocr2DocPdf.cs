/*
 * Builds a new PDF without page images, on which each read page gets optional table rules and
 * visible text runs. WriteTextPdf creates one PDFium document under a shared lock. For each page
 * it draws cell rectangles from a Grid rebuilt out of cell line boxes, then leaves text placement,
 * content generation and saving to Ocr2Pdf helpers. Grid.Build measures column and row extents
 * from single-span cells, and Boundaries turns them into ordered 0-to-1 edges.
 */
using BigOcr.Json;

namespace BigOcr.Pdf;

/// <summary>글자층 PDF — 읽은 결과의 글줄을 그림 없이 보이는 글자로 깔고, 원하면 표 선을 긋는다. 글줄 배치와 저장은 Ocr2Pdf 와 같은 마무리를 쓴다.</summary>
public static partial class Ocr2DocPdf
{
    // 표 선 굵기(pt).
    private const float RuleWidth = 0.6f;
    // 표 바깥쪽 경계의 여유 — 칸에 실린 줄이 칸 테두리에 딱 붙으면 경계선이 글자를 물 수 있다.
    private const double Pad = 0.006;

    /// <param name="source">분석한 파일(PDF 또는 원본 이미지).</param>
    /// <param name="read">읽은 결과(.json).</param>
    /// <param name="outPdf">결과 글자층 PDF.</param>
    public static int WriteTextPdf(string source, ReadDoc read, string outPdf, TextLayerOptions? options = null)
    {
        // Options are init-only, so forcing visible text means building a new instance through
        // Copy.
        var o = options ?? new TextLayerOptions();
        // 원본 그림을 깔지 않으므로 글자는 보이게 싣는다.
        if (!o.VisibleText) o = Copy(o, true);
        (double W, double H)[] pages = PageSizes(source, read, o);
        int runs = 0;
        // PDFium is not thread-safe, so document creation, every page edit and the save all run
        // inside the shared gate.
        lock (PdfiumNative.Gate)
        {
            nint doc = PdfiumNative.FPDF_CreateNewDocument();
            if (doc == nint.Zero) throw new InvalidOperationException("FPDF_CreateNewDocument 실패");
            try
            {
                for (int p = 0; p < read.Pages.Count; p++)
                {
                    ReadPage rp = read.Pages[p];
                    (double pw, double ph) = pages[p];
                    nint page = PdfiumNative.FPDFPage_New(doc, p, pw, ph);
                    if (page == nint.Zero) throw new InvalidOperationException($"FPDFPage_New 실패: {p}");
                    try
                    {
                        // Rules are inserted before the text, so the text objects come later in
                        // the content and are painted over the lines.
                        if (o.DrawTables) DrawTables(page, rp, pw, ph, o);

                        PageRaster? raster = o.MeasureInk ? Ocr2Pdf.RasterOfSource(source, p, o) : null;
                        runs += Ocr2Pdf.LayPieces(doc, page, pw, ph, Ocr2Pdf.PiecesFor(rp), o, raster);
                        // Objects inserted into the page reach its content stream only through
                        // this call, so it must follow both table drawing and text layout.
                        if (PdfiumNative.FPDFPage_GenerateContent(page) == 0) throw new InvalidOperationException($"FPDFPage_GenerateContent 실패: {p}");
                    }
                    finally { PdfiumNative.FPDF_ClosePage(page); }
                }
                Ocr2Pdf.SaveAsCopy(doc, outPdf);
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
        return runs;
    }

    private static TextLayerOptions Copy(TextLayerOptions o, bool visible)
    {
        // Every option is copied by hand, so a property added to TextLayerOptions but not listed
        // here falls back to its default for this writer.
        return new TextLayerOptions { StandardFont = o.StandardFont, TtfPath = o.TtfPath, SubsetFont = o.SubsetFont, FitWidth = o.FitWidth, ImageDpi = o.ImageDpi, OnNote = o.OnNote, VisibleText = visible, DrawTables = o.DrawTables, DetUnclipRatio = o.DetUnclipRatio, MeasureInk = o.MeasureInk };
    }

    /// <summary>표 선 — 칸에 실린 줄에서 표 격자를 세워 칸마다 사각 선을 긋는다. 격자를 세우지 못한 표는 안내만 남기고 넘어간다.</summary>
    private static void DrawTables(nint page, ReadPage rp, double pageW, double pageH, TextLayerOptions o)
    {
        foreach (ReadTable t in rp.Tables)
        {
            Grid? g = Grid.Build(rp, t);
            if (g == null)
            {
                o.OnNote?.Invoke($"표 선을 못 세웠습니다 — 칸에 실린 줄이 모자라 격자를 복원할 수 없습니다 (표 {t.Rows}x{t.Cols})");
                continue;
            }

            foreach (ReadCell c in t.Cells)
            {
                // Indices are clamped into the table and spans below 1 count as 1: with Cols=4,
                // C=2 and ColSpan=3, the cell runs from edge 2 to edge 4, not 5.
                int c0 = Math.Clamp(c.C, 0, t.Cols - 1), r0 = Math.Clamp(c.R, 0, t.Rows - 1);
                int c1 = Math.Clamp(c.C + Math.Max(1, c.ColSpan), 1, t.Cols), r1 = Math.Clamp(c.R + Math.Max(1, c.RowSpan), 1, t.Rows);
                double L = g.Xs[c0] * pageW, R = g.Xs[c1] * pageW;
                // Grid edges grow downward from the top while PDF y grows upward, so y is flipped:
                // Ys[r0]=0.1 on an 842 pt page gives a top of 757.8.
                double T = pageH - g.Ys[r0] * pageH, B = pageH - g.Ys[r1] * pageH;
                // Rectangles under half a point in either direction, such as those flattened to
                // zero size by the non-decreasing edge pass, are not drawn.
                if (R - L <= 0.5 || T - B <= 0.5) continue;

                nint obj = PdfiumNative.FPDFPageObj_CreateNewRect((float)L, (float)B, (float)(R - L), (float)(T - B));
                if (obj == nint.Zero) continue;
                // 채우지 않고 검은 선만 긋는다.
                bool ok = PdfiumNative.FPDFPath_SetDrawMode(obj, 0, 1) != 0
                    & PdfiumNative.FPDFPageObj_SetStrokeColor(obj, 0, 0, 0, 255) != 0
                    & PdfiumNative.FPDFPageObj_SetStrokeWidth(obj, RuleWidth) != 0;
                // The setters are joined with & rather than &&, so all three always run; if any
                // fails, the object is not yet on the page and is destroyed here.
                if (!ok) { PdfiumNative.FPDFPageObj_Destroy(obj); continue; }
                PdfiumNative.FPDFPage_InsertObject(page, obj);
            }
        }
    }

    /// <summary>표 격자 — 칸에 실린 줄의 경계로 열·행 모서리를 세운다. 한 칸짜리 칸만 열·행의 범위를 재고, 잰 범위가 없는 모서리는 이웃 모서리 사이를 고르게 나누어 채운다.</summary>
    private sealed class Grid
    {
        /// <summary>
        /// Xs holds Cols+1 edges and Ys holds Rows+1 edges, each non-decreasing and given as page
        /// fractions, with Ys measured from the top.
        /// </summary>
        public required double[] Xs { get; init; }
        public required double[] Ys { get; init; }

        /// <summary>칸에 실린 줄로 격자를 세운다. 어느 한 축이라도 잰 범위가 둘 미만이면 null.</summary>
        public static Grid? Build(ReadPage page, ReadTable table)
        {
            if (table.Rows <= 0 || table.Cols <= 0) return null;
            var loX = new double[table.Cols]; var hiX = new double[table.Cols];
            var loY = new double[table.Rows]; var hiY = new double[table.Rows];
            var hasX = new bool[table.Cols]; var hasY = new bool[table.Rows];
            for (int i = 0; i < table.Cols; i++) { loX[i] = double.MaxValue; hiX[i] = double.MinValue; }
            for (int i = 0; i < table.Rows; i++) { loY[i] = double.MaxValue; hiY[i] = double.MinValue; }

            foreach (ReadCell cell in table.Cells)
            {
                if (!TryBox(page, cell, out double x, out double y, out double w, out double h)) continue;
                // Spanning cells are left out of measurement because their box covers several
                // columns or rows; they still get rectangles from the resulting edges.
                if (cell.ColSpan <= 1 && cell.C >= 0 && cell.C < table.Cols)
                {
                    loX[cell.C] = Math.Min(loX[cell.C], x); hiX[cell.C] = Math.Max(hiX[cell.C], x + w); hasX[cell.C] = true;
                }
                if (cell.RowSpan <= 1 && cell.R >= 0 && cell.R < table.Rows)
                {
                    loY[cell.R] = Math.Min(loY[cell.R], y); hiY[cell.R] = Math.Max(hiY[cell.R], y + h); hasY[cell.R] = true;
                }
            }

            double[]? xs = Boundaries(loX, hiX, hasX), ys = Boundaries(loY, hiY, hasY);
            if (xs == null || ys == null) return null;
            return new Grid { Xs = xs, Ys = ys };
        }

        private static bool TryBox(ReadPage page, ReadCell cell, out double x, out double y, out double w, out double h)
        {
            x = y = w = h = 0;
            double lo = double.MaxValue, ro = double.MinValue, to = double.MaxValue, bo = double.MinValue;
            bool any = false;
            foreach (int li in cell.LineRefs)
            {
                // Line references outside the page's line list are ignored, and a cell with no
                // valid reference yields no box.
                if (li < 0 || li >= page.Lines.Count) continue;
                Box b = page.Lines[li].Box;
                lo = Math.Min(lo, b.X); ro = Math.Max(ro, b.X + b.W); to = Math.Min(to, b.Y); bo = Math.Max(bo, b.Y + b.H); any = true;
            }
            if (!any) return false;
            x = lo; w = ro - lo; y = to; h = bo - to;
            return true;
        }

        /// <summary>경계 n+1 개(0~1). 처음과 마지막 잰 칸의 바깥 경계는 여유를 둔 끝, 맞닿은 잰 칸 사이는 가운데로 세우고, 그 사이의 빈 경계는 양쪽 경계 사이를 고르게 나눈다. 양쪽 끝 밖의 경계는 i/n 으로 둔다.</summary>
        private static double[]? Boundaries(double[] lo, double[] hi, bool[] has)
        {
            int n = lo.Length;
            if (has.Count(v => v) < 2) return null;
            var raw = new double?[n + 1];
            int first = Array.FindIndex(has, v => v), last = Array.FindLastIndex(has, v => v);
            // The outer edges of the first and last measured entries are pushed outward by Pad,
            // which is 0.006 of the page.
            raw[first] = lo[first] - Pad;
            raw[last + 1] = hi[last] + Pad;
            for (int i = first; i < last; i++)
            {
                if (!has[i]) continue;
                int next = i + 1;
                while (next <= last && !has[next]) next++; // 칸 없는 구간 건너뛰기
                if (next > last) break;
                // Only directly adjacent measured entries get a shared edge, at the midpoint of
                // the gap between them; edges next to an unmeasured run stay empty until
                // interpolation.
                if (next == i + 1) raw[next] = (hi[i] + lo[next]) / 2.0; // 맞닿은 칸 사이
            }
            // Each empty edge is placed linearly between the nearest set edges on both sides, and
            // edges filled earlier in this loop anchor later ones. With four columns measured as
            // 0.10–0.30, 0.32–0.50, none and 0.70–0.90, raw starts as 0.094, 0.31, empty, empty,
            // 0.906. Interpolation then fills 0.5087 and 0.7073.
            for (int i = 0; i <= n; i++)
            {
                if (raw[i] != null) continue;
                int before = i - 1;
                while (before >= 0 && raw[before] == null) before--;
                int after = i + 1;
                while (after <= n && raw[after] == null) after++;
                if (before >= 0 && after <= n)
                {
                    double step = (raw[after]!.Value - raw[before]!.Value) / (after - before);
                    raw[i] = raw[before]!.Value + step * (i - before);
                }
            }
            var bounds = new double[n + 1];
            for (int i = 0; i <= n; i++)
                bounds[i] = Math.Clamp(raw[i] ?? (double)i / n, 0.0, 1.0);
            // Raising each edge to at least the previous one keeps the edges non-decreasing, so
            // overlapping measurements give zero-width cells instead of reversed ones.
            for (int i = 1; i <= n; i++) if (bounds[i] < bounds[i - 1]) bounds[i] = bounds[i - 1];
            return bounds;
        }
    }

    /// <summary>Page sizes in points, one per read page: a PDF source gives each page's own size,
    /// a JPEG its pixel size at the options' DPI (else the header's), as LayOver sizes them.</summary>
    private static (double W, double H)[] PageSizes(string source, ReadDoc read, TextLayerOptions o)
    {
        switch (Ocr2Pdf.KindOf(source))
        {
            case Ocr2Pdf.SourceKind.Pdf:
                return read.Pages.Select(rp => PdfRaster.PageSize(source, rp.Index)).Select(s => (s.Width, s.Height)).ToArray();
            case Ocr2Pdf.SourceKind.Jpeg:
                if (!Jpeg.TryReadHeader(File.ReadAllBytes(source), out var pxW, out var pxH, out var dpiX, out var dpiY))
                    throw new InvalidOperationException("JPEG 의 크기를 못 읽었습니다: " + source);
                double w = pxW * 72.0 / (o.ImageDpi > 0 ? o.ImageDpi : dpiX), h = pxH * 72.0 / (o.ImageDpi > 0 ? o.ImageDpi : dpiY);
                return read.Pages.Select(_ => (w, h)).ToArray();
            default:
                throw new InvalidOperationException("원본이 PDF 도 JPEG 도 아니다: " + source);
        }
    }
}
