/*
 * A window that checks the USB controller and shows the result. A scan runs on a worker thread
 * through DeviceScan.Read when the window is first shown and each time Check USB is clicked. The
 * returned ControllerReport is kept in a field. It drives three things: the status headline, the
 * text report built by FormatReport, and the JSON that Copy report puts on the clipboard. Both
 * buttons are disabled while a scan runs. Copy report turns back on only after a scan succeeds.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BribeTor;

internal sealed class MainForm : Form
{
  private static readonly Color PanelBackground = Color.FromArgb(242, 244, 247);
  private static readonly Color Ink = Color.FromArgb(28, 39, 52);
  private static readonly Color Muted = Color.FromArgb(82, 97, 114);
  private static readonly Color Accent = Color.FromArgb(8, 119, 101);
  private static readonly Color Warning = Color.FromArgb(145, 82, 15);
  private readonly Label status;
  private readonly Label summary;
  private readonly TextBox details;
  private readonly Button checkButton;
  private readonly Button copyButton;
  private ControllerReport? report;

  public MainForm()
  {
    Text = "MarkStudio · USB details";
    Icon = Branding.CreateIcon();
    BackColor = Color.White;
    ForeColor = Ink;
    Font = new Font("Segoe UI", 10F);
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(780, 610);
    MinimumSize = new Size(610, 440);

    var root = new TableLayoutPanel
    {
      Dock = DockStyle.Fill,
      Padding = new Padding(27, 21, 27, 20),
      ColumnCount = 1,
      RowCount = 7
    };
    // Rows 0 to 4 size to their content: header, subtitle, status panel, buttons and details
    // caption. Row 5 is the details box and takes all remaining height. Row 6 holds the closing
    // note.
    for (var row = 0; row < 5; row++)
      root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    Controls.Add(root);

    var header = new TableLayoutPanel
    {
      ColumnCount = 2,
      RowCount = 1,
      AutoSize = true,
      Dock = DockStyle.Fill,
      Margin = Padding.Empty
    };

    header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

    header.Controls.Add(MakeLabel("USB details", 24, Ink, FontStyle.Bold), 0, 0);
    var logo = Branding.CreateLogo(false);
    var logoView = new PictureBox
    {
      Image = logo,
      SizeMode = PictureBoxSizeMode.Zoom,
      Size = new Size(135, 37),
      AccessibleName = "Northwind Tools logo",
      Anchor = AnchorStyles.Right,
      Margin = Padding.Empty
    };

    // The bitmap is created here, so it is disposed together with the picture box that shows it.
    logoView.Disposed += (_, _) => logo.Dispose();
    header.Controls.Add(logoView, 1, 0);
    root.Controls.Add(header, 0, 0);
    var subtitle = MakeLabel("Rendalin · TopWisdom TL-A1", 10F, Muted);

    subtitle.Margin = new Padding(0, 2, 0, 20);
    root.Controls.Add(subtitle, 0, 1);

    var statusPanel = new TableLayoutPanel
    {
      AutoSize = true,
      ColumnCount = 1,
      Dock = DockStyle.Fill,
      BackColor = PanelBackground,
      Padding = new Padding(15, 12, 15, 13),
      Margin = new Padding(0, 0, 0, 14)
    };

    status = MakeLabel("Checking USB", 15, Ink, FontStyle.Bold);
    summary = MakeLabel(
      "Checking the controller and the Windows driver.",
      10,
      Muted
    );

    summary.Margin = new Padding(0, 4, 0, 0);
    statusPanel.Controls.Add(status);
    statusPanel.Controls.Add(summary);
    root.Controls.Add(statusPanel, 0, 2);

    var actions = new FlowLayoutPanel
    {
      AutoSize = true,
      Dock = DockStyle.Fill,
      Margin = Padding.Empty
    };

    checkButton = MakeButton("Check USB", Accent, Color.White);
    checkButton.Click += async (_, _) => await RefreshReport();
    copyButton = MakeButton("Copy report", PanelBackground, Ink);
    // Copying needs a report, so this stays off until a scan succeeds.
    copyButton.Enabled = false;
    copyButton.Click += (_, _) => {
      // The report is null before the first scan finishes and after a failed scan.
      if (report is null) return;
      try
      {
        Clipboard.SetText(report.ToJson());
        copyButton.Text = "Copied";
      }
      catch (ExternalException)
      {
        copyButton.Text = "Try copying again";
      }
    };
    actions.Controls.Add(checkButton);
    actions.Controls.Add(copyButton);
    root.Controls.Add(actions, 0, 3);

    var detailsLabel = MakeLabel("Controller details", 11, Ink, FontStyle.Bold);

    detailsLabel.Margin = new Padding(0, 15, 0, 6);
    root.Controls.Add(detailsLabel, 0, 4);

    details = new TextBox
    {
      Dock = DockStyle.Fill,
      Multiline = true,
      ReadOnly = true,
      ScrollBars = ScrollBars.Both,
      WordWrap = false,
      BorderStyle = BorderStyle.FixedSingle,
      BackColor = PanelBackground,
      ForeColor = Ink,
      Font = new Font("Consolas", 10F),
      Margin = Padding.Empty
    };
    root.Controls.Add(details, 0, 5);

    var explanation = MakeLabel(
      "USB descriptors only. The check sends no job or motion commands.",
      9,
      Muted
    );

    explanation.Margin = new Padding(0, 11, 0, 0);
    root.Controls.Add(explanation, 0, 6);
    Shown += async (_, _) => await RefreshReport();
  }

  /// <summary>
  /// Resets the status and buttons, then runs the scan off the UI thread so the window keeps
  /// responding. After the await it continues on the UI thread to update the controls.
  /// </summary>
  private async Task RefreshReport()
  {
    status.Text = "Checking USB";
    status.ForeColor = Ink;
    summary.Text = "Checking the controller and the Windows driver.";
    checkButton.Enabled = false;
    copyButton.Enabled = false;
    copyButton.Text = "Copy report";
    try
    {
      var result = await Task.Run(DeviceScan.Read);

      report = result;
      details.Text = FormatReport(result);
      // Puts the caret at the start with nothing selected, so the box shows the top of the report.
      details.Select(0, 0);
      // Checks run in order and the first match sets the status. A ready connection wins even if
      // errors were recorded. Next come a Windows error, then no devices, then Code 28. Otherwise
      // the first connection's message is shown. Example: no ready connection, no Windows error,
      // and one device with ProblemCode 28 gives "Controller detected" plus the missing-driver
      // text.
      if (result.Connections.FirstOrDefault(connection => connection.Ready)
          is not null)
      {
        SetStatus(
          "USB interface opened",
          "WinUSB read the controller’s descriptors.",
          Accent
        );
      }
      else if (result.WindowsError is not null)
      {
        SetStatus("USB check failed", result.WindowsError, Warning);
      }
      else if (result.WindowsDevices.Length == 0)
      {
        SetStatus(
          "Controller not detected",
          "Check that the controller is powered and the PC USB cable is connected.",
          Warning
        );
      }
      else if (result.WindowsDevices.Any(
        device => device.ProblemCode == 28
      ))
      {
        SetStatus(
          "Controller detected",
          "Windows reports Code 28. The controller is visible, but its USB driver is missing.",
          Warning
        );
      }
      else
      {
        SetStatus(
          "Controller detected",
          result.Connections[0].Message,
          Warning
        );
      }
      // This is reached only when the scan returned. After an exception the copy button stays
      // disabled.
      copyButton.Enabled = true;
    }
    catch (Exception error)
    {
      // Clearing the report makes the copy handler do nothing until a later scan succeeds.
      report = null;
      details.Clear();
      SetStatus("USB check failed", error.Message, Warning);
    }
    finally
    {
      // Runs on success and on failure alike, so a new check can always be started.
      checkButton.Enabled = true;
    }
  }

  private void SetStatus(string headline, string description, Color color)
  {
    status.Text = headline;
    status.ForeColor = color;
    summary.Text = description;
  }

  /// <summary>
  /// Builds the plain-text report in a fixed order: one block per Windows device, then one per hub
  /// descriptor, then connection messages, the hub and Windows errors, and finally the check time.
  /// Labels are padded with spaces so values line up in the monospaced box.
  /// </summary>
  private static string FormatReport(ControllerReport report)
  {
    var builder = new StringBuilder();

    foreach (var device in report.WindowsDevices)
    {
      builder.AppendLine($"Controller            {device.SerialNumber}");
      builder.AppendLine("USB hardware ID       1FC9:201E");
      builder.AppendLine(
        $"Windows device check  {device.ProblemCode switch
        {
          0 => "OK",
          { } code => $"Code {code}",
          null => "Unavailable"
        }}"
      );
      builder.AppendLine();
    }
    foreach (var hub in report.HubDescriptors)
    {
      builder.AppendLine($"USB version           {hub.UsbVersion}");
      builder.AppendLine($"Controller revision   {hub.DeviceVersion}");
      builder.AppendLine($"USB hub port          {hub.Port}");
      builder.AppendLine(
        $"Active configuration  {(
          hub.ActiveConfiguration == 0 ? "None" : (object)hub.ActiveConfiguration
        )}"
      );
      foreach (var configuration in hub.Configurations)
      {
        foreach (var @interface in configuration.Interfaces)
        {
          // Class, subclass and protocol print as two-digit hex, so 255 appears as FF.
          builder.AppendLine(
            $"Interface {@interface.Number}           {@interface.InterfaceClass:X2}/{@interface.InterfaceSubclass:X2}/{@interface.InterfaceProtocol:X2}"
          );
          foreach (var endpoint in @interface.Endpoints)
          {
            // The endpoint address prints as hex, so 129 appears as 0x81.
            builder.AppendLine(
              $"  0x{endpoint.Address:X2}                {endpoint.TransferType} {endpoint.Direction}, {endpoint.MaxPacketSize} bytes"
            );
          }
        }
      }
      if (hub.DescriptorReadError is not null)
        builder.AppendLine(hub.DescriptorReadError);
      builder.AppendLine();
    }
    foreach (var connection in report.Connections)
      builder.AppendLine(connection.Message);
    if (report.HubError is not null)
      builder.AppendLine(report.HubError);
    if (report.WindowsError is not null)
      builder.AppendLine(report.WindowsError);
    // Converts the stored offset to local time and uses the short general date and time pattern of
    // the current culture.
    builder.AppendLine($"Checked {report.CheckedAt.LocalDateTime:g}");
    return builder.ToString();
  }

  /// <summary>
  /// Labels size to their text and start with no margin. Callers set the margin afterward where
  /// spacing is needed.
  /// </summary>
  private static Label MakeLabel(
    string text,
    float size,
    Color color,
    FontStyle style = FontStyle.Regular
  ) => new()
  {
    Text = text,
    Font = new Font("Segoe UI", size, style),
    ForeColor = color,
    AutoSize = true,
    Margin = Padding.Empty
  };

  /// <summary>
  /// Turning off visual styles lets the flat button show the given back colour.
  /// </summary>
  private static Button MakeButton(string text, Color background, Color color)
  {
    var button = new Button
    {
      Text = text,
      AutoSize = true,
      MinimumSize = new Size(112, 36),
      Padding = new Padding(8, 0, 8, 0),
      Margin = new Padding(0, 0, 8, 0),
      BackColor = background,
      ForeColor = color,
      UseVisualStyleBackColor = false,
      FlatStyle = FlatStyle.Flat
    };

    // The accent-coloured button gets a matching border. Every other button gets a light grey
    // border.
    button.FlatAppearance.BorderColor =
      background == Accent ? Accent : Color.FromArgb(215, 222, 230);
    return button;
  }
}
