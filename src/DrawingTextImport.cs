using System.Text;

namespace BribeTor;

/// <summary>
/// A CSV table read by <see cref="DrawingTextImport"/>: rows of fields, quotes removed.
/// </summary>
internal class DrawingTextCsv
{
    internal DrawingTextCsv(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        Rows = rows;
        ColumnCount = rows.Count == 0 ? 0 : rows.Max(row => row.Count);
    }

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }
    public int ColumnCount { get; }

    /// <summary>The column's fields from top to bottom; a short row gives an empty field.</summary>
    public IReadOnlyList<string> GetColumn(int column, bool header) =>
        Rows.Skip(header ? 1 : 0).Select(row => column < row.Count ? row[column] : "").ToArray();
}

/// <summary>Reads text objects from plain text and CSV files.</summary>
internal static class DrawingTextImport
{
    private const long MaximumFileBytes = 16 * 1024 * 1024;

    /// <summary>A CSV file's table, with its columns named for a chooser.</summary>
    internal sealed class CsvTable(IReadOnlyList<IReadOnlyList<string>> rows) : DrawingTextCsv(rows)
    {
        /// <summary>"Column n", or the first row's field when that row holds the names.</summary>
        public IReadOnlyList<string> ColumnNames(bool header) => Enumerable.Range(0, ColumnCount)
            .Select(column => header && Rows[0].Count > column && !string.IsNullOrWhiteSpace(Rows[0][column])
                ? Rows[0][column].Trim()
                : $"Column {column + 1}")
            .ToArray();
    }

    public static CsvTable ReadCsv(string path) => ParseCsv(ReadPlainTextSource(path));

    public static string ReadPlainTextSource(string path)
    {
        if (new FileInfo(path).Length > MaximumFileBytes)
            throw new InvalidDataException("The file is larger than 16 MB.");
        return File.ReadAllText(path);
    }

    /// <summary>The whole text as one object, or one object per non-blank line.</summary>
    public static IReadOnlyList<string> ParsePlainText(string source, bool oneObjectPerLine)
    {
        string text = source.ReplaceLineEndings("\n").Trim('\n');
        return oneObjectPerLine ? Lines(text) : string.IsNullOrWhiteSpace(text) ? [] : [text];
    }

    /// <summary>One object per non-blank line, or one multi-line object per block between blank lines.</summary>
    public static IReadOnlyList<string> ParseText(string source, bool blankLineSeparated)
    {
        if (!blankLineSeparated) return Lines(source.ReplaceLineEndings("\n"));
        List<string> blocks = [];
        StringBuilder block = new();
        foreach (string line in source.ReplaceLineEndings("\n").Split('\n').Append(""))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (block.Length > 0) blocks.Add(block.ToString());
                block.Clear();
            }
            else block.Append(block.Length > 0 ? "\n" : "").Append(line.TrimEnd());
        }
        return blocks;
    }

    /// <summary>
    /// The named column's non-blank fields; with oneObjectPerLine, each line of a multi-line field
    /// is its own object.
    /// </summary>
    public static IReadOnlyList<string> ParseCsv(CsvTable table, string column, bool header, bool oneObjectPerLine)
    {
        int index = table.ColumnNames(header).ToList().IndexOf(column);
        if (index < 0) throw new ArgumentException("Choose the CSV column that holds the text.");
        IEnumerable<string> fields = table.GetColumn(index, header).Select(field => field.ReplaceLineEndings("\n").Trim());
        return fields.SelectMany(field => oneObjectPerLine ? Lines(field) : [field])
            .Where(field => !string.IsNullOrWhiteSpace(field)).ToArray();
    }

    /// <summary>True when the first non-blank line has a comma or a quoted field.</summary>
    public static bool LooksLikeCsv(string source) =>
        source.ReplaceLineEndings("\n").Split('\n').FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) is { } first
        && (first.Contains(',') || first.TrimStart().StartsWith("\"", StringComparison.Ordinal));

    /// <summary>
    /// RFC 4180 fields: commas separate, quotes enclose fields that hold commas, quotes or line
    /// breaks, and a doubled quote inside quotes is one quote. Blank lines are skipped.
    /// </summary>
    public static CsvTable ParseCsv(string source)
    {
        List<IReadOnlyList<string>> rows = [];
        List<string> row = [];
        StringBuilder field = new();
        bool quoted = false, fieldStarted = false;
        for (int index = 0; index < source.Length; index++)
        {
            char character = source[index];
            if (quoted)
            {
                if (character != '"') field.Append(character);
                else if (index + 1 < source.Length && source[index + 1] == '"') { field.Append('"'); index++; }
                else quoted = false;
            }
            else if (character == '"' && field.Length == 0) quoted = fieldStarted = true;
            else if (character == ',') { row.Add(field.ToString()); field.Clear(); fieldStarted = true; }
            else if (character is '\r' or '\n')
            {
                if (character == '\r' && index + 1 < source.Length && source[index + 1] == '\n') index++;
                EndRow();
            }
            else { field.Append(character); fieldStarted = true; }
        }
        if (quoted) throw new InvalidDataException("The CSV file ends inside a quoted field.");
        EndRow();
        return new CsvTable(rows);

        void EndRow()
        {
            if (fieldStarted || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row.ToArray());
            }
            row = [];
            field.Clear();
            fieldStarted = false;
        }
    }

    private static string[] Lines(string text) =>
        text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
}
