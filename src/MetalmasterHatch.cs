/*
 * Fills closed contours inside a rectangular marking field with parallel straight hatch strokes.
 * Fill checks the field, spacing, angle and every contour point, normalizes the angle, then runs
 * AddLayer once, or twice with the perpendicular angle when crosshatching. Each layer rotates the
 * shapes about the field centre so the hatch lines become horizontal. It takes rows of spans from
 * LaserRasterGeometry.FillAtSpacing and rotates each span's ends back into field coordinates as
 * strokes. Both layers append to one shared list, first layer first.
 */
namespace BribeTor;

internal static class MetalmasterHatch
{
    internal const double MinimumSpacingMm = 0.001;
    /// <summary>
    /// Points may sit this far outside the field, absorbing rounding in the input and in the
    /// back-rotation.
    /// </summary>
    private const double FieldToleranceMm = 1e-9;

    internal static IReadOnlyList<LaserStroke> Fill(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<DrawingPoint>>> shapes,
        double fieldWidthMm,
        double fieldHeightMm,
        double spacingMm,
        double angleDegrees,
        bool crosshatch,
        bool bidirectional = false,
        bool evenSpacing = false)
    {
        if (!double.IsFinite(fieldWidthMm) || fieldWidthMm <= 0 || !double.IsFinite(fieldHeightMm) || fieldHeightMm <= 0)
        {
            throw new InvalidDataException("The Metalmaster field has invalid dimensions.");
        }

        // Spacing must be at least MinimumSpacingMm, and the field's longer side divided by the
        // spacing must stay under the limit.
        if (!double.IsFinite(spacingMm) || spacingMm < MinimumSpacingMm ||
            Math.Max(fieldWidthMm, fieldHeightMm) / spacingMm > 1073741823.5)
        {
            throw new InvalidDataException("The Metalmaster hatch spacing is too small or invalid.");
        }

        if (!double.IsFinite(angleDegrees))
        {
            throw new InvalidDataException("The Metalmaster hatch angle must be a finite number.");
        }

        foreach (IReadOnlyList<IReadOnlyList<DrawingPoint>> shape in shapes)
        {
            foreach (IReadOnlyList<DrawingPoint> contour in shape)
            {
                if (contour.Count < 3)
                {
                    throw new InvalidDataException("A filled contour needs at least three points.");
                }

                foreach (DrawingPoint point in contour)
                {
                    ValidatePoint(point, fieldWidthMm, fieldHeightMm);
                }
            }
        }

        // C# % keeps the sign of the dividend, so -30 gives -30 and becomes 150, while 200 gives
        // 20.
        var normalizedAngle = angleDegrees % 180.0;
        if (normalizedAngle < 0)
        {
            normalizedAngle += 180.0;
        }

        var strokes = new List<LaserStroke>();
        // Contours are validated before this return, so bad input throws even when no layer runs.
        if (shapes.Count == 0)
        {
            return strokes;
        }

        AddLayer(normalizedAngle);
        if (crosshatch)
        {
            // Keeps the second angle in [0, 180): 30 becomes 120 and 150 becomes 60.
            AddLayer(normalizedAngle < 90 ? normalizedAngle + 90 : normalizedAngle - 90);
        }

        return strokes;

        void AddLayer(double angle)
        {
            var centerX = fieldWidthMm / 2;
            var centerY = fieldHeightMm / 2;
            var radians = angle * Math.PI / 180.0;
            // Math.Cos of pi/2 is a tiny nonzero value, so 90 is set to exactly zero.
            var cosine = angle == 90 ? 0.0 : Math.Cos(radians);
            var sine = Math.Sin(radians);
            // Project rotates about the field centre, and Unproject applies the inverse rotation.
            // At 90 degrees, (centerX+1, centerY) projects to (0, 1) and unprojects back.
            DrawingPoint Project(DrawingPoint point)
            {
                var x = point.X - centerX;
                var y = point.Y - centerY;
                return new DrawingPoint((cosine * x) - (sine * y), (sine * x) + (cosine * y));
            }

            DrawingPoint Unproject(double x, double y)
            {
                var point = new DrawingPoint(centerX + (cosine * x) + (sine * y), centerY - (sine * x) + (cosine * y));
                // A small overshoot is clamped into the field, while a larger one throws.
                ValidatePoint(point, fieldWidthMm, fieldHeightMm);
                return new DrawingPoint(Math.Clamp(point.X, 0, fieldWidthMm), Math.Clamp(point.Y, 0, fieldHeightMm));
            }

            var projectedShapes = shapes.Select(shape => shape.Select(contour => contour.Select(Project).ToArray()).ToArray()).ToArray();

            var scanSpacingMm = spacingMm;
            double firstYMm = 0;
            IReadOnlyList<LaserRasterRow> rows;
            // Stretches the spacing so rows split the projected height evenly from its lowest
            // point. A range of 10 with spacing 3 gives ceil(3.33) = 4 gaps of 2.5. Without this,
            // rows start at Y 0.
            if (evenSpacing)
            {
                var projectedY = projectedShapes
                    .SelectMany(shape => shape)
                    .SelectMany(contour => contour)
                    .Select(point => point.Y)
                    .ToArray();
                if (projectedY.Length == 0)
                {
                    return;
                }

                firstYMm = projectedY.Min();
                var rangeMm = projectedY.Max() - firstYMm;
                // A zero range means every projected point shares one Y, so this layer adds no
                // strokes.
                if (rangeMm <= 0)
                {
                    return;
                }

                scanSpacingMm = rangeMm / Math.Ceiling(rangeMm / spacingMm);
            }

            rows = LaserRasterGeometry.FillAtSpacing(projectedShapes, scanSpacingMm, firstYMm);

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                // In bidirectional mode, odd rows reverse both span order and endpoints, so the
                // head runs back right to left.
                var reverse = bidirectional && rowIndex % 2 == 1;
                for (var spanIndex = 0; spanIndex < row.Spans.Count; spanIndex++)
                {
                    var projectedSpan = row.Spans[reverse ? row.Spans.Count - 1 - spanIndex : spanIndex];
                    var first = Unproject(reverse ? projectedSpan.Right : projectedSpan.Left, row.Y);
                    var second = Unproject(reverse ? projectedSpan.Left : projectedSpan.Right, row.Y);
                    // Skips zero-length strokes, such as both ends clamping to one point.
                    if (first != second)
                    {
                        strokes.Add(new LaserStroke([first, second])
                        {
                            IsHatch = true,
                            EndsObject = false
                        });
                    }
                }
            }
        }
    }

    private static void ValidatePoint(DrawingPoint point, double fieldWidthMm, double fieldHeightMm)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
            point.X < -FieldToleranceMm || point.X > fieldWidthMm + FieldToleranceMm ||
            point.Y < -FieldToleranceMm || point.Y > fieldHeightMm + FieldToleranceMm)
        {
            throw new InvalidDataException($"Hatch geometry extends beyond the {fieldWidthMm:g} × {fieldHeightMm:g} mm marking field.");
        }
    }
}
