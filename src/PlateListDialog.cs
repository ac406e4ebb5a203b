/*
 * Runs a modal dialog that collects sheet and plate sizes, corner and mounting-hole choices and a
 * plate text list. It asks PlateListGenerator to lay the plates out on sheets and shows one sheet
 * at a time on a preview canvas. Every input change runs InvalidatePreview, which drops the
 * current Plan and disables Open and Export. So a plan exists only while it matches the inputs on
 * screen, and the user must click Generate again. Switching sheets rebuilds only that sheet's
 * document from the existing plan. Open closes with OK so the caller can read Plan, InputOptions,
 * ListText and SelectedSheetIndex, while Export hands the plan to the supplied callback and shows
 * file errors in the status line.
 */
using System.IO;

namespace BribeTor;

internal sealed class PlateListDialog : Form
{
    private readonly NumericUpDown sheetWidth;
    private readonly NumericUpDown sheetHeight;
    private readonly NumericUpDown plateWidth;
    private readonly NumericUpDown plateHeight;
    private readonly NumericUpDown gap;
    private readonly NumericUpDown cornerRadius;
    private readonly NumericUpDown holeDiameter;
    private readonly NumericUpDown holeInset;
    private readonly NumericUpDown textHeight;
    private readonly CheckBox fitText;
    /// <summary>
    /// Filled by ChoiceGrid while the layout is built, keyed by corner flag. InputOptions ORs
    /// together the keys whose boxes are checked.
    /// </summary>
    private readonly Dictionary<PlateCorners, CheckBox> corners;
    private readonly Dictionary<PlateHoles, CheckBox> holes;
    private readonly TextBox plateText;
    private readonly DrawingCanvas preview;
    private readonly ComboBox sheets;
    private readonly Label count;
    private readonly Label status;
    private readonly Button generate;
    private readonly Button open;
    private readonly Button export;
    /// <summary>
    /// Receives the current plan when Export is clicked. It must not be null, and the constructor
    /// throws if it is.
    /// </summary>
    private readonly Action<PlateListPlan> exportSvg;
    /// <summary>
    /// Index of the sheet shown in the preview. It survives regeneration and is clamped to the new
    /// sheet count, and it is the index restored when building a chosen sheet fails.
    /// </summary>
    private int sheetIndex;

    /// <summary>
    /// Uses a 500 × 300 mm field as the upper limit for sheet and plate sizes.
    /// </summary>
    public PlateListDialog(PlateListOptions options, string listText, int selectedSheet, Action<PlateListPlan> exportSvg)
        : this(options, listText, selectedSheet, exportSvg, 500, 300) { }

    internal PlateListDialog(PlateListOptions options, string listText, int selectedSheet, Action<PlateListPlan> exportSvg, double fieldWidth, double fieldHeight)
    {
        Text = "List Import Plate Generator";
        StartPosition = FormStartPosition.CenterParent; ClientSize = new(1018, 638); MinimumSize = new(820, 560);
        MinimizeBox = false; ShowInTaskbar = false; AutoScaleMode = AutoScaleMode.Dpi; Font = new("Segoe UI", 9.5f);
        ForeColor = Ink; BackColor = Color.White; Icon = Branding.CreateIcon();
        // These maxima are only initial values, because the sheet and plate limits are overwritten
        // from the field size below.
        sheetWidth = Measure("Sheet width in millimetres", 1, 500); sheetHeight = Measure("Sheet height in millimetres", 1, 300);
        plateWidth = Measure("Plate width in millimetres", 1, 500); plateHeight = Measure("Plate height in millimetres", 1, 300);
        gap = Measure("Gap between plates in millimetres", 0, 500); cornerRadius = Measure("Corner radius in millimetres", 0, 150);
        holeDiameter = Measure("Mounting hole diameter in millimetres", 0, 300); holeInset = Measure("Mounting hole centre inset in millimetres", 0, 250); textHeight = Measure("Cap height in millimetres", .1m, 500);
        fitText = new() { Text = "Scale down text that exceeds the plate", AutoSize = true }; corners = []; holes = [];
        plateText = new() { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, WordWrap = false, ScrollBars = ScrollBars.Both, MaxLength = 16777216, AccessibleName = "Plate text list", BorderStyle = BorderStyle.FixedSingle, Margin = Padding.Empty };
        preview = new() { Dock = DockStyle.Fill, PreviewMode = true, Tool = DrawingTool.Hand, ShowGrid = false, AccessibleName = "Generated material sheet preview" };
        sheets = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 184, Enabled = false, AccessibleName = "Preview sheet" };
        count = LabelFor("No sheets generated", true); status = LabelFor("Paste the plate list or load a TXT file.");
        generate = ActionButton("Generate preview"); open = ActionButton("Open sheet in Studio", true); export = ActionButton("Export SVG sheets…");
        // A negative selectedSheet becomes 0. An index past the last sheet is clamped later, when
        // a plan is generated.
        this.exportSvg = exportSvg ?? throw new ArgumentNullException(nameof(exportSvg)); sheetIndex = Math.Max(0, selectedSheet);
        // Must run before BuildDimensions so SetMeasure clamps incoming options to the field size.
        // For example, a 450 mm sheet width on a 400 mm field is shown as 400.
        sheetWidth.Maximum = plateWidth.Maximum = (decimal)fieldWidth; sheetHeight.Maximum = plateHeight.Maximum = (decimal)fieldHeight;
        // Defaults when no options are passed: a 300 × 200 sheet shrunk to fit the field, 50 × 25
        // plates, a 5 mm gap, 4 mm cap height, and no corners, holes or text fitting.
        options ??= new(Math.Min(300, fieldWidth), Math.Min(200, fieldHeight), 50, 25, 5, 0, PlateCorners.None, 0, 0, PlateHoles.None, 4, false);

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 2, Padding = new(12) };
        table.ColumnStyles.Add(new(SizeType.Percent, 40)); table.ColumnStyles.Add(new(SizeType.Percent, 60));
        // Row 3 is the only percentage row, so the text list and the preview take all height left
        // over after the auto-sized rows.
        table.RowStyles.Add(new(SizeType.AutoSize)); table.RowStyles.Add(new(SizeType.AutoSize)); table.RowStyles.Add(new(SizeType.AutoSize)); table.RowStyles.Add(new(SizeType.Percent, 100)); table.RowStyles.Add(new(SizeType.AutoSize)); table.RowStyles.Add(new(SizeType.AutoSize));
        var dimensions = BuildDimensions(options); table.Controls.Add(dimensions, 0, 0); table.SetColumnSpan(dimensions, 2);
        var plateDetails = BuildPlateDetails(options);
        // The label reflects whether BuildPlateDetails made the panel visible, which happens when
        // the options already use corners or holes.
        var showDetails = ActionButton(plateDetails.Visible ? "Hide corners and mounting holes" : "Corners and mounting holes…"); showDetails.Anchor = AnchorStyles.Left; showDetails.Margin = new(0, 0, 0, 5);
        showDetails.Click += (_, _) => { plateDetails.Visible = !plateDetails.Visible; showDetails.Text = plateDetails.Visible ? "Hide corners and mounting holes" : "Corners and mounting holes…"; };
        table.Controls.Add(showDetails, 0, 1); table.SetColumnSpan(showDetails, 2);
        table.Controls.Add(plateDetails, 0, 2); table.SetColumnSpan(plateDetails, 2);
        // Line endings are normalised to the platform form so a multi-line TextBox shows them as
        // separate lines. A null list becomes empty text.
        plateText.Text = (listText ?? "").ReplaceLineEndings(Environment.NewLine);
        table.Controls.Add(BuildTextPanel(), 0, 3);
        table.Controls.Add(BuildPreviewPanel(), 1, 3);
        status.MaximumSize = new(745, 0); status.Margin = new(3, 8, 3, 6); status.AccessibleRole = AccessibleRole.StatusBar; table.Controls.Add(status, 0, 4); table.SetColumnSpan(status, 2);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, WrapContents = false, Margin = Padding.Empty };
        // Right-to-left flow places the buttons visually as Generate, Export, Open, Cancel, with
        // Cancel at the far right.
        var cancel = ActionButton("Cancel"); cancel.DialogResult = DialogResult.Cancel; buttons.Controls.AddRange([cancel, open, export, generate]);
        table.Controls.Add(buttons, 0, 5); table.SetColumnSpan(buttons, 2); Controls.Add(table); CancelButton = cancel; ActiveControl = plateText;
        // Both stay off until a preview has been generated.
        open.Enabled = export.Enabled = false;

        // Handlers are attached only after every value has been set, so filling in the options
        // does not invalidate anything or rewrite the status.
        foreach (var input in new[] { sheetWidth, sheetHeight, plateWidth, plateHeight, gap, cornerRadius, holeDiameter, holeInset, textHeight })
            input.ValueChanged += (_, _) => InvalidatePreview();
        // The corner and hole dictionaries are already filled by BuildPlateDetails at this point,
        // so every checkbox is hooked up.
        foreach (var checkBox in corners.Values.Concat(holes.Values).Append(fitText)) checkBox.CheckedChanged += (_, _) => InvalidatePreview();
        plateText.TextChanged += (_, _) => InvalidatePreview();
        generate.Click += (_, _) => GeneratePreview();
        sheets.SelectedIndexChanged += (_, _) => ShowSelectedSheet();
        // Setting DialogResult closes the modal dialog, and this is allowed only while a plan and
        // a selected sheet exist.
        open.Click += (_, _) => { if (Plan is not null && sheets.SelectedIndex >= 0) DialogResult = DialogResult.OK; };
        export.Click += (_, _) => ExportPreview();
        preview.SetWorkspace((double)sheetWidth.Value, (double)sheetHeight.Value);
        generate.Enabled = !string.IsNullOrWhiteSpace(plateText.Text);
        // When the dialog opens with text already present, a preview is generated once the form is
        // shown.
        if (generate.Enabled) Shown += (_, _) => GeneratePreview();
    }

    /// <summary>
    /// Takes a fresh snapshot on each read. For example, checking Top left and Bottom right gives
    /// PlateCorners.TopLeft | PlateCorners.BottomRight.
    /// </summary>
    public PlateListOptions InputOptions => new((double)sheetWidth.Value, (double)sheetHeight.Value, (double)plateWidth.Value, (double)plateHeight.Value, (double)gap.Value, (double)cornerRadius.Value,
        corners.Where(choice => choice.Value.Checked).Aggregate(PlateCorners.None, (value, choice) => value | choice.Key), (double)holeDiameter.Value, (double)holeInset.Value,
        holes.Where(choice => choice.Value.Checked).Aggregate(PlateHoles.None, (value, choice) => value | choice.Key), (double)textHeight.Value, fitText.Checked);
    public string ListText => plateText.Text;
    public int SelectedSheetIndex => sheetIndex;
    /// <summary>
    /// Null whenever any input has changed since the last successful generation.
    /// </summary>
    public PlateListPlan? Plan { get; private set; }

    /// <summary>
    /// Builds a six-column strip: labels in row 0, inputs in row 1, and in row 2 the edge note and
    /// the fit-text checkbox.
    /// </summary>
    private Control BuildDimensions(PlateListOptions options)
    {
        SetMeasure(sheetWidth, options.SheetWidth); SetMeasure(sheetHeight, options.SheetHeight); SetMeasure(plateWidth, options.PlateWidth); SetMeasure(plateHeight, options.PlateHeight); SetMeasure(gap, options.Gap); SetMeasure(textHeight, options.TextHeight);
        var dimensions = MeasureFields(("Sheet width (mm)", sheetWidth), ("Sheet height (mm)", sheetHeight), ("Plate width (mm)", plateWidth), ("Plate height (mm)", plateHeight), ("Plate gap (mm)", gap), ("Cap height (mm)", textHeight));
        // MeasureFields creates only two rows, so a third auto-sized row is added here for the
        // note line.
        dimensions.BackColor = Pale; dimensions.Padding = new(9, 7, 6, 0); dimensions.Margin = new(0, 0, 0, 7); dimensions.RowCount = 3; dimensions.RowStyles.Add(new(SizeType.AutoSize));
        var edgeNote = Note("5 mm clear around the sheet edges."); dimensions.Controls.Add(edgeNote, 0, 2); dimensions.SetColumnSpan(edgeNote, 3);
        // The note spans columns 0–2 and the checkbox spans columns 3–5, right-aligned, so both
        // share the last row.
        fitText.Checked = options.FitText; fitText.Anchor = AnchorStyles.Right; fitText.Margin = new(0, 1, 6, 3); dimensions.Controls.Add(fitText, 3, 2); dimensions.SetColumnSpan(fitText, 3); return dimensions;
    }

    private Control BuildPlateDetails(PlateListOptions options)
    {
        SetMeasure(cornerRadius, options.CornerRadius); SetMeasure(holeDiameter, options.HoleDiameter); SetMeasure(holeInset, options.HoleInset);
        holeInset.AccessibleDescription = "Distance from the plate edge to the hole centre.";
        // The panel starts hidden unless the incoming options already set a corner or hole flag.
        // The toggle button shows and hides it afterwards.
        var details = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(9, 5, 6, 3), Margin = new(0, 0, 0, 6), BackColor = Pale, Visible = options.Corners != 0 || options.Holes != 0 };
        details.ColumnStyles.Add(new(SizeType.Percent, 28)); details.ColumnStyles.Add(new(SizeType.Percent, 32)); details.ColumnStyles.Add(new(SizeType.Percent, 40));
        for (var i = 0; i < details.RowCount; i++) details.RowStyles.Add(new(SizeType.AutoSize));
        details.Controls.Add(Heading("Rounded corners"), 0, 0); details.Controls.Add(Heading("Mounting holes"), 1, 0);
        // Passing the corners field here is what fills that dictionary with checkboxes.
        details.Controls.Add(ChoiceGrid(corners, options.Corners, "Round", [(PlateCorners.TopLeft, "Top left"), (PlateCorners.TopRight, "Top right"), (PlateCorners.BottomLeft, "Bottom left"), (PlateCorners.BottomRight, "Bottom right")]), 0, 1);
        details.Controls.Add(ChoiceGrid(holes, options.Holes, "Mounting hole", [(PlateHoles.TopLeft, "Top left"), (PlateHoles.TopRight, "Top right"), (PlateHoles.CenterLeft, "Centre left"), (PlateHoles.CenterRight, "Centre right"), (PlateHoles.BottomLeft, "Bottom left"), (PlateHoles.BottomRight, "Bottom right")]), 1, 1);
        var measures = MeasureRows(("Corner radius (mm)", cornerRadius), ("Hole diameter (mm)", holeDiameter), ("Hole centre inset (mm)", holeInset));
        // The three measure rows span both table rows in the right-hand column.
        details.Controls.Add(measures, 2, 0); details.SetRowSpan(measures, 2); return details;
    }

    private Control BuildTextPanel()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = new(0, 0, 9, 0) };
        panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.Percent, 100));
        var heading = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        heading.ColumnStyles.Add(new(SizeType.Percent, 100)); heading.ColumnStyles.Add(new(SizeType.AutoSize));
        var title = LabelFor("Plate list", true); title.Anchor = AnchorStyles.Left; title.Margin = Padding.Empty;
        var load = ActionButton("Load TXT…"); load.Margin = Padding.Empty; load.Click += (_, _) => LoadList();
        heading.Controls.Add(title, 0, 0); heading.Controls.Add(load, 1, 0);
        panel.Controls.Add(heading, 0, 0); panel.Controls.Add(Note("One plate per line. Commas add lines on a plate."), 0, 1); panel.Controls.Add(plateText, 0, 2);
        return panel;
    }

    private Control BuildPreviewPanel()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new(8, 0, 0, 0) };
        panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.Percent, 100));
        var heading = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, RowCount = 1, ColumnCount = 2, Margin = Padding.Empty };
        heading.ColumnStyles.Add(new(SizeType.Percent, 100)); heading.ColumnStyles.Add(new(SizeType.AutoSize));
        count.AutoSize = false; count.Dock = DockStyle.Fill; count.AutoEllipsis = true; count.TextAlign = ContentAlignment.MiddleLeft; count.Margin = new(0, 0, 0, 5);
        sheets.Anchor = AnchorStyles.Right; sheets.Margin = new(3, 0, 0, 5); heading.Controls.Add(count, 0, 0); heading.Controls.Add(sheets, 1, 0);
        panel.Controls.Add(heading, 0, 0); panel.Controls.Add(preview, 0, 1);
        return panel;
    }

    /// <summary>
    /// Calls InvalidatePreview first so the sheet list is empty before it is refilled. If
    /// generation throws InvalidDataException, the preview stays cleared and the message appears in
    /// red.
    /// </summary>
    private void GeneratePreview()
    {
        InvalidatePreview();
        try
        {
            UseWaitCursor = true;
            // Keeps the previously viewed sheet where possible. For example, sheetIndex 4 with a
            // three-sheet plan selects sheet 2.
            var plan = PlateListGenerator.Create(InputOptions, ListText); var selected = Math.Clamp(sheetIndex, 0, plan.SheetCount - 1); var document = plan.CreateSheet(selected);
            preview.SetWorkspace(plan.Options.SheetWidth, plan.Options.SheetHeight);
            // sheetIndex is updated before SelectedIndex, so the SelectedIndexChanged handler
            // finds the index unchanged and does not build the sheet a second time.
            Plan = plan; sheets.BeginUpdate(); try { for (var index = 0; index < plan.SheetCount; index++) sheets.Items.Add($"Sheet {index + 1} of {plan.SheetCount}"); preview.Document = document; sheetIndex = selected; sheets.SelectedIndex = selected; } finally { sheets.EndUpdate(); }
            // The sheet picker is enabled only when there is more than one sheet to choose from.
            preview.FitWorkspace(); sheets.Enabled = plan.SheetCount > 1; open.Enabled = export.Enabled = true; UpdateSheetCount(plan); SetStatus(string.Empty);
        }
        catch (InvalidDataException ex) { InvalidatePreview(); SetStatus(ex.Message, true); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Returns early when there is no plan, when the list has been cleared (index -1), or when the
    /// sheet is already shown. Resetting the selection after an error re-enters here and stops at
    /// that last check.
    /// </summary>
    private void ShowSelectedSheet()
    {
        if (Plan is not { } plan || sheets.SelectedIndex < 0 || sheets.SelectedIndex == sheetIndex) return;
        try
        {
            var document = plan.CreateSheet(sheets.SelectedIndex);
            sheetIndex = sheets.SelectedIndex;
            preview.Document = document; preview.FitWorkspace(); UpdateSheetCount(plan);
        }
        catch (InvalidDataException ex) { sheets.SelectedIndex = sheetIndex; SetStatus(ex.Message, true); }
    }

    private void UpdateSheetCount(PlateListPlan plan)
    {
        // The last sheet may be partly filled. For example, 23 plates at 10 per sheet on sheet
        // index 2 gives min(10, 23 − 20) = 3.
        var current = Math.Min(plan.PlatesPerSheet, plan.PlateCount - sheetIndex * plan.PlatesPerSheet);
        count.Text = $"{current} on sheet · {plan.PlateCount} plates · {plan.SheetCount} {(plan.SheetCount == 1 ? "sheet" : "sheets")}"; count.AccessibleDescription = count.Text;
    }

    private void InvalidatePreview()
    {
        // Plan is cleared before Items.Clear, so the selection change that clearing causes finds
        // no plan in ShowSelectedSheet. Generate stays available only while the text has
        // non-whitespace content.
        var hadPreview = Plan is not null; Plan = null; open.Enabled = export.Enabled = sheets.Enabled = false; sheets.Items.Clear(); generate.Enabled = !string.IsNullOrWhiteSpace(plateText.Text);
        // The canvas and count label are reset only when a plan existed, so later keystrokes leave
        // an already cleared preview alone.
        if (hadPreview) { preview.Document = new(); count.Text = "No sheets generated"; count.AccessibleDescription = count.Text; }
        SetStatus(generate.Enabled ? "Generate preview to apply changes." : "Paste the plate list or load a TXT file.");
    }

    /// <summary>
    /// Writing the files is done by the callback. Only data, I/O and access errors are caught and
    /// shown in the status line, and any other exception propagates.
    /// </summary>
    private void ExportPreview()
    {
        if (Plan is null) return;
        try { exportSvg(Plan); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { SetStatus(exception.Message, true); }
    }

    /// <summary>
    /// Cancelling the file dialog or a read error leaves the text unchanged. A successful load
    /// replaces the text, which fires TextChanged and so invalidates any existing preview.
    /// </summary>
    private void LoadList()
    {
        using var dialog = new OpenFileDialog { Title = "Load plate text list", Filter = "Text files (*.txt)|*.txt" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { plateText.Text = DrawingTextImport.ReadPlainTextSource(dialog.FileName).ReplaceLineEndings(Environment.NewLine); plateText.Focus(); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { SetStatus(exception.Message, true); }
    }

    /// <summary>
    /// An empty message clears the status line. Errors are drawn in ErrorColor and everything else
    /// in the muted colour.
    /// </summary>
    private void SetStatus(string message, bool error = false) { status.Text = message; status.ForeColor = error ? ErrorColor : Muted; }
    /// <summary>
    /// Lays the choices out two per row: index 3 lands in column 1, row 1. Each box starts checked
    /// when current has that flag, and Dictionary.Add throws if a part appears twice.
    /// </summary>
    private static Control ChoiceGrid<T>(Dictionary<T, CheckBox> controls, T current, string group, IReadOnlyList<(T Part, string Name)> choices) where T : struct, Enum
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = choices.Count / 2, Margin = new(0, 0, 5, 2) };
        grid.ColumnStyles.Add(new(SizeType.Percent, 50)); grid.ColumnStyles.Add(new(SizeType.Percent, 50));
        for (var row = 0; row < grid.RowCount; row++) grid.RowStyles.Add(new(SizeType.AutoSize));
        for (var index = 0; index < choices.Count; index++)
        {
            var (part, name) = choices[index];
            // The accessible name joins the group and choice, for example "Round top left".
            var checkBox = new CheckBox { Text = name, AccessibleName = group + " " + name.ToLowerInvariant(), Checked = current.HasFlag(part), AutoSize = true, Margin = Padding.Empty }; controls.Add(part, checkBox);
            grid.Controls.Add(checkBox, index % 2, index / 2);
        }
        return grid;
    }

    /// <summary>
    /// Builds one row per field, with the label on the left and the input filling the rest of the
    /// row.
    /// </summary>
    private static Control MeasureRows(params (string Name, NumericUpDown Input)[] fields)
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = fields.Length, Margin = Padding.Empty };
        table.ColumnStyles.Add(new(SizeType.AutoSize)); table.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (var index = 0; index < fields.Length; index++)
        {
            var (name, input) = fields[index];
            table.RowStyles.Add(new(SizeType.AutoSize));
            var label = LabelFor(name); label.Anchor = AnchorStyles.Left; label.Margin = new(0, 0, 9, 2);
            input.Dock = DockStyle.Fill; input.Margin = new(0, 0, 6, 2); table.Controls.Add(label, 0, index); table.Controls.Add(input, 1, index);
        }
        return table;
    }

    /// <summary>
    /// Gives each field an equal-width column. With six fields, each column is about 16.7 percent.
    /// </summary>
    private static TableLayoutPanel MeasureFields(params (string Name, NumericUpDown Input)[] fields)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = fields.Length, RowCount = 2, Margin = Padding.Empty };
        grid.RowStyles.Add(new(SizeType.AutoSize)); grid.RowStyles.Add(new(SizeType.AutoSize));
        for (var index = 0; index < fields.Length; index++)
        {
            var (name, input) = fields[index]; grid.ColumnStyles.Add(new(SizeType.Percent, 100f / fields.Length)); var label = LabelFor(name); label.Margin = new(0, 0, 6, 3); input.Dock = DockStyle.Fill; input.Margin = new(0, 0, 6, 0);
            grid.Controls.Add(label, index, 0); grid.Controls.Add(input, index, 1);
        }
        return grid;
    }
    /// <summary>
    /// Creates a field with two decimal places that steps by 0.1 mm.
    /// </summary>
    private static NumericUpDown Measure(string name, decimal minimum, decimal maximum) => new()
    {
        AccessibleName = name, Minimum = minimum, Maximum = maximum, Increment = .1M, DecimalPlaces = 2, TextAlign = HorizontalAlignment.Right
    };

    /// <summary>
    /// Non-finite values are ignored and the current value is kept. Finite values are clamped into
    /// range first, because NumericUpDown throws when Value is set outside Minimum..Maximum, so 600
    /// against a 500 maximum becomes 500.
    /// </summary>
    private static void SetMeasure(NumericUpDown input, double value)
    {
        if (double.IsFinite(value)) input.Value = (decimal)Math.Clamp(value, (double)input.Minimum, (double)input.Maximum);
    }

    private static Label LabelFor(string text, bool bold = false) => new() { Text = text, AutoSize = true, ForeColor = bold ? Ink : Muted, Font = new("Segoe UI", 9.5f, bold ? FontStyle.Bold : FontStyle.Regular) };
    /// <summary>
    /// The width cap makes long notes wrap instead of stretching their column.
    /// </summary>
    private static Label Note(string text) { var note = LabelFor(text); note.MaximumSize = new(302, 0); note.Margin = new(0, 3, 0, 6); return note; }
    private static Label Heading(string text) { var label = LabelFor(text, true); label.Margin = new(0, 0, 0, 2); return label; }
    /// <summary>
    /// Primary buttons are drawn filled teal with white text, and the others are white with a
    /// border.
    /// </summary>
    private static Button ActionButton(string title, bool primary = false) => new()
    {
        Text = title, AutoSize = true, MinimumSize = new(72, 34), Padding = new(7, 0, 7, 0), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
        ForeColor = primary ? Color.White : Ink, BackColor = primary ? Teal : Color.White,
        FlatAppearance = { BorderColor = primary ? Teal : Border, MouseOverBackColor = primary ? Color.FromArgb(6, 93, 79) : Pale }
    };
    private static readonly Color Ink = Color.FromArgb(28, 39, 52);
    private static readonly Color Muted = Color.FromArgb(81, 94, 104);
    private static readonly Color ErrorColor = Color.FromArgb(158, 46, 34);
    private static readonly Color Teal = Color.FromArgb(8, 119, 101);
    private static readonly Color Pale = Color.FromArgb(240, 246, 244);
    private static readonly Color Border = Color.FromArgb(198, 214, 208);
}
