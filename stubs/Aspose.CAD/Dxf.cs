/*
 * Part of the Aspose.CAD stand-in: a reader for ASCII DXF. It reads the code/value pairs of the
 * HEADER ($INSUNITS), TABLES (LAYER, STYLE, BLOCK_RECORD), BLOCKS, ENTITIES and OBJECTS (LAYOUT)
 * sections into a CadImage: lines, light-weight polylines, text, multi-line text, attributes,
 * inserts of blocks and viewports. Anything that is not ASCII DXF is refused.
 */
using System.Globalization;
using System.Text;
using Aspose.CAD.FileFormats.Cad;
using Aspose.CAD.FileFormats.Cad.CadObjects;
using Aspose.CAD.FileFormats.Cad.CadObjects.AttEntities;
using Aspose.CAD.FileFormats.Cad.CadTables;

namespace Aspose.CAD;

internal static class Dxf
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static CadImage Read(Stream stream)
    {
        using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var pairs = new List<(int Code, string Value)>();
        string? codeLine;
        while ((codeLine = reader.ReadLine()) != null)
        {
            var value = reader.ReadLine();
            if (value == null) break;
            if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, Inv, out var code))
                throw new InvalidDataException("ASCII DXF 가 아닙니다 (그룹 코드가 없음).");
            pairs.Add((code, value.Trim()));
        }
        if (pairs.Count == 0 || pairs[0] != (0, "SECTION"))
            throw new InvalidDataException("ASCII DXF 가 아닙니다.");

        var image = new CadImage();
        image.Layouts["Model"] = new CadLayout { LayoutName = "Model", TabOrder = 0 };
        var entities = new List<CadEntityBase>();
        var handles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // block record handle → block name
        string section = string.Empty;
        CadBlockEntity? block = null;
        CadInsertObject? lastInsert = null;
        int i = 0;
        while (i < pairs.Count)
        {
            var (code, value) = pairs[i];
            if (code != 0) { i++; continue; }
            int end = i + 1;
            while (end < pairs.Count && pairs[end].Code != 0) end++;
            var group = pairs.Skip(i + 1).Take(end - i - 1).ToList();
            i = end;
            string? G(int c) => group.FirstOrDefault(p => p.Code == c).Value;
            double D(int c, double fallback = 0) => double.TryParse(G(c), NumberStyles.Float, Inv, out var d) ? d : fallback;
            int N(int c, int fallback = 0) => int.TryParse(G(c), NumberStyles.Integer, Inv, out var n) ? n : fallback;

            if (value == "SECTION") { section = G(2) ?? string.Empty; continue; }
            if (value == "ENDSEC") { section = string.Empty; continue; }
            switch (section)
            {
                case "HEADER":
                    break;
                case "TABLES":
                    if (value == "LAYER" && G(2) is { } layer) image.Layers.Add(new CadLayerTable { Name = layer, ColorIndex = Math.Abs(N(62, 7)) });
                    else if (value == "STYLE" && G(2) is { } style)
                        image.Styles.Add(new CadStyleTableObject { StyleName = style, PrimaryFontName = G(3), BigFontName = G(4) });
                    else if (value == "BLOCK_RECORD" && G(5) is { } handle && G(2) is { } record) handles[handle] = record;
                    break;
                case "BLOCKS":
                    if (value == "BLOCK")
                    {
                        block = new CadBlockEntity { Name = G(2), Flags = N(70), XRefPathName = G(1) };
                        block.CadBlockTableObject = new CadBlockTableObject
                        {
                            ObjectHandle = G(330) ?? G(5), BlockIsXRef = (block.Flags & 4) != 0,
                        };
                        if (block.Name != null) image.BlockEntities[block.Name] = block;
                    }
                    else if (value == "ENDBLK") block = null;
                    else if (block != null && Entity(value, group, G, D, N, ref lastInsert) is { } e) block.Entities.Add(e);
                    break;
                case "ENTITIES":
                    if (Entity(value, group, G, D, N, ref lastInsert) is { } entity && entity is not CadAttrib) entities.Add(entity);
                    break;
                case "OBJECTS":
                    if (value == "LAYOUT" && group.LastOrDefault(p => p.Code == 1).Value is { } name)
                        image.Layouts[name] = new CadLayout
                        {
                            LayoutName = name, TabOrder = N(71), BlockTableRecordHandle = G(330) is { } owner && group.Count(p => p.Code == 330) > 1
                                ? group.Last(p => p.Code == 330).Value : null,
                            PlotPaperSize = new CadPaperSize { Width = D(44), Height = D(45) },
                        };
                    break;
            }
        }
        // The header's $INSUNITS names the drawing unit.
        var units = pairs.FindIndex(p => p.Code == 9 && p.Value == "$INSUNITS");
        if (units >= 0 && units + 1 < pairs.Count && int.TryParse(pairs[units + 1].Value, out var u)) image.UnitType = UnitOf(u);
        image.Entities = entities;
        image.GetBounds();
        return image;
    }

    private static CadEntityBase? Entity(string kind, List<(int Code, string Value)> group, Func<int, string?> G,
        Func<int, double, double> D, Func<int, int, int> N, ref CadInsertObject? lastInsert)
    {
        // Only these seven entity kinds are kept, and any other kind, such as CIRCLE, ARC, HATCH
        // or SPLINE, gives null and is dropped from the drawing, whereas Aspose.CAD loads those as
        // objects of their own.
        CadEntityBase? e = kind switch
        {
            "LINE" => new CadLine { Start = new Cad2DPoint { X = D(10, 0), Y = D(20, 0) }, End = new Cad2DPoint { X = D(11, 0), Y = D(21, 0) } },
            "LWPOLYLINE" => new CadLwPolyline
            {
                Coordinates = Pairs(group, 10, 20).Select(p => new Cad2DPoint { X = p.X, Y = p.Y }).ToList(),
                Flag = (FileFormats.Cad.CadConsts.CadLwPolylineFlag)N(70, 0),
                Bugle = group.Where(p => p.Code == 42).Select(p => double.Parse(p.Value, Inv)).ToList(),
            },
            "TEXT" => new CadText { DefaultValue = G(1) ?? string.Empty, StyleType = G(7) },
            "MTEXT" => new CadMText { Text = string.Concat(group.Where(p => p.Code is 3 or 1).Select(p => p.Value)), TextStyleName = G(7) },
            "ATTRIB" => new CadAttrib { DefaultText = G(1) ?? string.Empty, StyleType = G(7), AttributeTextStyleName = G(7) },
            "INSERT" => new CadInsertObject
            {
                Name = G(2), Point = new Cad2DPoint { X = D(10, 0), Y = D(20, 0) },
                ScaleX = D(41, 1), ScaleY = D(42, 1), Rotation = D(50, 0),
            },
            "VIEWPORT" => new CadViewport(),
            _ => null,
        };
        if (e == null) return null;
        e.LayerName = G(8) ?? "0";
        e.ColorIndex = N(62, 256);
        if (e is ICadPlacedText placed)
        {
            placed.At = new Cad2DPoint { X = D(10, 0), Y = D(20, 0) };
            placed.TextHeight = D(40, 2.5);
        }
        if (e is CadInsertObject insert) lastInsert = insert;
        else if (e is CadAttrib && lastInsert != null) lastInsert.Attributes.Add(e);
        return e;
    }

    private static IEnumerable<(double X, double Y)> Pairs(List<(int Code, string Value)> group, int xCode, int yCode)
    {
        double? x = null;
        foreach (var (code, value) in group)
        {
            if (code == xCode) x = double.Parse(value, Inv);
            else if (code == yCode && x is { } px) { yield return (px, double.Parse(value, Inv)); x = null; }
        }
    }

    private static UnitType UnitOf(int code) => code switch
    {
        1 => UnitType.Inch, 2 => UnitType.Foot, 3 => UnitType.Mile, 4 => UnitType.Millimeter, 5 => UnitType.Centimenter,
        6 => UnitType.Meter, 7 => UnitType.Kilometer, 8 => UnitType.MicroInch, 9 => UnitType.Mil, 10 => UnitType.Yard,
        11 => UnitType.Angstrom, 12 => UnitType.Nanometer, 13 => UnitType.Micrometer, 14 => UnitType.Decimeter,
        15 => UnitType.Decameter, 16 => UnitType.Hectometer, _ => UnitType.Unitless,
    };
}
