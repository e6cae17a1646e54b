/*
 * Validates a parsed OCR layout document and returns its rule findings as Violation records.
 * CheckFile reads a file and CheckText parses JSON; each turns a read or parse failure into a
 * single D1 finding, and otherwise hands the root to Check. Check walks the root fields, then each
 * page, its lines and words, then its tables and cells, and sends every breach into one Sink that
 * caps the list. Table cells use the page's line count for T5 and a running list of covered grid
 * rectangles for T6 and T7. Only a non-object root and a missing or empty pages array end the walk
 * early; any other finding at most skips the page, line, word, table or cell it sits in.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BigOcr.Json;

/// <summary>
/// Checks a <c>.read.json</c> document against the contract before anything touches the PDF.
/// <para>
/// Writers call this <b>before</b> reading the source: a file that fails here changes nothing,
/// and the log says exactly which rule broke (spec decisions 7 and 8).
/// </para>
/// <para>
/// A violation names <i>a place</i> (a JSON path), not a line in a file: a generator emits
/// compact JSON and there is no line to give. The <c>id</c> (<c>D*</c>/<c>P*</c>/<c>L*</c>/
/// <c>T*</c>, see <see cref="Rules"/> and spec section 8) is the stable key a fixture pins; a
/// human reads the sentence.
/// </para>
/// </summary>
public static class ReadJsonLint
{
    /// <summary>
    /// The allowed reader names for D3; the comparison is ordinal and case-sensitive, through
    /// Contains.
    /// </summary>
    public static readonly IReadOnlyList<string> Readers = new[] { "winocr", "paddle" };
    /// <summary>
    /// The allowed size units for P2; any other string, or a non-string, is a P2 finding.
    /// </summary>
    public static readonly IReadOnlyList<string> Units = new[] { "pt", "px" };
    /// <summary>
    /// The allowed readAt.rotate values for P4, compared after TryInt has already required an
    /// integer spelling.
    /// </summary>
    public static readonly IReadOnlyList<int> Rotates = new[] { 0, 90, 180, 270 };
    /// <summary>
    /// The single accepted page space value for P3; the comparison is exact, so a different case or
    /// spacing fails.
    /// </summary>
    public const string Space = "topleft-y-down";
    public const string SpecPath = "docs\\plans\\BIGFIND_OCR_JSON_SPEC.md";

    /// <summary>Rule id -> the one clause it judges. The ledger is section 8 of the spec; this is
    /// the same ledger, in code, so a finding and a reader can be told apart.</summary>
    public static readonly IReadOnlyDictionary<string, string> Rules = new Dictionary<string, string>
    {
        ["D1"] = "root must be a JSON object",
        ["D2"] = "engine must be present and match BigOcr/<n>",
        ["D3"] = "reader must be one of winocr, paddle",
        ["D4"] = "model and pipeline must be present and non-empty",
        ["D5"] = "source.path must be present and non-empty; source.sig must be a string",
        ["D6"] = "pages must be a non-empty array",
        ["P1"] = "page index must be an integer >= 0 and unique in the document",
        ["P2"] = "size.w/h must be > 0 and size.unit must be pt or px",
        ["P3"] = "space must be present and equal topleft-y-down",
        ["P4"] = "readAt.rotate must be present and one of 0, 90, 180, 270",
        ["P5"] = "lines must be an array (an empty one is fine)",
        ["P6"] = "tables, if present, must be an array (an empty one is fine)",
        ["L1"] = "box must be 4 numbers inside 0..1 with w,h > 0 and x+w, y+h <= 1",
        ["L2"] = "text must be a string",
        ["L3"] = "raw must be a string",
        ["L4"] = "score, if present, must be a number in 0..1",
        ["L5"] = "mask, if present, must be 0/1 only and as long as raw",
        ["L6"] = "words, if present, must be objects with a box and a text",
        ["T1"] = "rows and cols must be integers >= 1",
        ["T2"] = "cells must be an array",
        ["T3"] = "cell r,c must be integers inside the grid",
        ["T4"] = "span must be 2 integers >= 1 and must not reach outside the grid",
        ["T5"] = "lineRefs must be integers indexing this page's lines",
        ["T6"] = "two cells must not share an origin",
        ["T7"] = "two cells must not overlap",
        ["T8"] = "table id, if present, must be a string",
    };

    /// <summary>
    /// Tolerance for the unit-interval bounds on box values and score, so 1.0000005 passes as 1. It
    /// is not applied to the w, h &gt; 0 test or to size.w/h.
    /// </summary>
    const double Eps = 1e-6;

    /// <summary>
    /// Collects findings up to maxErrors, then adds one "--" suppression marker and drops the rest.
    /// With maxErrors = 50, calls 1 to 50 are kept, call 51 adds the marker (count 51), and later
    /// calls add nothing.
    /// </summary>
    private sealed class Sink(int maxErrors)
    {
        /// <summary>
        /// Findings in the order they were reported, which follows document order because Check
        /// walks the tree front to back.
        /// </summary>
        private readonly List<Violation> _out = new();
        public IReadOnlyList<Violation> Out => _out;

        /// <summary>True once a further <see cref="Bad"/> would add nothing.</summary>
        public bool Full => _out.Count > maxErrors;

        /// <summary>
        /// The marker takes the place and reason slots of the call that overflowed, with rule "--".
        /// It is the only finding whose id is not a key in Rules.
        /// </summary>
        public void Bad(string rule, string where, string detail)
        {
            if (_out.Count < maxErrors) _out.Add(new Violation(rule, where, detail));
            else if (_out.Count == maxErrors)
                _out.Add(new Violation("--", where, "(more violations suppressed: --max-errors " + maxErrors + ")"));
        }

        /// <summary>The unit-interval contract (L1), applied to four numbers.</summary>
        public void Box(JsonNode? v, string where, string rule)
        {
            // A JSON null element, a string or a nested array makes IsNum false, so the whole box
            // gets one shape finding and no range checks.
            if (v is not JsonArray a || a.Count != 4 || !a.All(IsNum))
            {
                Bad(rule, where, "box must be 4 numbers [x,y,w,h], got " + Repr(v));
                return;
            }
            // The elements are known to be numbers here, so GetValue<double> reads each one as a
            // double.
            var x = a[0]!.GetValue<double>();
            var y = a[1]!.GetValue<double>();
            var w = a[2]!.GetValue<double>();
            var h = a[3]!.GetValue<double>();
            // Each of the four values is tested on its own, so a single box such as [1.2, -0.5,
            // 0.1, 0.1] yields two L1 findings.
            foreach (var (name, val) in new[] { ("x", x), ("y", y), ("w", w), ("h", h) })
                if (val < -Eps || val > 1 + Eps)
                    Bad(rule, where, name + "=" + G(val) + " is outside 0..1 (page-normalized, spec decision 1)");
            // No Eps here: w = 0 or a negative h fails even though it lies inside the tolerance
            // band.
            if (w <= 0 || h <= 0) Bad(rule, where, "w=" + G(w) + " h=" + G(h) + ": a box with no area");
            // With x = 0.6 and w = 0.5, x+w = 1.1 exceeds 1+Eps, so this is reported. Both x and w
            // also passed the per-value check, which is why this test is separate.
            if (x + w > 1 + Eps) Bad(rule, where, "x+w=" + G(x + w) + " reaches past the right page edge");
            if (y + h > 1 + Eps) Bad(rule, where, "y+h=" + G(y + h) + " reaches past the bottom page edge");
        }
    }

    /// <summary>Check one parsed value. It does not assume the document is an object - the CLI has
    /// to reject an array root (D1), not crash.</summary>
    public static IReadOnlyList<Violation> Check(JsonNode? root, int maxErrors = 50)
    {
        // One sink per call, so the cap counts every finding in the document together, across all
        // pages.
        var s = new Sink(maxErrors);
        if (root is not JsonObject top)
        {
            // A JSON null root also lands here, as "root is null".
            s.Bad("D1", "$", "root is " + TypeName(root) + ", not an object");
            return s.Out;
        }
        // D2 to D5 do not return early, so one document can report all of them at once.
        var engine = Get(top, "engine");
        if (!IsGeneration(engine)) s.Bad("D2", "$", "engine=" + Repr(engine));
        var reader = Get(top, "reader");
        if (!IsStr(reader) || !Readers.Contains(reader!.GetValue<string>()))
            s.Bad("D3", "$", "reader=" + Repr(reader) + " is not one of " + string.Join("/", Readers));
        foreach (var f in new[] { "model", "pipeline" })
        {
            var v = Get(top, f);
            // An empty string fails D4 as well as a missing key, a null or a non-string.
            if (!IsStr(v) || v!.GetValue<string>().Length == 0)
                s.Bad("D4", "$", f + "=" + Repr(v) + " (spec decision 5: cache key material)");
        }
        var source = Get(top, "source");
        // A missing or non-object source gives one D5 finding and skips the path and sig checks.
        if (source is not JsonObject src) s.Bad("D5", "$.source", "source=" + Repr(source));
        else
        {
            var spath = Get(src, "path");
            if (!IsStr(spath) || spath!.GetValue<string>().Length == 0) s.Bad("D5", "$.source", "path=" + Repr(spath));
            var sig = Get(src, "sig");
            // sig only has to be a string; an empty sig passes, unlike path.
            if (!IsStr(sig)) s.Bad("D5", "$.source", "sig=" + Repr(sig));
        }
        // Pages are the only root field whose failure stops the walk, since nothing below can be
        // checked without them.
        if (Get(top, "pages") is not JsonArray pages || pages.Count == 0)
        {
            s.Bad("D6", "$", "pages=" + (Get(top, "pages") is null ? "None" : TypeName(Get(top, "pages"))));
            return s.Out;
        }
        // Maps each page index already seen to the position of the first page that used it, so a
        // duplicate names its earlier holder.
        var seen = new Dictionary<long, int>();
        for (var pi = 0; pi < pages.Count; pi++)
        {
            var where = "$.pages[" + pi + "]";
            // A non-object page is reported under D1 and skipped completely, so none of its P, L
            // or T rules run.
            if (pages[pi] is not JsonObject page) { s.Bad("D1", where, "page is " + TypeName(pages[pi]) + ", not an object"); continue; }
            var idx = Get(page, "index");
            // TryInt rejects 1.0 and "1", so those are P1 findings rather than duplicates. A
            // rejected index is not recorded in seen.
            if (!TryInt(idx, out var ii) || ii < 0) s.Bad("P1", where, "index=" + Repr(idx));
            else if (seen.TryGetValue(ii, out var first)) s.Bad("P1", where, "index=" + ii + " already used by pages[" + first + "]");
            else seen[ii] = pi;
            if (Get(page, "size") is not JsonObject size) s.Bad("P2", where + ".size", "size=" + Repr(Get(page, "size")));
            else
            {
                foreach (var k in new[] { "w", "h" })
                {
                    var n = Get(size, k);
                    // A zero or negative w or h fails, and so does a numeric string such as "612".
                    if (!IsNum(n) || n!.GetValue<double>() <= 0) s.Bad("P2", where + ".size", k + "=" + Repr(n));
                }
                var unit = Get(size, "unit");
                if (!IsStr(unit) || !Units.Contains(unit!.GetValue<string>()))
                    s.Bad("P2", where + ".size", "unit=" + Repr(unit) + " is not one of " + string.Join("/", Units));
            }
            // A missing key and a key set to JSON null get different messages: the first is
            // "missing", the second goes through the value test and shows space=None.
            if (!page.ContainsKey("space")) s.Bad("P3", where, "space is missing - the writer cannot know which way y runs (spec sec4)");
            else if (!IsStr(Get(page, "space")) || Get(page, "space")!.GetValue<string>() != Space)
                s.Bad("P3", where, "space=" + Repr(Get(page, "space")) + ", the only value this spec defines is '" + Space + "'");
            if (Get(page, "readAt") is not JsonObject readAt) s.Bad("P4", where + ".readAt", "readAt=" + Repr(Get(page, "readAt")));
            else if (!readAt.ContainsKey("rotate")) s.Bad("P4", where + ".readAt", "rotate is missing - the writer will lay the glyphs on their side (spec decision 3)");
            else
            {
                // rotate must be an integer spelling, so 90.0 fails P4 even though it equals 90.
                var rot = Get(readAt, "rotate");
                if (!TryInt(rot, out var ri) || !Rotates.Contains((int)ri))
                    s.Bad("P4", where + ".readAt", "rotate=" + Repr(rot) + " is not one of " + string.Join(", ", Rotates));
            }
            if (Get(page, "lines") is not JsonArray lines)
            {
                s.Bad("P5", where, "lines=" + Repr(Get(page, "lines")));
                // A bad lines value becomes an empty array, so the line loop runs zero times and
                // every lineRef on this page then fails T5 against a count of 0.
                lines = new JsonArray(); // the table checks below still run (T5 just has nothing to point at)
            }
            for (var li = 0; li < lines.Count; li++)
            {
                var lwhere = where + ".lines[" + li + "]";
                // A non-object line is reported under D1 and skipped, yet it still counts toward
                // lines.Count for T5 indexing.
                if (lines[li] is not JsonObject ln) { s.Bad("D1", lwhere, "line is " + TypeName(lines[li]) + ", not an object"); continue; }
                // A box key with a JSON null value is present, so it reaches Box and gets the
                // shape finding rather than "missing".
                if (!ln.ContainsKey("box")) s.Bad("L1", lwhere, "box is missing");
                else s.Box(Get(ln, "box"), lwhere + ".box", "L1");
                if (!IsStr(Get(ln, "text"))) s.Bad("L2", lwhere, "text=" + Repr(Get(ln, "text")));
                // raw must be present; text only has to be a string, so a missing text reads as
                // text=None under L2.
                if (!ln.ContainsKey("raw")) s.Bad("L3", lwhere, "raw is missing - a correction with nothing left to undo it (spec decision 4)");
                else if (!IsStr(Get(ln, "raw"))) s.Bad("L3", lwhere, "raw=" + Repr(Get(ln, "raw")));
                if (ln.ContainsKey("score"))
                {
                    var sc = Get(ln, "score");
                    // score is optional, but a present key set to null fails IsNum and is reported
                    // as score=None.
                    if (!IsNum(sc) || sc!.GetValue<double>() < -Eps || sc.GetValue<double>() > 1 + Eps) s.Bad("L4", lwhere, "score=" + Repr(sc));
                }
                if (ln.ContainsKey("mask"))
                {
                    var mk = Get(ln, "mask");
                    if (!IsStr(mk)) s.Bad("L5", lwhere, "mask=" + Repr(mk));
                    else
                    {
                        var m = mk!.GetValue<string>();
                        // An empty mask skips both checks, so it passes whatever raw is.
                        if (m.Length > 0)
                        {
                            // Length is compared only when the characters are valid and raw is a
                            // string. With raw "abc" and mask "10", the finding says 2 long
                            // against 3 units.
                            if (m.Any(c => c != '0' && c != '1')) s.Bad("L5", lwhere, "mask has characters other than 0/1");
                            else if (IsStr(Get(ln, "raw")) && m.Length != U16Len(Get(ln, "raw")!.GetValue<string>()))
                                s.Bad("L5", lwhere, "mask is " + m.Length + " long, raw is " + U16Len(Get(ln, "raw")!.GetValue<string>()) + " UTF-16 units");
                        }
                    }
                }
                if (ln.ContainsKey("words"))
                {
                    // words is optional, but a present non-array value is an L6 finding.
                    if (Get(ln, "words") is not JsonArray words) s.Bad("L6", lwhere, "words=" + Repr(Get(ln, "words")));
                    else for (var wi = 0; wi < words.Count; wi++)
                    {
                        var wwhere = lwhere + ".words[" + wi + "]";
                        // A non-object word is reported under L6 rather than D1, unlike pages,
                        // lines, tables and cells.
                        if (words[wi] is not JsonObject w) { s.Bad("L6", wwhere, "word is " + TypeName(words[wi]) + ", not an object"); continue; }
                        if (!w.ContainsKey("box")) s.Bad("L6", wwhere, "box is missing");
                        else s.Box(Get(w, "box"), wwhere + ".box", "L1");
                        if (!IsStr(Get(w, "text"))) s.Bad("L6", wwhere, "text=" + Repr(Get(w, "text")));
                    }
                }
            }
            // Tables are optional: with no key the page is done. A key set to null counts as
            // present and fails the next check as tables=None.
            if (!Has(page, "tables")) continue;
            if (Get(page, "tables") is not JsonArray tables) { s.Bad("P6", where, "tables=" + Repr(Get(page, "tables"))); continue; }
            for (var ti = 0; ti < tables.Count; ti++)
            {
                var twhere = where + ".tables[" + ti + "]";
                if (tables[ti] is not JsonObject tb) { s.Bad("D1", twhere, "table is " + TypeName(tables[ti]) + ", not an object"); continue; }
                if (tb.ContainsKey("id") && !IsStr(Get(tb, "id"))) s.Bad("T8", twhere, "id=" + Repr(Get(tb, "id")));
                var rv = Get(tb, "rows");
                var cv = Get(tb, "cols");
                // When rows or cols is invalid, gridOk stays false and the out-of-grid checks in
                // T3 and T4 are skipped, because there is no grid to measure against.
                var gridOk = true;
                long nR = 0, nC = 0;
                // Both dimensions are checked even when the first fails, so rows and cols can each
                // give a T1 finding.
                foreach (var (name, v) in new[] { ("rows", rv), ("cols", cv) })
                    if (!TryInt(v, out var n) || n < 1) { s.Bad("T1", twhere, name + "=" + Repr(v)); gridOk = false; }
                    else if (name == "rows") nR = n; else nC = n;
                // A missing or non-array cells value ends this table but goes on to the next one.
                if (Get(tb, "cells") is not JsonArray cells) { s.Bad("T2", twhere, "cells=" + Repr(Get(tb, "cells"))); continue; }
                // Maps each (r, c) origin to the first cell that claimed it, for T6.
                var origin = new Dictionary<(long, long), int>();
                // Half-open rectangles [R0,R1) x [C0,C1) of earlier valid cells, with their cell
                // indexes, for T7.
                var covered = new List<(long R0, long C0, long R1, long C1, int Ci)>();
                for (var ci = 0; ci < cells.Count; ci++)
                {
                    var cwhere = twhere + ".cells[" + ci + "]";
                    if (cells[ci] is not JsonObject cell) { s.Bad("D1", cwhere, "cell is " + TypeName(cells[ci]) + ", not an object"); continue; }
                    var cr = Get(cell, "r");
                    var cc = Get(cell, "c");
                    var posOk = true;
                    long r = 0, c = 0;
                    // Each coordinate is paired with its own grid limit: r against nR and c
                    // against nC. A failed coordinate leaves r or c at 0 and clears posOk.
                    foreach (var (name, v, n) in new[] { ("r", cr, nR), ("c", cc, nC) })
                        if (!TryInt(v, out var x) || x < 0) { s.Bad("T3", cwhere, name + "=" + Repr(v)); posOk = false; }
                        else if (gridOk && x >= n) { s.Bad("T3", cwhere, name + "=" + x + " is outside the " + Plain(rv) + "x" + Plain(cv) + " grid"); posOk = false; }
                        else if (name == "r") r = x; else c = x;
                    var spanV = Get(cell, "span");
                    var span = spanV as JsonArray;
                    long? rs = null, cs = null;
                    // span is required, unlike most optional keys: a missing span is a T4 finding,
                    // and the cell is then left out of the overlap checks.
                    if (span is null || span.Count != 2 || !span.All(t => TryInt(t, out _))) s.Bad("T4", cwhere, "span=" + Repr(spanV) + " (want [rowspan, colspan])");
                    else
                    {
                        // Both parses already succeeded in the All test above, so the return
                        // values can be ignored.
                        TryInt(span[0], out var rsv);
                        TryInt(span[1], out var csv);
                        if (rsv < 1 || csv < 1) s.Bad("T4", cwhere, "span=" + Plain(span) + ": a span is at least 1");
                        else
                        {
                            rs = rsv; cs = csv;
                            // With rows = 3, r = 2 and rowspan = 2, 2+2 = 4 > 3, so this is
                            // reported and rs is cleared. The cell still gets T6 but is not added
                            // to the overlap list.
                            if (posOk && gridOk && r + rsv > nR)
                            { s.Bad("T4", cwhere, "r=" + r + " + rowspan=" + rsv + " reaches past rows=" + nR); rs = null; }
                            if (posOk && gridOk && c + csv > nC)
                            { s.Bad("T4", cwhere, "c=" + c + " + colspan=" + csv + " reaches past cols=" + nC); cs = null; }
                        }
                    }
                    // The origin and overlap checks need a trusted position, so any T3 failure on
                    // r or c skips both.
                    if (posOk)
                    {
                        // A duplicate origin gets a T6 finding here and, when its spans are valid,
                        // T7 findings from the overlap walk as well.
                        if (origin.TryGetValue((r, c), out var firstCell)) s.Bad("T6", cwhere, "(" + r + "," + c + ") is already the origin of cells[" + firstCell + "]");
                        else origin[(r, c)] = ci;
                        if (rs is long R && cs is long C)
                        {
                            // The check runs before the cell is added, so a cell is never compared
                            // with itself.
                            Overlaps(s, cwhere, (r, c, r + R, c + C), covered);
                            covered.Add((r, c, r + R, c + C, ci));
                        }
                    }
                    // lineRefs is required; an empty array passes, but a missing key fails.
                    if (Get(cell, "lineRefs") is not JsonArray refs) s.Bad("T5", cwhere, "lineRefs=" + Repr(Get(cell, "lineRefs")) + " (an empty list is the legal empty cell)");
                    else foreach (var id in refs)
                        if (!TryInt(id, out var ri) || ri < 0 || ri >= lines.Count) s.Bad("T5", cwhere, "lineRefs " + Repr(id) + " does not name one of this page's " + lines.Count + " lines");
                }
            }
        }
        // Returns every finding gathered so far, possibly ending with the suppression marker.
        return s.Out;
    }

    /// <summary>Read, parse and check a file on disk. An unreadable file and bad JSON are D1
    /// findings like any other, so a caller's "may I proceed" is this list and nothing more.</summary>
    public static IReadOnlyList<Violation> CheckFile(string path, int maxErrors = 50)
    {
        // Only IO, access and argument exceptions are turned into a finding; any other exception
        // propagates to the caller.
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { return new[] { new Violation("D1", "$", "cannot read: " + e.Message) }; }
        return CheckText(text, maxErrors);
    }

    public static IReadOnlyList<Violation> CheckText(string json, int maxErrors = 50)
    {
        JsonNode? root;
        // The text "null" parses to a null root, which Check then reports as a D1 finding, not a
        // parse failure.
        try { root = JsonNode.Parse(json); }
        catch (JsonException e) { return new[] { new Violation("D1", "$", "not JSON: " + e.Message) }; }
        return Check(root, maxErrors);
    }

    // ---- value predicates --------------------------------------------------

    internal static bool IsStr(JsonNode? n) => n is not null && n.GetValueKind() == JsonValueKind.String;

    /// <summary>
    /// Booleans, strings and nulls are not numbers, so true is never read as 1.
    /// </summary>
    internal static bool IsNum(JsonNode? n) => n is not null && n.GetValueKind() == JsonValueKind.Number;

    /// <summary>An integer by spelling: a JSON number written with no fraction and no exponent
    /// that fits a <c>long</c>. <c>1.0</c>, <c>1.5</c>, <c>"1"</c> and <c>true</c> are all
    /// rejected.</summary>
    internal static bool TryInt(JsonNode? n, out long value)
    {
        // The spelling is read through ToJsonString, so 3.0 and 1e2 are rejected while -0 is
        // accepted as 0. A value past long's range fails TryParse and counts as not an integer.
        value = 0;
        if (!IsNum(n)) return false;
        var text = n!.ToJsonString();
        if (text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) return false;
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// <c>BigOcr/&lt;n&gt;</c> and nothing else - never the binary, never a local deployment's name.
    /// </summary>
    private static bool IsGeneration(JsonNode? n)
    {
        // "BigOcr/12" passes, while "BigOcr/", "BigOcr/1a" and "bigocr/1" fail. The prefix is
        // compared ordinally, and only ASCII digits count.
        if (!IsStr(n)) return false;
        var s = n!.GetValue<string>();
        if (!s.StartsWith("BigOcr/", StringComparison.Ordinal)) return false;
        var digits = s["BigOcr/".Length..];
        return digits.Length > 0 && digits.All(c => c is >= '0' and <= '9');
    }

    /// <summary>UTF-16 code units - what .NET strings and the box offsets count (spec
    /// decision 2).</summary>
    internal static int U16Len(string s) => s.Length;

    /// <summary>
    /// Checks for the key alone, so a key whose value is JSON null still counts as present.
    /// </summary>
    private static bool Has(JsonObject o, string key) => o.ContainsKey(key);

    /// <summary>T7 for every grid point of <paramref name="mine"/> that an earlier cell already
    /// covers, in row-major order, naming the first cell that covered it. Only the overlaps are
    /// walked, never the whole span.</summary>
    private static void Overlaps(Sink s, string cwhere, (long R0, long C0, long R1, long C1) mine,
        List<(long R0, long C0, long R1, long C1, int Ci)> covered)
    {
        // Intersects the new rectangle with each earlier one and keeps only the non-empty ones, so
        // the walk below covers only grid points that overlap.
        var hits = covered
            .Select(t => (R0: Math.Max(t.R0, mine.R0), C0: Math.Max(t.C0, mine.C0), R1: Math.Min(t.R1, mine.R1), C1: Math.Min(t.C1, mine.C1), t.Ci))
            .Where(t => t.R0 < t.R1 && t.C0 < t.C1)
            .ToList();
        // Next steps through the rows covered by any intersection, in ascending order, without
        // looping over rows that none of them touch.
        var y = Next(hits.Select(t => (t.R0, t.R1)), long.MinValue);
        // Stops as soon as the sink is full, so a huge overlapping span cannot run the walk on
        // after the cap.
        while (y is long rr && !s.Full)
        {
            var row = hits.Where(t => t.R0 <= rr && rr < t.R1).ToList();
            var x = Next(row.Select(t => (t.C0, t.C1)), long.MinValue);
            while (x is long cc && !s.Full)
            {
                // With several earlier cells over one point, the smallest index is named. Indexes
                // are added in ascending order, so that is the first of them in the document.
                var first = row.Where(t => t.C0 <= cc && cc < t.C1).Min(t => t.Ci);
                s.Bad("T7", cwhere, "(" + rr + "," + cc + ") is already covered by cells[" + first + "]");
                // Example: an earlier cell at (0,0) with span [2,2] and a new cell at (1,1) with
                // span [2,2] intersect at rows [1,2) and cols [1,2), giving one T7 finding at
                // (1,1).
                x = Next(row.Select(t => (t.C0, t.C1)), cc);
            }
            y = Next(hits.Select(t => (t.R0, t.R1)), rr);
        }
    }

    /// <summary>The smallest point after <paramref name="after"/> inside one of the half-open
    /// ranges, or null if there is none.</summary>
    private static long? Next(IEnumerable<(long Lo, long Hi)> ranges, long after)
    {
        // Example: ranges (2,5) and (7,9) with after = 4. The first gives p = 5, which is not
        // below 5; the second gives 7, so the result is 7.
        long? best = null;
        foreach (var (lo, hi) in ranges)
        {
            // The start is lo when the range begins after the cursor, otherwise the point just
            // past it; p must still fall below hi to count.
            var p = after < lo ? lo : after + 1;
            if (p < hi && (best is null || p < best)) best = p;
        }
        return best;
    }

    /// <summary>Null for a missing key AND for an explicit JSON null: every rule reads both as
    /// "absent".</summary>
    private static JsonNode? Get(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var v) ? v : null;

    /// <summary>
    /// Names the JSON kind in D1, D6 and page messages; a C# null element inside an array shows as
    /// "null".
    /// </summary>
    private static string TypeName(JsonNode? n)
    {
        if (n is null) return "null";
        if (n is JsonObject) return "object";
        if (n is JsonArray) return "array";
        return n.GetValueKind() switch
        {
            JsonValueKind.String => "string",
            JsonValueKind.Number => "number",
            JsonValueKind.True or JsonValueKind.False => "bool",
            _ => "null",
        };
    }

    /// <summary>A value's Python spelling: <c>'1920'</c>, <c>1.5</c>, <c>True</c>, <c>None</c>.</summary>
    private static string Repr(JsonNode? n)
    {
        // A missing key and a JSON null both print as None, matching how Get reads them.
        if (n is null) return "None";
        return n.GetValueKind() switch
        {
            JsonValueKind.String => "'" + n.GetValue<string>() + "'",
            JsonValueKind.True => "True",
            JsonValueKind.False => "False",
            JsonValueKind.Null => "None",
            _ => n.ToJsonString(), // a JSON number is shown as the document spells it
        };
    }

    /// <summary>
    /// Prints raw JSON text, used for the grid size in T3 messages and the span in T4 messages.
    /// </summary>
    private static string Plain(JsonNode? n) => n is null ? "None" : n.ToJsonString();

    /// <summary>The shortest faithful spelling of a number in a message (Python's <c>:g</c>).</summary>
    private static string G(double d) => d.ToString("G6", CultureInfo.InvariantCulture).Replace("E", "e");
}
