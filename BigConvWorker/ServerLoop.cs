/*
 * Serves conversion jobs over the standard streams until standard input ends. Each input line is
 * one JSON job (WorkerJobArgs, property names in any case, enums by name); each result or event is
 * one JSON line on standard output; log lines go to standard error. While no job waits, the loop
 * gives the converters background steps, and an idle tick about once a second. A retire request,
 * or the count of jobs that count toward retiring reaching BIGCONV_RETIRE_JOBS (default 500),
 * ends the loop after the current job with exit code 3. A line that is not a job gets an error
 * line and the loop goes on. Before each job the output is snapshot by OutputGuard, so a failed
 * job leaves no half-written file behind; a job that succeeds with warnings writes them beside
 * its output (OutputGuard.WarnJsonPath).
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BigConvWorker.Converters;

namespace BigConvWorker;

internal static class ServerLoop
{
    public const int ExitRetire = 3;

    private static readonly object _outLock = new();
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static TextWriter? _out;
    private static volatile string? _retireReason;

    public static int Run(Func<WorkerJobArgs, ServerJobResult> dispatch, Action idleTick, Func<bool> backgroundTick)
    {
        _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        int retireAfter = int.TryParse(Environment.GetEnvironmentVariable("BIGCONV_RETIRE_JOBS"), out var n) && n > 0 ? n : 500;
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = input.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        Emit(new { type = "ready", pid = Environment.ProcessId });

        int counted = 0;
        var lastIdle = DateTime.UtcNow;
        while (true)
        {
            // 기다리는 작업이 없으면 백그라운드 한 단계, 할 일이 없으면 잠깐 기다린다.
            bool busy = false;
            if (lines.Count == 0)
            {
                try { busy = backgroundTick(); } catch { }
                if ((DateTime.UtcNow - lastIdle).TotalSeconds >= 1)
                {
                    try { idleTick(); } catch { }
                    lastIdle = DateTime.UtcNow;
                }
            }
            string? line;
            try { if (!lines.TryTake(out line, busy ? 0 : 200)) { if (lines.IsCompleted) return 0; continue; } }
            catch (InvalidOperationException) { return 0; }
            if (string.IsNullOrWhiteSpace(line)) continue;

            WorkerJobArgs? job;
            try { job = JsonSerializer.Deserialize<WorkerJobArgs>(line, _json); }
            catch (JsonException ex) { job = null; EmitStderr("job: 읽을 수 없는 줄: " + ex.Message); }
            if (job == null)
            {
                Emit(new { type = "error", errorCode = "BAD_JOB", errorMessage = "작업 줄이 아닙니다 (JSON 객체 한 줄)" });
                continue;
            }

            var guard = OutputGuard.Take(job);
            ServerJobResult result;
            try { result = dispatch(job); }
            catch (Exception ex) { result = ServerJobResult.Fail("INTERNAL_ERROR", ex.GetType().Name + ": " + ex.Message); }
            if (!result.Ok) guard?.DeleteCreated();
            else if (result.Warnings.Count > 0) WriteWarnings(job, result);
            Emit(new
            {
                type = "result", id = job.Id, ok = result.Ok, pages = result.Pages, outputs = result.OutputPaths,
                layout = result.Layout, renderFlags = result.RenderFlags, warnings = result.Warnings,
                errorCode = result.Ok ? null : result.ErrorCode, errorMessage = result.Ok ? null : result.ErrorMessage,
            });
            if (result.CountsTowardRetire) counted++;
            if (_retireReason != null || counted >= retireAfter)
            {
                Emit(new { type = "retire", reason = _retireReason ?? $"jobs={counted}" });
                return ExitRetire;
            }
        }
    }

    private static void WriteWarnings(WorkerJobArgs job, ServerJobResult result)
    {
        try { File.WriteAllText(OutputGuard.WarnJsonPath(job), JsonSerializer.Serialize(new { warnings = result.Warnings, details = result.WarnDetails }, _json)); }
        catch (Exception ex) { EmitStderr("warn.json 기록 실패: " + ex.Message); }
    }

    private static void Emit(object message)
    {
        var text = JsonSerializer.Serialize(message, _json);
        lock (_outLock) (_out ?? Console.Out).WriteLine(text);
    }

    public static void EmitStderr(string line)
    {
        lock (_outLock) Console.Error.WriteLine(line);
    }

    public static void EmitProgress(WorkerJobArgs args, Stage stage, int done, int total) =>
        Emit(new { type = "progress", id = args.Id, stage, done, total });

    public static void EmitCacheOpened(string path) => Emit(new { type = "cache_opened", path });

    public static void EmitCacheClosed(string path) => Emit(new { type = "cache_closed", path });

    /// <summary>지금 작업을 마치면 워커를 끝내 달라고 한다(새 워커로 교체).</summary>
    public static void RequestRetire(string reason)
    {
        _retireReason = reason;
        EmitStderr("retire: " + reason);
    }
}
