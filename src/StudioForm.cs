/*
 * Holds the studio form's controls, timers, undo and redo snapshot lists and machine and job
 * state, and builds the design dialogs for aligning artwork, adding or editing a QR code,
 * importing text and auto layout, all opened from one Tools drop-down. The dialogs share small
 * builders for a fixed centred window, a top-down panel, drop-down lists, a status label and a
 * Cancel/apply button row. Each dialog's apply action calls a canvas Try method; on failure its
 * error text goes to the status label in amber and the dialog stays open. On success the dialog
 * closes with OK, and the caller then switches back to the Select tool, refreshing the layer list
 * where new layers may have appeared.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BribeTor;

internal sealed partial class StudioForm : Form
{
    /// <summary>
    /// Message number of the Windows WM_DEVICECHANGE notification.
    /// </summary>
    private const int DeviceChangeMessage = 0x0219;

    /// <summary>
    /// Ticks every two seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer readinessTimer = new() { Interval = 2000 };
    private bool readinessRefreshPending;

    private readonly NumericUpDown fibreSpeed = Number(1, 10000, 0);
    private readonly NumericUpDown fibrePower = Number(0, 100, 1);
    private readonly NumericUpDown fibreFrequency = Number(20, 200, 0);
    private readonly CheckBox hatchFill = new() { Text = "Fill with hatch", AutoSize = true };
    private readonly NumericUpDown hatchSpacing = Number(0.001m, 10, 3);
    private readonly NumericUpDown hatchAngle = Number(0, 360, 0);
    private readonly CheckBox hatchCrosshatch = new() { Text = "Crosshatch", AutoSize = true };
    private readonly CheckBox hatchEvenSpacing = new() { Text = "Even spacing", AutoSize = true };
    private readonly CheckBox hatchSeparateObjects = new() { Text = "Fill objects separately", AutoSize = true };
    /// <summary>
    /// Starts hidden, so it appears only once other code makes it visible.
    /// </summary>
    private readonly CheckBox showTravelMoves = new() { Text = "Show travel moves", AutoSize = true, Visible = false };
    private readonly ComboBox hatchDirection = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox hatchOutline = new() { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
    /// <summary>
    /// The arrow marks a button that expands or collapses the hatch options panel, and
    /// hatchSettingsExpanded holds which state is current.
    /// </summary>
    private readonly Button hatchSettings = ButtonFor("Hatch settings  ▸");
    private readonly FlowLayoutPanel hatchOptions = VerticalStack();
    private bool hatchSettingsExpanded;
    private int fibrePreviewVersion;
    private string fibrePreviewStatus;
    private readonly DrawingCanvas canvas = new();
    private readonly ListBox layers = new();
    private readonly TextBox layerName = new();
    private readonly Panel layerColourSwatch = new() { Size = new Size(28, 24), BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 6, 4) };
    private readonly Button layerColour = ButtonFor("Colour…");
    private readonly ComboBox layerMode = new();
    private readonly ComboBox engravingDpi = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox layerVisible = new() { Text = "Visible", AutoSize = true };
    private readonly NumericUpDown speed = Number(1, 1000, 1);
    private readonly NumericUpDown power = Number(0, 100, 1);
    private readonly NumericUpDown passes = Number(1, 99, 0);
    private readonly Label projectName = new() { Text = "Untitled" };
    private readonly Label deviceLabel = new() { Text = "○   Checking USB" };
    private readonly Label firmwareLabel = TextLabel("Firmware —", 9, Muted);
    private readonly Label machineInfo = TextLabel("TL-A1 · USB", 10, Ink);
    private readonly Label viewInfo = TextLabel("", 9, Muted);
    private readonly Label selectionInfo = new() { ForeColor = Muted };
    private readonly Label fileInfo = new() { ForeColor = Muted };
    private readonly ToolStripMenuItem pathPreview = new("Path preview");
    private readonly Button readInfo = ButtonFor("Read firmware");
    private readonly Button readJobs = ButtonFor("Read stored jobs");
    private readonly Button readPosition = ButtonFor("Read head position");
    private readonly Label headPosition = TextLabel("", 9, Muted);
    private readonly Button layerUp = ButtonFor("Move up");
    private readonly Button layerDown = ButtonFor("Move down");
    private readonly FlowLayoutPanel fileTools = Row();
    private readonly FlowLayoutPanel drawingTools = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(9, 10, 0, 0), Margin = Padding.Empty };
    private readonly Button undo = ButtonFor("Undo");
    private readonly Button redo = ButtonFor("Redo");
    /// <summary>
    /// Maps each drawing tool to the toolbar button that selects it.
    /// </summary>
    private readonly Dictionary<DrawingTool, Button> toolButtons = [];
    private readonly ToolTip tooltip = new();
    /// <summary>
    /// Undo and redo hold whole DrawingDocument snapshots, not individual edits.
    /// </summary>
    private readonly List<DrawingDocument> undoHistory = [];
    private readonly List<DrawingDocument> redoHistory = [];
    private DrawingDocument document = new();
    private DrawingDocument currentSnapshot;
    private string projectPath;
    private bool dirty;
    private bool updatingLayers;
    private bool designLocked;
    private readonly StudioMachine machine;
    private readonly Button start = ButtonFor("Start", true);
    private readonly Button stop = ButtonFor("Stop");
    private readonly Label jobStatus = new() { ForeColor = Muted };
    private readonly System.Windows.Forms.Timer jobStateTimer = new() { Interval = 1000 };
    private bool jobOperation;
    private bool checkingMachine;
    private bool workspaceVerified;
    private bool jobRunning;
    private string activeUsbInstance;
    private string runningUsbInstance;
    /// <summary>
    /// Null while no job is staged; otherwise pairs the staged job with the USB device instance it
    /// was prepared for.
    /// </summary>
    private (string DeviceInstanceId, StagedTopWisdomJob Job)? stagedJob;

    private const int InspectorContentWidth = 312;
    private readonly FlowLayoutPanel inspectorScroll = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Pale, Padding = new Padding(10, 10, 0, 10), Margin = Padding.Empty };
    private readonly FlowLayoutPanel layersCard = InspectorCard("Layers");
    private readonly FlowLayoutPanel selectionCard = InspectorCard("Selection");
    private readonly FlowLayoutPanel layerSettingsCard = InspectorCard("Layer settings");
    private readonly FlowLayoutPanel machineCard = InspectorCard("Machine");
    private readonly Button autofocusSetup = ButtonFor("Autofocus setup"), useMaterialPreset = ButtonFor("Use preset ▾"), saveMaterialPreset = ButtonFor("Save preset");
    private readonly ContextMenuStrip quickPresetMenu = new();
    private MachineCameraDialog machineCamera;
    private const double MetalmasterFieldMm = 110d;
    private readonly Button redLightPreview = ButtonFor("Red light");
    private readonly ToolStripMenuItem dryRunMetalmaster = new("Dry run…");
    private readonly Button exportMetalmasterDxf = ButtonFor("Export DXF…");
    private readonly Button metalmasterRecovery = ButtonFor("Review interrupted job");
    private readonly Label metalmasterFirmware = TextLabel("", 9, Muted);
    private bool metalmasterReady;
    private bool metalmasterNeedsReview;
    private CancellationTokenSource metalmasterRunCancellation;
    private PlateListOptions lastPlateOptions;
    private string lastPlateInput;
    private int lastPlateSheetIndex;

    private readonly TextBox selectionX = new();
    private readonly TextBox selectionY = new();
    private readonly TextBox selectionWidth = new();
    private readonly TextBox selectionHeight = new();
    private readonly Label selectionHeightLabel = TextLabel("H", 9, Muted);
    private readonly ComboBox selectionLayer = new();
    private readonly Label selectionHint = TextLabel("", 9, Muted);
    private readonly Button editText = ButtonFor("Edit text…");
    private readonly Button centerText = ButtonFor("Centre text");
    private readonly Button centerOptions = ButtonFor("▾");
    private readonly FlowLayoutPanel selectionActions = Row();
    private bool syncingSelection;

    /// <summary>
    /// With nothing selected the dialog does not open. The reference list offers Selection (index
    /// 0) and Bed (index 1), and ApplyReference turns that choice, together with the selection
    /// count, into a hint about how far artwork may move. Each alignment button awaits
    /// AlignArtworkAsync while the dialog stays open, so several alignments can be applied one
    /// after another before Done.
    /// </summary>
    private void ShowAlignment()
    {
        if (canvas.Selection.Count == 0)
        {
            return;
        }

        // Preview mode is left first so the alignments act on editable artwork.
        if (canvas.PreviewMode)
        {
            TogglePreview();
        }

        using Form dialog = CreateDesignDialog("Align and distribute", 476, 303);
        FlowLayoutPanel content = BatchFormLayout();
        ComboBox reference = Choice("Alignment reference", "Selection", "Bed");
        // A single object has nothing else to line up with, so it is aligned to the bed by
        // default.
        if (canvas.Selection.Count == 1)
        {
            reference.SelectedIndex = 1;
        }

        Label status = BatchStatus();
        status.MaximumSize = new Size(425, 0);
        content.Controls.Add(Field("Align to", reference, 231, 100, 35));
        content.Controls.Add(Alignment("Horizontal",
            ("Left", ArtworkAlignment.Left),
            ("Center", ArtworkAlignment.HorizontalCenter),
            ("Right", ArtworkAlignment.Right)));
        content.Controls.Add(Alignment("Vertical",
            ("Top", ArtworkAlignment.Top),
            ("Center", ArtworkAlignment.VerticalCenter),
            ("Bottom", ArtworkAlignment.Bottom)));
        Control distributionGroup = Alignment("Equal gaps",
            ("Horizontal", ArtworkAlignment.DistributeHorizontally),
            ("Vertical", ArtworkAlignment.DistributeVertically));
        // Equal gaps need at least three objects: with two, there is only one gap to set.
        distributionGroup.Enabled = canvas.Selection.Count >= 3;
        content.Controls.Add(distributionGroup);
        content.Controls.Add(status);

        Button done = ButtonFor("Done", true);
        done.DialogResult = DialogResult.OK;
        content.Controls.Add(done);
        dialog.Controls.Add(content);
        // Done is both the accept and the cancel button, so Enter and Esc both close the dialog;
        // alignments already applied stay in place.
        dialog.AcceptButton = done;
        dialog.CancelButton = done;

        reference.SelectedIndexChanged += (_, _) => ApplyReference();
        // Called once here so the hint is already shown when the dialog opens.
        ApplyReference();
        dialog.ShowDialog(this);

        void ApplyReference()
        {
            // Bed maps to Workspace. Otherwise the mode depends on the count: three or more
            // selected objects use FirstObject, and one or two use Selection, e.g. four objects
            // with "Selection" chosen give the FirstObject hint.
            ArtworkReferenceMode mode = reference.SelectedIndex == 1
                ? ArtworkReferenceMode.Workspace
                : canvas.Selection.Count >= 3 ? ArtworkReferenceMode.FirstObject : ArtworkReferenceMode.Selection;
            BatchMessage(status, mode == ArtworkReferenceMode.Selection
                ? "Keeps selected artwork from moving past the nearest bed edge."
                : mode == ArtworkReferenceMode.FirstObject
                    ? "Artwork can move beyond the bed to line up with the first object."
                    : "Artwork stays inside the bed with the margin from Auto layout.");
        }

        Control Alignment(string title, params (string Name, ArtworkAlignment Action)[] buttons)
        {
            FlowLayoutPanel panel = new()
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 8, 0, 0),
            };
            panel.Controls.Add(Section(title));
            foreach ((string name, ArtworkAlignment action) in buttons)
            {
                panel.Controls.Add(Row(SmallButton(name, async () =>
                {
                    // Passes the drop-down index cast straight to ArtworkReferenceMode. The hint
                    // is recomputed afterwards, and any failure text replaces it in amber.
                    string? failure = await AlignArtworkAsync(action, (ArtworkReferenceMode)reference.SelectedIndex);
                    ApplyReference();
                    if (failure is not null) BatchMessage(status, failure, true);
                })));
            }

            return panel;
        }
    }

    /// <summary>
    /// Edits the selected QR code when exactly one item is selected and it is a QR code; otherwise
    /// it creates a new one. The preview matrix and the cleaned payload are locals shared by the
    /// Paint handler, RefreshQrPreview and the Add/Apply handler.
    /// </summary>
    private void ShowQrCode()
    {
        // The list pattern matches only a selection of exactly one item whose Kind is QrCode.
        DrawingItem existing = canvas.Selection is [{ Kind: DrawingKind.QrCode } item] ? item : null;
        using Form dialog = CreateDesignDialog(existing == null ? "QR code" : "Edit QR code", 602, 343);
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(14),
        };
        // The first row, with the fields and preview, takes the spare height, and the status and
        // button rows size to their content.
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));

        TableLayoutPanel fields = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
        };
        fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        fields.Controls.Add(Section("Text or URL"), 0, 0);
        TextBox contentBox = new()
        {
            Multiline = true,
            AcceptsReturn = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Text = existing?.QrPayload?.ReplaceLineEndings(Environment.NewLine) ?? "",
            MaxLength = 2048,
            Margin = new Padding(0, 1, 8, 9),
            AccessibleName = "QR content",
        };
        fields.Controls.Add(contentBox, 0, 1);
        NumericUpDown size = Number(0, 100000, 3);
        // A new code defaults to 35 mm; an edited one starts at its current width.
        size.Value = (decimal)(existing?.Width ?? 35);
        size.AccessibleName = "QR overall size in millimetres";
        fields.Controls.Add(Field("Size (mm)", size, 231, 100, 35), 0, 2);
        body.Controls.Add(fields, 0, 0);

        Panel preview = new()
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(10, 0, 0, 0),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            AccessibleName = "QR code preview",
        };
        body.Controls.Add(preview, 1, 0);
        content.Controls.Add(body, 0, 0);

        Label status = BatchStatus();
        content.Controls.Add(status, 0, 1);
        Button add = ButtonFor(existing == null ? "Add QR code" : "Apply", true);
        content.Controls.Add(DialogButtons(dialog, add), 0, 2);
        dialog.Controls.Add(content);
        dialog.ActiveControl = contentBox;

        string payload = "";
        bool[,] matrix = null;
        preview.Paint += (_, eventArgs) =>
        {
            Rectangle area = preview.ClientRectangle;
            // With no valid matrix, a centred placeholder message is drawn instead of a code.
            if (matrix == null)
            {
                using StringFormat format = new()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                };
                using SolidBrush foreground = new(Color.FromArgb(91, 101, 111));
                eventArgs.Graphics.DrawString("QR code will appear here.", DesignSettings.SmallFont, foreground, area, format);
                return;
            }

            // Eight extra cells leave a four-module quiet zone on every side. Example: a 25-module
            // code in a 200×180 panel gives cell = 180 / 33 = 5, a 165×165 image, offset by 17
            // horizontally and 7 vertically to centre it.
            int cell = Math.Max(1, Math.Min(area.Width, area.Height) / (matrix.GetLength(0) + 8));
            Size pixels = new(
                (matrix.GetLength(0) + 8) * cell,
                (matrix.GetLength(1) + 8) * cell);
            Rectangle drawing = new(
                area.X + (area.Width - pixels.Width) / 2,
                area.Y + (area.Height - pixels.Height) / 2,
                pixels.Width,
                pixels.Height);
            // Turned off so the modules are drawn as sharp squares without blended edges.
            eventArgs.Graphics.SmoothingMode = SmoothingMode.None;
            eventArgs.Graphics.FillRectangle(Brushes.White, drawing);
            for (int row = 0; row < matrix.GetLength(0); row++)
            {
                for (int col = 0; col < matrix.GetLength(1); col++)
                {
                    if (matrix[row, col])
                    {
                        // Rows map to y and columns to x, each shifted four cells right and down
                        // past the quiet zone.
                        eventArgs.Graphics.FillRectangle(
                            Brushes.Black,
                            drawing.X + ((col + 4) * cell),
                            drawing.Y + ((row + 4) * cell),
                            cell,
                            cell);
                    }
                }
            }
        };

        void RefreshQrPreview()
        {
            // CRLF and lone CR become LF, and only leading or trailing newlines are trimmed, so
            // spaces at either end remain part of the encoded text.
            payload = contentBox.Text.Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
            // Add/Apply is enabled only while there is text to encode.
            add.Enabled = payload.Length > 0;
            if (payload.Length == 0)
            {
                BatchMessage(status, "Enter text or a URL to preview and save what the code opens.");
                matrix = null;
                preview.Invalidate();
                return;
            }

            try
            {
                // A payload that DrawingQrCode.Create rejects clears the matrix and shows its
                // message in amber, which leaves the preview showing the placeholder.
                matrix = DrawingQrCode.Create(payload).ToModules();
                // Both counts come from dimension 0, so the message treats the matrix as square.
                BatchMessage(status, $"Uses the quarter-inch {matrix.GetLength(0)}-by-{matrix.GetLength(0)} module QR format.");
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
            {
                matrix = null;
                BatchMessage(status, exception.Message, true);
            }

            preview.Invalidate();
        }

        contentBox.TextChanged += (_, _) => RefreshQrPreview();
        size.ValueChanged += (_, _) => RefreshQrPreview();
        add.Click += async (_, _) =>
        {
            try
            {
                // The value is clamped to 0 to 100000 mm before it is passed to the canvas.
                double sizeMm = Math.Clamp((double)size.Value, 0, 100000);
                // A new code is placed clear of other artwork with the Auto layout margin and gap.
                if (existing == null ? !canvas.TryAddQrCode(payload, sizeMm, 5, 3, out string? error)
                    : !canvas.TryEditSelectedQrCode(payload, sizeMm, out error))
                {
                    // A failed add or edit is turned into an exception so it goes through the same
                    // catch as other errors, shows in the status label and leaves the dialog open.
                    throw new InvalidOperationException(error);
                }

                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or OutOfMemoryException)
            {
                BatchMessage(status, exception.Message, true);
            }
        };
        // Run once before the dialog shows so an edited code is drawn at once and the button
        // starts in the right enabled state.
        RefreshQrPreview();

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // A new code comes on its own layer, which the layer list must show.
            RefreshLayers(canvas.ActiveLayerId);
            SetTool(DrawingTool.Select);
        }
    }

    /// <summary>
    /// Builds the Tools button and its drop-down menu of design commands. Whether each entry is
    /// enabled, and the QR entry's wording, are worked out each time the menu opens, so they follow
    /// the current document and selection rather than their state when the button was built.
    /// </summary>
    private Control BuildDesignTools()
    {
        Button button = ButtonFor("Tools  ▾");
        button.AccessibleName = "Design tools";
        SizeTool(button);

        ContextMenuStrip menu = new();
        menu.Items.Add("List import plates…", null, (_, _) => ShowPlateListImport());
        menu.Items.Add("Import text…", null, (_, _) => ImportTextFile());
        ToolStripItem arrange = menu.Items.Add("Auto layout…", null, (_, _) => ShowAutoLayout());
        ToolStripItem align = menu.Items.Add("Align and distribute…", null, (_, _) => ShowAlignment());
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem qr = menu.Items.Add("QR code…", null, (_, _) => ShowQrCode());
        menu.Items.Add(new ToolStripSeparator());
        pathPreview.Click += (_, _) => TogglePreview();
        menu.Items.Add(pathPreview);
        // The dry-run entry is added only on Metalmaster machines.
        if (IsMetalmaster)
        {
            menu.Items.Add(dryRunMetalmaster);
        }

        menu.Opening += (_, _) =>
        {
            // Auto layout needs some artwork and alignment needs a selection.
            arrange.Enabled = document.Items.Count > 0;
            align.Enabled = canvas.Selection.Count > 0;
            qr.Text = canvas.Selection is [{ Kind: DrawingKind.QrCode }] ? "Edit QR code…" : "QR code…";
        };
        // The menu opens at the button's top right edge, five pixels in.
        button.Click += (_, _) => menu.Show(button, new Point(button.Width - 5, 0));
        // The menu belongs to no container control, so it is disposed along with the form.
        Disposed += (_, _) => menu.Dispose();
        return button;
    }

    /// <summary>
    /// Matches .txt or .csv in any letter case.
    /// </summary>
    private static bool IsTextImportFile(string path) =>
        Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
        Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase);

    private void ImportTextFile()
    {
        using OpenFileDialog picker = new()
        {
            Title = "Import text or CSV",
            Filter = "Text and CSV (*.txt;*.csv)|*.txt;*.csv|Text (*.txt)|*.txt|CSV (*.csv)|*.csv",
            CheckFileExists = true,
        };
        if (picker.ShowDialog(this) == DialogResult.OK)
        {
            RunFileAction(() => ShowTextImport(picker.FileName));
        }
    }

    /// <summary>
    /// A .csv file is read once as a table, and any other file as plain text, so exactly one of csv
    /// and source is set. Preview parses the source again whenever an option changes, fills a list
    /// of up to 25 entries and enables Import only when there is something to place. Import leaves
    /// preview mode and lets the canvas place and arrange the text with the chosen size, alignment,
    /// wrap width, margin and gap.
    /// </summary>
    private void ShowTextImport(string path)
    {
        DrawingTextImport.CsvTable csv = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? DrawingTextImport.ReadCsv(path)
            : null;
        string source = csv == null ? DrawingTextImport.ReadPlainTextSource(path) : null;
        using Form dialog = CreateDesignDialog("Import text", 520, 463);
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(14),
        };
        for (int row = 0; row < 7; row++)
        {
            // Row 3 holds the preview list and takes all the spare height; the other rows size to
            // their content.
            content.RowStyles.Add(row == 3
                ? new RowStyle(SizeType.Percent, 100)
                : new RowStyle(SizeType.AutoSize));
        }
        Label fileLabel = Section(Path.GetFileName(path));
        fileLabel.MaximumSize = new Size(485, 0);
        content.Controls.Add(fileLabel, 0, 0);
        ComboBox choices = Choice("Text import format", "One paragraph", "One object per line");
        ComboBox columns = Choice("CSV text column");
        CheckBox header = new() { Text = "First row contains column names", AutoSize = true, Checked = true };
        // Fills the column list before the controls are added; for plain text it does nothing.
        FillColumns();
        // Plain text gets the paragraph or per-line choice, while CSV gets the column picker and
        // header box. Preview still reads the hidden choice for CSV, which stays on its first
        // entry, One paragraph.
        if (csv == null)
        {
            content.Controls.Add(Field("Text objects", choices), 0, 1);
        }
        else
        {
            Control columnPicker = Field("CSV text column", columns);
            columnPicker.Width = 460;
            content.Controls.Add(columnPicker, 0, 1);
            content.Controls.Add(header, 0, 2);
        }
        ListBox preview = new()
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            AccessibleName = "Text import preview",
            Margin = new Padding(0, 7, 0, 7),
        };
        content.Controls.Add(preview, 0, 3);
        TableLayoutPanel fields = new()
        {
            Width = 480,
            ColumnCount = 2,
            AutoSize = true,
            Margin = Padding.Empty,
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        NumericUpDown size = Number(0.1m, 300, 2);
        size.Value = 10;
        size.AccessibleName = "Cap height in millimetres";
        ComboBox alignment = Choice("Paragraph alignment", ParagraphAlignment.Left, ParagraphAlignment.Center, ParagraphAlignment.Right);
        // The wrap width can be at most the bed width.
        NumericUpDown width = Number(0, (decimal)canvas.WorkspaceWidthMm, 2);
        width.AccessibleName = "Wrap width in millimetres";
        NumericUpDown margin = LayoutNumber(5, "Bed margin in millimetres");
        NumericUpDown gap = LayoutNumber(3, "Artwork gap in millimetres");
        fields.Controls.Add(Field("Cap height (mm)", size), 0, 0);
        fields.Controls.Add(Field("Alignment", alignment), 1, 0);
        fields.Controls.Add(Field("Wrap width (mm)", width), 0, 1);
        fields.Controls.Add(Field("Margin (mm)", margin), 0, 2);
        fields.Controls.Add(Field("Gap (mm)", gap), 1, 2);
        content.Controls.Add(fields, 0, 4);
        using ToolTip tooltip = new();
        tooltip.SetToolTip(size, "Height of a capital H in millimetres.");
        tooltip.SetToolTip(width, "Use 0 for natural width or enter the width at which longer lines should wrap.");
        Label status = BatchStatus();
        content.Controls.Add(status, 0, 5);
        Button import = ButtonFor("Import text", true);
        content.Controls.Add(DialogButtons(dialog, import), 0, 6);
        dialog.Controls.Add(content);
        IReadOnlyList<string> textObjects = [];

        void FillColumns()
        {
            if (csv == null)
            {
                return;
            }

            // The chosen position is kept when the names change with the header box.
            int chosen = Math.Max(0, columns.SelectedIndex);
            columns.Items.Clear();
            columns.Items.AddRange(csv.ColumnNames(header.Checked).ToArray<object>());
            columns.SelectedIndex = Math.Min(chosen, columns.Items.Count - 1);
        }

        void Preview()
        {
            bool oneObjectPerLine = choices.SelectedIndex == 1;
            try
            {
                textObjects = csv == null
                    ? DrawingTextImport.ParsePlainText(source, oneObjectPerLine)
                    : DrawingTextImport.ParseCsv(csv, (string)columns.SelectedItem, header.Checked, oneObjectPerLine);
                // Empty results are thrown as an error so they share the catch that clears the
                // list and shows the reason.
                if (textObjects.Count == 0)
                {
                    throw new InvalidOperationException("The selected source does not contain text to import.");
                }

                preview.Items.Clear();
                // At most 25 entries are listed. Example: 40 objects show 25 lines and then "…and
                // 15 more".
                foreach (string value in textObjects.Take(25))
                {
                    preview.Items.Add(PreviewText(value));
                }

                if (textObjects.Count > 25)
                {
                    preview.Items.Add($"…and {textObjects.Count - 25} more");
                }

                BatchMessage(status, $"Ready to import {textObjects.Count} text object(s) as vector path shapes.");
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or IOException)
            {
                // After a failure the result list is emptied, which disables Import below.
                textObjects = [];
                preview.Items.Clear();
                BatchMessage(status, exception.Message, true);
            }

            import.Enabled = textObjects.Count > 0;
        }

        choices.SelectedIndexChanged += (_, _) => Preview();
        columns.SelectedIndexChanged += (_, _) => Preview();
        // Toggling the header changes the column names, so the list is refilled before the preview
        // is parsed again.
        header.CheckedChanged += (_, _) => { FillColumns(); Preview(); };
        import.Click += (_, _) =>
        {
            try
            {
                // The values are clamped again to the limits of their boxes before being passed to
                // the canvas.
                double capSize = Math.Clamp((double)size.Value, 0.1, 300);
                double wrapWidth = Math.Clamp((double)width.Value, 0, canvas.WorkspaceWidthMm);
                // Placement leaves preview mode first, then arranges the new text with the
                // dialog's margin and gap.
                if (canvas.PreviewMode)
                {
                    TogglePreview();
                }

                // The alignment's index is cast to ParagraphAlignment; its items are added in the
                // order Left, Center, Right.
                if (!canvas.TryPlaceImportedText(textObjects, capSize, (ParagraphAlignment)alignment.SelectedIndex, wrapWidth, (double)margin.Value, (double)gap.Value, out string? error))
                {
                    throw new InvalidOperationException(error ?? "The text could not be placed.");
                }

                // Placed text can add layers, so the list is rebuilt with the canvas's active
                // layer selected.
                RefreshLayers(canvas.ActiveLayerId);

                // Setting DialogResult on a modal form closes it; the Import button itself has no
                // DialogResult.
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or OutOfMemoryException)
            {
                BatchMessage(status, exception.Message, true);
            }
        };
        // Parses once before showing so the list, status and Import button start filled.
        Preview();

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            SetTool(DrawingTool.Select);
            fileInfo.Text = $"Imported {textObjects.Count} text object(s)";
        }
    }

    /// <summary>
    /// Arranges either the selection or all visible Cut and Engrave artwork, using the chosen bed
    /// margin and gap between items. A failure leaves the dialog open with the reason shown.
    /// </summary>
    private void ShowAutoLayout()
    {
        using Form dialog = CreateDesignDialog("Auto layout", 384, 255);
        FlowLayoutPanel content = BatchFormLayout();
        ComboBox scope = Choice("Artwork to arrange", "Selected artwork", "All visible Cut and Engrave artwork");
        // Starts on the selection when there is one, otherwise on all artwork.
        scope.SelectedIndex = canvas.Selection.Count > 0 ? 0 : 1;
        NumericUpDown margin = LayoutNumber(5, "Bed margin in millimetres");
        NumericUpDown gap = LayoutNumber(3, "Artwork gap in millimetres");
        Control scopeGroup = Field("Arrange", scope, 231, 100, 35);
        content.Controls.Add(scopeGroup);
        scopeGroup.Width = 346;
        scope.DropDownWidth = 248;
        content.Controls.Add(Field("Margin (mm)", margin));
        content.Controls.Add(Field("Gap (mm)", gap));
        Label status = BatchStatus();
        status.MaximumSize = new Size(350, 0);
        BatchMessage(status, "Artwork inside a rectangle moves with that rectangle.");
        content.Controls.Add(status);
        Button apply = ButtonFor("Arrange", true);
        content.Controls.Add(DialogButtons(dialog, apply));
        dialog.Controls.Add(content);

        apply.Click += (_, _) =>
        {
            if (canvas.PreviewMode)
            {
                TogglePreview();
            }

            // Index 0 of the scope list means only the selected artwork is arranged.
            if (canvas.TryAutoLayout((double)margin.Value, (double)gap.Value, scope.SelectedIndex == 0, out string failure))
            {
                dialog.DialogResult = DialogResult.OK;
            }
            else
            {
                BatchMessage(status, failure ?? "The artwork could not be arranged.", true);
            }
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            SetTool(DrawingTool.Select);
        }
    }

    /// <summary>
    /// Example: a 150-character value with no line breaks becomes its first 110 characters plus
    /// "…", 111 characters in all. Line breaks show as " ↵ " first, which adds length.
    /// </summary>
    private static string PreviewText(string value)
    {
        string collapsed = value.ReplaceLineEndings(" ↵ ").Trim();
        return collapsed.Length <= 110 ? collapsed : collapsed[..110] + "…";
    }
    /// <summary>
    /// A fixed-size, non-resizable dialog centred on its owner, scaled for DPI and kept out of the
    /// taskbar. Callers dispose it with using.
    /// </summary>
    private static Form CreateDesignDialog(string title, int width, int height) => new()
    {
        Text = title,
        ClientSize = new Size(width, height),
        AutoScaleMode = AutoScaleMode.Dpi,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        StartPosition = FormStartPosition.CenterParent,
        ShowInTaskbar = false,
        BackColor = Color.White,
        MaximizeBox = false,
        MinimizeBox = false,
    };

    private static FlowLayoutPanel BatchFormLayout() => new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        Padding = new Padding(14),
        WrapContents = false,
    };

    /// <summary>
    /// The first value is selected when there is one. With none, as for the CSV column list, the
    /// index stays −1 until items are added.
    /// </summary>
    private static ComboBox Choice(string name, params object[] values)
    {
        ComboBox box = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name };
        box.Items.AddRange(values);
        if (values.Length > 0)
        {
            box.SelectedIndex = 0;
        }

        return box;
    }

    private NumericUpDown LayoutNumber(decimal value, string name)
    {
        // The upper limit is the longer bed side, e.g. 300 for a 300 × 200 mm workspace.
        NumericUpDown box = Number(0, (decimal)Math.Max(canvas.WorkspaceWidthMm, canvas.WorkspaceHeightMm), 2);
        box.Value = value;
        box.AccessibleName = name;
        return box;
    }

    private static Label BatchStatus()
    {
        Label label = TextLabel("", 9f, Muted);
        // A maximum width with height 0 makes long messages wrap onto more lines; some dialogs set
        // a narrower width.
        label.MaximumSize = new Size(484, 0);
        label.Margin = new Padding(0, 5, 0, 6);
        return label;
    }

    private static void BatchMessage(Label label, string message, bool failure = false)
    {
        // Failures are shown in amber, other messages in the muted colour.
        label.ForeColor = failure ? Amber : Muted;
        label.Text = message;
    }

    /// <summary>
    /// Enter triggers the apply button and Esc the Cancel button. Cancel closes through its
    /// DialogResult; apply closes only when its click handler sets the dialog's DialogResult, so
    /// failures leave the dialog open.
    /// </summary>
    private static Control DialogButtons(Form dialog, Button apply)
    {
        FlowLayoutPanel panel = Row();
        panel.Anchor = AnchorStyles.Right;
        Button cancel = ButtonFor("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        panel.Controls.AddRange(new Control[] { cancel, apply });
        dialog.AcceptButton = apply;
        dialog.CancelButton = cancel;
        return panel;
    }
}
