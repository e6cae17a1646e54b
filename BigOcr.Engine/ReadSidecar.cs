/*
 * Runs the external recognizer (bigocr-read) as its own process on one image. Its command line is
 *   bigocr-read <image> --txt <out.txt> --json <out.json> [--rotate N] [--fuse] [--no-rescue]
 * and its exit status is an OcrCode. "bigocr-read --unclip-ratio" prints the ratio by which it
 * grows its line boxes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using BigOcr.Common;

namespace BigOcr.Read;

/// <summary>판독기 한 번에 넘기는 요청.</summary>
public sealed class ReadRequest
{
    public required string ImagePath { get; init; }
    public required string OutTextPath { get; init; }
    public required string OutJsonPath { get; init; }
    public int Rotate { get; init; }
    public bool Fuse { get; init; }
    public bool NoRescue { get; init; }
}

/// <summary>판독기 한 번의 결과.</summary>
public sealed class ReadResult
{
    public bool Started { get; init; }
    public bool Canceled { get; init; }
    public bool TimedOut { get; init; }
    public int RawExit { get; init; }
    /// <summary>종료 코드가 OcrCode 의 값이면 그것, 아니면 null</summary>
    public OcrCode? Code { get; init; }
    /// <summary>판독을 마쳤다 — 글자가 없는 쪽(NoText)도 마친 것이다</summary>
    public bool Ok => Started && !Canceled && !TimedOut && Code is OcrCode.Ok or OcrCode.NoText;
    public TimeSpan Elapsed { get; init; }
}

public static class ReadSidecar
{
    /// <summary>판독기 경로를 돌려주는 설정(환경 변수)</summary>
    public const string Setting = "BIGOCR_READ";

    static readonly string[] Names = { "bigocr-read.exe", "bigocr-read" };

    /// <summary>주어진 경로, 아니면 실행 중인 프로그램 옆, 아니면 BIGOCR_READ. 없으면 null.</summary>
    public static string? FindWorker(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            return File.Exists(path) ? Path.GetFullPath(path) : null;
        foreach (var name in Names)
        {
            var beside = Path.Combine(AppContext.BaseDirectory, name);
            if (File.Exists(beside)) return beside;
        }
        var set = Environment.GetEnvironmentVariable(Setting);
        return !string.IsNullOrWhiteSpace(set) && File.Exists(set) ? Path.GetFullPath(set) : null;
    }

    /// <summary>회전을 0·90·180·270 중 가장 가까운 것으로 맞춘다.</summary>
    public static int NormalizeRotate(int deg) => (((int)Math.Round(deg / 90.0) % 4) + 4) % 4 * 90;

    /// <summary>판독기를 돌린다. timeoutMs 가 0 이하이면 제한이 없다. 시간이 넘거나 취소되면 죽인다.</summary>
    public static ReadResult Run(string worker, ReadRequest request, int timeoutMs, CancellationToken ct, TextWriter? stderr)
    {
        var args = new List<string> { request.ImagePath, "--txt", request.OutTextPath, "--json", request.OutJsonPath };
        if (request.Rotate != 0) args.AddRange(new[] { "--rotate", NormalizeRotate(request.Rotate).ToString(CultureInfo.InvariantCulture) });
        if (request.Fuse) args.Add("--fuse");
        if (request.NoRescue) args.Add("--no-rescue");

        var clock = Stopwatch.StartNew();
        using var p = Start(worker, args);
        if (p is null) return new ReadResult { Started = false, RawExit = -1 };
        var errTask = p.StandardError.ReadToEndAsync();
        var outTask = p.StandardOutput.ReadToEndAsync();
        bool exited;
        try { exited = p.WaitForExitAsync(ct).Wait(timeoutMs > 0 ? timeoutMs : Timeout.Infinite); }
        catch (AggregateException) { exited = false; }
        var canceled = !exited && ct.IsCancellationRequested;
        if (!exited)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            p.WaitForExit();
        }
        stderr?.Write(errTask.Result);
        _ = outTask.Result;
        var raw = p.ExitCode;
        return new ReadResult
        {
            Started = true,
            Canceled = canceled,
            TimedOut = !exited && !canceled,
            RawExit = raw,
            Code = exited && Enum.IsDefined(typeof(OcrCode), raw) ? (OcrCode)raw : null,
            Elapsed = clock.Elapsed,
        };
    }

    /// <summary>판독기가 글줄 상자를 부풀리는 unclip 배율. 물어볼 수 없으면 0.</summary>
    public static double UnclipRatio(string worker, TextWriter? stderr)
    {
        using var p = Start(worker, new[] { "--unclip-ratio" });
        if (p is null) return 0.0;
        var errTask = p.StandardError.ReadToEndAsync();
        var text = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(30_000))
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return 0.0;
        }
        stderr?.Write(errTask.Result);
        return p.ExitCode == 0 && double.TryParse(text.Result.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0.0;
    }

    /// <summary>A .dll recognizer runs under dotnet; anything else runs as it is. Null when it cannot start.</summary>
    private static Process? Start(string worker, IEnumerable<string> args)
    {
        var dll = worker.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo(dll ? "dotnet" : worker)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        if (dll) psi.ArgumentList.Add(worker);
        foreach (var a in args) psi.ArgumentList.Add(a);
        try { return Process.Start(psi); }
        catch (Exception e) when (e is Win32Exception or FileNotFoundException or InvalidOperationException) { return null; }
    }
}
