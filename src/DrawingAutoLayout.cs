/*
 * Places rectangular artwork groups on a work area in rows, left to right from the top margin. For
 * each group it returns the translation that moves its bounds to the chosen spot. Arrange
 * validates the area, margin, gap and each group, clips fixed obstacles to the area and sorts them
 * by left edge. For each group it asks FindOnShelf for the first position on the current row that
 * clears those obstacles. When the group would cross the right limit, the row moves below its
 * tallest group, or, on an empty row, below the nearest obstacle that blocked it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BribeTor;

/// <summary>
/// Edges in millimetres with Top above Bottom; ValidateBounds rejects any bounds whose Width or
/// Height comes out negative.
/// </summary>
internal readonly record struct DrawingLayoutBounds(
    double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;
    public double Height => Bottom - Top;
}

internal static class DrawingAutoLayout
{
    /// <summary>
    /// Lets an exact fit pass when rounding leaves the edge a hair past the limit.
    /// </summary>
    private const double FitToleranceMm = 1e-9;
    /// <summary>
    /// Used by Advance when span and gap are both zero, so zero-size groups still move the cursor
    /// forward.
    /// </summary>
    private const double MinimumStepMm = 0.001;

    /// <summary>
    /// Result entries match groups by index. For a 100×50 mm bed with a 5 mm margin, the limits are
    /// right 95 and bottom 45, leaving 90×40 mm usable.
    /// </summary>
    internal static IReadOnlyList<DrawingPoint> Arrange(
        IReadOnlyList<DrawingLayoutBounds> groups, double bedWidthMm, double bedHeightMm,
        double marginMm, double gapMm,
        IReadOnlyList<DrawingLayoutBounds>? obstacles = null)
    {
        ArgumentNullException.ThrowIfNull(groups);
        if (!double.IsFinite(bedWidthMm) || !double.IsFinite(bedHeightMm) ||
            bedWidthMm <= 0 || bedHeightMm <= 0)
        {
            throw new InvalidDataException(
                "The work area must have a positive width and height.");
        }
        if (!double.IsFinite(marginMm) || marginMm < 0 ||
            !double.IsFinite(gapMm) || gapMm < 0)
        {
            throw new InvalidDataException(
                "Enter a nonnegative margin and gap in millimetres.");
        }

        double maxRight = bedWidthMm - marginMm;
        double maxBottom = bedHeightMm - marginMm;
        double usableWidth = maxRight - marginMm;
        double usableHeight = maxBottom - marginMm;
        if (usableWidth <= 0 || usableHeight <= 0)
        {
            throw new InvalidDataException(
                "The margin leaves no usable space on the work area.");
        }
        IReadOnlyList<DrawingLayoutBounds> fixedObstacles = ClipObstacles(
            obstacles, bedWidthMm, bedHeightMm);
        DrawingPoint[] result = new DrawingPoint[groups.Count];
        double x = marginMm;
        double y = marginMm;
        double rowHeight = 0;
        bool hasArtwork = false;
        for (int index = 0; index < groups.Count; index++)
        {
            DrawingLayoutBounds group = groups[index];
            ValidateBounds(group, $"Artwork group {index + 1}");
            double width = group.Width;
            double height = group.Height;
            if (Exceeds(width, usableWidth) || Exceeds(height, usableHeight))
            {
                throw new InvalidDataException(
                    $"Artwork group {index + 1} is {width:0.###} × {height:0.###} mm " +
                    $"and the work area inside the margin is {usableWidth:0.###} × " +
                    $"{usableHeight:0.###} mm.");
            }

            while (true)
            {
                // Checked before each shelf search, so a group that would pass the bottom margin
                // fails instead of moving to yet another row.
                if (Exceeds(y + height, maxBottom))
                {
                    throw NoRoom(index);
                }
                var (candidateX, nextFreeY) = FindOnShelf(
                    fixedObstacles, x, y, width, height, maxRight, gapMm);
                if (!Exceeds(candidateX + width, maxRight))
                {
                    var translation = new DrawingPoint(candidateX - group.Left, y - group.Top);
                    if (!double.IsFinite(translation.X) || !double.IsFinite(translation.Y))
                    {
                        throw new InvalidDataException(
                            $"Artwork group {index + 1} is too far from the work " +
                            "area to move.");
                    }
                    result[index] = translation;
                    // The next group on this row starts one gap past this group's right edge.
                    x = Advance(candidateX, width, gapMm);
                    rowHeight = Math.Max(rowHeight, height);
                    hasArtwork = true;
                    break;
                }

                // A row with artwork moves below its tallest group plus the gap. An empty row was
                // blocked only by obstacles, so it moves to the nearest blocking obstacle's bottom
                // plus the gap.
                double nextY = hasArtwork ? Advance(y, rowHeight, gapMm) : nextFreeY;
                // An infinite nextFreeY, or a row that would not move down, would loop forever, so
                // both are reported as no room.
                if (!double.IsFinite(nextY) || nextY <= y)
                {
                    throw NoRoom(index);
                }
                y = nextY;
                x = marginMm;
                rowHeight = 0;
                hasArtwork = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Pushes x past each obstacle that overlaps the candidate's row band, both widened by the gap.
    /// For x 5, width 20, gap 2 and an overlapping obstacle spanning 10 to 30, x becomes 32. The
    /// loop stops once the candidate passes the right limit or ends before the next obstacle's left
    /// edge, which relies on the left-edge order.
    /// </summary>
    private static (double X, double NextFreeY) FindOnShelf(
        IReadOnlyList<DrawingLayoutBounds> obstacles, double x, double y,
        double width, double height, double right, double gap)
    {
        double nextFreeY = double.PositiveInfinity;
        foreach (DrawingLayoutBounds obstacle in obstacles)
        {
            if (Exceeds(x + width, right))
            {
                break;
            }
            if (!Exceeds(x + width + gap, obstacle.Left))
            {
                break;
            }
            if (Exceeds(y + height + gap, obstacle.Top) &&
                Exceeds(obstacle.Bottom + gap, y) &&
                Exceeds(obstacle.Right + gap, x))
            {
                x = obstacle.Right + gap;
                // Records the highest point below which some pushing obstacle stops blocking, for
                // use when an empty row must move down.
                nextFreeY = Math.Min(nextFreeY, obstacle.Bottom + gap);
            }
        }
        return (x, nextFreeY);
    }

    /// <summary>
    /// Drops obstacles wholly outside the bed, clips the rest to it and sorts them by left edge for
    /// FindOnShelf's early exit.
    /// </summary>
    private static IReadOnlyList<DrawingLayoutBounds> ClipObstacles(
        IReadOnlyList<DrawingLayoutBounds>? obstacles, double bedWidth, double bedHeight)
    {
        if (obstacles == null || obstacles.Count == 0)
        {
            return Array.Empty<DrawingLayoutBounds>();
        }

        var clipped = new List<DrawingLayoutBounds>();
        foreach (DrawingLayoutBounds obstacle in obstacles)
        {
            ValidateBounds(obstacle, "Fixed artwork");
            if (obstacle.Right < 0 || obstacle.Left > bedWidth ||
                obstacle.Bottom < 0 || obstacle.Top > bedHeight)
            {
                continue;
            }
            clipped.Add(new DrawingLayoutBounds(
                Math.Max(0, obstacle.Left), Math.Max(0, obstacle.Top),
                Math.Min(bedWidth, obstacle.Right), Math.Min(bedHeight, obstacle.Bottom)));
        }
        return clipped.OrderBy(obstacle => obstacle.Left).ToArray();
    }

    private static void ValidateBounds(DrawingLayoutBounds bounds, string name)
    {
        if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top) ||
            !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) ||
            bounds.Width < 0 || bounds.Height < 0)
        {
            throw new InvalidDataException(name + " has invalid bounds.");
        }
    }

    private static bool Exceeds(double value, double maximum) =>
        value - maximum > FitToleranceMm;

    /// <summary>
    /// For position 10, span 20 and gap 2 this returns 32; a zero span and zero gap step by
    /// MinimumStepMm instead.
    /// </summary>
    private static double Advance(double position, double span, double gap) =>
        position + (span == 0 && gap == 0 ? MinimumStepMm : span + gap);

    private static InvalidDataException NoRoom(int index) => new(
        $"There is no room for artwork group {index + 1} with the current margin " +
        "and gap.");
}
