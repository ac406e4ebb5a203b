/*
 * Lays out a prepared list of plates onto fixed-size sheets and builds one drawing document per
 * sheet. The plan holds the captions, the outline points and the hole centres, all relative to a
 * plate's top-left corner. CreateSheet takes one sheet's slice of plates and places them column by
 * column. For each plate it emits a caption, hole ellipses and an outline on separate engrave and
 * cut layers. A null entry still gets holes and an outline, but no text.
 */
namespace BribeTor;

internal sealed record PlateListOptions(
    double SheetWidth,
    double SheetHeight,
    double PlateWidth,
    double PlateHeight,
    double Gap,
    double CornerRadius,
    PlateCorners Corners,
    double HoleDiameter,
    double HoleInset,
    PlateHoles Holes,
    double TextHeight,
    bool FitText);

/// <summary>
/// X and Y are offsets from the plate's top-left corner, and CapHeight becomes the item's TextSize.
/// </summary>
internal readonly record struct PlateCaption(string Text, double X, double Y, double CapHeight);

internal sealed class PlateListPlan
{
    private int rows;
    /// <summary>
    /// A null entry is a plate that is drawn without a caption.
    /// </summary>
    private IReadOnlyList<PlateCaption?> plates;
    /// <summary>
    /// Outline points relative to the plate's origin; they are used only when corners are rounded.
    /// </summary>
    private DrawingPoint[] outline;
    /// <summary>
    /// Hole centres relative to the plate's origin; an empty array leaves the hole layer out of the
    /// document.
    /// </summary>
    private DrawingPoint[] holes;

    public PlateListPlan(
        PlateListOptions options,
        int rows,
        int platesPerSheet,
        IReadOnlyList<PlateCaption?> plates,
        DrawingPoint[] outline,
        DrawingPoint[] holes)
    {
        this.rows = rows;
        this.plates = plates;
        this.outline = outline;
        this.holes = holes;
        this.Options = options;
        this.PlatesPerSheet = platesPerSheet;
    }

    public PlateListOptions Options { get; }
    public int PlateCount => this.plates.Count;
    public int PlatesPerSheet { get; }
    /// <summary>
    /// Ceiling division: 25 plates at 10 per sheet gives 24 / 10 + 1 = 3. With no plates, -1 / 10
    /// truncates to 0, so the count is 1.
    /// </summary>
    public int SheetCount => (this.PlateCount - 1) / this.PlatesPerSheet + 1;

    public DrawingDocument CreateSheet(int zeroBasedIndex)
    {
        // The uint cast turns a negative index into a huge value, so one comparison rejects both
        // ends.
        if ((uint)zeroBasedIndex >= (uint)this.SheetCount) throw new ArgumentOutOfRangeException(nameof(zeroBasedIndex));
        var engrave = new DrawingLayer { Name = "Engrave text", Color = "#252525", Mode = LayerMode.Engrave };
        var holeLayer = new DrawingLayer { Name = "Cut holes", Color = "#C1406C", Mode = LayerMode.Cut };
        var outlineLayer = new DrawingLayer { Name = "Cut outlines", Color = "#C26622", Mode = LayerMode.Cut };
        var document = new DrawingDocument { Layers = [engrave] };
        if (this.holes.Length > 0) document.Layers.Add(holeLayer);
        document.Layers.Add(outlineLayer);
        var start = zeroBasedIndex * this.PlatesPerSheet;
        // The last sheet may be partial: 25 plates at 10 per sheet, index 2 gives start 20 and
        // count 5.
        var count = Math.Min(this.PlatesPerSheet, this.PlateCount - start);
        const double margin = PlateListGenerator.SheetMargin;
        for (var offset = 0; offset < count; offset++)
        {
            // Offset / rows picks the column and offset % rows the row; with 4 rows, offset 5
            // lands in column 1, row 1. Min clamps each plate so it ends inside the far margin.
            var x = Math.Min(
                margin + offset / this.rows * (this.Options.PlateWidth + this.Options.Gap),
                this.Options.SheetWidth - margin - this.Options.PlateWidth);
            var y = Math.Min(
                margin + offset % this.rows * (this.Options.PlateHeight + this.Options.Gap),
                this.Options.SheetHeight - margin - this.Options.PlateHeight);
            if (this.plates[start + offset] is { } plate)
            {
                document.Items.Add(new DrawingItem
                {
                    LayerId = engrave.Id,
                    Kind = DrawingKind.Text,
                    Text = plate.Text,
                    TextSize = plate.CapHeight,
                    TextAlignment = ParagraphAlignment.Center,
                    X = x + plate.X,
                    Y = y + plate.Y
                });
            }
            foreach (var point in this.holes)
            {
                // Ellipses are placed by their top-left corner, so each centre is shifted back by
                // the radius.
                var radius = this.Options.HoleDiameter / 2;
                document.Items.Add(new DrawingItem
                {
                    LayerId = holeLayer.Id,
                    Kind = DrawingKind.Ellipse,
                    X = x + point.X - radius,
                    Y = y + point.Y - radius,
                    Width = this.Options.HoleDiameter,
                    Height = this.Options.HoleDiameter
                });
            }
            var border = new DrawingItem
            {
                LayerId = outlineLayer.Id,
                Kind = DrawingKind.Rectangle,
                X = x,
                Y = y,
                Width = this.Options.PlateWidth,
                Height = this.Options.PlateHeight
            };
            // Rounded corners replace the plain rectangle with a closed polyline from the outline,
            // moved to this plate's position.
            if (this.Options.CornerRadius > 0 && this.Options.Corners != PlateCorners.None)
            {
                border.Kind = DrawingKind.Polyline;
                border.Closed = true;
                border.Points = this.outline.Select(point => new DrawingPoint(x + point.X, y + point.Y)).ToList();
            }
            document.Items.Add(border);
        }
        document.Validate();
        return document;
    }
}
