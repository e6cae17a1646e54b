/*
 * Runs one OCR job end to end and turns the exception types it catches into failed OcrJobResults.
 * Dispatch first obtains a ReadDoc in one of three ways: from a given read JSON, from one worker
 * run for a JPEG, or from the per-page loop for any other source. It may then attach a ruled table
 * to page one, and branches by job kind into text, HTML or one of two PDF writers. Temporary files
 * and folders get fresh GUID names under the temp path and are removed in finally blocks. Progress
 * facts reach the caller only through the request's OnNote callback.
 */
using System.Drawing;
using System.Text;
using BigOcr.Common;
using BigOcr.Json;
using BigOcr.Pdf;
using BigOcr.Read;
using BigOcr.Txt;

namespace BigOcr.Engine;

/// <summary>GUI 랑 CLI 가 공용으로 쓰는 OCR 코어</summary>
public static class BigOcrEngine
{
    public const string Version = "0.1.0-e0";

    /// <summary>
    /// Catch order sets the code. Read-JSON errors become BadInput, I/O and access errors Io,
    /// InvalidOperationException (which PageLoop throws on worker failures) Internal, and
    /// image-opening exceptions BadImage. Anything else, including cancellation, still propagates.
    /// </summary>
    public static OcrJobResult Run(OcrJobRequest request)
    {
        try
        {
            return Dispatch(request);
        }
        catch (ReadJsonException e)
        {
            return OcrJobResult.Fail(OcrCode.BadInput, $"판독 JSON 이 스펙을 어깁니다: {e.Message}");
        }
        catch (IOException e)
        {
            return OcrJobResult.Fail(OcrCode.Io, e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            return OcrJobResult.Fail(OcrCode.Io, e.Message);
        }
        catch (InvalidOperationException e)
        {
            return OcrJobResult.Fail(OcrCode.Internal, e.Message);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
        {
            // GDI+ 가 못 여는 이미지·너무 큰 PDF 등
            return OcrJobResult.Fail(OcrCode.BadImage, $"원본을 그림으로 못 열었습니다 [{e.GetType().Name}] {e.Message}");
        }
    }

    private static OcrJobResult Dispatch(OcrJobRequest q)
    {
        if (string.IsNullOrWhiteSpace(q.SourcePath))
            return OcrJobResult.Fail(OcrCode.BadInput, "원본 경로가 비었습니다");

        // Doc is null whenever Fail is set, so the fail check must come before any use of doc.
        var (doc, fail) = ReadDocFor(q);
        if (fail is not null)
            return fail;

        // 표 검출: 뒷 단계가 갈리기 전에 첫 쪽에 붙인다.
        if (q.DetectTables && q.Kind is OcrJobKind.Html or OcrJobKind.DocPdf)
            doc = WithTables(doc, q);

        // Txt and SearchablePdf jobs never get a table from WithTables. SearchablePdf still passes
        // DrawTables but sees only tables already present in the loaded JSON.
        switch (q.Kind)
        {
            case OcrJobKind.Txt:
                return Emit(Ocr2Txt.FromJson(doc), doc.Pages.Count, q);

            case OcrJobKind.Html:
                return Emit(BigOcr.Html.Ocr2Html.FromJson(doc), doc.Pages.Count, q);

            case OcrJobKind.SearchablePdf:
            case OcrJobKind.DocPdf:
                // The output path is checked before pdfium loads, so a missing path fails as
                // BadInput without touching the native library.
                if (string.IsNullOrWhiteSpace(q.OutputPath))
                    return OcrJobResult.Fail(OcrCode.BadInput, "PDF 잡에는 출력 경로가 필요합니다");
                if (!Pdfium.EnsureLoaded(null, out var pdfiumNote))
                    return OcrJobResult.Fail(OcrCode.Io, pdfiumNote ?? "pdfium 이 없습니다");

                // A missing Korean TTF is only reported as a note; the PDF is still written.
                var ttf = KoreanFont.Find(q.TtfPath);
                if (ttf is null)
                    q.OnNote?.Invoke(KoreanFont.WhyMissing);

                // DocPdf differs from SearchablePdf by a visible text layer and the worker's
                // unclip ratio; SearchablePdf passes 0.0.
                var docPdf = q.Kind == OcrJobKind.DocPdf;
                var layer = new TextLayerOptions
                {
                    TtfPath = ttf,
                    VisibleText = docPdf,
                    DrawTables = q.DetectTables,
                    // docpdf 에서만 판독기의 unclip 배율을 쓴다.
                    DetUnclipRatio = docPdf ? UnclipRatioFor(q) : 0.0,
                    OnNote = q.OnNote,
                };

                // pdfium 이 그대로 못 싣는 그림은 한 번 JPEG 으로 구워서 바탕으로 싣습니다.
                // ⛔판독은 이미 원본에서 했으니 정확도와는 따로이고, 저장은 화질 손실·투명 소멸이 따릅니다.
                var carrier = CarrierFor(q, out var tempCarrier);
                try
                {
                    // A writer that reports 0 written still gives Ok = true, with code NoText
                    // rather than a failure.
                    var written = docPdf
                        ? Ocr2DocPdf.WriteTextPdf(carrier, doc, q.OutputPath!, layer)
                        : Ocr2Pdf.LayOver(carrier, doc, q.OutputPath!, layer);
                    return new OcrJobResult
                    {
                        Ok = true,
                        Pages = doc.Pages.Count,
                        OutputPaths = new[] { q.OutputPath! },
                        Code = written > 0 ? OcrCode.Ok : OcrCode.NoText,
                    };
                }
                finally
                {
                    // Only a carrier made by CarrierFor is deleted, also when a writer throws. An
                    // IOException on delete is ignored so it cannot mask the result.
                    if (tempCarrier is not null)
                        try { File.Delete(tempCarrier); } catch (IOException) { }
                }

            default:
                return OcrJobResult.Fail(OcrCode.BadInput, $"모르는 잡 종류입니다: {(int)q.Kind}");
        }
    }

    /// <summary>
    /// Writes the text only when an output path is given, as UTF-8 without a byte order mark, and
    /// returns the text either way. An empty string is still Ok but coded NoText.
    /// </summary>
    private static OcrJobResult Emit(string text, int pages, OcrJobRequest q)
    {
        var paths = Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(q.OutputPath))
        {
            File.WriteAllText(q.OutputPath, text, new UTF8Encoding(false));
            paths = new[] { q.OutputPath };
        }

        return new OcrJobResult
        {
            Ok = true,
            Pages = pages,
            OutputPaths = paths,
            Text = text,
            Code = text.Length > 0 ? OcrCode.Ok : OcrCode.NoText,
        };
    }

    /// <summary>
    /// A supplied read JSON skips even the worker lookup. Without it, a non-JPEG source goes
    /// through the page loop and only a JPEG is read by a single worker run into GUID-named temp
    /// files.
    /// </summary>
    private static (ReadDoc Doc, OcrJobResult? Fail) ReadDocFor(OcrJobRequest q)
    {
        if (!string.IsNullOrWhiteSpace(q.ReadJsonPath))
            return (ReadJson.Load(q.ReadJsonPath), null);

        var worker = ReadSidecar.FindWorker(q.WorkerPath);
        if (worker is null)
            return (null!, OcrJobResult.Fail(OcrCode.Io, "판독기를 못 찾았습니다(bigocr-read.exe)"));

        var kind = Ocr2Pdf.KindOf(q.SourcePath);
        if (kind != Ocr2Pdf.SourceKind.Jpeg)
            return ReadDocByPageLoop(q, worker);

        // 판독 JSON: 판독기를 한 번 돌려 JSON 을 읽는다.
        var dir = Path.GetTempPath();
        var stem = Path.Combine(dir, "bigocr-job-" + Guid.NewGuid().ToString("N"));
        var jsonOut = stem + ".json";
        var txtOut = stem + ".txt";
        var stderr = new StringWriter();

        try
        {
            var r = ReadSidecar.Run(worker, new ReadRequest
            {
                ImagePath = Path.GetFullPath(q.SourcePath),
                OutTextPath = txtOut,
                OutJsonPath = jsonOut,
                Rotate = q.Rotate,
                Fuse = q.Fuse,
                NoRescue = q.NoRescue,
            }, q.TimeoutMs, default, stderr);

            // 판독기의 stderr(시도·경고)는 버리지 않는다 — 개요 보고로 넘긴다
            var noteText = stderr.ToString();
            // Stderr is forwarded before the status checks, so the caller sees the worker's output
            // even when the run failed.
            if (noteText.Length > 0)
                q.OnNote?.Invoke(noteText.TrimEnd());

            // Checks run from launch to timeout to exit status to missing JSON. A failing exit
            // keeps the worker's mapped code when there is one, else Internal.
            if (!r.Started)
                return (null!, OcrJobResult.Fail(OcrCode.Io, $"판독기를 못 띄웠습니다: {worker}"));
            if (r.TimedOut)
                return (null!, OcrJobResult.Fail(OcrCode.Internal, $"판독 시간이 초과되어 죽였습니다 ({q.TimeoutMs}ms)"));
            if (!r.Ok)
                return (null!, OcrJobResult.Fail(r.Code ?? OcrCode.Internal, $"판독에 실패했습니다: exit {r.RawExit}"));
            if (!File.Exists(jsonOut))
                return (null!, OcrJobResult.Fail(OcrCode.Internal, $"판독은 성공했다는데 JSON 이 없습니다: {jsonOut}"));

            return (ReadJson.Load(jsonOut), null);
        }
        finally
        {
            foreach (var path in new[] { jsonOut, txtOut })
                try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
        }
    }

    /// <summary>쪽 단위 갈래: 원본을 쪽마다 그림으로 준비해 PageLoop 로 판독하고,
    /// 쪽들을 이은 문서와 진행 기록을 돌려준다.</summary>
    private static (ReadDoc Doc, OcrJobResult? Fail) ReadDocByPageLoop(OcrJobRequest q, string worker)
    {
        // Each job gets its own GUID-named work folder for page images and per-page outputs,
        // removed recursively in finally with I/O and access errors swallowed.
        var workDir = Path.Combine(Path.GetTempPath(), "bigocr-job-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        SourceDoc? doc = null;

        try
        {
            // Exceptions from opening the source or from PageLoop are not caught here; they reach
            // Run.
            doc = SourceDoc.Open(q.SourcePath);
            var result = PageLoop.Run(doc, new PageLoopOptions
            {
                WorkerPath = worker,
                WorkDir = workDir,
                ReadDpi = q.ReadDpi,
                Rotate = q.Rotate,
                Fuse = q.Fuse,
                NoRescue = q.NoRescue,
                TimeoutMs = q.TimeoutMs,
                DetectTables = false, // 표는 아래 한 번에 놓는다(WithTables)
            }, null, default);

            // PageLoop's notes are replayed only after all pages finish, since no progress sink
            // and no cancellation token are passed.
            foreach (var note in result.Notes)
                q.OnNote?.Invoke(note);

            return (result.Doc, null);
        }
        finally
        {
            doc?.Dispose();
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>pdfium 이 읽을 수 있는 바탕 — 그대로 실리는 원본은 그대로, 나머지 그림은 원본 DPI 를 붙여 JPEG 으로 한 번 구운다.</summary>
    private static string CarrierFor(OcrJobRequest q, out string? temp)
    {
        temp = null;
        // Only Unsupported sources are re-encoded. PDF and JPEG go to the writer as they are, with
        // temp left null.
        if (Ocr2Pdf.KindOf(q.SourcePath) != Ocr2Pdf.SourceKind.Unsupported)
            return q.SourcePath;

        var path = Path.Combine(Path.GetTempPath(), "bigocr-carrier-" + Guid.NewGuid().ToString("N") + ".jpg");
        using (var bmp = Pixels.LoadUnlocked(q.SourcePath))
        {
            // A resolution of 1 dpi or less counts as missing and becomes 96. JPEG quality is
            // fixed at 92.
            var dpi = bmp.HorizontalResolution > 1 ? bmp.HorizontalResolution : 96.0;
            Pixels.SaveJpeg(bmp, path, dpi, 92);
        }
        temp = path;
        q.OnNote?.Invoke(SourceDoc.LabelOf(q.SourcePath) + " 원본은 PDF 바탕으로 그대로 못 싣습니다(pdfium 은 JPEG 만 그대로 받습니다) — 엔진이 JPEG 으로 옮겨 실었습니다(화질 손실 · 투명은 사라집니다 · ⛔판독은 원본에서 했습니다).");
        return path;
    }

    /// <summary>첫 쪽에 표가 없으면 원본 그림에서 표 격자를 찾아 붙인다 — 칸 글자는 박스 .text 에 있고, tables[] 는 격자 기하뿐이다.</summary>
    private static ReadDoc WithTables(ReadDoc doc, OcrJobRequest q)
    {
        // A doc with no pages, or whose first page already has tables (for instance from a
        // supplied JSON), is returned unchanged. Only page one is ever examined.
        if (doc.Pages.Count == 0 || doc.Pages[0].Tables.Count > 0)
            return doc;

        Table.Png.Ink ink;
        // Pixel-loading failures in the raster branch only add a note. In the pdfium branch,
        // exceptions from rendering are not caught here.
        if (Ocr2Pdf.KindOf(q.SourcePath) == Ocr2Pdf.SourceKind.Unsupported)
        {
            try
            {
                using var bmp = Pixels.LoadUnlocked(q.SourcePath);
                ink = Pixels.InkOf(bmp);
            }
            catch (Exception e) when (e is OutOfMemoryException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException or IOException or NotSupportedException)
            {
                q.OnNote?.Invoke("표를 못 찾았습니다 — 그림을 픽셀로 못 열었습니다 [" + e.GetType().Name + "] " + e.Message);
                return doc;
            }
        }
        else
        {
            if (!Pdfium.EnsureLoaded(null, out var pdfiumNote))
            {
                q.OnNote?.Invoke("표를 못 찾았습니다 — " + (pdfiumNote ?? "pdfium 이 없습니다"));
                return doc;
            }
            var raster = Ocr2Pdf.RasterOfSource(q.SourcePath, 0, new TextLayerOptions { OnNote = q.OnNote });
            if (raster is null)
            {
                q.OnNote?.Invoke("표를 못 찾았습니다 — 원본을 픽셀로 못 가져왔습니다(" + q.SourcePath + ")");
                return doc;
            }
            // The buffer is walked four bytes per pixel with a row stride that may exceed width ×
            // 4. For example, with width 3 and stride 16, pixel (2,1) is read at byte 16 + 8 = 24
            // and stored at mask index 1 × 3 + 2 = 5. The three colour bytes go to IsInk in
            // reverse memory order, alpha last.
            var dark = new bool[raster.Width * raster.Height];
            var w = raster.Width;
            var h = raster.Height;
            var stride = raster.Stride;
            var pixels = raster.Pixels;
            for (var y = 0; y < h; y++)
            {
                var row = y * stride;
                for (var x = 0; x < w; x++)
                {
                    var i = row + x * 4;
                    dark[y * w + x] = Table.Png.IsInk(pixels[i + 2], pixels[i + 1], pixels[i], pixels[i + 3]);
                }
            }
            ink = Table.Png.Ink.FromDark(w, h, dark);
        }

        Table.RuledTables.Result? r;
        try { r = Table.RuledTables.Detect(ink, doc.Pages[0]); }
        // 표 검출의 실패는 ⛔글자층과 같은 줄에 두지 않는다 — 표가 못 달려도 글자는 얹혀야 한다.
        catch (Exception e) when (e is OutOfMemoryException or ArgumentException or InvalidOperationException)
        {
            q.OnNote?.Invoke("표 검출이 넘어졌습니다 [" + e.GetType().Name + "] " + e.Message + " — 판독과 나머지 산출은 그대로입니다");
            return doc;
        }
        // A result with a null Table means the grid was too weak, so the doc stays as it was.
        if (r?.Table is null)
            return doc;

        // The doc is rebuilt, not edited. A copied page list gets a new first page with the same
        // lines and exactly one table, and every other page and document field carries over.
        var page = doc.Pages[0];
        var pages = new List<ReadPage>(doc.Pages);
        pages[0] = new ReadPage(page.Index, page.Size, page.Space, page.Rotate,
            page.Lines, new[] { r.Table });
        return new ReadDoc(doc.Engine, doc.Reader, doc.Model, doc.Pipeline, doc.Source, pages);
    }

    /// <summary>
    /// The worker is looked up again here; with none found, the ratio is 0.0.
    /// </summary>
    private static double UnclipRatioFor(OcrJobRequest q)
    {
        var worker = ReadSidecar.FindWorker(q.WorkerPath);
        // 판독기를 못 찾으면 0
        return worker is null ? 0.0 : ReadSidecar.UnclipRatio(worker, null);
    }
}
