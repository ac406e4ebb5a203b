using System.Globalization;
using System.Text;

namespace BribeTor;

/// <summary>
/// Writes a plan's strokes as a plain ASCII DXF (R12) drawing in millimetres: one DXF layer per
/// plan layer, a LINE for a two-point stroke and a POLYLINE for a longer one, closed when the
/// stroke ends where it starts. DXF's Y axis points up, so Y is measured from the workspace's
/// bottom edge and the drawing looks as it does on the canvas.
/// </summary>
internal static class MetalmasterDxfExport
{
    internal static void Write(string path, LaserJobPlan plan)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(plan);
        var dxf = new StringBuilder();
        var names = LayerNames(plan.Layers);
        Pair(0, "SECTION"); Pair(2, "HEADER");
        Pair(9, "$ACADVER"); Pair(1, "AC1009");
        Pair(9, "$INSUNITS"); Pair(70, "4");
        Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "TABLES");
        Pair(0, "TABLE"); Pair(2, "LAYER"); Pair(70, names.Length.ToString(CultureInfo.InvariantCulture));
        foreach (var name in names)
        {
            Pair(0, "LAYER"); Pair(2, name); Pair(70, "0"); Pair(62, "7"); Pair(6, "CONTINUOUS");
        }
        Pair(0, "ENDTAB");
        Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "ENTITIES");
        for (var index = 0; index < plan.Layers.Count; index++)
        {
            foreach (var stroke in plan.Layers[index].Strokes)
            {
                var points = stroke.Points;
                if (points.Count < 2) continue;
                if (points.Count == 2)
                {
                    Pair(0, "LINE"); Pair(8, names[index]);
                    Point(10, points[0]);
                    Point(11, points[1]);
                    continue;
                }
                // A closed polyline leaves out the repeated first point.
                var closed = points[0] == points[^1];
                Pair(0, "POLYLINE"); Pair(8, names[index]); Pair(66, "1"); Pair(70, closed ? "1" : "0");
                Pair(10, "0"); Pair(20, "0"); Pair(30, "0");
                for (var point = 0; point < points.Count - (closed ? 1 : 0); point++)
                {
                    Pair(0, "VERTEX"); Pair(8, names[index]);
                    Point(10, points[point]);
                }
                Pair(0, "SEQEND"); Pair(8, names[index]);
            }
        }
        Pair(0, "ENDSEC");
        Pair(0, "EOF");
        File.WriteAllText(path, dxf.ToString(), Encoding.ASCII);

        void Pair(int code, string value) => dxf.Append(code).Append('\n').Append(value).Append('\n');

        void Point(int code, DrawingPoint point)
        {
            Pair(code, Millimetres(point.X));
            Pair(code + 10, Millimetres(plan.WorkspaceHeight - point.Y));
            Pair(code + 20, "0");
        }
    }

    private static string Millimetres(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// R12 layer names hold letters, digits, '$', '-' and '_' and ignore case, so other characters
    /// become '_' and a name already taken gets a number: "Fill 1" and "Fill_1" become "Fill_1" and
    /// "Fill_1_2".
    /// </summary>
    private static string[] LayerNames(IReadOnlyList<LaserJobLayer> layers)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new string[layers.Count];
        for (var index = 0; index < layers.Count; index++)
        {
            var name = new string(layers[index].Name
                .Select(character => character < 128 && (char.IsLetterOrDigit(character) || character is '$' or '-' or '_')
                    ? character : '_')
                .ToArray());
            if (name.Length == 0) name = "Layer";
            var unique = name;
            for (var number = 2; !used.Add(unique); number++) unique = $"{name}_{number}";
            names[index] = unique;
        }
        return names;
    }
}
