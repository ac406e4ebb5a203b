/*
 * Runs the studio form's USB job workflow for the controller. It checks that exactly one ready
 * controller is attached, builds a job from the design and asks the user to confirm it, then
 * uploads the job and can start it. It then polls the run state and can send a stop. State is
 * shared through the fields jobOperation, checkingMachine, jobRunning, workspaceVerified,
 * activeUsbInstance, runningUsbInstance and stagedJob. The start, poll and stop paths wrap their
 * work in SetJobOperation, so RefreshJobControls re-evaluates the buttons whenever one begins or
 * ends. Blocking USB calls run on a worker thread inside WinUsbProbe.WithJobLink, and the UI
 * fields are updated after the await. StartOrUploadJob hands off to TrackJob, which starts the
 * timer whose ticks call RefreshRunStatus until an idle state is read.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BribeTor;

sealed partial class StudioForm : Form {
    /// <summary>
    /// A primary button is filled with the accent colour and has no visual-style background. Its
    /// EnabledChanged handler swaps to pale and muted colours so the disabled state stays visible.
    /// </summary>
    static Button ButtonFor(string title, bool primary = false) {
        // MinimumSize keeps short captions at least 61×32 while AutoSize still widens longer ones.
        var b = new Button { Text = title, AutoSize = true, MinimumSize = new(61, 32), Padding = new(4, 0, 4, 0), Margin = new(0, 2, 6, 2), BackColor = primary ? Teal : Color.White, ForeColor = primary ? Color.White : Ink, UseVisualStyleBackColor = false, FlatStyle = FlatStyle.Flat };
        b.FlatAppearance.BorderColor = primary ? Teal : Border;
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(7, 99, 84) : Pale;
        if (primary) b.EnabledChanged += (_, _) => { b.BackColor = b.Enabled ? Teal : Pale; b.ForeColor = b.Enabled ? Color.White : Muted; b.FlatAppearance.BorderColor = b.Enabled ? Teal : Border; };
        return b;
    }

    /// <summary>
    /// Handlers are wired only outside IsMetalmaster mode, which refreshes its own controls. Call
    /// this once: a second call would subscribe every action twice.
    /// </summary>
    void InitializeJobControls() {
        if (!IsMetalmaster) {
            start.Click += async (_, _) => await StartOrUploadJob();
            stop.Click += async (_, _) => await StopCurrentJob();
            jobStateTimer.Tick += async (_, _) => await RefreshRunStatus();
        }
        // Ties the timer's lifetime to the form so polling cannot outlive it.
        Disposed += (_, _) => jobStateTimer.Dispose();
        RefreshJobControls();
    }

    void RefreshJobControls() {
        if (IsMetalmaster) { RefreshMetalmasterControls(); return; }
        // Idle means no job operation and no machine check is in flight, and every enabled flag
        // below depends on it.
        bool idle = !jobOperation && !checkingMachine;
        start.Text = stagedJob is null ? "Start" : "Run uploaded";
        // Start needs a verified workspace, a device, no running job and something to send. That
        // is either a staged upload or at least one design item, so with an empty document and a
        // staged job the button still reads "Run uploaded" and is enabled.
        start.Enabled = idle && workspaceVerified && activeUsbInstance is not null && !jobRunning && (stagedJob is not null || document.Items.Count > 0);
        stop.Enabled = idle && jobRunning;
        // The read buttons use the same USB link, so they stay off while a job runs or any
        // operation is busy.
        readInfo.Enabled = readJobs.Enabled = readPosition.Enabled = idle && activeUsbInstance is not null && !jobRunning;
        RefreshMachineFeatures();
    }

    /// <summary>
    /// The scan runs off the UI thread. The listed exceptions become a not-connected status, so the
    /// labels below are still updated.
    /// </summary>
    async Task CheckRendalinReadiness() {
        RendalinReadiness status;
        try { status = await Task.Run(ReadRendalinReadiness); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception) { status = new(null, false, "TL-A1 · USB", ex.Message, null, false); }
        // After the await the form may already be closing, and touching its controls then would
        // fail.
        if (IsDisposed || Disposing) return;
        // changed is computed before the fields are overwritten. It keeps a steady ready state
        // from replacing job progress text on repeat checks.
        bool changed = workspaceVerified != status.Ready || !string.Equals(activeUsbInstance, status.InstanceId, StringComparison.OrdinalIgnoreCase);
        // A staged upload belongs to the device instance it was sent to. If the scan finds no
        // single usable connection, InstanceId is null and the staged job is dropped. A found but
        // busy controller keeps it.
        if (stagedJob is { } staged && !string.Equals(staged.DeviceInstanceId, status.InstanceId, StringComparison.OrdinalIgnoreCase)) stagedJob = null;
        workspaceVerified = status.Ready;
        // activeUsbInstance is set only when ready, and the Start and read buttons rely on that.
        activeUsbInstance = status.Ready ? status.InstanceId : null;
        deviceLabel.Text = status.Ready ? "●   Ready over USB" : status.Connected ? "○   Controller waiting" : "○   USB unavailable";
        deviceLabel.ForeColor = status.Ready ? Green : Amber;
        machineInfo.Text = status.MachineSummary;
        firmwareLabel.Text = status.Firmware is null ? "Firmware —" : "Firmware " + status.Firmware;
        // The work area can be fixed here because ReadRendalinReadiness reports ready only for a
        // 500 × 300 mm controller.
        if (status.Ready) canvas.SetWorkspace(500, 300);
        else headPosition.Text = "";
        // When ready with a staged upload still on the controller, the user is prompted to run it.
        // Otherwise the readiness message is shown.
        if (changed || !status.Ready) jobStatus.Text = status.Ready ? stagedJob is { } upload ? upload.Job.Name + ".OUT is on the controller. Choose Run uploaded to start." : status.Message : status.Message;
    }

    /// <summary>
    /// Checks run as a chain: scan with travel limits, exactly one ready connection, work area,
    /// firmware, then run state. Each failed step returns the status with Ready false and its own
    /// message, and only an idle controller sets Ready true.
    /// </summary>
    static RendalinReadiness ReadRendalinReadiness() {
        var scan = DeviceScan.Read(ControllerQuery.TravelLimits);
        var usb = scan.Connections.Where(connection => connection.Ready && connection.TravelLimits is not null).ToArray();
        // This branch covers zero usable connections as well as several. Example: two Windows
        // devices give "Connect one", while one device that answered without travel limits gives
        // the wrong-interface message.
        if (usb.Length != 1) {
            bool interfaceReady = scan.Connections.Any(connection => connection.Ready);
            // Takes the first device reporting a nonzero problem code. Devices without a code, or
            // with zero, are skipped.
            uint? problem = scan.WindowsDevices.FirstOrDefault(device => device.ProblemCode is { } code && code != 0)?.ProblemCode;
            string message = scan.WindowsDevices.Length <= 1 && usb.Length <= 1 ? interfaceReady ? "The USB device did not expose the expected TL-A1 interface." : problem is > 0 and var code ? $"Windows reports USB device code {code}." : scan.WindowsError ?? scan.Connections.FirstOrDefault()?.Message ?? "Connect the TL-A1 over USB." : "Connect one TL-A1 over USB.";
            return new(null, interfaceReady, "TL-A1 · USB", message, null, false);
        }
        var result = usb[0];
        var limits = result.TravelLimits!;
        // From here Connected is true because a connection answered. The default message covers
        // travel limits that did not report success or sizes.
        var status = new RendalinReadiness(result.InstanceId, true, "TL-A1 · USB", limits.Message ?? "Could not verify the controller work area.", null, false);
        if (!limits.Success || limits.XMillimeters is not { } x || limits.YMillimeters is not { } y) return status;
        // The summary records the reported size even when it is wrong, so the user sees what the
        // controller actually has.
        status = status with { MachineSummary = $"TL-A1 · {x:g} × {y:g} mm" };
        // Exact equality is required: a 500.5 mm axis fails just like a 400 mm one.
        if (x != 500 || y != 300) return status with { Message = $"This profile requires a {500d:g} × {300d:g} mm work area." };
        try {
            // One job link serves both the firmware read and the run-state read. An IOException
            // from it becomes the message, and Ready stays false.
            return WinUsbProbe.WithJobLink(result.InstanceId, link => {
                var info = link.ReadMachineInfo();
                if (!info.Success) return status with { Message = info.Message ?? "Could not read the controller firmware." };
                status = status with { Firmware = info.Firmware };
                // The firmware string must match exactly and case-sensitively.
                if (!string.Equals(info.Firmware, "V.L020.037", StringComparison.Ordinal)) return status with { Message = "This profile requires TL-A1 firmware V.L020.037." };
                var run = link.ReadRunState();
                if (!run.Success) return status with { Message = run.Message ?? "Could not verify that the TL-A1 is idle." };
                // Working, Paused and any other state keep Ready false, each with its own message.
                return run.State switch {
                    TopWisdomRunState.Idle => status with { Ready = true, Message = "Ready for USB jobs." },
                    TopWisdomRunState.Working => status with { Message = "The TL-A1 is working." },
                    TopWisdomRunState.Paused => status with { Message = "The TL-A1 is paused." },
                    _ => status with { Message = "Could not verify that the TL-A1 is idle." }
                };
            });
        } catch (IOException e) { return status with { Message = e.Message }; }
    }

    /// <summary>
    /// A staged job is confirmed and started. Otherwise a plan is built from the document,
    /// confirmed, uploaded, and started only if the user ticked the start-after-upload box. The
    /// guard repeats the Start button's rule, so re-entrant clicks are ignored.
    /// </summary>
    async Task StartOrUploadJob() {
        if (jobOperation || checkingMachine || jobRunning || !workspaceVerified || activeUsbInstance is not { } instanceId) return;
        var queued = stagedJob;
        bool startAfterUpload = false, sending = false;
        // Both locks are taken before any await. The finally releases them on every exit,
        // including a cancelled confirmation.
        SetJobOperation(true);
        LockDesign(true);
        LaserJobPlan? output = null;
        try {
            if (queued is { }) {
                if (!string.Equals(queued.Value.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The stored job belongs to a different controller.");
                if (MessageBox.Show(this, $"Run {queued.Value.Job.Name}.OUT now? Confirm you’re at the laser and the job has not already run.", "MarkStudio by Northfield Tools", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            } else {
                // Planning runs on a worker thread against a copy, not the live document.
                var design = document.Clone();
                double width = canvas.WorkspaceWidthMm, height = canvas.WorkspaceHeightMm;
                var editorPlan = await Task.Run(() => LaserJobPlan.Create(design, width, height));
                var converted = editorPlan.ToControllerCoordinates();
                // null means the dialog was cancelled. true or false says whether to start after
                // the upload.
                bool? confirmation = ConfirmJob(editorPlan, converted.Bounds);
                if (confirmation is null) return;
                startAfterUpload = confirmation.Value;
                output = converted;
            }
            jobStatus.Text = queued is null ? "Checking the controller" : "Checking the uploaded job";
            var progress = new Progress<string>(text => jobStatus.Text = text);
            // From this point a failure may have left data on the controller, so the catch handles
            // it differently.
            sending = true;
            var result = await Task.Run(() => WinUsbProbe.WithJobLink(instanceId, link => {
                // A staged job is reused as is. Otherwise the plan is uploaded, and progress text
                // reaches the UI through the Progress created on the UI thread.
                var staged = queued?.Job ?? TopWisdomJobRunner.Stage(link, output!, ((IProgress<string>)progress).Report);
                var run = link.ReadRunState();
                // A controller already working or paused after the upload is treated as started,
                // and no Start is sent.
                if (run.Success && run.State is TopWisdomRunState.Working or TopWisdomRunState.Paused)
                    return (Staged: staged, Ready: true, Started: false);
                // Start is sent for a confirmed staged run or when the user chose
                // start-after-upload.
                if (queued is not null || startAfterUpload) {
                    TopWisdomJobRunner.Start(link, staged);
                    return (Staged: staged, Ready: true, Started: true);
                }
                // Otherwise the upload is left on the controller and becomes stagedJob below.
                return (Staged: staged, Ready: false, Started: false);
            }));
            if (result.Ready) {
                stagedJob = null;
                TrackJob(instanceId, result.Started ? "Start sent for " + result.Staged.Name + ".OUT." : "The controller has started processing.");
            } else {
                // The instance is stored with the job so a later run can refuse a different
                // controller.
                stagedJob = (instanceId, result.Staged);
                jobStatus.Text = result.Staged.Name + ".OUT is on the controller. Check the panel before choosing Run uploaded.";
            }
        } catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or ArgumentException) {
            // Failures before sending, such as planning errors, only show the dialog. An
            // IOException while sending starts tracking, since the job may be running anyway.
            if (sending) {
                stagedJob = null;
                readinessRefreshPending = true;
                if (ex is IOException) TrackJob(instanceId, ex.Message);
                else jobStatus.Text = ex.Message;
            }
            MessageBox.Show(this, ex.Message, "MarkStudio by Northfield Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally { LockDesign(false); SetJobOperation(false); }
    }

    /// <summary>
    /// Returns null unless the dialog ended with OK and the ready box ticked. Otherwise it returns
    /// the save box's state.
    /// </summary>
    bool? ConfirmJob(LaserJobPlan plan, LaserJobBounds absolute) {
        using var form = new Form {
            Text = "Send job to TL-A1",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(675, 410),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White
        };
        // Eight rows: three auto-sized headers, the layer list filling the remaining height, then
        // four auto rows for the checkboxes, warning and buttons.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new(16, 13, 16, 12) };
        for (int i = 0; i < 3; i++) panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        for (int i = 4; i < 8; i++) panel.RowStyles.Add(new(SizeType.AutoSize));
        string title = plan.Layers.Count == 1 ? "Send 1 layer over USB" : $"Send {plan.Layers.Count} layers as one USB job";
        panel.Controls.Add(Section(title), 0, 0);
        var bounds = TextLabel($"Canvas bounds X {plan.Bounds.Left:0.##}–{plan.Bounds.Right:0.##}, Y {plan.Bounds.Top:0.##}–{plan.Bounds.Bottom:0.##} mm.", 10, Ink);
        panel.Controls.Add(bounds, 0, 1);
        var absoluteBounds = TextLabel($"Absolute TL-A1 coordinates X {absolute.Left:0.##}–{absolute.Right:0.##}, Y {absolute.Top:0.##}–{absolute.Bottom:0.##} mm.", 9, Muted);
        absoluteBounds.Margin = new(0, 5, 0, 8);
        panel.Controls.Add(absoluteBounds, 0, 2);

        var list = new ListView {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            AccessibleName = "Layers in USB job order"
        };
        list.Columns.Add("Order", 56);
        list.Columns.Add("Layer", 170);
        list.Columns.Add("Operation", 158);
        list.Columns.Add("Speed (mm/s)", 98);
        list.Columns.Add("Power", 72);
        list.Columns.Add("Passes", 62);
        // Order numbers are 1-based and follow plan.Layers, which is the order the job sends
        // layers in.
        for (int i = 0; i < plan.Layers.Count; i++) {
            var layer = plan.Layers[i];
            string operation = layer.Mode == LayerMode.Engrave ? $"Engrave · {layer.EngravingDpi} DPI" : "Cut";
            list.Items.Add(new ListViewItem(new[] { (i + 1).ToString(), layer.Name, operation, $"{layer.SpeedMmPerSecond:g}", $"{layer.PowerPercent:g}%", layer.Passes.ToString() }));
        }
        panel.Controls.Add(list, 0, 3);
        var saveAck = new CheckBox { Text = "I verified Save and Execute is No. Start after upload.", AutoSize = true, Margin = new(0, 10, 0, 0) };
        panel.Controls.Add(saveAck, 0, 4);
        var readyAck = new CheckBox { Text = "I’m at the laser. The lid is closed, cooling and extraction are on, and the job area is clear.", AutoSize = true, MaximumSize = new(638, 0), Margin = new(0, 7, 0, 0) };
        panel.Controls.Add(readyAck, 0, 5);
        var warning = TextLabel("The controller can start engraving as soon as an upload finishes.", 9, Amber);
        warning.Margin = new(0, 5, 0, 0);
        panel.Controls.Add(warning, 0, 6);
        var buttons = Row();
        buttons.Anchor = AnchorStyles.Right;
        var cancel = ButtonFor("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        var send = ButtonFor("Send job", true);
        send.Enabled = false;
        send.DialogResult = DialogResult.OK;
        // Sending is gated only on the ready acknowledgement. The save box never disables it.
        readyAck.CheckedChanged += (_, _) => send.Enabled = readyAck.Checked;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(send);
        panel.Controls.Add(buttons, 0, 7);
        form.Controls.Add(panel);
        form.AcceptButton = send;
        form.CancelButton = cancel;
        // readyAck is checked again, so an OK result without it still counts as cancelled.
        return form.ShowDialog(this) == DialogResult.OK && readyAck.Checked ? saveAck.Checked : null;
    }

    /// <summary>
    /// Records the instance that RefreshRunStatus polls. Polling ends only when an idle state is
    /// read.
    /// </summary>
    void TrackJob(string instanceId, string message) {
        runningUsbInstance = instanceId;
        jobRunning = true;
        jobStatus.Text = message;
        jobStateTimer.Start();
    }

    /// <summary>
    /// A tick is skipped while another operation is busy. A failed read or an IOException leaves
    /// the timer running, so the next tick retries.
    /// </summary>
    async Task RefreshRunStatus() {
        if (jobOperation || checkingMachine || runningUsbInstance is not { } instanceId) return;
        SetJobOperation(true);
        try {
            var result = await Task.Run(() => WinUsbProbe.WithJobLink(instanceId, link => link.ReadRunState()));
            if (!result.Success) return;
            if (result.State == TopWisdomRunState.Idle) {
                jobStateTimer.Stop();
                jobRunning = false;
                runningUsbInstance = null;
                jobStatus.Text = "Controller idle.";
            } else jobStatus.Text = result.State == TopWisdomRunState.Paused ? "Controller paused." : "Controller working.";
        } catch (IOException) { jobStatus.Text = "USB status unavailable. Check the laser panel."; }
        finally { SetJobOperation(false); }
    }

    /// <summary>
    /// jobRunning stays set after a stop, and the next idle read by the timer clears it.
    /// </summary>
    async Task StopCurrentJob() {
        if (jobOperation || runningUsbInstance is not { } instanceId) return;
        SetJobOperation(true);
        try {
            await Task.Run(() => WinUsbProbe.WithJobLink(instanceId, link => { TopWisdomJobRunner.Stop(link); return true; }));
            jobStatus.Text = "Stop sent. Check the laser panel.";
        } catch (IOException e) { jobStatus.Text = e.Message; }
        finally { SetJobOperation(false); }
    }

    /// <summary>
    /// Routing every busy change through here keeps the button states in step with jobOperation.
    /// </summary>
    void SetJobOperation(bool busy) {
        jobOperation = busy;
        RefreshJobControls();
    }

    /// <summary>
    /// Rows: 69 px masthead, 49 px command bar, a stage that fills the rest, and a 32 px status
    /// bar. The stage's Border background shows through its 1 px top padding as a separator line.
    /// </summary>
    Control BuildWorkspaceLayout() {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        root.RowStyles.Add(new(SizeType.Absolute, 69));
        root.RowStyles.Add(new(SizeType.Absolute, 49));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 32));
        root.Controls.Add(BuildMasthead(), 0, 0);
        root.Controls.Add(BuildCommandBar(), 0, 1);
        var stage = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = new(0, 1, 0, 0), BackColor = Border };
        // The tool rail is 120 px and the inspector 365 px, and the canvas takes all remaining
        // width.
        stage.ColumnStyles.Add(new(SizeType.Absolute, 120));
        stage.ColumnStyles.Add(new(SizeType.Percent, 100));
        stage.ColumnStyles.Add(new(SizeType.Absolute, 365));
        stage.Controls.Add(BuildToolRail(), 0, 0);
        canvas.Dock = DockStyle.Fill;
        canvas.Margin = Padding.Empty;
        stage.Controls.Add(canvas, 1, 0);
        stage.Controls.Add(BuildInspector(), 2, 0);
        root.Controls.Add(stage, 0, 2);
        root.Controls.Add(BuildStatusBar(), 0, 3);
        return root;
    }
}
