/*
 * Builds one immutable settings object from the command line, taking each value first from its
 * flag, then from a BFMCP_* environment variable, then from a default. When no resolver path is
 * given, it probes files on disk for the resolver executable. FromCommandLine is the only code
 * that uses the private init setters, so every instance is created there. ResolverFound and
 * IndexFound check the disk again on each read, and Describe turns the settings into a readable
 * report.
 */
namespace BigFind.Mcp;

/// <summary>
/// Where the sidecar finds bfresolve.exe, the index and BigFind.exe - from the command line,
/// the environment or a default; bfresolve.exe is also searched for upward from the running directory.
/// </summary>
internal sealed class ServerSettings
{
    /// <summary>
    /// Both the initial value of TimeoutSeconds and the value FromCommandLine keeps when --timeout
    /// is missing or out of range.
    /// </summary>
    public const int DefaultTimeoutSeconds = 90;

    /// <summary>Folder levels to climb from the running directory when hunting for a tool.</summary>
    private const int SearchDepth = 8;

    /// <summary>bfresolve.exe. Null when no form of it was found - <see cref="ResolverFound"/> says.</summary>
    public string? ResolverPath { get; private init; }

    /// <summary>Everything the resolver was looked for at. Reporting a search is half the answer.</summary>
    public IReadOnlyList<string> ResolverSearched { get; private init; } = [];

    /// <summary>The BigFind state file bfresolve reads.</summary>
    public string IndexDbPath { get; private init; } = string.Empty;

    /// <summary>BigFind.exe. Null when neither the command line nor the environment names it.</summary>
    public string? AppPath { get; private init; }

    public int TimeoutSeconds { get; private init; } = DefaultTimeoutSeconds;

    public bool SelfCheck { get; private init; }

    /// <summary>The host the server is running in, as reported by its own environment - never by the caller.</summary>
    public string? Via { get; private init; }

    /// <summary>
    /// Checks the file again on every read, so a resolver deleted or added after startup changes
    /// the answer; a null path is reported as not found without touching the disk.
    /// </summary>
    public bool ResolverFound => ResolverPath is not null && File.Exists(ResolverPath);

    public bool IndexFound => IndexDbPath.Length > 0 && File.Exists(IndexDbPath);

    /// <summary>
    /// Each value comes from the first source that has it, so with --db on the command line and
    /// BFMCP_DB also set, the command-line path is used.
    /// </summary>
    public static ServerSettings FromCommandLine(string[] args)
    {
        string? resolver = null, db = null, app = null;
        var timeout = DefaultTimeoutSeconds;
        var selfCheck = false;

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The when guard skips a value-taking flag that is the last argument, and
                // unrecognised arguments fall through the switch, so no input makes the loop
                // throw.
                case "--bfresolve" when i + 1 < args.Length:
                    resolver = args[++i];
                    break;
                case "--db" when i + 1 < args.Length:
                    db = args[++i];
                    break;
                case "--app" when i + 1 < args.Length:
                    app = args[++i];
                    break;
                case "--timeout" when i + 1 < args.Length:
                    // The next token is consumed even when it is not a number; only whole seconds
                    // from 1 to 600 replace the default, so --timeout 0 or --timeout 900 leaves
                    // 90.
                    if (int.TryParse(args[++i], out var secs) && secs is > 0 and <= 600) timeout = secs;
                    break;
                case "--selfcheck":
                    selfCheck = true;
                    break;
            }
        }

        // Env turns unset, empty and whitespace-only variables into null, so they count as not
        // given and the next fallback applies.
        resolver ??= Env("BFMCP_BFRESOLVE");
        db ??= Env("BFMCP_DB");
        app ??= Env("BFMCP_APP");

        var searched = new List<string>();
        // When probing, ResolverSearched records every candidate up to and including the first
        // existing one; an explicit path is recorded alone, even when that file does not exist.
        if (resolver is null)
        {
            foreach (var candidate in ResolverCandidates())
            {
                searched.Add(candidate);
                if (File.Exists(candidate)) { resolver = candidate; break; }
            }
        }
        else
        {
            searched.Add(resolver);
        }

        // Relative paths become absolute against the current directory at this point; a blank --db
        // falls back to the default index path, and a blank --app leaves AppPath null.
        return new ServerSettings
        {
            ResolverPath = resolver is null ? null : Path.GetFullPath(resolver),
            ResolverSearched = searched,
            IndexDbPath = string.IsNullOrWhiteSpace(db) ? DefaultIndexDbPath() : Path.GetFullPath(db),
            AppPath = string.IsNullOrWhiteSpace(app) ? null : Path.GetFullPath(app),
            TimeoutSeconds = timeout,
            SelfCheck = selfCheck,
            // The host names itself through the environment.
            Via = Env("BFMCP_VIA")?.Trim()
        };
    }

    private static string? Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>%LOCALAPPDATA%\BigFind\index\bf-index.db, or the same under the temp folder when there is no local application data folder.</summary>
    public static string DefaultIndexDbPath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(
            string.IsNullOrEmpty(local) ? Path.Combine(Path.GetTempPath(), "BigFind") : Path.Combine(local, "BigFind"),
            "index", "bf-index.db");
    }

    /// <summary>
    /// Where bfresolve.exe can live relative to this server: in each folder from the running
    /// directory upward, and in a tools folder under each. Searching upward rather than
    /// hard-coding one layout lets the same binary work wherever it is placed.
    /// </summary>
    private static IEnumerable<string> ResolverCandidates()
    {
        // Trimming the trailing separator makes GetDirectoryName return the parent rather than the
        // same folder. The loop stops after eight levels, or at the root, where GetDirectoryName
        // returns null, so it yields at most sixteen paths; from C:\a\b\ it ends with
        // C:\bfresolve.exe and C:\tools\bfresolve.exe.
        var directory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        for (var up = 0; up < SearchDepth && !string.IsNullOrEmpty(directory); up++)
        {
            // Being an iterator, it probes lazily, and FromCommandLine stops pulling candidates at
            // the first one that exists.
            yield return Path.Combine(directory, "bfresolve.exe");
            yield return Path.Combine(directory, "tools", "bfresolve.exe");
            directory = Path.GetDirectoryName(directory);
        }
    }

    public string Describe()
    {
        var sb = new System.Text.StringBuilder();
        // The probed paths and the hint are printed only when the resolver is missing;
        // ResolverPath! is read only when ResolverFound is true, and that implies a non-null path.
        sb.Append("bfresolve.exe : ").AppendLine(ResolverFound ? ResolverPath! : "NOT FOUND");
        if (!ResolverFound)
        {
            foreach (var path in ResolverSearched) sb.Append("    looked at : ").AppendLine(path);
            sb.AppendLine("    pass --bfresolve <path>, or set BFMCP_BFRESOLVE.");
        }

        // A missing index file is still listed with its path, marked as not present yet, instead
        // of being left out of the report.
        sb.Append("index db      : ").Append(IndexDbPath).AppendLine(IndexFound ? "" : "   (not present yet)");
        if (AppPath is not null) sb.Append("BigFind.exe   : ").AppendLine(AppPath);
        sb.Append("audit ledger  : ").Append(AuditLog.DefaultDirectory()).AppendLine("   (one file per day: bf-mcp-audit-YYYY-MM-DD.log)");
        sb.Append("call timeout  : ").Append(TimeoutSeconds).AppendLine("s");
        if (Via is not null) sb.Append("BFMCP_VIA     : ").AppendLine(Via);
        return sb.ToString();
    }
}
