/*
 * Stand-in for bfresolve (see Program.cs): the binder, summary and window commands, and the
 * database and argument helpers they share.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BfResolve;

internal static partial class Program
{
    // ---- binders -----------------------------------------------------------------------------

    private sealed record Binder(string Id, string Name, string Description, string Status, string? Summary, string? SummaryBy);

    private static List<Binder> Binders(string where, params (string, object)[] values) =>
        Query($"SELECT id, name, description, status, summary, summary_by FROM binders {where}",
            r => new Binder(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5)), values);

    /// <summary>A binder by its id (bnd-...) or its name; null with the answer to give when there is none.</summary>
    private static Binder? FindBinder(out Dictionary<string, object?> failure)
    {
        var key = Arg("binder");
        var found = Binders("WHERE id = $k OR name = $k", ("$k", key));
        failure = Verdict("not_found", ("binder", key), ("message", "no binder has that id or name; list_binders gives them."));
        return found.Count == 1 ? found[0] : null;
    }

    private static List<string> BinderPaths(string id) =>
        Query("SELECT path FROM binder_docs WHERE binder_id = $b ORDER BY path", r => r.GetString(0), ("$b", id));

    private static Dictionary<string, object?> ListBinders() =>
        Verdict("binders", ("binders", Binders("ORDER BY id").Select(b => new Dictionary<string, object?>
        {
            ["id"] = b.Id, ["name"] = b.Name, ["status"] = b.Status, ["doc_count"] = BinderPaths(b.Id).Count,
            ["note_count"] = Query("SELECT count(*) FROM notes WHERE binder_id = $b", r => r.GetInt32(0), ("$b", b.Id))[0],
            ["has_summary"] = b.Summary is not null,
        }).ToList()));

    private static Dictionary<string, object?> GetBinder()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        var documents = Query("SELECT path, replaced FROM binder_docs WHERE binder_id = $b ORDER BY path",
            r => new Dictionary<string, object?> { ["path"] = r.GetString(0), ["name"] = Path.GetFileName(r.GetString(0)), ["replaced"] = r.GetInt32(1) == 1 },
            ("$b", b.Id));
        var notes = Query("SELECT id, text, todo FROM notes WHERE binder_id = $b ORDER BY id",
            r => new Dictionary<string, object?> { ["note_id"] = r.GetInt64(0), ["text"] = r.GetString(1), ["todo"] = r.GetInt32(2) == 1 },
            ("$b", b.Id));
        return Verdict("binder", ("id", b.Id), ("name", b.Name), ("description", b.Description), ("status", b.Status),
            ("documents", documents), ("notes", notes));
    }

    private static Dictionary<string, object?> ReadBinderSummary()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        return b.Summary is null
            ? Verdict("no_summary", ("id", b.Id), ("name", b.Name))
            : Verdict("summary", ("id", b.Id), ("name", b.Name), ("by", b.SummaryBy), ("summary", b.Summary));
    }

    private static Dictionary<string, object?> CreateBinder()
    {
        var name = Arg("name").Trim();
        if (name.Length == 0) return Verdict("error", ("error", "no_name"), ("message", "a binder needs a name."));
        if (Binders("WHERE name = $n", ("$n", name)) is [var taken]) return Verdict("name_taken", ("id", taken.Id), ("name", name));
        var next = Query("SELECT coalesce(max(CAST(substr(id, 5) AS INTEGER)), 0) + 1 FROM binders", r => r.GetInt64(0))[0];
        var id = $"bnd-{next}";
        var description = Arg("desc-file") is { Length: > 0 } file && File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        Exec("INSERT INTO binders(id, name, description, status) VALUES($i, $n, $d, 'active')", ("$i", id), ("$n", name), ("$d", description));
        var (added, skipped) = PutIn(id, All("path"));
        return Verdict("created", ("id", id), ("name", name), ("added", added), ("skipped", skipped));
    }

    private static Dictionary<string, object?> AddToBinder()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        var (added, skipped) = PutIn(b.Id, All("path"));
        var replaced = AddToBinderReplaces(b.Id);
        return Verdict("added", ("id", b.Id), ("added", added), ("skipped", skipped), ("replaces_recorded", replaced.Count > 0),
            ("replaces_unknown", All("replaces").Except(replaced).ToList()));
    }

    private static (List<string> Added, List<Dictionary<string, object?>> Skipped) PutIn(string binderId, IEnumerable<string> paths)
    {
        var added = new List<string>();
        var skipped = new List<Dictionary<string, object?>>();
        foreach (var path in paths)
        {
            if (FindDoc(path) is null) skipped.Add(new() { ["path"] = path, ["reason"] = "not_indexed" });
            else if (Exec("INSERT OR IGNORE INTO binder_docs(binder_id, path) VALUES($b, $p)", ("$b", binderId), ("$p", path)) == 0)
                skipped.Add(new() { ["path"] = path, ["reason"] = "already_in" });
            else added.Add(path);
        }
        return (added, skipped);
    }

    private static Dictionary<string, object?> AddBinderNote()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        var file = Arg("text-file");
        var text = File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
        if (text.Length == 0) return Verdict("error", ("error", "empty_note"), ("message", "the note has no text."));
        Exec("INSERT INTO notes(binder_id, text, todo) VALUES($b, $t, $d)", ("$b", b.Id), ("$t", text), ("$d", _args.ContainsKey("todo") ? 1 : 0));
        return Verdict("noted", ("id", b.Id), ("note_id", Query("SELECT last_insert_rowid()", r => r.GetInt64(0))[0]), ("todo", _args.ContainsKey("todo")));
    }

    private static Dictionary<string, object?> SetBinderStatus()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        var status = Arg("status").Trim().ToLowerInvariant();
        if (!kStatuses.Contains(status)) return Verdict("bad_status", ("status", Arg("status")), ("statuses", kStatuses));
        Exec("UPDATE binders SET status = $s WHERE id = $i", ("$s", status), ("$i", b.Id));
        return Verdict("status_set", ("id", b.Id), ("status", status), ("previous", b.Status), ("changed", b.Status != status));
    }

    private static Dictionary<string, object?> SaveBinderSummary()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        if (Body() is not { } body) return EmptyBody();
        Exec("UPDATE binders SET summary = $s, summary_by = $by WHERE id = $i", ("$s", body), ("$by", Writer()), ("$i", b.Id));
        return Verdict("saved", ("id", b.Id), ("replaced", b.Summary is not null), ("reflected", All("reflected")),
            ("counts", new Dictionary<string, int> { ["chars"] = body.Length, ["reflected"] = All("reflected").Count }));
    }

    /// <summary>Writes the document into the binder's own folder beside the index and puts it in the binder.</summary>
    private static Dictionary<string, object?> SaveBinderDocument()
    {
        if (FindBinder(out var failure) is not { } b) return failure;
        var name = Arg("name").Trim();
        if (name.Length == 0 || name.Length > 120 || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return Verdict("error", ("error", "bad_name"), ("message", "the file name is empty, too long or has a character a file name cannot have."));
        if (!name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) name += ".md";
        if (Body() is not { } body) return EmptyBody();
        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!, "binders", b.Id);
        var path = Path.Combine(folder, name);
        if (File.Exists(path)) return Verdict("name_taken", ("path", path));
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, body);
        IndexFile(path, body);
        PutIn(b.Id, [path]);
        var replaced = AddToBinderReplaces(b.Id);
        return Verdict("created", ("id", b.Id), ("path", path), ("replaces_recorded", replaced.Count > 0),
            ("replaces_unknown", All("replaces").Except(replaced).ToList()));
    }

    /// <summary>Marks the binder's document named in each --replaces as replaced, when exactly one has that name.</summary>
    private static List<string> AddToBinderReplaces(string binderId)
    {
        var replaced = new List<string>();
        foreach (var name in All("replaces"))
            if (BinderPaths(binderId).Where(p => Path.GetFileName(p) == name).ToList() is [var old])
            {
                Exec("UPDATE binder_docs SET replaced = 1 WHERE binder_id = $b AND path = $p", ("$b", binderId), ("$p", old));
                replaced.Add(name);
            }
        return replaced;
    }

    private static Dictionary<string, object?> SaveSummary(string kind, string key, string[] paths)
    {
        foreach (var (path, side) in paths.Zip(new[] { "a", "b" }))
            if (FindDoc(path) is null) return Verdict("not_found", ("path", path), ("side", side));
        if (Body() is not { } body) return EmptyBody();
        var replaced = Query("SELECT count(*) FROM summaries WHERE kind = $k AND key = $key", r => r.GetInt32(0), ("$k", kind), ("$key", key))[0] > 0;
        Exec("INSERT OR REPLACE INTO summaries(kind, key, body, by) VALUES($k, $key, $b, $by)", ("$k", kind), ("$key", key), ("$b", body), ("$by", Writer()));
        return Verdict("saved", ("kind", kind), ("replaced", replaced), ("chars", body.Length));
    }

    private static string? Body()
    {
        var file = Arg("body-file");
        var body = File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        return body.Trim().Length == 0 ? null : body;
    }

    private static Dictionary<string, object?> EmptyBody() => Verdict("error", ("error", "empty_body"), ("message", "the text to save is empty."));

    private static string Writer() => $"{Arg("by")} via {Arg("via")}";

    // ---- the application's windows -----------------------------------------------------------

    /// <summary>Records the window asked for as the one in front; get_current_context reads it back.</summary>
    private static Dictionary<string, object?> OpenInBigFind()
    {
        var kind = Arg("kind");
        if (kind is not ("preview" or "compare" or "binder" or "summary" or "summary_compare" or "folder"))
            return Verdict("error", ("error", "bad_kind"), ("message", $"unknown window kind '{kind}'."));
        foreach (var path in new[] { Arg("path"), Arg("path-b") }.Where(p => p.Length > 0))
            if (FindDoc(path) is null) return Verdict("not_found", ("path", path));
        if (Arg("binder").Length > 0 && FindBinder(out var failure) is null) return failure;
        Exec("INSERT OR REPLACE INTO context(id, kind, path, path_b, binder) VALUES(1, $k, $p, $q, $b)",
            ("$k", kind), ("$p", Arg("path")), ("$q", Arg("path-b")), ("$b", Arg("binder")));
        return Verdict("opened", ("kind", kind));
    }

    private static Dictionary<string, object?> GetCurrentContext()
    {
        var window = Query("SELECT kind, path, path_b, binder FROM context WHERE id = 1",
            r => new Dictionary<string, object?> { ["kind"] = r.GetString(0), ["path"] = r.GetString(1), ["path_b"] = r.GetString(2), ["binder"] = r.GetString(3) });
        return window is [var front] ? Verdict("context", ("window", true), ("front", front)) : Verdict("context", ("window", false));
    }

    /// <summary>Binders (not done or archived) holding a version of the document or a document of its folder.</summary>
    private static Dictionary<string, object?> SuggestBinders()
    {
        var answers = new List<Dictionary<string, object?>>();
        var skipped = new List<string>();
        foreach (var path in All("path").Take(50))
        {
            if (FindDoc(path) is not { } doc) { skipped.Add(path); continue; }
            var alreadyIn = Query("SELECT binder_id FROM binder_docs WHERE path = $p", r => r.GetString(0), ("$p", path));
            var candidates = Query("""
                SELECT b.id, b.name, max(d.chain = $c) FROM binders b JOIN binder_docs bd ON bd.binder_id = b.id JOIN docs d ON d.path = bd.path
                WHERE b.status NOT IN ('done', 'archived') AND (d.chain = $c OR d.folder = $f) AND d.path <> $p
                GROUP BY b.id ORDER BY 3 DESC, b.id LIMIT 3
                """, r => new Dictionary<string, object?>
                {
                    ["id"] = r.GetString(0), ["name"] = r.GetString(1),
                    ["strength"] = r.GetInt32(2) == 1 ? "strong" : "weak", ["why"] = r.GetInt32(2) == 1 ? "version" : "same_folder",
                }, ("$c", doc.Chain), ("$f", doc.Folder), ("$p", path));
            answers.Add(new() { ["path"] = path, ["candidates"] = candidates.Where(c => !alreadyIn.Contains((string)c["id"]!)).ToList(), ["already_in"] = alreadyIn });
        }
        return Verdict("suggestions", ("documents", answers), ("skipped", skipped));
    }

    // ---- shared helpers ----------------------------------------------------------------------

    private static Dictionary<string, List<string>> ParseFlags(string[] argv)
    {
        var flags = new Dictionary<string, List<string>>();
        for (var i = 0; i < argv.Length; i++)
        {
            if (!argv[i].StartsWith("--", StringComparison.Ordinal)) continue;
            var name = argv[i][2..];
            var value = i + 1 < argv.Length && !argv[i + 1].StartsWith("--", StringComparison.Ordinal) ? argv[++i] : string.Empty;
            if (!flags.TryGetValue(name, out var list)) flags[name] = list = [];
            list.Add(value);
        }
        return flags;
    }

    private static string Arg(string name) => _args.TryGetValue(name, out var values) ? values[0] : string.Empty;

    private static List<string> All(string name) => _args.TryGetValue(name, out var values) ? values.Where(v => v.Length > 0).ToList() : [];

    private static int IntArg(string name, int fallback) => int.TryParse(Arg(name), out var value) ? value : fallback;

    private static Dictionary<string, object?> Verdict(string verdict, params (string Key, object? Value)[] fields)
    {
        var answer = new Dictionary<string, object?> { ["verdict"] = verdict };
        foreach (var (key, value) in fields) answer[key] = value;
        return answer;
    }

    private static Dictionary<string, object?> NotIndexed(string path) =>
        Verdict("not_indexed", ("path", path), ("message", path.Length == 0 ? "no path was given." : "the index holds no document at this path."));

    private static Doc? FindDoc(string path) => path.Length == 0 ? null : Docs("WHERE path = $p", ("$p", path)).FirstOrDefault();

    private static List<Doc> Docs(string where, params (string, object)[] values) =>
        Query($"SELECT path, name, folder, chain, modified, text FROM docs {where}",
            r => new Doc(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5)), values);

    private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object)[] values)
    {
        using var command = Command(sql, values);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    private static int Exec(string sql, params (string, object)[] values)
    {
        using var command = Command(sql, values);
        return command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(string sql, (string Name, object Value)[] values)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
