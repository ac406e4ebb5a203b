/*
 * Builds and wires the main studio window for either the Metalmaster or the Rendalin machine,
 * chosen by IsMetalmaster. The constructor sets the window's look and builds the layout. It
 * attaches the starting document and connects canvas, drag-drop, closing and controller-read
 * events to the form's handlers. The layer inspector and the laser sidebar bind their controls so
 * that each change goes through EditLayer or a controller query. AttachDocument and RefreshLayers
 * reset previews, undo history and the layer list whenever a document is swapped in.
 */
using System.Text.Json;

namespace BribeTor;

internal sealed partial class StudioForm : Form
{
    internal StudioForm(StudioMachine machine)
    {
        this.machine = machine;
        Text = $"{"MarkStudio by Example Tools"} {typeof(StudioForm).Assembly.GetName().Version!.ToString(3)} · {(IsMetalmaster ? "Metalmaster (MM)" : "Rendalin (TM)")}";
        Icon = Branding.CreateIcon();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1320, 850);
        MinimumSize = new Size(965, 650);
        BackColor = Pale;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 10F);
        // Declaring a 96 DPI baseline with Dpi scaling lets the fixed pixel sizes set above grow
        // on high-DPI displays.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        if (IsMetalmaster)
        {
            // In Metalmaster mode the workspace becomes a square field of MetalmasterFieldMm on
            // each side, and the first layer starts as Engrave before the document is attached.
            canvas.SetWorkspace(MetalmasterFieldMm, MetalmasterFieldMm);
            document.Layers[0].Mode = LayerMode.Engrave;
        }
        Controls.Add(BuildWorkspaceLayout());
        // This runs after the layout is built, because attaching fills the layer list and takes
        // the baseline snapshot for undo.
        AttachDocument(document);
        // A document edit is recorded in the history before the inspector and status refresh; a
        // selection change only refreshes them.
        canvas.DocumentChanged += delegate
        {
            RecordEdit();
            SyncSelectionInspector();
            UpdateCanvasStatus();
        };
        canvas.SelectionChanged += delegate
        {
            SyncSelectionInspector();
            UpdateCanvasStatus();
        };
        canvas.ViewChanged += delegate { UpdateCanvasStatus(); };
        canvas.TextEditRequested += delegate { EditSelectedText(); };
        readInfo.Click += async delegate { await CheckMachine(ControllerQuery.Firmware); };
        readJobs.Click += async delegate { await CheckMachine(ControllerQuery.StoredJobs); };
        readPosition.Click += async delegate { await CheckMachine(ControllerQuery.Position); };
        // All three read buttons start disabled.
        readInfo.Enabled = readJobs.Enabled = readPosition.Enabled = false;
        AllowDrop = true;
        DragEnter += delegate (object? _, DragEventArgs eventArgs)
        {
            // A drop is offered only when one file is dragged, the design is unlocked, and the
            // file is an SVG (extension compared ignoring case) or a text-import file; otherwise
            // Effect stays unset and the drop is refused.
            if (!designLocked
                && eventArgs.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } files
                && (Path.GetExtension(files[0]).Equals(".svg", StringComparison.OrdinalIgnoreCase)
                    || IsTextImportFile(files[0])))
            {
                eventArgs.Effect = DragDropEffects.Copy;
            }
        };
        DragDrop += delegate (object? _, DragEventArgs eventArgs)
        {
            // The lock and single-file checks are repeated at drop time. Text import is tested
            // first, so a file that passes both tests is handled as text.
            if (!designLocked
                && eventArgs.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } files)
            {
                if (IsTextImportFile(files[0]))
                {
                    RunFileAction(delegate { ShowTextImport(files[0]); });
                    return;
                }

                if (Path.GetExtension(files[0]).Equals(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    RunFileAction(delegate { ImportSvg(files[0]); });
                }
            }
        };
        FormClosing += delegate (object? _, FormClosingEventArgs eventArgs)
        {
            // Closing is cancelled while a job operation runs. Otherwise CanDiscard is asked only
            // when NextMachine has no value, so that prompt is skipped while switching machines.
            eventArgs.Cancel = jobOperation || (!NextMachine.HasValue && !CanDiscard());
        };
        InitializeJobControls();
        InitializeControllerReadiness();
        // Fitting happens on Shown, once the canvas has its final size. The readiness timer starts
        // before the first readiness check is awaited.
        Shown += async delegate
        {
            canvas.FitWorkspace();
            readinessTimer.Start();
            await RefreshControllerReadiness();
        };
    }

    /// <summary>
    /// designLocked also blocks drag-drop, and disabling these panels and the canvas stops every
    /// manual design edit while the lock is held.
    /// </summary>
    private void LockDesign(bool locked)
    {
        designLocked = locked;
        drawingTools.Enabled = fileTools.Enabled = layersCard.Enabled
            = selectionCard.Enabled = layerSettingsCard.Enabled = !locked;
        canvas.Enabled = !locked;
    }

    private void BuildLayerInspector(FlowLayoutPanel layerList, FlowLayoutPanel settings)
    {
        FlowLayoutPanel layerButtons = Row();
        layerButtons.Controls.Add(ActionButton("Add layer", AddLayer));
        layerButtons.Controls.Add(ActionButton("Remove", RemoveLayer));

        layers.Width = InspectorContentWidth;
        layers.IntegralHeight = false;
        layers.BorderStyle = BorderStyle.None;
        layers.BackColor = Color.FromArgb(249, 251, 252);
        // Items are drawn by DrawLayer in fixed 28-pixel rows, and RefreshLayers sizes the list
        // height from this ItemHeight.
        layers.DrawMode = DrawMode.OwnerDrawFixed;
        layers.ItemHeight = 28;
        layers.DrawItem += DrawLayer;
        layers.SelectedIndexChanged += delegate { SyncLayerSelection(); };
        layers.Margin = new Padding(0, 0, 0, 7);
        layers.AccessibleName = "Layers in USB job order";

        layerList.Controls.Add(layers);
        layerList.Controls.Add(layerButtons);

        FlowLayoutPanel order = Row();
        // List order is the USB job order, so moving by -1 runs the layer earlier and +1 runs it
        // later.
        layerUp.Click += delegate { MoveLayer(-1); };
        layerDown.Click += delegate { MoveLayer(1); };
        tooltip.SetToolTip(layerUp, "Run this layer earlier in the USB job");
        tooltip.SetToolTip(layerDown, "Run this layer later in the USB job");
        order.Controls.AddRange([layerUp, layerDown]);
        layerList.Controls.Add(order);

        layerMode.DropDownStyle = ComboBoxStyle.DropDownList;
        layerMode.Items.AddRange(Enum.GetValues<LayerMode>().Cast<object>().ToArray());
        // The DPI choices are stored as boxed ints, which lets the handler below match
        // SelectedItem with an int pattern.
        engravingDpi.Items.AddRange([250, 500, 1000]);
        tooltip.SetToolTip(engravingDpi,
            "Horizontal raster rows per inch on this engraving layer");
        engravingDpi.SelectedIndexChanged += delegate
        {
            if (engravingDpi.SelectedItem is int dpi)
            {
                EditLayer(layer => layer.EngravingDpi = dpi);
            }
        };
        layerName.MaxLength = 80;
        // A rename is applied only when validation ends. Text that is empty after trimming is
        // reverted to the current name. Text such as " Cut " on a layer named Cut trims to the
        // same name and makes no edit.
        layerName.Validated += delegate
        {
            if (layers.SelectedItem is not DrawingLayer selected
                || layerName.Text == selected.Name)
            {
                return;
            }

            string name = layerName.Text.Trim();
            if (name.Length == 0)
            {
                layerName.Text = selected.Name;
            }
            else if (name != selected.Name)
            {
                EditLayer(layer => layer.Name = name);
            }
        };
        layerMode.SelectedIndexChanged += delegate
        {
            if (layerMode.SelectedItem is LayerMode mode)
            {
                EditLayer(layer => layer.Mode = mode);
            }
        };
        // Hiding a layer also clears the canvas selection, inside the same edit.
        layerVisible.CheckedChanged += delegate
        {
            EditLayer(layer =>
            {
                layer.Visible = layerVisible.Checked;
                canvas.ClearSelection();
            });
        };
        // The numeric controls hold decimals, so the values are converted to double, or to int for
        // passes, before they are stored on the layer.
        speed.ValueChanged += delegate { EditLayer(layer => layer.SpeedMmPerSecond = (double)speed.Value); };
        power.ValueChanged += delegate { EditLayer(layer => layer.PowerPercent = (double)power.Value); };
        passes.ValueChanged += delegate { EditLayer(layer => layer.Passes = (int)passes.Value); };

        FlowLayoutPanel colourRow = Row();
        layerVisible.Margin = new Padding(12, 0, 0, 0);
        layerVisible.Anchor = AnchorStyles.Left;
        layerColour.AccessibleName = "Choose layer colour";
        layerColour.Click += delegate { ChooseLayerColour(); };
        colourRow.Controls.AddRange([layerColourSwatch, layerColour, layerVisible]);
        settings.Controls.Add(InspectorField("Layer name", layerName));
        settings.Controls.Add(InspectorField("Operation", layerMode));
        settings.Controls.Add(colourRow);
        // Fibre settings take the place of the speed, power, preset, passes and DPI fields, so
        // those controls are never added in Metalmaster mode.
        if (IsMetalmaster)
        {
            BuildFibreLayerSettings(settings);
            return;
        }
        settings.Controls.Add(InspectorField("Speed (mm/s)", speed));
        settings.Controls.Add(InspectorField("Power (%)", power));
        settings.Controls.Add(BuildMaterialPresetActions());
        settings.Controls.Add(InspectorField("Passes", passes));
        settings.Controls.Add(InspectorField("Engraving DPI", engravingDpi));
    }

    private void BuildLaserSidebar(FlowLayoutPanel sidebar)
    {
        machineInfo.MaximumSize = new Size(InspectorContentWidth, 0);
        machineInfo.Margin = new Padding(0, 0, 0, 7);
        firmwareLabel.MaximumSize = new Size(InspectorContentWidth, 0);
        firmwareLabel.Margin = new Padding(0, 3, 0, 6);
        sidebar.Controls.Add(machineInfo);
        FlowLayoutPanel diagnosticsBar = Row();
        Button diagnosticsButton = ButtonFor("Controller tools ▾");
        diagnosticsBar.Controls.Add(diagnosticsButton);
        sidebar.Controls.Add(diagnosticsBar);
        sidebar.Controls.Add(BuildMachineFeatures());
        FlowLayoutPanel controllerTools = VerticalStack();
        // Controller tools stay hidden until the button toggles them, and the arrow in the button
        // text flips to show the state.
        controllerTools.Visible = false;
        diagnosticsButton.Click += delegate
        {
            controllerTools.Visible = !controllerTools.Visible;
            diagnosticsButton.Text = controllerTools.Visible
                ? "Controller tools ▴" : "Controller tools ▾";
        };

        FlowLayoutPanel readRow = Row();
        readInfo.Text = "Read firmware";
        readPosition.Text = "Read head position";
        readRow.Controls.AddRange([readInfo, readJobs]);

        FlowLayoutPanel diagnosticsRow = Row();
        diagnosticsRow.Controls.Add(readPosition);
        // The USB details window is shown modally and is disposed by the using declaration when it
        // closes.
        diagnosticsRow.Controls.Add(ActionButton("USB details", delegate
        {
            using MainForm usbDetails = new();
            usbDetails.ShowDialog(this);
        }));
        headPosition.MaximumSize = new Size(InspectorContentWidth, 0);
        controllerTools.Controls.AddRange([readRow, diagnosticsRow, firmwareLabel,
            headPosition]);
        sidebar.Controls.Add(controllerTools);
    }

    private async Task CheckMachine(ControllerQuery query)
    {
        // The read is skipped in Metalmaster mode, during a job operation or job run, while
        // another check is running, or when no USB instance is active.
        if (IsMetalmaster || jobOperation || checkingMachine || jobRunning
            || activeUsbInstance is not { } instanceId) return;
        // checkingMachine is set before the controls refresh, so the buttons show the busy state
        // during the read.
        checkingMachine = true;
        RefreshJobControls();
        try
        {
            // The device read runs on the thread pool; the form may be closed while it runs, so
            // disposal is checked before touching any control.
            ControllerReport report = await Task.Run(() => DeviceScan.Read(query));
            if (IsDisposed || Disposing) return;
            // Only a ready connection with the same instance id as the active one counts; if none
            // is found, the workspace is marked unverified and a readiness refresh is requested.
            WinUsbProbeResult? connection = report.Connections.FirstOrDefault(candidate =>
                candidate.InstanceId == instanceId && candidate.Ready);
            if (connection is null)
            {
                workspaceVerified = false;
                readinessRefreshPending = true;
                jobStatus.Text = "Rendalin USB diagnostics are unavailable.";
            }
            else if (query == ControllerQuery.Firmware)
            {
                MachineInfoResult? info = connection.MachineInfo;
                // On success this shows "Firmware" and the version; otherwise it shows the
                // controller's message, or a fixed fallback when there is no message.
                firmwareLabel.Text = info?.Success == true
                    ? "Firmware " + info.Firmware : info?.Message
                        ?? "Firmware information unavailable.";
            }
            else if (query == ControllerQuery.StoredJobs)
            {
                ShowStoredJobs(connection.StoredJobs);
            }
            else if (query == ControllerQuery.Position)
            {
                TopWisdomPositionResult? position = connection.Position;
                // Coordinates show at most three decimals, so 12.5000 appears as 12.5.
                headPosition.Text = position?.Success == true
                    ? $"Head X {position.XMillimeters:0.###}, Y {position.YMillimeters:0.###} mm (controller)"
                    : position?.Message ?? "Controller head position unavailable.";
            }
        }
        catch (Exception exception) when (MetalmasterBenchRun.IsControllerError(exception))
        {
            // Only exceptions that IsControllerError accepts are caught and shown as status; other
            // exceptions propagate.
            if (!IsDisposed && !Disposing) jobStatus.Text = exception.Message;
        }
        finally
        {
            // The flag is cleared in finally, so a failed read does not leave the buttons stuck in
            // the busy state.
            checkingMachine = false;
            if (!IsDisposed && !Disposing) RefreshJobControls();
        }
    }

    private void ShowStoredJobs(StoredJobsResult result)
    {
        using Form window = new()
        {
            Text = "Stored jobs · TL-A1",
            ClientSize = new Size(440, 310), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false,
            MaximizeBox = false, MinimizeBox = false, BackColor = Color.White
        };
        // Three rows: the status label sizes to its text, the job list takes the remaining height,
        // and the close button sizes to fit.
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(13) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A null result shows the fallback message in amber with an empty list; any unsuccessful
        // result is also shown in amber.
        Label status = TextLabel(result?.Message ?? "Stored jobs were unavailable.", 10f,
            result?.Success == true ? Ink : Amber);
        status.MaximumSize = new Size(409, 0);
        status.Margin = new Padding(0, 0, 0, 9);
        panel.Controls.Add(status, 0, 0);
        ListBox jobs = new() { Dock = DockStyle.Fill, AccessibleName = "Stored jobs",
            Margin = Padding.Empty };
        if (result is not null)
        {
            foreach (StoredJob job in result.Jobs) jobs.Items.Add(job.DisplayName);
        }
        panel.Controls.Add(jobs, 0, 1);
        Button close = ButtonFor("Close");
        close.Anchor = AnchorStyles.Right;
        close.DialogResult = DialogResult.OK;
        close.Margin = new Padding(0, 9, 0, 0);
        panel.Controls.Add(close, 0, 2);
        // The close button is both the accept and the cancel button, so Enter and Escape each
        // close the dialog.
        window.AcceptButton = close;
        window.CancelButton = close;
        window.Controls.Add(panel);
        window.ShowDialog(this);
    }

    private void AttachDocument(DrawingDocument replacement)
    {
        // The staged job and every preview are cleared, because they were built for the previous
        // document.
        stagedJob = null;
        document = replacement;
        canvas.PreviewMode = false;
        canvas.FibrePreview = null;
        showTravelMoves.Visible = false;
        pathPreview.Checked = false;
        canvas.Document = replacement;
        // The first layer is selected, so the document must have at least one layer.
        RefreshLayers(document.Layers[0].Id);
        undoHistory.Clear();
        redoHistory.Clear();
        // Undo and redo start empty, and a clone of the new document becomes the baseline
        // snapshot. The document is then marked clean.
        currentSnapshot = document.Clone();
        SyncHistoryButtons();
        UpdateCanvasStatus();
        SetDirty(false);
        if (IsMetalmaster) RefreshFibrePreview();
    }

    private void RefreshLayers(Guid selected)
    {
        // updatingLayers stays true while the list is rebuilt and is cleared before
        // SyncLayerSelection runs once at the end.
        updatingLayers = true;
        layers.Items.Clear();
        foreach (DrawingLayer layer in document.Layers)
        {
            layers.Items.Add(layer);
        }
        // The height shows between two and four rows: one layer gives 56 pixels, and six layers
        // give 112 pixels with scrolling.
        layers.Height = Math.Clamp(document.Layers.Count, 2, 4) * layers.ItemHeight;
        int index = document.Layers.FindIndex(layer => layer.Id == selected);
        // If the requested id is not found, FindIndex returns -1 and the first layer is selected
        // instead.
        layers.SelectedIndex = Math.Max(0, index);
        updatingLayers = false;
        SyncLayerSelection();
        RefreshSelectionLayerChoices();
    }
}
