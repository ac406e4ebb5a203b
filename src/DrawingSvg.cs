/*
 * Converts a design to and from SVG measured in millimetres. Export writes through a temporary
 * file, with one g per layer carrying the layer's name, operation and stroke colour. Each QR code
 * and text item also keeps its own settings in data-* attributes beside the shapes other programs
 * draw. Import reads each top-level g as a new layer and composes transforms from the root's
 * viewBox down through groups to each element. Supported elements become items, which AddItem
 * keeps only when their geometry is finite and drawable. Through the data-* attributes, a file
 * written by ExportSvg reads back with its QR payloads, text settings and layer operations.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BribeTor;

/// <summary>
/// SVG in millimetres: Export writes one group per layer with the layer's colour, name and
/// operation; Import reads those groups back, and plain shapes of other SVG files, into new
/// layers.
/// </summary>
public sealed partial class DrawingDocument
{
    /// <summary>
    /// Exported elements go in the SVG namespace, while import matches elements by local name only.
    /// </summary>
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Used only to read the layer label that Inkscape stores on a group.
    /// </summary>
    private static readonly XNamespace Inkscape = "http://www.inkscape.org/namespaces/inkscape";
    /// <summary>
    /// Matches one SVG number, with optional sign, fraction and exponent: '1e-3', '.5' and '-2.'
    /// all match, and a unit after the number is not part of the match.
    /// </summary>
    private static readonly Regex SvgNumber = new(@"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// Splits path data into command letters and numbers, and drops the commas and whitespace
    /// between them: 'M10,20L30 40' gives M, 10, 20, L, 30, 40.
    /// </summary>
    private static readonly Regex PathToken = new(@"[MmLlHhVvZzCcSsQqTtAa]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

    /// <summary>Writes the design at the workspace size, replacing any file at the path.</summary>
    public void ExportSvg(string path, double widthMm, double heightMm)
    {
        // Runs the same checks as Save, so an invalid design throws before any file is created.
        Validate();
        // Width and height carry mm units, and the viewBox uses the same numbers without units, so
        // one user unit is one millimetre and coordinates are written as they are.
        XElement root = new(Svg + "svg",
            new XAttribute("version", "1.1"),
            new XAttribute("width", Mm(widthMm) + "mm"),
            new XAttribute("height", Mm(heightMm) + "mm"),
            new XAttribute("viewBox", $"0 0 {Mm(widthMm)} {Mm(heightMm)}"));
        foreach (DrawingLayer layer in Layers)
        {
            XElement group = new(Svg + "g",
                new XAttribute("id", "layer-" + layer.Id.ToString("N")),
                new XAttribute("data-name", layer.Name),
                new XAttribute("data-mode", layer.Mode.ToString()),
                new XAttribute("stroke", layer.Color),
                new XAttribute("fill", "none"),
                new XAttribute("stroke-width", "0.1"));
            // A hidden layer stays in the file, marked display none, which GroupLayer reads back
            // as Visible false.
            if (!layer.Visible) group.Add(new XAttribute("display", "none"));
            // Items are written under their layer in layer order, and keep their order from Items
            // within a layer.
            foreach (DrawingItem item in Items.Where(item => item.LayerId == layer.Id))
                group.Add(ExportItem(item, layer.Color));
            root.Add(group);
        }
        // Same write-then-move as Save: an existing file is replaced only after the XML has been
        // saved in full.
        string temporary = path + ".tmp";
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(temporary);
        File.Move(temporary, path, true);
    }

    private static XElement ExportItem(DrawingItem item, string color)
    {
        switch (item.Kind)
        {
            case DrawingKind.Rectangle:
                return new XElement(Svg + "rect", Attributes(("x", item.X), ("y", item.Y), ("width", item.Width), ("height", item.Height)));
            case DrawingKind.Ellipse:
                // The item stores a bounding box while SVG wants a centre and radii: X 10 with
                // Width 20 gives cx 20 and rx 10.
                return new XElement(Svg + "ellipse", Attributes(("cx", item.X + item.Width / 2), ("cy", item.Y + item.Height / 2),
                    ("rx", item.Width / 2), ("ry", item.Height / 2)));
            case DrawingKind.Line:
                // Width and Height are the signed offset to the end, so negative values put the
                // end left of or above the start.
                return new XElement(Svg + "line", Attributes(("x1", item.X), ("y1", item.Y), ("x2", item.X + item.Width), ("y2", item.Y + item.Height)));
            case DrawingKind.Polyline:
                // A closed polyline is written as polygon, which ImportElements reads back as
                // Closed true.
                return new XElement(Svg + (item.Closed ? "polygon" : "polyline"),
                    new XAttribute("points", string.Join(" ", item.Points.Select(point => Mm(point.X) + "," + Mm(point.Y)))));
            case DrawingKind.QrCode:
            {
                // The modules are drawn for other programs; data-qr carries the code itself.
                DrawingQrMatrix matrix = DrawingQrCode.Create(item.QrPayload!);
                // Size of one module in millimetres: a Side of 21 with a Width of 42 gives 2 mm.
                double module = item.Width / matrix.Side;
                XElement group = new(Svg + "g", new XAttribute("data-qr", item.QrPayload!),
                    Attributes(("data-x", item.X), ("data-y", item.Y), ("data-size", item.Width)),
                    new XAttribute("fill", color), new XAttribute("stroke", "none"));
                // Each run is a horizontal strip of Length modules that starts at module (X, Y),
                // written as one rect that is one module high.
                foreach (DrawingQrRun run in matrix.Runs)
                    group.Add(new XElement(Svg + "rect", Attributes(("x", item.X + run.X * module), ("y", item.Y + run.Y * module),
                        ("width", run.Length * module), ("height", module))));
                return group;
            }
            default:
            {
                // Each laid-out line is a tspan for other programs; data-* keep the text's own settings.
                double em = item.TextEmSize, ascent = em * TextAscentPerEm.Value;
                // SVG text y is the baseline, so the item's top is moved down by the font ascent;
                // the em size comes from the stored cap height.
                XElement text = new(Svg + "text",
                    Attributes(("x", item.X), ("y", item.Y + ascent), ("font-size", em), ("data-cap-height", item.TextSize),
                        ("data-box-width", item.TextBoxWidth)),
                    new XAttribute("data-align", item.TextAlignment.ToString()),
                    new XAttribute("data-text", item.Text ?? ""),
                    new XAttribute("font-family", DrawingTextLayout.FontName),
                    new XAttribute("fill", color), new XAttribute("stroke", "none"));
                // Each tspan gets its own x and baseline from DrawingTextLayout, so other programs
                // see the wrapped and aligned lines without doing their own layout.
                foreach (DrawingTextLine line in DrawingTextLayout.GetLines(item))
                    text.Add(new XElement(Svg + "tspan", Attributes(("x", line.X), ("y", line.Y + ascent)), line.Text));
                return text;
            }
        }
    }

    /// <summary>
    /// Ascent as a fraction of the em, read once from the font metrics on first use. Export and
    /// import both use it, so the baseline shift cancels out on a round trip.
    /// </summary>
    private static readonly Lazy<double> TextAscentPerEm = new(() =>
    {
        using FontFamily family = new(DrawingTextLayout.FontName);
        return (double)family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular);
    });

    /// <summary>
    /// Reads rect, circle, ellipse, line, polyline, polygon, straight-segment paths and text into
    /// new layers: one per top-level group, and one for shapes outside any group.
    /// </summary>
    public static DrawingDocument ImportSvg(string path)
    {
        XDocument svg;
        // With DTDs ignored and no resolver set, the reader fetches no external entities or files.
        using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            svg = XDocument.Load(reader);
        // Only the local name is checked, so a root svg element outside the SVG namespace is
        // accepted too.
        XElement root = svg.Root is { } element && element.Name.LocalName == "svg"
            ? element
            : throw new FormatException("The file is not an SVG drawing.");
        Transform units = RootTransform(root);
        // Starts with empty lists in place of the default single layer, so only layers found in
        // the file appear.
        DrawingDocument imported = new() { Layers = [], Items = [] };
        DrawingLayer? loose = null;
        foreach (XElement child in root.Elements())
        {
            // A g carrying data-qr is an exported QR code, not a layer, so it is handled like a
            // loose shape.
            if (child.Name.LocalName == "g" && child.Attribute("data-qr") is null)
            {
                DrawingLayer layer = GroupLayer(child, imported.Layers.Count);
                imported.Layers.Add(layer);
                // The group's own transform is composed inside the root units: child coordinates
                // go first through the group's map, then through the viewBox scaling.
                ImportElements(child.Elements(), units.Then(ParseTransform(child)), layer, imported.Items);
            }
            else
            {
                // All shapes outside a top-level group share one layer named after the file. The
                // layer is created at the first such shape and added at that point in layer order;
                // Contains compares by reference, so later loose shapes do not add it again.
                loose ??= new DrawingLayer { Name = Path.GetFileNameWithoutExtension(path), Color = "#1F6FB2" };
                if (!imported.Layers.Contains(loose)) imported.Layers.Add(loose);
                ImportElements([child], units, loose, imported.Items);
            }
        }
        return imported;
    }

    private static DrawingLayer GroupLayer(XElement group, int index)
    {
        // The name comes from data-name, then the Inkscape label, then the id. The colour comes
        // from stroke, then fill, each read from the attribute or the style.
        string? name = (string?)group.Attribute("data-name") ?? (string?)group.Attribute(Inkscape + "label") ?? (string?)group.Attribute("id");
        string? color = NormalizeColor(Style(group, "stroke")) ?? NormalizeColor(Style(group, "fill"));
        return new DrawingLayer
        {
            Name = string.IsNullOrWhiteSpace(name) ? $"Imported {index + 1}" : name!.Trim(),
            Color = color ?? "#1F6FB2",
            Mode = Enum.TryParse((string?)group.Attribute("data-mode"), out LayerMode mode) && Enum.IsDefined(typeof(LayerMode), mode) ? mode : LayerMode.Cut,
            Visible = Style(group, "display") != "none",
        };
    }

    private static void ImportElements(IEnumerable<XElement> elements, Transform transform, DrawingLayer layer, List<DrawingItem> items)
    {
        foreach (XElement element in elements)
        {
            // Each element composes its own transform inside the one it inherits before any of its
            // coordinates are read.
            Transform local = transform.Then(ParseTransform(element));
            // A missing or unreadable attribute becomes 0, and AddItem later drops shapes that end
            // up with no size.
            double Number(string name) => ParseLength(Style(element, name));
            DrawingItem? item = null;
            switch (element.Name.LocalName)
            {
                // An exported QR group is rebuilt from its data-* attributes and its module rects
                // are ignored. The size scales by ScaleX, the length of the mapped x axis, so a
                // rotated code keeps its size.
                case "g" when element.Attribute("data-qr") is { } payload:
                    DrawingPoint corner = local.Apply(Number("data-x"), Number("data-y"));
                    item = new DrawingItem { Kind = DrawingKind.QrCode, QrPayload = payload.Value, X = corner.X, Y = corner.Y, Width = Number("data-size") * local.ScaleX };
                    item.Height = item.Width;
                    break;
                case "g":
                    // Nested groups are flattened into the current layer, carrying their composed
                    // transform down.
                    ImportElements(element.Elements(), local, layer, items);
                    break;
                case "rect":
                    item = Box(DrawingKind.Rectangle, local, Number("x"), Number("y"), Number("width"), Number("height"));
                    break;
                case "circle":
                    // The circle's box is the centre minus the radius, with side 2r: cx 5 and r 2
                    // give X 3 and Width 4.
                    item = Box(DrawingKind.Ellipse, local, Number("cx") - Number("r"), Number("cy") - Number("r"), 2 * Number("r"), 2 * Number("r"));
                    break;
                case "ellipse":
                    item = Box(DrawingKind.Ellipse, local, Number("cx") - Number("rx"), Number("cy") - Number("ry"), 2 * Number("rx"), 2 * Number("ry"));
                    break;
                case "line":
                    DrawingPoint start = local.Apply(Number("x1"), Number("y1")), end = local.Apply(Number("x2"), Number("y2"));
                    item = new DrawingItem { Kind = DrawingKind.Line, X = start.X, Y = start.Y, Width = end.X - start.X, Height = end.Y - start.Y };
                    break;
                case "polyline" or "polygon":
                    // Numbers are paired in order, and an odd last number is dropped by the
                    // integer division: '0,0 10,0 10' gives two points.
                    double[] values = SvgNumber.Matches((string?)element.Attribute("points") ?? "").Cast<Match>().Select(match => ParseLength(match.Value)).ToArray();
                    item = new DrawingItem
                    {
                        Kind = DrawingKind.Polyline, Closed = element.Name.LocalName == "polygon",
                        Points = Enumerable.Range(0, values.Length / 2).Select(index => local.Apply(values[2 * index], values[2 * index + 1])).ToList(),
                    };
                    break;
                case "path":
                    // A path can give several polylines, one per subpath, and AddItem checks each
                    // of them.
                    foreach (DrawingItem figure in PathFigures((string?)element.Attribute("d") ?? "", local))
                        AddItem(figure);
                    break;
                case "text":
                    item = TextItem(element, local);
                    break;
            }
            if (item is not null) AddItem(item);
        }

        void AddItem(DrawingItem item)
        {
            // Items with non-finite geometry or nothing to draw, such as a zero-length line or a
            // box of zero width, are dropped without an error; only items that are kept get the
            // layer's id.
            bool finite = double.IsFinite(item.X) && double.IsFinite(item.Y) && double.IsFinite(item.Width) && double.IsFinite(item.Height)
                && item.Points.All(point => double.IsFinite(point.X) && double.IsFinite(point.Y));
            bool drawable = item.Kind switch
            {
                DrawingKind.Polyline => item.Points.Count >= 2,
                DrawingKind.Line => item.Width != 0 || item.Height != 0,
                DrawingKind.Text => IsValidText(item.Text, item.TextSize, item.TextAlignment, item.TextBoxWidth),
                DrawingKind.QrCode => item.QrPayload is { } payload && DrawingQrCode.IsValidPayload(payload) && item.Width > 0,
                _ => item.Width > 0 && item.Height > 0,
            };
            if (!finite || !drawable) return;
            item.LayerId = layer.Id;
            items.Add(item);
        }
    }

    private static DrawingItem Box(DrawingKind kind, Transform transform, double x, double y, double width, double height)
    {
        // Two opposite corners are mapped, then Min and Abs are taken, so a flip still gives a
        // positive size: y 0 with height 10 under scale(1,-1) gives Y -10 and Height 10.
        DrawingPoint first = transform.Apply(x, y), second = transform.Apply(x + width, y + height);
        return new DrawingItem
        {
            Kind = kind, X = Math.Min(first.X, second.X), Y = Math.Min(first.Y, second.Y),
            Width = Math.Abs(second.X - first.X), Height = Math.Abs(second.Y - first.Y),
        };
    }

    private static DrawingItem TextItem(XElement element, Transform transform)
    {
        // font-size defaults to 16 user units and is scaled into millimetres by the x scale.
        double em = ParseLength(Style(element, "font-size") ?? "16") * transform.ScaleX;
        // A stored data-cap-height is used first; without one, the cap height is derived from the
        // em size.
        double capHeight = (string?)element.Attribute("data-cap-height") is { } stored ? ParseLength(stored) * transform.ScaleX : DrawingTextLayout.CapHeightFromEm(em);
        string[] tspans = element.Elements(Svg + "tspan").Select(tspan => tspan.Value).ToArray();
        // Text comes from data-text, else from the tspans joined by line feeds, else from the
        // element's whole text content.
        string text = (string?)element.Attribute("data-text") ?? (tspans.Length > 0 ? string.Join("\n", tspans) : element.Value);
        // SVG places text on its baseline; the design places it by the top of its first line.
        DrawingPoint baseline = transform.Apply(ParseLength(Style(element, "x")), ParseLength(Style(element, "y")));
        // The ascent is worked out from the cap height by the same formula export used, so the
        // exported y, which had this ascent added, reads back as the original top.
        double ascent = DrawingTextLayout.EmFromCapHeight(capHeight) * TextAscentPerEm.Value;
        return new DrawingItem
        {
            Kind = DrawingKind.Text, Text = text.Trim('\n'), TextSize = capHeight,
            TextAlignment = Enum.TryParse((string?)element.Attribute("data-align"), out ParagraphAlignment alignment) ? alignment : ParagraphAlignment.Left,
            TextBoxWidth = (string?)element.Attribute("data-box-width") is { } box ? ParseLength(box) * transform.ScaleX : 0,
            X = baseline.X, Y = baseline.Y - ascent,
        };
    }

    /// <summary>Straight-segment subpaths (M, L, H, V, Z); a path with curves or arcs is skipped.</summary>
    private static IEnumerable<DrawingItem> PathFigures(string data, Transform transform)
    {
        string[] tokens = PathToken.Matches(data).Cast<Match>().Select(match => match.Value).ToArray();
        // A curve or arc command anywhere in the data skips the whole path, straight segments
        // included.
        if (tokens.Any(token => token.Length == 1 && "CcSsQqTtAa".Contains(token[0]))) return [];
        List<DrawingItem> figures = [];
        List<DrawingPoint> points = [];
        double x = 0, y = 0, startX = 0, startY = 0;
        // Starting as M means that data beginning with numbers treats its first pair as a moveto.
        char command = 'M';
        int index = 0;
        while (index < tokens.Length)
        {
            // A number with no letter before it repeats the previous command, as SVG allows.
            if (char.IsLetter(tokens[index][0])) command = tokens[index++][0];
            bool relative = char.IsLower(command);
            switch (char.ToUpperInvariant(command))
            {
                // Z closes the current figure and moves the pen back to the subpath start;
                // continue skips adding a point, because the list was just emptied.
                case 'Z':
                    if (points.Count >= 2) figures.Add(Figure(true));
                    points = [];
                    (x, y) = (startX, startY);
                    continue;
                case 'M':
                case 'L':
                    // A moveto or lineto without its second number ends parsing and returns the
                    // figures completed so far, dropping the points of the current subpath.
                    if (index + 1 >= tokens.Length) return figures;
                    double nextX = ParseLength(tokens[index++]), nextY = ParseLength(tokens[index++]);
                    (x, y) = relative ? (x + nextX, y + nextY) : (nextX, nextY);
                    // A moveto ends any open subpath of two or more points as an open polyline,
                    // then starts a new one at the pen position, which a later Z returns to.
                    if (char.ToUpperInvariant(command) == 'M')
                    {
                        if (points.Count >= 2) figures.Add(Figure(false));
                        points = [];
                        (startX, startY) = (x, y);
                        // Further pairs after a moveto are linetos.
                        command = relative ? 'l' : 'L';
                    }
                    break;
                case 'H':
                    // H and V change one coordinate and keep the other: from (10, 5), 'h 3' moves
                    // to (13, 5).
                    double h = ParseLength(tokens[index++]);
                    x = relative ? x + h : h;
                    break;
                case 'V':
                    double v = ParseLength(tokens[index++]);
                    y = relative ? y + v : v;
                    break;
                default:
                    return figures;
            }
            // Points are mapped to millimetres as they are added, while x and y stay in the path's
            // own user units.
            points.Add(transform.Apply(x, y));
        }
        // A final subpath that was never closed becomes an open polyline.
        if (points.Count >= 2) figures.Add(Figure(false));
        return figures;

        DrawingItem Figure(bool closed)
        {
            // A path that returns to its start before Z would repeat the first point, so the copy
            // is removed: M0,0 L10,0 L10,10 L0,0 Z leaves three points. The list itself is handed
            // over, and a new list is assigned to points after each figure.
            if (closed && points.Count > 2 && points[^1] == points[0]) points.RemoveAt(points.Count - 1);
            return new DrawingItem { Kind = DrawingKind.Polyline, Closed = closed, Points = points };
        }
    }

    /// <summary>User units to millimetres, from the root's width, height and viewBox.</summary>
    private static Transform RootTransform(XElement root)
    {
        // 96 CSS pixels to the inch, so one pixel is 25.4/96, about 0.2646 mm.
        const double PixelMm = 25.4 / 96;
        double[] box = SvgNumber.Matches((string?)root.Attribute("viewBox") ?? "").Cast<Match>().Select(match => ParseLength(match.Value)).ToArray();
        // Without a viewBox, a user unit is a CSS pixel.
        if (box.Length != 4 || box[2] <= 0 || box[3] <= 0)
            return new Transform(PixelMm, 0, 0, PixelMm, 0, 0);
        // A width of '100mm' over a viewBox of '0 0 400 300' gives 0.25 mm per user unit; a
        // missing height reuses the x scale.
        double width = LengthMm((string?)root.Attribute("width")), height = LengthMm((string?)root.Attribute("height"));
        double scaleX = double.IsFinite(width) && width > 0 ? width / box[2] : PixelMm;
        double scaleY = double.IsFinite(height) && height > 0 ? height / box[3] : scaleX;
        // The viewBox origin is subtracted before scaling, so a viewBox starting at x 50 puts user
        // x 50 at 0 mm.
        return new Transform(scaleX, 0, 0, scaleY, -box[0] * scaleX, -box[1] * scaleY);

        static double LengthMm(string? value)
        {
            // The unit is whatever follows the leading number, in lower case. A percentage or an
            // unknown unit gives NaN, and the caller then falls back to pixels for the width and
            // to the x scale for the height.
            string unit = Regex.Replace(value ?? "", @"^\s*[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", "").Trim().ToLowerInvariant();
            double number = ParseLength(value, double.NaN);
            return unit switch
            {
                "mm" => number,
                "cm" => number * 10,
                "in" => number * 25.4,
                "pt" => number * 25.4 / 72,
                "pc" => number * 25.4 / 6,
                "" or "px" => number * PixelMm,
                _ => double.NaN,
            };
        }
    }

    /// <summary>The number at the start of an SVG value, in user units; any unit is left aside.</summary>
    private static double ParseLength(string? value, double fallback = 0)
    {
        // Takes the first number found anywhere in the string, so '12.5px' gives 12.5; with no
        // number the result is the fallback, which is 0 unless given.
        Match number = SvgNumber.Match(value ?? "");
        return number.Success && double.TryParse(number.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : fallback;
    }

    /// <summary>An attribute, or the same property in the element's style attribute.</summary>
    private static string? Style(XElement element, string name)
    {
        // A property in the style attribute wins over a presentation attribute of the same name.
        // Each declaration splits at its first colon only, so a value that contains a colon stays
        // whole.
        if ((string?)element.Attribute("style") is { } style)
            foreach (string declaration in style.Split(';'))
            {
                string[] parts = declaration.Split([':'], 2);
                if (parts.Length == 2 && parts[0].Trim() == name) return parts[1].Trim();
            }
        return (string?)element.Attribute(name);
    }

    private static string? NormalizeColor(string? color)
    {
        // Accepts whatever ColorTranslator.FromHtml reads, such as '#f00' or 'red', and rewrites
        // it as #RRGGBB without alpha; 'none' or an unreadable colour gives null, so the caller
        // tries the next source.
        if (color is null || color == "none") return null;
        try
        {
            Color parsed = ColorTranslator.FromHtml(color);
            return parsed.IsEmpty ? null : $"#{parsed.R:X2}{parsed.G:X2}{parsed.B:X2}";
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return null;
        }
    }

    private static Transform ParseTransform(XElement element)
    {
        Transform result = Transform.Identity;
        // Only translate, scale and matrix are read, and any other function, or a call with too
        // few numbers, adds the identity. Steps compose in the order SVG lists them, each inside
        // the one before, so 'translate(10) scale(2)' maps x 1 to 12.
        foreach (Match part in Regex.Matches((string?)element.Attribute("transform") ?? "", @"(translate|scale|matrix)\s*\(([^)]*)\)"))
        {
            double[] values = SvgNumber.Matches(part.Groups[2].Value).Cast<Match>().Select(match => ParseLength(match.Value)).ToArray();
            Transform step = part.Groups[1].Value switch
            {
                "translate" when values.Length >= 1 => new Transform(1, 0, 0, 1, values[0], values.Length > 1 ? values[1] : 0),
                "scale" when values.Length >= 1 => new Transform(values[0], 0, 0, values.Length > 1 ? values[1] : values[0], 0, 0),
                "matrix" when values.Length == 6 => new Transform(values[0], values[1], values[2], values[3], values[4], values[5]),
                _ => Transform.Identity,
            };
            result = result.Then(step);
        }
        return result;
    }

    private static XAttribute[] Attributes(params (string Name, double Value)[] values) =>
        values.Select(value => new XAttribute(value.Name, Mm(value.Value))).ToArray();

    /// <summary>
    /// Rounds to four decimals and writes with the invariant culture and no trailing zeros:
    /// 12.34567 becomes '12.3457' and 3.0 becomes '3'.
    /// </summary>
    private static string Mm(double value) => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>An affine map (a b c d e f) as SVG writes it; Then applies this map after the inner one.</summary>
    private readonly record struct Transform(double A, double B, double C, double D, double E, double F)
    {
        public static Transform Identity => new(1, 0, 0, 1, 0, 0);
        public double ScaleX => Math.Sqrt(A * A + B * B);
        /// <summary>
        /// Maps a point as SVG's matrix does: x' = a·x + c·y + e and y' = b·x + d·y + f. Composing
        /// scale 2 with an inner translate of 10 maps x 1 to 22.
        /// </summary>
        public DrawingPoint Apply(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);
        /// <summary>This map applied to the result of inner.</summary>
        public Transform Then(Transform inner) => new(
            A * inner.A + C * inner.B, B * inner.A + D * inner.B,
            A * inner.C + C * inner.D, B * inner.C + D * inner.D,
            A * inner.E + C * inner.F + E, B * inner.E + D * inner.F + F);
    }
}
