// Stands in for netDxf (not served): reads an ASCII DXF file's layers, linetypes, text styles,
// blocks and the entities that ObmeLor.Dxf draws; other entities are skipped.
using System.Globalization;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf;

public class DrawingEntities(IEnumerable<Layout> layouts)
{
    /// <summary>The entities of every layout.</summary>
    public IEnumerable<EntityObject> All => layouts.SelectMany(x => x.AssociatedBlock.Entities);
}

public class DxfDocument
{
    /// <summary>
    /// Never read here, while netDxf uses it to decide whether dimension blocks are built.
    /// </summary>
    public bool BuildDimensionBlocks { get; set; }
    public List<Layout> Layouts { get; } = [];
    public DrawingEntities Entities { get; }

    /// <summary>
    /// Layer and block names match case-sensitively here, unlike netDxf's tables, which ignore
    /// case.
    /// </summary>
    private readonly Dictionary<string, Layer> _layers = [];
    private readonly Dictionary<string, Linetype> _linetypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Block> _blocks = [];

    private DxfDocument()
    {
        Entities = new DrawingEntities(Layouts);
        Layouts.Add(new Layout("Model", new Block("*Model_Space"), false));
        Layouts.Add(new Layout("Layout1", new Block("*Paper_Space"), true));
    }

    public static DxfDocument Load(Stream stream) => Load(stream, []);

    /// <summary>Support folders hold fonts and referenced files, which this reader does not use.</summary>
    public static DxfDocument Load(Stream stream, IEnumerable<string> supportFolders)
    {
        var records = ReadRecords(stream);
        var doc = new DxfDocument();
        var references = new List<(EntityObject Entity, string BlockName)>();
        Block block = null;
        Polyline2D polyline = null;
        foreach (var (type, codes) in records)
        {
            string Get(int code, string fallback = "") => codes.FirstOrDefault(x => x.Code == code).Value ?? fallback;
            double Num(int code, double fallback = 0) => double.TryParse(Get(code), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            Vector3 Point(int code) => new(Num(code), Num(code + 10), Num(code + 20));
            switch (type)
            {
                case "HEADER":
                    SetLimits(doc.Layouts[0], codes, "$LIMMIN", "$LIMMAX");
                    SetLimits(doc.Layouts[1], codes, "$PLIMMIN", "$PLIMMAX");
                    continue;
                case "LAYER":
                    var colour = (short)Num(62, 7);
                    // The sign is dropped here, while netDxf reads a negative layer colour as a
                    // layer that is turned off.
                    doc._layers[Get(2)] = new Layer(Get(2)) { Color = new AciColor(Math.Abs(colour)), LinetypeName = Get(6, "Continuous") };
                    continue;
                case "LTYPE":
                    var linetype = new Linetype(Get(2));
                    linetype.Segments.AddRange(codes.Where(x => x.Code == 49).Select(x => new LinetypeSimpleSegment(double.Parse(x.Value, CultureInfo.InvariantCulture))));
                    doc._linetypes[linetype.Name] = linetype;
                    continue;
                case "STYLE":
                    doc._styles[Get(2)] = new TextStyle(Get(2)) { FontFamilyName = Get(1000) };
                    continue;
                case "BLOCK":
                    block = new Block(Get(2)) { Origin = Point(10) };
                    doc._blocks[block.Name] = block;
                    continue;
                case "ENDBLK":
                    block = null;
                    continue;
                case "VERTEX":
                    polyline?.Vertexes.Add(new Polyline2DVertex(new Vector2(Num(10), Num(20)), Num(42)));
                    continue;
                case "SEQEND":
                    polyline = null;
                    continue;
            }

            EntityObject entity;
            switch (type)
            {
                case "LINE":
                    entity = new Line { StartPoint = Point(10), EndPoint = Point(11), Thickness = Num(39) };
                    break;
                case "ARC":
                    entity = new Arc { Center = Point(10), Radius = Num(40), StartAngle = Num(50), EndAngle = Num(51) };
                    break;
                case "ELLIPSE":
                    entity = new Ellipse { Center = Point(10), MajorAxisPoint = Point(11), Ratio = Num(40, 1), StartParameter = Num(41), EndParameter = Num(42, 2 * Math.PI) };
                    break;
                case "LWPOLYLINE":
                    var lw = new Polyline2D { IsClosed = ((int)Num(70) & 1) != 0 };
                    // Each vertex starts at its code 10; a bulge (42) belongs to the vertex before it.
                    foreach (var (code, value) in codes.Where(x => x.Code is 10 or 20 or 42))
                    {
                        var number = double.Parse(value, CultureInfo.InvariantCulture);
                        if (code == 10) lw.Vertexes.Add(new Polyline2DVertex(new Vector2(number, 0)));
                        else if (lw.Vertexes.Count == 0) continue;
                        else if (code == 20) lw.Vertexes[^1].Position = new Vector2(lw.Vertexes[^1].Position.X, number);
                        else lw.Vertexes[^1].Bulge = number;
                    }
                    entity = lw;
                    break;
                case "POLYLINE":
                    entity = polyline = new Polyline2D { IsClosed = ((int)Num(70) & 1) != 0 };
                    break;
                case "SOLID":
                    entity = new Solid { FirstVertex = new(Num(10), Num(20)), SecondVertex = new(Num(11), Num(21)), ThirdVertex = new(Num(12), Num(22)), FourthVertex = new(Num(13), Num(23)) };
                    break;
                case "TEXT":
                    entity = ReadText(codes, Get, Num, Point, doc.Style(Get(7, "Standard")));
                    break;
                case "MTEXT":
                    entity = new MText
                    {
                        Value = string.Concat(codes.Where(x => x.Code == 3).Select(x => x.Value)) + Get(1),
                        Style = doc.Style(Get(7, "Standard")),
                        Position = Point(10),
                        Height = Num(40, 1),
                        Rotation = codes.Any(x => x.Code == 11) ? Math.Atan2(Num(21), Num(11)) * 180 / Math.PI : Num(50),
                        AttachmentPoint = (MTextAttachmentPoint)(int)Num(71, 1)
                    };
                    break;
                case "INSERT":
                    entity = new Insert { Position = Point(10), Normal = new Vector3(Num(210), Num(220), Num(230, 1)), Rotation = Num(50), Scale = new Vector3(Num(41, 1), Num(42, 1), Num(43, 1)) };
                    references.Add((entity, Get(2)));
                    break;
                case "DIMENSION":
                    entity = new Dimension();
                    references.Add((entity, Get(2)));
                    break;
                case "POINT":
                    entity = new Point();
                    break;
                case "VIEWPORT":
                    entity = new Viewport();
                    break;
                default:
                    continue;
            }

            entity.Layer = doc.Layer(Get(8, "0"));
            entity.Color = new AciColor((short)Num(62, 256));
            var linetypeName = Get(6, "ByLayer");
            entity.Linetype = doc._linetypes.GetValueOrDefault(linetypeName) ?? new Linetype(linetypeName);
            entity.LinetypeScale = Num(48, 1);
            entity.IsVisible = Num(60) == 0;
            var owner = block ?? doc.Layouts[Num(67) == 1 ? 1 : 0].AssociatedBlock;
            owner.Entities.Add(entity);
        }

        foreach (var (entity, name) in references)
        {
            var target = doc._blocks.GetValueOrDefault(name);
            if (entity is Insert insert) insert.Block = target ?? new Block(name);
            else ((Dimension)entity).Block = target;
        }
        return doc;
    }

    private Layer Layer(string name) => _layers.TryGetValue(name, out var layer) ? layer : _layers[name] = new Layer(name);

    private TextStyle Style(string name) => _styles.TryGetValue(name, out var style) ? style : _styles[name] = new TextStyle(name);

    private static Text ReadText(List<(int Code, string Value)> codes, Func<int, string, string> get, Func<int, double, double> num, Func<int, Vector3> point, TextStyle style)
    {
        int horizontal = (int)num(72, 0), vertical = (int)num(73, 0), flags = (int)num(71, 0);
        var text = new Text
        {
            Value = get(1, ""),
            Style = style,
            Height = num(40, 1),
            Rotation = num(50, 0),
            WidthFactor = num(41, 1),
            IsBackward = (flags & 2) != 0,
            IsUpsideDown = (flags & 4) != 0,
            Alignment = horizontal switch
            {
                3 => TextAlignment.Aligned,
                4 => TextAlignment.Middle,
                5 => TextAlignment.Fit,
                _ => (TextAlignment)((3 - Math.Clamp(vertical, 0, 3)) * 3 + Math.Clamp(horizontal, 0, 2))
            }
        };
        // Baseline-left text sits at the first point; the others at the second, and aligned or fit
        // text spans from the first point to the second.
        var first = point(10);
        var second = codes.Any(x => x.Code == 11) ? point(11) : first;
        text.Position = text.Alignment == TextAlignment.BaselineLeft || text.Alignment is TextAlignment.Aligned or TextAlignment.Fit ? first : second;
        if (text.Alignment is TextAlignment.Aligned or TextAlignment.Fit)
        {
            double dx = second.X - first.X, dy = second.Y - first.Y;
            text.Width = Math.Sqrt(dx * dx + dy * dy);
            text.Rotation = Math.Atan2(dy, dx) * 180 / Math.PI;
        }
        return text;
    }

    private static void SetLimits(Layout layout, List<(int Code, string Value)> codes, string min, string max)
    {
        Vector2? Read(string name)
        {
            var at = codes.FindIndex(x => x.Code == 9 && x.Value == name);
            if (at < 0 || at + 2 >= codes.Count) return null;
            return new Vector2(double.Parse(codes[at + 1].Value, CultureInfo.InvariantCulture), double.Parse(codes[at + 2].Value, CultureInfo.InvariantCulture));
        }
        layout.MinLimit = Read(min) ?? layout.MinLimit;
        layout.MaxLimit = Read(max) ?? layout.MaxLimit;
    }

    /// <summary>
    /// Splits the file into records, each a code-0 type with the codes after it; the header section
    /// comes back as one record named HEADER.
    /// </summary>
    private static List<(string Type, List<(int Code, string Value)> Codes)> ReadRecords(Stream stream)
    {
        var reader = new StreamReader(stream);
        var records = new List<(string, List<(int, string)>)>();
        List<(int, string)> current = null;
        string codeLine;
        while ((codeLine = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(codeLine)) continue;
            var code = int.Parse(codeLine.Trim(), CultureInfo.InvariantCulture);
            var value = reader.ReadLine()?.Trim() ?? "";
            if (code == 0)
                records.Add((value, current = []));
            else if (code == 2 && value == "HEADER" && records.Count > 0 && records[^1].Item1 == "SECTION")
                records[^1] = ("HEADER", current);
            else
                current?.Add((code, value));
        }
        return records;
    }
}
