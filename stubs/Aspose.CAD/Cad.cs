/*
 * Stand-in for Aspose.CAD (a commercial CAD library no registry here serves): the types and
 * members that 003's CadConverter and CadSend call. License.SetLicense checks nothing and unlocks
 * nothing.
 */
namespace Aspose.CAD
{
    public sealed class License
    {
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
        public static Color FromArgb(int r, int g, int b) => new(255, (byte)r, (byte)g, (byte)b);
    }

    public abstract class Image : IDisposable
    {
        public virtual UnitType UnitType => UnitType.Unitless;
        public virtual int Width => 0;
        public virtual int Height => 0;

        public static Image Load(Stream stream) =>
            throw new NotSupportedException("Aspose.CAD stand-in: reading drawings is issue #26");

        public static Image Load(string path) =>
            throw new NotSupportedException("Aspose.CAD stand-in: reading drawings is issue #26");

        public void Save(string path, ImageOptions.ImageOptionsBase options) =>
            throw new NotSupportedException("Aspose.CAD stand-in: rendering is issue #26");

        public void Save(Stream stream, ImageOptions.ImageOptionsBase options) =>
            throw new NotSupportedException("Aspose.CAD stand-in: rendering is issue #26");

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

        public void GetBounds() => throw new NotSupportedException("Aspose.CAD stand-in: extents are issue #26");
        public void UpdateSize(bool force) => throw new NotSupportedException("Aspose.CAD stand-in: extents are issue #26");
    }
}

namespace Aspose.CAD.FileFormats.Cad.CadObjects
{
    public sealed class Cad2DPoint { public double X { get; set; } public double Y { get; set; } }
    public sealed class Cad3DPoint { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }

    public abstract class CadEntityBase
    {
        public string LayerName { get; set; } = "0";
        /// <summary>The points that bound the entity, filled by CadImage.GetBounds.</summary>
        public List<Cad3DPoint>? Bounds { get; set; }
    }

    public sealed class CadLine : CadEntityBase { }
    public sealed class CadViewport : CadEntityBase { }
    public sealed class CadInsertObject : CadEntityBase { public string? Name { get; set; } }

    public sealed class CadLwPolyline : CadEntityBase
    {
        public List<Cad2DPoint> Coordinates { get; set; } = new();
        public CadConsts.CadLwPolylineFlag Flag { get; set; }
        public List<double>? Bugle { get; set; }
    }

    public sealed class CadText : CadEntityBase
    {
        public string DefaultValue { get; set; } = string.Empty;
        public string? StyleType { get; set; }
    }

    public sealed class CadMText : CadEntityBase
    {
        public string Text { get; set; } = string.Empty;
        public string? TextStyleName { get; set; }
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
    public sealed class CadAttrib : CadEntityBase
    {
        public string? StyleType { get; set; }
        public string? AttributeTextStyleName { get; set; }
        public string DefaultText { get; set; } = string.Empty;
    }
}
