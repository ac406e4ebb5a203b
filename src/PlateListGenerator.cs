/*
 * Turns lines of text into captions laid out on identical plates, then writes the plates as SVG
 * sheets. Create checks the options, builds the plate outline as a polygon whose corners are
 * quadratic Bézier curves, places mounting holes against that outline, and scales each caption so
 * its bounds stay inside the outline. It returns a PlateListPlan with the grid capacity.
 * PlateSheetExport renders every sheet of a plan to a temporary file beside its destination, and
 * moves the files into place only after all sheets have rendered.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Collections.ObjectModel;

namespace BribeTor;

internal static class PlateListGenerator
{
    internal const double SheetMargin = 5.0;
    /// <summary>
    /// GeometryTolerance absorbs floating-point rounding so exact fits are not rejected;
    /// TextReferenceSize is the cap height at which text is measured once and then scaled.
    /// </summary>
    const double MinimumDimension = 0.001, CornerTolerance = 0.025, TextReferenceSize = 100.0, GeometryTolerance = 1.0e-8;

    public static PlateListPlan Create(PlateListOptions options, string text)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);
        DrawingPoint[] outline = CreateOutline(options), holes = CreateHoles(options, outline);
        var captions = new List<PlateCaption?>();
        // Null text counts as empty, which gives one blank row and so the error below. Line
        // endings are normalised so that CRLF and CR split like LF. Blank rows are skipped but
        // still advance the row number used in error messages. A row made only of commas yields a
        // null caption, and that entry is kept in the list.
        string[] rows = (text ?? "").ReplaceLineEndings("\n").Split('\n');
        for (int i = 0; i < rows.Length; i++)
            if (!string.IsNullOrWhiteSpace(rows[i])) captions.Add(LayoutText(rows[i], i + 1, options, outline));
        if (captions.Count == 0) throw new InvalidDataException("Enter at least one line of plate text.");
        // The product is taken in long and clamped, so a large grid cannot overflow int. Only the
        // row count and the total capacity go into the plan.
        int plateRows = Capacity(options.SheetHeight, options.PlateHeight, options.Gap),
            columns = Capacity(options.SheetWidth, options.PlateWidth, options.Gap),
            capacity = (int)Math.Min(int.MaxValue, (long)plateRows * columns);
        return new PlateListPlan(options, plateRows, capacity, captions, outline, holes);
    }

    /// <summary>
    /// n plates fit when n·plate + (n−1)·gap ≤ sheet − 2·margin, which rearranges to n ≤ (usable +
    /// gap)/(plate + gap). For example, a 300 mm sheet with 50 mm plates and 5 mm gaps gives 295/55
    /// = 5.36, so 5 plates, using 270 of the 290 usable mm.
    /// </summary>
    static int Capacity(double sheet, double plate, double gap) => (int)Math.Floor((sheet - 2 * SheetMargin + gap + GeometryTolerance) / (plate + gap));

    static void ValidateOptions(PlateListOptions options)
    {
        // NaN and infinities fail ValidNonnegative. Each sheet axis must lie within the 500 × 300
        // bed and exceed the two margins.
        if (!ValidNonnegative(options.SheetWidth) || !ValidNonnegative(options.SheetHeight) || options.SheetWidth > 500d ||
            options.SheetHeight > 300d || options.SheetWidth <= 2 * SheetMargin || options.SheetHeight <= 2 * SheetMargin)
            throw new InvalidDataException($"Enter a sheet size within the {500d:g} × {300d:g} mm bed with room for the {SheetMargin:g} mm margins.");
        if (!ValidNonnegative(options.PlateWidth) || !ValidNonnegative(options.PlateHeight) || options.PlateWidth < MinimumDimension || options.PlateHeight < MinimumDimension ||
            !ValidNonnegative(options.TextHeight) || options.TextHeight < MinimumDimension)
            throw new InvalidDataException("Enter positive plate dimensions and text height of at least 0.001 mm.");
        // The tolerance lets a plate that exactly fills the usable area pass.
        if (options.PlateWidth > options.SheetWidth - 2 * SheetMargin + GeometryTolerance || options.PlateHeight > options.SheetHeight - 2 * SheetMargin + GeometryTolerance)
            throw new InvalidDataException("The plate must fit on the sheet with a 5 mm border on each side.");
        // Zero is allowed here; a zero hole diameter later means no holes at all.
        if (!ValidNonnegative(options.Gap) || !ValidNonnegative(options.CornerRadius) || !ValidNonnegative(options.HoleDiameter) || !ValidNonnegative(options.HoleInset))
            throw new InvalidDataException("Gap, corner radius, hole diameter and hole inset must be zero or greater.");
        // Bits outside the All masks are rejected, so undefined flag values cannot reach the
        // layout.
        if ((options.Corners & ~PlateCorners.All) != 0 || (options.Holes & ~PlateHoles.All) != 0)
            throw new InvalidDataException("Choose named plate corners and hole positions.");
    }

    static bool ValidNonnegative(double value) => double.IsFinite(value) && value >= 0;

    /// <summary>
    /// Coordinates start at the plate's top-left with y growing downward. Points run along the top
    /// edge to the right, then down the right side, along the bottom and up the left side.
    /// InsideOutline relies on this order to read interior points as positive distances.
    /// </summary>
    static DrawingPoint[] CreateOutline(PlateListOptions options)
    {
        double CornerFor(PlateCorners corner) => (options.Corners & corner) == 0 ? 0 : options.CornerRadius;
        double topLeft = CornerFor(PlateCorners.TopLeft), topRight = CornerFor(PlateCorners.TopRight), bottomLeft = CornerFor(PlateCorners.BottomLeft), bottomRight = CornerFor(PlateCorners.BottomRight);
        double width = options.PlateWidth, height = options.PlateHeight;
        // Two radii on the same edge must not add up to more than that edge, or their curves would
        // cross.
        if (topLeft + topRight > width || bottomLeft + bottomRight > width || topLeft + bottomLeft > height || topRight + bottomRight > height)
            throw new InvalidDataException("The selected corner radii overlap along an edge of the plate.");
        // Starting at the end of the top-left curve means that curve is emitted last and closes
        // the loop.
        var points = new List<DrawingPoint> { new(topLeft, 0) };
        void Add(DrawingPoint start, DrawingPoint corner, DrawingPoint end, double radius)
        {
            // Consecutive duplicates are skipped, such as where two radii meet at the middle of an
            // edge. A zero-length edge would make InsideOutline's division non-finite.
            void AddPoint(DrawingPoint point) { if (points[^1] != point) points.Add(point); }
            AddPoint(start);
            if (radius == 0) return;
            // The step count grows with the square root of the radius and is at least 2. For
            // example, r = 5 gives √(1.414·5/0.1) ≈ 8.4, so 9 steps: 8 interior points plus the
            // end point.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(Math.Sqrt(2) * radius / 0.1)));
            for (int i = 1; i < steps; i++)
            {
                double t = (double)i / steps, u = 1 - t;
                AddPoint(new(u * u * start.X + 2 * u * t * corner.X + t * t * end.X, u * u * start.Y + 2 * u * t * corner.Y + t * t * end.Y));
            }
            AddPoint(end);
        }
        Add(new(width - topRight, 0), new(width, 0), new(width, topRight), topRight);
        Add(new(width, height - bottomRight), new(width, height), new(width - bottomRight, height), bottomRight);
        Add(new(bottomLeft, height), new(0, height), new(0, height - bottomLeft), bottomLeft);
        Add(new(0, topLeft), new(0, 0), new(topLeft, 0), topLeft);
        // The last corner ends on the first point, so the duplicate is dropped and the wrap-around
        // edge is not zero length.
        if (points[^1] == points[0]) points.RemoveAt(points.Count - 1);
        return points.ToArray();
    }

    static DrawingPoint[] CreateHoles(PlateListOptions options, DrawingPoint[] outline)
    {
        // A hole list with no positions or a zero diameter yields no holes. A nonzero diameter
        // below the minimum is rejected instead.
        if (options.Holes == 0 || options.HoleDiameter == 0) return [];
        if (options.HoleDiameter < MinimumDimension) throw new InvalidDataException("Use a hole diameter of at least 0.001 mm.");
        // Insets are measured from each plate edge to the hole centre; the centre-left and
        // centre-right holes sit at half the plate height.
        double left = options.HoleInset, right = options.PlateWidth - options.HoleInset, top = options.HoleInset,
               middle = options.PlateHeight / 2, bottom = options.PlateHeight - options.HoleInset, radius = options.HoleDiameter / 2;
        var holes = new List<DrawingPoint>();
        void Add(PlateHoles position, double x, double y, string name)
        {
            if ((options.Holes & position) == 0) return;
            var point = new DrawingPoint(x, y);
            // With a clearance equal to the radius, the centre must be at least one radius from
            // every edge line.
            if (!InsideOutline(outline, point, radius)) throw new InvalidDataException("The " + name + " hole extends outside the plate outline. Adjust the diameter or inset.");
            foreach (var other in holes)
                if (Math.Sqrt(Math.Pow(other.X - x, 2) + Math.Pow(other.Y - y, 2)) + GeometryTolerance < options.HoleDiameter) throw new InvalidDataException("The " + name + " hole overlaps another hole.");
            holes.Add(point);
        }
        Add(PlateHoles.TopLeft, left, top, "top-left"); Add(PlateHoles.TopRight, right, top, "top-right");
        Add(PlateHoles.BottomLeft, left, bottom, "bottom-left"); Add(PlateHoles.BottomRight, right, bottom, "bottom-right");
        Add(PlateHoles.CenterLeft, left, middle, "centre-left"); Add(PlateHoles.CenterRight, right, middle, "centre-right");
        return holes.ToArray();
    }

    static PlateCaption? LayoutText(string row, int rowNumber, PlateListOptions options, DrawingPoint[] outline)
    {
        // Commas split one row into several text lines, so "A, B" becomes "A\nB".
        string text = string.Join('\n', row.Split(',').Select(line => line.Trim()));
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!DrawingDocument.IsValidText(text, TextReferenceSize, ParagraphAlignment.Center, 0))
            throw new InvalidDataException($"Plate list row {rowNumber} contains invalid text or is too long." );
        // The text is measured once at the reference size, and later sizes scale this box linearly
        // as a ratio of TextReferenceSize.
        RectangleF reference = Measure(text, TextReferenceSize);
        if (reference.Width <= 0 || reference.Height <= 0) throw new InvalidDataException($"Plate list row {rowNumber} has no visible lettering.");
        // Fit Text keeps a margin of 2 mm or 10% of the plate dimension, whichever is smaller; a
        // 15 mm tall plate gets 1.5 mm. Without Fit Text the margin is zero.
        double insetX = options.FitText ? Math.Min(2, options.PlateWidth * 0.1) : 0,
               insetY = options.FitText ? Math.Min(2, options.PlateHeight * 0.1) : 0;
        // The text box is centred and grown by the margins. All four corners of that box must lie
        // inside the outline polygon, which catches rounded corners cutting into a box that fits
        // the plate rectangle.
        bool Fits(double width, double height)
        {
            double left = (options.PlateWidth - width) / 2 - insetX, bottom = (options.PlateHeight - height) / 2 - insetY;
            return left >= -GeometryTolerance && bottom >= -GeometryTolerance &&
                   InsideOutline(outline, new(left, bottom), 0) && InsideOutline(outline, new(options.PlateWidth - left, bottom), 0) &&
                   InsideOutline(outline, new(left, options.PlateHeight - bottom), 0) && InsideOutline(outline, new(options.PlateWidth - left, options.PlateHeight - bottom), 0);
        }
        double size = options.TextHeight / TextReferenceSize;
        if (options.FitText)
        {
            // The size is capped at the largest scale that fits the inset rectangle, so text never
            // grows beyond the requested height.
            size = Math.Min(size, Math.Min((options.PlateWidth - 2 * insetX) / reference.Width, (options.PlateHeight - 2 * insetY) / reference.Height));
            if (!Fits(reference.Width * size, reference.Height * size))
            {
                // The bisection keeps lower as the largest scale found to fit; 32 halvings narrow
                // the interval to size/2³² before lower is used.
                double lower = 0, upper = size;
                for (int i = 0; i < 32; i++)
                {
                    double middle = (lower + upper) / 2;
                    if (Fits(reference.Width * middle, reference.Height * middle)) lower = middle; else upper = middle;
                }
                size = lower;
            }
        }
        // The real cap height is re-measured because glyph bounds need not scale exactly. With Fit
        // Text there are three attempts, each shrinking the size by 0.1%; without it there is one
        // attempt.
        for (int attempt = 0; attempt < (options.FitText ? 3 : 1); attempt++)
        {
            double capHeight = TextReferenceSize * size;
            // A non-finite, non-positive or over-1000 cap height stops the attempts and leads to
            // the error below.
            if (!double.IsFinite(capHeight) || capHeight <= 0 || capHeight > 1000) break;
            RectangleF measured = Measure(text, capHeight);
            if (measured.Width > 0 && measured.Height > 0 && Fits(measured.Width, measured.Height))
                return new PlateCaption(text, (options.PlateWidth - measured.Width) / 2 - measured.Left,
                    (options.PlateHeight - measured.Height) / 2 - measured.Top, capHeight);
            size *= 0.999;
        }
        throw new InvalidDataException($"Plate list row {rowNumber} does not fit at the selected text height. Reduce the height or enable Fit Text.");
    }

    static RectangleF Measure(string text, double capHeight)
    {
        var layout = new DrawingItem { Kind = DrawingKind.Text, Text = text, TextSize = capHeight, TextAlignment = ParagraphAlignment.Center };
        using var path = DrawingTextLayout.CreatePath(layout);
        // An empty glyph path returns RectangleF.Empty, which callers treat as no visible
        // lettering.
        return path.PointCount == 0 ? RectangleF.Empty : path.GetBounds();
    }

    /// <summary>
    /// Computes the signed distance from the point to each edge's line using a cross product
    /// divided by the edge length. For the top edge from (0,0) to (w,0) this gives (w·y)/w = y. The
    /// point passes only if every distance plus the tolerance reaches the clearance, which treats
    /// the outline as convex.
    /// </summary>
    static bool InsideOutline(DrawingPoint[] outline, DrawingPoint point, double clearance)
    {
        for (int i = 0; i < outline.Length; i++)
        {
            DrawingPoint start = outline[i], end = outline[(i + 1) % outline.Length];
            double edgeX = end.X - start.X, edgeY = end.Y - start.Y,
                   distance = edgeX * (point.Y - start.Y) - edgeY * (point.X - start.X);
            distance /= Math.Sqrt(edgeX * edgeX + edgeY * edgeY);
            if (!double.IsFinite(distance) || distance + GeometryTolerance < clearance) return false;
        }
        return true;
    }
}

internal static class PlateSheetExport
{
    /// <summary>
    /// A single sheet is named plates.svg. Several sheets are numbered from 1 with invariant
    /// digits, as in plates-page-1.svg and plates-page-2.svg.
    /// </summary>
    internal static IReadOnlyList<string> GetFileNames(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        if (count == 1) return new System.Collections.ObjectModel.ReadOnlyCollection<string>(["plates.svg"]);
        return Array.AsReadOnly(Enumerable.Range(0, count)
            .Select(index => "plates-page-" + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".svg")
            .ToArray());
    }

    internal static void Export(PlateListPlan plan, IReadOnlyList<string> destinationPaths)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(destinationPaths);
        if (destinationPaths.Count == 0 || destinationPaths.Count != plan.SheetCount)
            throw new ArgumentException("Choose one SVG destination for each plate sheet.", nameof(destinationPaths));
        // Paths are made absolute and compared case-insensitively, so two spellings of the same
        // file count as duplicates.
        string[] destinations = destinationPaths.Select(Path.GetFullPath).ToArray();
        if (destinations.Distinct(StringComparer.OrdinalIgnoreCase).Count() != destinations.Length)
            throw new ArgumentException("Each plate sheet needs its own SVG filename.", nameof(destinationPaths));
        foreach (var destination in destinations)
        {
            // Both checks run before anything is written, so a bad path fails without leaving any
            // files behind.
            if (Directory.Exists(destination)) throw new IOException("The SVG destination '" + Path.GetFileName(destination) + "' is a folder.");
            if (!Directory.Exists(Path.GetDirectoryName(destination))) throw new DirectoryNotFoundException("The folder for '" + Path.GetFileName(destination) + "' is unavailable.");
        }
        var temporaries = new string[destinations.Length];
        try
        {
            for (int index = 0; index < destinations.Length; index++)
            {
                // The temporary file sits in the destination's folder so the move stays within one
                // folder. CreateNew refuses to overwrite an existing file, and a path is recorded
                // only after its file is created, so the finally block deletes only files this
                // method made.
                string temporary = Path.Combine(Path.GetDirectoryName(destinations[index])!, $".rendalin-plates-{Guid.NewGuid():N}.tmp");
                using (new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { temporaries[index] = temporary; }
                plan.CreateSheet(index).ExportSvg(temporary, plan.Options.SheetWidth, plan.Options.SheetHeight);
            }
            for (int index = 0; index < destinations.Length; index++)
            {
                // Clearing the entry after a successful move stops the finally block from deleting
                // the saved sheet. On failure, sheets already moved stay in place and the message
                // reports how many were saved.
                try { File.Move(temporaries[index], destinations[index], true); temporaries[index] = null!; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    string failed = Path.GetFileName(destinations[index]);
                    throw new IOException($"Saved {index} of {destinations.Length} SVG sheets. Could not save '{failed}': {error.Message}", error);
                }
            }
        }
        finally
        {
            // Leftover temporary files are removed on any failure, including a render failure
            // before any move.
            foreach (string temporary in temporaries) if (temporary is not null) File.Delete(temporary);
        }
    }
}
