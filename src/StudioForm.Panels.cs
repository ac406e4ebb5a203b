/*
 * Builds the studio window's panels: the masthead, the command bar, the drawing tool rail, the
 * inspector cards and the status bar. It also builds the machine feature buttons and the quick
 * material-preset menu. The builders fill in and arrange controls that the form already holds as
 * fields. They wire those controls to handlers, and several layouts depend on the machine-type
 * flag. The autofocus button and dialog both check the same three job flags, so neither works
 * while a job or machine check is under way. Every preset load, apply and save goes through
 * RunPresetAction, which turns file and format errors into a warning box and a false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BribeTor;

sealed partial class StudioForm : Form
{
    /// <summary>
    /// Two columns: the left one takes the spare width and stacks the wordmark over the project
    /// name; the right one sizes to fit the machine logo and the switch button.
    /// </summary>
    private Control BuildMasthead()
    {
        var bar = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, BackColor = Masthead,
            Padding = new Padding(16, 0, 16, 0), Margin = Padding.Empty
        };
        // Because the first column is 100 percent and the second is AutoSize, the machine controls
        // keep their natural width and the identity block absorbs every resize.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var identity = new TableLayoutPanel
        {
            ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill,
            Padding = new Padding(0, 4, 14, 4), Margin = Padding.Empty
        };
        // The fixed 43-pixel row holds the 40-pixel-high wordmark with a little slack; the project
        // name takes whatever height remains.
        identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        identity.Controls.Add(Branding.CreateStudioWordmark(new Size(234, 40)), 0, 0);
        // Configuring the label as single-line also keeps its tooltip in step with later renames,
        // so a long project name shown with an ellipsis can still be read in full.
        ConfigureSingleLine(projectName);
        projectName.ForeColor = MastheadMuted;
        projectName.Font = Font;
        identity.Controls.Add(projectName, 0, 1);
        bar.Controls.Add(identity, 0, 0);

        var machineIdentity = Row();
        // The flag is read once so the logo, its padding, its background and both accessible names
        // all describe the same machine.
        bool metalmaster = IsMetalmaster;
        var machineLogo = LogoBox(Branding.CreateMachineLogo(machine),
                                  (metalmaster ? "Metalmaster" : "Rendalin") + " logo",
                                  new Size(160, 37));
        // One logo gets a white plate with 7×4 padding; the other stays transparent over the
        // masthead colour.
        machineLogo.BackColor = metalmaster ? Color.White : Color.Transparent;
        if (metalmaster)
            machineLogo.Padding = new Padding(7, 4, 7, 4);
        machineLogo.Margin = new Padding(0, 0, 8, 0);
        machineIdentity.Controls.Add(machineLogo);
        var switchMachine = ActionButton("Switch machine ▾", SwitchMachine,
                                   "Choose the Rendalin or Metalmaster workspace");
        // The screen-reader name states the current profile as well as the action, which the
        // visible button text does not.
        switchMachine.AccessibleName = (metalmaster ? "Metalmaster" : "Rendalin")
                                       + " profile, switch machine";
        switchMachine.Anchor = AnchorStyles.Left;
        switchMachine.BackColor = Color.FromArgb(37, 51, 67);
        switchMachine.ForeColor = Color.White;
        switchMachine.FlatAppearance.BorderColor = Color.FromArgb(74, 91, 109);
        switchMachine.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 66, 85);
        machineIdentity.Controls.Add(switchMachine);
        bar.Controls.Add(machineIdentity, 1, 0);
        return bar;
    }

    /// <summary>
    /// Three columns: file commands on the left, the device label stretching across the middle and
    /// right-aligned, and the job buttons sized to fit on the right.
    /// </summary>
    private Control BuildCommandBar()
    {
        var bar = new TableLayoutPanel
        {
            ColumnCount = 3, RowCount = 1, Dock = DockStyle.Fill, BackColor = Color.White,
            Padding = new Padding(13, 0, 8, 0), Margin = Padding.Empty
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fileTools.Controls.Add(ActionButton("New", NewProject, "New project (Ctrl+N)"));
        fileTools.Controls.Add(ActionButton("Open…", OpenProject, "Open project (Ctrl+O)"));
        fileTools.Controls.Add(ActionButton("Save", () => SaveProject(), "Save project (Ctrl+S)"));
        var svg = ButtonFor("SVG files ▾", false);
        svg.AccessibleName = "Import or export SVG";
        // The menu belongs to no control, so the form's Disposed handler below is what releases
        // it.
        var svgMenu = new ContextMenuStrip();
        svgMenu.Items.Add("Import SVG…", null, (_, _) => ImportSvg());
        svgMenu.Items.Add("Export SVG…", null, (_, _) => ExportSvg());
        // The menu opens at x = 0 and y = svg.Height, which places it just under the button.
        svg.Click += (_, _) => svgMenu.Show(svg, 0, svg.Height);
        Disposed += (_, _) => svgMenu.Dispose();
        fileTools.Controls.Add(svg);
        bar.Controls.Add(fileTools, 0, 0);
        ConfigureSingleLine(deviceLabel);
        deviceLabel.TextAlign = ContentAlignment.MiddleRight;
        deviceLabel.Margin = new Padding(7, 0, 11, 0);
        bar.Controls.Add(deviceLabel, 1, 0);

        var execution = Row();
        // The red-pilot preview button is added only for the machine type that has it; the other
        // type gets only start and stop.
        if (IsMetalmaster)
        {
            tooltip.SetToolTip(redLightPreview, "Trace the artwork bounds with the red pilot");
            execution.Controls.Add(redLightPreview);
        }

        tooltip.SetToolTip(start, "Review and start a job over USB");
        execution.Controls.Add(start);
        stop.ForeColor = Color.FromArgb(155, 50, 54);
        stop.FlatAppearance.BorderColor = Color.FromArgb(226, 193, 196);
        stop.FlatAppearance.MouseOverBackColor = Color.FromArgb(251, 234, 235);
        tooltip.SetToolTip(stop, "Request a stop on the controller");
        execution.Controls.Add(stop);
        bar.Controls.Add(execution, 2, 0);
        return bar;
    }

    /// <summary>
    /// Controls are added in the order they appear on the rail: the shape tools, then the design
    /// tools panel between Line and Pan, then fit, undo and redo.
    /// </summary>
    private Control BuildToolRail()
    {
        var rail = drawingTools;
        rail.AutoScroll = true;
        AddTool(rail, DrawingTool.Select, "Select", "V");
        AddTool(rail, DrawingTool.Nodes, "Edit nodes", "N");
        // SetToolTip replaces any earlier tooltip on this button with the longer description.
        tooltip.SetToolTip(toolButtons[DrawingTool.Nodes],
                           "Edit line endpoints and polyline vertices (N)");
        AddTool(rail, DrawingTool.Text, "Text", "T");
        AddTool(rail, DrawingTool.Rectangle, "Rectangle", "M");
        AddTool(rail, DrawingTool.Ellipse, "Ellipse", "L");
        AddTool(rail, DrawingTool.Line, "Line", "\\");
        rail.Controls.Add(BuildDesignTools());
        AddTool(rail, DrawingTool.Hand, "Pan", "H");
        var fit = ActionButton("Fit to view", () => canvas.FitWorkspace(),
                         "Fit the workspace to the window");
        SizeTool(fit);
        rail.Controls.Add(fit);
        // Undo and redo share one method with the two histories swapped: undo moves an edit from
        // undoHistory to redoHistory, and redo moves it back.
        undo.Click += (_, _) => RestoreEdit(undoHistory, redoHistory);
        redo.Click += (_, _) => RestoreEdit(redoHistory, undoHistory);
        SizeTool(undo);
        SizeTool(redo);
        tooltip.SetToolTip(undo, "Undo (Ctrl+Z)");
        tooltip.SetToolTip(redo, "Redo (Ctrl+Y)");
        rail.Controls.Add(undo);
        rail.Controls.Add(redo);
        // Runs once all tool buttons exist, so the button state matches the current tool from the
        // start.
        UpdateToolButtons();
        return rail;
    }

    /// <summary>
    /// The AddRange order is the display order in the scroll panel. The selection card starts
    /// hidden, and the machine card's contents depend on the machine type.
    /// </summary>
    private Control BuildInspector()
    {
        BuildLayerInspector(layersCard, layerSettingsCard);
        selectionCard.Controls.Add(BuildSelectionInspector());
        selectionCard.Visible = false;
        if (IsMetalmaster)
            BuildMetalmasterSidebar(machineCard);
        else
            BuildLaserSidebar(machineCard);
        inspectorScroll.Controls.AddRange([
            layersCard, selectionCard, layerSettingsCard, machineCard
        ]);
        return inspectorScroll;
    }

    // A card inspector on the warmer light-theme surface.
    private static FlowLayoutPanel InspectorCard(string title)
    {
        var card = VerticalStack();
        card.BackColor = Color.White;
        card.Padding = new Padding(11, 10, 11, 11);
        card.Margin = new Padding(0, 0, 0, 8);
        // Minimum width is the content width plus the 22 pixels of horizontal padding, so cards of
        // every kind line up at one width; a height of 0 sets no minimum.
        card.MinimumSize = new Size(
            InspectorContentWidth + card.Padding.Horizontal, 0);
        card.Paint += (_, args) =>
        {
            // The border is drawn at Width - 1 and Height - 1 because DrawRectangle includes the
            // right and bottom edge pixels, which would otherwise fall outside the client area.
            using var pen = new Pen(Border);
            args.Graphics.DrawRectangle(pen, 0, 0, card.ClientSize.Width - 1,
                                        card.ClientSize.Height - 1);
        };
        card.Controls.Add(Section(title));
        return card;
    }

    // A top-down, non-wrapping stack that sizes itself to its content.
    private static FlowLayoutPanel VerticalStack()
    {
        return new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };
    }

    private void ShowMachineControls()
    {
        // Scrolls the inspector only as far as needed to bring the machine card into view; it does
        // not reorder the cards.
        inspectorScroll.ScrollControlIntoView(machineCard);
    }

    private void ShowLayerSettings()
    {
        inspectorScroll.ScrollControlIntoView(layerSettingsCard);
    }

    /// <summary>
    /// After the auto-sized view info column, the remaining width is split 35/47/18 percent between
    /// selection, job status and file info.
    /// </summary>
    private Control BuildStatusBar()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
            BackColor = Color.White, Padding = new Padding(13, 0, 12, 0),
            Margin = new Padding(0, 1, 0, 0)
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
        // View info is anchored, not docked or ellipsized, so the auto-sized column follows its
        // natural text width.
        viewInfo.Anchor = AnchorStyles.Left;
        ConfigureSingleLine(selectionInfo);
        selectionInfo.Margin = new Padding(14, 0, 10, 0);
        ConfigureSingleLine(jobStatus);
        ConfigureSingleLine(fileInfo);
        fileInfo.TextAlign = ContentAlignment.MiddleRight;
        bar.Controls.Add(viewInfo, 0, 0);
        bar.Controls.Add(selectionInfo, 1, 0);
        bar.Controls.Add(jobStatus, 2, 0);
        bar.Controls.Add(fileInfo, 3, 0);
        return bar;
    }

    // A single-line label shows an ellipsis instead of wrapping; its
    // tooltip always carries the full text.
    private void ConfigureSingleLine(Label label)
    {
        label.AutoSize = false;
        label.AutoEllipsis = true;
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleLeft;
        // The tooltip is set now because the TextChanged handler covers only later changes.
        tooltip.SetToolTip(label, label.Text);
        label.TextChanged += (_, _) => tooltip.SetToolTip(label, label.Text);
    }

    private static PictureBox LogoBox(Image image, string name, Size size)
    {
        var box = new PictureBox
        {
            Image = image,
            Size = size,
            SizeMode = PictureBoxSizeMode.Zoom,
            AccessibleName = name,
            Anchor = AnchorStyles.Left
        };
        // The box takes ownership of the image and disposes it with itself, so callers must not
        // reuse or dispose the image they pass in.
        box.Disposed += (_, _) => image.Dispose();
        return box;
    }

    private Control BuildMachineFeatures()
    {
        var buttons = Row();
        var camera = ButtonFor("Camera", false);
        camera.Click += (_, _) => ShowMachineCamera();
        // The handler awaits the dialog so that SetJobOperation and the message box run back on
        // the UI thread once the USB read finishes.
        autofocusSetup.Click += async (_, _) =>
            await ShowAutofocusSetup();
        buttons.Controls.Add(camera);
        buttons.Controls.Add(autofocusSetup);
        // Sets the initial enabled state; later job or check changes need another call to update
        // the button.
        RefreshMachineFeatures();
        return buttons;
    }

    private void RefreshMachineFeatures()
    {
        // The same three flags are checked again inside ShowAutofocusSetup, so a click that
        // arrives just as a job starts still does nothing.
        autofocusSetup.Enabled = !jobOperation && !checkingMachine && !jobRunning;
    }

    private void ShowMachineCamera()
    {
        // Only one camera window exists at a time: a live one is restored if minimized and brought
        // forward instead of being duplicated.
        if (machineCamera is { IsDisposed:false })
        {
            if (machineCamera.WindowState == FormWindowState.Minimized)
                machineCamera.WindowState = FormWindowState.Normal;
            machineCamera.Activate();
            return;
        }

        machineCamera = new MachineCameraDialog();
        // Clearing the field on close makes the next call create a fresh window rather than touch
        // a disposed one.
        machineCamera.FormClosed += (_, _) => machineCamera = null;
        machineCamera.Show(this);
    }

    /// <summary>
    /// Without an active USB instance, this shows only the connect prompt. With one, it marks a job
    /// operation, reads the focus configuration on a worker thread and describes the result. An
    /// IOException's message replaces the description, and other exceptions are not caught here.
    /// </summary>
    private async Task ShowAutofocusSetup()
    {
        if (jobOperation || checkingMachine || jobRunning) return;
        string configurationText = "Connect the TL-A1 over USB to read its autofocus configuration.";
        string? instanceId = activeUsbInstance;
        if (instanceId is not null)
        {
            SetJobOperation(true);
            try
            {
                var configuration = await Task.Run(()
                    => WinUsbProbe.ReadFocusConfig(instanceId));
                configurationText = DescribeAutofocusConfiguration(configuration);
            }
            catch (IOException error)
            {
                configurationText = error.Message;
            }
            finally
            {
                // The form may close during the await, so the flag is reset and the box shown only
                // while the form is still alive.
                if (!IsDisposed) SetJobOperation(false);
            }
        }

        if (!IsDisposed)
        {
            MessageBox.Show(this,
                configurationText + Environment.NewLine + Environment.NewLine +
                "Commission the powered Z/U lift and focus sensor with Weldavan. The TL-A1's Equipment menu shows the Z/U assignment. Its System Test input screen shows switch state.",
                "Autofocus setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private static string DescribeAutofocusConfiguration(TopWisdomFocusConfigResult configuration)
    {
        var lines = new List<string>();
        // Each field that is present adds one line; null fields are skipped without comment.
        if (configuration.EquipmentFlags is uint flags)
        {
            const uint autofocusEquipmentMask = 0x70;
            // All bits of the mask must be set: flags 0x70 or 0xF3 report set, while 0x30 reports
            // unset.
            lines.Add((flags & autofocusEquipmentMask) == autofocusEquipmentMask
                ? "Equipment mode is set for autofocus."
                : "Equipment mode is unset for autofocus.");
        }
        if (configuration.FocalLengthMillimeters is double focalLength)
            lines.Add($"Configured focal length is {focalLength:0.###} mm.");
        if (configuration.FocusMode is uint focusModeValue)
        {
            string focusMode = focusModeValue switch
            {
                0 => "Full Auto",
                1 => "Semi-Auto",
                2 => "Material",
                _ => $"controller value {focusModeValue}"
            };
            lines.Add($"Stored focus selection is {focusMode}.");
        }
        if (configuration.UAxisFlags is uint uAxisFlags)
            lines.Add((uAxisFlags & 0x2000) != 0
                ? "The configured U-axis limit input is enabled."
                : "The configured U-axis limit input is disabled.");
        // A failed read, or missing U-axis flags, adds the result's message, or a generic line
        // when that message is null.
        if (!configuration.Success || configuration.UAxisFlags is null)
            lines.Add(configuration.Message ?? "Some focus settings could not be read.");
        // This closing caution is added on every path, including a read that returned nothing.
        lines.Add("Autofocus motion requires a verified lift and focus sensor.");
        return string.Join(Environment.NewLine, lines);
    }

    private Control BuildMaterialPresetActions()
    {
        var row = Row();
        row.Margin = new Padding(0, 2, 0, 3);
        tooltip.SetToolTip(useMaterialPreset,
                           "Apply saved speed and power to the selected layer");
        tooltip.SetToolTip(saveMaterialPreset,
                           "Save this layer’s speed and power for reuse");
        useMaterialPreset.Click += (_, _) => OpenQuickPresetMenu();
        saveMaterialPreset.Click += (_, _) => SaveQuickPreset();
        // The quick preset menu is not parented to a control, so it is disposed along with the
        // form.
        Disposed += (_, _) => quickPresetMenu.Dispose();
        row.Controls.AddRange([useMaterialPreset, saveMaterialPreset]);
        return row;
    }

    // Presets are reloaded whenever the menu opens, so presets saved
    // elsewhere show up without restarting.
    private void OpenQuickPresetMenu()
    {
        if (designLocked || layers.SelectedItem is not DrawingLayer) return;
        List<MaterialPreset> presets = [];
        // The catalog is loaded inside the guarded action; if loading fails, a warning is shown
        // and the menu does not open.
        if (!RunPresetAction(this, () => presets = MaterialPresetCatalog.ForCurrentUser(IsMetalmaster).Load())) return;
        PopulateQuickPresetMenu(presets);
        quickPresetMenu.Show(useMaterialPreset, 0, useMaterialPreset.Height);
    }

    private void PopulateQuickPresetMenu(IReadOnlyList<MaterialPreset> presets)
    {
        // Each old item is removed and then disposed, one at a time, before the menu is rebuilt.
        while (quickPresetMenu.Items.Count > 0)
        {
            var item = quickPresetMenu.Items[0];
            quickPresetMenu.Items.RemoveAt(0);
            item.Dispose();
        }

        // Computed once for the whole menu: on a guide layer every preset entry is listed but
        // disabled.
        bool canApply = layers.SelectedItem is DrawingLayer settingsLayer
                        && settingsLayer.Mode != LayerMode.Guide;
        if (presets.Count == 0)
        {
            quickPresetMenu.Items.Add(
                new ToolStripMenuItem("No presets saved") { Enabled = false });
        }
        foreach (var preset in presets)
        {
            // Doubling the ampersand stops WinForms from treating it as a mnemonic, so "Oak &
            // Pine" shows its ampersand.
            var label = preset.Name.Replace("&", "&&");
            quickPresetMenu.Items.Add(label + "   ·   " + DescribeSpeedAndPower(preset),
                                      null,
                                      (_, _) => ApplyQuickPreset(preset)).Enabled = canApply;
        }
        // The separator and the Manage entry are always appended, even under the "No presets
        // saved" placeholder.
        quickPresetMenu.Items.Add(new ToolStripSeparator());
        quickPresetMenu.Items.Add("Manage presets…", null,
            (_, _) => ShowMaterialPresets());
    }

    private void ApplyQuickPreset(MaterialPreset preset)
    {
        // Checked again because the selection or lock state can change between opening the menu
        // and clicking an item.
        if (designLocked || layers.SelectedItem is not DrawingLayer
                         || layers.SelectedItem is DrawingLayer { Mode:LayerMode.Guide })
            return;
        // If applying fails, a warning is shown and the status text is left unchanged.
        if (!RunPresetAction(this, () => EditLayer(
            layer => preset.ApplySpeedAndPowerTo(layer, IsMetalmaster))))
            return;
        fileInfo.Text = "Applied preset · " + preset.Name;
    }

    private void SaveQuickPreset()
    {
        if (designLocked || layers.SelectedItem is not DrawingLayer layer
                         || layer.Mode == LayerMode.Guide)
            return;

        // Reading Value commits any text still being typed into the
        // speed and power boxes.
        decimal speed = IsMetalmaster ? fibreSpeed.Value : this.speed.Value;
        decimal power = IsMetalmaster ? fibrePower.Value : this.power.Value;
        // The draft is taken from the layer with an empty name and renamed only after the user
        // confirms a name.
        var draft = MaterialPreset.FromLayer("", layer, IsMetalmaster, true);
        string? typed = AskForPresetName(this,
            DescribeSpeedAndPower(draft));
        // A null result means the name prompt was cancelled.
        if (typed is null) return;

        var catalog = MaterialPresetCatalog.ForCurrentUser(IsMetalmaster);
        bool exists = false;
        if (!RunPresetAction(this,
            () => exists = catalog.Load().Any(saved => StringComparer.OrdinalIgnoreCase
                                                       .Equals(saved.Name, typed))))
            return;
        // No is the default button, so pressing Enter keeps the existing preset.
        if (exists && MessageBox.Show(this,
            $"Replace ‘{typed}’ with this speed and power preset?",
            "Replace preset", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (RunPresetAction(this,
            () => catalog.Save(draft with { Name = typed }, exists)))
            fileInfo.Text = "Saved preset · " + typed;
    }

    private string DescribeSpeedAndPower(MaterialPreset preset)
    {
        var values = preset.GetSpeedAndPower(IsMetalmaster);
        // Item1 is the speed and Item2 the power, so 120 and 35 give "120 mm/s · 35% power".
        return $"{values.Item1:g} mm/s · {values.Item2:g}% power";
    }

    /// <summary>
    /// Returns true when the action completes. Only the listed I/O, access, state, data and JSON
    /// exceptions are caught and shown as a warning with a false result; any other exception
    /// propagates.
    /// </summary>
    private static bool RunPresetAction(IWin32Window? owner, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                           or InvalidOperationException
                                           or InvalidDataException or JsonException)
        {
            MessageBox.Show(owner, error.Message, "Material presets",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
