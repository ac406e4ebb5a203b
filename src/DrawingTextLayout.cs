/*
 * Lays out an item's text as positioned lines in Segoe UI and turns those lines into filled
 * GraphicsPath outlines. CreatePath and the public GetLines both go through the private GetLines.
 * That method splits the text at line endings, wraps each paragraph to the box width through
 * AddWrappedLines when a width is set, and shifts each line for its alignment. Widths are measured
 * with a fixed 100-pixel reference font and scaled to the item's em size. The cap-height ratio is
 * measured once, from the outline of a capital H, and converts between em size and cap height in
 * both directions.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace BribeTor;

/// <summary>
/// One straight-line piece of laid-out text.
/// </summary>
internal readonly record struct DrawingTextLine(string Text, double X, double Y);

/// <summary>
/// Converts unrotated text properties into filled GraphicsPath geometry.
/// </summary>
internal static class DrawingTextLayout
{
    internal const string FontName = "Segoe UI";

    // Font size used for measuring; widths are scaled to the item's em size.
    private const float ReferencePixels = 100f;
    /// <summary>
    /// Lazy, so the font outline is measured only on first use and then reused.
    /// </summary>
    private static readonly Lazy<double> CapHeightPerEm = new(MeasureCapHeightPerEm);

    // Segoe UI's capital height ratio - the property-panel control is specified as Cap height.
    internal static double CapHeightFromEm(double emSize) => emSize * CapHeightPerEm.Value;

    /// <summary>
    /// Inverse of CapHeightFromEm: an em size of 10 scaled by the ratio and divided back gives 10
    /// again.
    /// </summary>
    internal static double EmFromCapHeight(double capHeight) => capHeight / CapHeightPerEm.Value;

    private static double MeasureCapHeightPerEm()
    {
        using FontFamily family = new(FontName);
        using StringFormat format = StringFormat.GenericTypographic;
        // Adding the glyph at the family's em height in design units makes bounds height divided
        // by that height a size-independent ratio.
        int emSize = family.GetEmHeight(FontStyle.Regular);
        using GraphicsPath capital = new();
        capital.AddString("H", family, 0, emSize, PointF.Empty, format);
        return capital.GetBounds().Height / emSize;
    }

    internal static GraphicsPath CreatePath(DrawingItem item)
    {
        // The caller owns the returned path; the catch disposes the partly built path before
        // rethrowing.
        GraphicsPath result = new();
        try {
            using FontFamily family = new(FontName);
            using StringFormat format = StringFormat.GenericTypographic;
            foreach (DrawingTextLine line in GetLines(item, family)) {
                // Blank lines draw nothing, but they still hold their slot from GetLines, so later
                // lines keep their vertical offsets.
                if (string.IsNullOrWhiteSpace(line.Text))
                    continue;
                float emSize = (float)item.TextEmSize;
                result.AddString(
                    line.Text,
                    family,
                    (int)FontStyle.Regular,
                    emSize,
                    new PointF((float)line.X, (float)line.Y),
                    format);
            }
            return result;
        } catch {
            result.Dispose();
            throw;
        }
    }

    internal static IReadOnlyList<DrawingTextLine> GetLines(DrawingItem item)
    {
        using FontFamily family = new(FontName);
        return GetLines(item, family);
    }

    private static IReadOnlyList<DrawingTextLine> GetLines(DrawingItem item, FontFamily family)
    {
        double emSize = item.TextEmSize;
        // Line height is the em size times line spacing over em height, both in design units.
        double lineHeight = emSize
            * family.GetLineSpacing(FontStyle.Regular)
            / family.GetEmHeight(FontStyle.Regular);
        // Normalising first makes CRLF and CR split like LF; empty text yields one empty
        // paragraph.
        string[] paragraphs = item.Text
            .ReplaceLineEndings("\n")
            .Split('\n');

        // With no box width and left alignment nothing needs measuring, since every line starts at
        // item.X.
        if (item.TextBoxWidth == 0 && item.TextAlignment == ParagraphAlignment.Left)
            return paragraphs
                .Select((line, index) => new DrawingTextLine(line, item.X, item.Y + index * lineHeight))
                .ToArray();

        using Bitmap bitmap = new(1, 1);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.PageUnit = GraphicsUnit.Pixel;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using Font font = new(family, ReferencePixels, FontStyle.Regular, GraphicsUnit.Pixel);
        using StringFormat format = StringFormat.GenericTypographic;
        // NoWrap stops MeasureString from breaking the text, and MeasureTrailingSpaces makes
        // trailing spaces count toward the width.
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;

        // For example, em size 20 gives scale 0.2, so a 300-pixel reference width becomes 60.
        double scale = emSize / ReferencePixels;
        double MeasureLine(string text) => text.Length == 0
            ? 0
            : graphics.MeasureString(text, font, PointF.Empty, format).Width * scale;

        var wrappedLines = new List<(string Text, double Width)>();
        foreach (string paragraph in paragraphs) {
            if (item.TextBoxWidth > 0 && !string.IsNullOrWhiteSpace(paragraph))
                AddWrappedLines(paragraph, item.TextBoxWidth, MeasureLine, wrappedLines);
            else
                wrappedLines.Add((paragraph, MeasureLine(paragraph)));
        }

        double width = item.TextBoxWidth > 0
            ? item.TextBoxWidth
            : wrappedLines.Max(line => line.Width);
        double alignment = item.TextAlignment switch {
            ParagraphAlignment.Center => 0.5,
            ParagraphAlignment.Right => 1,
            _ => 0,
        };
        // X is shifted by the alignment fraction of the slack: centred, with width 100 and a line
        // of 60, gives X+20. Math.Max keeps overlong lines at X instead of shifting them left.
        return wrappedLines
            .Select((line, index) => new DrawingTextLine(
                line.Text,
                item.X + alignment * Math.Max(0, width - line.Width),
                item.Y + index * lineHeight))
            .ToArray();
    }

    private static void AddWrappedLines(
        string line,
        double width,
        Func<string, double> measure,
        List<(string Text, double Width)> lines)
    {
        // Slices on text-element boundaries, so no element is ever split.
        int[] starts = StringInfo.ParseCombiningCharacters(line);
        int Offset(int element) => element < starts.Length ? starts[element] : line.Length;
        string Slice(int start, int end) => line[Offset(start)..Offset(end)];
        // No-break spaces count as whitespace to char.IsWhiteSpace but are excluded here, so they
        // never become break points.
        bool Breakable(int element) => char.IsWhiteSpace(line[starts[element]])
            && line[starts[element]] is not '\u00a0' and not '\u2007' and not '\u202f';

        // Probe 1, 2, 4, ... then binary search.
        for (int start = 0; start < starts.Length;) {
            // low counts elements known to fit and starts at 1, so each line takes at least one
            // element even when it is too wide, and the loop always advances.
            int low = 1, high = starts.Length - start, step = Math.Min(2, high);
            while (step > low && measure(Slice(start, start + step)) <= width) {
                low = step;
                step = Math.Min(step * 2, high);
            }
            // After probing, step either failed to fit or equals low; the search narrows until
            // step is low+1.
            while (step - low > 1) {
                int mid = low + (step - low) / 2;
                if (measure(Slice(start, start + mid)) <= width) low = mid;
                else step = mid;
            }

            int end = start + low, next = end;
            if (end < starts.Length) {
                // Tracing "ab cd" where four elements fit: end is 4 ('d'), rightEdge backs up to
                // the space at 2, end becomes 2 giving "ab", and next becomes 3 giving "cd".
                int rightEdge = end;
                while (rightEdge > start && !Breakable(rightEdge)) rightEdge--;
                int breakStart = rightEdge;
                while (breakStart > start && Breakable(breakStart - 1)) breakStart--;
                // When no breakable space precedes the cut, the line is broken mid-word at end.
                if (breakStart > start) {
                    end = breakStart;
                    next = rightEdge + 1;
                    while (next < starts.Length && Breakable(next)) next++;
                }
            }
            string chunk = Slice(start, end);
            lines.Add((chunk, measure(chunk)));
            start = next;
        }
    }
}
