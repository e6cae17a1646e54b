/*
 * Stand-in for Aspose.CAD (a commercial CAD library no registry here serves): the types and
 * members that BigConvWorker's CadConverter and CadSend call. Image.Load reads ASCII DXF (Dxf.cs); every other
 * drawing format makes it throw. Save draws the entities with SkiaSharp (Render.cs) into PNG, JPEG
 * or PDF. License.SetLicense checks nothing and unlocks nothing.
 */
namespace Aspose.CAD
{
    public sealed class License
    {
        /// <summary>
        /// Both overloads ignore their argument, so a path to no file or an unreadable stream
        /// raises nothing here, whereas Aspose.CAD's SetLicense throws when it cannot find or read
        /// the license.
        /// </summary>
        public void SetLicense(string path) { }
        public void SetLicense(Stream stream) { }
    }

    public enum UnitType
    {
        Kilometer, Meter, Centimenter, Millimeter, Micrometer, Nanometer, Angstrom, Decimeter, Decameter,
        Hectometer, Inch, Foot, Yard, Mile, MicroInch, Mil, Point, Unitless,
    }

    public readonly struct Color
    {
        private Color(byte a, byte r, byte g, byte b) { A = a; R = r; G = g; B = b; }
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public static Color White => new(255, 255, 255, 255);
        public static Color Black => new(255, 0, 0, 0);
        /// <summary>
        /// Each component is cast to byte with no range check, so 300 becomes 44, whereas
        /// Aspose.CAD's Color.FromArgb, like System.Drawing's, rejects values outside 0 to 255.
        /// </summary>
        public static Color FromArgb(int r, int g, int b) => new(255, (byte)r, (byte)g, (byte)b);
    }

    public abstract class Image : IDisposable
    {
        public virtual UnitType UnitType { get; internal set; } = UnitType.Unitless;
        public virtual int Width => 0;
        public virtual int Height => 0;

        public static Image Load(Stream stream) => Dxf.Read(stream);

        public static Image Load(string path)
        {
            using var stream = File.OpenRead(path);
            return Load(stream);
        }

        public void Save(string path, ImageOptions.ImageOptionsBase options)
        {
            using var stream = File.Create(path);
            Save(stream, options);
        }

        public void Save(Stream stream, ImageOptions.ImageOptionsBase options) =>
            Render.Save((FileFormats.Cad.CadImage)this, stream, options);

        /// <summary>
        /// Dispose does nothing in this stub, whereas disposing an Aspose.CAD Image releases the
        /// resources the loaded drawing holds.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Aspose.CAD.ImageOptions
{
    public enum CadDrawTypeMode { UseDrawColor, UseObjectColor }
    public enum RasterizationQualityValue { Low, Medium, High }

    public sealed class RasterizationQuality
    {
        public RasterizationQualityValue Arc { get; set; } = RasterizationQualityValue.High;
        public RasterizationQualityValue Hatch { get; set; } = RasterizationQualityValue.High;
        public RasterizationQualityValue Text { get; set; } = RasterizationQualityValue.High;
        public RasterizationQualityValue Ole { get; set; } = RasterizationQualityValue.High;
        public RasterizationQualityValue ObjectsPrecision { get; set; } = RasterizationQualityValue.High;
    }

    public class CadRasterizationOptions
    {
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
        public CadDrawTypeMode DrawType { get; set; } = CadDrawTypeMode.UseObjectColor;
        public Color BackgroundColor { get; set; } = Color.White;
        public Color DrawColor { get; set; } = Color.Black;
        public string[]? Layouts { get; set; }
        public bool AutomaticLayoutsScaling { get; set; }
        public RasterizationQuality Quality { get; set; } = new();
        public string[]? ShxFonts { get; set; }
        public List<FileFormats.SHX.ShxCodePage>? ShxCodePages { get; set; }
        public Dictionary<string, Stream>? CtbSources { get; set; }
    }

    public abstract class ImageOptionsBase
    {
        public CadRasterizationOptions VectorRasterizationOptions { get; set; } = new();
        /// <summary>Milliseconds the save may take; 0 is no limit.</summary>
        public int Timeout { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public sealed class PngOptions : ImageOptionsBase { }
    public sealed class PdfOptions : ImageOptionsBase { }
    public sealed class JpegOptions : ImageOptionsBase
    {
        public int Quality { get; set; } = 75;
    }
}

namespace Aspose.CAD.FileFormats.SHX
{
    public sealed class ShxCodePage
    {
        public ShxCodePage(string fileName, Cad.CadConsts.CodePages codePage) { FileName = fileName; CodePage = codePage; }
        public string FileName { get; }
        public Cad.CadConsts.CodePages CodePage { get; }
    }
}

namespace Aspose.CAD.FileFormats.Cad.CadConsts
{
    public enum CodePages { Default, CP949 }
    public enum CadPlotRotation { NoRotation, Ninety, OneHundredEighty, TwoHundredAndSeventy }
    [Flags] public enum CadLwPolylineFlag { None = 0, Closed = 1, Plinegen = 128 }
}

namespace Aspose.CAD.FileFormats.Cad.CadTables
{
    public sealed class CadStyleTableObject
    {
        public string? StyleName { get; set; }
        public string? PrimaryFontName { get; set; }
        public string? BigFontName { get; set; }
        public object? XdataContainer { get; set; }
    }

    public sealed class CadLayerTable
    {
        public string Name { get; set; } = string.Empty;
        internal int ColorIndex { get; set; } = 7;
    }

    public sealed class CadBlockTableObject
    {
        public string? ObjectHandle { get; set; }
        public bool BlockIsXRef { get; set; }
    }
}

namespace Aspose.CAD.FileFormats.Cad
{
    using CadObjects;

    public sealed class CadImage : Image
    {
        public Dictionary<string, CadLayout> Layouts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<CadTables.CadLayerTable> Layers { get; } = new();
        public List<CadTables.CadStyleTableObject> Styles { get; } = new();
        /// <summary>Block name to CadBlockEntity, in the order the file names them.</summary>
        public System.Collections.Specialized.OrderedDictionary BlockEntities { get; } = new();
        public IEnumerable<CadEntityBase> Entities { get; set; } = new List<CadEntityBase>();
        public Cad3DPoint MinPoint { get; private set; } = new();
        public Cad3DPoint MaxPoint { get; private set; } = new();
        public override int Width => (int)Math.Ceiling(MaxPoint.X - MinPoint.X);
        public override int Height => (int)Math.Ceiling(MaxPoint.Y - MinPoint.Y);

        internal CadBlockEntity? Block(string? name) => name != null && BlockEntities.Contains(name) ? BlockEntities[name] as CadBlockEntity : null;

        /// <summary>Fills each entity's Bounds with the points it is drawn through, blocks placed, then the extents.</summary>
        public void GetBounds()
        {
            foreach (var e in Entities) e.Bounds = Render.Strokes(this, e, Render.Identity).SelectMany(s => s)
                .Concat(Render.TextPoints(this, e, Render.Identity)).Select(p => new Cad3DPoint { X = p.X, Y = p.Y }).ToList();
            UpdateSize(true);
        }

        /// <summary>Sets MinPoint and MaxPoint to the extents of the current entities.</summary>
        public void UpdateSize(bool force)
        {
            var points = Entities.SelectMany(e => e.Bounds ?? []).Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)).ToList();
            if (points.Count == 0 && Entities.Any(e => e.Bounds is null)) { GetBounds(); return; }
            if (points.Count == 0) { MinPoint = new(); MaxPoint = new(); return; }
            MinPoint = new Cad3DPoint { X = points.Min(p => p.X), Y = points.Min(p => p.Y) };
            MaxPoint = new Cad3DPoint { X = points.Max(p => p.X), Y = points.Max(p => p.Y) };
        }
    }
}

namespace Aspose.CAD.FileFormats.Cad.CadObjects
{
    public sealed class Cad2DPoint { public double X { get; set; } public double Y { get; set; } }
    public sealed class Cad3DPoint { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }

    public abstract class CadEntityBase
    {
        public string LayerName { get; set; } = "0";
        /// <summary>AutoCAD colour index; 256 is by layer, 7 the colour opposite the background.</summary>
        internal int ColorIndex { get; set; } = 256;
        /// <summary>The points that bound the entity, filled by CadImage.GetBounds.</summary>
        public List<Cad3DPoint>? Bounds { get; set; }
    }

    public sealed class CadLine : CadEntityBase
    {
        internal Cad2DPoint Start { get; set; } = new();
        internal Cad2DPoint End { get; set; } = new();
    }

    public sealed class CadViewport : CadEntityBase { }

    public sealed class CadInsertObject : CadEntityBase
    {
        public string? Name { get; set; }
        internal Cad2DPoint Point { get; set; } = new();
        internal double ScaleX { get; set; } = 1;
        internal double ScaleY { get; set; } = 1;
        internal double Rotation { get; set; }
        internal List<CadEntityBase> Attributes { get; } = new();
    }

    /// <summary>What TEXT, MTEXT and ATTRIB share: where the text stands and how high it is.</summary>
    internal interface ICadPlacedText
    {
        Cad2DPoint At { get; set; }
        double TextHeight { get; set; }
        string Shown { get; }
    }

    public sealed class CadLwPolyline : CadEntityBase
    {
        public List<Cad2DPoint> Coordinates { get; set; } = new();
        public CadConsts.CadLwPolylineFlag Flag { get; set; }
        public List<double>? Bugle { get; set; }
    }

    public sealed class CadText : CadEntityBase, ICadPlacedText
    {
        public string DefaultValue { get; set; } = string.Empty;
        public string? StyleType { get; set; }
        Cad2DPoint ICadPlacedText.At { get; set; } = new();
        double ICadPlacedText.TextHeight { get; set; } = 2.5;
        string ICadPlacedText.Shown => DefaultValue;
    }

    public sealed class CadMText : CadEntityBase, ICadPlacedText
    {
        public string Text { get; set; } = string.Empty;
        public string? TextStyleName { get; set; }
        Cad2DPoint ICadPlacedText.At { get; set; } = new();
        double ICadPlacedText.TextHeight { get; set; } = 2.5;
        /// <summary>The text without its inline codes; \P breaks lines.</summary>
        string ICadPlacedText.Shown => System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(Text.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;|\\[A-Za-z]", string.Empty), "[{}]", string.Empty);
    }

    public sealed class CadBlockEntity
    {
        public string? Name { get; set; }
        public string? XRefPathName { get; set; }
        public List<CadEntityBase> Entities { get; } = new();
        public int Flags { get; set; }
        public CadTables.CadBlockTableObject? CadBlockTableObject { get; set; }
    }

    public sealed class CadPaperSize { public double Width { get; set; } public double Height { get; set; } }

    public sealed class CadLayout
    {
        public string LayoutName { get; set; } = string.Empty;
        public int TabOrder { get; set; }
        public List<CadEntityBase>? Entities { get; set; }
        public string? BlockTableRecordHandle { get; set; }
        public CadPaperSize? PlotPaperSize { get; set; }
        public CadConsts.CadPlotRotation PlotRotation { get; set; }
        public string? CurrentStyleSheet { get; set; }
    }
}

namespace Aspose.CAD.FileFormats.Cad.CadObjects.AttEntities
{
    public sealed class CadAttrib : CadEntityBase, ICadPlacedText
    {
        public string? StyleType { get; set; }
        public string? AttributeTextStyleName { get; set; }
        public string DefaultText { get; set; } = string.Empty;
        Cad2DPoint ICadPlacedText.At { get; set; } = new();
        double ICadPlacedText.TextHeight { get; set; } = 2.5;
        string ICadPlacedText.Shown => DefaultText;
    }
}
