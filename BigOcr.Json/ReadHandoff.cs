/*
 * Turns read-result JSON text into an immutable model of document, pages, lines, words, tables and
 * cells. TryParse parses with System.Text.Json.Nodes, reports a syntax error as a single D1
 * violation at "$", then runs ReadJsonLint.Check and builds the model only when no violation comes
 * back. Parse and Load throw ReadJsonException carrying the violations instead. The Build helpers
 * cast and dereference with no checks of their own, so they depend on the lint having confirmed
 * each key and type; on unchecked input they can throw.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace BigOcr.Json;

/// <summary>
/// Box is an origin plus width and height, with the far edges derived, e.g. X 10 and W 5 give Right
/// 15.
/// </summary>
public readonly struct Box
{
    public Box(double x, double y, double w, double h)
    {
        X = x;
        Y = y;
        W = w;
        H = h;
    }

    public double X { get; }

    public double Y { get; }

    public double W { get; }

    public double H { get; }

    public double Right => X + W;

    public double Bottom => Y + H;

    public double[] ToArray() => [X, Y, W, H];

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator; at most six decimals, trailing zeros
    /// dropped, so 0.1234567 prints as 0.123457 and 2.0 as 2.
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[{0:0.######}, {1:0.######}, {2:0.######}, {3:0.######}]", X, Y, W, H);
}

public sealed class PageSize
{
    public PageSize(double w, double h, string unit)
    {
        W = w;
        H = h;
        Unit = unit;
    }

    public double W { get; }

    public double H { get; }

    public string Unit { get; }
}

public sealed class ReadSource
{
    public ReadSource(string path, string sig)
    {
        Path = path;
        Sig = sig;
    }

    public string Path { get; }

    public string Sig { get; }
}

public sealed class ReadWord
{
    public ReadWord(Box box, string text)
    {
        Box = box;
        Text = text;
    }

    public Box Box { get; }

    public string Text { get; }
}

public sealed class ReadLine
{
    public ReadLine(Box box, string text, string raw, double? score, string? mask, IReadOnlyList<ReadWord> words)
    {
        Box = box;
        Text = text;
        Raw = raw;
        Score = score;
        Mask = mask;
        Words = words;
    }

    public Box Box { get; }

    public string Text { get; }

    public string Raw { get; }

    public double? Score { get; }

    public string? Mask { get; }

    public IReadOnlyList<ReadWord> Words { get; }

    /// <summary>
    /// Lines whose JSON had no words array get an empty list from BuildLine, so this is false for
    /// them.
    /// </summary>
    public bool HasWords => Words.Count > 0;
}

public sealed class ReadCell
{
    public ReadCell(int r, int c, int rowSpan, int colSpan, IReadOnlyList<int> lineRefs)
    {
        R = r;
        C = c;
        RowSpan = rowSpan;
        ColSpan = colSpan;
        LineRefs = lineRefs;
    }

    public int R { get; }

    public int C { get; }

    public int RowSpan { get; }

    public int ColSpan { get; }

    public IReadOnlyList<int> LineRefs { get; }
}

public sealed class ReadTable
{
    public ReadTable(string? id, int rows, int cols, IReadOnlyList<ReadCell> cells)
    {
        Id = id;
        Rows = rows;
        Cols = cols;
        Cells = cells;
    }

    public string? Id { get; }

    public int Rows { get; }

    public int Cols { get; }

    public IReadOnlyList<ReadCell> Cells { get; }
}

public sealed class ReadPage
{
    public ReadPage(int index, PageSize size, string space, int rotate, IReadOnlyList<ReadLine> lines, IReadOnlyList<ReadTable> tables)
    {
        Index = index;
        Size = size;
        Space = space;
        Rotate = rotate;
        Lines = lines;
        Tables = tables;
    }

    public int Index { get; }

    public PageSize Size { get; }

    public string Space { get; }

    public int Rotate { get; }

    public IReadOnlyList<ReadLine> Lines { get; }

    public IReadOnlyList<ReadTable> Tables { get; }
}

public sealed class ReadDoc
{
    public ReadDoc(string engine, string reader, string? model, string pipeline, ReadSource source, IReadOnlyList<ReadPage> pages)
    {
        Engine = engine;
        Reader = reader;
        Model = model;
        Pipeline = pipeline;
        Source = source;
        Pages = pages;
    }

    public string Engine { get; }

    public string Reader { get; }

    public string? Model { get; }

    public string Pipeline { get; }

    public ReadSource Source { get; }

    public IReadOnlyList<ReadPage> Pages { get; }
}

public sealed class ReadJsonException : Exception
{
    public ReadJsonException(IReadOnlyList<Violation> violations)
        : base(Describe(violations))
    {
        Violations = violations;
    }

    public IReadOnlyList<Violation> Violations { get; }

    /// <summary>
    /// Lists distinct rule codes in first-seen order, then the count, the first violation and that
    /// violation's rule text, or "-" when the code is not in ReadJsonLint.Rules; e.g. D1, D1, P2
    /// give codes "D1 P2" and count 3.
    /// </summary>
    private static string Describe(IReadOnlyList<Violation> vs)
    {
        // An empty list needs its own message because vs[0] is read below.
        if (vs.Count == 0)
        {
            return "판독 JSON 거부: (위반 없음)";
        }

        var rules = vs.Select(v => v.Rule).Distinct().ToArray();
        return $"판독 JSON 거부 [{string.Join(" ", rules)}] {vs.Count}건 - {vs[0]} | rule: {(ReadJsonLint.Rules.TryGetValue(vs[0].Rule, out var what) ? what : "-")}";
    }
}

public static class ReadJson
{
    public const string EngineTag = "BigOcr/1";

    /// <summary>Parse and validate a 판독 JSON document. Throws <see cref="ReadJsonException"/> on any violation.</summary>
    public static ReadDoc Parse(string json)
    {
        if (!TryParse(json, out var doc, out var vs))
        {
            throw new ReadJsonException(vs);
        }

        // TryParse sets doc whenever it returns true, so the null-forgiving operator holds here.
        return doc!;
    }

    public static ReadDoc Load(string path) => Parse(File.ReadAllText(path));

    public static bool TryParse(string json, out ReadDoc? doc, out IReadOnlyList<Violation> violations)
    {
        doc = null;
        JsonNode root;
        try
        {
            root = JsonNode.Parse(json)!;
        }
        catch (System.Text.Json.JsonException e)
        {
            violations = [new Violation("D1", "$", $"not JSON: {e.Message}")];
            return false;
        }

        // 50 is the same limit LintRunner.Run uses by default.
        violations = ReadJsonLint.Check(root, 50);
        if (violations.Count > 0)
        {
            return false;
        }

        // The cast relies on the lint accepting only an object at the root.
        doc = Build((JsonObject)root);
        return true;
    }

    private static ReadDoc Build(JsonObject o)
    {
        var pages = new List<ReadPage>();
        // Pages keep their array order from the JSON.
        foreach (JsonNode page in (JsonArray)o["pages"]!)
        {
            pages.Add(BuildPage((JsonObject)page!));
        }

        var src = (JsonObject)o["source"]!;
        return new ReadDoc(Str(o, "engine"), Str(o, "reader"), Str(o, "model"), Str(o, "pipeline"), new ReadSource(Str(src, "path"), Str(src, "sig")), pages);
    }

    private static ReadPage BuildPage(JsonObject p)
    {
        var size = (JsonObject)p["size"]!;
        var lines = new List<ReadLine>();
        foreach (JsonNode line in (JsonArray)p["lines"]!)
        {
            lines.Add(BuildLine((JsonObject)line!));
        }

        var tables = new List<ReadTable>();
        // Tables are optional: a missing or non-array value yields an empty list rather than an
        // error.
        if (p["tables"] is JsonArray tbls)
        {
            foreach (JsonNode table in tbls)
            {
                tables.Add(BuildTable((JsonObject)table!));
            }
        }

        var readAt = (JsonObject)p["readAt"]!;
        // Index and rotate are read as doubles and truncated toward zero by the int cast, e.g.
        // 90.0 becomes 90 and 89.9 becomes 89.
        return new ReadPage((int)Num(p, "index"), new PageSize(Num(size, "w"), Num(size, "h"), Str(size, "unit")), Str(p, "space"), (int)Num(readAt, "rotate"), lines, tables);
    }

    private static ReadLine BuildLine(JsonObject l)
    {
        var words = new List<ReadWord>();
        // Words are optional in the same way as tables.
        if (l["words"] is JsonArray ws)
        {
            foreach (JsonObject word in ws)
            {
                words.Add(new ReadWord(ToBox((JsonArray)word["box"]!), Str(word, "text")));
            }
        }

        // The JsonObject indexer returns null both for an absent key and for JSON null, so either
        // leaves score or mask null.
        return new ReadLine(ToBox((JsonArray)l["box"]!), Str(l, "text"), Str(l, "raw"), l["score"] is null ? null : Num(l, "score"), l["mask"] is null ? null : Str(l, "mask"), words);
    }

    private static ReadTable BuildTable(JsonObject t)
    {
        var cells = new List<ReadCell>();
        foreach (JsonObject cell in (JsonArray)t["cells"]!)
        {
            var span = (JsonArray)cell["span"]!;
            var lineRefs = new List<int>();
            foreach (JsonNode lineRef in (JsonArray)cell["lineRefs"]!)
            {
                lineRefs.Add(lineRef!.GetValue<int>());
            }

            // The span array holds the row span first and the column span second.
            cells.Add(new ReadCell((int)Num(cell, "r"), (int)Num(cell, "c"), span[0]!.GetValue<int>(), span[1]!.GetValue<int>(), lineRefs));
        }

        // An absent or null id gives a table with a null Id.
        return new ReadTable(t["id"] is null ? null : Str(t, "id"), (int)Num(t, "rows"), (int)Num(t, "cols"), cells);
    }

    /// <summary>
    /// The four array entries are read in the order x, y, w, h.
    /// </summary>
    private static Box ToBox(JsonArray a) => new(a[0]!.GetValue<double>(), a[1]!.GetValue<double>(), a[2]!.GetValue<double>(), a[3]!.GetValue<double>());

    /// <summary>
    /// A missing key or a value of another kind throws here, which TryParse avoids by linting
    /// before it builds.
    /// </summary>
    private static string Str(JsonObject o, string k) => o[k]!.GetValue<string>();

    private static double Num(JsonObject o, string k) => o[k]!.GetValue<double>();
}
