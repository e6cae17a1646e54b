/*
 * Turns a loaded drawing into a multi-page PDF, a single PNG or JPG, or one tile folder per sheet
 * plus a JSON manifest. Convert checks the output format, starts one timeout that drives both an
 * absolute deadline and a self-cancelling token, loads the drawing, and hands it to a Job. Job
 * first warns about missing external references and fonts. It then plans sheets in this order:
 * inked paper layouts, then frames found among model objects, then the whole model with far-away
 * objects trimmed. It renders each sheet and restores the model entity list it swapped in. Every
 * save receives the remaining time and the shared token, and failures map to TIMEOUT, LOAD_FAIL or
 * RENDER_FAIL.
 */
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Aspose.CAD;
using Aspose.CAD.FileFormats.Cad;
using Aspose.CAD.FileFormats.Cad.CadConsts;
using Aspose.CAD.FileFormats.Cad.CadObjects;
using Aspose.CAD.FileFormats.Cad.CadObjects.AttEntities;
using Aspose.CAD.FileFormats.Cad.CadTables;
using Aspose.CAD.FileFormats.SHX;
using Aspose.CAD.ImageOptions;

namespace BigConvWorker.Converters;

/// <summary>
/// DWG·DXF 송부본 - PDF(쪽 = 종이 배치 또는 도곽), 한 장 그림(PNG·JPG), 타일 묶음(딥줌).
/// 쪽은 잉크가 있는 종이 배치로, 없으면 도곽(블록 INSERT·사각형)으로 나누고, 그것도 없으면 모델 전체 한 쪽이다.
/// </summary>
internal static class CadSend
{
    /// <summary>
    /// PDF pages are sized so their long edge is 420 mm, the A3 long side, and the short edge
    /// follows the sheet's aspect ratio.
    /// </summary>
    private const double A3LongMm = 420.0;
    /// <summary>
    /// Long edge in pixels of each sheet's overview.png in tile output.
    /// </summary>
    private const int OverviewLongPx = 2000;
    /// <summary>
    /// Edge length in pixels of each tile; it is passed to DeepZoom.Write and also written to the
    /// manifest.
    /// </summary>
    private const int TileSize = 512;
    /// <summary>
    /// Resolution used when a PDF page is replaced by a picture; a 420 mm edge becomes 420 / 25.4 *
    /// 200 ≈ 3307 px.
    /// </summary>
    private const int RasterPageDpi = 200;

    /// <summary>타일 원본의 긴 변 - 64비트 프로세스 6600, 나머지 4400.</summary>
    private static readonly int TileSourcePx = Environment.Is64BitProcess ? 6600 : 4400;

    /// <summary>
    /// Returns true with the filled job result, or false with a failure result and error code; it
    /// does not throw for load or render errors.
    /// </summary>
    public static bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        // For tiles, OutputPath is used as a folder, so no extension is checked; otherwise the
        // format comes only from the output file's extension.
        var tiles = args.Fmt == WorkerFmt.Tiles;
        var outExt = tiles ? string.Empty : Path.GetExtension(args.OutputPath).ToLowerInvariant();
        if (!tiles && outExt is not (".pdf" or ".jpg" or ".jpeg" or ".png"))
        {
            result = ServerJobResult.Fail("INVALID_ARG", $"도면 변환이 지원하지 않는 출력 형식: {outExt}");
            return false;
        }

        // A non-positive TimeoutSec falls back to the shared constant; the same span sets both the
        // deadline that RemainingMs reads and the token source that cancels itself when the time
        // runs out.
        var timeoutSec = args.TimeoutSec > 0 ? args.TimeoutSec : ConverterConstants.CadSendTimeoutSeconds;
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSec);
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        try
        {
            var res = new ServerJobResult { Ok = true };
            // Set once loading succeeds, so the generic catch can tell LOAD_FAIL from RENDER_FAIL.
            var loaded = false;
            try
            {
                // The returned image and the out stream are disposed together once the job ends,
                // including when it throws.
                var image = CadConverter.LoadShared(args.InputPath, out var fs);
                loaded = true;
                using (fs)
                using (image)
                    new Job(args, image, res, cts, deadline).Run(tiles, outExt);
                // res is the object Job filled with pages, output paths and warnings while
                // rendering.
                result = res;
                return true;
            }
            catch (Exception ex) when (CadConverter.IsTimeout(ex) || cts.IsCancellationRequested)
            {
                // The failure counts as a timeout when IsTimeout recognises the exception or the
                // token has already fired, so a cancellation surfacing as another exception type
                // is still reported as TIMEOUT.
                result = ServerJobResult.Fail("TIMEOUT", $"도면 변환 시간 초과({timeoutSec}초): {ex.GetType().Name}: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception becomes LOAD_FAIL or RENDER_FAIL, depending on whether
                // loading finished, with the exception type and message in the text.
                result = ServerJobResult.Fail(loaded ? "RENDER_FAIL" : "LOAD_FAIL", "도면 변환 실패: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
        finally
        {
            // The finally block disposes the token source on every return path, after the job and
            // its saves are finished with it.
            cts.Dispose();
        }
    }

    // ---------------------------------------------------------------- 객체 상자·합치기

    private readonly record struct Box(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// Derived sizes assume X0 ≤ X1 and Y0 ≤ Y1; a box built from no input gives negative
        /// infinite width.
        /// </summary>
        public double W => X1 - X0;
        public double H => Y1 - Y0;
        public double CX => (X0 + X1) / 2.0;
        public double CY => (Y0 + Y1) / 2.0;
        public double Area => W * H;
        /// <summary>
        /// Long side over short side, so orientation does not matter; a 420×297 box gives 1.414
        /// either way, and the 1e-12 floor turns a zero-width line into a huge ratio instead of a
        /// division by zero.
        /// </summary>
        public double Ratio => Math.Max(W, H) / Math.Max(1e-12, Math.Min(W, H));
        /// <summary>
        /// Rejects zero-size boxes from single points and the inverted box Union returns for no
        /// input: MinValue − MaxValue gives −infinity, which fails W &gt; 0.
        /// </summary>
        public bool Valid => W > 0 && H > 0 && !double.IsInfinity(W) && !double.IsInfinity(H);
        /// <summary>
        /// b may stick out by up to tol on every side and still count as inside.
        /// </summary>
        public bool Contains(Box b, double tol) => b.X0 >= X0 - tol && b.Y0 >= Y0 - tol && b.X1 <= X1 + tol && b.Y1 <= Y1 + tol;
        /// <summary>
        /// Uses strict comparisons, so boxes that only touch along an edge still intersect.
        /// </summary>
        public bool Intersects(Box b) => !(b.X1 < X0 || b.X0 > X1 || b.Y1 < Y0 || b.Y0 > Y1);
        public Box Inflate(double d) => new(X0 - d, Y0 - d, X1 + d, Y1 + d);
    }

    /// <summary>객체 하나의 상자 - 경계가 없거나 NaN 이거나 예외가 나면 null(그 객체만 빠진다).</summary>
    private static Box? BoxOf(CadEntityBase e)
    {
        try
        {
            // Reads the points the library fills during bounds calculation; PlanSheets runs
            // GetBounds before calling this method.
            var pts = e.Bounds;
            if (pts is null || pts.Count == 0) return null;
            // Starts from inverted extremes so the first point sets all four sides.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in pts)
            {
                // One NaN coordinate drops the whole entity rather than producing a partial box.
                if (double.IsNaN(p.X) || double.IsNaN(p.Y)) return null;
                if (p.X < x0) x0 = p.X;
                if (p.X > x1) x1 = p.X;
                if (p.Y < y0) y0 = p.Y;
                if (p.Y > y1) y1 = p.Y;
            }
            // A single point yields a zero-size box that is returned, not null, but has Valid
            // false.
            return new Box(x0, y0, x1, y1);
        }
        catch { return null; }
    }

    /// <summary>
    /// Null boxes are skipped; with none left the result is the inverted MaxValue/MinValue box,
    /// whose Valid is false.
    /// </summary>
    private static Box Union(IEnumerable<Box?> boxes)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var bo in boxes)
        {
            if (bo is not { } b) continue;
            if (b.X0 < x0) x0 = b.X0;
            if (b.Y0 < y0) y0 = b.Y0;
            if (b.X1 > x1) x1 = b.X1;
            if (b.Y1 > y1) y1 = b.Y1;
        }
        return new Box(x0, y0, x1, y1);
    }

    /// <summary>1mm 가 도면 단위(<see cref="Image.UnitType"/>)로 얼마인지. 모르는 단위는 픽셀(96dpi)로 본다.</summary>
    private static double MmToDrawingUnit(UnitType u) => u switch
    {
        UnitType.Millimeter => 1,
        UnitType.Centimenter => 0.1,
        UnitType.Decimeter => 0.01,
        UnitType.Meter => 0.001,
        UnitType.Decameter => 0.0001,
        UnitType.Hectometer => 1e-5,
        UnitType.Kilometer => 1e-6,
        UnitType.Micrometer => 1000,
        UnitType.Nanometer => 1e6,
        UnitType.Angstrom => 1e7,
        UnitType.Inch => 1 / 25.4,
        UnitType.Foot => 1 / 304.8,
        UnitType.Yard => 1 / 914.4,
        UnitType.Mile => 1 / 1609344.0,
        UnitType.Mil => 1000 / 25.4,
        UnitType.MicroInch => 1e6 / 25.4,
        UnitType.Point => 72 / 25.4,
        _ => 96 / 25.4,
    };

    /// <summary>글꼴 폴더의 .shx 전부와 큰글꼴(bigfont) 코드 페이지. 없으면 null.</summary>
    private static (string[]? fonts, List<ShxCodePage>? codePages) ResolveShx(string dir)
    {
        // A missing or empty folder leaves both results null, so Raster keeps the library's
        // default SHX handling.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return (null, null);
        // Only the folder's top level is searched; the array holds full paths that are later
        // handed to the renderer as they are.
        var all = Directory.GetFiles(dir, "*.shx");
        if (all.Length == 0) return (null, null);
        var cps = new List<ShxCodePage>();
        foreach (var f in all)
        {
            try
            {
                // Only the first 32 bytes of the header are checked; a file whose header contains
                // "bigfont" in any case is registered as a big font with the CP949 code page.
                var bytes = new byte[32];
                // A shorter read leaves the remaining bytes zero, which do not affect the text
                // search.
                using (var fs = File.OpenRead(f)) fs.Read(bytes, 0, bytes.Length);
                if (Encoding.ASCII.GetString(bytes).Contains("bigfont", StringComparison.OrdinalIgnoreCase))
                    cps.Add(new ShxCodePage(Path.GetFileName(f), CodePages.CP949));
            }
            catch { }
        }
        // The code page list is null rather than empty when no file is a big font, so Raster does
        // not set it.
        return (all, cps.Count > 0 ? cps : null);
    }

    // ---------------------------------------------------------------- 도곽 묶음·시트

    private sealed class Sheet
    {
        /// <summary>null = 도면 전체.</summary>
        public List<CadEntityBase>? Entities;
        /// <summary>
        /// "Model" makes Apply swap in Entities before drawing; paper-layout sheets use the layout
        /// name and are drawn through the Layouts option, and non-CAD images use an empty name.
        /// </summary>
        public string Layout = "Model";
        /// <summary>
        /// Defaults to √2 ≈ 1.414, the A-series ratio, until a real paper size or extent is known.
        /// </summary>
        public double AspectWH = Math.Sqrt(2.0);   // 너비/높이
        public string Label = string.Empty;
    }

    // ---------------------------------------------------------------- 한 변환

    private sealed class Job
    {
        private readonly WorkerJobArgs _args;
        private readonly CadJobOptions _o;
        private readonly Image _image;
        private readonly CadImage? _cad;
        private readonly ServerJobResult _res;
        private readonly CancellationTokenSource _cts;
        private readonly DateTime _deadline;
        /// <summary>
        /// Converts PDF page sizes from millimetres into drawing units for PageWidth and
        /// PageHeight, because PDF saves use those units.
        /// </summary>
        private readonly double _mmToUnit;
        private readonly string[]? _shxFonts;
        private readonly List<ShxCodePage>? _shxCodePages;
        /// <summary>
        /// Keyed by .ctb file name, ignoring case; a stored null means the file was already
        /// searched for and not found, so the bundle is not searched again.
        /// </summary>
        private readonly Dictionary<string, (string fileName, byte[] data)?> _ctbCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Filled only when PlanSheets computes bounds; its indices line up with the boxes list
        /// used by every frame and trimming method.
        /// </summary>
        private List<CadEntityBase>? _all;     // Model 객체 원본(시트마다 갈아 낀 뒤 되돌린다)
        /// <summary>
        /// True while _cad.Entities holds a sheet's subset instead of the full list; Apply and Run
        /// use it to know when to restore.
        /// </summary>
        private bool _swapped;
        /// <summary>
        /// Ensures the whole-model fit recomputes the size only once per job.
        /// </summary>
        private bool _fitDone;

        /// <summary>
        /// _cad is null for images that are not CAD drawings; those skip the reference and font
        /// checks and paper-layout planning.
        /// </summary>
        public Job(WorkerJobArgs args, Image image, ServerJobResult res, CancellationTokenSource cts, DateTime deadline)
        {
            _args = args;
            _o = args.Cad;
            _image = image;
            _cad = image as CadImage;
            _res = res;
            _cts = cts;
            _deadline = deadline;
            _mmToUnit = MmToDrawingUnit(image.UnitType);
            (_shxFonts, _shxCodePages) = ResolveShx(_o.ShxDir);
        }

        /// <summary>
        /// Order matters: the checks read the untouched drawing, planning decides the sheets, and
        /// the finally block puts back the full entity list that Apply may have swapped out.
        /// </summary>
        public void Run(bool tiles, string outExt)
        {
            var sw = Stopwatch.StartNew();
            if (_cad is not null)
            {
                // Both checks add warnings to the result before any page is drawn.
                CheckXrefs();
                CheckFonts();
            }
            // Every branch of PlanSheets returns at least one sheet, which RenderImage relies on
            // when it takes sheets[0].
            var sheets = PlanSheets();
            Log($"쪽 {sheets.Count} 정함 ({sw.ElapsedMilliseconds}ms)");
            try
            {
                if (tiles) RenderTiles(sheets);
                else if (outExt == ".pdf") RenderPdf(sheets);
                else RenderImage(sheets[0], outExt);
            }
            finally
            {
                // Restores the model list even when rendering throws, so the shared image is left
                // with its own entities.
                if (_swapped && _cad is not null && _all is not null)
                {
                    _cad.Entities = _all;
                    _swapped = false;
                }
            }
            // Reports the process peak working set in megabytes, not only this job's memory use.
            Log($"끝 {sw.ElapsedMilliseconds}ms · 쪽 {sheets.Count} · 메모리 최대 {Process.GetCurrentProcess().PeakWorkingSet64 / (1024 * 1024)}MB");
        }

        // ------------------------------------------------------ 쪽을 정한다

        private List<Sheet> PlanSheets()
        {
            // Non-CAD images become one sheet with the pixel aspect ratio; the empty layout name
            // keeps Raster from selecting a layout.
            if (_cad is null)
            {
                // CAD 가 아닌 형식 - 한 쪽.
                var ar = _image.Height > 0 ? (double)_image.Width / _image.Height : Math.Sqrt(2.0);
                return new List<Sheet> { new() { Layout = string.Empty, AspectWH = ar, Label = "전체" } };
            }

            // 1 종이 배치 - 객체가 있고 잉크가 있는 배치(탭 순서).
            var paper = PaperSheets();
            // Inked paper layouts take precedence, and frame detection is then skipped entirely.
            if (paper.Count > 0) return paper;

            // With neither frame detection nor fitting requested, the bounds pass is skipped; the
            // sheet keeps Entities null and uses the image's stored extents.
            if (!_o.Sheets && !_o.Fit)
                return new List<Sheet> { new() { AspectWH = ExtentAspect(), Label = "모델" } };

            // Checks the token before the bounds calculation, which may take a long time.
            Token();
            var boundsClock = Stopwatch.StartNew();
            // GetBounds runs on a pool thread so the wait can be capped by the remaining time; the
            // call itself receives no token, and the wait gives up after the remaining time but
            // does not stop the task.
            var gTask = Task.Run(() => { _cad.GetBounds(); });
            if (!gTask.Wait(RemainingMs()))
            {
                // The worker asks to be retired before the job is aborted, because the bounds task
                // may still be running in the background.
                ServerLoop.RequestRetire("도면 경계 계산이 상한을 넘겨 버렸다");
                throw new OperationCanceledException("도면 경계 계산(GetBounds)이 상한을 넘겼다");
            }
            // Snapshot of the model entities; boxes is built in the same order, so index i means
            // the same object everywhere below.
            _all = _cad.Entities.ToList();
            var boxes = _all.Select(BoxOf).ToList();
            // Logs, by type name, how many entities have no usable box; those entities are left
            // out of frames and trimmed sheets.
            LogUnknownBounds(boxes);
            Log($"경계 계산 {boundsClock.ElapsedMilliseconds}ms · 객체 {_all.Count}");
            Token();

            // 2 도곽을 찾는다.
            if (_o.Sheets)
            {
                // Frames are searched only when the Sheets option is set; with only Fit set, the
                // code goes straight to the single trimmed sheet.
                var frames = FindFrames(boxes);
                if (frames.Count > 0)
                    return FrameSheets(frames, boxes);
            }

            // 3 전체를 한 쪽에 - 동떨어진 객체가 있으면 빼고 그 범위로 맞춘다.
            var s = new Sheet { Label = "모델" };
            // Null means no trimming applies, and the sheet keeps Entities null so the whole model
            // is drawn.
            var trimmed = TrimOutliers(boxes);
            Box ext;
            if (trimmed is not null)
            {
                s.Entities = trimmed.Value.keep;
                ext = trimmed.Value.box;
                _res.AddWarn("partial", 1, new[] { $"동떨어진 객체 {trimmed.Value.dropped}개를 빼고 그렸다" });
            }
            else
            {
                ext = Union(boxes);
            }
            // Falls back to the image's own extents when no entity had a usable box.
            s.AspectWH = ext.Valid ? ext.W / ext.H : ExtentAspect();
            return new List<Sheet> { s };
        }

        /// <summary>한 배치를 작게 그려 본 어두운 화소 비율. 그리기에 실패하면 0.</summary>
        private double InkRatio(Sheet s)
        {
            try
            {
                // A test render with a 400 px long edge; an aspect ratio of 1.414 gives 400×283.
                var (iw, ih) = PxSize(s, 400);
                using var ms = new MemoryStream();
                var ras = Raster(s, iw, ih);
                // Set after Raster, so it also overrides the object-colour mode a .ctb would
                // select; ink then means any dark pixel, whatever the object colours.
                ras.DrawType = CadDrawTypeMode.UseDrawColor;     // 잉크 판정은 단색으로
                _image.Save(ms, Opts(new PngOptions(), ras));
                // Loads the PNG as grey bytes; a pixel below 128 counts as ink.
                var (gray, pw, ph) = Pixels.Load(ms.ToArray(), true);
                int ink = 0;
                foreach (var b in gray) if (b < 128) ink++;
                // For example, 340 dark pixels out of 400×283 = 113200 give 0.3%, exactly the
                // cutoff PaperSheets uses; Math.Max guards against zero dimensions.
                return (double)ink / Math.Max(1, pw * ph);
            }
            catch (Exception ex) when (!CadConverter.IsTimeout(ex))
            {
                // Timeouts propagate and abort the job; any other render error makes the layout
                // count as empty, so it is dropped.
                Log($"배치 '{s.Layout}' 미리 그리기 실패({ex.GetType().Name}) - 버린다");
                return 0;
            }
        }

        /// <summary>
        /// Only called when _cad is set; uses the image's stored extents, not the per-entity boxes.
        /// </summary>
        private double ExtentAspect()
        {
            var w = _cad!.MaxPoint.X - _cad.MinPoint.X;
            var h = _cad.MaxPoint.Y - _cad.MinPoint.Y;
            return w > 0 && h > 0 ? w / h : Math.Sqrt(2.0);
        }

        private List<Sheet> PaperSheets()
        {
            var res = new List<Sheet>();
            // With no layouts, the result is an empty list and PlanSheets falls through to model
            // sheets.
            if (_cad!.Layouts is null) return res;

            // 배치의 블록 핸들로 객체를 찾기 위한 표.
            var byHandle = new Dictionary<string, CadBlockEntity>(StringComparer.OrdinalIgnoreCase);
            // Maps each block table record handle to its block, so a layout whose own entity list
            // is empty can borrow its block's entities.
            var blocks = _cad.BlockEntities;
            if (blocks is not null)
                foreach (DictionaryEntry kv in blocks)
                    if (kv.Value is CadBlockEntity be)
                    {
                        var h = be.CadBlockTableObject?.ObjectHandle;
                        if (!string.IsNullOrEmpty(h)) byHandle[h!] = be;
                    }

            // Only layouts with a positive tab order are considered, in tab order, so PDF pages
            // follow the tabs.
            foreach (var l in _cad.Layouts.Values
                .Where(l => l.TabOrder > 0)
                .OrderBy(l => l.TabOrder))
            {
                IEnumerable<CadEntityBase>? ents = null;
                // Reading a layout's entities may throw; that is treated as an empty list and the
                // block lookup is tried.
                try { ents = l.Entities; } catch { }
                if (ents is null || !ents.Any())            // 배치 목록이 비었으면 블록에서
                {
                    var h = l.BlockTableRecordHandle;
                    if (!string.IsNullOrEmpty(h) && byHandle.TryGetValue(h, out var be)) ents = be.Entities;
                }
                // Viewports are not counted; a layout needs at least two other entities before it
                // is test-rendered.
                int n = ents is null ? 0 : ents.Count(e => e is not CadViewport);   // 뷰포트 제외
                if (n < 2) continue;

                double pw = l.PlotPaperSize?.Width ?? 0, ph = l.PlotPaperSize?.Height ?? 0;
                // A 90° or 270° plot rotation swaps the paper edges, so a 297×420 portrait setting
                // becomes a 420×297 landscape page.
                if (l.PlotRotation is CadPlotRotation.TwoHundredAndSeventy or CadPlotRotation.Ninety) (pw, ph) = (ph, pw);
                var ar = pw > 0 && ph > 0 ? pw / ph : Math.Sqrt(2.0);
                var s = new Sheet { Layout = l.LayoutName, AspectWH = ar, Label = $"배치 '{l.LayoutName}'" };
                // Each candidate layout is rendered once at small size here, which adds time for
                // drawings with many tabs.
                var ink = InkRatio(s);
                Log($"종이 배치 '{l.LayoutName}' 객체 {n} · 용지 {pw:F0}×{ph:F0} · 잉크 {ink:P2}");
                // Layouts with less than 0.3% dark pixels are treated as blank tabs.
                if (ink >= 0.003) res.Add(s);                     // 빈 탭은 쪽으로 세지 않는다
            }
            return res;
        }

        private List<(Box box, string via)> FindFrames(List<Box?> boxes)
        {
            // boxes must be index-aligned with _all; each loop below reads ents[i] and boxes[i]
            // together.
            var ents = _all!;
            var all = Union(boxes);
            if (!all.Valid) return new List<(Box, string)>();
            // Base tolerance is 0.5% of the drawing's longer side, so 100000 units give 500.
            var tol = Math.Max(all.W, all.H) * 0.005;

            // 1 블록: INSERT 이름마다 도곽 비율에 드는 상자를 모은다. 이름이 명판 같은 INSERT 상자는 따로 둔다.
            var groups = new Dictionary<string, List<Box>>(StringComparer.Ordinal);
            var titleInserts = new List<Box>();
            for (int i = 0; i < ents.Count; i++)
            {
                if (ents[i] is not CadInsertObject ins) continue;
                if (boxes[i] is not { } b) continue;
                // Inserts smaller than 0.05 × tol (0.025% of the drawing) are ignored.
                if (Math.Max(b.W, b.H) < tol * 0.05) continue;
                var name = ins.Name ?? string.Empty;
                // Title-like inserts are collected whatever their shape; FrameLike later uses them
                // to accept rectangles with unusual ratios.
                if (TitleName.IsMatch(name)) titleInserts.Add(b);
                var ratio = b.Ratio;
                // Only inserts with a long-to-short ratio between 1.25 and 1.65 can be frames.
                if (ratio < 1.25 || ratio > 1.65) continue;      // 도곽 비율(A계열 1.414) 근처만
                if (!groups.TryGetValue(name, out var g)) groups[name] = g = new List<Box>();
                g.Add(b);
            }
            var kept = new List<(Box box, string via)>();
            var knownAll = boxes.Count(b => b is not null);
            // A frame counts its own box as inside, hence the −1; the group passes when its frames
            // together hold at least max(10, known/50) objects, for example 60 objects when 3000
            // are known.
            bool FarOut(List<Box> frames)
                => frames.Sum(f => CountInside(f, boxes) - 1) >= Math.Max(10, knownAll / 50);
            // A name qualifies when it has at least two frame-shaped inserts, or one title-like
            // name, and enough objects inside.
            var picked = groups.Where(g => (g.Value.Count >= 2 || TitleName.IsMatch(g.Key)) && FarOut(g.Value)).ToList();
            // With exactly one insert name and nothing picked, its first box still qualifies when
            // it holds at least 10 objects and covers at least 20% of the total area.
            if (picked.Count == 0 && groups.Count == 1)
            {
                var only = groups.First();
                var first = only.Value[0];
                if (CountInside(first, boxes) >= 10 && first.Area >= all.Area * 0.2)
                    picked.Add(only);
            }
            // Groups with more inserts come first, then groups with larger average area, and
            // within a group larger boxes come first; a box overlapping an already kept frame by
            // more than 10% of the smaller one is skipped.
            foreach (var g in picked.OrderByDescending(g => g.Value.Count).ThenByDescending(g => g.Value.Average(b => b.Area)))
                foreach (var b in g.Value.OrderByDescending(b => b.Area))
                    if (!kept.Any(k => Overlaps(k.box, b))) kept.Add((b, $"블록 '{g.Key}'"));

            // 2 닫힌 사각형 폴리선, 그래도 없으면 선 가닥으로 그린 사각형.
            if (kept.Count == 0)
            {
                // Fallback 1 uses closed, axis-aligned rectangle polylines whose longer side is at
                // least tol and which hold at least max(10, total/100) objects.
                var total = boxes.Count(b => b is not null);
                var raw = new List<(Box box, string via)>();
                for (int i = 0; i < ents.Count; i++)
                {
                    if (ents[i] is not CadLwPolyline pl) continue;
                    if (boxes[i] is not { } b) continue;
                    if (Math.Max(b.W, b.H) >= tol && IsRect(pl)) raw.Add((b, "사각형"));
                }
                // Only runs when no block frame was kept; AddFromRects appends to kept.
                AddFromRects(raw, Math.Max(10, total / 100));
                // Fallback 2 pairs loose lines into rectangles and needs at least max(10,
                // total/20) objects inside, so 150 objects when 3000 are known.
                if (kept.Count == 0) AddFromRects(GridRects(boxes, tol), Math.Max(10, total / 20));
            }
            if (kept.Count > 0)
                Log($"도곽 {kept.Count}개: {string.Join(" · ", kept.GroupBy(k => k.via).Select(g => $"{g.Key}×{g.Count()}"))}");
            return kept;

            // 도곽 비율이거나, 조금 벗어나도 안에 명판 INSERT 가 있으면 도곽으로 본다.
            bool FrameLike((Box box, string via) r)
            {
                // A ratio of 1.36–1.5 passes on its own; 1.15–1.9 passes only when a title-like
                // insert lies inside within 0.5% tolerance.
                var ratio = r.box.Ratio;
                if (ratio >= 1.36 && ratio <= 1.5) return true;
                return ratio > 1.15 && ratio < 1.9 && titleInserts.Any(t => r.box.Contains(t, Math.Max(r.box.W, r.box.H) * 0.005));
            }

            void AddFromRects(IEnumerable<(Box box, string via)> rects, int minInside)
            {
                // Larger candidates are tried first, and any candidate inside an already kept
                // frame, within 1% tolerance, is dropped, so inner borders of one frame are not
                // split into extra sheets.
                foreach (var r in rects.Where(FrameLike).Where(r => CountInside(r.box, boxes) >= minInside).OrderByDescending(r => r.box.Area))
                    if (!kept.Any(k => k.box.Contains(r.box, Math.Max(k.box.W, k.box.H) * 0.01))) kept.Add(r);
            }
        }

        private static int CountInside(Box f, List<Box?> boxes)
        {
            // Tolerance is 0.5% of the frame's longer side; the frame's own box is included in the
            // count.
            var tol = Math.Max(f.W, f.H) * 0.005;
            int c = 0;
            foreach (var x in boxes)
                if (x is { } b && f.Contains(b, tol)) c++;
            return c;
        }

        private static bool Overlaps(Box a, Box b)
        {
            var iw = Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0);
            var ih = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0);
            // The shared area must exceed 10% of the smaller box. Two 100×70 boxes offset by 95 in
            // x share 5×70 = 350, less than 700, so they do not overlap.
            return iw > 0 && ih > 0 && iw * ih > Math.Min(a.Area, b.Area) * 0.1;
        }

        private static bool IsRect(CadLwPolyline pl)
        {
            var pts = pl.Coordinates;
            if (pts is null) return false;
            int n = pts.Count;
            // 닫힘 플래그가 있는 4점, 또는 처음 점으로 돌아오는 5점(A,B,C,D,A).
            bool closed = ((int)pl.Flag & 1) != 0;
            // A 5-point outline that returns to its start counts as a closed 4-point one.
            if (n == 5 && Near(pts[0].X, pts[4].X, pts) && Near(pts[0].Y, pts[4].Y, pts)) { n = 4; closed = true; }
            if (n != 4 || !closed) return false;
            // Any non-zero bulge means an arc segment, so the outline is rejected.
            if (pl.Bugle is not null && pl.Bugle.Any(v => Math.Abs(v) > 1e-9)) return false;       // 호가 섞이면 도곽이 아니다
            for (int i = 0; i < 4; i++)                                                            // 가로·세로 변만 있다
            {
                var a = pts[i]; var b = pts[(i + 1) % 4];
                // Each edge must keep X or Y constant within tolerance, so rotated rectangles are
                // rejected.
                if (!Near(a.X, b.X, pts) && !Near(a.Y, b.Y, pts)) return false;
            }
            return true;
        }

        private static bool Near(double a, double b, List<Cad2DPoint> pts)
        {
            // Tolerance is 1e-4 of the outline's larger spread plus 1e-9; a 420×297 outline allows
            // 0.042. It is recomputed over all points on each call.
            var tolRel = Math.Max(pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Y) - pts.Min(p => p.Y)) * 1e-4;
            return Math.Abs(a - b) <= tolRel + 1e-9;
        }

        /// <summary>선 가닥으로 그린 도곽을 사각형으로 짝짓는다 - 세로선 두 개와 그 사이를 가로지르는 가로선의 처음·끝.</summary>
        private IEnumerable<(Box box, string via)> GridRects(List<Box?> boxes, double minSide)
        {
            var ents = _all!;
            var hs = new List<Box>();
            var vs = new List<Box>();
            for (int i = 0; i < ents.Count; i++)
            {
                if (ents[i] is not CadLine) continue;
                if (boxes[i] is not { } b) continue;
                // A line is horizontal when its height is at most 1e-4 of its width, and it must
                // be at least 4 × minSide long; minSide is FindFrames' tol, so this means 2% of
                // the drawing's longer side.
                if (b.H <= b.W * 1e-4 && b.W >= minSide * 4) hs.Add(b);
                else if (b.W <= b.H * 1e-4 && b.H >= minSide * 4) vs.Add(b);
            }
            // More than 120 lines either way gives no rectangles, because the search below tries
            // every pair of verticals against every horizontal.
            if (hs.Count > 120 || vs.Count > 120) yield break;
            vs.Sort((a, b) => a.X0.CompareTo(b.X0));
            hs.Sort((a, b) => a.Y0.CompareTo(b.Y0));
            for (int i = 0; i < vs.Count; i++)
            for (int j = i + 1; j < vs.Count; j++)
            {
                var l = vs[i]; var r = vs[j];
                // The left edges of both vertical lines mark the rectangle's sides.
                var x0 = l.X0; var x1 = r.X0;
                if (x1 - x0 < minSide * 4) continue;
                // Only the height both vertical lines share can be framed by horizontals.
                var y0 = Math.Max(l.Y0, r.Y0); var y1 = Math.Min(l.Y1, r.Y1);
                if (y1 - y0 < minSide * 4) continue;
                // Horizontals may miss the shared span or the side lines by 0.3% of the
                // candidate's longer side.
                var tol = Math.Max(x1 - x0, y1 - y0) * 0.003;
                Box? top = null, bot = null;
                foreach (var h in hs)
                {
                    if (h.Y0 < y0 - tol || h.Y0 > y1 + tol) continue;
                    if (h.X0 > x0 + tol || h.X1 < x1 - tol) continue;
                    // Because hs is sorted by Y0 ascending, top keeps the lowest matching line and
                    // bot the highest, so the box spans from the first to the last crossing
                    // horizontal.
                    top ??= h; bot = h;
                }
                // Every pair of verticals can give a rectangle, so nested candidates are expected;
                // AddFromRects keeps the largest of them.
                if (top is { } t && bot is { } b && b.Y0 - t.Y0 >= minSide * 4)
                    yield return (new Box(x0, t.Y0, x1, b.Y0), "사각형(선)");
            }
        }

        /// <summary>도곽별로 안의 객체를 모아 시트로 낸다 - 위 행부터, 행 안에서는 왼쪽부터. 어느 도곽에도 안 드는 객체가 10% 넘으면 전체 쪽을 하나 더 낸다.</summary>
        private List<Sheet> FrameSheets(List<(Box box, string via)> frames, List<Box?> boxes)
        {
            var ents = _all!;
            var rows = new List<List<(Box box, string via)>>();
            // Frames are taken from the highest centre Y down, which is top first in drawing
            // coordinates.
            foreach (var f in frames.OrderByDescending(f => f.box.CY))
            {
                // A frame joins the first row whose first frame's centre is within half this
                // frame's height; with height 297, centres 1000 and 900 differ by 100 < 148.5, so
                // they share a row.
                var row = rows.FirstOrDefault(r => Math.Abs(r[0].box.CY - f.box.CY) < f.box.H / 2);
                if (row is null) rows.Add(row = new List<(Box, string)>());
                row.Add(f);
            }
            // Within a row, sheets run left to right by left edge.
            var ordered = rows.SelectMany(r => r.OrderBy(f => f.box.X0)).ToList();

            var inAny = new bool[ents.Count];
            var res = new List<Sheet>();
            foreach (var f in ordered)
            {
                var tol = Math.Max(f.box.W, f.box.H) * 0.005;
                var inside = new List<CadEntityBase>();
                for (int i = 0; i < ents.Count; i++)
                {
                    if (boxes[i] is not { } b) continue;
                    // Overlapping or nested frames can each receive the same entity; inAny only
                    // records that it landed somewhere.
                    if (f.box.Contains(b, tol)) { inside.Add(ents[i]); inAny[i] = true; }
                }
                // Sheet labels read like "<via> 2/5", numbered in reading order.
                res.Add(new Sheet { Entities = inside, AspectWH = f.box.W / f.box.H, Label = $"{f.via} {res.Count + 1}/{ordered.Count}" });
            }
            var known = boxes.Count(b => b is not null);
            var stray = Enumerable.Range(0, ents.Count).Count(i => boxes[i] is not null && !inAny[i]);
            Log($"도곽 밖 객체 {stray}/{known}");
            // More than 10% of known objects outside every frame adds one extra sheet; with 1000
            // known objects, 101 outside is enough.
            if (known > 0 && stray > known * 0.1)
            {
                var all = Union(boxes);
                // The extra sheet carries the full snapshot as its Entities, so Apply swaps it in
                // like any frame subset.
                res.Add(new Sheet { Entities = ents, AspectWH = all.Valid ? all.W / all.H : Math.Sqrt(2.0), Label = "전체(도곽 밖 포함)" });
                _res.AddWarn("partial", 1, new[] { $"어느 도곽에도 들지 않은 객체 {stray}/{known}개 - 마지막 쪽(판 전체)에만 나온다" });
            }
            return res;
        }

        /// <summary>중심점 분포의 가운데(양끝 0.5%씩 뺀) 범위를 5% 넓힌 창 밖 객체를 뺀다. 뺀 것이 1% 이하이고
        /// 전체 범위가 남긴 범위의 4배 이상일 때만 쓴다 - 아니면 null.</summary>
        private (List<CadEntityBase> keep, Box box, int dropped)? TrimOutliers(List<Box?> boxes)
        {
            // Only entities with a box take part; the rest are neither kept nor counted as
            // dropped.
            var known = Enumerable.Range(0, boxes.Count).Where(i => boxes[i] is not null).ToList();
            // Below 200 known entities no trimming is tried.
            if (known.Count < 200) return null;
            var xs = known.Select(i => boxes[i]!.Value.CX).OrderBy(v => v).ToList();
            var ys = known.Select(i => boxes[i]!.Value.CY).OrderBy(v => v).ToList();
            // With 1000 known entities, lo = 5 and hi = 994, so 0.5% of centres are cut from each
            // end; X and Y are sorted separately.
            int lo = (int)(known.Count * 0.005);
            int hi = known.Count - 1 - lo;
            var win = new Box(xs[lo], ys[lo], xs[hi], ys[hi]);
            // The window grows by 5% of its longer side on every side.
            win = win.Inflate(Math.Max(win.W, win.H) * 0.05);
            var ext = Union(boxes);

            var keep = new List<CadEntityBase>();
            var keptBoxes = new List<Box?>();
            int dropped = 0;
            foreach (var i in known)
            {
                // An entity stays if its box touches the window at all, so large objects reaching
                // outside are kept.
                if (win.Intersects(boxes[i]!.Value)) { keep.Add(_all![i]); keptBoxes.Add(boxes[i]); }
                else dropped++;
            }
            var keepExt = Union(keptBoxes);
            // Trimming applies only when something was dropped, at most 1% of known entities were
            // dropped, and the full extent is at least four times the area of what remains;
            // otherwise null.
            if (dropped == 0 || dropped > known.Count * 0.01 || !keepExt.Valid || ext.Area < keepExt.Area * 4) return null;
            Log($"동떨어진 객체 {dropped}개 뺌 - 범위 {ext.W:F0}×{ext.H:F0} → {keepExt.W:F0}×{keepExt.H:F0}");
            return (keep, keepExt, dropped);
        }

        private void LogUnknownBounds(List<Box?> boxes)
        {
            // Grouped by entity type name and sorted, so the log line is stable between runs.
            var missing = new SortedDictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < boxes.Count; i++)
                if (boxes[i] is null)
                {
                    var t = _all![i].GetType().Name;
                    missing[t] = missing.TryGetValue(t, out var c) ? c + 1 : 1;
                }
            if (missing.Count > 0)
                Log("경계 모름(쪽에서 빠짐): " + string.Join(" · ", missing.Select(kv => $"{kv.Key} {kv.Value}")));
        }

        /// <summary>이 시트를 그릴 준비 - Model 시트만 Entities 를 갈아 낀다.</summary>
        private void Apply(Sheet s)
        {
            if (_cad is null) return;
            // Paper-layout and non-model sheets return here, because Raster selects their layout
            // instead.
            if (s.Layout != "Model") return;                           // 종이 배치는 Layouts 옵션으로 그린다
            if (s.Entities is not null)
            {
                // The sheet's subset replaces the model list, and the size is recomputed so the
                // render fits only these entities.
                _cad.Entities = s.Entities;
                _cad.UpdateSize(true);
                _swapped = true;
            }
            else if (_swapped)
            {
                // A whole-model sheet that follows a swapped sheet gets the full snapshot back.
                _cad.Entities = _all!;
                _cad.UpdateSize(true);
                _swapped = false;
            }
            else if (_o.Fit && !_fitDone && _all is not null)
            {
                // 전체 한 쪽 - 범위를 한 번 다시 계산한다.
                _cad.UpdateSize(true);
                // Only with Fit set and a bounds snapshot taken; the size is recomputed once for
                // the untouched model list.
                _fitDone = true;
            }
        }

        /// <summary>그리기 옵션 - 쪽 크기, 색 방식, 배치, 품질, .shx 글꼴, 출력 스타일(.ctb).</summary>
        private CadRasterizationOptions Raster(Sheet s, float w, float h)
        {
            // PageWidth and PageHeight are drawing units for PDF saves and pixels for picture
            // saves, depending on the caller.
            var ro = new CadRasterizationOptions
            {
                PageWidth = w,
                PageHeight = h,
                BackgroundColor = Color.White,
                AutomaticLayoutsScaling = true,
                DrawType = _o.Mono ? CadDrawTypeMode.UseDrawColor : CadDrawTypeMode.UseObjectColor,   // 단색=검정, 색상=객체 색
                DrawColor = Color.Black,
            };
            // 종이 배치 시트는 그 배치로 그린다.
            if (s.Layout.Length > 0) ro.Layouts = new[] { s.Layout };
            // Low quality lowers arc, hatch, text, OLE and object precision together.
            if (_o.QualityLow) ro.Quality = new RasterizationQuality
            {
                Arc = RasterizationQualityValue.Low,
                Hatch = RasterizationQualityValue.Low,
                Text = RasterizationQualityValue.Low,
                Ole = RasterizationQualityValue.Low,
                ObjectsPrecision = RasterizationQualityValue.Low,
            };
            if (_shxFonts is not null) ro.ShxFonts = _shxFonts;
            if (_shxCodePages is not null) ro.ShxCodePages = _shxCodePages;
            var ctb = FindCtb(s);
            if (ctb is not null)
            {
                ro.CtbSources = new Dictionary<string, Stream>(StringComparer.OrdinalIgnoreCase)
                    { [ctb.Value.fileName] = new MemoryStream(ctb.Value.data) };
                // A found .ctb switches to object colours, which overrides the Mono setting chosen
                // above.
                ro.DrawType = CadDrawTypeMode.UseObjectColor;
            }
            return ro;
        }

        private T Opts<T>(T o, CadRasterizationOptions ro) where T : ImageOptionsBase
        {
            o.VectorRasterizationOptions = ro;
            // RemainingMs throws if the token has already fired, so each save also checks for
            // cancellation before it starts.
            o.Timeout = RemainingMs();
            o.CancellationToken = _cts.Token;
            return o;
        }

        /// <summary>비율을 지켜 긴 변이 longPx 인 픽셀 크기.</summary>
        private static (int w, int h) PxSize(Sheet s, int longPx)
        {
            // Aspect ratios outside (0, 1000) fall back to √2. For example, a 2000 px long edge
            // with ratio 0.5 gives (1000, 2000).
            double ar = s.AspectWH > 0 && s.AspectWH < 1000 ? s.AspectWH : Math.Sqrt(2.0);
            return ar >= 1 ? (longPx, Math.Max(1, (int)Math.Round(longPx / ar)))
                           : (Math.Max(1, (int)Math.Round(longPx * ar)), longPx);
        }

        // ------------------------------------------------------ PDF - 쪽 = 긴 변 420mm

        private (float w, float h, double mmW, double mmH) PdfPageSize(Sheet s)
        {
            double ar = s.AspectWH > 0 && s.AspectWH < 1000 ? s.AspectWH : Math.Sqrt(2.0);
            // Landscape sheets keep 420 mm width; a portrait ratio of 0.5 gives 210×420 mm.
            double mmW = ar >= 1 ? A3LongMm : A3LongMm * ar;
            double mmH = ar >= 1 ? A3LongMm / ar : A3LongMm;
            // Millimetres are converted into drawing units, so an inch drawing gets 420 / 25.4 ≈
            // 16.54 for the long edge.
            return ((float)(mmW * _mmToUnit), (float)(mmH * _mmToUnit), mmW, mmH);
        }

        private void RenderPdf(List<Sheet> sheets)
        {
            // Each sheet is saved as its own small PDF in memory and merged at the end by
            // WritePdf.
            var pages = new List<(byte[] bytes, double wMm, double hMm, bool raster)>();
            var rasterPages = new List<string>();
            for (int i = 0; i < sheets.Count; i++)
            {
                Token();
                var s = sheets[i];
                var swp = Stopwatch.StartNew();
                Apply(s);
                var (pw, ph, mmW, mmH) = PdfPageSize(s);
                byte[] bytes;
                using (var ms = new MemoryStream())
                {
                    // Apply must run before this save so a model sheet is drawn with its own
                    // subset.
                    _image.Save(ms, Opts(new PdfOptions(), Raster(s, pw, ph)));
                    bytes = ms.ToArray();
                }
                // 벡터 쪽이 상한보다 크면 그 쪽만 그림 쪽으로 바꾼다.
                bool raster = false;
                // A MaxPageBytes of 0 or less disables the limit; only the page that is too large
                // becomes a picture.
                if (_o.MaxPageBytes > 0 && bytes.Length > _o.MaxPageBytes)
                {
                    Log($"쪽 {i + 1} 벡터 {bytes.Length / 1024}KB > 상한 → 그림 쪽");
                    // The picture page keeps the vector page's millimetre size, so page sizes stay
                    // consistent in the PDF.
                    bytes = RasterPage(s, mmW, mmH);
                    raster = true;
                    rasterPages.Add((i + 1).ToString());
                }
                pages.Add((bytes, mmW, mmH, raster));
                Log($"쪽 {i + 1}/{sheets.Count} {s.Label} · {mmW:F0}×{mmH:F0}mm · {bytes.Length / 1024}KB{(raster ? " (그림)" : "")} · {swp.ElapsedMilliseconds}ms");
            }
            if (rasterPages.Count > 0)
                _res.AddWarn("raster", rasterPages.Count, rasterPages.Select(p => "쪽 " + p));
            WritePdf(pages, _args.OutputPath);
            _res.Pages = sheets.Count;
            _res.OutputPaths = new List<string> { _args.OutputPath };
        }

        /// <summary>쪽 하나를 그림 쪽으로 - 200dpi JPEG, 크기는 쪽과 같다.</summary>
        private byte[] RasterPage(Sheet s, double wMm, double hMm)
        {
            // Millimetres to pixels at 200 dpi; 420×297 mm becomes 3307×2339 px.
            int pw = (int)Math.Round(wMm / 25.4 * RasterPageDpi);
            int ph = (int)Math.Round(hMm / 25.4 * RasterPageDpi);
            Token();
            Apply(s);
            using var ms = new MemoryStream();
            _image.Save(ms, Opts(new PngOptions(), Raster(s, pw, ph)));
            // The PNG render is converted to JPEG at quality 80, with the mono flag passed
            // through.
            return Pixels.ToJpeg(ms.ToArray(), _o.Mono, 80);
        }

        private byte[] RenderPng(Sheet s, int wPx, int hPx)
        {
            Token();
            Apply(s);
            using var ms = new MemoryStream();
            _image.Save(ms, Opts(new PngOptions(), Raster(s, wPx, hPx)));
            var png = ms.ToArray();
            // 단색이면 회색 PNG 로.
            return _o.Mono ? Gray.ToGrayPng(png) : png;
        }

        /// <summary>쪽들을 한 PDF로 합친다 - 벡터 쪽은 쪽 크기를 맞추고, 그림 쪽은 JPEG 쪽으로.</summary>
        private void WritePdf(List<(byte[] bytes, double wMm, double hMm, bool raster)> pages, string outPath)
        {
            // The whole merge runs under the shared native PDF lock, so only one such block runs
            // at a time in this process.
            lock (PdfiumNative.Lock)
            {
                using var pdf = new PdfBuilder();
                for (int i = 0; i < pages.Count; i++)
                {
                    var (bytes, wMm, hMm, raster) = pages[i];
                    // Millimetres to PDF points; 420 mm becomes about 1190.6 pt.
                    var wPt = wMm / 25.4 * 72;
                    var hPt = hMm / 25.4 * 72;
                    if (raster) { pdf.AddJpegPage(bytes, wPt, hPt); continue; }
                    // The log line is written only when AddPdfPage returns true.
                    if (pdf.AddPdfPage(bytes, wPt, hPt))
                        Log($"쪽 {i + 1} 크기를 {wPt:F0}×{hPt:F0}pt 로 맞춤");
                }
                pdf.Save(outPath);
            }
        }

        // ------------------------------------------------------ 그림(PNG·JPG) 쪽 하나

        private void RenderImage(Sheet s, string outExt)
        {
            // Without a requested resolution, the long edge is 1024 px.
            var (wPx, hPx) = PxSize(s, _args.Resolution > 0 ? _args.Resolution : ConverterConstants.DefaultResolution);
            Token();
            Apply(s);
            if (outExt == ".png")
            {
                var data = RenderPng(s, wPx, hPx);
                File.WriteAllBytes(_args.OutputPath, data);
            }
            else
            {
                // JPEG output is saved directly with the requested quality; only PNG output goes
                // through the grey conversion in RenderPng.
                var jo = Opts(new JpegOptions { Quality = _args.JpegQuality }, Raster(s, wPx, hPx));
                _image.Save(_args.OutputPath, jo);
            }
            _res.Pages = 1;
            _res.OutputPaths = new List<string> { _args.OutputPath };
        }

        // ------------------------------------------------------ 타일 묶음 - 시트당 폴더 하나

        private void RenderTiles(List<Sheet> sheets)
        {
            // For tiles, OutputPath is a folder that holds one subfolder per sheet and the
            // manifest.
            var outDir = _args.OutputPath;
            Directory.CreateDirectory(outDir);
            var recs = new List<object>();
            long bytes = 0;
            for (int i = 0; i < sheets.Count; i++)
            {
                var s = sheets[i];
                var swp = Stopwatch.StartNew();
                // Folders are numbered sheet-001, sheet-002 and so on, matching the order of the
                // sheets.
                var name = $"sheet-{i + 1:D3}";
                var dir = Path.Combine(outDir, name);
                Directory.CreateDirectory(dir);

                // 전체 보기 PNG
                var (ow, oh) = PxSize(s, OverviewLongPx);
                var overview = RenderPng(s, ow, oh);
                File.WriteAllBytes(Path.Combine(dir, "overview.png"), overview);
                bytes += overview.Length;

                // 타일 원본 - 큰 그림을 그리기 전에 큰 객체 힙까지 비운다.
                var (rw, rh) = PxSize(s, TileSourcePx);
                // Compacts the large object heap once and forces a full collection before the
                // biggest render, whose long edge is 6600 or 4400 px.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                Token();
                Apply(s);
                byte[] src;
                using (var ms = new MemoryStream())
                {
                    _image.Save(ms, Opts(new PngOptions(), Raster(s, rw, rh)));
                    src = ms.ToArray();
                }
                long tileBytes = DeepZoom.Write(src, dir, "tiles", TileSize, _o.Mono);
                // Drops the reference to the large PNG so it can be collected before the next
                // sheet is rendered.
                src = Array.Empty<byte>();
                bytes += tileBytes;
                // Manifest paths are relative to the output folder; bytes is the overview size
                // plus the tile bytes for this sheet.
                recs.Add(new
                {
                    index = i + 1,
                    label = s.Label,
                    overview = $"{name}/overview.png",
                    overviewWidth = ow,
                    overviewHeight = oh,
                    dzi = $"{name}/tiles.dzi",
                    width = rw,
                    height = rh,
                    bytes = overview.Length + tileBytes,
                });
                Log($"타일 {i + 1}/{sheets.Count} {s.Label} · 전체 보기 {overview.Length / 1024}KB · 타일 {tileBytes / 1024}KB · {swp.ElapsedMilliseconds}ms");
            }

            var man = Path.Combine(outDir, "manifest.json");
            var manDoc = new Dictionary<string, object?>
            {
                ["version"] = 1,
                ["source"] = Path.GetFileName(_args.InputPath),
                ["pages"] = sheets.Count,
                ["tileSize"] = TileSize,
                ["bytes"] = bytes,
                ["sheets"] = recs,
            };
            File.WriteAllText(man, JsonSerializer.Serialize(manDoc, new JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
            _res.Pages = sheets.Count;
            // Only the manifest path is reported; the overview and tile files are found through
            // it.
            _res.OutputPaths = new List<string> { man };
        }

        // ------------------------------------------------------ 외부 참조

        /// <summary>외부 참조 블록마다 입력 파일 폴더(하위 3단)에서 같은 이름 파일을 찾고, 못 찾은 것을 경고로 낸다.</summary>
        private void CheckXrefs()
        {
            var blocks = _cad!.BlockEntities;
            if (blocks is null) return;
            var missing = new List<string>();
            int found = 0;
            foreach (DictionaryEntry kv in blocks)
            {
                if (kv.Value is not CadBlockEntity be) continue;
                // In DXF block flags, bit 4 marks an external reference and bit 8 an overlay; the
                // library's own xref flag is also checked, and errors reading it are ignored.
                bool isXref = (be.Flags & 12) != 0;
                try { isXref |= be.CadBlockTableObject?.BlockIsXRef ?? false; }
                catch { }
                if (!isXref) continue;
                var path = be.XRefPathName ?? string.Empty;
                // Slashes are unified before taking the last path part, so only the file name is
                // searched for in the bundle.
                var baseName = Path.GetFileName(path.Replace('/', '\\'));
                if (baseName.Length > 0 && FindInBundle(baseName) is not null) found++;
                else missing.Add(path.Length > 0 ? path : be.Name ?? "?");
            }
            if (found > 0) Log($"외부 참조 {found}개는 묶음에 있다");
            // Names the saved path when there is one, otherwise the block name.
            _res.AddWarn("xref", missing.Count, missing);
        }

        /// <summary>
        /// Case-insensitive substring match, so any insert or block name that merely contains one
        /// of these parts counts as title-like.
        /// </summary>
        private static readonly Regex TitleName = new(@"title|tb|border|frame|sheet|도곽|표제|타이틀|시트", RegexOptions.IgnoreCase);
        /// <summary>
        /// MText inline font codes: group 1 is f or F, group 2 the font name up to | or ;.
        /// CheckFonts treats F names as SHX files.
        /// </summary>
        private static readonly Regex InlineFont = new(@"\\([fF])([^|;\\]+)[|;]", RegexOptions.Compiled);

        /// <summary>입력 파일 폴더(하위 3단, 파일 5000개까지)에서 이름이 같은 파일을 찾는다. 없으면 null.</summary>
        private string? FindInBundle(string fileName)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_args.InputPath));
            if (dir is null) return null;
            try
            {
                int seen = 0;
                // Searches the input's folder up to three subfolder levels deep and skips folders
                // it cannot read; every call enumerates again.
                foreach (var f in Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true }))
                {
                    // Gives up after 5000 files, so a file beyond that point is reported as not
                    // found.
                    if (++seen > 5000) break;
                    if (string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase)) return f;
                }
            }
            catch { }
            return null;
        }

        /// <summary>배치의 출력 스타일(.ctb)을 입력 파일 폴더에서 찾아 읽는다(파일명별로 한 번).</summary>
        private (string fileName, byte[] data)? FindCtb(Sheet s)
        {
            if (_cad?.Layouts is null) return null;
            // An empty layout name means a model sheet, whose style sheet is read from the Model
            // layout.
            var layoutName = s.Layout.Length > 0 ? s.Layout : "Model";
            if (!_cad.Layouts.TryGetValue(layoutName, out var layout) || string.IsNullOrEmpty(layout.CurrentStyleSheet)) return null;
            var file = Path.GetFileName(layout.CurrentStyleSheet.Replace('/', '\\'));
            if (!file.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase)) return null;
            // A cached null is returned too, so a missing .ctb is searched for only once per job.
            if (_ctbCache.TryGetValue(file, out var cached)) return cached;
            var path = FindInBundle(file);
            (string fileName, byte[] data)? found = null;
            if (path is not null)
            {
                try
                {
                    found = (file, File.ReadAllBytes(path));
                    Log($"출력 스타일 '{file}' 적용({path})");
                }
                catch { }
            }
            // A read failure is cached as null as well.
            _ctbCache[file] = found;
            return found;
        }

        // ------------------------------------------------------ 글꼴 점검

        private void CheckFonts()
        {
            // Maps style name to (primary SHX name, big font name), ignoring case; a broken style
            // table leaves the map partly filled.
            var styles = new Dictionary<string, (string shx, string big)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var o in _cad!.Styles)
                    if (o is CadStyleTableObject s && s.StyleName is not null)
                    {
                        var shx = ShxName(s.PrimaryFontName);
                        // 글꼴 이름이 비었으면 XData(ACAD)의 글꼴 이름을 쓴다.
                        if (shx.Length == 0) shx = XdataFamily(s) ?? string.Empty;
                        styles[s.StyleName] = (shx, ShxName(s.BigFontName));
                    }
            }
            catch { }

            var useNonAscii = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // 한글 등 라틴 밖 글자에 쓰인 글꼴
            var useAscii = new HashSet<string>(StringComparer.OrdinalIgnoreCase);      // 라틴 글자에만 쓰인 글꼴
            void Add(string? style, string? text)
            {
                if (string.IsNullOrEmpty(text)) return;
                // Any character above '~' (0x7E) marks the text as wide, meaning Korean or other
                // non-Latin text.
                bool wide = text.Any(ch => ch > '~');
                if (style is not null && styles.TryGetValue(style, out var fs))
                {
                    // Wide text is credited to the style's big font when it has one; otherwise the
                    // primary font goes to the set matching the text.
                    if (wide && fs.big.Length > 0) useNonAscii.Add(fs.big);
                    else if (fs.shx.Length > 0) (wide ? useNonAscii : useAscii).Add(fs.shx);
                }
                // Inline font switches count as well, whatever the entity's style.
                foreach (Match m in InlineFont.Matches(text))
                {
                    var n = FixCp949(m.Groups[2].Value.Trim());
                    (wide ? useNonAscii : useAscii).Add(m.Groups[1].Value == "F" ? ShxName(n) : n);
                }
            }
            void Ents(IEnumerable<CadEntityBase>? ents)
            {
                if (ents is null) return;
                foreach (var e in ents)
                {
                    if (e is CadText t) Add(t.StyleType, t.DefaultValue);
                    else if (e is CadMText m) Add(m.TextStyleName, m.Text);
                    else if (e is CadAttrib a) Add(a.StyleType ?? a.AttributeTextStyleName, a.DefaultText);
                }
            }
            // Model entities and every block definition are scanned; layout content is reached
            // through its blocks.
            Ents(_cad!.Entities);
            var blocks = _cad.BlockEntities;
            if (blocks is not null)
                foreach (DictionaryEntry kv in blocks)
                    if (kv.Value is CadBlockEntity be) Ents(be.Entities);

            var avail = FontCatalog.Get(_shxFonts);
            // For wide text, a name ending in .shx is reported as missing even when that SHX file
            // is available; other names are missing when the catalogue lacks them.
            bool Miss(string f) => !avail.Has(f) || f.EndsWith(".shx", StringComparison.OrdinalIgnoreCase);
            var missWide = useNonAscii.Where(Miss).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // A Latin-only font already reported for wide text is not listed a second time.
            bool MissLatin(string f) => !avail.Has(f) && !missWide.Contains(f, StringComparer.OrdinalIgnoreCase);
            var missAscii = useAscii.Where(MissLatin).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            if (missWide.Count + missAscii.Count > 0)
                Log($"없는 글꼴 - 한글 등 {missWide.Count}: {string.Join(",", missWide)} · 라틴만 {missAscii.Count}: {string.Join(",", missAscii)}");
            _res.AddWarn("font", missWide.Count, missWide);
            if (missAscii.Count > 0)
            {
                // Latin-only gaps go straight into the warning details under their own key,
                // without a count.
                if (!_res.WarnDetails.TryGetValue("font-latin", out var fl)) _res.WarnDetails["font-latin"] = fl = new List<string>();
                fl.AddRange(missAscii);
            }
        }

        private static string ShxName(string? n)
        {
            n = (n ?? string.Empty).Trim();
            // Bare names gain .shx; names with an extension or non-ASCII characters stay as they
            // are. "romans" becomes "romans.shx", and "Arial.ttf" is unchanged.
            return n.Length == 0 || Path.GetExtension(n).Length > 0 || n.Any(c => c > '~') ? n : n + ".shx";
        }

        /// <summary>스타일 XData 의 ACAD 항목에서 코드 1000 인 첫 문자열(글꼴 이름)을 읽는다. 형식은 리플렉션으로만 건드린다.</summary>
        private static string? XdataFamily(CadStyleTableObject s)
        {
            try
            {
                var container = s.XdataContainer;
                // The XData types are reached only by reflection on property names; any missing
                // property yields null and the method returns null.
                var list = container?.GetType().GetProperty("Xdatas")?.GetValue(container) as IEnumerable;
                if (list is null) return null;
                foreach (var x in list)
                {
                    var nm = x.GetType().GetProperty("Name")?.GetValue(x) as string;
                    if (!string.Equals(nm, "ACAD", StringComparison.OrdinalIgnoreCase)) continue;
                    var data = x.GetType().GetProperty("DataList")?.GetValue(x) as IEnumerable;
                    if (data is null) continue;
                    foreach (var tv in data)
                    {
                        var code = tv.GetType().GetProperty("Code")?.GetValue(tv);
                        // Only the first non-empty string with group code 1000 under the ACAD
                        // entry is used.
                        if (code is null || System.Convert.ToInt32(code) != 1000) continue;
                        if (tv.GetType().GetProperty("Value")?.GetValue(tv) is string v && v.Length > 0) return FixCp949(v);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>바이트가 U+FF80..U+FFFF 로 읽힌 문자열을 CP949 로 다시 읽는다. 그 밖의 비ASCII 문자가 있으면 그대로 둔다.</summary>
        private static string FixCp949(string s)
        {
            // Only strings containing U+FF80 or above are reworked; all others are returned as
            // they are.
            if (!s.Any(c => c >= 0xFF80)) return s;
            var bytes = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Each character becomes one byte: ASCII stays, U+FFB1 becomes 0xB1; any other
                // non-ASCII character returns the original string.
                if (ch < 0x80) bytes[i] = (byte)ch;
                else if (ch >= 0xFF80) bytes[i] = (byte)(ch & 0xFF);
                else return s;
            }
            try { return Cp949.Value.GetString(bytes); }
            catch { return s; }
        }

        /// <summary>
        /// The code page provider is asked directly for code page 949, so no global encoding
        /// registration is needed.
        /// </summary>
        private static readonly Lazy<Encoding> Cp949 = new(() => CodePagesEncodingProvider.Instance.GetEncoding(949)!);

        private void Token() => _cts.Token.ThrowIfCancellationRequested();

        private int RemainingMs()
        {
            Token();
            // Throws if already cancelled; otherwise returns at least 1000 ms even near the
            // deadline, while the token still cancels at the deadline itself.
            return (int)Math.Clamp((_deadline - DateTime.UtcNow).TotalMilliseconds, 1000, int.MaxValue);
        }

        private void Log(string msg) => ServerLoop.EmitStderr("cad-send: " + msg);
    }

    // ---------------------------------------------------------------- 설치된 글꼴 목록

    private sealed class FontCatalog
    {
        private static readonly object _lock = new();
        private static FontCatalog? _system;
        private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _shx = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>시스템 글꼴(한 번만 만든다)에 .shx 목록을 더한 카탈로그.</summary>
        public static FontCatalog Get(string[]? shx)
        {
            FontCatalog sys;
            lock (_lock)
            {
                // The system catalogue is built once per process under the lock and shared by
                // every job.
                sys = _system ??= Build();
            }
            // Without SHX files the shared instance is returned as it is, so callers must not
            // change it.
            if (shx is null) return sys;
            var c = new FontCatalog();
            c._names.UnionWith(sys._names);
            // SHX names are stored as file names without extension and are matched only against
            // .shx lookups.
            foreach (var f in shx) c._shx.Add(Path.GetFileNameWithoutExtension(f));
            return c;
        }

        public bool Has(string font)
        {
            var f = font.Trim().Trim('"');
            // An empty or quote-only name counts as present.
            if (f.Length == 0) return true;
            var ext = Path.GetExtension(f);
            var stem = Path.GetFileNameWithoutExtension(f);
            // A .shx name is checked only against the SHX folder; other names match by full name
            // or by name without extension.
            if (ext.Equals(".shx", StringComparison.OrdinalIgnoreCase)) return _shx.Contains(stem);
            return _names.Contains(f) || _names.Contains(stem);
        }

        private static FontCatalog Build()
        {
            var c = new FontCatalog();
            // Scans the system fonts folder and the per-user fonts folder; a folder that cannot be
            // read is skipped.
            foreach (var dir in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
            })
            {
                try
                {
                    if (Directory.Exists(dir))
                        foreach (var f in Directory.EnumerateFiles(dir))
                            c._names.Add(Path.GetFileNameWithoutExtension(f));
                }
                catch { }
            }
            try
            {
                // Adds installed family names; an enumeration failure leaves only the file names
                // collected above.
                using var fonts = new System.Drawing.Text.InstalledFontCollection();
                foreach (var fam in fonts.Families)
                {
                    c._names.Add(fam.Name);
                    try
                    {
                        // Also adds the family names for language IDs 1033 (English) and 1042
                        // (Korean), so style names in either language match.
                        c._names.Add(fam.GetName(1033));
                        c._names.Add(fam.GetName(1042));
                    }
                    catch { }
                }
            }
            catch { }
            return c;
        }
    }
}
