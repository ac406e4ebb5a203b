namespace BribeTor;

/// <summary>
/// Captures items and their bounds at the start of a resize, then scales them from those
/// captured values into new bounds, so repeated applies during a drag never compound. Text and
/// QR codes scale by the width's factor, keeping their proportions.
/// </summary>
internal sealed class DrawingResizeTransform
{
    private readonly DrawingResizeBounds original;
    private readonly (DrawingItem Item, DrawingItem Start)[] captured;

    private DrawingResizeTransform(DrawingResizeBounds original, (DrawingItem Item, DrawingItem Start)[] captured)
    {
        this.original = original;
        this.captured = captured;
    }

    public bool HasChanges { get; private set; }

    public static DrawingResizeTransform Capture(IEnumerable<DrawingItem> items, DrawingResizeBounds bounds) =>
        new(bounds, items.Select(item => (item, item.Clone())).ToArray());

    /// <summary>False, with every item left as it was, for invalid bounds or results.</summary>
    public bool TryApply(DrawingResizeBounds bounds)
    {
        if (!bounds.IsValid || !original.IsValid) return false;
        // An axis with no extent cannot scale, so it only moves.
        double scaleX = original.Width == 0 ? 1 : bounds.Width / original.Width;
        double scaleY = original.Height == 0 ? 1 : bounds.Height / original.Height;
        double MapX(double x) => bounds.Left + (x - original.Left) * scaleX;
        double MapY(double y) => bounds.Top + (y - original.Top) * scaleY;
        var results = new DrawingItem[captured.Length];
        for (int index = 0; index < captured.Length; index++)
        {
            DrawingItem start = captured[index].Start, result = start.Clone();
            result.X = MapX(start.X);
            result.Y = MapY(start.Y);
            switch (start.Kind)
            {
                case DrawingKind.Text:
                    result.TextSize = start.TextSize * scaleX;
                    result.TextBoxWidth = start.TextBoxWidth * scaleX;
                    if (!DrawingDocument.IsValidText(result.Text, result.TextSize, result.TextAlignment, result.TextBoxWidth)) return false;
                    break;
                case DrawingKind.QrCode:
                    result.Width = result.Height = start.Width * scaleX;
                    break;
                case DrawingKind.Polyline:
                    result.Points = start.Points.Select(point => new DrawingPoint(MapX(point.X), MapY(point.Y))).ToList();
                    break;
                default:
                    result.Width = start.Width * scaleX;
                    result.Height = start.Height * scaleY;
                    break;
            }
            if (!double.IsFinite(result.X) || !double.IsFinite(result.Y) || !double.IsFinite(result.Width) || !double.IsFinite(result.Height))
                return false;
            results[index] = result;
        }
        for (int index = 0; index < captured.Length; index++) CopyGeometry(results[index], captured[index].Item);
        HasChanges = captured.Any(entry => !SameGeometry(entry.Item, entry.Start));
        return true;
    }

    /// <summary>Puts every item back as it was captured.</summary>
    public void Restore()
    {
        foreach (var (item, start) in captured) CopyGeometry(start, item);
        HasChanges = false;
    }

    private static void CopyGeometry(DrawingItem from, DrawingItem to)
    {
        to.X = from.X; to.Y = from.Y; to.Width = from.Width; to.Height = from.Height;
        to.TextSize = from.TextSize; to.TextBoxWidth = from.TextBoxWidth;
        to.Points = [.. from.Points];
    }

    private static bool SameGeometry(DrawingItem a, DrawingItem b) =>
        a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height &&
        a.TextSize == b.TextSize && a.TextBoxWidth == b.TextBoxWidth && a.Points.SequenceEqual(b.Points);
}
