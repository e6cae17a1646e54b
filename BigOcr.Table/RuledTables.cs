/*
 * Finds a ruled table from ink alone. Image rows and columns whose longest dark run is long enough
 * become rules, nearby rules collapse into one, and rules too close to the previous one are
 * dropped, leaving slot edges. Each boundary between neighbouring slots is then checked for ink to
 * decide whether they are walled off or merged. Slots are grown greedily into rectangular cells,
 * and each page text line goes to the cell that holds its box centre. Detect drives the private
 * helpers in that order, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using BigOcr.Json;

namespace BigOcr.Table;

/// <summary>
/// 그림에서 <b>가로줄과 세로줄</b>을 찾아 칸 사각형 조각으로 푼다 — 표 안의 <b>글자는 안 본다</b>.
/// </summary>
/// <remarks>
/// 선으로 행·열 수를 정하고, 칸 사이 경계선이 없는 자리는 병합으로 본다.
/// 글 줄은 상자 가운데가 든 칸에 넣는다.
/// </remarks>
public static class RuledTables
{
    public sealed class Options
    {
        /// <summary>
        /// 한 줄에서 이어진 어두운 픽셀이 그림 너비(세로줄이면 높이)의 이 비율 이상이어야 선으로 본다.
        /// </summary>
        public double MinRuleSpan { get; init; } = 0.45;

        /// <summary>
        /// 칸 사이 경계선이 있다고 보려면 경계 구간에서 먹이 닿아야 하는 비율(±1 픽셀까지 본다).
        /// </summary>
        public double MinBorderCoverage { get; init; } = 0.6;

        /// <summary>
        /// 이 간격 이하로 붙은 선 줄들은 한 선으로 묶어 가운데 자리를 쓴다.
        /// </summary>
        public int RuleMergeGap { get; init; } = 3;

        /// <summary>칸 끝 사이의 최소 너비. 잡음 선 때문에 얕은 칸이 생기는 것을 막는다.</summary>
        public int MinSlotPixels { get; init; } = 6;

        public Options()
        {
        }
    }

    /// <summary>선에서 찾은 표와 그 근거 수.</summary>
    public sealed class Result
    {
        /// <summary>잡힌 표. <c>null</c>이면 선으로 칸을 정할 수 없었다.</summary>
        public ReadTable? Table { get; init; }

        /// <summary>잡힌 가로줄의 수.</summary>
        public int HorizontalRules { get; init; }

        /// <summary>잡힌 세로줄의 수.</summary>
        public int VerticalRules { get; init; }

        /// <summary>어느 칸에도 들지 않은 글 줄의 수.</summary>
        public int LinesOutside { get; init; }
    }

    /// <summary>그림의 선으로 표를 잡고 페이지의 글 줄을 칸에 넣는다.</summary>
    public static Result Detect(Png.Ink ink, ReadPage page, Options? options = null)
    {
        var o = options ?? new Options();
        var horizontal = FindRules(ink, true, o);
        var vertical = FindRules(ink, false, o);
        // Two rules per direction are the minimum for even one row and one column. With fewer, the
        // result carries only the rule counts and a null Table.
        if (horizontal.Count < 2 || vertical.Count < 2)
        {
            return new Result { HorizontalRules = horizontal.Count, VerticalRules = vertical.Count };
        }

        var rowEdges = Edges(horizontal, o.MinSlotPixels);
        var colEdges = Edges(vertical, o.MinSlotPixels);
        var rows = rowEdges.Count - 1;
        var cols = colEdges.Count - 1;
        // Edges can drop rules, so two rules closer than MinSlotPixels leave a single edge and no
        // slot.
        if (rows < 1 || cols < 1)
        {
            return new Result { HorizontalRules = horizontal.Count, VerticalRules = vertical.Count };
        }

        var rightWall = new bool[rows, cols];
        var bottomWall = new bool[rows, cols];
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                // The last column and last row are always walled. An inner wall needs ink along
                // the shared edge between this slot's two edges. For rightWall[r, c], that is the
                // column at colEdges[c + 1], from rowEdges[r] to rowEdges[r + 1].
                rightWall[r, c] = c == cols - 1
                    || VerticalInk(ink, colEdges[c + 1], rowEdges[r], rowEdges[r + 1], o.MinBorderCoverage);
                bottomWall[r, c] = r == rows - 1
                    || HorizontalInk(ink, rowEdges[r + 1], colEdges[c], colEdges[c + 1], o.MinBorderCoverage);
            }
        }

        // Slots are visited row by row, and each untaken slot starts a new cell. The cell grows
        // first rightward through missing right walls in row r, then downward through missing
        // bottom walls, and the whole rectangle is marked taken.
        var taken = new bool[rows, cols];
        var cells = new List<(int R, int C, int RowSpan, int ColSpan)>();
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                if (taken[r, c])
                {
                    continue;
                }

                var cEnd = c;
                while (cEnd + 1 < cols && !rightWall[r, cEnd] && !taken[r, cEnd + 1])
                {
                    cEnd++;
                }

                var rEnd = r;
                // The downward growth needs every column of the span open below and untaken, and
                // no inner wall between the span's columns in the next row.
                while (rEnd + 1 < rows && Enumerable.Range(c, cEnd - c + 1).All(cc =>
                    !bottomWall[rEnd, cc] && !taken[rEnd + 1, cc] && (cc == cEnd || !rightWall[rEnd + 1, cc])))
                {
                    rEnd++;
                }

                for (var rr = r; rr <= rEnd; rr++)
                {
                    for (var cc = c; cc <= cEnd; cc++)
                    {
                        taken[rr, cc] = true;
                    }
                }

                cells.Add((r, c, rEnd - r + 1, cEnd - c + 1));
            }
        }

        var refs = new List<int>[cells.Count];
        for (var i = 0; i < refs.Length; i++)
        {
            refs[i] = new List<int>();
        }

        var outside = 0;
        for (var index = 0; index < page.Lines.Count; index++)
        {
            var box = page.Lines[index].Box;
            // Line boxes are scaled by the image size, so they are read as fractions of it. X 0.2
            // and W 0.1 on a 1000-pixel-wide image give cx = 250.
            var cx = (box.X + box.W / 2d) * ink.Width;
            var cy = (box.Y + box.H / 2d) * ink.Height;
            // SlotOf returns -1 beyond the outer edges, which counts the line as outside.
            var row = SlotOf(rowEdges, cy);
            var col = SlotOf(colEdges, cx);
            if (row < 0 || col < 0)
            {
                outside++;
                continue;
            }

            // The first cell whose span contains the slot owns the line. Each cell's refs stay in
            // page order because lines are visited by rising index.
            var owner = cells.FindIndex(cell =>
                row >= cell.R && row < cell.R + cell.RowSpan && col >= cell.C && col < cell.C + cell.ColSpan);
            if (owner < 0)
            {
                outside++;
            }
            else
            {
                refs[owner].Add(index);
            }
        }

        var readCells = new List<ReadCell>(cells.Count);
        for (var i = 0; i < cells.Count; i++)
        {
            readCells.Add(new ReadCell(cells[i].R, cells[i].C, cells[i].RowSpan, cells[i].ColSpan, refs[i]));
        }

        return new Result
        {
            Table = new ReadTable("t1", rows, cols, readCells),
            HorizontalRules = horizontal.Count,
            VerticalRules = vertical.Count,
            LinesOutside = outside,
        };
    }

    /// <summary>가장 긴 먹 줄이 충분히 긴 줄을 모으고, 붙은 줄끼리 한 선으로 묶는다.</summary>
    private static List<int> FindRules(Png.Ink ink, bool horizontal, Options o)
    {
        var lines = horizontal ? ink.Height : ink.Width;
        var length = horizontal ? ink.Width : ink.Height;
        // need is truncated, so 1000 pixels at 0.45 gives 450. Only the longest unbroken run in
        // the scan line counts, so a line broken into pieces is judged by its longest piece.
        var need = (int)(length * o.MinRuleSpan);
        var hits = new List<int>();
        for (var at = 0; at < lines; at++)
        {
            var run = 0;
            var best = 0;
            for (var k = 0; k < length; k++)
            {
                if (horizontal ? ink.At(k, at) : ink.At(at, k))
                {
                    run++;
                    if (run > best)
                    {
                        best = run;
                    }
                }
                else
                {
                    run = 0;
                }
            }

            if (best >= need)
            {
                hits.Add(at);
            }
        }

        var rules = new List<int>();
        var i = 0;
        while (i < hits.Count)
        {
            var first = hits[i];
            var last = first;
            // Consecutive hits within RuleMergeGap chain into one group, and the group's midpoint
            // becomes the rule. Hits 100, 101, 102 and 110 with gap 3 give rules 101 and 110. The
            // gap is checked between neighbours, so a long chain can stretch wider than the gap.
            while (i + 1 < hits.Count && hits[i + 1] - hits[i] <= o.RuleMergeGap)
            {
                i++;
                last = hits[i];
            }

            i++;
            rules.Add((first + last) / 2);
        }

        return rules;
    }

    /// <summary>앞 경계와 최소 너비 이상 떨어진 선만 칸 경계로 쓴다.</summary>
    private static List<int> Edges(List<int> rules, int minSlot)
    {
        // rules[0] is always the first edge, so rules must be non-empty, which Detect ensures.
        // Each later rule is compared with the last kept edge. Rules 10, 13 and 50 with minSlot 6
        // give edges 10 and 50.
        var edges = new List<int> { rules[0] };
        foreach (var rule in rules)
        {
            if (rule - edges[edges.Count - 1] >= minSlot)
            {
                edges.Add(rule);
            }
        }

        return edges;
    }

    private static bool VerticalInk(Png.Ink ink, int x, int y0, int y1, double need)
    {
        // An edge outside the image or an empty span counts as no wall, which lets the slots
        // merge.
        if (x < 0 || x >= ink.Width || y1 <= y0)
        {
            return false;
        }

        var hits = 0;
        var span = y1 - y0;
        for (var y = y0; y < y1; y++)
        {
            if (Near(ink, x, y, true))
            {
                hits++;
            }
        }

        // span * need may be fractional: a 40-pixel span at 0.6 needs 24 hits.
        return hits >= span * need;
    }

    private static bool HorizontalInk(Png.Ink ink, int y, int x0, int x1, double need)
    {
        if (y < 0 || y >= ink.Height || x1 <= x0)
        {
            return false;
        }

        var hits = 0;
        var span = x1 - x0;
        for (var x = x0; x < x1; x++)
        {
            if (Near(ink, x, y, false))
            {
                hits++;
            }
        }

        return hits >= span * need;
    }

    /// <summary>선과 수직 방향으로 ±1 픽셀 안에 먹이 있는지.</summary>
    private static bool Near(Png.Ink ink, int x, int y, bool vertical)
    {
        // For a vertical border the probe moves along x, otherwise along y. Probes that fall off
        // the image are skipped.
        for (var d = -1; d <= 1; d++)
        {
            var px = vertical ? x + d : x;
            var py = vertical ? y : y + d;
            if (px >= 0 && px < ink.Width && py >= 0 && py < ink.Height && ink.At(px, py))
            {
                return true;
            }
        }

        return false;
    }

    private static int SlotOf(List<int> edges, double v)
    {
        // Intervals are half-open, so a value exactly on the last edge falls outside and gets -1.
        for (var i = 0; i + 1 < edges.Count; i++)
        {
            if (v >= edges[i] && v < edges[i + 1])
            {
                return i;
            }
        }

        return -1;
    }
}
