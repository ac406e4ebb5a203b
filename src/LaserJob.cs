namespace BribeTor;

/// <summary>Polyline segment.</summary>
internal sealed record LaserStroke(IReadOnlyList<DrawingPoint> Points)
{
    public bool IsHatch { get; init; }
    /// <summary>
    /// Defaults to true, so a stroke built without setting it counts as ending its object.
    /// </summary>
    public bool EndsObject { get; init; } = true;
}

internal sealed record LaserRasterRow(double Y, IReadOnlyList<LaserRasterSpan> Spans);

/// <summary>
/// Left and Right bound one span along its row's Y.
/// </summary>
internal readonly record struct LaserRasterSpan(double Left, double Right);

/// <summary>One colour layer's realized laser instructions, ready to turn into a job.</summary>
internal sealed record LaserJobLayer(
    string Name,
    LayerMode Mode,
    double SpeedMmPerSecond,
    double PowerPercent,
    int Passes,
    IReadOnlyList<LaserStroke> Strokes)
{
    public IReadOnlyList<LaserRasterRow> RasterRows { get; init; }
    /// <summary>
    /// Defaults to 500 when no resolution is given.
    /// </summary>
    public int EngravingDpi { get; init; } = 500;

    /// <summary>The layer's own preview colour. 0 when unknown.</summary>
    public int PreviewColorRgb { get; init; }

    /// <summary>Fibre parameters for this layer, else null.</summary>
    public FibreLayerSettings? Fibre { get; init; }
}
