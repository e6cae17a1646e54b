/*
 * Reads a source one page at a time. Each page becomes an image in the work folder and is handed
 * to the external reader, whose JSON is linted, loaded and checked against its TXT. Ruled tables
 * are optionally detected on each page image. The outcomes are stitched into one ReadDoc, with its
 * header taken from the first page's JSON and its page indexes from loop order. Worker failures
 * throw, while table-detection failures only add a note.
 */
using System.Globalization;
using BigOcr.Common;
using BigOcr.Json;
using BigOcr.Pdf;
using BigOcr.Read;
using BigOcr.Table;
using BigOcr.Txt;

namespace BigOcr.Engine;

/// <summary>쪽 하나의 판독 결과</summary>
public sealed class PageOutcome
{
    /// <summary>
    /// Zero-based position in the source, reused as the page index of the stitched document.
    /// </summary>
    public required int Index { get; init; }

    public required string ImagePath { get; init; }
    public required string JsonPath { get; init; }
    public required string PlainPath { get; init; }

    /// <summary>판독기가 쓴 이 쪽의 TXT 분량 — 줄별 대조에 쓴다</summary>
    public required string Plain { get; init; }

    public required ReadPage Page { get; init; }

    /// <summary>판독기가 돌려준 원시 종료 코드</summary>
    public required int RawExit { get; init; }

    public required OcrCode? Code { get; init; }

    public required TimeSpan Elapsed { get; init; }

    /// <summary>lint 위반 (비었으면 통과)</summary>
    public required IReadOnlyList<string> Lint { get; init; }

    /// <summary>판독 JSON 의 줄이 모두 TXT 에 나타나는지</summary>
    public required bool LinesAppear { get; init; }

    /// <summary>TXT 에 나타나지 않은 줄</summary>
    public string? MissingLine { get; init; }

    /// <summary>표 검출의 결과. <see cref="Table"/> 이 null 이어도 이 쪽은
    /// 정상이다 — 격자가 모자라면 표 없이 둔다.</summary>
    public RuledTables.Result? Ruled { get; init; }

    /// <summary>
    /// Null when detection was off, failed, or found too few rules.
    /// </summary>
    public ReadTable? Table => Ruled?.Table;
}

public sealed class PageLoopOptions
{
    /// <summary>판독기 경로</summary>
    public required string WorkerPath { get; init; }

    /// <summary>쪽 그림·판독 산출물(TXT·JSON)이 놓일 임시 자리</summary>
    public required string WorkDir { get; init; }

    /// <summary>그림 판독의 회전(0·90·180·270)</summary>
    public int Rotate { get; init; }

    /// <summary>판독기의 FUSE 스킴을 켠다</summary>
    public bool Fuse { get; init; }

    /// <summary>줄 분할 구제 끄기</summary>
    public bool NoRescue { get; init; }

    /// <summary>쪽마다 판독기 시간 제한(ms)</summary>
    public int TimeoutMs { get; init; }

    /// <summary>판독 해상도(dpi)</summary>
    public double ReadDpi { get; init; } = 300.0;

    /// <summary>표 검출 — 판독·글자 재료는 그대로고 격자만 붙인다.</summary>
    public bool DetectTables { get; init; } = true;
}

public sealed class PageLoopResult
{
    public required IReadOnlyList<PageOutcome> Pages { get; init; }

    /// <summary>연결을 마친 판독 문서(쪽 색인 = 그림 순)</summary>
    public required ReadDoc Doc { get; init; }

    /// <summary>판독이 아니라 진행에 남긴 사실(로그)</summary>
    public required IReadOnlyList<string> Notes { get; init; }
}

/// <summary>쪽별 판독기</summary>
public static class PageLoop
{
    /// <summary>
    /// Throws OperationCanceledException on cancellation and InvalidOperationException on a worker
    /// failure or an empty source, instead of returning a result.
    /// </summary>
    public static PageLoopResult Run(
        SourceDoc src,
        PageLoopOptions options,
        IProgress<string>? log,
        CancellationToken ct)
    {
        var notes = new List<string>();
        var outcomes = new List<PageOutcome>();
        // The rotation warning is added once per run, not once per page.
        if (options.Rotate != 0)
            notes.Add($"회전 {options.Rotate}° 로 판독합니다 — 상자는 «회전된 쪽» 기준입니다. ⛔얹기는 원본 쪽에 하므로 검색 가능 PDF 의 글자 자리는 이때 어긋납니다.");

        // missingLine is set by each page's check, so each outcome stores its value as left after
        // that page's check.
        ReadDoc? first = null;
        string? missingLine = null;

        for (var i = 0; i < src.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            log?.Report($"[{i + 1}/{src.PageCount}] 그림 준비…");

            // The frame is disposed at the end of each iteration, after table detection has used
            // its Seen image.
            using var frame = src.OpenForRead(i, options.ReadDpi, options.Rotate, options.WorkDir);
            var imagePath = frame.ImagePath;

            if (src.Kind == OriginalKind.Pdf)
                log?.Report($"[{i + 1}/{src.PageCount}] {options.ReadDpi.ToString("F0", CultureInfo.InvariantCulture)}dpi 로 구웠습니다 → {Path.GetFileName(imagePath)}");

            // Output names count from 1 in three digits; for example, i = 11 writes page-012.json,
            // and past 999 the number widens.
            var jsonOut = Path.Combine(options.WorkDir, $"page-{i + 1:D3}.json");
            var plainOut = Path.Combine(options.WorkDir, $"page-{i + 1:D3}.txt");
            var request = new ReadRequest
            {
                ImagePath = Path.GetFullPath(imagePath),
                OutTextPath = plainOut,
                OutJsonPath = jsonOut,
                Rotate = options.Rotate,
                Fuse = options.Fuse,
                NoRescue = options.NoRescue,
            };

            var stderr = new StringWriter();
            log?.Report($"[{i + 1}/{src.PageCount}] 판독…");
            var r = ReadSidecar.Run(options.WorkerPath, request, options.TimeoutMs, ct, stderr);
            var noteText = stderr.ToString();
            // Every stderr line is indented by six spaces so it nests under the page's log entry.
            if (noteText.Length > 0)
                log?.Report("      " + noteText.TrimEnd().Replace("\n", "\n      "));

            // Checks run in the order launch, cancel, timeout, exit status, missing JSON. Any hit
            // aborts the whole loop, and earlier pages are dropped with it.
            if (!r.Started)
                throw new InvalidOperationException($"판독을 못 띄웠습니다: {options.WorkerPath}");
            if (r.Canceled)
                throw new OperationCanceledException(ct);
            if (r.TimedOut)
                throw new InvalidOperationException($"판독 시간이 초과되어 죽였습니다 ({options.TimeoutMs}ms)");
            if (!r.Ok)
                throw new InvalidOperationException($"판독에 실패했습니다: exit {r.RawExit} ({r.Code})");
            if (!File.Exists(jsonOut))
                throw new InvalidOperationException($"판독은 성공했다는데 JSON 이 없습니다: {jsonOut}");

            // Lint violations never stop the loop. They go into the outcome, and only the first
            // five are logged.
            var violations = ReadJsonLint.CheckFile(jsonOut).Select(v => v.ToString()).ToList();
            var pageRead = ReadJson.Load(jsonOut);
            first ??= pageRead;

            // Each worker run reads one image, so only the JSON's first page is taken. A missing
            // TXT counts as empty text for the line check.
            var page = pageRead.Pages[0];
            var plain = File.Exists(plainOut) ? File.ReadAllText(plainOut) : "";
            var linesAppear = Ocr2Txt.EveryLineAppearsIn(pageRead, plain, out missingLine);

            // 표 검출: 판독·글자 재료는 그대로고 격자만 붙인다. 격자를 못 찾으면 아무 것도 짓지 않고,
            // 검출기가 넘어져도 ⛔판독·글자층·쉬운 TXT 는 그대로 낸다.
            RuledTables.Result? ruled = null;
            if (options.DetectTables)
            {
                // This is the only cancel point between the worker run and the next page.
                ct.ThrowIfCancellationRequested();
                try
                {
                    ruled = RuledTables.Detect(Pixels.InkOf(frame.Seen), page);
                }
                catch (Exception e) when (e is OutOfMemoryException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
                {
                    notes.Add($"{i + 1}쪽 표 검출이 넘어졌습니다 [{e.GetType().Name}] {e.Message} — ⛔판독·본문·PDF 는 그대로입니다. HTML 갈래만 이 쪽을 못 싣습니다.");
                    log?.Report($"[{i + 1}/{src.PageCount}] 🔴표 검출에 실패했습니다: {e.Message}");
                }
                // A result with a null Table means too few rules were found, which is logged as no
                // table rather than as a failure.
                if (ruled is not null)
                    log?.Report($"[{i + 1}/{src.PageCount}] 표 검출: 가로선 {ruled.HorizontalRules} 세로선 {ruled.VerticalRules}" +
                        (ruled.Table is null
                            ? " → 표 없음(선이 모자랍니다 — 실패가 아닙니다)"
                            : $" → {ruled.Table.Rows}×{ruled.Table.Cols} 칸 {ruled.Table.Cells.Count} · 표 밖 줄 {ruled.LinesOutside}"));
            }

            outcomes.Add(new PageOutcome
            {
                Index = i,
                ImagePath = imagePath,
                JsonPath = jsonOut,
                PlainPath = plainOut,
                Plain = plain,
                Page = page,
                RawExit = r.RawExit,
                Code = r.Code,
                Elapsed = r.Elapsed,
                Lint = violations,
                LinesAppear = linesAppear,
                MissingLine = missingLine,
                Ruled = ruled,
            });

            log?.Report($"[{i + 1}/{src.PageCount}] 줄 {page.Lines.Count} · exit {r.RawExit} ({r.Code}) · {r.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms{(violations.Count == 0 ? " · lint 통과" : $" · 🔴lint 위반 {violations.Count}건")}");
            foreach (var v in violations.Take(5))
                log?.Report("      " + v);
        }

        // first and outcomes are filled together, so this fires only when the source reports zero
        // pages.
        if (first is null || outcomes.Count == 0)
            throw new InvalidOperationException("판독한 쪽이 없습니다");

        // 표 격자(tables[])는 쪽에 실어서 뒷 단계가 모두 같은 격자를 보게 한다 —
        // 글자 박스는 바꾸지 않는다.
        var pages = outcomes
            .Select(o => new ReadPage(
                o.Index, o.Page.Size, o.Page.Space, o.Page.Rotate, o.Page.Lines,
                o.Table is not null ? new[] { o.Table } : o.Page.Tables))
            .ToList();
        // A detected table replaces that page's JSON tables only when one was found; otherwise the
        // JSON's own tables are kept.
        var doc = new ReadDoc(first.Engine, first.Reader, first.Model, first.Pipeline, first.Source, pages);
        return new PageLoopResult { Pages = outcomes, Doc = doc, Notes = notes };
    }
}
