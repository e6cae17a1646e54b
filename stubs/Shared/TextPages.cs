/*
 * Part of the GemBox stand-ins (compiled into each): pages of placed text and rules, drawn with
 * SkiaSharp into a PDF, PNG or JPEG in a Korean-capable font (BIGOCR_TTF, else Debian's
 * fonts-nanum NanumGothic), and a word wrapper that lays paragraphs onto pages.
 */
using SkiaSharp;

namespace GemBox.StandIn;

internal sealed class TextPage
{
    public TextPage(float width, float height) { Width = width; Height = height; }
    public float Width { get; }
    public float Height { get; }
    /// <summary>Text placed by its baseline's left end, in points from the top-left corner.</summary>
    public List<(float X, float Y, float Size, string Text)> Texts { get; } = new();
    public List<(float X0, float Y0, float X1, float Y1)> Rules { get; } = new();
}

internal static class TextPages
{
    private static SKTypeface? _face;

    public static SKTypeface Face()
    {
        if (_face != null) return _face;
        var path = Environment.GetEnvironmentVariable("BIGOCR_TTF");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = "/usr/share/fonts/truetype/nanum/NanumGothic.ttf";
        return _face = (File.Exists(path) ? SKTypeface.FromFile(path) : null) ?? SKTypeface.Default;
    }

    public static float Measure(string text, float size)
    {
        using var font = new SKFont(Face(), size);
        return font.MeasureText(text);
    }

    /// <summary>Breaks a paragraph into lines no wider than width, at spaces, or inside a word too long for a line.</summary>
    public static List<string> Wrap(string paragraph, float size, float width)
    {
        var lines = new List<string>();
        var line = string.Empty;
        foreach (var word in paragraph.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (Measure(candidate, size) <= width || line.Length == 0 && word.Length <= 1) { line = candidate; continue; }
            if (line.Length > 0) lines.Add(line);
            line = word;
            while (line.Length > 1 && Measure(line, size) > width)
            {
                int n = line.Length - 1;
                while (n > 1 && Measure(line[..n], size) > width) n--;
                lines.Add(line[..n]);
                line = line[n..];
            }
        }
        lines.Add(line);
        return lines;
    }

    private static void Draw(SKCanvas canvas, TextPage page, float scale)
    {
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var rule = new SKPaint { Color = SKColors.Gray, StrokeWidth = Math.Max(1f, 0.5f * scale), IsAntialias = true };
        foreach (var r in page.Rules) canvas.DrawLine(r.X0 * scale, r.Y0 * scale, r.X1 * scale, r.Y1 * scale, rule);
        foreach (var t in page.Texts)
        {
            using var font = new SKFont(Face(), t.Size * scale);
            canvas.DrawText(t.Text, t.X * scale, t.Y * scale, SKTextAlign.Left, font, ink);
        }
    }

    /// <summary>Writes the pages as a PDF; progress is asked before each page and false stops the save.</summary>
    public static void SavePdf(IReadOnlyList<TextPage> pages, string path, Func<int, bool> progress)
    {
        using (var stream = File.Create(path))
        using (var document = SKDocument.CreatePdf(stream))
        {
            for (int i = 0; i < pages.Count; i++)
            {
                if (!progress(i * 100 / Math.Max(1, pages.Count))) throw new OperationCanceledException("저장이 취소되었습니다.");
                var canvas = document.BeginPage(pages[i].Width, pages[i].Height);
                canvas.Clear(SKColors.White);
                Draw(canvas, pages[i], 1f);
                document.EndPage();
            }
            document.Close();
        }
        progress(100);
    }

    /// <summary>Writes one page as a PNG or JPEG whose width is widthPx (or the page's width in points when 0).</summary>
    public static void SaveImage(TextPage page, string path, bool png, int widthPx, int jpegQuality, Func<int, bool> progress)
    {
        if (!progress(0)) throw new OperationCanceledException("저장이 취소되었습니다.");
        float scale = widthPx > 0 ? widthPx / page.Width : 1f;
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(page.Width * scale)), Math.Max(1, (int)Math.Round(page.Height * scale)));
        using var surface = SKSurface.Create(info);
        surface.Canvas.Clear(SKColors.White);
        Draw(surface.Canvas, page, scale);
        using var image = surface.Snapshot();
        using var data = image.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, png ? 100 : jpegQuality);
        using (var stream = File.Create(path)) data.SaveTo(stream);
        progress(100);
    }
}
