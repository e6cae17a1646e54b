/*
 * Builds HTML text from recognized tables. Each table is laid out by TableModel into a grid of
 * slots, then walked row by row. Slots covered by a spanning cell are skipped, empty slots become
 * blank cells, and origin cells get span attributes plus escaped text. FromJson and FromFile join
 * every table of every page, and TableHtml renders a single one. EveryCellLineAppearsIn checks
 * each referenced line text against a given HTML string.
 */
using System;
using System.Text;
using BigOcr.Json;
using BigOcr.Table;

namespace BigOcr.Html;

/// <summary>
/// Serializes <c>bigocr-json-v1</c> tables to HTML. Resolves spans
/// through <see cref="TableModel"/>; escapes every emitted string.
/// </summary>
public static class Ocr2Html
{
    /// <summary>
    /// Starts with a space because it is appended straight after "&lt;table" or the id attribute.
    /// </summary>
    private const string TableStyle =
        " border=\"1\" style=\"border-collapse:collapse\"";

    private const string CellStyle =
        " style=\"border:1px solid #000;padding:2px 6px\"";

    /// <summary>All tables of every page, in document order.</summary>
    public static string FromJson(ReadDoc doc)
    {
        var sb = new StringBuilder();
        foreach (var page in doc.Pages)
            foreach (var t in page.Tables)
            {
                // Adds a newline before every table but the first. Each table already ends in
                // "\n", so two tables give "...</table>\n\n<table...".
                if (sb.Length > 0) sb.Append('\n');
                AppendTable(sb, page, t);
            }
        return sb.ToString();
    }

    public static string FromFile(string jsonPath)
        => FromJson(ReadJson.Load(jsonPath));

    /// <summary>One table on its own.</summary>
    public static string TableHtml(ReadPage page, ReadTable table)
    {
        var sb = new StringBuilder();
        AppendTable(sb, page, table);
        return sb.ToString();
    }

    // ---- serialization ------------------------------------------

    private static void AppendTable(StringBuilder sb,
                                    ReadPage page, ReadTable table)
    {
        var grid = TableModel.Layout(table);
        sb.Append("<table");
        // A null or empty id emits no attribute. Other ids are escaped because they sit inside
        // double quotes.
        if (!string.IsNullOrEmpty(table.Id))
        {
            sb.Append(" id=\"");
            Escape(sb, table.Id);
            sb.Append('"');
        }
        sb.Append(TableStyle).Append(">\n");

        for (int r = 0; r < grid.Rows; r++)
        {
            sb.Append("<tr>");
            for (int c = 0; c < grid.Cols; c++)
            {
                var slot = grid.At(r, c);
                // Covered slots belong to a cell spanning from an earlier row or column, so
                // skipping them keeps the row width right. A cell at column 0 with ColSpan 2
                // covers column 1, so that row gets one td with colspan="2".
                if (slot == TableModel.Slot.Covered) continue;
                if (slot == TableModel.Slot.Hole)
                {
                    sb.Append("<td").Append(CellStyle)
                      .Append("></td>");
                    continue;
                }
                var cell = grid.OriginAt(r, c);
                sb.Append("<td").Append(CellStyle);
                // Spans of 1 are left implicit.
                if (cell.RowSpan > 1)
                    sb.Append(" rowspan=\"").Append(cell.RowSpan)
                      .Append('"');
                if (cell.ColSpan > 1)
                    sb.Append(" colspan=\"").Append(cell.ColSpan)
                      .Append('"');
                sb.Append('>');
                Escape(sb, TableModel.CellText(page, cell));
                sb.Append("</td>");
            }
            sb.Append("</tr>\n");
        }
        sb.Append("</table>\n");
    }

    /// <summary>Escapes the five HTML-special characters, quotes
    /// included (the output also lands in attributes).
    /// No other text modification of any kind.</summary>
    private static void Escape(StringBuilder sb, string s)
    {
        // Each character maps to at most one entity, and existing entities are not kept: "&lt;" in
        // the text becomes "&amp;lt;".
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '&':  sb.Append("&amp;");  break;
                case '<':  sb.Append("&lt;");   break;
                case '>':  sb.Append("&gt;");   break;
                case '"':  sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;");  break;
                default:   sb.Append(ch);       break;
            }
        }
    }

    /// <summary>Invariant check: every cell line's text without
    /// HTML-special characters must be present verbatim in the
    /// emitted HTML.</summary>
    public static bool EveryCellLineAppearsIn(ReadDoc doc, string html,
                                              out string? missing)
    {
        foreach (var page in doc.Pages)
            foreach (var t in page.Tables)
                foreach (var cell in t.Cells)
                    foreach (int id in cell.LineRefs)
                    {
                        // Line references outside the page's line list are skipped instead of
                        // failing the check.
                        if (id < 0 || id >= page.Lines.Count) continue;
                        string txt = page.Lines[id].Text;
                        if (txt.Length == 0) continue;
                        // Such lines would appear only in escaped form, so "a<b" shows up as
                        // "a&lt;b" and could not match verbatim.
                        if (txt.AsSpan().IndexOfAny("&<>\"'") >= 0)
                            continue;          // escaping case
                        // Ordinal substring match anywhere in the HTML. The first text not found
                        // is reported through missing.
                        if (!html.Contains(txt, StringComparison.Ordinal))
                        {
                            missing = txt;
                            return false;
                        }
                    }
        missing = null;
        return true;
    }
}
