/*
 * Writes one audit line per tool call into a per-day set of files, rolling on to numbered parts
 * when a file reaches the byte cap. AppendAsync formats the line first, then takes the one-slot
 * gate. Inside the gate it creates the directory, lets Resolve pick the file and appends with
 * short retries. After construction the day, part and path change only in Resolve under that gate,
 * so appends through one shared instance cannot interleave or race on the size check.
 */
using System.Linq;
using System.Text;

namespace BigFind.Mcp;

// The record of what the connection was asked: one file a day in an audit directory.
//
// Append-only, one tab-separated line per call: time, tool, verdict, query, the number of documents
// and the documents themselves. Tabs and line breaks inside a field are flattened to spaces.
//
// A day holds at most MaxBytes per file. When the day's file is full the next lines go to a part of
// that day (YYYY-MM-DD.2.log, .3 after that ...).
internal sealed class AuditLog
{
    /// <summary>
    /// 16 MiB, or 16,777,216 bytes, per file when the environment sets no valid cap.
    /// </summary>
    private const long DefaultMaxBytes = 16L * 1024 * 1024;
    /// <summary>
    /// A smaller configured value is not raised to this floor; it falls back to the default.
    /// </summary>
    private const long MinMaxBytes = 4096;
    /// <summary>
    /// Highest part number Resolve will hand out; it is also the file every line goes to once all
    /// lower parts are full.
    /// </summary>
    private const int MaxParts = 9999;

    private readonly string _dir;
    private readonly long _maxBytes;
    private string _day;
    /// <summary>
    /// Resolve only moves the part forward within a day, so parts below it are not looked at again
    /// until the day changes.
    /// </summary>
    private int _part;
    /// <summary>
    /// Before the first append this is part 1 of the start day even if that file is already full;
    /// Resolve corrects it on the first write.
    /// </summary>
    private string _path;
    /// <summary>
    /// A SemaphoreSlim rather than a lock because the guarded work awaits file I/O; it orders
    /// writers inside this process only.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The environment is read once here, so changing the cap variable later has no effect on a
    /// running instance.
    /// </summary>
    public AuditLog()
    {
        _dir = DefaultDirectory();
        _maxBytes = MaxBytesFromEnvironment();
        _day = Today();
        _part = 1;
        _path = FileFor(_day, _part);
    }

    public string Directory => _dir;
    public string Path => _path;

    // The directory for the installed server: BigFind's folder under local application data (or under
    // the temp folder when there is none), one file a day.
    public static string DefaultDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var bigfind = string.IsNullOrEmpty(local)
            ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BigFind")
            : System.IO.Path.Combine(local, "BigFind");
        return System.IO.Path.Combine(bigfind, "mcp-audit");
    }

    // The single log file used before the per-day directory.
    public static string LegacyPath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var bigfind = string.IsNullOrEmpty(local)
            ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BigFind")
            : System.IO.Path.Combine(local, "BigFind");
        return System.IO.Path.Combine(bigfind, "bf-mcp-audit.log");
    }

    // The file one day's lines go to at MaxBytes-or-less: the day's file, then <day>.2, <day>.3 ...
    public string FileFor(string day, int part) => System.IO.Path.Combine(_dir,
        part <= 1 ? "bf-mcp-audit-" + day + ".log" : $"bf-mcp-audit-{day}.{part}.log");

    public async Task AppendAsync(string tool, string query, string verdict,
        IReadOnlyList<string> documents, CancellationToken cancellationToken)
    {
        // The line, timestamp included, is built before waiting on the gate, so under contention
        // lines can land slightly out of timestamp order.
        var sb = new StringBuilder();
        sb.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz")).Append('\t')
          .Append(Flatten(tool)).Append('\t')
          .Append(Flatten(verdict)).Append('\t')
          .Append(Flatten(query)).Append('\t')
          .Append(documents.Count).Append('\t')
          .Append(string.Join(" | ", documents.Select(Flatten)))
          .Append('\n');
        // The wait sits outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs on every append, so a directory removed between calls is recreated; it does
            // nothing when the directory exists.
            System.IO.Directory.CreateDirectory(_dir);
            await AppendWithRetryAsync(Resolve(), sb.ToString(), cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    // Which file gets this line: today's by the local clock, inside the cap - a new day or a day's
    // file at the cap starts a new one.
    private string Resolve()
    {
        // Uses the local clock, so the file switches at local midnight.
        var today = Today();
        if (!string.Equals(today, _day, StringComparison.Ordinal))
        {
            _day = today;
            _part = 1;
        }
        while (_part < MaxParts)
        {
            var candidate = FileFor(_day, _part);
            var info = new FileInfo(candidate);
            // The size is checked before writing, so a file just under the cap still takes the
            // whole line and can end slightly above it. With a 4096-byte cap, a part 1 of 4000
            // bytes still gets the line, while one of 4096 sends it on to part 2.
            if (!info.Exists || info.Length < _maxBytes)
            {
                _path = candidate;
                return candidate;
            }
            _part++;
        }
        // 9999 parts of one day: unheard of, but never lose a line - keep appending to the last part.
        _path = FileFor(_day, MaxParts);
        return _path;
    }

    private static async Task AppendWithRetryAsync(string path, string line, CancellationToken cancellationToken)
    {
        // The file may be held by another writer for a moment: retry a few times before giving up.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // An encoding without a byte-order mark keeps each file plain UTF-8 with no
                // preamble.
                await File.AppendAllTextAsync(path, line, new UTF8Encoding(false), cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (IOException) when (attempt < 6)
            {
                // Waits 10, 20, 30, 40 and 50 ms after failures one to five; the sixth
                // IOException, or any other exception at once, reaches the caller, and the finally
                // in AppendAsync still frees the gate.
                await Task.Delay(10 * attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static string Today() => DateTimeOffset.Now.ToString("yyyy-MM-dd");

    // BFMCP_AUDIT_MAX_BYTES, for a deployment that wants its day's files smaller or larger: bytes, at
    // least MinMaxBytes; anything else falls back to the default.
    private static long MaxBytesFromEnvironment()
    {
        var raw = Environment.GetEnvironmentVariable("BFMCP_AUDIT_MAX_BYTES");
        // The value is trimmed before parsing, so " 8192 " gives 8192. Text that is not a number,
        // such as "abc", and values below the floor, such as "1000", give 16 MiB.
        return !string.IsNullOrWhiteSpace(raw) && long.TryParse(raw.Trim(), out var bytes) && bytes >= MinMaxBytes
            ? bytes
            : DefaultMaxBytes;
    }

    private static string Flatten(string? s)
    {
        // Null or empty becomes "-" so that each line keeps the same number of tab-separated
        // columns.
        if (string.IsNullOrEmpty(s))
            return "-";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            sb.Append(ch is '\t' or '\r' or '\n' ? ' ' : ch);
        // The trim runs after the replacement, so "a\tb\n" becomes "a b". Whitespace alone becomes
        // an empty field, not "-".
        return sb.ToString().Trim();
    }
}
