/*
 * Part of the Aspose.CAD stand-in: draws a CadImage's entities (blocks placed through their
 * inserts) with SkiaSharp. The drawing's extents are fitted into PageWidth × PageHeight (pixels
 * for PNG and JPEG, points for PDF) on the background colour, in the draw colour or each object's
 * colour. The options' Timeout (milliseconds) and CancellationToken are checked between entities.
 */
using Aspose.CAD.FileFormats.Cad;
using Aspose.CAD.FileFormats.Cad.CadObjects;
using Aspose.CAD.ImageOptions;
using SkiaSharp;

namespace Aspose.CAD;

internal static class Render
{
    /// <summary>x' = A x + B y + C, y' = D x + E y + F.</summary>
    internal readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        public (double X, double Y) Apply(double x, double y) => (A * x + B * y + C, D * x + E * y + F);
        public double Scale => Math.Sqrt(Math.Abs(A * E - B * D));
        public Affine Then(Affine outer) => new(
            outer.A * A + outer.B * D, outer.A * B + outer.B * E, outer.A * C + outer.B * F + outer.C,
            outer.D * A + outer.E * D, outer.D * B + outer.E * E, outer.D * C + outer.E * F + outer.F);
    }

    public static readonly Affine Identity = new(1, 0, 0, 0, 1, 0);

    private static Affine Placement(CadInsertObject insert)
    {
        double r = insert.Rotation * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
        return new(c * insert.ScaleX, -s * insert.ScaleY, insert.Point.X, s * insert.ScaleX, c * insert.ScaleY, insert.Point.Y);
    }

    /// <summary>The polylines an entity is drawn as, in drawing coordinates after the transform.</summary>
    public static IEnumerable<List<(double X, double Y)>> Strokes(CadImage image, CadEntityBase e, Affine t, int depth = 0)
    {
        switch (e)
        {
            case CadLine line:
                yield return [t.Apply(line.Start.X, line.Start.Y), t.Apply(line.End.X, line.End.Y)];
                break;
            // The bulge values read with the polyline are not used here, so a bulged segment is
            // drawn as a straight chord between its vertices, whereas Aspose.CAD draws such a
            // segment as an arc.
            case CadLwPolyline pl when pl.Coordinates.Count > 0:
                var pts = pl.Coordinates.Select(p => t.Apply(p.X, p.Y)).ToList();
                if (((int)pl.Flag & 1) != 0) pts.Add(pts[0]);
                yield return pts;
                break;
            case CadInsertObject insert when depth < 16 && image.Block(insert.Name) is { } block:
                var inner = Placement(insert).Then(t);
                foreach (var child in block.Entities)
                    foreach (var stroke in Strokes(image, child, inner, depth + 1)) yield return stroke;
                break;
        }
    }

    /// <summary>The texts an entity shows: baseline start, height and lines, after the transform.</summary>
    public static IEnumerable<(double X, double Y, double Height, string Text, CadEntityBase Owner)> Texts(CadImage image, CadEntityBase e, Affine t, int depth = 0)
    {
        if (e is ICadPlacedText placed && placed.Shown.Length > 0)
        {
            var (x, y) = t.Apply(placed.At.X, placed.At.Y);
            var h = placed.TextHeight * t.Scale;
            var lines = placed.Shown.Split('\n');
            for (int i = 0; i < lines.Length; i++) yield return (x, y - i * h * 1.4, h, lines[i], e);
        }
        if (e is CadInsertObject insert && depth < 16)
        {
            foreach (var a in insert.Attributes)
                foreach (var text in Texts(image, a, t, depth + 1)) yield return text;
            if (image.Block(insert.Name) is { } block)
            {
                var inner = Placement(insert).Then(t);
                foreach (var child in block.Entities)
                    foreach (var text in Texts(image, child, inner, depth + 1)) yield return text;
            }
        }
    }

    /// <summary>Corners of each text's box, for extents.</summary>
    public static IEnumerable<(double X, double Y)> TextPoints(CadImage image, CadEntityBase e, Affine t)
    {
        foreach (var (x, y, h, text, _) in Texts(image, e, t))
        {
            yield return (x, y);
            yield return (x + text.Length * h * 0.9, y + h);
        }
    }

    private static readonly SKColor[] Aci =
    [
        SKColors.Black, new(255, 0, 0), new(255, 255, 0), new(0, 255, 0), new(0, 255, 255), new(0, 0, 255), new(255, 0, 255),
        SKColors.Black, new(128, 128, 128), new(192, 192, 192),
    ];

    private static SKColor Sk(Color c) => new(c.R, c.G, c.B, c.A);

    private static SKColor InkOf(CadImage image, CadEntityBase e, CadRasterizationOptions ro)
    {
        if (ro.DrawType == CadDrawTypeMode.UseDrawColor) return Sk(ro.DrawColor);
        int index = e.ColorIndex;
        if (index is 256 or 0) index = image.Layers.FirstOrDefault(l => l.Name == e.LayerName)?.ColorIndex ?? 7;
        var bg = ro.BackgroundColor;
        if (index == 7 || index < 0 || index >= Aci.Length)
            return 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B < 128 ? SKColors.White : SKColors.Black;
        return Aci[index];
    }

    /// <summary>The entities a save draws: a paper layout's own when one is asked for and has them, else the model's.</summary>
    private static IEnumerable<CadEntityBase> Chosen(CadImage image, CadRasterizationOptions ro)
    {
        foreach (var name in ro.Layouts ?? [])
        {
            if (name == "Model" || !image.Layouts.TryGetValue(name, out var layout)) continue;
            if (layout.Entities is { Count: > 0 } own) return own;
            foreach (System.Collections.DictionaryEntry kv in image.BlockEntities)
                if (kv.Value is CadBlockEntity b && b.CadBlockTableObject?.ObjectHandle == layout.BlockTableRecordHandle && b.Entities.Count > 0)
                    return b.Entities;
        }
        return image.Entities;
    }

    public static void Save(CadImage image, Stream stream, ImageOptionsBase options)
    {
        var ro = options.VectorRasterizationOptions;
        var deadline = options.Timeout > 0 ? DateTime.UtcNow.AddMilliseconds(options.Timeout) : DateTime.MaxValue;
        void Check()
        {
            options.CancellationToken.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > deadline) throw new TimeoutException("도면 그리기가 시간 제한을 넘었습니다.");
        }
        var entities = Chosen(image, ro).ToList();
        var points = entities.SelectMany(e => Strokes(image, e, Identity).SelectMany(s => s).Concat(TextPoints(image, e, Identity))).ToList();
        double x0 = points.Count > 0 ? points.Min(p => p.X) : 0, x1 = points.Count > 0 ? points.Max(p => p.X) : 1;
        double y0 = points.Count > 0 ? points.Min(p => p.Y) : 0, y1 = points.Count > 0 ? points.Max(p => p.Y) : 1;
        float w = ro.PageWidth > 0 ? ro.PageWidth : 1024, h = ro.PageHeight > 0 ? ro.PageHeight : 1024;
        float margin = Math.Min(w, h) * 0.02f;
        double scale = Math.Min((w - 2 * margin) / Math.Max(x1 - x0, 1e-9), (h - 2 * margin) / Math.Max(y1 - y0, 1e-9));
        double ox = (w - (x1 - x0) * scale) / 2, oy = (h - (y1 - y0) * scale) / 2;
        SKPoint Map(double x, double y) => new((float)(ox + (x - x0) * scale), (float)(h - oy - (y - y0) * scale));

        void Draw(SKCanvas canvas)
        {
            canvas.Clear(Sk(ro.BackgroundColor));
            var face = SKTypeface.FromFile("/usr/share/fonts/truetype/nanum/NanumGothic.ttf") ?? SKTypeface.Default;
            foreach (var e in entities)
            {
                Check();
                using var paint = new SKPaint { Color = InkOf(image, e, ro), StrokeWidth = Math.Max(1f, Math.Min(w, h) / 800f), IsAntialias = true, Style = SKPaintStyle.Stroke };
                foreach (var stroke in Strokes(image, e, Identity))
                    for (int i = 1; i < stroke.Count; i++)
                        canvas.DrawLine(Map(stroke[i - 1].X, stroke[i - 1].Y), Map(stroke[i].X, stroke[i].Y), paint);
                using var fill = new SKPaint { Color = paint.Color, IsAntialias = true };
                foreach (var (x, y, th, text, owner) in Texts(image, e, Identity))
                {
                    using var font = new SKFont(face, (float)Math.Max(1, th * scale));
                    fill.Color = InkOf(image, owner, ro);
                    canvas.DrawText(text, Map(x, y), SKTextAlign.Left, font, fill);
                }
            }
        }

        if (options is PdfOptions)
        {
            using var document = SKDocument.CreatePdf(stream);
            Draw(document.BeginPage(w, h));
            document.EndPage();
            document.Close();
            return;
        }
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
        using var surface = SKSurface.Create(info);
        Draw(surface.Canvas);
        using var snapshot = surface.Snapshot();
        bool jpeg = options is JpegOptions;
        using var data = snapshot.Encode(jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, jpeg ? ((JpegOptions)options).Quality : 100);
        data.SaveTo(stream);
    }
}
