/*
 * Keeps the form's controller-readiness check up to date and drives the fibre-layer sidebar and
 * fibre preview. A timer calls the readiness refresh, and device-change window messages only set a
 * pending flag that the next tick acts on. The checkingMachine flag stops a second check from
 * starting while one is awaiting. The sidebar controls write their values through EditFibre or
 * EditLayer, and SyncFibreLayerSettings copies a layer's stored values back into them. A version
 * counter lets only the most recent fibre-preview request apply its result to the canvas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BribeTor;

internal sealed partial class StudioForm : Form
{
    /// <summary>
    /// WParam event codes that WndProc accepts from the device-change message; any other code on
    /// that message is ignored.
    /// </summary>
    private const int DeviceArrival = 0x8000, DeviceRemoveComplete = 0x8004, DeviceNodesChanged = 0x0007;
    internal StudioMachine? NextMachine { get; private set; }

    /// <summary>
    /// The parameterless constructor chains to the main constructor with Rendalin as the machine.
    /// </summary>
    public StudioForm() : this(StudioMachine.Rendalin)
    {
    }

    private void InitializeControllerReadiness()
    {
        // Every tick calls the refresh, and the guards inside it turn most ticks into no-ops. The
        // timer is disposed together with the form.
        readinessTimer.Tick += async (_, _) => await RefreshControllerReadiness();
        Disposed += (_, _) => readinessTimer.Dispose();
    }
    private async Task RefreshControllerReadiness()
    {
        // Returns when the form is gone, while a job is active, or while a check is already
        // awaiting. It also returns when no device change is pending and the current machine
        // already counts as ready. For example, a Metalmaster that is ready with no pending flag
        // skips the check.
        if (IsDisposed || Disposing || jobOperation || checkingMachine || jobRunning || (!readinessRefreshPending && (IsMetalmaster ? metalmasterReady : workspaceVerified)))
            return;
        // The pending flag is cleared before the check, so a device change that arrives during the
        // await sets it again and causes another check on a later tick.
        readinessRefreshPending = false;
        // The flag is set before RefreshJobControls so that the controls are drawn in their
        // checking state.
        checkingMachine = true;
        RefreshJobControls();
        try
        {
            if (IsMetalmaster)
                await CheckMetalmasterReadiness();
            else
                await CheckRendalinReadiness();
        }
        finally
        {
            // Clearing the flag in finally keeps a failed check from blocking every later tick
            // through the guard above.
            checkingMachine = false;
            // The form can be disposed while the check is awaited, so its controls are touched
            // only if it still exists.
            if (!IsDisposed && !Disposing)
                RefreshJobControls();
        }
    }

    protected override void WndProc(ref Message message)
    {
        // Only arrival, removal and device-node changes mark a refresh. The check itself waits
        // for the next timer tick rather than running inside message handling.
        if (message.Msg == DeviceChangeMessage && message.WParam.ToInt64() is DeviceArrival or DeviceRemoveComplete or DeviceNodesChanged)
            readinessRefreshPending = true;
        base.WndProc(ref message);
    }
        /// <summary>
        /// Sets up the fibre inspector controls and wires their events. The order of the Add calls
        /// fixes their order in the flow panel, and the hatch options go in a separate panel after
        /// a header that expands and collapses it.
        /// </summary>
        private void BuildFibreLayerSettings(FlowLayoutPanel sidebar)
        {
            hatchFill.Margin = new Padding(0, 4, 0, 4);
            hatchCrosshatch.Margin = new Padding(0, 3, 0, 3);
            hatchSpacing.Increment = 0.01m; hatchSpacing.AccessibleName = "Hatch line spacing in millimetres";
            hatchAngle.Increment = 5m; hatchAngle.AccessibleName = "Hatch angle in degrees";
            hatchDirection.Items.AddRange(["One-way", "Bidirectional"]);
            hatchOutline.Items.AddRange([FibreHatchOutline.None, FibreHatchOutline.BeforeFill, FibreHatchOutline.AfterFill]);
            // Shows readable text for each outline enum value and keeps the default text for items
            // that are not that enum.
            hatchOutline.Format += (_, args) => args.Value = args.ListItem is FibreHatchOutline outline ? outline switch { FibreHatchOutline.BeforeFill => "Before fill", FibreHatchOutline.AfterFill => "After fill", _ => "None" } : args.Value;
            tooltip.SetToolTip(hatchFill, "Engrave fills artwork with hatch lines. Clear to switch the layer to Cut for outlines.");
            tooltip.SetToolTip(hatchSpacing, "Distance between adjacent hatch lines.");
            tooltip.SetToolTip(hatchAngle, "0° is horizontal. Angles increase counterclockwise.");
            tooltip.SetToolTip(hatchCrosshatch, "Adds a second set of hatch lines at 90° to the first.");
            tooltip.SetToolTip(hatchEvenSpacing, "Distributes rows evenly across each hatch pass.");
            tooltip.SetToolTip(hatchSeparateObjects, "Fills each object on this layer in turn. Overlaps can be marked twice.");
            tooltip.SetToolTip(hatchDirection, "Bidirectional alternates the direction of adjacent hatch rows.");
            tooltip.SetToolTip(hatchOutline, "Mark each filled object's outline before or after filling.");
            // Switches the layer between Engrave and Cut. Guide layers and a locked design are
            // left unchanged.
            hatchFill.CheckedChanged += (_, _) => EditLayer(layer => { if (!designLocked && layer.Mode != LayerMode.Guide) layer.Mode = hatchFill.Checked ? LayerMode.Engrave : LayerMode.Cut; });
            // Because hatchOnly is set, EditFibre ignores these edits unless the layer is Engrave.
            hatchSpacing.ValueChanged += (_, _) => EditFibre(settings => settings with { HatchSpacingMm = (double)hatchSpacing.Value }, hatchOnly: true);
            hatchAngle.ValueChanged += (_, _) => EditFibre(settings => settings with { HatchAngleDegrees = (double)hatchAngle.Value }, hatchOnly: true);
            hatchCrosshatch.CheckedChanged += (_, _) => EditFibre(settings => settings with { Crosshatch = hatchCrosshatch.Checked }, hatchOnly: true);
            hatchEvenSpacing.CheckedChanged += (_, _) => EditFibre(settings => settings with { HatchEvenSpacing = hatchEvenSpacing.Checked }, hatchOnly: true);
            hatchSeparateObjects.CheckedChanged += (_, _) => EditFibre(settings => settings with { HatchSeparateObjects = hatchSeparateObjects.Checked }, hatchOnly: true);
            // The index check skips -1, which the box reports when nothing is selected.
            hatchDirection.SelectedIndexChanged += (_, _) => { if (hatchDirection.SelectedIndex is 0 or 1) EditFibre(settings => settings with { HatchBidirectional = hatchDirection.SelectedIndex == 1 }, hatchOnly: true); };
            hatchOutline.SelectedIndexChanged += (_, _) => { if (hatchOutline.SelectedItem is FibreHatchOutline outline) EditFibre(settings => settings with { HatchOutline = outline }, hatchOnly: true); };
            fibreSpeed.Increment = 10m; fibreFrequency.Increment = 1m;
            fibreSpeed.AccessibleName = "Fibre speed in millimetres per second";
            fibrePower.AccessibleName = "Fibre power in percent";
            fibreFrequency.AccessibleName = "Fibre frequency in kilohertz";
            tooltip.SetToolTip(fibreFrequency, "MM100 marking range is 70–100 kHz.");
            fibreSpeed.ValueChanged += (_, _) => EditFibre(settings => settings with { SpeedMmPerSecond = (double)fibreSpeed.Value });
            fibrePower.ValueChanged += (_, _) => EditFibre(settings => settings with { PowerPercent = (double)fibrePower.Value });
            fibreFrequency.ValueChanged += (_, _) => EditFibre(settings => settings with { FrequencyKhz = (double)fibreFrequency.Value });
            sidebar.Controls.Add(hatchFill);
            sidebar.Controls.Add(InspectorField("Speed (mm/s)", fibreSpeed));
            sidebar.Controls.Add(InspectorField("Power (%)", fibrePower));
            sidebar.Controls.Add(BuildMaterialPresetActions());
            sidebar.Controls.Add(InspectorField("Frequency (kHz)", fibreFrequency));
            sidebar.Controls.Add(InspectorField("Passes", passes));
            hatchSettings.AccessibleName = "Hatch settings";
            hatchSettings.AutoSize = false;
            hatchSettings.Size = new Size(InspectorContentWidth, 32);
            hatchSettings.Margin = new Padding(0, 4, 0, 2);
            hatchSettings.TextAlign = ContentAlignment.MiddleLeft;
            // Toggles the expanded state, then reapplies visibility using the current fill
            // checkbox.
            hatchSettings.Click += (_, _) => { hatchSettingsExpanded = !hatchSettingsExpanded; UpdateHatchSettings(hatchFill.Checked); };
            sidebar.Controls.Add(hatchSettings);
            hatchOptions.Controls.Add(InspectorField("Line spacing (mm)", hatchSpacing));
            hatchOptions.Controls.Add(InspectorField("Angle (°)", hatchAngle));
            hatchOptions.Controls.Add(InspectorField("Direction", hatchDirection));
            hatchOptions.Controls.Add(InspectorField("Outline", hatchOutline));
            hatchOptions.Controls.Add(hatchCrosshatch);
            hatchOptions.Controls.Add(hatchEvenSpacing);
            hatchOptions.Controls.Add(hatchSeparateObjects);
            sidebar.Controls.Add(hatchOptions);
            showTravelMoves.CheckedChanged += (_, _) => { canvas.ShowFibreTravel = showTravelMoves.Checked; };
            sidebar.Controls.Add(showTravelMoves);
        }
        /// <summary>
        /// Setting Value and Checked here fires the handlers wired in BuildFibreLayerSettings. Each
        /// handler writes back the value just read, so EditFibre gets an equal record and does not
        /// assign it. If Fibre is null, the handlers compare against Default and Fibre stays null.
        /// </summary>
        private void SyncFibreLayerSettings(DrawingLayer layer)
        {
            FibreLayerSettings settings = layer.Fibre ?? FibreLayerSettings.Default;
            fibreSpeed.Value = (decimal)settings.SpeedMmPerSecond;
            fibrePower.Value = (decimal)settings.PowerPercent;
            fibreFrequency.Value = (decimal)settings.FrequencyKhz;
            fibreSpeed.Enabled = fibrePower.Enabled = fibreFrequency.Enabled = passes.Enabled = layer.Mode != LayerMode.Guide;
            bool engrave = layer.Mode == LayerMode.Engrave;
            hatchFill.Enabled = layer.Mode != LayerMode.Guide;
            hatchFill.Checked = engrave;
            // Hatch controls are usable only on Engrave layers, which matches the hatchOnly rule
            // in EditFibre.
            hatchSpacing.Enabled = hatchAngle.Enabled = hatchCrosshatch.Enabled = hatchEvenSpacing.Enabled = engrave;
            hatchDirection.Enabled = hatchOutline.Enabled = hatchSeparateObjects.Enabled = engrave;
            UpdateHatchSettings(engrave);
            hatchSpacing.Value = (decimal)settings.HatchSpacingMm;
            hatchAngle.Value = (decimal)settings.HatchAngleDegrees;
            hatchCrosshatch.Checked = settings.Crosshatch;
            hatchEvenSpacing.Checked = settings.HatchEvenSpacing;
            hatchSeparateObjects.Checked = settings.HatchSeparateObjects;
            // Only an explicit false selects One-way (index 0). Every other value selects
            // Bidirectional (index 1).
            hatchDirection.SelectedIndex = settings.HatchBidirectional != false ? 1 : 0;
            hatchOutline.SelectedItem = settings.HatchOutline;
        }
        /// <summary>
        /// The header is shown only for Engrave layers. The options panel also needs the expanded
        /// state, and the arrow glyph and accessible description follow that state.
        /// </summary>
        private void UpdateHatchSettings(bool engrave)
        {
            hatchSettings.Visible = engrave;
            hatchOptions.Visible = engrave && hatchSettingsExpanded;
            hatchSettings.Text = hatchSettingsExpanded ? "Hatch settings  ▾" : "Hatch settings  ▸";
            hatchSettings.AccessibleDescription = hatchSettingsExpanded ? "Hide hatch settings" : "Show hatch settings";
        }
        /// <summary>
        /// Runs the edit inside EditLayer. A layer with no Fibre settings starts from Default, and
        /// the result is stored only when it differs from the current settings.
        /// </summary>
        private void EditFibre(Func<FibreLayerSettings, FibreLayerSettings> edit, bool hatchOnly = false) => EditLayer(layer =>
        {
            if (designLocked || hatchOnly && layer.Mode != LayerMode.Engrave) return;
            FibreLayerSettings current = layer.Fibre ?? FibreLayerSettings.Default;
            FibreLayerSettings updated = edit(current);
            if (updated != current) layer.Fibre = updated;
        });
        /// <summary>
        /// Each call increments the version, and after every await an older call sees the mismatch
        /// and gives up. In editor mode the 70 ms delay works as a debounce. For example, calls
        /// numbered 1, 2 and 3 made within 20 ms leave only call 3 past the delay check.
        /// </summary>
        private async void RefreshFibrePreview()
        {
            int version = ++fibrePreviewVersion;
            canvas.FibrePreview = null;
            canvas.FibreEditorHatch = null;
            fibrePreviewStatus = null;
            bool previewMode = canvas.PreviewMode;
            showTravelMoves.Visible = previewMode;
            if (!previewMode)
            {
                // When no visible Engrave layer has items there is nothing to hatch, and the
                // cleared preview stays empty.
                HashSet<Guid> filledLayers = document.Layers.Where(layer => layer.Visible && layer.Mode == LayerMode.Engrave).Select(layer => layer.Id).ToHashSet();
                if (!document.Items.Any(item => filledLayers.Contains(item.LayerId)))
                    return;
                await Task.Delay(70);
                if (IsDisposed || version != fibrePreviewVersion)
                    return;
            }
            // Planning runs on a cloned document, so edits made on the UI thread during Task.Run
            // cannot change its input.
            DrawingDocument snapshot = document.Clone();
            if (!previewMode)
            {
                // In editor mode only Engrave layers stay visible in the copy, and the real
                // document is not changed.
                foreach (DrawingLayer layer in snapshot.Layers.Where(layer => layer.Mode != LayerMode.Engrave))
                    layer.Visible = false;
            }
            // The canvas sizes are read on the UI thread before the background task starts.
            double width = canvas.WorkspaceWidthMm, height = canvas.WorkspaceHeightMm;
            // With the status and preview both cleared, this shows the muted "Preparing" text
            // until the plan finishes.
            if (previewMode)
                UpdateFibrePreviewStatus();
            LaserJobPlan? plan = null;
            string status;
            try
            {
                // Only InvalidDataException is caught, and its message becomes the status text.
                plan = await Task.Run(() => LaserJobPlan.CreateMetalmaster(snapshot, width, height));
                int paths = plan.Layers.Sum(layer => layer.Strokes.Count);
                // For example, 2 layers with 1234 strokes in total give "2 layer(s), 1,234 paths
                // in on-screen preview". The n0 format uses the current culture's thousands
                // separator.
                status = $"{plan.Layers.Count} layer(s), {paths:n0} paths in on-screen preview";
            }
            catch (InvalidDataException error)
            {
                status = error.Message;
            }
            // A newer request or disposal during planning discards this result.
            if (IsDisposed || version != fibrePreviewVersion)
                return;
            if (previewMode)
            {
                canvas.FibrePreview = plan;
                fibrePreviewStatus = status;
                UpdateFibrePreviewStatus();
            }
            else canvas.FibreEditorHatch = plan?.Layers.Any(layer => layer.Strokes.Any(stroke => stroke.IsHatch)) == true ? plan : null;
        }
        private void UpdateFibrePreviewStatus()
        {
            // Amber marks a status that has no plan behind it, which happens only when planning
            // threw InvalidDataException in preview mode. A successful plan or a pending one shows
            // muted text.
            selectionInfo.ForeColor = fibrePreviewStatus != null && canvas.FibrePreview == null ? Amber : Muted;
            selectionInfo.Text = fibrePreviewStatus ?? "Preparing on-screen preview…";
        }
        private bool IsMetalmaster => machine == StudioMachine.Metalmaster;
}
