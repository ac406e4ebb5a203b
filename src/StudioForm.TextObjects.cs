/*
 * Imports a text file as editable text objects and places them on the canvas. A .csv file whose
 * content passes the CSV check is parsed into rows and offers a column and header choice. Any
 * other file is split into lines or into blank-line separated blocks. A dialog built in code
 * previews the objects and collects height, minimum width, margin, gap and alignment. The local
 * functions RefreshColumns and RefreshPreview rebuild the preview on every change and store the
 * result in the captured textObjects list, and the import button places exactly that list.
 */
using System.Collections.Generic;
using System.Drawing;

namespace BribeTor;

internal sealed partial class StudioForm : Form
{
    private enum MetalmasterRunKind
    {
        Mark,
        RedLight,
        DryRun
    }

    private void ImportTextObjects()
    {
        using var fileDialog = new OpenFileDialog { Filter = "Lines or CSV|*.txt;*.csv", CheckFileExists = true };
        if (fileDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var source = File.ReadAllText(fileDialog.FileName);
        DrawingTextCsv? csv = null;
        // Both checks must pass; a .csv file whose content fails LooksLikeCsv is treated as plain
        // text.
        if (Path.GetExtension(fileDialog.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase) &&
            DrawingTextImport.LooksLikeCsv(source))
        {
            try
            {
                csv = DrawingTextImport.ParseCsv(source);
            }
            catch (InvalidDataException exception)
            {
                // A parse failure is reported on the machine console and ends the import before
                // any dialog is built.
                MachineConsole("Text objects: " + exception.Message);
                return;
            }
        }

        using var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };
        var fields = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = 560,
            ColumnCount = 1
        };
        var choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        ComboBox? columns = null;
        CheckBox? header = null;
        var preview = new ListBox { Width = 560, Height = 150, IntegralHeight = false };
        var import = new Button { Text = "Import objects", AutoSize = true };
        var status = new Label { Text = "Preparing import...", AutoSize = true };
        // Shared by RefreshPreview and the import handler; it always holds the non-blank values
        // from the most recent preview.
        IReadOnlyList<string> textObjects = [];
        if (csv == null)
        {
            choices.Items.AddRange(["New line creates one object", "Blank line creates one multi-line object"]);
            // Index 1 is the default, and it is also the value that switches ParseText into
            // blank-line mode below.
            choices.SelectedIndex = 1;
        }
        else
        {
            columns = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            header = new CheckBox { Text = "First row contains column names", AutoSize = true };
            columns.SelectedIndexChanged += (_, _) => RefreshPreview();
            header.CheckedChanged += (_, _) => RefreshColumns();
            // Fills the column list immediately, which also runs the first preview.
            RefreshColumns();
            void RefreshColumns()
            {
                // Keeps the chosen column when the header box is toggled; -1 becomes 0.
                var selected = Math.Max(0, columns.SelectedIndex);
                columns.BeginUpdate();
                columns.Items.Clear();
                for (var column = 0; column < csv.ColumnCount; column++)
                {
                    // A title comes from the first row only when the header box is checked and
                    // that row has the column, so column 3 shows as "Column 3", or as "3  Name"
                    // with header cell "Name".
                    var title = header.Checked && csv.Rows.Count > 0 && csv.Rows[0].Count > column
                        ? PreviewText(csv.Rows[0][column])
                        : "";
                    columns.Items.Add(title.Length == 0 ? $"Column {column + 1}" : $"{column + 1}  {title}");
                }

                if (columns.Items.Count > 0)
                {
                    columns.SelectedIndex = Math.Min(selected, columns.Items.Count - 1);
                }

                columns.EndUpdate();
                RefreshPreview();
            }
        }

        var size = new NumericUpDown { Minimum = 0.1M, Maximum = 400M, DecimalPlaces = 1, Increment = 0.5M, Value = 5M, Width = 120 };
        var width = new NumericUpDown { Minimum = 0M, Maximum = 5000M, DecimalPlaces = 1, Increment = 5M, Value = 0M, Width = 120 };
        var margin = new NumericUpDown { Minimum = 1M, Maximum = 50M, DecimalPlaces = 1, Increment = 1M, Value = 5M, Width = 120 };
        var gap = new NumericUpDown { Minimum = 0M, Maximum = 100M, DecimalPlaces = 1, Increment = 1M, Value = 5M, Width = 120 };
        var alignment = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        foreach (ParagraphAlignment value in Enum.GetValues<ParagraphAlignment>())
            alignment.Items.Add(value);
        alignment.SelectedItem = ParagraphAlignment.Left;

        void RefreshPreview()
        {
            preview.Items.Clear();
            // Cleared first, so a failed parse leaves the import disabled with no stale objects.
            textObjects = [];
            import.Enabled = false;
            try
            {
                // columns exists whenever csv is non-null, so the null-forgiving operator holds
                // here.
                if (csv != null && columns!.SelectedIndex < 0)
                {
                    BatchMessage(status, "The CSV has no columns to import.", true);
                    return;
                }

                var values = csv == null
                    ? DrawingTextImport.ParseText(source, choices.SelectedIndex == 1)
                    : csv.GetColumn(columns!.SelectedIndex, header!.Checked);
                // Blank and whitespace-only values are dropped, so they never become objects or
                // count toward the total.
                textObjects = values.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
                // Only the first 12 are listed; with 30 objects the list shows 12 entries and "…
                // 18 more".
                foreach (var value in textObjects.Take(12))
                {
                    preview.Items.Add(PreviewText(value));
                }

                if (textObjects.Count > 12)
                {
                    preview.Items.Add($"… {textObjects.Count - 12} more");
                }

                import.Enabled = textObjects.Count > 0;
                // The last argument is true exactly when there is nothing to import.
                BatchMessage(status, import.Enabled
                    ? $"{textObjects.Count} editable text object(s) · new Engrave layer"
                    : "The chosen source has no text to import.", !import.Enabled);
            }
            catch (InvalidDataException exception)
            {
                BatchMessage(status, exception.Message, true);
            }
        }

        choices.SelectedIndexChanged += (_, _) => RefreshPreview();

        fields.Controls.Add(csv == null
            ? new Label { Text = "Text source", Font = new Font("Segoe UI semibold", 8.5F), AutoSize = true }
            : new Label { Text = $"CSV source · {csv.Rows.Count} row(s) · column", Font = new Font("Segoe UI semibold", 8.5F), AutoSize = true });
        // Exactly one selector appears: the split mode for text, or the column list for CSV.
        fields.Controls.Add(csv == null ? choices : columns!);
        if (header != null) fields.Controls.Add(header);
        fields.Controls.Add(preview);
        fields.Controls.Add(new Label { Text = "Object height mm", AutoSize = true });
        fields.Controls.Add(size);
        fields.Controls.Add(new Label { Text = "Minimum object width mm (0 = content width)", AutoSize = true });
        fields.Controls.Add(width);
        fields.Controls.Add(new Label { Text = "Margin mm", AutoSize = true });
        fields.Controls.Add(margin);
        fields.Controls.Add(new Label { Text = "Gap mm", AutoSize = true });
        fields.Controls.Add(gap);
        fields.Controls.Add(new Label { Text = "Alignment", AutoSize = true });
        fields.Controls.Add(alignment);
        body.Controls.Add(fields);

        using var dialog = new Form
        {
            Text = "Import text objects",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(590, 500),
            MinimumSize = new Size(560, 430),
            ShowInTaskbar = false
        };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Bottom };
        buttons.Controls.Add(status);
        buttons.Controls.Add(import);
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(cancel);
        dialog.Controls.Add(body);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = import;
        dialog.CancelButton = cancel;
        // Computes the initial preview so status and import state match the defaults before the
        // dialog opens.
        RefreshPreview();

        import.Click += (_, _) =>
        {
            // Does nothing if the alignment cannot be parsed back or if the preview produced no
            // objects.
            if (!Enum.TryParse<ParagraphAlignment>(alignment.SelectedItem?.ToString(), out var value) ||
                textObjects.Count == 0)
            {
                return;
            }

            // Preview mode is switched off before any text is placed.
            if (canvas.PreviewMode)
            {
                TogglePreview();
            }

            // On failure the dialog stays open and shows the returned error, or a generic message
            // when none is returned.
            if (!canvas.TryPlaceImportedText(textObjects,
                    (double)size.Value, value, (double)width.Value, (double)margin.Value, (double)gap.Value, out var error))
            {
                BatchMessage(status, error ?? "The text could not be placed.", true);
                return;
            }

            RefreshLayers(canvas.ActiveLayerId);
            // The import button has no DialogResult of its own, so the dialog closes only after
            // placement succeeds.
            dialog.DialogResult = DialogResult.OK;
        };

        dialog.ShowDialog(this);
    }
}
