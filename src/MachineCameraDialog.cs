/*
 * Lists the machine's cameras and shows a live preview of the chosen one inside the dialog's video
 * panel. Showing the form or clicking Refresh runs RefreshDevices, which stops any running
 * preview, disposes the old device list and lists the devices again. The preview button toggles
 * between opening a camera that renders into the panel's window handle and StopPreview. The dialog
 * owns both the open camera and the device list, and releases them in Dispose.
 */
using System.Drawing;

namespace BribeTor;

internal sealed class MachineCameraDialog : Form
{
    /// <summary>
    /// Non-null only while a preview runs; StartOrStop uses this as its running-or-stopped flag.
    /// </summary>
    private DirectShowCamera? camera;
    private readonly ComboBox source = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 245 };
    private readonly Button refresh = new() { Text = "Refresh", AutoSize = true };
    private readonly Button preview = new() { Text = "Start preview", AutoSize = true, Enabled = false };
    private readonly Panel video = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 24, 32) };
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = true };
    /// <summary>
    /// Kept in the same order as the combo box items, so a combo index can be used directly as an
    /// index here.
    /// </summary>
    private IReadOnlyList<DirectShowCamera.Device> devices = [];

    public MachineCameraDialog()
    {
        Text = "Camera · MarkStudio";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(690, 480);
        MinimumSize = new Size(505, 330);
        ShowInTaskbar = false;
        BackColor = Color.White;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var top = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        top.Controls.Add(source);
        top.Controls.Add(refresh);
        top.Controls.Add(preview);
        status.Margin = new Padding(3, 9, 3, 4);
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(video, 0, 1);
        layout.Controls.Add(status, 0, 2);
        Controls.Add(layout);

        Shown += (_, _) => RefreshDevices();
        refresh.Click += (_, _) => RefreshDevices();
        preview.Click += (_, _) => StartOrStop();
        source.SelectedIndexChanged += (_, _) => preview.Enabled = source.SelectedIndex >= 0;
        // Keeps the open camera's output matched to the panel size; does nothing when no preview
        // is running.
        video.Resize += (_, _) => camera?.Resize(video.ClientSize);
    }

    private void RefreshDevices()
    {
        // The preview is stopped first because the device it came from is disposed just below.
        StopPreview();
        // The old position is reselected after the refresh and clamped to the new list: index 3
        // with two devices becomes 1, and -1 (nothing selected) becomes 0.
        var selected = source.SelectedIndex;
        source.Items.Clear();
        ReleaseDevices();
        try
        {
            devices = DirectShowCamera.FindDevices();
            foreach (var device in devices)
            {
                source.Items.Add(device.Name);
            }

            if (devices.Count > 0)
            {
                source.SelectedIndex = Math.Clamp(selected, 0, devices.Count - 1);
                status.Text = "Choose a Windows camera and start the preview.";
            }
            else
            {
                status.Text = "Windows did not detect a camera. Use Refresh after connecting a Windows-compatible camera.";
            }
        }
        catch (Exception exception) when (DirectShowCamera.IsCameraError(exception))
        {
            status.Text = "Windows could not list cameras. " + exception.Message;
        }
    }

    private void StartOrStop()
    {
        // A click while a camera is open stops it instead of opening another.
        if (camera != null)
        {
            StopPreview();
            status.Text = "Preview stopped.";
            return;
        }

        if (source.SelectedIndex < 0)
        {
            return;
        }

        // Valid because the combo items and devices were filled from the same list in the same
        // order.
        var device = devices[source.SelectedIndex];
        try
        {
            camera = DirectShowCamera.Open(device, video.Handle, video.ClientSize);
            preview.Text = "Stop preview";
            status.Text = "Live preview from " + device.Name + ".";
            // The source list is locked while previewing, so the selection cannot change under the
            // open camera.
            source.Enabled = false;
        }
        catch (Exception exception) when (DirectShowCamera.IsCameraError(exception))
        {
            status.Text = "Could not start the camera. Check Windows camera access and close other apps using it. " + exception.Message;
        }
    }

    private void StopPreview()
    {
        camera?.Dispose();
        camera = null;
        source.Enabled = true;
        preview.Text = "Start preview";
        // Requests a repaint of the panel once the camera has been released.
        video.Invalidate();
    }

    private void ReleaseDevices()
    {
        foreach (var device in devices)
        {
            device.Dispose();
        }

        devices = [];
    }

    /// <summary>
    /// The camera is disposed before the devices it was opened from.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            camera?.Dispose();
            camera = null;
            ReleaseDevices();
        }

        base.Dispose(disposing);
    }
}
