using System.Text.Json.Serialization;

namespace BribeTor;

/// <summary>A point in millimetres from the bed's top-left corner.</summary>
public readonly record struct DrawingPoint(double X, double Y);

/// <summary>
/// One piece of artwork. Items are compared by reference, so a selection keeps pointing at the
/// same objects while they are edited.
/// </summary>
public sealed class DrawingItem
{
    public DrawingKind Kind { get; set; }
    public Guid LayerId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>For a line, Width and Height are the signed vector from (X, Y) to its end.</summary>
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Text { get; set; }
    /// <summary>Cap height of text in millimetres.</summary>
    public double TextSize { get; set; }
    [JsonIgnore]
    public double TextEmSize => DrawingTextLayout.EmFromCapHeight(TextSize);
    public ParagraphAlignment TextAlignment { get; set; }
    /// <summary>Wrap width of text in millimetres; 0 keeps each paragraph on one line.</summary>
    public double TextBoxWidth { get; set; }
    public string? QrPayload { get; set; }
    public bool Closed { get; set; }
    public List<DrawingPoint> Points { get; set; } = [];

    public DrawingItem Clone()
    {
        DrawingItem copy = (DrawingItem)MemberwiseClone();
        copy.Points = [.. Points];
        return copy;
    }
}

/// <summary>A colour layer: its items share one operation and one set of laser settings.</summary>
public sealed class DrawingLayer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Layer 1";
    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; } = "#1F6FB2";
    public LayerMode Mode { get; set; } = LayerMode.Cut;
    public bool Visible { get; set; } = true;
    public double SpeedMmPerSecond { get; set; } = 100;
    public double PowerPercent { get; set; } = 50;
    public int Passes { get; set; } = 1;
    /// <summary>Raster rows per inch on an engraving layer: 250, 500 or 1000.</summary>
    public int EngravingDpi { get; set; } = 500;
    /// <summary>Metalmaster settings; null uses <see cref="FibreLayerSettings.Default"/>.</summary>
    public FibreLayerSettings? Fibre { get; set; }

    public DrawingLayer Clone() => (DrawingLayer)MemberwiseClone();

    /// <summary>The list shows layers by name.</summary>
    public override string ToString() => Name;
}

/// <summary>Metalmaster marking and hatch settings of one layer.</summary>
public sealed record class FibreLayerSettings
{
    public static FibreLayerSettings Default { get; } = new();

    public double SpeedMmPerSecond { get; init; } = 500;
    public double PowerPercent { get; init; } = 30;
    public double FrequencyKhz { get; init; } = 80;
    public double HatchSpacingMm { get; init; } = 0.05;
    public double HatchAngleDegrees { get; init; }
    public bool Crosshatch { get; init; }
    public bool HatchEvenSpacing { get; init; }
    public bool HatchSeparateObjects { get; init; }
    public bool HatchBidirectional { get; init; } = true;
    public FibreHatchOutline HatchOutline { get; init; }

    /// <summary>The same ranges as the layer card's fields, so stored settings always display.</summary>
    [JsonIgnore]
    public bool IsValid =>
        SpeedMmPerSecond is >= 1 and <= 10000 && PowerPercent is >= 0 and <= 100 &&
        FrequencyKhz is >= 20 and <= 200 && HatchSpacingMm is >= MetalmasterHatch.MinimumSpacingMm and <= 10 &&
        HatchAngleDegrees is >= 0 and <= 360 && Enum.IsDefined(typeof(FibreHatchOutline), HatchOutline);
}

/// <summary>The extent of a planned job in millimetres.</summary>
internal readonly record struct LaserJobBounds(double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;
    public double Height => Bottom - Top;
}
