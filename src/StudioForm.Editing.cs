/*
 * Holds the studio window's editing logic: the layer list and its inspector, opening, saving,
 * importing and exporting projects, undo and redo, preview switching, drawing tools, keyboard
 * shortcuts and small control builders. Each change to the document ends in RecordEdit, which puts
 * the pre-edit snapshot on the undo list, clears redo, clones the new state as the current
 * snapshot and marks the project dirty. SyncLayerSelection copies the selected layer into the
 * inspector while the updatingLayers flag is set, and EditLayer applies inspector changes back to
 * the layer. File work runs inside RunFileAction, which turns expected I/O and format errors into
 * warning boxes. CanDiscard must pass before the open document is replaced or the window closes
 * for a machine switch.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace BribeTor;

sealed partial class StudioForm : Form
{
    /// <summary>
    /// Copies the selected layer into the inspector controls. updatingLayers is raised for the
    /// whole copy so that EditLayer, which checks the same flag, ignores the change events these
    /// assignments fire, and so that a nested call returns at once.
    /// </summary>
    void SyncLayerSelection()
    {
        if (updatingLayers || layers.SelectedItem is not DrawingLayer layer)
            return;
        updatingLayers = true;
        canvas.ActiveLayerId = layer.Id;
        layerName.Text = layer.Name;
        layerColourSwatch.BackColor = ColorTranslator.FromHtml(layer.Color);
        layerColourSwatch.AccessibleName = "Current layer colour " + layer.Color;
        tooltip.SetToolTip(layerColour, "Choose a new colour for this layer (" + layer.Color + ")");
        layerMode.SelectedItem = layer.Mode;
        engravingDpi.SelectedItem = layer.EngravingDpi;
        if (!IsMetalmaster)
            engravingDpi.Parent!.Visible = layer.Mode == LayerMode.Engrave;
        layerVisible.Checked = layer.Visible;
        // NumericUpDown rejects values outside its range, so stored values are clamped for display
        // only; a layer speed of 5000 with a maximum of 1000 shows 1000 while the layer keeps
        // 5000.
        speed.Value = Math.Clamp((decimal)layer.SpeedMmPerSecond, speed.Minimum, speed.Maximum);
        power.Value = Math.Clamp((decimal)layer.PowerPercent, power.Minimum, power.Maximum);
        passes.Value = layer.Passes;
        if (IsMetalmaster)
            SyncFibreLayerSettings(layer);
        saveMaterialPreset.Enabled = layer.Mode != LayerMode.Guide;
        // The move buttons follow list position: index 0 disables Up, the last index disables
        // Down, and a single layer disables both.
        layerUp.Enabled = layers.SelectedIndex > 0;
        layerDown.Enabled = layers.SelectedIndex < layers.Items.Count - 1;
        updatingLayers = false;
    }

    void ChooseLayerColour()
    {
        // Does nothing while the design is locked or when no layer is selected.
        if (designLocked || layers.SelectedItem is not DrawingLayer layer)
            return;
        Color current = ColorTranslator.FromHtml(layer.Color);
        using var dialog = new ColorDialog { Color = current, FullOpen = true };
        // Cancelling, or choosing the same colour (compared by ARGB), makes no edit, so no undo
        // entry is recorded.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Color.ToArgb() == current.ToArgb())
            return;
        Color chosen = dialog.Color;
        // Stored as uppercase #RRGGBB with alpha dropped; R 255, G 128, B 0 becomes "#FF8000".
        EditLayer(selected => selected.Color = $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}");
    }

    void EditLayer(Action<DrawingLayer> edit)
    {
        if (updatingLayers || layers.SelectedItem is not DrawingLayer layer)
            return;
        // Every editable layer field is captured in a tuple so that one tuple comparison after the
        // edit tells whether anything changed; an edit that changes nothing leaves no history
        // entry and no dirty mark.
        var previous = (layer.Name, layer.Color, layer.Mode, layer.Visible, layer.SpeedMmPerSecond, layer.PowerPercent,
            layer.Passes, layer.EngravingDpi, layer.Fibre);
        edit(layer);
        if (previous == (layer.Name, layer.Color, layer.Mode, layer.Visible, layer.SpeedMmPerSecond, layer.PowerPercent,
            layer.Passes, layer.EngravingDpi, layer.Fibre))
            return;
        // Re-syncing updates the controls that depend on the values, such as the colour swatch and
        // whether the DPI row is shown.
        SyncLayerSelection();
        // Only a rename changes the text in the selection's layer choices, so they are rebuilt
        // only in that case.
        if (previous.Name != layer.Name)
            RefreshSelectionLayerChoices();
        layers.Invalidate();
        canvas.Invalidate();
        RecordEdit();
    }

    void AddLayer()
    {
        // The layer count is capped at 1000; further adds are ignored without a message.
        if (document.Layers.Count >= 1000)
            return;
        // The name uses the count plus one, and the colour cycles through LayerColors by
        // remainder, so once the count equals the palette length the first colour is reused.
        var layer = new DrawingLayer { Name = $"Layer {document.Layers.Count + 1}", Color = LayerColors[document.Layers.Count % LayerColors.Length] };
        document.Layers.Add(layer);
        RefreshLayers(layer.Id);
        RecordEdit();
    }

    void MoveLayer(int step)
    {
        // The list box index is used as the index into document.Layers, so the list's order must
        // match the document's. With current 2 and step -1, target is 1.
        int current = layers.SelectedIndex;
        int target = current + step;
        if (current < 0 || target < 0 || target >= document.Layers.Count)
            return;
        var layer = document.Layers[current];
        document.Layers.RemoveAt(current);
        // Removing first and then inserting at the target moves the layer exactly one slot in
        // either direction.
        document.Layers.Insert(target, layer);
        RefreshLayers(layer.Id);
        RecordEdit();
    }

    void RemoveLayer()
    {
        // At least two layers are required, so the document always keeps one; this keeps
        // document.Layers[0] valid below.
        if (document.Layers.Count < 2 || layers.SelectedItem is not DrawingLayer layer)
            return;
        // Confirmation is asked only when the layer holds objects; an empty layer is removed at
        // once.
        if (document.Items.Any(item => item.LayerId == layer.Id) &&
            MessageBox.Show(this, "Remove " + layer.Name + " and its objects?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The selection is cleared before its items can be removed from the document.
        canvas.ClearSelection();
        document.Items.RemoveAll(item => item.LayerId == layer.Id);
        document.Layers.Remove(layer);
        RefreshLayers(document.Layers[0].Id);
        canvas.Invalidate();
        RecordEdit();
    }

    /// <summary>
    /// Owner-draws a layer row: selection tint, an 11 px colour square at left + 9 centred
    /// vertically, the name from left + 27, and the mode (or "Hidden") right-aligned. With a row
    /// 200 wide and a role text 40 wide, roleWidth is 52 and the name gets 200 - 52 - 29 = 119 px;
    /// Math.Max stops the width going negative in narrow rows.
    /// </summary>
    void DrawLayer(object? sender, DrawItemEventArgs eventArgs)
    {
        if (eventArgs.Index < 0 || layers.Items[eventArgs.Index] is not DrawingLayer layer)
            return;
        using var background = new SolidBrush(eventArgs.State.HasFlag(DrawItemState.Selected) ? TealTint : layers.BackColor);
        eventArgs.Graphics.FillRectangle(background, eventArgs.Bounds);
        Color colour = ColorTranslator.FromHtml(layer.Color);
        // Hidden layers draw a grey square and muted name text, whatever their colour.
        using var swatch = new SolidBrush(layer.Visible ? colour : Color.LightGray);
        Rectangle dot = new(eventArgs.Bounds.Left + 9, eventArgs.Bounds.Top + (eventArgs.Bounds.Height - 11) / 2, 11, 11);
        eventArgs.Graphics.FillRectangle(swatch, dot);
        using var border = new Pen(Muted);
        eventArgs.Graphics.DrawRectangle(border, dot);
        string role = layer.Visible ? layer.Mode.ToString() : "Hidden";
        int roleWidth = TextRenderer.MeasureText(role, Font).Width + 12;
        TextRenderer.DrawText(eventArgs.Graphics, layer.Name, Font,
            new Rectangle(eventArgs.Bounds.Left + 27, eventArgs.Bounds.Top, Math.Max(0, eventArgs.Bounds.Width - roleWidth - 29), eventArgs.Bounds.Height),
            layer.Visible ? Ink : Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(eventArgs.Graphics, role, Font,
            new Rectangle(eventArgs.Bounds.Right - roleWidth, eventArgs.Bounds.Top, roleWidth - 7, eventArgs.Bounds.Height),
            Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        eventArgs.DrawFocusRectangle();
    }

    void NewProject()
    {
        // The path is cleared so that the next save prompts for a file name.
        if (!CanDiscard())
            return;
        projectPath = null;
        var replacement = new DrawingDocument();
        // On the Metalmaster the default first layer starts in Engrave mode.
        if (IsMetalmaster)
            replacement.Layers[0].Mode = LayerMode.Engrave;
        AttachDocument(replacement);
    }

    void OpenProject()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Rendalin project (*.rendalin)|*.rendalin|Weldavan prototype project (*.weldavan)|*.weldavan",
            CheckFileExists = true
        };
        // The file is chosen before the discard prompt, so cancelling the picker never asks to
        // save.
        if (dialog.ShowDialog(this) != DialogResult.OK || !CanDiscard())
            return;
        RunFileAction(() =>
        {
            var replacement = DrawingDocument.Load(dialog.FileName);
            // The path is set only after Load succeeds; if loading throws, RunFileAction reports
            // it and the current document and path stay as they were.
            projectPath = dialog.FileName;
            AttachDocument(replacement);
            fileInfo.Text = "Project opened";
        });
    }

    /// <summary>
    /// Returns false when the save dialog is cancelled or the write fails, and CanDiscard relies on
    /// this to stop discarding unsaved work.
    /// </summary>
    bool SaveProject()
    {
        string? destination = projectPath;
        if (destination is null)
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "Rendalin project (*.rendalin)|*.rendalin",
                DefaultExt = "rendalin",
                AddExtension = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return false;
            destination = dialog.FileName;
        }
        return RunFileAction(() =>
        {
            document.Save(destination);
            projectPath = destination;
            SetDirty(false);
            // This comes after SetDirty because SetDirty clears fileInfo.
            fileInfo.Text = "Project saved";
        });
    }

    void ImportSvg()
    {
        using var dialog = new OpenFileDialog { Filter = "SVG artwork (*.svg)|*.svg", CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            RunFileAction(() => ImportSvg(dialog.FileName));
    }

    /// <summary>
    /// Merges SVG artwork into the open document and throws when the file has no supported items.
    /// </summary>
    void ImportSvg(string path)
    {
        var imported = DrawingDocument.ImportSvg(path);
        if (imported.Items.Count == 0)
            throw new FormatException("The SVG has no supported artwork.");
        // Only layers that hold imported items are added, so empty layers from the file are
        // dropped.
        var usedLayers = imported.Layers.Where(layer => imported.Items.Any(item => item.LayerId == layer.Id)).ToArray();
        var merged = new DrawingDocument
        {
            Layers = [.. document.Layers, .. usedLayers],
            Items = [.. document.Items, .. imported.Items]
        };
        // The merge is validated on a throwaway document before the real lists are touched, so a
        // validation exception, caught by RunFileAction, leaves the project unchanged.
        merged.Validate();
        document.Layers.AddRange(usedLayers);
        document.Items.AddRange(imported.Items);
        // The first imported layer becomes the active one.
        RefreshLayers(usedLayers[0].Id);
        canvas.Invalidate();
        RecordEdit();
        UpdateCanvasStatus();
        fileInfo.Text = $"Imported {imported.Items.Count} object(s)";
    }

    void ExportSvg()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "SVG artwork (*.svg)|*.svg",
            DefaultExt = "svg",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            RunFileAction(() => { document.ExportSvg(dialog.FileName, canvas.WorkspaceWidthMm, canvas.WorkspaceHeightMm); fileInfo.Text = "SVG exported"; });
    }

    bool CanDiscard()
    {
        if (!dirty)
            return true;
        DialogResult answer = MessageBox.Show(this, "Save changes to this project?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes continues only if the save succeeds, No discards, and Cancel or closing the box
        // keeps the project.
        return answer == DialogResult.Yes ? SaveProject() : answer == DialogResult.No;
    }

    void SwitchMachine()
    {
        // Switching is blocked while a job is running or being set up, or while the machine is
        // being checked.
        if (jobOperation || jobRunning || checkingMachine)
            return;
        StudioMachine? selected = MachineSelectionDialog.Choose(this, machine);
        if (selected is not { } target || target == machine || !CanDiscard())
            return;
        // The chosen machine is stored in NextMachine before the window closes.
        NextMachine = target;
        Close();
    }

    /// <summary>
    /// Returns true when the action finishes. Only the listed exception types become a warning box
    /// that returns false; any other exception propagates.
    /// </summary>
    bool RunFileAction(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or FormatException or InvalidDataException or
            System.Xml.XmlException or System.Text.Json.JsonException or ArgumentException)
        {
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    void SetDirty(bool changed)
    {
        dirty = changed;
        // GetFileNameWithoutExtension returns null for a null path, so an unsaved project shows
        // "Untitled"; a dirty project gets a trailing bullet.
        string name = Path.GetFileNameWithoutExtension(projectPath) ?? "Untitled";
        projectName.Text = changed ? name + " •" : name;
        fileInfo.Text = "";
    }

    /// <summary>
    /// Call this after the document has been changed. currentSnapshot still holds the state from
    /// before the change, so it goes onto the undo list, and the new state is then cloned in its
    /// place. On the first call the snapshot is null and nothing is pushed.
    /// </summary>
    void RecordEdit()
    {
        // Any prepared job is discarded because it was built from the document before this change.
        stagedJob = null;
        if (currentSnapshot is not null)
        {
            PushEdit(undoHistory, currentSnapshot);
        }
        redoHistory.Clear();
        currentSnapshot = document.Clone();
        SyncHistoryButtons();
        SetDirty(true);
        RefreshJobControls();
        if (IsMetalmaster)
            RefreshFibrePreview();
    }

    /// <summary>
    /// Performs undo or redo depending on which list is passed as from. The current state goes onto
    /// the to list and the newest entry of from becomes the live document. It does nothing in
    /// preview mode or when from is empty.
    /// </summary>
    void RestoreEdit(List<DrawingDocument> from, List<DrawingDocument> to)
    {
        if (from.Count == 0 || canvas.PreviewMode)
            return;
        if (currentSnapshot is not null)
        {
            PushEdit(to, currentSnapshot);
        }
        // The active layer is kept across the swap when the restored document still has it.
        var layerId = canvas.ActiveLayerId;
        stagedJob = null;
        document = from[^1];
        from.RemoveAt(from.Count - 1);
        canvas.Document = document;
        RefreshLayers(layerId);
        // Cloned so that later edits to the live document cannot alter the snapshot that the next
        // RecordEdit or RestoreEdit pushes.
        currentSnapshot = document.Clone();
        SyncHistoryButtons();
        UpdateCanvasStatus();
        SetDirty(true);
        if (IsMetalmaster)
            RefreshFibrePreview();
    }
    static void PushEdit(List<DrawingDocument> history, DrawingDocument snapshot)
    {
        // History is capped at 20 entries; pushing onto a full list drops the oldest entry at
        // index 0.
        if (history.Count == 20)
            history.RemoveAt(0);
        history.Add(snapshot);
    }

    void SyncHistoryButtons()
    {
        // Disabled in preview, matching RestoreEdit, which refuses to run there.
        undo.Enabled = !canvas.PreviewMode && undoHistory.Count > 0;
        redo.Enabled = !canvas.PreviewMode && redoHistory.Count > 0;
    }

    void TogglePreview()
    {
        canvas.PreviewMode = !canvas.PreviewMode;
        pathPreview.Checked = canvas.PreviewMode;
        if (IsMetalmaster)
            RefreshFibrePreview();
        SyncHistoryButtons();
        SyncSelectionInspector();
        UpdateCanvasStatus();
    }

    void UpdateCanvasStatus()
    {
        // Shows the workspace size and zoom, for example "300 × 200 mm · 150 %".
        viewInfo.Text = $"{canvas.WorkspaceWidthMm:g} × {canvas.WorkspaceHeightMm:g} mm   ·   {canvas.Zoom:P0}";
        RefreshJobControls();
        if (!canvas.PreviewMode)
        {
            selectionInfo.ForeColor = Muted;
            selectionInfo.Text = canvas.Selection.Count switch
            {
                0 => document.Items.Count switch
                {
                    0 => "",
                    1 => "1 object",
                    _ => $"{document.Items.Count} objects"
                },
                1 => canvas.Selection[0].Kind + " selected",
                _ => $"{canvas.Selection.Count} selected"
            };
            return;
        }
        if (IsMetalmaster)
        {
            UpdateFibrePreviewStatus();
            return;
        }
        // Geometry preview counts only objects on visible, non-guide layers and warns in amber
        // when any of them extend beyond the bed.
        var visibleLayers = document.Layers.Where(layer => layer.Visible && layer.Mode != LayerMode.Guide)
            .Select(layer => layer.Id).ToHashSet();
        int paths = document.Items.Count(item => visibleLayers.Contains(item.LayerId));
        int outside = canvas.CountOutsideBed(visibleLayers);
        selectionInfo.ForeColor = outside == 0 ? Muted : Amber;
        selectionInfo.Text = outside == 0
            ? $"{paths} object(s) in geometry preview"
            : $"{outside} object(s) extend beyond the bed";
    }

    void SetTool(DrawingTool tool)
    {
        // The text tool opens the text editor first; cancelling leaves the current tool unchanged.
        if (tool == DrawingTool.Text)
        {
            var edited = ShowTextEditor(new TextSettings(
                canvas.TextToPlace, canvas.TextSizeMm, canvas.TextAlignmentToPlace, canvas.TextBoxWidthMm), false);
            if (edited is not { } text)
                return;
            canvas.TextToPlace = text.Content;
            canvas.TextSizeMm = text.SizeMm;
            canvas.TextAlignmentToPlace = text.Alignment;
            canvas.TextBoxWidthMm = text.BoxWidthMm;
        }
        // Choosing a tool leaves preview mode so that the canvas can be edited.
        if (canvas.PreviewMode)
            TogglePreview();
        canvas.Tool = tool;
        UpdateToolButtons();
        SyncSelectionInspector();
        canvas.Focus();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // A locked design turns off all of these shortcuts.
        if (designLocked)
            return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            case Keys.Control | Keys.N:
                NewProject();
                return true;
            case Keys.Control | Keys.O:
                OpenProject();
                return true;
            case Keys.Control | Keys.S:
                SaveProject();
                return true;
        }
        // Undo and redo are taken here only when the canvas has focus or none of the listed text
        // and number fields does, so those fields keep their own Ctrl+Z.
        if (canvas.Focused || !layerName.Focused && !speed.ContainsFocus && !power.ContainsFocus &&
            !passes.ContainsFocus && !selectionX.Focused && !selectionY.Focused &&
            !selectionWidth.Focused && !selectionHeight.Focused)
        {
            if (keyData == (Keys.Control | Keys.Z))
            {
                RestoreEdit(undoHistory, redoHistory);
                return true;
            }
            if (keyData is (Keys.Control | Keys.Y) or (Keys.Control | Keys.Shift | Keys.Z))
            {
                RestoreEdit(redoHistory, undoHistory);
                return true;
            }
        }
        // Single-key tool shortcuts apply only while the canvas has focus, so typing in other
        // controls is not captured.
        if (!canvas.Focused)
            return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            case Keys.V:
                SetTool(DrawingTool.Select);
                return true;
            case Keys.N:
                SetTool(DrawingTool.Nodes);
                return true;
            case Keys.I:
                ImportSvg();
                return true;
            case Keys.M:
                SetTool(DrawingTool.Rectangle);
                return true;
            case Keys.L:
                SetTool(DrawingTool.Ellipse);
                return true;
            case Keys.Oem5:
                SetTool(DrawingTool.Line);
                return true;
            case Keys.T:
                SetTool(DrawingTool.Text);
                return true;
            case Keys.H:
                SetTool(DrawingTool.Hand);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void AddTool(Control rail, DrawingTool tool, string label, string shortcut)
    {
        var button = ActionButton(label, () => SetTool(tool), label + " (" + shortcut + ")");
        SizeTool(button);
        // Registering the button lets UpdateToolButtons highlight it when its tool is active.
        toolButtons.Add(tool, button);
        rail.Controls.Add(button);
    }

    void UpdateToolButtons()
    {
        foreach (var (tool, button) in toolButtons)
        {
            button.BackColor = canvas.Tool == tool ? TealTint : Color.White;
            button.ForeColor = canvas.Tool == tool ? Teal : Ink;
        }
    }

    static void SizeTool(Button button)
    {
        button.AutoSize = false;
        button.Size = new Size(101, 32);
        button.Margin = new Padding(0, 0, 0, 4);
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Padding = new Padding(4, 0, 0, 0);
    }

    Button ActionButton(string title, Action action, string? hint = null)
    {
        var button = ButtonFor(title);
        button.Click += (_, _) => action();
        if (hint is not null)
            tooltip.SetToolTip(button, hint);
        return button;
    }

    static FlowLayoutPanel Row() => new()
    {
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = Padding.Empty
    };

    static Label TextLabel(string text, float size, Color color, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = color,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(0)
    };

    static Label Section(string text)
    {
        var label = TextLabel(text, 11, Ink, true);
        label.Margin = new Padding(0, 0, 0, 7);
        return label;
    }

    /// <summary>
    /// Inspector variant of Field with a 114 px label column and 32 px rows.
    /// </summary>
    static Control InspectorField(string name, Control field) => Field(name, field, InspectorContentWidth, 114, 32);

    /// <summary>
    /// Builds a two-column row: the label column has a fixed width and the field fills the rest.
    /// </summary>
    static Control Field(string name, Control field, int width = 231, int labelWidth = 100, int height = 35)
    {
        var row = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Width = width,
            Height = height,
            Margin = Padding.Empty
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var label = TextLabel(name, 9, Muted);
        label.Anchor = AnchorStyles.Left;
        field.Dock = DockStyle.Fill;
        field.Margin = new Padding(0, 3, 0, 3);
        row.Controls.Add(label, 0, 0);
        row.Controls.Add(field, 1, 0);
        return row;
    }

    static NumericUpDown Number(decimal minimum, decimal maximum, int decimals)
    {
        // Integer fields step by 1 and decimal fields by 0.5.
        return new NumericUpDown { Minimum = minimum, Maximum = maximum, DecimalPlaces = decimals, ThousandsSeparator = false,
            Increment = decimals == 0 ? 1 : .5m, TextAlign = HorizontalAlignment.Right };
    }
}
