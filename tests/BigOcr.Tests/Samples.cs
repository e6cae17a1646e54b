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
