/*
 * Stand-in for the recognizer bigocr-read, which is a separate program outside this project.
 * It hands the image to Debian's tesseract (kor+eng), groups tesseract's word boxes into lines,
 * and writes the TXT and the read JSON (bigocr-json-v1). The exit status is an OcrCode number:
 * 0 Ok, 1 NoText, 2 BadInput, 3 Io, 5 BadImage, 7 LoadFail.
 *   bigocr-read <image> --txt <out.txt> --json <out.json> [--rotate N] [--fuse] [--no-rescue]
 *   bigocr-read --unclip-ratio   prints the ratio it grows line boxes by: 0, tesseract's boxes are kept as they are
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

const int Ok = 0, NoText = 1, BadInput = 2, Io = 3, BadImage = 5, LoadFail = 7;
var inv = CultureInfo.InvariantCulture;

if (args.Length == 1 && args[0] == "--unclip-ratio") { Console.WriteLine("0"); return Ok; }

string? image = null, txtOut = null, jsonOut = null;
int rotate = 0;
bool fuse = false, noRescue = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--txt" when i + 1 < args.Length: txtOut = args[++i]; break;
        case "--json" when i + 1 < args.Length: jsonOut = args[++i]; break;
        case "--rotate" when i + 1 < args.Length && int.TryParse(args[i + 1], out rotate): i++; break;
        case "--fuse": fuse = true; break;
        case "--no-rescue": noRescue = true; break;
        default:
            if (image is null && !args[i].StartsWith("--")) { image = args[i]; break; }
            Console.Error.WriteLine("bigocr-read: unknown argument " + args[i]);
            return BadInput;
    }
}
if (image is null || txtOut is null || jsonOut is null || rotate is not (0 or 90 or 180 or 270))
{
    Console.Error.WriteLine("usage: bigocr-read <image> --txt <out.txt> --json <out.json> [--rotate 0|90|180|270] [--fuse] [--no-rescue]");
    return BadInput;
}
if (!File.Exists(image)) { Console.Error.WriteLine("bigocr-read: no such image " + image); return Io; }

// The page is read as rotated, so the boxes are in the rotated page's frame.
var readPath = image;
string? turned = null;
if (rotate != 0)
{
    try
    {
        using var bmp = new Bitmap(image);
        bmp.RotateFlip(rotate switch { 90 => RotateFlipType.Rotate90FlipNone, 180 => RotateFlipType.Rotate180FlipNone, _ => RotateFlipType.Rotate270FlipNone });
        turned = Path.Combine(Path.GetTempPath(), "bigocr-read-" + Guid.NewGuid().ToString("N") + ".png");
        bmp.Save(turned, System.Drawing.Imaging.ImageFormat.Png);
        readPath = turned;
    }
    catch (Exception e) when (e is ArgumentException or System.Runtime.InteropServices.ExternalException)
    {
        Console.Error.WriteLine("bigocr-read: cannot open the image to turn it: " + e.Message);
        return BadImage;
    }
}

// Runs tesseract in one page-segmentation mode; null with the exit status set when it fails.
string? Tesseract(string psm, out int failure)
{
    failure = 0;
    try
    {
        var psi = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { readPath, "stdout", "-l", "kor+eng", "--psm", psm, "tsv" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode == 0) return output;
        Console.Error.WriteLine("bigocr-read: tesseract could not read the image: " + err.Result.Trim());
        failure = BadImage;
    }
    catch (System.ComponentModel.Win32Exception e)
    {
        Console.Error.WriteLine("bigocr-read: tesseract is not installed: " + e.Message);
        failure = LoadFail;
    }
    return null;
}

// TSV columns: level page block par line word left top width height conf text.
double pageW = 0, pageH = 0;
var lines = new List<(string Key, List<(double X, double Y, double W, double H, double Conf, string Text)> Words)>();
void Parse(string tsv)
{
    foreach (var row in tsv.Split('\n').Skip(1))
    {
        var c = row.TrimEnd('\r').Split('\t');
        if (c.Length < 12) continue;
        double L = double.Parse(c[6], inv), T = double.Parse(c[7], inv), W = double.Parse(c[8], inv), H = double.Parse(c[9], inv);
        if (c[0] == "1") { pageW = W; pageH = H; continue; }
        if (c[0] != "5" || string.IsNullOrWhiteSpace(c[11]) || W <= 0 || H <= 0) continue;
        var key = c[2] + "/" + c[3] + "/" + c[4];
        if (lines.Count == 0 || lines[^1].Key != key) lines.Add((key, new()));
        lines[^1].Words.Add((L, T, W, H, double.Parse(c[10], inv), c[11].Trim()));
    }
}

try
{
    // The first read finds the page's layout; when it finds no line, the rescue reads the page
    // again as one block of text (--psm 6), unless --no-rescue turns that off.
    var tsv = Tesseract("3", out var failure);
    if (tsv is null) return failure;
    Parse(tsv);
    if (lines.Count == 0 && !noRescue)
    {
        tsv = Tesseract("6", out failure);
        if (tsv is null) return failure;
        Parse(tsv);
    }
}
finally
{
    if (turned is not null) File.Delete(turned);
}
if (pageW <= 0 || pageH <= 0) { Console.Error.WriteLine("bigocr-read: tesseract gave no page size"); return BadImage; }

JsonArray Box(double x, double y, double w, double h) => new(
    Math.Clamp(x / pageW, 0, 1), Math.Clamp(y / pageH, 0, 1),
    Math.Min(w / pageW, 1 - Math.Clamp(x / pageW, 0, 1)), Math.Min(h / pageH, 1 - Math.Clamp(y / pageH, 0, 1)));

var jsonLines = new JsonArray();
var plain = new StringBuilder();
foreach (var (_, words) in lines)
{
    double x0 = words.Min(w => w.X), y0 = words.Min(w => w.Y);
    double x1 = words.Max(w => w.X + w.W), y1 = words.Max(w => w.Y + w.H);
    var text = string.Join(" ", words.Select(w => w.Text));
    var wordNodes = new JsonArray();
    foreach (var w in words) wordNodes.Add(new JsonObject { ["box"] = Box(w.X, w.Y, w.W, w.H), ["text"] = w.Text });
    jsonLines.Add(new JsonObject
    {
        ["box"] = Box(x0, y0, x1 - x0, y1 - y0),
        ["text"] = text,
        ["raw"] = text,
        ["score"] = Math.Clamp(words.Average(w => Math.Max(w.Conf, 0)) / 100.0, 0, 1),
        ["words"] = wordNodes,
    });
    plain.Append(text).Append('\n');
}

string sig;
using (var fs = File.OpenRead(image)) sig = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
var doc = new JsonObject
{
    ["engine"] = "BigOcr/1",
    ["reader"] = "paddle",
    ["model"] = "tesseract kor+eng",
    ["pipeline"] = "tesseract-tsv" + (fuse ? "+fuse" : "") + (noRescue ? "+norescue" : ""),
    ["source"] = new JsonObject { ["path"] = Path.GetFullPath(image), ["sig"] = sig },
    ["pages"] = new JsonArray(new JsonObject
    {
        ["index"] = 0,
        ["size"] = new JsonObject { ["w"] = pageW, ["h"] = pageH, ["unit"] = "px" },
        ["space"] = "topleft-y-down",
        ["readAt"] = new JsonObject { ["rotate"] = rotate },
        ["lines"] = jsonLines,
        ["tables"] = new JsonArray(),
    }),
};
try
{
    File.WriteAllText(txtOut, plain.ToString(), new UTF8Encoding(false));
    File.WriteAllText(jsonOut, doc.ToJsonString(), new UTF8Encoding(false));
}
catch (Exception e) when (e is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine("bigocr-read: cannot write the output: " + e.Message);
    return Io;
}
return jsonLines.Count > 0 ? Ok : NoText;
