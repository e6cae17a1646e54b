/*
 * Exposes actions in the running BigFind app as MCP tools. Each public method turns its arguments
 * into a flat list of flag and value strings. It hands that list to the shared worker with the
 * tool's name and a short subject string, and returns the worker's string answer as it comes.
 * Scalar arguments that arrive null are replaced by empty strings before they go into the list.
 * Long text (a binder description, a note, a summary or a new document) is written to a uniquely
 * named UTF-8 temp file whose path is passed as a flag, and that file is deleted once the worker's
 * answer is back or the call fails. The summary-saving tools also send a writer identity, which
 * WriterInfo.Resolve derives from the client's reported name and the configured Via.
 */
using System.ComponentModel;
using System.Text;
using ModelContextProtocol.Server;

namespace BigFind.Mcp;

/// <summary>
/// What BigFind is doing, shown in BigFind: opening one of its own windows,
/// recording into the user's binders, and reading what the front window
/// shows. Each call is handed to the worker, which asks the running BigFind.
/// </summary>
[McpServerToolType]
internal sealed class AppTools
{
    /// <summary>
    /// Every public tool goes through this worker. Each one ends by passing it a tool name, the
    /// flag list and a subject string, and returns what it gives back.
    /// </summary>
    private readonly Worker _worker;
    /// <summary>
    /// Only its Via value is read, by the three summary-saving tools, which pass it to
    /// WriterInfo.Resolve together with the client's reported name.
    /// </summary>
    private readonly ServerSettings _settings;

    /// <summary>
    /// The instance holds only these two objects, so separate tool calls share nothing else through
    /// it.
    /// </summary>
    public AppTools(Worker worker, ServerSettings settings)
    {
        _worker = worker;
        _settings = settings;
    }

    /// <summary>
    /// The end of the sentence both inside-path tools describe: a file in a
    /// mail message or in an archive is addressed by its path inside that
    /// mail or archive, so an assistant that saw it there can hand the path
    /// back.
    /// </summary>
    internal const string InsidePathSentence = " A mail attachment or a file inside an archive is addressed by its path, e.g. C:\\in\\quote.eml\\estimate.pdf.";

    /// <summary>
    /// Builds the flags for one window request. The kind value is not checked here: it is sent as
    /// given, and it also decides whether --path is sent and what the subject becomes.
    /// </summary>
    [McpServerTool(
        Name = "open_in_bigfind",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Show documents in BigFind's own window")]
    [Description("Opens one of BigFind's OWN windows on the user's screen, so the user can see documents for themselves: kind \"compare\" opens BigFind's compare window with two documents side by side (path_a the earlier version, path_b the later one); kind \"preview\" opens one document (path_a) in BigFind's preview window; kind \"summary_compare\" opens the compare window on a binder's summary beside its earlier saved copy (give binder, no path) - when the user asks what the summary said before. Use it when the user asks to see something - after get_review_bundle or get_document_conflict has found what changed, to show the changes in BigFind's compare view, or after search_documents, to show a document. Take the paths from those tools. Nothing about the window or the documents' content comes back through this call; read documents with the other tools. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs open BigFind windows', off until the user ticks it). No document is opened in any other program, and nothing is written, changed, moved or sent. Both files must be inside folders the user has shared; if either is not, the call is refused. Verdict is opened (BigFind accepted the request and is opening the window), disabled (the user has not allowed it - tell the user where to switch it on, do not call again), app_not_running (BigFind is not running - ask the user to start it, then call again), not_found (a file is not on disk, or the mail or archive its path points into does not hold it; `side` names which one in a compare), no_summary (summary_compare only: the binder has no summary, or - with no_earlier_save - BigFind keeps no earlier saved copy of it), not_permitted or error. An error app_timeout means BigFind did not confirm in time and may already have opened the window - ask the user to check BigFind before calling again. An error document_unreadable means a document inside a mail or an archive could not be read (`message` says why - not reachable just now, or stored in a way BigFind cannot read); it is not missing. document_not_local means the mail or archive is a cloud file kept online only.")]
    public Task<string> OpenInBigFindAsync(
        [Description("Which window to open: \"compare\" (two documents, path_a and path_b), \"preview\" (one document, path_a) or \"summary_compare\" (a binder's summary and its earlier saved copy - binder, no path).")] string kind,
        [Description($"Full path of the document - for compare, the earlier version (it is shown on the left, as the one the changes are made against). As search_documents or resolve_authoritative_document returned it. Leave it out for summary_compare.{InsidePathSentence}")] string? path_a = null,
        [Description($"For compare only: full path of the later version. Leave it out for preview.{InsidePathSentence}")] string? path_b = null,
        [Description("For summary_compare only: the binder, its id as list_binders gave it (bnd-...) or its name.")] string? binder = null,
        CancellationToken cancellationToken = default)
    {
        // The four null checks make the length tests and the subject below work on strings, and
        // they give --kind a value even when no kind was passed.
        kind ??= string.Empty;
        path_a ??= string.Empty;
        path_b ??= string.Empty;
        binder ??= string.Empty;
        var args = new List<string> { "--kind", kind };
        // --path is left out only for summary_compare with no path; every other kind sends it,
        // empty or not. Example: kind "preview" with no path_a gives --kind preview --path "",
        // while kind "summary_compare" with binder "bnd-1" gives --kind summary_compare --binder
        // bnd-1.
        if (kind != "summary_compare" || path_a.Length > 0)
        {
            args.Add("--path");
            args.Add(path_a);
        }
        // path_b and binder are each sent whenever they are non-empty, whatever the kind, so a
        // binder given on a compare call is still passed on.
        if (path_b.Length > 0) { args.Add("--path-b"); args.Add(path_b); }
        if (binder.Length > 0) { args.Add("--binder"); args.Add(binder); }
        // The subject is the binder for summary_compare without a path, both paths joined by " | "
        // when path_b is given, and otherwise path_a alone. Example: path_a "C:\a.docx" and path_b
        // "C:\b.docx" give "C:\a.docx | C:\b.docx".
        var subject = kind == "summary_compare" && path_a.Length == 0 ? binder
            : path_b.Length > 0 ? $"{path_a} | {path_b}"
            : path_a;
        // The tool name passed to the worker is the same as the MCP tool name in the attribute.
        return _worker.Run("open_in_bigfind", args, subject, cancellationToken);
    }

    /// <summary>
    /// Sends the binder, then one --path per document, then one --replaces per non-blank replaced
    /// name. None of the checks described to the client is made in this method: not the 50-path
    /// limit, not shared folders, not duplicates, and not the one-path rule for replaces.
    /// </summary>
    [McpServerTool(
        Name = "add_to_binder",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        Title = "Put documents into a BigFind binder")]
    [Description("Puts documents into one of the user's binders in BigFind - a binder is the set of documents the user gathered for one piece of work (list_binders lists them). Use it when the user asks to keep documents with a piece of work (\"put these in the contract binder\"). Give the binder's id from list_binders (bnd-...) or its name, and the documents' full paths as search_documents or get_binder gave them - at most 50 in one call. Each document is checked first: one outside the folders the user has shared, one not on disk, or one the binder already holds is not put in and comes back in `skipped` with its reason (outside_shared, missing, already_in, ...); asking again for the same documents changes nothing. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). BigFind marks what is put in as added by an external program, so the user can see who added it; the user removes a document from the binder the normal way if it is not wanted - tell the user what was added. Document files are never opened, moved or changed; only the binder's list of documents changes. When the one document you put in (one path only) replaces a document already in the binder under a different file name - a reworked draft, a reply that supersedes an earlier one - give that document's file name in `replaces`: BigFind then shows the old one, dimmed, as an earlier version noted by an external program, so the user can skip it when coming back to the work. Name only documents the new one really replaces; the user can clear a wrong mark. `replaces_recorded` says whether it was recorded - false when this BigFind is too old to record it (ask the user to update BigFind) or when no name matched; `replaces_unknown` lists names no document of the binder has, `replaces_ambiguous` names two documents share (neither is marked). The document is put in either way. Verdict is added (`added` lists what was put in, `skipped` what was not and why - an empty `added` is an answer too), disabled (the user has not allowed it - tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found (no binder that can be answered about has that id or name - list_binders gives them), ambiguous (call again with one of the candidates' ids), not_permitted (asked by id, the binder holds no document inside a shared folder) or error. An error app_timeout means BigFind did not confirm in time and may already have recorded it - read the binder with get_binder before calling again.")]
    public Task<string> AddToBinderAsync(
        [Description("The binder: its id as list_binders gave it (bnd-...), or its name.")] string binder,
        [Description($"Full paths of the documents to put into the binder, at most 50.{InsidePathSentence}")] string[] paths,
        [Description("File names of documents already in this binder that the document put in replaces (optional - only when one path is given; file names as get_binder lists them).")] string[]? replaces = null,
        CancellationToken cancellationToken = default)
    {
        // A null binder becomes an empty string, so --binder always has a value. The same string
        // is used as the subject.
        binder ??= string.Empty;
        var args = new List<string> { "--binder", binder };
        // Paths keep the order they were given in. A null paths array adds no --path flag, and the
        // call still goes to the worker.
        AddPaths(args, paths);
        AddReplaces(args, replaces);
        return _worker.Run("add_to_binder", args, binder, cancellationToken);
    }

    /// <summary>
    /// The binder name goes on the command line, and only a non-empty description is turned into a
    /// file. The temp file is written just before the worker runs and removed in the finally block
    /// whatever the outcome.
    /// </summary>
    [McpServerTool(
        Name = "create_binder",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Start a new BigFind binder")]
    [Description("Creates a new binder in BigFind for one piece of work - with a name, an optional description, and optionally the documents to put in it (full paths, at most 50, each checked the way add_to_binder checks it). Use it when the user asks to start a binder for a piece of work; when one of the user's binders already fits, use add_to_binder instead. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). BigFind marks the documents put in as added by an external program, so the user can see who added them; the user removes what is not wanted the normal way - tell the user what was made. Document files are never opened, moved or changed. The answer gives the new binder's id, which add_to_binder and add_binder_note take. A name is at most 64 characters and a description at most 4,000. Verdict is created, name_taken (a binder of that name already exists - its id comes back when it can be answered about; put the documents there, or choose another name), disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again) or error. An error app_timeout means BigFind did not confirm in time and may already have made the binder - check with list_binders before calling again.")]
    public async Task<string> CreateBinderAsync(
        [Description("The new binder's name, at most 64 characters.")] string name,
        [Description($"What the piece of work is, in a sentence or two (optional).")] string? description = null,
        [Description($"Full paths of documents to put in it, at most 50 (optional).{InsidePathSentence}")] string[]? paths = null,
        CancellationToken cancellationToken = default)
    {
        name ??= string.Empty;
        var args = new List<string> { "--name", name };
        // descFile stays null when the description is null or empty. In that case no --desc-file
        // flag is sent, and nothing is written or deleted.
        string? descFile = null;
        // the description may run to several paragraphs - it travels in a
        // file, not on the command line
        if (!string.IsNullOrEmpty(description))
        {
            // A Guid in "N" format (32 hex digits, no hyphens) makes the file name unique to this
            // call, so concurrent calls never write into the same description file.
            descFile = Path.Combine(Path.GetTempPath(), $"bfmcp-desc-{Guid.NewGuid():N}.txt");
            // The flag is added before the file exists. The write happens inside the try, so the
            // finally below removes the file even if the write or the worker throws.
            args.Add("--desc-file");
            args.Add(descFile);
        }
        AddPaths(args, paths);
        try
        {
            if (descFile is not null)
            {
                // An IO or access error while writing is caught and dropped, and the worker is
                // still run with the --desc-file path. Cancellation is not caught: it ends the
                // call, and the finally still deletes the file.
                try
                {
                    // Written as UTF-8 without a byte-order mark.
                    await File.WriteAllTextAsync(descFile, description, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // The worker is awaited inside the try, so the description file is deleted only after
            // the worker's answer has come back.
            return await _worker.Run("create_binder", args, name, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (descFile is not null)
            {
                // File.Delete does not throw for a file that is absent. IO and access errors are
                // swallowed here, so a failed cleanup cannot turn the worker's answer into an
                // exception.
                try { File.Delete(descFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    [McpServerTool(
        Name = "add_binder_note",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Leave a note on a BigFind binder")]
    [Description("Leaves a note on one of the user's binders in BigFind - for example a decision, or a summary the user asked to keep with that piece of work. Give the binder's id from list_binders (bnd-...) or its name, and the note's text (at most 4,000 characters; line breaks are kept). Write only what the user asked to be kept, in words the user would recognise. BigFind marks the note as left by an external program, so the user can see who wrote it, and the user deletes it the normal way if it is not wanted; get_binder shows it with `via`. When the note is work that still has to be done, set todo: BigFind records it as a to-do note, which appears in the binder's remaining work and which the user checks off when it is done (get_binder shows `todo`: open or done). It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). No document file is touched. Verdict is noted (`note_id` names the new note; it is left out when the note cannot be read back), disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found, ambiguous, not_permitted (asked by id, the binder holds no document inside a shared folder) or error. An error app_timeout means BigFind did not confirm in time and may already have left the note - read the binder with get_binder before calling again.")]
    public async Task<string> AddBinderNoteAsync(
        [Description("The binder: its id as list_binders gave it (bnd-...), or its name.")] string binder,
        [Description("The note to leave, at most 4,000 characters.")] string note,
        [Description("True when the note is a piece of work that remains to be done - one task per note. BigFind records it as a to-do. Leave it out for a decision or any other note.")] bool todo = false,
        CancellationToken cancellationToken = default)
    {
        // With both nulls turned into empty strings, an empty note still gives a zero-length file
        // and a --text-file flag, and the binder string doubles as the subject.
        binder ??= string.Empty;
        note ??= string.Empty;
        // the note travels in a file, not on the command line
        var file = Path.Combine(Path.GetTempPath(), $"bfmcp-note-{Guid.NewGuid():N}.txt");
        try
        {
            // An IO or access error while writing is dropped, and the worker still receives the
            // --text-file path. Cancellation ends the call, and the file is still deleted below.
            try
            {
                // Written as UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(file, note, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            string[] args = todo
                ? ["--binder", binder, "--text-file", file, "--todo"]
                : ["--binder", binder, "--text-file", file];
            // The worker is awaited inside the try, so the note file is deleted only after the
            // worker's answer has come back.
            return await _worker.Run("add_binder_note", args, binder, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Delete errors of these two kinds are swallowed so that they cannot replace the
            // answer.
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The binder and the writer identity go as flags, and each non-blank reflected file name gets
    /// its own --reflected flag. The Markdown body goes through the body-file helper, which adds
    /// --body-file last.
    /// </summary>
    [McpServerTool(
        Name = "save_binder_summary",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Save the summary of a BigFind binder")]
    [Description("Saves the summary of one of the user's binders in BigFind - the one Markdown file each binder can carry that sums up its piece of work (a one-line summary, remaining work, review notes, open issues, schedule, source documents). Read first: read_binder_summary for the summary as it is (and which documents changed since it was written), get_binder and get_document_text for the documents. Then send the whole new text as Markdown - the body only, starting with its title: BigFind writes the header above it itself (when it was updated, who wrote it, and the documents it reflects with their fingerprints). Name in reflected_documents the documents (file names, as get_binder lists them) this text takes account of; leave it out when it covers every document - the ones not named go on being counted as changed since. Write in the language of the binder's documents. BigFind first keeps the summary as it was in its change history, so nothing is lost; if the user edited the summary since (read_binder_summary says person_edited_since), keep the user's changes. BigFind shows the summary as written by an assistant. At most 400,000 bytes of UTF-8. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). Document files are never opened, moved or changed. Verdict is saved (`path`, and `counts.changed_remaining` - the documents still counted as changed since), disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found, ambiguous, not_permitted or error. An error app_timeout means BigFind did not confirm in time and may already have saved it - read it with read_binder_summary before calling again.")]
    public Task<string> SaveBinderSummaryAsync(
        McpServer server,
        [Description("The binder: its id as list_binders gave it (bnd-...), or its name.")] string binder,
        [Description("The summary's whole text as Markdown - the body only, starting with its title; BigFind writes the header itself.")] string summary,
        [Description("File names of the binder's documents this summary takes account of (optional - leave it out when it covers every document).")] string[]? reflected_documents = null,
        CancellationToken cancellationToken = default)
    {
        // A null binder becomes an empty string, so --binder always has a value. The same string
        // is the subject.
        binder ??= string.Empty;
        // server, its ClientInfo or the Name may be missing, and then null is passed on.
        // WriterInfo.Resolve combines it with the configured Via to give the --by and --via
        // values.
        var (by, via) = WriterInfo.Resolve(server?.ClientInfo?.Name, _settings.Via);
        // The flag order here is binder, by, via, then the reflected names, then the --body-file
        // added by the helper.
        var args = new List<string> { "--binder", binder, "--by", by, "--via", via };
        // A null reflected_documents sends no --reflected flag at all, and an array holding only
        // blank names ends the same way.
        if (reflected_documents is not null)
        {
            foreach (var name in reflected_documents)
            {
                // Null, empty and whitespace-only names are skipped, not sent as empty values.
                // Example: ["a.pdf", " ", "b.docx"] gives --reflected a.pdf --reflected b.docx.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                args.Add("--reflected");
                args.Add(name);
            }
        }
        // A null summary is written as an empty body file, and the binder string serves as the
        // subject.
        return RunWithBodyFileAsync("save_binder_summary", args, summary ?? string.Empty, binder, cancellationToken);
    }

    /// <summary>
    /// Binder, file name and replaced names go as flags, and the Markdown content goes through the
    /// body-file helper. The file-name rules described to the client (.md suffix, length, forbidden
    /// characters) are not applied in this method.
    /// </summary>
    [McpServerTool(
        Name = "save_binder_document",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Write a new document into a BigFind binder")]
    [Description("Writes a new Markdown document into the folder BigFind keeps for one of the user's binders (beside its summary) and puts it into the binder - for example a plan, minutes or a draft the user asked to keep with that piece of work. Give the binder's id from list_binders (bnd-...) or its name, the document's file name (.md is added when missing; at most 120 characters; none of \\ / : * ? \" < > |) and its whole text (at most 400,000 bytes of UTF-8). The file goes into that folder and nowhere else, and an existing file is never replaced: a name already used there comes back name_taken - choose another. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). BigFind marks the document as added by an external program, so the user can see who added it; the user removes it the normal way if it is not wanted - tell the user what was made. No other file is opened, moved or changed. When the new document replaces a document already in the binder under a different file name - a reworked draft, a reply that supersedes an earlier one - give that document's file name in `replaces`: BigFind then shows the old one, dimmed, as an earlier version noted by an external program, so the user can skip it when coming back to the work. Name only documents the new one really replaces; the user can clear a wrong mark. `replaces_recorded` says whether it was recorded - false when this BigFind is too old to record it (ask the user to update BigFind) or when no name matched; `replaces_unknown` lists names no document of the binder has, `replaces_ambiguous` names two documents share (neither is marked). The document is put in either way. Verdict is created (`path`), name_taken, disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found, ambiguous, not_permitted or error. An error app_timeout means BigFind did not confirm in time and may already have written it - check with get_binder before calling again.")]
    public Task<string> SaveBinderDocumentAsync(
        [Description("The binder: its id as list_binders gave it (bnd-...), or its name.")] string binder,
        [Description("The new document's file name; .md is added when missing.")] string name,
        [Description("The document's whole text, as Markdown.")] string content,
        [Description("File names of documents already in this binder that the new document replaces (optional; file names as get_binder lists them).")] string[]? replaces = null,
        CancellationToken cancellationToken = default)
    {
        // Nulls in binder and name become empty strings, so --binder and --name are always
        // followed by a value.
        binder ??= string.Empty;
        var args = new List<string> { "--binder", binder, "--name", name ?? string.Empty };
        // Replaced names follow --name. Blank ones are dropped by AddReplaces, and the helper then
        // appends --body-file after them.
        AddReplaces(args, replaces);
        // A null content is written as an empty body file.
        return RunWithBodyFileAsync("save_binder_document", args, content ?? string.Empty, binder, cancellationToken);
    }

    /// <summary>
    /// Sends two flags. The status text is not compared with any known statuses in this method.
    /// </summary>
    [McpServerTool(
        Name = "set_binder_status",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        Title = "Change the status of a BigFind binder")]
    [Description("Changes the status of one of the user's binders in BigFind: active, review, done or archived, or one of the user's own statuses by its name (list_binders shows each binder's status and status_label). Use it when the user says a piece of work is finished, under review, or back in progress. A done or archived binder is left out when BigFind suggests binders for new documents. Setting the status a binder already has changes nothing. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). No document file is touched. Verdict is status_set (`previous`, `changed`), bad_status (BigFind does not know that status - `statuses` lists the ones it knows), disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found, ambiguous, not_permitted or error.")]
    public Task<string> SetBinderStatusAsync(
        [Description("The binder: its id as list_binders gave it (bnd-...), or its name.")] string binder,
        [Description("The new status: active, review, done, archived, or the name of one of the user's own statuses.")] string status,
        CancellationToken cancellationToken = default)
    {
        // A null binder becomes an empty string so --binder always has a value, and that string is
        // used as the subject.
        binder ??= string.Empty;
        // A null status is sent as an empty string.
        var args = new List<string> { "--binder", binder, "--status", status ?? string.Empty };
        return _worker.Run("set_binder_status", args, binder, cancellationToken);
    }

    /// <summary>
    /// Takes no input, so the worker gets an empty flag list and the fixed subject "(current
    /// view)".
    /// </summary>
    [McpServerTool(
        Name = "get_current_context",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        Title = "What the user is looking at in BigFind")]
    [Description("Asks the running BigFind what its front window shows right now: the binder in view (its id, name, status, and whether it has a summary), the folder or document shown, and the documents selected there. When BigFind's compare window is in front, `surface` is compare and `compare` holds the two documents being compared - path_a the earlier, path_b the later - with that window's ignore_whitespace; pass all three unchanged to get_review_bundle, and save a summary of the pair with save_compare_summary. Use it first when the user says \"this binder\", \"these documents\", \"the two documents I'm comparing\" or \"what I have open\" without naming them, then call the other tools with the id and paths it gives. Only what lies inside the folders the user has shared (and binders this connection may answer about) is named; the rest is only counted (`binder_hidden`, `folder_hidden`, `selected_hidden`, and `compare_hidden` when either compared document lies outside - then neither is named). Nothing is changed and no document is opened. It needs BigFind to be running. Verdict is context (`window` false means BigFind has no window open), app_not_running (ask the user to start BigFind, or to name the binder or documents), disabled, denied (`folder_not_shared` - what the window shows lies outside the shared folders) or error.")]
    public Task<string> GetCurrentContextAsync(CancellationToken cancellationToken = default)
        => _worker.Run("get_current_context", new List<string>(), "(current view)", cancellationToken);

    /// <summary>
    /// Only --path flags are sent, with no binder, and the subject is fixed text instead of a path.
    /// </summary>
    [McpServerTool(
        Name = "suggest_binders",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        Title = "Suggest BigFind binders for documents")]
    [Description("Asks the running BigFind which of the user's binders each document belongs with - the same search as BigFind's own 'Suggested binders' window: a binder that holds the mail or archive the document is inside (`reasons` says container), a newer version of a document a binder holds, a document named like one the binder holds but of another kind (a plan and its mockup), the same number or identifier among the key facts, the same folder (not a folder many binders share), documents received together, the same words in the name, a Korean name part of four or more characters shared with a binder document's name, and the user's own folder rules; only when none of those matched, body text resembling a binder document's (read from BigFind's index, never from the file - `reasons` says body_similar). Give the documents' full paths (at most 50), as search_documents or get_current_context gave them. For each document, `candidates` lists up to three binders, best first, each with `strength` (certain, strong or weak) and `why`; `already_in` names the binders that hold it already. Done and archived binders are not looked at. Nothing is changed - offer the candidates to the user, then put a document in with add_to_binder. A document outside the folders the user has shared is not looked at (`skipped`). It needs BigFind to be running. Verdict is suggestions, app_not_running (ask the user to start BigFind, then call again), disabled, not_permitted or error. An error answer_timeout means BigFind was still looking - call again in a moment.")]
    public Task<string> SuggestBindersAsync(
        [Description($"Full paths of the documents to find a binder for, at most 50.{InsidePathSentence}")] string[] paths,
        CancellationToken cancellationToken = default)
    {
        // The list starts empty because this tool has no leading flag. A null or empty paths array
        // leaves it empty when it reaches the worker.
        var args = new List<string>();
        AddPaths(args, paths);
        // The paths are not put into the subject, whatever their number.
        return _worker.Run("suggest_binders", args, "(binders for documents)", cancellationToken);
    }

    /// <summary>
    /// Sends the path and the writer identity as flags, sends the Markdown text through the
    /// body-file helper, and uses the document path as the subject.
    /// </summary>
    [McpServerTool(
        Name = "save_document_summary",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Save the summary of one document in BigFind")]
    [Description("Saves a summary of one of the user's documents in BigFind, so the user finds it beside that document in BigFind. The summary is not written next to the document: BigFind keeps it in a place of its own, and it keeps one summary per document - saving again for the same document replaces the summary it kept before. Work in this order: get_document_text to read the document, get_key_facts for the identifying values written inside it (amounts, dates, numbers - and the only way into a scanned document), check_claims on the sentences you wrote, then save the whole summary as Markdown - the body only, starting with its title: BigFind writes the header above it itself (when, who wrote it, and which version of the document it describes). Write in the language of the document. Where a part could not be read (a page with no text, a table that did not come through), say so in the summary instead of leaving it out as if there were nothing there. At most 400,000 bytes of UTF-8. The document must be inside a folder the user has shared, and on this computer. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). BigFind reads the document only to note which version the summary describes; the document file is never changed, moved or sent. Verdict is saved (`replaced` says whether an earlier summary of this document was replaced), disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found (the file is not on disk, or the mail or archive its path points into does not hold it), not_permitted or error. An error app_timeout means BigFind did not confirm in time and may already have saved it - saving the same text again only replaces it. An error document_unreadable means a document inside a mail or an archive could not be read (`message` says why); it is not missing.")]
    public Task<string> SaveDocumentSummaryAsync(
        McpServer server,
        [Description($"Full path of the document, as search_documents or get_current_context gave it.{InsidePathSentence}")] string path,
        [Description("The summary's whole text as Markdown - the body only, starting with its title; BigFind writes the header itself.")] string text,
        CancellationToken cancellationToken = default)
    {
        // A null path becomes an empty string, so --path always has a value.
        path ??= string.Empty;
        // The writer identity is found the same way as for binder summaries: from the client's
        // reported name, which may be null, and the configured Via.
        var (by, via) = WriterInfo.Resolve(server?.ClientInfo?.Name, _settings.Via);
        var args = new List<string> { "--path", path, "--by", by, "--via", via };
        // A null text is written as an empty body file.
        return RunWithBodyFileAsync("save_document_summary", args, text ?? string.Empty, path, cancellationToken);
    }

    /// <summary>
    /// path_a always goes after --path and path_b after --path-b, so swapping the two arguments
    /// names a different pair.
    /// </summary>
    [McpServerTool(
        Name = "save_compare_summary",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        Title = "Save the summary of a comparison of two documents in BigFind")]
    [Description("Saves a summary of what changed between two versions of a document in BigFind, so the user finds it when they compare the two in BigFind. path_a is the earlier version and path_b the later one - the order matters: the same two the other way round are another comparison. The summary is not written next to the documents: BigFind keeps it in a place of its own, one summary per pair - saving again for the same two replaces the summary it kept before. Work in this order: get_review_bundle for the changes, the key facts and the version chains, check_claims on the sentences you wrote, then save the whole summary as Markdown - the body only, starting with its title: BigFind writes the header above it itself (when, who wrote it, and which versions of the two documents it describes). Point to each change by quoting a few words of the changed text as the comparison gave them, so the user can find it in BigFind's compare window. Write in the language of the documents. Where a part could not be compared (no text, not comparable), say so instead of leaving it out as unchanged. At most 400,000 bytes of UTF-8. Both documents must be inside folders the user has shared, and on this computer. It needs BigFind to be running, and it works only when the user has allowed it in BigFind > Preferences > External access ('Let external programs record into BigFind binders', off until the user ticks it). BigFind reads the two documents only to note which versions the summary describes; the files are never changed, moved or sent. Verdict is saved (`replaced` says whether an earlier summary of this pair was replaced), disabled (tell the user where to switch it on, do not call again), app_not_running (ask the user to start BigFind, then call again), not_found (`side` names which file is not on disk, or not in the mail or archive its path points into), not_permitted or error. An error app_timeout means BigFind did not confirm in time and may already have saved it - saving the same text again only replaces it. An error document_unreadable means a document inside a mail or an archive could not be read (`message` says why, `side` which one); it is not missing.")]
    public Task<string> SaveCompareSummaryAsync(
        McpServer server,
        [Description($"Full path of the earlier version, as search_documents, list_versions or get_review_bundle gave it.{InsidePathSentence}")] string path_a,
        [Description($"Full path of the later version.{InsidePathSentence}")] string path_b,
        [Description("The summary's whole text as Markdown - the body only, starting with its title; BigFind writes the header itself.")] string text,
        CancellationToken cancellationToken = default)
    {
        // Both paths are turned from null into empty strings before they go into the flags and the
        // subject.
        path_a ??= string.Empty;
        path_b ??= string.Empty;
        var (by, via) = WriterInfo.Resolve(server?.ClientInfo?.Name, _settings.Via);
        // Unlike open_in_bigfind, this sends --path-b even when path_b is empty.
        var args = new List<string> { "--path", path_a, "--path-b", path_b, "--by", by, "--via", via };
        // The subject joins the two paths with " | ", the same form open_in_bigfind uses for a
        // compare. Example: "C:\v1.docx | C:\v2.docx".
        return RunWithBodyFileAsync("save_compare_summary", args, text ?? string.Empty, $"{path_a} | {path_b}", cancellationToken);
    }

    /// <summary>Writes the longer body into a file the worker reads, then runs.</summary>
    private async Task<string> RunWithBodyFileAsync(string tool, List<string> args, string body, string subject, CancellationToken cancellationToken)
    {
        // Each call gets its own .md file in the temp folder, named with a Guid in "N" format, so
        // concurrent saves never share a body file.
        var file = Path.Combine(Path.GetTempPath(), $"bfmcp-body-{Guid.NewGuid():N}.md");
        // This appends to the caller's list, so the list passed in is changed, and --body-file
        // always comes after all of the caller's flags.
        args.Add("--body-file");
        args.Add(file);
        try
        {
            try
            {
                // Written as UTF-8 without a byte-order mark. An IO or access error is caught and
                // dropped, and the worker still gets the path. Cancellation is not caught: it ends
                // the call, and the finally still deletes the file.
                await File.WriteAllTextAsync(file, body, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // Awaited inside the try, so the delete in the finally waits until the worker's answer
            // has come back.
            return await _worker.Run(tool, args, subject, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Deleting an absent file does not throw. IO and access errors are swallowed, so
            // cleanup cannot replace the worker's answer with an exception.
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Puts each full path after its own --path flag.</summary>
    private static void AddPaths(List<string> args, string[]? paths)
    {
        // A null array adds nothing, and the caller's other flags are left as they are.
        if (paths is null)
        {
            return;
        }
        foreach (var path in paths)
        {
            // Each path gets its own --path flag, in the given order. A null entry is sent as an
            // empty string, so each --path is still followed by a value. Example: ["C:\a.pdf",
            // null] gives --path C:\a.pdf --path "".
            args.Add("--path");
            args.Add(path ?? string.Empty);
        }
    }

    /// <summary>Records the names this document replaces, when any were given.</summary>
    private static void AddReplaces(List<string> args, string[]? replaces)
    {
        // A null array adds nothing, which is the usual case when no replaced names were given.
        if (replaces is null)
        {
            return;
        }
        foreach (var name in replaces)
        {
            // Unlike AddPaths, null, empty and whitespace-only entries are dropped, not sent
            // empty. Example: ["old.docx", ""] gives only --replaces old.docx.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            args.Add("--replaces");
            args.Add(name);
        }
    }
}
