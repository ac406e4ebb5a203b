/*
 * Loads, validates and saves a design as indented JSON, with enums written as names and null
 * properties left out. Load deserializes the file, puts empty lists in place of missing layer or
 * item lists, then runs Validate. Save runs Validate before it writes anything, so neither path
 * lets through a project that fails the checks. Validate checks the layers first and collects
 * their ids, then checks each item against those ids, so the layer pass must come first. The
 * resize and SVG import code also call IsValidText on its own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace BribeTor;

/// <summary>
/// A design: layers in job order and the items on them. Projects (.rendalin, and the older
/// .weldavan) are this class as JSON.
/// </summary>
public sealed partial class DrawingDocument
{
    /// <summary>
    /// Validate accepts only format versions from 1 up to this number.
    /// </summary>
    public const int CurrentVersion = 1;
    private const int MaximumTextCharacters = 10000;
    /// <summary>
    /// Upper bounds used by Validate and IsValidText: the text cap height in millimetres, and the
    /// absolute value of any coordinate, size or wrap width.
    /// </summary>
    private const double MaximumTextSizeMm = 1000, MaximumCoordinateMm = 100000;

    /// <summary>
    /// Load and Save share these options, so a file is read with the same enum-as-name converter it
    /// was written with; a null Fibre, text or QR payload is left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public int Version { get; set; } = CurrentVersion;
    /// <summary>A new document has one layer.</summary>
    public List<DrawingLayer> Layers { get; set; } = [new DrawingLayer()];
    /// <summary>
    /// Each item names its layer through LayerId, and Validate requires that id to match a layer in
    /// Layers.
    /// </summary>
    public List<DrawingItem> Items { get; set; } = [];

    /// <summary>A deep copy: no layer, item or point list is shared with this document.</summary>
    public DrawingDocument Clone() => new()
    {
        Version = Version,
        Layers = Layers.Select(layer => layer.Clone()).ToList(),
        Items = Items.Select(item => item.Clone()).ToList(),
    };

    /// <summary>
    /// A JSON syntax or type error becomes an InvalidDataException that names the file; errors from
    /// opening the file are not caught.
    /// </summary>
    public static DrawingDocument Load(string path)
    {
        DrawingDocument? document;
        using (FileStream stream = File.OpenRead(path))
        {
            try { document = JsonSerializer.Deserialize<DrawingDocument>(stream, JsonOptions); }
            catch (JsonException exception) { throw new InvalidDataException($"{Path.GetFileName(path)} is not a project file: {exception.Message}", exception); }
        }
        // Deserialize returns null when the file holds the JSON literal null.
        if (document is null)
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a project file.");
        // An explicit null in the JSON overrides the property initializers, so empty lists are
        // restored before Validate walks them.
        document.Layers ??= [];
        document.Items ??= [];
        document.Validate();
        return document;
    }

    public void Save(string path)
    {
        Validate();
        // The text goes to a sibling .tmp file first and is then moved over the target, so an
        // existing project is replaced only after the whole text has been written.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temporary, path, true);
    }

    /// <summary>Throws InvalidDataException naming the first thing a user must put right.</summary>
    public void Validate()
    {
        if (Version is < 1 or > CurrentVersion)
            throw new InvalidDataException($"This project has format version {Version}; this studio reads version {CurrentVersion}.");
        if (Layers.Count == 0)
            throw new InvalidDataException("The project has no layers.");
        // Layer ids are gathered here and the item loop checks against the same set, so an item
        // whose LayerId matches no layer fails.
        HashSet<Guid> ids = [];
        foreach (DrawingLayer layer in Layers)
        {
            if (layer is null || !ids.Add(layer.Id))
                throw new InvalidDataException("Two layers in the project share one id.");
            if (string.IsNullOrWhiteSpace(layer.Name))
                throw new InvalidDataException("Every layer needs a name.");
            // Needs exactly '#' followed by hex digits, seven characters in all: '#1F6FB2' passes,
            // while '1F6FB2' and '#1F6FB' fail the length test.
            if (layer.Color is not { Length: 7 } || layer.Color[0] != '#' ||
                !int.TryParse(layer.Color.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _))
                throw new InvalidDataException($"{layer.Name} needs a colour written as #RRGGBB.");
            // The string enum converter also accepts numbers, so an undefined value such as 7 can
            // reach this check.
            if (!Enum.IsDefined(typeof(LayerMode), layer.Mode))
                throw new InvalidDataException($"{layer.Name} has an unknown operation.");
            // Speed and power are only checked for being finite here, which refuses NaN or
            // infinity in a hand-edited file.
            if (!double.IsFinite(layer.SpeedMmPerSecond) || !double.IsFinite(layer.PowerPercent))
                throw new InvalidDataException($"{layer.Name} has an invalid speed or power.");
            if (layer.Passes is < 1 or > 99)
                throw new InvalidDataException($"{layer.Name} needs 1 to 99 passes.");
            if (layer.EngravingDpi is not (250 or 500 or 1000))
                throw new InvalidDataException($"{layer.Name} needs 250, 500 or 1000 DPI for engraving.");
            // A null Fibre passes, because the layer then uses the default settings.
            if (layer.Fibre is { IsValid: false })
                throw new InvalidDataException($"{layer.Name} has invalid fibre settings.");
        }

        // Items have no names, so messages use their 1-based position: the third item is 'Object
        // 3'.
        for (int index = 0; index < Items.Count; index++)
        {
            DrawingItem item = Items[index];
            string name = $"Object {index + 1}";
            if (item is null || !ids.Contains(item.LayerId))
                throw new InvalidDataException($"{name} is not on a layer of this project.");
            if (!Enum.IsDefined(typeof(DrawingKind), item.Kind))
                throw new InvalidDataException($"{name} has an unknown kind.");
            // A null point list is replaced with an empty one here, so Validate can change an item
            // as well as check it.
            item.Points ??= [];
            // All four box fields are checked for every kind, even fields a kind does not use, so
            // each must lie within ±100000 mm.
            if (!IsCoordinate(item.X) || !IsCoordinate(item.Y) || !IsCoordinate(item.Width) || !IsCoordinate(item.Height) ||
                item.Points.Any(point => !IsCoordinate(point.X) || !IsCoordinate(point.Y)))
                throw new InvalidDataException($"{name} has invalid geometry.");
            if (item.Kind == DrawingKind.Text && !IsValidText(item.Text, item.TextSize, item.TextAlignment, item.TextBoxWidth))
                throw new InvalidDataException($"{name} has invalid text or text settings.");
            // A QR code must be square, with Width equal to Height and greater than zero.
            if (item.Kind == DrawingKind.QrCode && (item.QrPayload is null || !DrawingQrCode.IsValidPayload(item.QrPayload) || item.Width <= 0 || item.Width != item.Height))
                throw new InvalidDataException($"{name} is not a valid QR code.");
            if (item.Kind == DrawingKind.Polyline && item.Points.Count < 2)
                throw new InvalidDataException($"{name} needs at least two points.");
        }

        static bool IsCoordinate(double value) => double.IsFinite(value) && Math.Abs(value) <= MaximumCoordinateMm;
    }

    /// <summary>
    /// Text must hold a visible character, only characters XML can carry, and at most 10000
    /// characters; the cap height lies above 0 and up to 1000 mm and the wrap width is 0 or more.
    /// </summary>
    public static bool IsValidText(string? text, double sizeMm, ParagraphAlignment alignment, double boxWidthMm)
    {
        // The whitespace test also rules out null. The length, size, wrap-width and alignment
        // tests run before the character scan. For example, a size of 0 or 1000.5 fails, and a box
        // width of 0 passes.
        if (string.IsNullOrWhiteSpace(text) || text!.Length > MaximumTextCharacters ||
            !double.IsFinite(sizeMm) || sizeMm <= 0 || sizeMm > MaximumTextSizeMm ||
            !double.IsFinite(boxWidthMm) || boxWidthMm is < 0 or > MaximumCoordinateMm ||
            !Enum.IsDefined(typeof(ParagraphAlignment), alignment))
            return false;
        try
        {
            // VerifyXmlChars throws on characters that XML 1.0 cannot hold, such as most control
            // characters below U+0020 other than tab, line feed and carriage return; the text is
            // written into SVG attributes and tspans.
            XmlConvert.VerifyXmlChars(text);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }
}
