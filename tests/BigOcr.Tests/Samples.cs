using System.Text.Json.Nodes;

namespace BigOcr.Tests;

/// <summary>Small read JSON documents (bigocr-json-v1) built for the tests.</summary>
public static class Samples
{
    public const string Ttf = "/usr/share/fonts/truetype/nanum/NanumGothic.ttf";

    public static JsonObject Line(string text, double x, double y, double w, double h) => new()
    {
        ["box"] = new JsonArray(x, y, w, h), ["text"] = text, ["raw"] = text, ["score"] = 0.9,
    };

    /// <summary>One page of 595x842 pt holding the given lines and tables.</summary>
    public static JsonObject Doc(JsonArray lines, JsonArray? tables = null) => new()
    {
        ["engine"] = "BigOcr/1", ["reader"] = "paddle", ["model"] = "test", ["pipeline"] = "test",
        ["source"] = new JsonObject { ["path"] = "page.pdf", ["sig"] = "" },
        ["pages"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["size"] = new JsonObject { ["w"] = 595.0, ["h"] = 842.0, ["unit"] = "pt" },
            ["space"] = "topleft-y-down", ["readAt"] = new JsonObject { ["rotate"] = 0 },
            ["lines"] = lines, ["tables"] = tables ?? new JsonArray(),
        }),
    };

    /// <summary>A 2x2 table whose first cell spans both columns and whose (1,1) slot no cell covers.</summary>
    public static JsonObject TableDoc() => Doc(
        new JsonArray(Line("합계 Total", 0.1, 0.1, 0.4, 0.03), Line("Apple 사과", 0.1, 0.2, 0.2, 0.03)),
        new JsonArray(new JsonObject
        {
            ["rows"] = 2, ["cols"] = 2, ["cells"] = new JsonArray(
                new JsonObject { ["r"] = 0, ["c"] = 0, ["span"] = new JsonArray(1, 2), ["lineRefs"] = new JsonArray(0) },
                new JsonObject { ["r"] = 1, ["c"] = 0, ["span"] = new JsonArray(1, 1), ["lineRefs"] = new JsonArray(1) }),
        }));

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "bigocr-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

/// <summary>Pictures of printed words for the recognizer, drawn by the test.</summary>
public static class Printed
{
    public static readonly string[] Words = { "대한민국", "Hello", "사과", "Apple" };

    /// <summary>Two lines of large black words on white, ruled into a table of two rows when
    /// asked, saved as PNG or JPEG at 150 dpi.</summary>
    public static string Image(string dir, string name, System.Drawing.Imaging.ImageFormat format, bool ruled = false)
    {
        using var bmp = new System.Drawing.Bitmap(1400, 420);
        bmp.SetResolution(150, 150);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        using (var font = new System.Drawing.Font("NanumGothic", 56, System.Drawing.GraphicsUnit.Pixel))
        {
            g.Clear(System.Drawing.Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.DrawString(Words[0] + " " + Words[1], font, System.Drawing.Brushes.Black, 80, 80);
            g.DrawString(Words[2] + " " + Words[3], font, System.Drawing.Brushes.Black, 80, 240);
            if (ruled)
            {
                using var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 4);
                foreach (var y in new[] { 40, 200, 360 }) g.DrawLine(pen, 40, y, 1360, y);
                foreach (var x in new[] { 40, 1360 }) g.DrawLine(pen, x, 40, x, 360);
            }
        }
        var path = Path.Combine(dir, name);
        bmp.Save(path, format);
        return path;
    }
}
