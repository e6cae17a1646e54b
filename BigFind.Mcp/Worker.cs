/*
 * Runs one bfresolve command per tool call: the tool's name, the caller's arguments and the index
 * path go to the resolver as a child process, its standard output is the answer. The answer is
 * cleaned by BodyText, get_document_text pages go through TextCache, and every call is written to
 * the AuditLog with the verdict the answer carries. A missing resolver, a timeout, a non-zero exit
 * without an answer and a cancellation each come back as an error answer, never as an exception.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BigFind.Mcp;

/// <summary>
/// Keeps no state between calls, only the three shared services. Run first tries the text cache
/// when a text request is given and starts the resolver only on a miss. The audit entry is written
/// either way, with the verdict read from whichever answer is returned.
/// </summary>
internal sealed class Worker
{
    private readonly ServerSettings _settings;
    private readonly AuditLog _audit;
    private readonly TextCache _cache;

    public Worker(ServerSettings settings, AuditLog audit, TextCache cache)
    {
        _settings = settings;
        _audit = audit;
        _cache = cache;
    }

    public async Task<string> Run(string tool, IReadOnlyList<string> args, string subject,
        CancellationToken cancellationToken, TextRequest? text = null)
    {
        // Read once so that Serve and Absorb see the same permission state within one call.
        var permission = TextCache.PermissionState();
        var answer = text is { } request ? _cache.Serve(request, permission) : null;
        if (answer is null)
        {
            // The answer is cleaned before Absorb, so the cache stores cleaned text; without a
            // text request nothing is cached.
            answer = BodyText.Sanitize(await RunResolverAsync(tool, args, cancellationToken).ConfigureAwait(false));
            if (text is { } asked) answer = _cache.Absorb(asked, answer, permission, readAhead: false);
        }

        var documents = new List<string>();
        // The i + 1 bound makes sure a value follows the flag, and ++i skips that value; for
        // example, ["--path","a.pdf","--path-b","b.pdf"] records a.pdf and b.pdf, while a trailing
        // "--path" with nothing after it is ignored.
        for (var i = 0; i + 1 < args.Count; i++)
            if (args[i] is "--path" or "--path-b") documents.Add(args[++i]);
        try
        {
            // CancellationToken.None lets the audit entry be written even after the caller
            // cancelled; an I/O or access failure is only logged, and the answer is still
            // returned.
            await _audit.AppendAsync(tool, subject, VerdictOf(answer), documents, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"audit ledger not written: {e.Message}");
        }
        return answer;
    }

    private async Task<string> RunResolverAsync(string tool, IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        if (!_settings.ResolverFound)
            return Error("resolver_missing", "bfresolve was not found - start the server with --bfresolve <path> or set BFMCP_BFRESOLVE.");

        var start = new ProcessStartInfo(_settings.ResolverPath!)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each item as its own argument, so paths with spaces survive; the
        // order is tool, caller arguments, then --db and the index path.
        start.ArgumentList.Add(tool);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.ArgumentList.Add("--db");
        start.ArgumentList.Add(_settings.IndexDbPath);

        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return Error("resolver_failed", e.Message);
        }

        // Both streams start draining before the wait, so a full pipe cannot stall the child while
        // it is being waited on.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the wait on either the timeout or the caller's cancellation; the
        // catch below tells them apart by checking the caller's own token.
        timeout.CancelAfter(TimeSpan.FromSeconds(_settings.TimeoutSeconds));
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return cancellationToken.IsCancellationRequested
                ? Error("cancelled", "the call was cancelled before bfresolve answered.")
                : Error("timeout", $"bfresolve did not answer within {_settings.TimeoutSeconds} seconds.");
        }

        var reply = (await output.ConfigureAwait(false)).Trim();
        // Since && binds tighter than ||, a reply passes when the exit code is zero, when its
        // verdict is not "error", or when it is a JSON object naming a verdict; for example, exit
        // code 1 with {"verdict":"error",...} is returned as the resolver wrote it.
        if (process.ExitCode == 0 || VerdictOf(reply) != "error" || reply.StartsWith('{') && reply.Contains("\"verdict\"")) 
            return reply.Length > 0 ? reply : Error("resolver_failed", "bfresolve gave no answer.");
        var message = (await errors.ConfigureAwait(false)).Trim();
        return Error("resolver_failed", $"bfresolve exited with code {process.ExitCode}: {message}");
    }

    private static string VerdictOf(string answer)
    {
        try
        {
            using var document = JsonDocument.Parse(answer);
            // A root that is not an object, a missing verdict, or a verdict that is not a string
            // all count as "error".
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("verdict", out var verdict) &&
                   verdict.ValueKind == JsonValueKind.String ? verdict.GetString()! : "error";
        }
        catch (JsonException) { return "error"; }
    }

    /// <summary>
    /// Uses the same verdict shape as resolver answers, so VerdictOf reads "error" from it for the
    /// audit.
    /// </summary>
    private static string Error(string error, string message) =>
        JsonSerializer.Serialize(new Dictionary<string, string> { ["verdict"] = "error", ["error"] = error, ["message"] = message });
}
