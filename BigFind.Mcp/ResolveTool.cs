/*
 * Exposes one read-only MCP tool that turns its two optional parameters into flag and value
 * strings and passes them to the injected Worker, together with the tool name, a request text and
 * the cancellation token, in the same way as the tools in DocumentTools.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace BigFind.Mcp;

/// <summary>
/// The one tool this server exists for: choosing between the copies of a document.
/// Everything here only wraps what bfresolve.exe already does - no path of its own.
/// </summary>
[McpServerToolType]
internal sealed class ResolveTool
{
    /// <summary>
    /// Set once by the constructor; it is the only state the tool uses.
    /// </summary>
    private readonly Worker _worker;

    public ResolveTool(Worker worker) => _worker = worker;

    /// <summary>
    /// The code requires neither parameter: with both missing, the call still goes out as --query
    /// with an empty value and no folder.
    /// </summary>
    [McpServerTool(Name = "resolve_authoritative_document", Title = "Which copy is the latest candidate",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        """
        Answers "which of these files is the latest?" for a document the user names in words. Use it
        after search_documents, or instead of it when the user already names the document; with a path in
        hand, list_versions answers the same question for that file, and get_review_bundle then reviews
        what changed between two of the versions. Searches the local BigFind index by file name - file names and
        modified times, plus the save record a hwp file keeps inside itself (`evidence`
        says when it was read); no document text is read - and returns the latest CANDIDATE with the
        evidence behind it, the competing versions in the same chain, and any source/PDF pairs where the
        PDF is older than the file it was made from. When the evidence ties, or when the matched file
        belongs to no version chain, that is returned as a stated fact rather than resolved by guessing.
        Read-only: nothing is written or moved. Only folders the user has shared can be answered about.
        Every call is recorded in a local ledger. When a query alone matches documents in more folders than can be
        examined, the reply says so (folders_skipped, narrowing_advice) - call again with folder set to the
        one that matters, taken from search_documents, instead of rephrasing the query. The reply
        is a JSON object; its verdict field is one of candidate, undecided, no_chain,
        no_match, not_permitted or error.
        """)]
    public Task<string> ResolveAuthoritativeDocumentAsync(
        [Description("The words a person would use for the document, e.g. \"quote\" or a project name. Matched against file names in the index, not against document text. May be omitted when folder is given, which asks about that folder as a whole.")]
        string? query = null,
        [Description("Optional. Judge inside this one folder instead of letting the tool guess which folders to look in - use the folder search_documents reported for the document. With it no folder is capped or skipped; without it the tool ranks folders by match count and examines only the top few.")]
        string? folder = null,
        CancellationToken cancellationToken = default)
    {
        // Nulls become empty strings, so the length checks below need no null tests; a
        // whitespace-only folder counts as given here, unlike in find_stale_derivatives.
        query ??= string.Empty;
        folder ??= string.Empty;

        // --query is always sent, even when it is empty, while --folder is added only when it is
        // non-empty.
        var args = new List<string> { "--query", query };
        if (folder.Length > 0) { args.Add("--folder"); args.Add(folder); }
        // The request text is the query when there is one, otherwise the folder: a null query with
        // folder C:\proj gives the arguments [--query, "", --folder, C:\proj] and the request text
        // C:\proj.
        return _worker.Run("resolve_authoritative_document", args,
            query.Length > 0 ? query : folder, cancellationToken);
    }
}
