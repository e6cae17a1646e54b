/*
 * Stand-in for bfresolve, the resolver of the BigFind desktop application, which is not in this
 * project. The MCP server (BigFind.Mcp) runs it once per tool call: `bfresolve <tool> <args...> --db <index>`,
 * and prints one JSON answer with a `verdict` on standard output. This stand-in answers from a
 * plain SQLite index of its own (schema below); `bfresolve init --from <folder> --db <index>`
 * builds one from the text files of a folder. It plays the running application too, so it never
 * answers app_not_running or disabled.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace BfResolve;

internal static partial class Program
{
    private const string kSchema = """
        CREATE TABLE IF NOT EXISTS docs(path TEXT PRIMARY KEY, name TEXT NOT NULL, folder TEXT NOT NULL,
            chain TEXT NOT NULL, modified TEXT NOT NULL, text TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS binders(id TEXT PRIMARY KEY, name TEXT NOT NULL UNIQUE, description TEXT NOT NULL,
            status TEXT NOT NULL, summary TEXT, summary_by TEXT);
        CREATE TABLE IF NOT EXISTS binder_docs(binder_id TEXT NOT NULL, path TEXT NOT NULL, replaced INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY(binder_id, path));
        CREATE TABLE IF NOT EXISTS notes(id INTEGER PRIMARY KEY AUTOINCREMENT, binder_id TEXT NOT NULL, text TEXT NOT NULL, todo INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS summaries(kind TEXT NOT NULL, key TEXT NOT NULL, body TEXT NOT NULL, by TEXT NOT NULL,
            PRIMARY KEY(kind, key));
        CREATE TABLE IF NOT EXISTS context(id INTEGER PRIMARY KEY CHECK(id = 1), kind TEXT, path TEXT, path_b TEXT, binder TEXT);
        """;

    private static readonly string[] kStatuses = ["active", "review", "done", "archived"];
    private static readonly JsonSerializerOptions kJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static SqliteConnection _db = null!;
    private static string _dbPath = string.Empty;
    private static Dictionary<string, List<string>> _args = new();

    private static int Main(string[] argv)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        if (argv.Length == 0) { Console.Error.WriteLine("usage: bfresolve <tool> [--flag value]... --db <index>"); return 2; }
        _args = ParseFlags(argv.Skip(1).ToArray());
        _dbPath = Arg("db");
        if (_dbPath.Length == 0) { Console.Error.WriteLine("--db is required"); return 2; }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!);
        using (_db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dbPath }.ToString()))
        {
            _db.Open();
            Exec(kSchema);
            Dictionary<string, object?>? answer = argv[0] switch
            {
                "init" => Init(),
                "search_documents" => SearchDocuments(),
                "get_document_text" => GetDocumentText(),
                "get_key_facts" => GetKeyFacts(),
                "list_versions" => ListVersions(),
                "find_stale_derivatives" => FindStaleDerivatives(),
                "get_document_conflict" => GetDocumentConflict(),
                "get_review_bundle" => GetReviewBundle(),
                "check_claims" => CheckClaims(),
                "resolve_authoritative_document" => ResolveAuthoritative(),
                "list_binders" => ListBinders(),
                "get_binder" => GetBinder(),
                "read_binder_summary" => ReadBinderSummary(),
                "create_binder" => CreateBinder(),
                "add_to_binder" => AddToBinder(),
                "add_binder_note" => AddBinderNote(),
                "set_binder_status" => SetBinderStatus(),
                "save_binder_summary" => SaveBinderSummary(),
                "save_binder_document" => SaveBinderDocument(),
                "save_document_summary" => SaveSummary("document", Arg("path"), [Arg("path")]),
                "save_compare_summary" => SaveSummary("compare", Arg("path") + "|" + Arg("path-b"), [Arg("path"), Arg("path-b")]),
                "get_current_context" => GetCurrentContext(),
                "suggest_binders" => SuggestBinders(),
                "open_in_bigfind" => OpenInBigFind(),
                _ => null,
            };
            if (answer is null) { Console.Error.WriteLine($"unknown command: {argv[0]}"); return 2; }
            Console.Out.WriteLine(JsonSerializer.Serialize(answer, kJson));
        }
        return 0;
    }

    // ---- index building ----------------------------------------------------------------------

    /// <summary>Indexes every file under --from by name, folder and date; the text of .txt and .md files too.</summary>
    private static Dictionary<string, object?> Init()
    {
        var from = Arg("from");
        if (!Directory.Exists(from)) return Verdict("error", ("error", "folder_missing"), ("message", $"no folder {from}"));
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(Path.GetFullPath(from), "*", SearchOption.AllDirectories))
        {
            IndexFile(file, Path.GetExtension(file).ToLowerInvariant() is ".txt" or ".md" ? File.ReadAllText(file) : string.Empty);
            count++;
        }
        return Verdict("indexed", ("count", count));
    }

    private static void IndexFile(string path, string text) =>
        Exec("INSERT OR REPLACE INTO docs(path, name, folder, chain, modified, text) VALUES($p, $n, $f, $c, $m, $t)",
            ("$p", path), ("$n", Path.GetFileName(path)), ("$f", Path.GetDirectoryName(path) ?? string.Empty),
            ("$c", ChainKey(path)), ("$m", Iso(File.GetLastWriteTimeUtc(path))), ("$t", text));

    /// <summary>Files of one folder whose names differ only by a version mark (v2, _3, 최종, final, 수정) form a chain.</summary>
    private static string ChainKey(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        stem = VersionMark().Replace(stem, string.Empty);
        return Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, stem);
    }

    [GeneratedRegex(@"([\s_\-\.]*(v\d+|\d{1,2}|rev\d*|final|최종|수정|\(\d+\)))+$")]
    private static partial Regex VersionMark();

    // ---- documents ---------------------------------------------------------------------------

    private sealed record Doc(string Path, string Name, string Folder, string Chain, string Modified, string Text);

    private static Dictionary<string, object?> SearchDocuments()
    {
        var terms = Arg("query").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var include = terms.Where(t => !t.StartsWith('-')).Select(t => t.Trim('"').ToLowerInvariant()).Where(t => t.Length > 0).ToList();
        var exclude = terms.Where(t => t.StartsWith('-') && t.Length > 1).Select(t => t[1..].ToLowerInvariant()).ToList();
        if (include.Count == 0)
            return Verdict("no_query_terms", ("message", "the query holds no word to look for; give the words the document says or is called."));
        var limit = Math.Clamp(IntArg("limit", 30), 1, 200);
        var where = new List<string>();
        var values = new List<(string, object)>();
        for (var i = 0; i < include.Count; i++)
        {
            where.Add($"(instr(lower(name), $w{i}) > 0 OR instr(lower(text), $w{i}) > 0)");
            values.Add(($"$w{i}", include[i]));
        }
        for (var i = 0; i < exclude.Count; i++)
        {
            where.Add($"instr(lower(name), $x{i}) = 0 AND instr(lower(text), $x{i}) = 0");
            values.Add(($"$x{i}", exclude[i]));
        }
        var found = Docs("WHERE " + string.Join(" AND ", where) + " ORDER BY modified DESC", values.ToArray());
        var results = found.Take(limit).Select(d => new Dictionary<string, object?>
        {
            ["path"] = d.Path, ["name"] = d.Name, ["folder"] = d.Folder, ["modified"] = d.Modified,
            ["snippet"] = Snippet(d.Text, include[0]),
            ["version_group"] = Docs("WHERE chain = $c ORDER BY modified", ("$c", d.Chain)).Select(v => v.Path).ToList(),
        }).ToList();
        return Verdict(results.Count > 0 ? "results" : "no_results", ("query", Arg("query")), ("total", found.Count),
            ("returned", results.Count), ("results", results));
    }

    private static Dictionary<string, object?> GetDocumentText()
    {
        if (FindDoc(Arg("path")) is not { } doc) return NotIndexed(Arg("path"));
        var offset = Math.Clamp((long)IntArg("offset", 0), 0, doc.Text.Length);
        var limit = IntArg("limit", 50_000) is var l && l is > 0 and <= 200_000 ? l : 50_000;
        var end = Math.Min(offset + limit, doc.Text.Length);
        var answer = Verdict("text", ("path", doc.Path), ("source", "index_cache"), ("text_origin", "extracted"),
            ("modified", doc.Modified), ("checked_at", Iso(DateTime.UtcNow)), ("offset", offset),
            ("total_chars", doc.Text.Length), ("returned_chars", end - offset), ("has_more", end < doc.Text.Length));
        if (end < doc.Text.Length) answer["next_offset"] = end;
        answer["text"] = doc.Text[(int)offset..(int)end];
        return answer;
    }

    private static Dictionary<string, object?> GetKeyFacts()
    {
        if (FindDoc(Arg("path")) is not { } doc) return NotIndexed(Arg("path"));
        var facts = KeyFacts(doc.Text);
        return Verdict(facts.Count > 0 ? "facts" : "none_found", ("path", doc.Path), ("facts", facts));
    }

    private static List<Dictionary<string, object?>> KeyFacts(string text) =>
        FactPattern().Matches(text).Select(m => new Dictionary<string, object?>
        {
            ["kind"] = m.Groups["date"].Success ? "date" : m.Groups["email"].Success ? "email" : m.Groups["phone"].Success ? "phone" : "amount",
            ["value"] = m.Value,
            ["offset"] = m.Index,
        }).ToList();

    [GeneratedRegex(@"(?<date>\b\d{4}[-./]\d{1,2}[-./]\d{1,2}\b)|(?<email>\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b)|(?<phone>\b0\d{1,2}-\d{3,4}-\d{4}\b)|(?<amount>\b\d{1,3}(,\d{3})+(\.\d+)?\b)")]
    private static partial Regex FactPattern();

    private static Dictionary<string, object?> ListVersions()
    {
        if (FindDoc(Arg("path")) is not { } doc) return NotIndexed(Arg("path"));
        var chain = Docs("WHERE chain = $c ORDER BY modified", ("$c", doc.Chain));
        return Verdict(chain.Count > 1 ? "versions" : "no_chain", ("path", doc.Path),
            ("versions", chain.Select((d, i) => new Dictionary<string, object?>
            {
                ["order"] = i + 1, ["path"] = d.Path, ["modified"] = d.Modified, ["latest"] = i == chain.Count - 1,
            }).ToList()));
    }

    /// <summary>A PDF is stale when a file of the same name and another kind in its folder changed after it.</summary>
    private static Dictionary<string, object?> FindStaleDerivatives()
    {
        var scope = DocsInScope(Arg("query"), Arg("folder"));
        var pairs = new List<Dictionary<string, object?>>();
        foreach (var pdf in scope.Where(d => d.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
        {
            var stem = Path.GetFileNameWithoutExtension(pdf.Name);
            foreach (var source in Docs("WHERE folder = $f AND path <> $p", ("$f", pdf.Folder), ("$p", pdf.Path))
                         .Where(d => string.Equals(Path.GetFileNameWithoutExtension(d.Name), stem, StringComparison.OrdinalIgnoreCase)))
                pairs.Add(new() { ["pdf"] = pdf.Path, ["source"] = source.Path, ["pdf_modified"] = pdf.Modified,
                    ["source_modified"] = source.Modified, ["stale"] = string.CompareOrdinal(pdf.Modified, source.Modified) < 0 });
        }
        var verdict = pairs.Count == 0 ? "no_pairs" : pairs.Any(p => (bool)p["stale"]!) ? "stale_found" : "none_stale";
        return Verdict(verdict, ("examined", scope.Count), ("pairs", pairs));
    }

    private static Dictionary<string, object?> GetDocumentConflict()
    {
        if (FindDoc(Arg("path")) is not { } a) return NotIndexed(Arg("path"));
        if (FindDoc(Arg("path-b")) is not { } b) return NotIndexed(Arg("path-b"));
        var changes = Diff(a.Text, b.Text, Arg("ignore-ws") != "0");
        return Verdict(changes.Count > 0 ? "changes" : "identical", ("path_a", a.Path), ("path_b", b.Path),
            ("counts", new Dictionary<string, int>
            {
                ["removed"] = changes.Count(c => (string)c["change"]! == "removed"),
                ["added"] = changes.Count(c => (string)c["change"]! == "added"),
            }), ("changes", changes));
    }

    private static Dictionary<string, object?> GetReviewBundle()
    {
        var conflict = GetDocumentConflict();
        if ((string)conflict["verdict"]! == "not_indexed") return conflict;
        var a = FindDoc(Arg("path"))!;
        var b = FindDoc(Arg("path-b"))!;
        return Verdict("bundle", ("path_a", a.Path), ("path_b", b.Path), ("comparison", conflict),
            ("key_facts_a", KeyFacts(a.Text)), ("key_facts_b", KeyFacts(b.Text)),
            ("versions_a", Docs("WHERE chain = $c ORDER BY modified", ("$c", a.Chain)).Select(d => d.Path).ToList()),
            ("versions_b", Docs("WHERE chain = $c ORDER BY modified", ("$c", b.Chain)).Select(d => d.Path).ToList()));
    }

    /// <summary>Lines of a that b lacks are removed, lines of b that a lacks are added, in the order of a longest common run.</summary>
    private static List<Dictionary<string, object?>> Diff(string a, string b, bool ignoreWhitespace)
    {
        string Norm(string line) => ignoreWhitespace ? Regex.Replace(line, @"\s+", " ").Trim() : line;
        var x = a.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !ignoreWhitespace || Norm(l).Length > 0).ToArray();
        var y = b.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !ignoreWhitespace || Norm(l).Length > 0).ToArray();
        var common = new int[x.Length + 1, y.Length + 1];
        for (var i = x.Length - 1; i >= 0; i--)
            for (var j = y.Length - 1; j >= 0; j--)
                common[i, j] = Norm(x[i]) == Norm(y[j]) ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
        var changes = new List<Dictionary<string, object?>>();
        int p = 0, q = 0;
        while (p < x.Length || q < y.Length)
        {
            if (p < x.Length && q < y.Length && Norm(x[p]) == Norm(y[q])) { p++; q++; }
            else if (q < y.Length && (p == x.Length || common[p, q + 1] >= common[p + 1, q]))
                changes.Add(new() { ["change"] = "added", ["line_b"] = q, ["text"] = y[q++] });
            else
                changes.Add(new() { ["change"] = "removed", ["line_a"] = p, ["text"] = x[p++] });
        }
        return changes;
    }

    private static Dictionary<string, object?> CheckClaims()
    {
        if (FindDoc(Arg("path")) is not { } doc) return NotIndexed(Arg("path"));
        JsonElement claims;
        try
        {
            using var parsed = JsonDocument.Parse(File.ReadAllBytes(Arg("claims-file")));
            claims = parsed.RootElement.GetProperty("claims").Clone();
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or UnauthorizedAccessException)
        {
            return Verdict("error", ("error", "bad_claims"), ("message", e.Message));
        }
        var paragraphs = doc.Text.Split('\n');
        var facts = KeyFacts(doc.Text).Select(f => (string)f["value"]!).ToList();
        var results = new List<Dictionary<string, object?>>();
        foreach (var claim in claims.EnumerateArray())
        {
            var quote = Loose(claim.TryGetProperty("quote", out var q) ? q.GetString() ?? string.Empty : string.Empty);
            var where = quote.Length == 0 ? -1 : Array.FindIndex(paragraphs, p => Loose(p).Contains(quote, StringComparison.Ordinal));
            var result = new Dictionary<string, object?>
            {
                ["text"] = claim.TryGetProperty("text", out var t) ? t.GetString() : string.Empty,
                ["quote_verdict"] = quote.Length == 0 ? "no_quote" : where >= 0 ? "found" : "not_found",
            };
            if (where >= 0) result["where"] = new Dictionary<string, int> { ["paragraph"] = where };
            if (claim.TryGetProperty("value", out var v) && v.GetString() is { } value)
            {
                var inFacts = facts.Contains(value);
                result["value_verdict"] = inFacts || doc.Text.Contains(value, StringComparison.Ordinal) ? "match" : "mismatch";
                if (!inFacts && (string)result["value_verdict"]! == "match") result["value_basis"] = "text";
                else if (inFacts) result["value_basis"] = "key_facts";
                else result["document_values"] = facts;
            }
            results.Add(result);
        }
        return Verdict("checked", ("path", doc.Path), ("claims", results));
    }

    /// <summary>Text with spacing, punctuation and case taken out, for loose quote matching.</summary>
    private static string Loose(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static Dictionary<string, object?> ResolveAuthoritative()
    {
        var scope = DocsInScope(Arg("query"), Arg("folder"), namesOnly: true);
        if (scope.Count == 0) return Verdict("no_match", ("query", Arg("query")), ("folder", Arg("folder")));
        var chain = scope.GroupBy(d => d.Chain).OrderByDescending(g => g.Count()).First();
        var members = Docs("WHERE chain = $c ORDER BY modified DESC", ("$c", chain.Key));
        var evidence = members.Select(d => new Dictionary<string, object?> { ["path"] = d.Path, ["modified"] = d.Modified }).ToList();
        if (members.Count == 1)
            return Verdict("no_chain", ("path", members[0].Path), ("evidence", evidence));
        if (members[0].Modified == members[1].Modified)
            return Verdict("undecided", ("tied", new[] { members[0].Path, members[1].Path }), ("evidence", evidence));
        return Verdict("candidate", ("path", members[0].Path), ("reason", "latest_modified"), ("evidence", evidence));
    }

    private static List<Doc> DocsInScope(string query, string folder, bool namesOnly = false)
    {
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant()).ToList();
        var all = folder.Length > 0 ? Docs("WHERE folder = $f", ("$f", Path.TrimEndingDirectorySeparator(folder))) : Docs(string.Empty);
        return all.Where(d => words.All(w => d.Name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                                             !namesOnly && d.Text.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private static string Snippet(string text, string word)
    {
        var at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        var start = Math.Max(0, at - 40);
        return text.Substring(start, Math.Min(text.Length - start, 120)).ReplaceLineEndings(" ");
    }
}
