/*
 * Runs the built BigFind MCP server as a child process over stdio and drives it through the
 * ModelContextProtocol client. McpHarness.Start writes five small documents with set modification
 * times into a temp folder, builds an index with the resolver's init command, then starts the
 * server on that index with HOME pointed at a private folder. Call sends one tool request and
 * parses its text content as JSON, which the tests read by property, most often the verdict. Each
 * test starts its own harness and disposes it with await using, so no index or binder state passes
 * between tests.
 */
using System.Text.Json;
using Xunit;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace BigOcr.Tests;

/// <summary>Starts the built MCP server (BigFind.Mcp) over stdio against an index of files the test writes.</summary>
public sealed class McpHarness : IAsyncDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder holding BigOcr.slnx.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The name of the folder above the test output folder, such as Debug for bin/Debug/net10.0/,
    /// so the server and resolver are taken from the same build configuration as the tests.
    /// </summary>
    public static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
    public static string Server => Path.Combine(Root, "BigFind.Mcp", "bin", Config, "net10.0", "bigfind-mcp");
    public static string Resolver => Path.Combine(Root, "stubs", "bfresolve", "bin", Config, "net10.0", "bfresolve");

    public string Docs { get; } = Samples.TempDir();
    /// <summary>
    /// The index sits in a sibling folder named after Docs plus .index, outside the indexed
    /// documents.
    /// </summary>
    public string Db => Path.Combine(Docs + ".index", "index.db");
    public string V1 => Path.Combine(Docs, "견적서_v1.txt");
    public string V2 => Path.Combine(Docs, "견적서_v2.txt");
    public string Pdf => Path.Combine(Docs, "보고서.pdf");
    public string Source => Path.Combine(Docs, "보고서.txt");
    public string Note => Path.Combine(Docs, "회의록.md");
    public McpClient Client { get; private set; } = null!;

    private static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "BigOcr.slnx"))) d = d.Parent!;
        return d.FullName;
    }

    public static async Task<McpHarness> Start(string? resolver = null)
    {
        var h = new McpHarness();
        // Times go back three days and step by whole days: V2 is a day newer than V1, and the .txt
        // source is two days newer than the PDF with the same stem, which find_stale_derivatives
        // reports as stale.
        var old = DateTime.UtcNow.AddDays(-3);
        Write(h.V1, "견적서 1차\n합계 금액 1,200,000 원\n납기 2026-09-30", old);
        Write(h.V2, "견적서 2차\n합계 금액 1,500,000 원\n납기 2026-09-30", old.AddDays(1));
        Write(h.Pdf, "보고서 PDF", old);
        Write(h.Source, "보고서 본문 수정됨", old.AddDays(2));
        Write(h.Note, "회의록: 납품은 10월로 합의함", old.AddDays(2));
        Run(Resolver, "init", "--from", h.Docs, "--db", h.Db);
        // HOME is redirected to a folder beside Docs, so whatever the server keeps under HOME
        // stays with this harness's temp data.
        h.Client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "bigfind", Command = Server,
            Arguments = ["--bfresolve", resolver ?? Resolver, "--db", h.Db],
            EnvironmentVariables = new Dictionary<string, string?> { ["HOME"] = h.Docs + ".home" },
        }));
        return h;
    }

    private static void Write(string path, string text, DateTime when)
    {
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, when);
    }

    public static (int Code, string Out) Run(string exe, params string[] args)
    {
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args)
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to its end before waiting for exit, and the exit code is
        // returned with all of it.
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, o);
    }

    public async Task<JsonElement> Call(string tool, Dictionary<string, object?> args)
    {
        var result = await Client.CallToolAsync(tool, args);
        // Tool replies are text blocks holding JSON; they are joined before parsing, so a reply
        // split across blocks still parses.
        var text = string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));
        return JsonDocument.Parse(text).RootElement;
    }

    public async ValueTask DisposeAsync() => await Client.DisposeAsync();
}

public class McpServerTests
{
    /// <summary>
    /// Most tools report their outcome in a string verdict property.
    /// </summary>
    private static string Verdict(JsonElement e) => e.GetProperty("verdict").GetString()!;

    [Fact]
    public async Task ListsEveryToolAndPrompt()
    {
        await using var h = await McpHarness.Start();
        var tools = (await h.Client.ListToolsAsync()).Select(t => t.Name).ToHashSet();
        string[] expected = ["search_documents", "get_document_text", "get_key_facts", "list_versions", "find_stale_derivatives",
            "get_document_conflict", "get_review_bundle", "check_claims", "resolve_authoritative_document", "list_binders",
            "get_binder", "read_binder_summary", "open_in_bigfind", "add_to_binder", "create_binder", "add_binder_note",
            "save_binder_summary", "save_binder_document", "set_binder_status", "get_current_context", "suggest_binders",
            "save_document_summary", "save_compare_summary"];
        // Tools are checked as a subset, so extra tools pass, while the prompts must be exactly
        // these seven, compared in sorted order.
        Assert.Subset(tools, expected.ToHashSet());
        var prompts = (await h.Client.ListPromptsAsync()).Select(p => p.Name).ToHashSet();
        Assert.Equal(["ask_past_decisions", "check_binder", "file_new_documents", "pre_send_check", "review_changes",
            "summarize_binder", "update_binder_summary"], prompts.Order());
    }

    [Fact]
    public async Task DocumentToolsAnswerFromTheIndex()
    {
        await using var h = await McpHarness.Start();
        var found = await h.Call("search_documents", new() { ["query"] = "견적서 합계" });
        // Both quotes match the query words, and V2 must rank first.
        Assert.Equal(2, found.GetProperty("total").GetInt32());
        Assert.Equal(h.V2, found.GetProperty("results")[0].GetProperty("path").GetString());

        // limit counts characters: "견적서 2차" is six, so the page ends just before the newline and
        // next_offset resumes there.
        var page = await h.Call("get_document_text", new() { ["path"] = h.V2, ["offset"] = 0, ["limit"] = 6 });
        Assert.Equal("견적서 2차", page.GetProperty("text").GetString());
        var next = page.GetProperty("next_offset").GetInt32();
        var rest = await h.Call("get_document_text", new() { ["path"] = h.V2, ["offset"] = next });
        Assert.StartsWith("\n합계", rest.GetProperty("text").GetString());

        var facts = await h.Call("get_key_facts", new() { ["path"] = h.V2 });
        var values = facts.GetProperty("facts").EnumerateArray().Select(f => f.GetProperty("value").GetString()).ToList();
        // The key facts come back in order: the amount, then the date.
        Assert.Equal(["1,500,000", "2026-09-30"], values);

        var versions = await h.Call("list_versions", new() { ["path"] = h.V1 });
        Assert.Equal("versions", Verdict(versions));
        // Versions run from the older V1, so V2 is at index 1.
        Assert.Equal(h.V2, versions.GetProperty("versions")[1].GetProperty("path").GetString());

        var stale = await h.Call("find_stale_derivatives", new() { ["folder"] = h.Docs });
        Assert.Equal("stale_found", Verdict(stale));
        // The PDF is paired with its newer text source.
        Assert.Equal(h.Pdf, stale.GetProperty("pairs")[0].GetProperty("pdf").GetString());

        var conflict = await h.Call("get_document_conflict", new() { ["path_a"] = h.V1, ["path_b"] = h.V2 });
        Assert.Equal("changes", Verdict(conflict));
        Assert.Contains("1,500,000", conflict.ToString());

        var bundle = await h.Call("get_review_bundle", new() { ["path_a"] = h.V1, ["path_b"] = h.V2 });
        Assert.Equal("bundle", Verdict(bundle));

        var claims = await h.Call("check_claims", new()
        {
            ["path"] = h.V2,
            ["claims"] = new object[]
            {
                new Dictionary<string, object?> { ["text"] = "합계는 150만 원", ["quote"] = "합계 금액 1,500,000 원", ["value"] = "1,500,000", ["kind"] = "amount" },
                new Dictionary<string, object?> { ["text"] = "할인 있음", ["quote"] = "할인 10%" },
            },
        });
        var checkedClaims = claims.GetProperty("claims");
        // The first claim's quote and value both occur in V2; the second claim's quote is not in
        // V2's text, so it is not_found.
        Assert.Equal("found", checkedClaims[0].GetProperty("quote_verdict").GetString());
        Assert.Equal("match", checkedClaims[0].GetProperty("value_verdict").GetString());
        Assert.Equal("not_found", checkedClaims[1].GetProperty("quote_verdict").GetString());

        var latest = await h.Call("resolve_authoritative_document", new() { ["query"] = "견적서" });
        Assert.Equal("candidate", Verdict(latest));
        Assert.Equal(h.V2, latest.GetProperty("path").GetString());
    }

    [Fact]
    public async Task BinderWritesShowInTheReads()
    {
        await using var h = await McpHarness.Start();
        var made = await h.Call("create_binder", new() { ["name"] = "견적 검토", ["description"] = "2차 견적", ["paths"] = new[] { h.V1 } });
        Assert.Equal("created", Verdict(made));
        var id = made.GetProperty("id").GetString();
        // replaces names the older file by its bare file name, and the reply confirms it was
        // recorded.
        var added = await h.Call("add_to_binder", new() { ["binder"] = id, ["paths"] = new[] { h.V2 }, ["replaces"] = new[] { "견적서_v1.txt" } });
        Assert.True(added.GetProperty("replaces_recorded").GetBoolean());
        Assert.Equal("noted", Verdict(await h.Call("add_binder_note", new() { ["binder"] = id, ["note"] = "단가 확인", ["todo"] = true })));
        Assert.Equal("status_set", Verdict(await h.Call("set_binder_status", new() { ["binder"] = id, ["status"] = "review" })));
        Assert.Equal("saved", Verdict(await h.Call("save_binder_summary", new() { ["binder"] = id, ["summary"] = "# 요약\n2차가 최신" })));
        // This write names the binder by its name rather than its id, and the document is saved as
        // a .md file that get_binder later lists.
        var doc = await h.Call("save_binder_document", new() { ["binder"] = "견적 검토", ["name"] = "계획", ["content"] = "# 계획" });
        Assert.Equal("created", Verdict(doc));
        Assert.True(File.Exists(doc.GetProperty("path").GetString()));

        var list = await h.Call("list_binders", new());
        Assert.Contains("견적 검토", list.ToString());
        // The binder read must show each earlier write: note, status, added document and saved
        // document.
        var binder = (await h.Call("get_binder", new() { ["binder"] = id })).ToString();
        Assert.Contains("단가 확인", binder);
        Assert.Contains("review", binder);
        Assert.Contains("견적서_v2.txt", binder);
        Assert.Contains("계획.md", binder);
        var summary = await h.Call("read_binder_summary", new() { ["binder"] = id });
        Assert.Contains("2차가 최신", summary.GetProperty("summary").GetString());
    }

    [Fact]
    public async Task AppToolsOpenAndSave()
    {
        await using var h = await McpHarness.Start();
        Assert.Equal("opened", Verdict(await h.Call("open_in_bigfind", new() { ["kind"] = "compare", ["path_a"] = h.V1, ["path_b"] = h.V2 })));
        var context = (await h.Call("get_current_context", new())).ToString();
        Assert.Contains("compare", context);
        // The path is encoded as it would appear inside raw JSON, escaping only what JSON requires
        // and keeping Korean characters as they are, because the context is compared as JSON text.
        Assert.Contains(JsonEncodedText.Encode(h.V2, System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString(), context);
        var saved = await h.Call("save_document_summary", new() { ["path"] = h.V2, ["text"] = "# 견적서 요약" });
        // The first save creates the document summary; saving again for the same path replaces it.
        Assert.False(saved.GetProperty("replaced").GetBoolean());
        saved = await h.Call("save_document_summary", new() { ["path"] = h.V2, ["text"] = "# 다시" });
        Assert.True(saved.GetProperty("replaced").GetBoolean());
        Assert.Equal("saved", Verdict(await h.Call("save_compare_summary", new() { ["path_a"] = h.V1, ["path_b"] = h.V2, ["text"] = "# 비교" })));
        await h.Call("create_binder", new() { ["name"] = "견적", ["paths"] = new[] { h.V1 } });
        // A binder holding V1 is expected to be suggested for V2.
        var suggested = await h.Call("suggest_binders", new() { ["paths"] = new[] { h.V2 } });
        Assert.Equal("suggestions", Verdict(suggested));
        Assert.Contains("견적", suggested.GetProperty("documents").ToString());
    }

    [Fact]
    public async Task EachPromptCarriesItsArguments()
    {
        await using var h = await McpHarness.Start();
        var asked = new (string Name, Dictionary<string, object?> Args, string Expect)[]
        {
            ("review_changes", new() { ["path_a"] = h.V1, ["path_b"] = h.V2 }, h.V2),
            ("pre_send_check", new() { ["path"] = h.Pdf }, h.Pdf),
            ("ask_past_decisions", new() { ["question"] = "납품 언제?" }, "납품 언제?"),
            ("summarize_binder", new() { ["binder"] = "견적 검토" }, "견적 검토"),
            ("update_binder_summary", new() { ["binder"] = "계약 바인더" }, "계약 바인더"),
            ("check_binder", new() { ["binder"] = "bnd-7" }, "bnd-7"),
            ("file_new_documents", new() { ["since"] = "2026-12-01" }, "2026-12-01"),
        };
        // Each prompt's message text must contain the argument passed in, which is all this loop
        // checks.
        foreach (var (name, args, expect) in asked)
        {
            var prompt = await h.Client.GetPromptAsync(name, args);
            var text = string.Concat(prompt.Messages.Select(m => (m.Content as TextContentBlock)?.Text));
            Assert.Contains(expect, text);
        }
    }

    [Fact]
    public async Task Refusals()
    {
        await using (var h = await McpHarness.Start())
        {
            // An empty query gives no_query_terms, and an empty binder name must not create a
            // binder.
            Assert.Equal("no_query_terms", Verdict(await h.Call("search_documents", new() { ["query"] = "" })));
            var noName = await h.Call("create_binder", new() { ["name"] = "" });
            Assert.NotEqual("created", Verdict(noName));
        }
        // With a resolver path that does not exist the server still answers, and tool replies
        // carry resolver_missing.
        await using (var missing = await McpHarness.Start(resolver: "/nonexistent/bfresolve"))
        {
            var answer = await missing.Call("list_binders", new());
            Assert.Contains("resolver_missing", answer.ToString());
        }
        var db = Path.Combine(Samples.TempDir(), "i.db");
        // --selfcheck exits 0 with a working resolver and 1 with a missing one, each time on a
        // fresh database path.
        Assert.Equal(0, McpHarness.Run(McpHarness.Server, "--selfcheck", "--bfresolve", McpHarness.Resolver, "--db", db).Code);
        Assert.Equal(1, McpHarness.Run(McpHarness.Server, "--selfcheck", "--bfresolve", "/nonexistent/bfresolve", "--db", db).Code);
    }
}
