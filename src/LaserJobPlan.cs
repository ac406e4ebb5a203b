/*
 * Turns a drawing document into a laser job plan. It checks the work area, walks the visible
 * non-guide layers, converts each item into point lists, checks every point against the work area,
 * tracks bounds and caps the total point count. Engrave layers collect closed contours per item:
 * the Metalmaster variant fills them with hatch strokes, and the plain variant fills them with
 * raster rows. Other layers become open strokes. Layers that produce nothing are dropped, and the
 * plan fails if none remain. ToControllerCoordinates then mirrors X across the workspace width.
 */
using System.Drawing.Drawing2D;

namespace BribeTor;

internal sealed record LaserJobPlan(
    LaserJobBounds Bounds,
    IReadOnlyList<LaserJobLayer> Layers
)
{
    /// <summary>
    /// Flatness used when curves are flattened and open lines are widened, in the same millimetre
    /// units as the drawing.
    /// </summary>
    private const float CurveToleranceMm = 0.04F;
    /// <summary>
    /// Budget shared by every layer of one job; each hatch entry counts as two points.
    /// </summary>
    private const int MaximumJobPoints = 200_000;
    /// <summary>
    /// Create overwrites these defaults with the work area it was given, and MirrorX reads
    /// WorkspaceWidth.
    /// </summary>
    public double WorkspaceWidth { get; init; } = 500;
    public double WorkspaceHeight { get; init; } = 300;

    public static LaserJobPlan Create(
        DrawingDocument document,
        double width = 500,
        double height = 300
    ) => Create(document, width, height, isMetalmaster: false);

    /// <summary>
    /// Gives every layer fibre settings, falling back to the defaults. Engrave layers are then
    /// hatched rather than rasterized, and the fibre speed and power replace the layer's own.
    /// </summary>
    internal static LaserJobPlan CreateMetalmaster(
        DrawingDocument document,
        double width,
        double height
    ) => Create(document, width, height, isMetalmaster: true);

    private static LaserJobPlan Create(
        DrawingDocument document,
        double width,
        double height,
        bool isMetalmaster
    )
    {
        document.Validate();
        // NaN must be tested explicitly because `width <= 0` is false for NaN, so a NaN size would
        // otherwise pass.
        if (double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height)
            || width <= 0 || height <= 0)
            throw new InvalidDataException("Read the controller’s work area before planning a job.");
        var layers = new List<LaserJobLayer>();
        // A layer with no items gets an empty sequence from the lookup; items whose LayerId
        // matches no layer are never visited.
        var itemsByLayer = document.Items.ToLookup(item => item.LayerId);
        // The job bounds start inverted so the first merged layer sets them; only layers that are
        // actually added are merged.
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        int pointCount = 0;

        foreach (var drawingLayer in document.Layers)
        {
            if (!drawingLayer.Visible || drawingLayer.Mode == LayerMode.Guide) continue;

            // Null on plain plans, which routes engrave layers to raster fill and keeps the
            // layer's speed and power.
            var fibre = isMetalmaster ? drawingLayer.Fibre ?? FibreLayerSettings.Default : null;
            double layerMinX = double.PositiveInfinity, layerMinY = double.PositiveInfinity;
            double layerMaxX = double.NegativeInfinity, layerMaxY = double.NegativeInfinity;
            var strokes = new List<LaserStroke>();
            // A non-null list marks an engrave layer and holds one entry per item, each the list
            // of that item's contours.
            var engravingShapes = drawingLayer.Mode == LayerMode.Engrave
                ? new List<IReadOnlyList<IReadOnlyList<DrawingPoint>>>()
                : null;
            foreach (var item in itemsByLayer[drawingLayer.Id])
            {
                // Remembered so only the last stroke this item adds is flagged EndsObject.
                int firstStrokeIndex = strokes.Count;
                var itemContours = new List<IReadOnlyList<DrawingPoint>>();
                // A QR code off an Engrave layer throws. Engrave layers use EngravingGeometry so
                // open lines gain area; other layers use the raw outline.
                var geometry = item.Kind == DrawingKind.QrCode
                    ? engravingShapes == null
                        ? throw new InvalidDataException("Move the QR code to an Engrave layer.")
                        : QrGeometry(item, drawingLayer.EngravingDpi, fibre?.HatchSpacingMm)
                    : engravingShapes == null ? Geometry(item) : EngravingGeometry(item);
                if (item.Kind == DrawingKind.QrCode)
                {
                    // The full item rectangle, clear border included, is checked here because its
                    // runs cover only part of that area.
                    double right = item.X + item.Width;
                    double bottom = item.Y + item.Height;
                    if (item.X < 0 || item.Y < 0 || right > width || bottom > height)
                        throw new InvalidDataException($"The QR code and its clear border on {drawingLayer.Name} must fit inside the {width:g} × {height:g} mm work area.");
                    layerMinX = Math.Min(layerMinX, item.X); layerMinY = Math.Min(layerMinY, item.Y);
                    layerMaxX = Math.Max(layerMaxX, right); layerMaxY = Math.Max(layerMaxY, bottom);
                }
                foreach (var geometryPoints in geometry)
                {
                    var points = RemoveRepeats(geometryPoints);
                    // Contours with fewer than two distinct points are skipped before being
                    // counted or bounds-checked.
                    if (points.Count < 2) continue;

                    pointCount += points.Count;
                    // Checked per contour before the point loop, so an oversized job fails early.
                    if (pointCount > MaximumJobPoints)
                        throw new InvalidDataException("The vector job contains too many points.");

                    foreach (var point in points)
                    {
                        // Every point is checked, not just the bounds, so the error names the
                        // offending layer.
                        if (point.X < 0 || point.X > width || point.Y < 0 || point.Y > height)
                            throw new InvalidDataException($"Artwork on {drawingLayer.Name} extends beyond the {width:g} × {height:g} mm work area.");
                        layerMinX = Math.Min(layerMinX, point.X); layerMinY = Math.Min(layerMinY, point.Y);
                        layerMaxX = Math.Max(layerMaxX, point.X); layerMaxY = Math.Max(layerMaxY, point.Y);
                    }
                    if (engravingShapes == null)
                        strokes.Add(new LaserStroke(points) { EndsObject = false });
                    else if (points.Count >= 3)
                        itemContours.Add(points);
                }
                // Only items with a fillable contour add a shape, so separate-object groups follow
                // those items.
                if (itemContours.Count > 0) engravingShapes!.Add(itemContours);
                if (strokes.Count > firstStrokeIndex)
                    strokes[^1] = strokes[^1] with { EndsObject = true };
            }
            IReadOnlyList<LaserRasterRow>? rasterRows = null;
            if (engravingShapes != null && fibre != null)
            {
                // Separate objects hatch one item per group; otherwise all shapes of the layer
                // form one group filled together.
                IEnumerable<IReadOnlyList<IReadOnlyList<DrawingPoint>>[]> fillGroups = fibre.HatchSeparateObjects
                    ? engravingShapes.Select(shape => new[] { shape })
                    : [engravingShapes.ToArray()];
                foreach (var group in fillGroups)
                {
                    int firstStrokeIndex = strokes.Count;
                    var hatch = MetalmasterHatch.Fill(
                        group, width, height,
                        fibre.HatchSpacingMm, fibre.HatchAngleDegrees,
                        fibre.Crosshatch, fibre.HatchBidirectional, fibre.HatchEvenSpacing);
                    // Each contour is closed by appending its first point when it does not already
                    // end there.
                    var outline = fibre.HatchOutline == FibreHatchOutline.None
                        ? Array.Empty<LaserStroke>()
                        : group.SelectMany(shape => shape)
                            .Select(points => points[0] == points[^1]
                                ? points
                                : [.. points, points[0]])
                            .Select(points => new LaserStroke(points) { EndsObject = false })
                            .ToArray();
                    // Outline strokes count one each and hatch entries two each. With 1000 points
                    // remaining and 10 outline strokes, at most (1000 − 10) / 2 = 495 hatch
                    // entries fit.
                    int remainingPoints = MaximumJobPoints - pointCount;
                    if (outline.Length > remainingPoints || hatch.Count > (remainingPoints - outline.Length) / 2)
                        throw new InvalidDataException("The fibre job contains too many hatch points. Increase hatch spacing or divide the artwork.");
                    pointCount += hatch.Count * 2 + outline.Length;
                    // The outline is traced before the hatch, after it, or not at all.
                    if (fibre.HatchOutline == FibreHatchOutline.BeforeFill)
                        strokes.AddRange(outline);
                    strokes.AddRange(hatch);
                    if (fibre.HatchOutline == FibreHatchOutline.AfterFill)
                        strokes.AddRange(outline);

                    // Closes the group as one object for the controller, as the per-item flag does
                    // for cut strokes.
                    if (strokes.Count > firstStrokeIndex)
                        strokes[^1] = strokes[^1] with { EndsObject = true };
                }
            }
            else if (engravingShapes != null)
            {
                // Plain engrave layers are rasterized at the layer's DPI instead of hatched.
                rasterRows = LaserRasterGeometry.Fill(engravingShapes, drawingLayer.EngravingDpi);
            }
            // A layer whose output is empty is skipped, and its bounds are not merged.
            if (strokes.Count > 0 || rasterRows is { Count: > 0 })
            {
                layers.Add(new LaserJobLayer(
                    drawingLayer.Name,
                    drawingLayer.Mode,
                    fibre?.SpeedMmPerSecond ?? drawingLayer.SpeedMmPerSecond,
                    fibre?.PowerPercent ?? drawingLayer.PowerPercent,
                    drawingLayer.Passes, strokes)
                { RasterRows = rasterRows,
                    EngravingDpi = rasterRows == null ? 500 : drawingLayer.EngravingDpi,
                    PreviewColorRgb = Convert.ToInt32(drawingLayer.Color[1..], 16), Fibre = fibre });
                minX = Math.Min(minX, layerMinX);
                minY = Math.Min(minY, layerMinY);
                maxX = Math.Max(maxX, layerMaxX);
                maxY = Math.Max(maxY, layerMaxY);
            }
        }

        if (layers.Count == 0)
            throw new InvalidDataException("Draw something on a visible Cut or Engrave layer first.");

        return new LaserJobPlan(
            new LaserJobBounds(minX, minY, maxX, maxY),
            layers
        )
        { WorkspaceWidth = width, WorkspaceHeight = height };
    }

    /// <summary>
    /// Mirrors X across the workspace width while Y is unchanged. Left and right swap places, so
    /// bounds 10..60 on a 500 mm area become 440..490.
    /// </summary>
    public LaserJobPlan ToControllerCoordinates()
    {
        var bounds = new LaserJobBounds(MirrorX(Bounds.Right), Bounds.Top, MirrorX(Bounds.Left), Bounds.Bottom);
        var layers = Layers.Select(MirrorLayer).ToArray();
        return this with { Bounds = bounds, Layers = layers };
    }

    /// <summary>
    /// One module is the item width divided by the matrix side and must be at least one hatch
    /// spacing, or one scan row of 25.4 / dpi mm, with 1e-9 slack. At 500 DPI that row is 0.0508
    /// mm.
    /// </summary>
    private static IEnumerable<IReadOnlyList<DrawingPoint>> QrGeometry(
        DrawingItem item, int dpi, double? hatchSpacingMm
    )
    {
        var matrix = DrawingQrCode.Create(item.QrPayload);
        double module = item.Width / matrix.Side;
        double requiredSpacing = hatchSpacingMm ?? 25.4 / dpi;
        if (module + 1e-9 < requiredSpacing)
            throw hatchSpacingMm is { } spacing
                ? new InvalidDataException($"The QR code is too small for {spacing:g} mm hatch spacing. Enlarge it or decrease spacing so each module gets a hatch line.")
                : new InvalidDataException($"The QR code is too small at {dpi} DPI. Enlarge it or increase the engraving DPI so each module gets a scan row.");
        // Each run becomes a rectangle one module tall and Length modules wide, given as four
        // corners without repeating the first.
        foreach (var run in matrix.Runs)
        {
            double left = item.X + run.X * module;
            double right = item.X + (run.X + run.Length) * module;
            double top = item.Y + run.Y * module;
            double bottom = item.Y + (run.Y + 1) * module;
            yield return [
                new DrawingPoint(left, top), new DrawingPoint(right, top),
                new DrawingPoint(right, bottom), new DrawingPoint(left, bottom)
            ];
        }
    }

    /// <summary>
    /// Shapes that are not a Line or an open Polyline pass through unchanged. Lines and open
    /// polylines are widened with a 0.15 round-joined pen into an outline that encloses area to
    /// fill.
    /// </summary>
    private static IEnumerable<IReadOnlyList<DrawingPoint>> EngravingGeometry(DrawingItem item)
    {
        if (item.Kind != DrawingKind.Line && (item.Kind != DrawingKind.Polyline || item.Closed))
        {
            foreach (var figure in Geometry(item)) yield return figure;
            yield break;
        }
        // Geometry yields exactly one list for lines and polylines, so Single holds here.
        var points = RemoveRepeats(Geometry(item).Single());
        if (points.Count < 2) yield break;
        using var path = new GraphicsPath();
        path.AddLines([.. points.Select(point => new PointF((float)point.X, (float)point.Y))]);
        using var pen = new Pen(Color.Black, 0.15F) { LineJoin = LineJoin.Round };
        path.Widen(pen, null, CurveToleranceMm);
        foreach (var figure in PathFigures(path)) yield return figure;
    }

    /// <summary>
    /// Called only for Ellipse and Text items, so any non-text item is drawn as an ellipse.
    /// </summary>
    private static GraphicsPath ShapePath(DrawingItem item)
    {
        if (item.Kind == DrawingKind.Text) return DrawingTextLayout.CreatePath(item);
        var path = new GraphicsPath();
        path.AddEllipse((float)item.X, (float)item.Y, (float)item.Width, (float)item.Height);
        return path;
    }

    /// <summary>
    /// Flatten mutates the path, turning curves into segments. Figures split at each start marker,
    /// and closed subpaths get their first point repeated at the end.
    /// </summary>
    private static IEnumerable<IReadOnlyList<DrawingPoint>> PathFigures(GraphicsPath path)
    {
        if (path.PointCount == 0) yield break;
        path.Flatten(null, CurveToleranceMm);
        var data = path.PathData;
        var figure = new List<DrawingPoint>();
        for (int index = 0; index < data.Points.Length; index++)
        {
            var kind = (PathPointType)data.Types[index];
            if ((kind & PathPointType.PathTypeMask) == PathPointType.Start && figure.Count > 0) { yield return figure; figure = []; }
            var point = data.Points[index];
            figure.Add(new DrawingPoint(point.X, point.Y));
            if ((kind & PathPointType.CloseSubpath) != 0) { figure.Add(figure[0]); yield return figure; figure = []; }
        }
        if (figure.Count > 0) yield return figure;
    }

    /// <summary>
    /// Rectangles and closed polylines are closed by repeating their start. Kinds not listed, such
    /// as QrCode, yield nothing.
    /// </summary>
    private static IEnumerable<IReadOnlyList<DrawingPoint>> Geometry(DrawingItem item)
    {
        var start = new DrawingPoint(item.X, item.Y);
        double right = item.X + item.Width;
        double bottom = item.Y + item.Height;
        switch (item.Kind)
        {
            case DrawingKind.Line:
                yield return [start, new DrawingPoint(right, bottom)];
                yield break;
            case DrawingKind.Rectangle:
                yield return [start, new(right, item.Y), new(right, bottom), new(item.X, bottom), start];
                yield break;
            case DrawingKind.Polyline:
                yield return item.Closed ? [.. item.Points, item.Points[0]] : item.Points;
                yield break;
            case DrawingKind.Ellipse:
            case DrawingKind.Text:
            {
                using var path = ShapePath(item);
                foreach (var figure in PathFigures(path)) yield return figure;
                yield break;
            }
        }
    }

    /// <summary>
    /// Drops only consecutive duplicates, so a closed contour keeps its final repeat of the start
    /// point.
    /// </summary>
    private static List<DrawingPoint> RemoveRepeats(IReadOnlyList<DrawingPoint> stroke)
    {
        var points = new List<DrawingPoint>(stroke.Count);
        foreach (var point in stroke)
        {
            if (points.Count == 0 || points[^1] != point) points.Add(point);
        }
        return points;
    }
    private double MirrorX(double value) => WorkspaceWidth - value;
    private LaserJobLayer MirrorLayer(LaserJobLayer layer) => layer with
    {
        Strokes = [.. layer.Strokes.Select(MirrorStroke)],
        RasterRows = layer.RasterRows?.Select(MirrorRow).ToArray()
    };
    private LaserStroke MirrorStroke(LaserStroke stroke) => stroke with
    {
        Points = [.. stroke.Points.Select(point => new DrawingPoint(MirrorX(point.X), point.Y))]
    };
    /// <summary>
    /// Spans are reversed and each swaps left and right, so rows stay ordered. On a 500 mm area,
    /// spans 10..20 and 30..40 become 460..470 and 480..490.
    /// </summary>
    private LaserRasterRow MirrorRow(LaserRasterRow row) => new(row.Y,
        [.. row.Spans.Reverse().Select(span => new LaserRasterSpan(MirrorX(span.Right), MirrorX(span.Left)))]);
}
