/*
 * Turns a table's cell list into a row-by-column grid that says, for each slot, whether a cell
 * starts there, a span passes over it, or nothing covers it. It also joins the page text lines
 * that one cell points to. Layout and CellText are independent of each other. Each only reads the
 * ReadTable or ReadPage it is given.
 */
using System.Collections.Generic;
using BigOcr.Json;

namespace BigOcr.Table;

/// <summary>
/// 표의 <b>모양</b>을 칸 사각형으로 푼다 — 표 안의 글자가 어떤지는 묻지 않는다.
/// </summary>
/// <remarks>
/// 덮인 칸은 빈칸이 아니라 다른 칸이 걸치고 지나간 자리로 따로 잡는다.
/// </remarks>
public static class TableModel
{
    public enum Slot
    {
        /// <summary>칸의 자리를 받은 칸(병합이면 걸치는 첫 칸).</summary>
        Origin,

        /// <summary>다른 칸이 걸치고 지나간 자리. 빈칸이 아니다.</summary>
        Covered,

        /// <summary>어떤 칸도 덮지 않은 자리 — 행/열을 잘못 짚은 신호.</summary>
        Hole,
    }

    public sealed class Grid
    {
        /// <summary>
        /// Both arrays are indexed [row, column] and sized Rows by Cols. _origin holds a cell only
        /// at the slot where Layout placed its start.
        /// </summary>
        private readonly Slot[,] _slot;
        private readonly ReadCell?[,] _origin;

        public int Rows { get; }
        public int Cols { get; }

        /// <summary>덩어리가 안 깔린 자리.</summary>
        public int Holes { get; }

        internal Grid(int rows, int cols, Slot[,] slot, ReadCell?[,] origin, int holes)
        {
            Rows = rows;
            Cols = cols;
            _slot = slot;
            _origin = origin;
            Holes = holes;
        }

        /// <summary>
        /// Indexes outside Rows or Cols throw from the array itself.
        /// </summary>
        public Slot At(int r, int c) => _slot[r, c];

        /// <summary>이 자리에서 걸쳐 나가는 덩어리. <see cref="Slot.Origin"/>이 아니면 없다.</summary>
        public ReadCell? OriginAt(int r, int c) => _origin[r, c];
    }

    /// <summary>표를 칸 사각형에 편다.</summary>
    /// <remarks>
    /// 시작 자리가 표 밖인 덩어리는 건너뛰고, 표 끝을 넘는 걸침은 표 끝에서 자른다.
    /// </remarks>
    public static Grid Layout(ReadTable table)
    {
        int rows = table.Rows;
        int cols = table.Cols;
        var slot = new Slot[rows, cols];
        var origin = new ReadCell?[rows, cols];
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                // Every slot starts as Hole, so any slot that no cell reaches keeps that mark and
                // is counted below.
                slot[r, c] = Slot.Hole;
            }
        }

        foreach (var cell in table.Cells)
        {
            if (cell.R < 0 || cell.C < 0 || cell.R >= rows || cell.C >= cols)
            {
                continue;
            }

            // Spans under 1 count as 1, and ends are clipped to the table. In a 2-row table, a
            // cell at row 1 with RowSpan 5 gives rEnd = min(2, 6) = 2, so it covers only row 1.
            var rEnd = Math.Min(rows, cell.R + Math.Max(1, cell.RowSpan));
            var cEnd = Math.Min(cols, cell.C + Math.Max(1, cell.ColSpan));
            slot[cell.R, cell.C] = Slot.Origin;
            origin[cell.R, cell.C] = cell;
            for (var r = cell.R; r < rEnd; r++)
            {
                for (var c = cell.C; c < cEnd; c++)
                {
                    // Marks are written in list order, so where two cells' areas overlap, the
                    // later cell's mark wins.
                    if (r != cell.R || c != cell.C)
                    {
                        slot[r, c] = Slot.Covered;
                    }
                }
            }
        }

        var holes = 0;
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                if (slot[r, c] == Slot.Hole)
                {
                    holes++;
                }
            }
        }

        return new Grid(rows, cols, slot, origin, holes);
    }

    /// <summary>칸 하나에 든 글. 칸이 비었으면 빈 문자열.</summary>
    /// <remarks>
    /// lineRefs 순서대로 줄을 줄 바꿈으로 잇는다. 페이지 밖을 가리키는 번호는 건너뛴다.
    /// </remarks>
    public static string CellText(ReadPage page, ReadCell cell)
    {
        if (cell.LineRefs.Count == 0)
        {
            return string.Empty;
        }

        var parts = new List<string>(cell.LineRefs.Count);
        // An out-of-range reference is dropped without notice. A cell whose references all miss
        // also yields an empty string from the join below.
        foreach (var index in cell.LineRefs)
        {
            if (index >= 0 && index < page.Lines.Count)
            {
                parts.Add(page.Lines[index].Text);
            }
        }

        return string.Join("\n", parts);
    }
}
