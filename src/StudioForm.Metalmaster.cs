/*
 * Runs the MM100 side of the studio form: it manages material presets, prompts for preset names,
 * wires the sidebar buttons, reads controller readiness, runs mark, red-light and dry-run jobs
 * over USB, and exports DXF geometry. All of these share the fields jobOperation, checkingMachine,
 * metalmasterReady, metalmasterNeedsReview and metalmasterRunCancellation, and
 * RefreshMetalmasterControls works out every button's enabled state from them. A job run clones
 * the document and locks the design. It then builds the plan and program off the UI thread, reads
 * the controller again, asks the user to confirm and runs. An interrupted run sets the review
 * flag, and that flag blocks further runs until ReviewInterruptedMetalmasterJob finds the
 * controller available again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QRCoder;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace BribeTor;

internal sealed partial class StudioForm : Form
{
    /// <summary>
    /// Opens a modal preset manager for the selected layer, and does nothing while the design is
    /// locked or the selection is not a DrawingLayer. Catalog loads, saves and removals go through
    /// RunPresetAction, and each step continues only when that call returns true.
    /// </summary>
    private void ShowMaterialPresets()
    {
        if (designLocked ||
            layers.SelectedItem is not DrawingLayer selected)
            return;

        // The catalog is chosen per user and by whether the form drives an MM100, so the two modes
        // can keep different preset stores.
        var catalog = MaterialPresetCatalog.ForCurrentUser(IsMetalmaster);
        var presets = new List<MaterialPreset>();
        // If the first load fails, the method returns before any dialog is built.
        if (!RunPresetAction(this, () => presets.AddRange(
                catalog.Load())))
            return;
        using var dialog = new Form
        {
            Text = "Manage presets", ClientSize = new(485, 345),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = Drawing.Color.White, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false
        };
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, RowCount = 4, Padding = new(14),
            ColumnCount = 1
        };
        // Rows: the header sizes to fit, the list takes all remaining height, the detail text gets
        // a fixed 56 px, and the button row sizes to fit.
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 56));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(Section($"Presets for {selected.Name}"), 0, 0);
        var entries = new ListBox
        {
            Dock = DockStyle.Fill, DisplayMember = nameof(MaterialPreset.Name),
            AccessibleName = "Saved material presets", IntegralHeight = false
        };
        root.Controls.Add(entries, 0, 1);
        var details = TextLabel("", 9F, Muted);
        details.MaximumSize = new(440, 0);
        details.Margin = new(3, 6, 3, 0);
        root.Controls.Add(details, 0, 2);
        var buttons = Row();
        var save = ButtonFor("Save full layer…");
        var remove = ButtonFor("Delete");
        var close = ButtonFor("Close");
        // With CancelButton set to this button, Escape and Close both end the dialog with Cancel,
        // so no preset is applied.
        close.DialogResult = DialogResult.Cancel;
        var apply = ButtonFor("Apply preset", true);
        buttons.Controls.AddRange([save, remove, close, apply]);
        root.Controls.Add(buttons, 0, 3);
        dialog.Controls.Add(root);
        dialog.CancelButton = close;
        // Only the Apply handler sets this value, and it is read after ShowDialog returns.
        MaterialPreset? chosen = null;
        void RefreshDetail()
        {
            var item = entries.SelectedItem as MaterialPreset;
            remove.Enabled = item is not null;
            // Trace: with no selection, item?.SpeedPowerOnly is null, so the comparison with true
            // is false. A full-layer preset on the MM100 gives !false, which is true, so readOnly
            // is true.
            var readOnly = IsMetalmaster && !item?.SpeedPowerOnly == true;
            details.Visible = readOnly;
            if (readOnly) details.Text =
                $"A QRF preset works only on a QRF. A C20 preset works only on a C20. Only speed and power come from these presets on the MM100."
                + (item is null ? "" : $" Updated {item.UpdatedAt:g}.");
            else if (item is not null)
                details.Text = $"Updated {item.UpdatedAt:g}";
            apply.Enabled = item is not null;
        }
        entries.SelectedIndexChanged += (_, _) => RefreshDetail();
        // Apply records the selected preset and closes the dialog with OK; the preset is applied
        // only after the dialog has closed.
        apply.Click += (_, _) =>
        {
            if (entries.SelectedItem is not MaterialPreset item) return;
            chosen = item;
            dialog.DialogResult = DialogResult.OK;
        };
        // Empties the shared presets list and reloads it from the catalog. If the load fails, the
        // list box keeps showing the copy it was bound to last.
        void Reload()
        {
            presets.Clear();
            if (!RunPresetAction(dialog, () => presets.AddRange(
                    catalog.Load())))
                return;
            // Clearing the data source first makes the list rebind; a fresh list is bound each
            // time, because the old binding would keep its position in the list it held.
            entries.DataSource = null;
            // Clearing the data source also clears DisplayMember, so it is set again.
            entries.DisplayMember = nameof(MaterialPreset.Name);
            // On the MM100 only speed-and-power presets are listed. ToList binds a separate copy,
            // not the presets list itself.
            entries.DataSource = (IsMetalmaster ?
                presets.Where(preset => preset.SpeedPowerOnly) : presets).ToList();
            // Rebinding changes the selection, so the detail text and the button states are worked
            // out again.
            RefreshDetail();
        }
        save.Click += (_, _) =>
        {
            // On the MM100 the name prompt also shows the layer's current speed and power.
            // Cancelling that prompt ends the save, so the plain prompt on the next line is used
            // only on other machines.
            var name = IsMetalmaster
                ? AskForPresetName(dialog, SpeedPowerSummary(selected)) : null;
            if (IsMetalmaster && name is null) return;
            name ??= AskForPresetName(dialog);
            if (name is null) return;
            // The name is checked against every loaded preset, ignoring case, so "Steel" and
            // "steel" count as the same preset. The result is also passed to Save.
            var overwriting = presets.Any(item =>
                item.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
            // Replacing needs an explicit OK; the default button is Cancel.
            if (overwriting && MessageBox.Show(
                    dialog, $"Replace the saved preset “{name}”?", "Material presets",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            // The MM100 list shows only speed-and-power presets, so that is what it saves.
            if (RunPresetAction(dialog, () => catalog.Save(MaterialPreset.FromLayer(name, selected, IsMetalmaster, IsMetalmaster), overwriting)))
                Reload();
        };
        remove.Click += (_, _) =>
        {
            // Deleting needs a selected preset and a confirmation whose default is Cancel; the
            // list reloads only after the removal succeeds.
            if (entries.SelectedItem is not MaterialPreset item ||
                MessageBox.Show(dialog, $"Delete the preset “{item.Name}”?",
                    "Material presets", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            if (RunPresetAction(dialog, () => catalog.Remove(item.Name)))
                Reload();
        };
        // The list is bound before the dialog is shown, so the first preset can be selected as it
        // opens.
        Reload();
        if (dialog.ShowDialog(this) != DialogResult.OK || chosen is null) return;
        // Speed-and-power presets go through the quick-apply path; a full preset's ApplyTo is
        // passed to EditLayer as the edit to perform.
        if (chosen.SpeedPowerOnly) ApplyQuickPreset(chosen);
        else EditLayer(chosen.ApplyTo);
    }

    /// <summary>
    /// Shows a name prompt and returns the trimmed name, or null on cancel. When currentSettings is
    /// given, a summary line sits above the field and every control moves down 26 px, which is why
    /// the dialog grows from 117 to 143.
    /// </summary>
    private static string? AskForPresetName(IWin32Window owner,
        string? currentSettings = null)
    {
        using var dialog = new Form
        {
            Text = currentSettings is null ? "Save material preset"
                : "Save speed and power",
            ClientSize = new(348, currentSettings is null ? 117 : 143),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = false, MaximizeBox = false, MinimizeBox = false
        };
        var offset = currentSettings is null ? 0 : 26;
        if (currentSettings is not null)
            dialog.Controls.Add(TextLabel(currentSettings, 10F, Ink, true)
                .At(14, 11));
        var title = TextLabel("Preset name", 9F, Ink).At(14, 11 + offset);
        var name = new TextBox { MaxLength = 80, AccessibleName =
            "Preset name", Location = new(14, 32 + offset), Width = 320 };
        var save = ButtonFor("Save", true);
        save.Location = new(269, 69 + offset);
        save.DialogResult = DialogResult.OK;
        // Save stays disabled until the text has a non-whitespace character, so an OK result
        // always returns a non-empty name after trimming.
        save.Enabled = false;
        name.TextChanged += (_, _) =>
            save.Enabled = !string.IsNullOrWhiteSpace(name.Text);
        var cancel = ButtonFor("Cancel");
        cancel.Location = new(194, 69 + offset);
        cancel.DialogResult = DialogResult.Cancel;
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.Controls.AddRange([title, name, save, cancel]);
        // Focus starts in the name box, so the user can type at once.
        dialog.ActiveControl = name;
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? name.Text.Trim() : null;
    }

    private void BuildMetalmasterSidebar(FlowLayoutPanel sidebar)
    {
        // The field size shown here is fixed text and is not read from MetalmasterFieldMm.
        machineInfo.Text = "MM100 · 110 × 110 mm field";
        machineInfo.MaximumSize = new(InspectorContentWidth, 0);
        machineInfo.Margin = new(0, 0, 0, 4);
        sidebar.Controls.Add(machineInfo);
        metalmasterFirmware!.MaximumSize = new(InspectorContentWidth, 0);
        metalmasterFirmware.Margin = new(0, 0, 0, 4);
        // The firmware label stays hidden until ShowMetalmasterState first writes a controller
        // message.
        metalmasterFirmware.Visible = false;
        sidebar.Controls.Add(metalmasterFirmware);

        // The three run buttons share one handler and differ only in the run kind, so every guard
        // in RunMetalmasterJob applies to each of them.
        start.Click += async (_, _) =>
            await RunMetalmasterJob(MetalmasterRunKind.Mark);
        redLightPreview!.Click += async (_, _) =>
            await RunMetalmasterJob(MetalmasterRunKind.RedLight);
        dryRunMetalmaster!.Click += async (_, _) =>
            await RunMetalmasterJob(MetalmasterRunKind.DryRun);
        // Stop only cancels the token held by a running job. It disables itself so repeated clicks
        // do nothing, and it does not halt the hardware beyond what the USB run honours.
        stop.Click += (_, _) =>
        {
            if (metalmasterRunCancellation is null) return;
            metalmasterRunCancellation.Cancel();
            stop.Enabled = false;
            jobStatus.Text = "USB stop requested. Use the physical stop for an emergency.";
        };
        exportMetalmasterDxf.Click += async (_, _) => await SaveMetalmasterDxf();
        sidebar.Controls.Add(exportMetalmasterDxf);
        // The recovery button is hidden until RequireMetalmasterReview shows it after an
        // interrupted run.
        metalmasterRecovery!.Visible = false;
        metalmasterRecovery.Click += async (_, _) => await ReviewInterruptedMetalmasterJob();
        sidebar.Controls.Add(metalmasterRecovery);
    }

    private void RefreshMetalmasterControls()
    {
        // The form is idle only when no job or controller check is in progress.
        var idle = !jobOperation && !checkingMachine;
        // The three run buttons need an idle form, a ready controller, no pending review and at
        // least one document item.
        start.Enabled = redLightPreview!.Enabled = dryRunMetalmaster!.Enabled =
            idle && metalmasterReady && !metalmasterNeedsReview && document.Items.Count > 0;
        // Stop is enabled only while a run's token exists and has not been cancelled yet.
        stop.Enabled = metalmasterRunCancellation is not null &&
            !metalmasterRunCancellation.IsCancellationRequested;
        metalmasterRecovery!.Enabled = idle && metalmasterNeedsReview;
        // Export ignores controller state and needs only a free job slot and a non-empty document.
        exportMetalmasterDxf.Enabled = !jobOperation && document.Items.Count > 0;
    }

    /// <summary>
    /// Reads the controller and shows any controller error in the UI. Exceptions that
    /// IsControllerError rejects still reach the caller.
    /// </summary>
    private async Task CheckMetalmasterReadiness()
    {
        try { await ReadMetalmasterState(); }
        catch (Exception error) when (MetalmasterBenchRun.IsControllerError(error))
        {
            // The read finishes asynchronously and the form may have closed meanwhile, so the UI
            // is updated only while it still exists.
            if (!IsDisposed && !Disposing) ApplyMetalmasterReadFailure(error);
        }
    }

    /// <summary>
    /// Clears the review flag set by an interrupted run, but only after the user confirms they have
    /// checked the machine and a new controller read shows it available. Setting checkingMachine
    /// first disables every run button during the check.
    /// </summary>
    private async Task ReviewInterruptedMetalmasterJob()
    {
        if (jobOperation || checkingMachine || !metalmasterNeedsReview) return;
        checkingMachine = true;
        RefreshMetalmasterControls();
        try
        {
            var confirmed = MessageBox.Show(this,
                "Confirm you’ve checked the machine and the interrupted job before enabling the controls again.",
                "Review interrupted job", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK;
            if (!confirmed) return;
            // The controller is read on the thread pool so the UI stays responsive; the next line
            // skips all UI work if the form has closed.
            var state = await Task.Run(MetalmasterBenchRun.ReadController);
            if (IsDisposed || Disposing) return;
            if (state.TestAvailable)
            {
                // The flag is cleared before ApplyMetalmasterState, because that method uses it to
                // choose between the Ready and Review labels.
                metalmasterNeedsReview = false;
                metalmasterRecovery!.Visible = false;
                jobStatus.Text = "Ready for USB jobs.";
            }
            ApplyMetalmasterState(state);
        }
        catch (Exception error) when (MetalmasterBenchRun.IsControllerError(error))
        {
            if (!IsDisposed && !Disposing) ApplyMetalmasterReadFailure(error);
        }
        finally
        {
            // The finally block resets checkingMachine on every path, including a declined
            // confirmation and a controller error.
            checkingMachine = false;
            if (!IsDisposed && !Disposing) RefreshMetalmasterControls();
        }
    }

    /// <summary>
    /// Reads the controller off the UI thread and applies the result if the form still exists. The
    /// state is returned either way, and read errors go to the caller.
    /// </summary>
    private async Task<MetalmasterBenchState> ReadMetalmasterState()
    {
        var state = await Task.Run(MetalmasterBenchRun.ReadController);
        if (!IsDisposed && !Disposing) ApplyMetalmasterState(state);
        return state;
    }

    private void ApplyMetalmasterState(MetalmasterBenchState state)
    {
        // The previous readiness is kept so the ready message is written only when the controller
        // turns ready, not on every read.
        var wasReady = metalmasterReady;
        metalmasterReady = state.TestAvailable;
        // A pending review keeps the label amber even when the controller itself reports it is
        // available.
        var ready = metalmasterReady && !metalmasterNeedsReview;
        deviceLabel.Text = ready ? "●   Ready over USB"
            : metalmasterNeedsReview ? "○   Review interrupted job" : "○   Controller waiting";
        deviceLabel.ForeColor = ready ? Green : Amber;
        var summary = DescribeMetalmasterState(state);
        ShowMetalmasterState($"FPGA {state.Firmware}. {summary}", ready);
        // Trace: an unavailable controller shows its reason. A change from not ready to ready with
        // no review shows the ready text. Staying ready leaves the last job message in place.
        if (!metalmasterReady) jobStatus.Text = summary;
        else if (!wasReady && !metalmasterNeedsReview) jobStatus.Text = "Ready for USB jobs.";
        RefreshMetalmasterControls();
    }

    private void ApplyMetalmasterReadFailure(Exception error)
    {
        metalmasterReady = false;
        // A pending review keeps its label when USB fails, so the need to check the machine stays
        // visible.
        deviceLabel.Text = metalmasterNeedsReview ? "○   Review interrupted job" : "○   USB unavailable";
        deviceLabel.ForeColor = Amber;
        ShowMetalmasterState(error.Message, false);
        jobStatus.Text = error.Message;
        RefreshMetalmasterControls();
    }

    private void ShowMetalmasterState(string message, bool ready)
    {
        // Makes the firmware line visible the first time any state or error message is shown.
        metalmasterFirmware!.Visible = true;
        metalmasterFirmware.ForeColor = ready ? Green : Amber;
        metalmasterFirmware.Text = message;
    }

    /// <summary>
    /// Reports the first failing condition, checked in a fixed order from authorization to the
    /// red-light output. The door and Start inputs count as active when they read low.
    /// </summary>
    private static string DescribeMetalmasterState(MetalmasterBenchState state)
    {
        if (!state.Authorized) return "Controller authorization is unavailable.";
        if (!state.Idle) return "The controller is busy or the engine is still active.";
        if (!state.Status.Input0High)
            return "The door input is active. Check the enclosure interlock.";
        if (!state.Status.Input1High)
            return "The external Start input is active. Release the pedal or Start control.";
        if (!state.Status.InputsHealthy)
            return "The controller health signal is not ready.";
        if (state.Outputs.Output0High)
            return "The controller still reports the red light on.";
        return "Controller authorized and idle.";
    }

    private async Task RunMetalmasterJob(MetalmasterRunKind kind)
    {
        // Runs are refused while another operation or check is in progress, while the controller
        // is not ready, or while a review is pending.
        if (jobOperation || checkingMachine || !metalmasterReady || metalmasterNeedsReview) return;
        // The user picks the lens calibration file for every run; cancelling the picker ends the
        // method before anything is locked.
        using var picker = new OpenFileDialog
        {
            Title = "Choose the MM100 calibration",
            Filter = "MM100 calibration (LmcPar.cfg)|LmcPar.cfg"
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        var configPath = picker.FileName;
        // The document is cloned before the design is locked, so the background plan works from a
        // fixed copy.
        var snapshot = document.Clone();
        // This marks the point after which the machine may have moved; from then on, any failure
        // or stop requires a review.
        var runRequested = false;
        SetJobOperation(true);
        LockDesign(true);
        try
        {
            // The plan, calibration and program are built on the thread pool. A failure here
            // reaches the controller-error handler below only if IsControllerError accepts it.
            var (plan, program) = await Task.Run(() =>
            {
                var targetPlan = LaserJobPlan.CreateMetalmaster(
                    snapshot, MetalmasterFieldMm, MetalmasterFieldMm);
                var calibration = MetalmasterLensCalibration.Load(configPath);
                // Mark builds a live program and RedLight calls Create with true. Every other
                // kind, which here means DryRun, builds the dry-run program.
                var targetProgram = kind switch
                {
                    MetalmasterRunKind.Mark =>
                        MetalmasterJobProgram.CreateLiveMark(targetPlan, calibration),
                    MetalmasterRunKind.RedLight =>
                        MetalmasterJobProgram.Create(targetPlan, calibration, true),
                    _ => MetalmasterJobProgram.CreateDryRun(targetPlan, calibration)
                };
                return (targetPlan, targetProgram);
            });
            MetalmasterBenchState state;
            // The controller is read again after the slow build. A read failure is shown and then
            // rethrown, so the outer handler also shows a message box; runRequested is still
            // false, so no review is required.
            try { state = await ReadMetalmasterState(); }
            catch (Exception error) when (MetalmasterBenchRun.IsControllerError(error))
            {
                ApplyMetalmasterReadFailure(error);
                throw;
            }
            // An unavailable controller stops the run with the same reason shown in the status
            // text.
            if (!state.TestAvailable) throw new InvalidOperationException(DescribeMetalmasterState(state));
            // A mark needs the review dialog, and a dry run needs a Yes that defaults to No; a
            // red-light preview runs without confirmation. Returning here still runs the finally
            // block, which unlocks the design.
            if (kind == MetalmasterRunKind.Mark)
            {
                using var review = BuildMetalmasterMarkReview(plan, program.ExpectedDuration);
                if (review.ShowDialog(this) != DialogResult.OK) return;
            }
            else if (kind == MetalmasterRunKind.DryRun && MessageBox.Show(
                    this,
                    "Run the toolpath at zero power.\n\nConfirm the processing laser is physically inhibited and the controller remains powered.",
                    "MM100 dry run", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // The token is stored in the field so the Stop button can cancel it, and runRequested
            // is set before the run starts.
            using var cancellation = new CancellationTokenSource();
            metalmasterRunCancellation = cancellation;
            runRequested = true;
            RefreshMetalmasterControls();
            jobStatus.Text = kind switch
            {
                MetalmasterRunKind.Mark => "Marking over USB…",
                MetalmasterRunKind.RedLight => "Running red-light preview…",
                _ => "Running MM100 dry run…"
            };
            // The run itself blocks on the thread pool. A false result means it ended after a stop
            // rather than completing.
            var completed = await Task.Run(() => MetalmasterBenchRun.Run(
                program, cancellation.Token));
            jobStatus.Text = completed
                ? kind == MetalmasterRunKind.Mark
                    ? "Mark complete. The controller reports gate off and idle."
                    : "Test completed. The controller reports idle and the red output low."
                : "USB stop confirmed. Physically inhibit the source and check the controller before another run.";
            // A stopped run leaves the machine in an unknown state, so a review is required before
            // the next run.
            if (!completed) RequireMetalmasterReview();
        }
        catch (OperationCanceledException)
        {
            // This branch runs when cancellation surfaces as OperationCanceledException; its
            // message says the job was cancelled before starting.
            jobStatus.Text = "The job was cancelled before starting.";
        }
        catch (Exception error) when (MetalmasterBenchRun.IsControllerError(error))
        {
            // A failure after the run request requires a review. A data error before a mark opens
            // the layer settings so the invalid values can be corrected.
            if (runRequested) RequireMetalmasterReview();
            else if (kind == MetalmasterRunKind.Mark && error is InvalidDataException)
                ShowLayerSettings();
            jobStatus.Text = runRequested
                ? error.Message + " Physically inhibit the source and check the controller before another run."
                : error.Message;
            MessageBox.Show(this, jobStatus.Text, "MarkStudio by Example Works", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally { metalmasterRunCancellation = null; LockDesign(false); SetJobOperation(false); }
    }

    /// <summary>
    /// Builds, but does not show, the confirmation dialog for a live mark; the caller shows it and
    /// disposes of it.
    /// </summary>
    private static Form BuildMetalmasterMarkReview(LaserJobPlan plan,
        TimeSpan duration)
    {
        var dialog = new Form
        {
            Text = "Start MM100 mark", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(730, 365), FormBorderStyle = FormBorderStyle.FixedDialog,
            AutoScaleMode = AutoScaleMode.Dpi, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, BackColor = Drawing.Color.White
        };
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
            Padding = new(16, 13, 16, 12)
        };
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));

        // Layers without strokes are left out of the count and the table.
        var layers = plan.Layers.Where(layer => layer.Strokes.Count > 0).ToArray();
        // The count is strokes times passes for each layer, summed as long. Example: 12 strokes ×
        // 3 passes plus 5 strokes × 1 pass gives 41 paths, and the text adds "including repeated
        // passes".
        var paths = layers.Sum(layer => (long)layer.Strokes.Count * layer.Passes);
        // One layer is written in the singular; any other count uses the plural with digit
        // grouping.
        var layerCount = layers.Length == 1 ? "1 layer" : $"{layers.Length:n0} layers";
        var repeatedPasses = layers.Any(layer => layer.Passes > 1);
        var pathDescription = repeatedPasses
            ? $"{paths:n0} paths including repeated passes"
            : $"{paths:n0} planned paths";
        root.Controls.Add(Section("Mark " + layerCount + " over USB"), 0, 0);
        root.Controls.Add(TextLabel($"{plan.Bounds.Width:0.##} × {plan.Bounds.Height:0.##} mm · {
            pathDescription} · about {duration.TotalSeconds:0.##} seconds of motion.", 10F, Ink)
            .With(label => label.Margin = new(0, 0, 0, 9)), 0, 1);
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, ShowItemToolTips = true,
            Dock = DockStyle.Fill, Margin = Padding.Empty,
            AccessibleName = "Layers in marking order"
        };
        list.Columns.Add("Layer", 154);
        list.Columns.Add("Mode", 76);
        list.Columns.Add("Paths", 58);
        list.Columns.Add("Passes", 61);
        list.Columns.Add("Speed (mm/s)", 101);
        list.Columns.Add("Power (%)", 88);
        list.Columns.Add("Frequency (kHz)", 126);
        foreach (var layer in layers)
        {
            // Line breaks in a name become spaces so each layer fits one row; the tooltip shows
            // the same text.
            var name = layer.Name.ReplaceLineEndings(" ");
            list.Items.Add(new ListViewItem([
                    name, layer.Mode.ToString(), $"{layer.Strokes.Count:n0}", $"{layer.Passes:n0}",
                    $"{layer.SpeedMmPerSecond:g}", $"{layer.PowerPercent:g}",
                    layer.Fibre is { } fibreSettings ? $"{fibreSettings.FrequencyKhz:g}" : "—"
                ]) { ToolTipText = name });
        }
        root.Controls.Add(list, 0, 2);
        var safety = TextLabel(
            "Confirm the focused part is secured, the interlocked enclosure is closed, extraction is running, and the physical emergency stop is within reach.",
            10F, Ink).With(label =>
        {
            label.MaximumSize = new(692, 0);
            label.Margin = new(0, 10, 0, 8);
        });
        root.Controls.Add(safety, 0, 3);
        var buttons = Row();
        buttons.Anchor = AnchorStyles.Right;
        var cancel = ButtonFor("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        var start = ButtonFor("Start marking", true);
        start.DialogResult = DialogResult.OK;
        buttons.Controls.AddRange([cancel, start]);
        root.Controls.Add(buttons, 0, 4);
        dialog.Controls.Add(root);
        // Cancel has the focus and serves as both the accept and the cancel button, so Enter and
        // Escape both cancel; only clicking Start marking returns OK.
        dialog.ActiveControl = cancel;
        dialog.AcceptButton = cancel;
        dialog.CancelButton = cancel;
        return dialog;
    }

    /// <summary>
    /// Sets the flag that blocks every run until ReviewInterruptedMetalmasterJob clears it, shows
    /// the recovery button and switches the labels to the review message.
    /// </summary>
    private void RequireMetalmasterReview()
    {
        metalmasterNeedsReview = true;
        metalmasterRecovery!.Visible = true;
        deviceLabel.Text = "○   Review interrupted job";
        deviceLabel.ForeColor = Amber;
        ShowMetalmasterState(
            "The job was interrupted. Check the machine before enabling the controls again.",
            false);
        ShowMachineControls();
    }

    /// <summary>
    /// Writes the document's planned MM100 geometry to a DXF file, building the plan on the thread
    /// pool from a cloned document with the same field size the jobs use.
    /// </summary>
    private async Task SaveMetalmasterDxf()
    {
        if (jobOperation) return;
        using var picker = new SaveFileDialog
        {
            Title = "Export Metalmaster geometry",
            Filter = "DXF vector drawing (*.dxf)|*.dxf",
            DefaultExt = "dxf", AddExtension = true, OverwritePrompt = true
        };
        // Cancelling the save dialog returns before the design is locked.
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        var destination = picker.FileName;
        var snapshot = document.Clone();
        SetJobOperation(true);
        LockDesign(true);
        try
        {
            await Task.Run(() => MetalmasterDxfExport.Write(
                destination,
                LaserJobPlan.CreateMetalmaster(snapshot, MetalmasterFieldMm, MetalmasterFieldMm)));
            // The status text changes only after the write succeeds.
            fileInfo.Text = "Metalmaster DXF saved";
        }
        catch (Exception error) when (error is IOException or
            UnauthorizedAccessException or InvalidDataException or
            ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, error.Message, "MarkStudio by Example Works",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { LockDesign(false); SetJobOperation(false); }
    }
}
