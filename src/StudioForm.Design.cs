/*
 * Builds the studio's selection inspector, its text editor dialog, the plate list import and the
 * artwork alignment call, along with the colours, shared font and placement helpers they use.
 * Edits in the inspector's boxes and layer list go to the canvas, and any value the canvas refuses
 * is put back by SyncSelectionInspector, which rereads the selection's geometry. The
 * syncingSelection flag is raised while code fills the controls, so those writes are not sent back
 * to the canvas as edits. The text editor and plate dialogs are modal and return their results
 * only when OK closes them.
 */
using System.Globalization;

namespace BribeTor;

/// <summary>How Align and distribute measures: the selection's bounds, the bed, or the first object.</summary>
internal enum ArtworkReferenceMode { Selection, Workspace, FirstObject }

/// <summary>Shared fonts of the design dialogs.</summary>
internal static class DesignSettings
{
    /// <summary>
    /// One Font instance is created for the whole process and shared by every dialog that uses it,
    /// so no dialog may dispose it.
    /// </summary>
    public static Font SmallFont { get; } = new("Segoe UI", 9f);
}

/// <summary>Chained set-up for controls that are placed by hand.</summary>
internal static class ControlExtensions
{
    /// <summary>
    /// Returns the same control so set-up chains inside one expression, for example new
    /// Label().At(10, 20).With(label =&gt; label.Text = "X").
    /// </summary>
    public static T At<T>(this T control, int x, int y) where T : Control
    {
        control.Location = new Point(x, y);
        return control;
    }

    public static T With<T>(this T control, Action<T> configure) where T : Control
    {
        configure(control);
        return control;
    }
}

internal sealed partial class StudioForm : Form
{
    private static readonly Color Ink = Color.FromArgb(24, 33, 45);
    private static readonly Color Muted = Color.FromArgb(77, 89, 105);
    private static readonly Color Amber = Color.FromArgb(145, 82, 15);
    private static readonly Color Teal = Color.FromArgb(8, 119, 101);
    private static readonly Color TealTint = Color.FromArgb(232, 245, 241);
    private static readonly Color Green = Color.FromArgb(22, 122, 62);
    private static readonly Color Border = Color.FromArgb(207, 215, 225);
    private static readonly Color Pale = Color.FromArgb(242, 244, 247);
    private static readonly Color Masthead = Color.FromArgb(24, 33, 45);
    private static readonly Color MastheadMuted = Color.FromArgb(163, 176, 191);
    /// <summary>New layers take these colours in turn.</summary>
    private static readonly string[] LayerColors = ["#1F6FB2", "#C1406C", "#C26622", "#2E8B57", "#7A4EB0", "#252525"];

    private Control BuildSelectionInspector()
    {
        FlowLayoutPanel panel = VerticalStack();
        // Four columns alternate a 16% label column and a 34% box column, so X and Y fill the
        // first row and W and H the second.
        TableLayoutPanel geometry = new() { ColumnCount = 4, RowCount = 2, Width = InspectorContentWidth, Height = 64, Margin = Padding.Empty };
        for (int column = 0; column < 4; column++)
            geometry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, column % 2 == 0 ? 16 : 34));
        (string Name, TextBox Box, Func<double?, bool> Apply)[] fields =
        [
            ("X", selectionX, value => canvas.SetSelectionPosition(value, null)),
            ("Y", selectionY, value => canvas.SetSelectionPosition(null, value)),
            ("W", selectionWidth, value => canvas.SetSelectionSize(value, null)),
            ("H", selectionHeight, value => canvas.SetSelectionSize(null, value)),
        ];
        for (int index = 0; index < fields.Length; index++)
        {
            var (name, box, apply) = fields[index];
            Label label = name == "H" ? selectionHeightLabel : TextLabel(name, 9, Muted);
            label.Anchor = AnchorStyles.Left;
            box.Dock = DockStyle.Fill;
            box.TextAlign = HorizontalAlignment.Right;
            box.AccessibleName = $"Selection {name} in millimetres";
            // Index 3 (H) gives label column 2, box column 3 and row 1; index 0 (X) gives columns
            // 0 and 1 on row 0.
            geometry.Controls.Add(label, index % 2 * 2, index / 2);
            geometry.Controls.Add(box, index % 2 * 2 + 1, index / 2);
            // A value the canvas refuses, or text that is no number, puts the shown value back.
            void Commit()
            {
                // SyncSelectionInspector sets box texts while the flag is raised, and this check
                // keeps those writes from being committed back to the canvas.
                if (syncingSelection) return;
                // Parsing uses the current culture, the same culture SyncSelectionInspector
                // formats with, so a comma-decimal locale reads back its own "12,5".
                if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) || !apply(value)) SyncSelectionInspector();
            }
            // Leaving the box commits, and so does Enter; after Enter, a later Validated commits
            // the same text again.
            box.Validated += (_, _) => Commit();
            box.KeyDown += (_, eventArgs) =>
            {
                if (eventArgs.KeyCode != Keys.Enter) return;
                Commit();
                // Keeps the Enter key from going on to the text box once the value has been
                // committed.
                eventArgs.SuppressKeyPress = true;
            };
        }
        panel.Controls.Add(geometry);

        selectionLayer.DropDownStyle = ComboBoxStyle.DropDownList;
        selectionLayer.AccessibleName = "Layer of the selection";
        // If the canvas refuses the move, the sync puts back the layer the selection is really on.
        selectionLayer.SelectionChangeCommitted += (_, _) =>
        {
            if (!syncingSelection && selectionLayer.SelectedItem is LayerChoice choice && !canvas.SetSelectionLayer(choice.Id))
                SyncSelectionInspector();
        };
        panel.Controls.Add(InspectorField("Layer", selectionLayer));

        editText.Click += (_, _) => EditSelectedText();
        centerText.Click += (_, _) => CenterText(true, true);
        ContextMenuStrip centerMenu = new();
        centerMenu.Items.Add("Centre horizontally", null, (_, _) => CenterText(true, false));
        centerMenu.Items.Add("Centre vertically", null, (_, _) => CenterText(false, true));
        centerOptions.AccessibleName = "Centre options";
        centerOptions.Click += (_, _) => centerMenu.Show(centerOptions, 0, centerOptions.Height);
        // The menu is not in the form's Controls, so it is disposed here along with the form.
        Disposed += (_, _) => centerMenu.Dispose();
        tooltip.SetToolTip(centerText, "Centre the selected text on the selected rectangle");
        selectionActions.Controls.AddRange([editText, centerText, centerOptions]);
        panel.Controls.Add(selectionActions);
        selectionHint.MaximumSize = new Size(InspectorContentWidth, 0);
        panel.Controls.Add(selectionHint);
        return panel;

        // A failure only sets the hint; success leaves whatever hint text was there.
        void CenterText(bool horizontal, bool vertical)
        {
            if (!canvas.CenterSelectedText(horizontal, vertical))
                selectionHint.Text = "The text cannot be centred there without leaving the bed.";
        }
    }

    private void SyncSelectionInspector()
    {
        // With nothing selected the whole card is hidden and the boxes keep their old text.
        bool shown = canvas.TryGetSelectionGeometry(out DrawingSelectionGeometry geometry);
        selectionCard.Visible = shown;
        if (!shown) return;
        // The flag is reset in finally, so an exception while filling the controls cannot leave
        // commits switched off.
        syncingSelection = true;
        try
        {
            // "0.###" keeps at most three decimals: 12.34567 shows as "12.346" and 20 as "20".
            selectionX.Text = geometry.X.ToString("0.###", CultureInfo.CurrentCulture);
            selectionY.Text = geometry.Y.ToString("0.###", CultureInfo.CurrentCulture);
            selectionWidth.Text = geometry.Width.ToString("0.###", CultureInfo.CurrentCulture);
            selectionHeight.Text = geometry.Height.ToString("0.###", CultureInfo.CurrentCulture);
            selectionWidth.ReadOnly = !geometry.CanResizeWidth;
            selectionHeight.ReadOnly = !geometry.CanResizeHeight;
            // One layer is shown only when the whole selection is on it.
            Guid[] owners = canvas.Selection.Select(item => item.LayerId).Distinct().ToArray();
            // A mixed selection, or a layer missing from the list, leaves the list with no item
            // chosen.
            selectionLayer.SelectedItem = owners.Length == 1
                ? selectionLayer.Items.OfType<LayerChoice>().FirstOrDefault(choice => choice.Id == owners[0])
                : null;
            // Edit is offered only when the selection is exactly one text object.
            editText.Visible = canvas.Selection is [{ Kind: DrawingKind.Text }];
            centerText.Visible = centerOptions.Visible = canvas.CanCenterSelectedText;
            // This also clears any earlier failure message from centring or editing.
            selectionHint.Text = geometry.KeepsAspectRatio ? "Text and QR codes keep their proportions." : "";
        }
        finally { syncingSelection = false; }
    }

    /// <summary>
    /// Items.Clear drops the chosen item, so the sync afterwards chooses the selection's layer
    /// again from the new list.
    /// </summary>
    private void RefreshSelectionLayerChoices()
    {
        syncingSelection = true;
        try
        {
            selectionLayer.Items.Clear();
            foreach (DrawingLayer layer in document.Layers)
                selectionLayer.Items.Add(new LayerChoice(layer.Id, layer.Name));
        }
        finally { syncingSelection = false; }
        SyncSelectionInspector();
    }

    private void EditSelectedText()
    {
        if (designLocked || canvas.Selection is not [{ Kind: DrawingKind.Text } item]) return;
        TextSettings? edited = ShowTextEditor(new TextSettings(item.Text ?? "", item.TextSize, item.TextAlignment, item.TextBoxWidth), true);
        // The hint appears only when the canvas refuses and the values differ from the current
        // ones with line breaks as "\n"; pressing Apply on unchanged text that the canvas refuses
        // shows nothing.
        if (edited is { } text && !canvas.SetSelectedText(text.Content, text.SizeMm, text.Alignment, text.BoxWidthMm) &&
            (text.Content, text.SizeMm, text.Alignment, text.BoxWidthMm) != ((item.Text ?? "").Replace("\r\n", "\n"), item.TextSize, item.TextAlignment, item.TextBoxWidth))
            selectionHint.Text = "The text could not be changed: it needs visible characters.";
    }

    /// <summary>Null when cancelled; otherwise settings that DrawingDocument.IsValidText accepts.</summary>
    private TextSettings? ShowTextEditor(TextSettings initial, bool editing)
    {
        using Form dialog = CreateDesignDialog(editing ? "Edit text" : "Text", 440, 330);
        // Row 0 takes all spare height for the text box; the fields, status and buttons rows size
        // to their content.
        TableLayoutPanel content = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(14) };
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int row = 1; row < 4; row++) content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        TextBox text = new()
        {
            Multiline = true, AcceptsReturn = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
            Text = initial.Content.ReplaceLineEndings(Environment.NewLine), AccessibleName = "Text",
        };
        content.Controls.Add(text, 0, 0);
        TableLayoutPanel fields = new() { ColumnCount = 2, AutoSize = true, Width = 410, Margin = Padding.Empty };
        NumericUpDown size = Number(0.1m, 1000, 2);
        // Setting Value outside Minimum or Maximum throws, so the initial size is clamped first;
        // 2000 mm shows as 1000.
        size.Value = Math.Clamp((decimal)initial.SizeMm, size.Minimum, size.Maximum);
        size.AccessibleName = "Cap height in millimetres";
        ComboBox alignment = Choice("Paragraph alignment", ParagraphAlignment.Left, ParagraphAlignment.Center, ParagraphAlignment.Right);
        alignment.SelectedItem = initial.Alignment;
        // The wrap width can range from zero to the workspace's width.
        NumericUpDown width = Number(0, (decimal)canvas.WorkspaceWidthMm, 2);
        width.Value = Math.Clamp((decimal)initial.BoxWidthMm, width.Minimum, width.Maximum);
        width.AccessibleName = "Wrap width in millimetres";
        fields.Controls.Add(Field("Cap height (mm)", size, 200), 0, 0);
        fields.Controls.Add(Field("Alignment", alignment, 200), 1, 0);
        fields.Controls.Add(Field("Wrap width (mm)", width, 200), 0, 1);
        content.Controls.Add(fields, 0, 1);
        Label status = BatchStatus();
        content.Controls.Add(status, 0, 2);
        Button apply = ButtonFor(editing ? "Apply" : "Place text", true);
        content.Controls.Add(DialogButtons(dialog, apply), 0, 3);
        dialog.Controls.Add(content);
        dialog.ActiveControl = text;
        TextSettings? result = null;
        apply.Click += (_, _) =>
        {
            // The cast takes the list position, so the Choice items must stay in the enum's
            // numeric order.
            TextSettings candidate = new(text.Text.Replace("\r\n", "\n"), (double)size.Value,
                (ParagraphAlignment)alignment.SelectedIndex, (double)width.Value);
            // The dialog stays open with a status message until the text passes the same check
            // that the document applies.
            if (!DrawingDocument.IsValidText(candidate.Content, candidate.SizeMm, candidate.Alignment, candidate.BoxWidthMm))
            {
                BatchMessage(status, "Enter text with at least one visible character.", true);
                return;
            }
            result = candidate;
            // Setting DialogResult closes the modal dialog, and ShowDialog then returns OK along
            // with the stored result.
            dialog.DialogResult = DialogResult.OK;
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? result : null;
    }

    private static Button SmallButton(string title, Func<Task> action)
    {
        Button button = ButtonFor(title);
        button.MinimumSize = new Size(0, 28);
        button.Margin = new Padding(0, 0, 4, 0);
        // The handler is async void, so it awaits the action.
        button.Click += async (_, _) => await action();
        return button;
    }

    private static FlowLayoutPanel Row(Control control)
    {
        FlowLayoutPanel row = Row();
        row.Controls.Add(control);
        return row;
    }

    /// <summary>Null when aligned; otherwise the canvas's reason.</summary>
    private Task<string?> AlignArtworkAsync(ArtworkAlignment alignment, ArtworkReferenceMode mode)
    {
        if (canvas.PreviewMode) TogglePreview();
        // Only Workspace mode is passed as true, so Selection and FirstObject reach the canvas as
        // the same request here.
        return Task.FromResult(canvas.TryAlignSelection(alignment, mode == ArtworkReferenceMode.Workspace, out string? error)
            ? null
            : error ?? "The artwork could not be aligned.");
    }

    private void ShowPlateListImport()
    {
        if (designLocked) return;
        using PlateListDialog dialog = new(lastPlateOptions, lastPlateInput, lastPlateSheetIndex, ExportPlateSheets,
            canvas.WorkspaceWidthMm, canvas.WorkspaceHeightMm);
        DialogResult answer = dialog.ShowDialog(this);
        // The dialog's options, text and sheet are kept for next time, whether or not it opened a sheet.
        lastPlateOptions = dialog.InputOptions;
        lastPlateInput = dialog.ListText;
        lastPlateSheetIndex = dialog.SelectedSheetIndex;
        // CanDiscard is asked only after the dialog returns a plan, so cancelling never prompts
        // about unsaved work.
        if (answer != DialogResult.OK || dialog.Plan is not { } plan || !CanDiscard()) return;
        RunFileAction(() =>
        {
            DrawingDocument sheet = plan.CreateSheet(dialog.SelectedSheetIndex);
            // Clearing the project path keeps the new sheet from being tied to the file of the
            // earlier project.
            projectPath = null;
            AttachDocument(sheet);
            // The sheet index starts at 0 and is shown from 1: index 0 of a 3-sheet plan reads
            // "Plate sheet 1 of 3".
            fileInfo.Text = $"Plate sheet {dialog.SelectedSheetIndex + 1} of {plan.SheetCount}";
        });

        // The dialog calls this back, so sheets can be exported without closing it.
        void ExportPlateSheets(PlateListPlan plan)
        {
            IReadOnlyList<string> names = PlateSheetExport.GetFileNames(plan.SheetCount);
            using SaveFileDialog picker = new()
            {
                Title = names.Count == 1 ? "Export plate sheet" : $"Export {names.Count} plate sheets",
                Filter = "SVG artwork (*.svg)|*.svg", DefaultExt = "svg", AddExtension = true, FileName = names[0],
            };
            if (picker.ShowDialog() != DialogResult.OK) return;
            string folder = Path.GetDirectoryName(picker.FileName)!;
            // One sheet is written to the chosen file; with several, the picker's name serves only
            // to choose the folder, and each sheet takes its generated name there.
            PlateSheetExport.Export(plan, names.Count == 1 ? [picker.FileName] : names.Select(name => Path.Combine(folder, name)).ToArray());
        }
    }

    /// <summary>
    /// The preset is built from the layer with an empty name, so only its speed and power settings
    /// are described.
    /// </summary>
    private string SpeedPowerSummary(DrawingLayer layer) =>
        DescribeSpeedAndPower(MaterialPreset.FromLayer("", layer, IsMetalmaster, true));

    /// <summary>Shows a machine message where the studio shows job status.</summary>
    private void MachineConsole(string message) => jobStatus.Text = message;
}
