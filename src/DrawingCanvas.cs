/*
 * Hosts a millimetre workspace (the bed) on which users draw, select, move, resize, node-edit,
 * align, arrange and place text and QR artwork held in a DrawingDocument. GetViewport,
 * GetViewScale and GetOrigin convert between client pixels and bed millimetres, and painting, hit
 * testing and every gesture share that conversion. A mouse press starts one gesture through
 * StartGesture, each move goes to UpdateGesture, and release either commits it and calls
 * ResetGesture or leaves CancelGesture to roll it back. Edits change items in place and then raise
 * DocumentChanged, while SetSelection raises SelectionChanged. Public editing methods refuse to
 * act in preview mode or while a gesture is running.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace BribeTor;

public sealed class DrawingCanvas : Control {
    /// <summary>
    /// Pixel sizes: RulerSize is the depth of the ruler strips that GetViewport insets the view by,
    /// and WorkspacePadding is the margin GetViewScale keeps around the bed at zoom 1.
    /// </summary>
    private const int RulerSize = 28, WorkspacePadding = 24, SelectionPadding = 4;
    private static readonly Color CanvasColor = Color.FromArgb(235, 239, 243);
    private static readonly Color WorkspaceEdge = Color.FromArgb(176, 189, 202);
    private static readonly Color MinorGridColor = Color.FromArgb(237, 241, 245);
    private static readonly Color MajorGridColor = Color.FromArgb(186, 199, 210);
    private static readonly Color SelectionColor = Color.FromArgb(8, 119, 101);

    private DrawingTool tool;
    private bool previewMode, showGrid = true, showRulers = true;
    /// <summary>
    /// zoom multiplies the fit-to-view scale, and SetZoom keeps it within 0.25 to 8. pan is a pixel
    /// offset that GetOrigin adds after centring the bed.
    /// </summary>
    private double zoom = 1;
    private PointF pan;
    /// <summary>
    /// Only one gesture runs at a time; OnMouseDown ignores presses while this is not None.
    /// </summary>
    private Gesture gesture = Gesture.None;
    /// <summary>
    /// OnMouseUp ends a gesture only when the released button matches this one, so a middle-button
    /// pan is not ended by a left release.
    /// </summary>
    private MouseButtons gestureButton = MouseButtons.None;
    /// <summary>
    /// dragStart is in client pixels and is used for panning; dragStartMm is the same press in bed
    /// millimetres and is used by every other gesture.
    /// </summary>
    private Point dragStart;
    private PointF dragStartMm;
    private PointF panStart;
    /// <summary>
    /// Clamped offset from the last Move update; a non-zero value at release means the document
    /// changed.
    /// </summary>
    private PointF movedBy;
    private RectangleF marquee;
    /// <summary>
    /// When set, the marquee result is added to the existing selection instead of replacing it.
    /// </summary>
    private bool addMarqueeSelection;
    /// <summary>
    /// Shape being drawn; it is not in the document until release, and then only if IsSubstantial
    /// accepts it.
    /// </summary>
    private DrawingItem? draft;
    private ResizeGesture? resizing;
    /// <summary>
    /// fibrePreview replaces the document drawing in preview mode; fibreEditorHatch is drawn
    /// beneath the items while editing.
    /// </summary>
    private LaserJobPlan? fibrePreview;
    private LaserJobPlan? fibreEditorHatch;
    private bool showFibreTravel;
    /// <summary>
    /// Node sizes are screen pixels and are divided by the view scale to get millimetres.
    /// </summary>
    private const float NodeHandleSize = 8, NodeHitRadius = 7;
    /// <summary>
    /// Resize handle sizes are pixels at 96 DPI and are scaled by the display DPI before use.
    /// </summary>
    private const float ResizeHandleSize = 8, MinimumHandleSpan = 28;
    private NodeDrag? nodeDrag;
    private DrawingDocument document = new();
    /// <summary>
    /// Order matters: SetSelection compares sequences, and TryGetSelectionGeometry starts its
    /// bounds union from the first entry.
    /// </summary>
    private readonly List<DrawingItem> selection = [];
    /// <summary>
    /// Snapshots taken when a Move gesture starts; every update and cancel is applied relative to
    /// these, and ResetGesture clears them.
    /// </summary>
    private readonly List<ItemPosition> startingPositions = [];

    public string TextToPlace { get; set; } = "";
    public double TextSizeMm { get; set; } = 14;
    public double WorkspaceWidthMm { get; private set; } = 500;
    public double WorkspaceHeightMm { get; private set; } = 300;
    /// <summary>
    /// The default document's first layer becomes the active layer.
    /// </summary>
    public DrawingCanvas() {
        ActiveLayerId = document.Layers[0].Id;
        // UserPaint with double buffering lets OnPaint draw everything itself, and Selectable plus
        // TabStop let the control take focus for the keys handled in OnKeyDown.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = CanvasColor; TabStop = true; AccessibleName = "Drawing workspace";
    }

    public event EventHandler? SelectionChanged, DocumentChanged, ViewChanged, TextEditRequested;
    public DrawingDocument Document {
        get => document;
        set {
            ArgumentNullException.ThrowIfNull(value);
            // The gesture is cancelled before the swap so that rollback writes to the old
            // document's items. The active layer falls back to Guid.Empty when the new document
            // has no layers.
            if (document == value) return; CancelGesture(); document = value; ActiveLayerId = document.Layers.FirstOrDefault()?.Id ?? Guid.Empty;
            // Items selected in the old document do not belong to the new one.
            ClearSelection(); Invalidate();
        }
    }
    /// <summary>
    /// Changing tools rolls back any half-finished draft, move or resize so it does not carry on
    /// under a different tool.
    /// </summary>
    public DrawingTool Tool { get => tool; set { if (tool != value) { CancelGesture(); tool = value; UpdateCursor(); Invalidate(); } } }
    public Guid ActiveLayerId { get; set; }
    public ParagraphAlignment TextAlignmentToPlace { get; set; }
    public double TextBoxWidthMm { get; set; }
    public IReadOnlyList<DrawingItem> Selection => selection.AsReadOnly();

    public void SetWorkspace(double width, double height) {
        // Accepts only finite sizes above 0 and up to 5000 on both axes; anything else throws.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width is <= 0 or > 5000 || height is <= 0 or > 5000)
            throw new ArgumentOutOfRangeException(nameof(width), "The controller reported an unsupported workspace size.");
        // Changes smaller than 0.0001 mm count as no change and keep the current view.
        if (Math.Abs(width - WorkspaceWidthMm) < .0001 && Math.Abs(height - WorkspaceHeightMm) < .0001) return;
        // A gesture's captured millimetre coordinates would not fit the new bed, so it is
        // cancelled, and the view is refitted to the new size.
        CancelGesture(); WorkspaceWidthMm = width; WorkspaceHeightMm = height; FitWorkspace();
    }

    public bool ShowGrid {
        get => showGrid;
        set {
            if (showGrid == value) return;
            showGrid = value;
            Invalidate();
        }
    }
    public bool ShowRulers {
        get => showRulers;
        set {
            if (showRulers == value) return;
            showRulers = value;
            Invalidate();
        }
    }

    public bool PreviewMode {
        get => previewMode;
        set {
            if (previewMode == value) return;
            // Entering or leaving preview discards the running gesture and restores what it had
            // moved.
            CancelGesture(); previewMode = value;
            UpdateCursor();
            Invalidate();
        }
    }

    internal LaserJobPlan? FibrePreview {
        get => fibrePreview;
        // Always repaints, even when the same plan is assigned again.
        set { fibrePreview = value; Invalidate(); }
    }

    internal LaserJobPlan? FibreEditorHatch {
        get => fibreEditorHatch;
        set { fibreEditorHatch = value; Invalidate(); }
    }

    internal bool ShowFibreTravel {
        get => showFibreTravel;
        set { if (showFibreTravel != value) { showFibreTravel = value; Invalidate(); } }
    }

    public double Zoom {
        get => zoom;
        // Zooms around the centre of the viewport, so that point keeps showing the same bed
        // position and SetZoom's clamp applies.
        set { var viewport = GetViewport(); SetZoom(value, new Point(viewport.Left + viewport.Width / 2, viewport.Top + viewport.Height / 2)); }
    }

    /// <summary>
    /// Zoom 1 with no pan shows the whole bed centred with WorkspacePadding around it.
    /// </summary>
    public void FitWorkspace() { zoom = 1; pan = PointF.Empty; NotifyViewChanged(); }
    public void ClearSelection() => SetSelection([]);

    /// <summary>
    /// True only for exactly one rectangle plus at least one text, with nothing else selected.
    /// </summary>
    public bool CanCenterSelectedText =>
        !previewMode && selection.Count >= 2 && selection.Count(item => item.Kind == DrawingKind.Rectangle) == 1 &&
        selection.All(item => item.Kind is DrawingKind.Rectangle or DrawingKind.Text);

    /// <summary>
    /// Moves every selected text together so that the union of their ink boxes is centred inside
    /// the one selected rectangle on the requested axes. Example: a rectangle from 10 mm with width
    /// 100 and ink from 30 mm with width 20 gives dx = 10 + (100 − 20) / 2 − 30 = 20, so the ink
    /// ends up spanning 50 to 70. Returns false when there is no ink or the move would leave the
    /// bed, and true without change when already centred.
    /// </summary>
    public bool CenterSelectedText(bool horizontal, bool vertical) {
        if (gesture != Gesture.None || !CanCenterSelectedText || !horizontal && !vertical) return false;
        var bed = GetItemBounds(selection.Single(item => item.Kind == DrawingKind.Rectangle));
        var targets = selection.Where(item => item.Kind == DrawingKind.Text).ToArray();
        ItemBounds? artwork = null;
        // Texts without measurable ink are left out of the extent but still move with the others
        // below.
        foreach (var target in targets) if (TryGetTextInkBounds(target, out var bounds)) artwork = artwork?.Union(bounds) ?? bounds;
        if (artwork is not { } extent) return false;
        var dx = horizontal ? bed.Left + (bed.Width - extent.Width) / 2 - extent.Left : 0;
        var dy = vertical ? bed.Top + (bed.Height - extent.Height) / 2 - extent.Top : 0;
        // Sub-0.0001 offsets are snapped to zero so that rounding noise neither blocks the bed
        // check nor raises a change event.
        if (Math.Abs(dx) < .0001) dx = 0;
        if (Math.Abs(dy) < .0001) dy = 0;
        // Only an axis that actually moves is checked against the bed, so ink already past one
        // edge does not block centring on the other axis.
        if (dx != 0 && !FitsWorkspace(extent.Left + dx, extent.Width, WorkspaceWidthMm) ||
            dy != 0 && !FitsWorkspace(extent.Top + dy, extent.Height, WorkspaceHeightMm)) return false;
        if (dx == 0 && dy == 0) return true;
        foreach (var target in targets) {
            target.X += dx;
            target.Y += dy;
        }
        NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Applies new text settings to the single selected text item. Returns false when validation
    /// fails, when nothing would change, or when the new settings produce no ink.
    /// </summary>
    public bool SetSelectedText(string text, double sizeMm, ParagraphAlignment alignment, double boxWidthMm) {
        if (gesture != Gesture.None || previewMode || selection is not [{ Kind: DrawingKind.Text } target] ||
            !DrawingDocument.IsValidText(text, sizeMm, alignment, boxWidthMm)) return false;
        var normalized = NormalizeParagraph(text);
        if (target.Text == normalized && target.TextSize == sizeMm && target.TextAlignment == alignment && target.TextBoxWidth == boxWidthMm) return false;
        // A clone is measured first, so settings that produce no ink leave the real item
        // untouched.
        var proposed = target.Clone();
        proposed.Text = normalized; proposed.TextSize = sizeMm; proposed.TextAlignment = alignment; proposed.TextBoxWidth = boxWidthMm;
        if (!TryGetTextInkBounds(proposed, out _)) return false;
        // Only these four properties are copied back; position and layer stay as they were.
        target.Text = proposed.Text; target.TextSize = proposed.TextSize; target.TextAlignment = proposed.TextAlignment; target.TextBoxWidth = proposed.TextBoxWidth;
        NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Treats each rectangle as a box that carries the artwork inside it, gathers artwork into
    /// groups by box, and asks DrawingAutoLayout.Arrange for one offset per group. Members of a
    /// group move by the same offset, so their relative layout is kept. With selectionOnly,
    /// unselected artwork outside selected boxes stays put and is passed as an obstacle. Arrange
    /// errors come back as the error message.
    /// </summary>
    public bool TryAutoLayout(double margin, double gap, bool selectionOnly, out string? error) {
        error = null;
        if (previewMode || gesture != Gesture.None) { error = "Return to the design canvas before arranging artwork."; return false; }
        var artwork = MeasureLayoutArtwork();
        HashSet<DrawingItem> selected = [.. selection];
        // Sorted by area from largest down, so Array.Find below picks the largest rectangle
        // containing an entry. With selectionOnly, only selected rectangles act as boxes.
        var boxes = artwork.Where(entry => entry.Item.Kind == DrawingKind.Rectangle && (!selectionOnly || selected.Contains(entry.Item))).OrderByDescending(entry => entry.Bounds.Width * entry.Bounds.Height).ToArray();
        List<(DrawingItem Item, LayoutArtwork Artwork)> targets = [];
        List<DrawingLayoutBounds> retained = [];
        foreach (var entry in artwork) {
            // Containment is inclusive, so a box rectangle always matches itself at least and
            // moves as its own group's carrier.
            var box = Array.Find(boxes, candidate => candidate.Bounds.Contains(entry.Bounds));
            if (selectionOnly && box is null && !selected.Contains(entry.Item)) { retained.Add(entry.Bounds.ForLayout()); continue; }
            targets.Add((box?.Item ?? entry.Item, entry));
        }
        if (targets.Count == 0) { error = selectionOnly ? "Select visible artwork on a Cut or Engrave layer." : "There is no visible artwork on a Cut or Engrave layer to arrange."; return false; }
        var groups = targets.GroupBy(target => target.Item).Select(group => {
            var members = group.ToArray();
            // A group's bounds are the union of its members' bounds, and that union is what
            // Arrange places.
            return (Items: members.Select(target => target.Artwork.Item).ToArray(), Bounds: members.Select(target => target.Artwork.Bounds).Aggregate((first, next) => first.Union(next)));
        }).ToArray();
        IReadOnlyList<DrawingPoint> placements;
        try { placements = DrawingAutoLayout.Arrange(groups.Select(group => group.Bounds.ForLayout()).ToArray(), WorkspaceWidthMm, WorkspaceHeightMm, margin, gap, retained); }
        catch (InvalidDataException exception) { error = exception.Message; return false; }
        bool changed = false;
        for (int index = 0; index < groups.Length; index++) {
            // Placements run parallel to groups and hold translation offsets, not absolute
            // positions.
            var (dx, dy) = placements[index];
            if (Math.Abs(dx) < .0001 && Math.Abs(dy) < .0001) continue;
            foreach (var item in groups[index].Items) TranslateItem(item, dx, dy);
            changed = true;
        }
        // All arranged artwork becomes selected, including boxed items that were not selected
        // before.
        SetSelection(targets.Select(target => target.Artwork.Item));
        if (changed) NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Builds one text item per string on a new, uniquely named engraving layer and places them
    /// through TryPlaceNewArtwork. It is all or nothing: the first invalid or inkless text returns
    /// an error before anything is added.
    /// </summary>
    public bool TryPlaceImportedText(IReadOnlyList<string> texts, double sizeMm, ParagraphAlignment alignment, double boxWidthMm, double margin, double gap, out string? error) {
        ArgumentNullException.ThrowIfNull(texts);
        error = null;
        if (previewMode || gesture != Gesture.None) { error = "Return to the design canvas before importing text."; return false; }
        if (texts.Count == 0) { error = "The import contains no text objects."; return false; }
        var layer = NewEngravingLayer("Imported text");
        List<DrawingItem> items = new(texts.Count);
        List<DrawingLayoutBounds> bounds = new(texts.Count);
        for (int index = 0; index < texts.Count; index++) {
            var text = texts[index];
            if (!DrawingDocument.IsValidText(text, sizeMm, alignment, boxWidthMm)) {
                error = $"Imported text object {index + 1} has invalid text or settings.";
                return false;
            }
            var item = new DrawingItem {
                Kind = DrawingKind.Text, LayerId = layer.Id, Text = NormalizeParagraph(text),
                TextSize = sizeMm, TextAlignment = alignment, TextBoxWidth = boxWidthMm
            };
            // The ink box measured at the item's initial position becomes its layout size;
            // TryPlaceNewArtwork then offsets the item by the placement returned for it.
            if (!TryGetTextInkBounds(item, out var entry)) {
                error = $"Imported text object {index + 1} has no visible characters.";
                return false;
            }
            items.Add(item);
            bounds.Add(entry.ForLayout());
        }
        return TryPlaceNewArtwork(layer, items, bounds, margin, gap, out error);
    }

    /// <summary>
    /// Collects bounds for items on visible layers that are not Guide layers. Items whose bounds
    /// have zero width and zero height are skipped, while a horizontal or vertical line, which is
    /// zero on only one axis, is kept.
    /// </summary>
    private IReadOnlyList<LayoutArtwork> MeasureLayoutArtwork() {
        HashSet<Guid> layerIds = [.. document.Layers.Where(layer => layer.Visible && layer.Mode != LayerMode.Guide).Select(layer => layer.Id)];
        List<LayoutArtwork> artwork = [];
        foreach (var item in document.Items.Where(item => layerIds.Contains(item.LayerId))) {
            var entry = GetItemBounds(item);
            if (entry.Width > 0 || entry.Height > 0) artwork.Add(new(item, entry));
        }
        return artwork;
    }

    public bool TryGetSelectionGeometry(out DrawingSelectionGeometry geometry) {
        geometry = default;
        if (selection.Count == 0 || previewMode) return false;
        var bounds = GetItemBounds(selection[0]);
        foreach (var item in selection.Skip(1)) bounds = bounds.Union(GetItemBounds(item));
        bool isText = selection.Any(item => item.Kind is DrawingKind.Text or DrawingKind.QrCode);
        bool isLine = selection is [{ Kind: DrawingKind.Line }];
        bool resizableBounds = !isText || bounds.Width > 0 && bounds.Height > 0;
        geometry = new(bounds.Left, bounds.Top, bounds.Width, bounds.Height, resizableBounds && bounds.Width > 0 || isLine,
            resizableBounds && bounds.Height > 0 || isLine, isText);
        return true;
    }

    /// <summary>
    /// Moves the whole selection so its union bounds start at the given x and y; a null argument
    /// keeps that axis. Returns false when nothing changes or when an axis that moves would leave
    /// the bed.
    /// </summary>
    public bool SetSelectionPosition(double? x, double? y) {
        if (gesture != Gesture.None || !TryGetSelectionGeometry(out var geometry)) return false;
        double newX = x ?? geometry.X, newY = y ?? geometry.Y;
        if (newX == geometry.X && newY == geometry.Y) return false;
        if (newX != geometry.X && !FitsWorkspace(newX, geometry.Width, WorkspaceWidthMm) ||
            newY != geometry.Y && !FitsWorkspace(newY, geometry.Height, WorkspaceHeightMm)) return false;
        double dx = newX - geometry.X, dy = newY - geometry.Y;
        foreach (var item in selection) TranslateItem(item, dx, dy);
        NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Polylines are positioned only by their points, and every other kind by X and Y.
    /// </summary>
    private static void TranslateItem(DrawingItem item, double dx, double dy) {
        if (item.Kind != DrawingKind.Polyline) { item.X += dx; item.Y += dy; return; }
        for (int index = 0; index < item.Points.Count; index++) {
            var point = item.Points[index];
            item.Points[index] = new(point.X + dx, point.Y + dy);
        }
    }

    /// <summary>
    /// Resizes the selection's union bounds to the requested size through DrawingResizeTransform.
    /// Example with aspect ratio kept: a 40 × 20 selection given width 80 gets scale 2 and becomes
    /// 80 × 40. When both sizes are given and their ratios differ, the call fails. A zero-size axis
    /// keeps scale 1.
    /// </summary>
    public bool SetSelectionSize(double? width, double? height) {
        if (gesture != Gesture.None || !TryGetSelectionGeometry(out var geometry)) return false;
        if (width.HasValue && !geometry.CanResizeWidth || height.HasValue && !geometry.CanResizeHeight) return false;
        double desiredWidth = width ?? geometry.Width, desiredHeight = height ?? geometry.Height;
        if (desiredWidth == geometry.Width && desiredHeight == geometry.Height) return false;
        double scaleX = geometry.Width == 0 ? 1 : desiredWidth / geometry.Width;
        double scaleY = geometry.Height == 0 ? 1 : desiredHeight / geometry.Height;
        if (geometry.KeepsAspectRatio) {
            double scale = width.HasValue ? scaleX : scaleY;
            if (width.HasValue && height.HasValue && Math.Abs(scaleX - scaleY) > .000001) return false;
            desiredWidth = geometry.Width * scale;
            desiredHeight = geometry.Height * scale;
        }
        // Shrinking is always allowed, even off the bed, but growth must fit from the current
        // origin.
        if (!FitsResize(geometry.X, desiredWidth, geometry.Width, WorkspaceWidthMm) ||
            !FitsResize(geometry.Y, desiredHeight, geometry.Height, WorkspaceHeightMm)) return false;
        var transform = DrawingResizeTransform.Capture(selection, ToResizeBounds(geometry));
        // Capture snapshots the items against their old bounds, and TryApply maps them into the
        // new box; a failed or no-op mapping returns false.
        if (!transform.TryApply(new(geometry.X, geometry.Y, geometry.X + desiredWidth, geometry.Y + desiredHeight)) || !transform.HasChanges) return false;
        NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Returns false when nothing is selected, when every item is already on that layer, or when no
    /// such layer exists.
    /// </summary>
    public bool SetSelectionLayer(Guid layerId) {
        if (gesture != Gesture.None || previewMode || selection.Count == 0 || selection.All(item => item.LayerId == layerId)) return false;
        var destination = document.Layers.Find(layer => layer.Id == layerId);
        if (destination is null) return false;
        foreach (var item in selection) item.LayerId = layerId;
        // Items moved to a hidden layer cannot be drawn or hit, so they are dropped from the
        // selection.
        if (!destination.Visible) ClearSelection();
        NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Inclusive bounds check. With a 500 mm limit, start 480 with size 20 fits, while start 481
    /// does not.
    /// </summary>
    private static bool FitsWorkspace(double start, double size, double limit) =>
        double.IsFinite(start) && double.IsFinite(size) && start >= 0 && size >= 0 && start + size <= limit;

    /// <summary>
    /// A size no larger than before passes without any position check; only growth must fit in the
    /// bed.
    /// </summary>
    private static bool FitsResize(double start, double size, double previousSize, double limit) =>
        size >= 0 && (size <= previousSize || FitsWorkspace(start, size, limit));

    /// <summary>
    /// Counts items on the given layers, visible or not, whose bounds are not fully inside the bed.
    /// Edges count as inside.
    /// </summary>
    public int CountOutsideBed(ISet<Guid> layerIds) {
        ArgumentNullException.ThrowIfNull(layerIds);
        var bed = new RectangleF(0, 0, (float)WorkspaceWidthMm, (float)WorkspaceHeightMm);
        return document.Items.Count(item => layerIds.Contains(item.LayerId) && !bed.Contains(GetBounds(item)));
    }

    public void DeleteSelection() {
        if (previewMode || selection.Count == 0) return;
        // A running move is rolled back before the items it holds are removed.
        CancelGesture();
        HashSet<DrawingItem> selected = [.. selection];
        int removed = document.Items.RemoveAll(selected.Contains);
        ClearSelection();
        if (removed > 0) NotifyDocumentChanged();
    }

    /// <summary>
    /// Painting order: background, bed shadow and white bed; then, in millimetre coordinates
    /// clipped to the bed, grid, fibre plan or items, draft and marquee; then, in pixels, the bed
    /// edge and node handles or selection box; rulers come last.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.Clear(CanvasColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        Rectangle viewport = GetViewport();
        float scale = GetViewScale(viewport);
        PointF origin = GetOrigin(viewport, scale);
        // The bed in client pixels, used for the shadow, fill, clip and edge.
        RectangleF bed = new(origin.X, origin.Y, (float)WorkspaceWidthMm * scale, (float)WorkspaceHeightMm * scale);
        var state = graphics.Save();
        graphics.SetClip(viewport);
        using (SolidBrush shadow = new(Color.FromArgb(27, 73, 81, 104))) graphics.FillRectangle(shadow, bed with { X = bed.X + 2, Y = bed.Y + 3 });
        graphics.FillRectangle(Brushes.White, bed);

        var worldState = graphics.Save();
        graphics.SetClip(bed, CombineMode.Intersect);
        // Maps millimetres to pixels as pixel = origin + mm × scale, so pen widths of 1 / scale
        // draw about one pixel wide.
        using (Matrix worldTransform = new(scale, 0, 0, scale, origin.X, origin.Y)) graphics.Transform = worldTransform;
        if (showGrid) DrawGrid(graphics, scale);
        // In preview without a plan, the else branch draws the document with guide and engrave
        // styling instead.
        if (previewMode && fibrePreview is not null) DrawFibrePreview(graphics, fibrePreview, scale);
        else {
            // The hatch plan is not moved along with items, so it is left out while a move, resize
            // or node drag changes their geometry.
            var editorHatch = (!previewMode && gesture is not (Gesture.Move or Gesture.Resize or Gesture.Node)) ? fibreEditorHatch : null;
            if (editorHatch is not null) DrawFibrePreview(graphics, editorHatch, scale, true);
            var layers = document.Layers.ToDictionary(layer => layer.Id);
            foreach (var item in document.Items) {
                // Items whose layer is missing or hidden are not drawn.
                if (!layers.TryGetValue(item.LayerId, out var owner) || !owner.Visible) continue;
                // In preview, Guide layers draw faded and dashed and Engrave layers draw filled;
                // Engrave items fade while the editor hatch is shown.
                DrawItem(graphics, item, LayerColor(owner), scale, previewMode && owner.Mode == LayerMode.Guide,
                    previewMode && owner.Mode == LayerMode.Engrave, editorHatch is not null && owner.Mode == LayerMode.Engrave);
            }
            // The draft is drawn last so it sits above existing items; it is drawn with normal
            // styling only.
            if (draft is not null && layers.TryGetValue(draft.LayerId, out var draftLayer))
                DrawItem(graphics, draft, LayerColor(draftLayer), scale, false, false, false);
        }
        if (!previewMode && gesture == Gesture.Marquee && !marquee.IsEmpty) {
            using SolidBrush fill = new(Color.FromArgb(24, SelectionColor));
            using Pen pen = new(SelectionColor, 1 / scale) { DashStyle = DashStyle.Dash };
            graphics.FillRectangle(fill, marquee); graphics.DrawRectangle(pen, marquee.X, marquee.Y, marquee.Width, marquee.Height);
        }
        graphics.Restore(worldState);
        // Drawn after the world state is restored, so the edge is a plain pixel line that the bed
        // clip does not cut.
        using (Pen edge = new(previewMode ? SelectionColor : WorkspaceEdge)) graphics.DrawRectangle(edge, bed.X, bed.Y, bed.Width, bed.Height);
        if (!previewMode) {
            if (tool == DrawingTool.Nodes) {
                var nodeState = graphics.Save();
                // Node handles need millimetre coordinates, while the selection box is computed in
                // client pixels.
                using (Matrix transform = new(scale, 0, 0, scale, origin.X, origin.Y)) graphics.Transform = transform;
                DrawNodeHandles(graphics, scale);
                graphics.Restore(nodeState);
            } else DrawSelectionBox(graphics, origin, scale);
        }
        graphics.Restore(state);
        // Drawn after the viewport clip is restored, because the rulers lie outside the viewport.
        if (showRulers) DrawRulers(graphics, viewport, origin, scale);
    }

    /// <summary>
    /// Draws a laser plan's strokes in their layers' preview colours, optionally with dashed travel
    /// moves and direction chevrons. In hatchOnly mode only hatch strokes are drawn, slightly
    /// translucent, with two-point strokes entirely outside the visible clip skipped; travel is
    /// never shown in that mode.
    /// </summary>
    private void DrawFibrePreview(Graphics graphics, LaserJobPlan plan, float scale, bool hatchOnly = false) {
        bool showTravel = showFibreTravel && !hatchOnly;
        if (showTravel) {
            using Pen travel = new(Color.FromArgb(145, 115, 125, 143), 1 / scale) { DashStyle = DashStyle.Dash };
            DrawingPoint? previous = null;
            foreach (var layer in plan.Layers) {
                foreach (var stroke in layer.Strokes) {
                    // A travel line joins each stroke's end to the next stroke's start, across
                    // layers, when the two points differ.
                    if (previous is { } lastPoint && lastPoint != stroke.Points[0]) DrawSegment(travel, lastPoint, stroke.Points[0]);
                    previous = stroke.Points[^1];
                }
            }
        }
        var visible = graphics.VisibleClipBounds;
        foreach (var layer in plan.Layers) {
            // ORing in the top byte forces full opacity on the layer's RGB preview colour.
            Color color = Color.FromArgb(unchecked((int)0xFF000000 | layer.PreviewColorRgb));
            using Pen cut = new(color, 1 / scale);
            using Pen hatch = new(hatchOnly ? Color.FromArgb(170, color) : color, Math.Min((float)(layer.Fibre?.HatchSpacingMm ?? 1), 1 / scale));
            foreach (var stroke in layer.Strokes) {
                if (hatchOnly && !stroke.IsHatch) continue;
                // Two-point strokes are drawn as single segments so they can be culled and given
                // chevrons; longer strokes become a polyline.
                if (stroke.Points.Count == 2) {
                    var from = stroke.Points[0];
                    var to = stroke.Points[1];
                    if (hatchOnly && (Math.Max(from.X, to.X) < visible.Left || Math.Min(from.X, to.X) > visible.Right ||
                                      Math.Max(from.Y, to.Y) < visible.Top || Math.Min(from.Y, to.Y) > visible.Bottom)) continue;
                    DrawSegment(stroke.IsHatch ? hatch : cut, from, to);
                    if (showTravel) {
                        // Mark-direction chevrons are drawn only on segments long enough to read on screen.
                        double dx = to.X - from.X, dy = to.Y - from.Y, length = Math.Sqrt(dx * dx + dy * dy);
                        // Example: a 10 mm segment at 3 px/mm is 30 px long and gets a chevron; at
                        // 2 px/mm it is 20 px and gets none.
                        if (length * scale >= 24) {
                            // Unit direction divided by scale, so multiplying by 5 or 2.5 gives
                            // that many screen pixels in millimetres.
                            double
                                ux = dx / length / scale,
                                uy = dy / length / scale;
                            // The apex sits 58% of the way along the segment, with the two arms
                            // reaching 5 px back and 2.5 px to each side.
                            DrawingPoint apex = new(from.X + dx * .58, from.Y + dy * .58), tail = new(apex.X - 5 * ux, apex.Y - 5 * uy);
                            DrawSegment(cut, new(tail.X - 2.5 * uy, tail.Y + 2.5 * ux), apex);
                            DrawSegment(cut, new(tail.X + 2.5 * uy, tail.Y - 2.5 * ux), apex);
                        }
                    }
                } else graphics.DrawLines(cut, stroke.Points.Select(point => new PointF((float)point.X, (float)point.Y)).ToArray());
            }
        }

        void DrawSegment(Pen pen, DrawingPoint from, DrawingPoint to) =>
            graphics.DrawLine(pen, (float)from.X, (float)from.Y, (float)to.X, (float)to.Y);
    }

    /// <summary>
    /// Routes a press in the viewport to one gesture. Presses on the rulers and presses during a
    /// gesture are ignored.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        Rectangle viewport = GetViewport();
        if (!viewport.Contains(e.Location) || gesture != Gesture.None) return;
        Focus();
        // Panning works in preview mode too, with the middle button or with the Hand tool.
        if (e.Button is MouseButtons.Middle || e.Button == MouseButtons.Left && tool == DrawingTool.Hand) {
            panStart = pan; StartGesture(Gesture.Pan, e.Location, e.Button); return;
        }
        if (previewMode || e.Button != MouseButtons.Left) return;
        PointF point = ToWorkspace(e.Location);
        var modifiers = ModifierKeys;
        bool additive = (modifiers & (Keys.Control | Keys.Shift)) != 0;
        if (tool == DrawingTool.Nodes) { BeginNodeEdit(e.Location, point); return; }
        // Holding Ctrl skips the resize handles, so a Ctrl-click over a handle reaches selection
        // instead.
        if (tool == DrawingTool.Select && (modifiers & Keys.Control) == 0 && TryBeginResize(e.Location)) return;
        if (!InsideWorkspace(point)) {
            // A plain click off the bed with Select clears the selection; a Ctrl or Shift click
            // keeps it.
            if (tool == DrawingTool.Select && !additive) ClearSelection();
            return;
        }
        if (tool == DrawingTool.Select) { BeginSelection(e.Location, point, additive); return; }
        // Draws on the active layer if it is visible, otherwise on the first visible layer; with
        // no visible layer, nothing is drawn.
        DrawingLayer? layer = document.Layers.FirstOrDefault(layer => layer.Id == ActiveLayerId && layer.Visible) ?? document.Layers.FirstOrDefault(layer => layer.Visible);
        if (layer is null) return;
        if (tool == DrawingTool.Text) { PlaceText(point, layer.Id); return; }
        // Only Rectangle, Ellipse and Line start a draft here; any other tool reaching this point
        // throws.
        var kind = tool switch { DrawingTool.Rectangle => DrawingKind.Rectangle, DrawingTool.Ellipse => DrawingKind.Ellipse, DrawingTool.Line => DrawingKind.Line, _ => throw new InvalidOperationException("Choose a drawing tool.") };
        // The draft starts at the press point with zero size, and UpdateDraft grows it.
        draft = new() { Kind = kind, X = point.X, Y = point.Y, LayerId = layer.Id };
        StartGesture(Gesture.Draw, e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        // Without a gesture, movement only updates the hover cursor, such as a resize or node
        // cursor.
        if (gesture == Gesture.None) { UpdateCursor(e.Location); return; }
        UpdateGesture(e.Location);
    }
    /// <summary>
    /// Opens the topmost visible text under the pointer for editing by selecting it alone and
    /// raising TextEditRequested.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        base.OnMouseDoubleClick(e);
        if (previewMode || tool != DrawingTool.Select || e.Button != MouseButtons.Left || !GetViewport().Contains(e.Location)) return;
        var position = ToWorkspace(e.Location);
        if (!InsideWorkspace(position)) return;
        // 5 screen pixels converted to millimetres.
        float tolerance = 5 / GetViewScale(GetViewport());
        var text = VisibleItems().Reverse().FirstOrDefault(item => item.Kind == DrawingKind.Text && HitTest(item, position, tolerance));
        if (text is null) return;
        // The second press of the double-click has already started a gesture in OnMouseDown;
        // cancelling it restores anything that gesture moved.
        CancelGesture();
        SetSelection([text]);
        TextEditRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies the current pointer position to the running gesture. Offsets are always measured
    /// from the press point, not from the previous move, so each update replaces the last one.
    /// </summary>
    private void UpdateGesture(Point point) {
        PointF position = ToWorkspace(point);
        switch (gesture) {
            case Gesture.Pan:
                // Panning works in pixels so the bed follows the pointer exactly, whatever the
                // zoom.
                pan = new(panStart.X + point.X - dragStart.X, panStart.Y + point.Y - dragStart.Y);
                NotifyViewChanged(); break;
            // Draft corners are clamped to the bed.
            case Gesture.Draw: UpdateDraft(ClampWorkspace(position)); break;
            case Gesture.Move: movedBy = TranslateItems(startingPositions, position.X - dragStartMm.X, position.Y - dragStartMm.Y); break;
            case Gesture.Resize: resizing?.Apply(position.X - dragStartMm.X, position.Y - dragStartMm.Y, WorkspaceWidthMm, WorkspaceHeightMm, (ModifierKeys & Keys.Shift) != 0); break;
            case Gesture.Node: UpdateNodeGesture(position); break;
            case Gesture.Marquee: marquee = NormalizedRectangle(dragStartMm, ClampWorkspace(position)); break;
        }
        Invalidate();
    }

    /// <summary>
    /// Finishes a gesture on release of its starting button: it takes one last update at the
    /// release point, commits the result, and resets gesture state.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (gesture == Gesture.None || e.Button != gestureButton) return;
        Gesture finished = gesture;
        UpdateGesture(e.Location);
        // The gesture is set to None before releasing capture, so OnMouseCaptureChanged's
        // CancelGesture call finds nothing to undo.
        gesture = Gesture.None; Capture = false;
        if (finished == Gesture.Draw && draft is not null && IsSubstantial(draft)) AddItem(draft);
        if (finished == Gesture.Move && movedBy != PointF.Empty) NotifyDocumentChanged();
        if (finished == Gesture.Resize && (resizing?.Changed ?? false)) NotifyDocumentChanged();
        if (finished == Gesture.Node) CompleteNodeGesture();
        // A marquee smaller than 0.01 mm on either side is treated as a click and changes nothing
        // further.
        if (finished == Gesture.Marquee && marquee.Width >= .01 && marquee.Height >= .01) {
            // Only items whose bounds lie fully inside the marquee are hit.
            var hits = VisibleItems().Where(item => marquee.Contains(GetBounds(item)));
            SetSelection(addMarqueeSelection ? selection.Concat(hits) : hits);
        }
        ResetGesture();
    }
    /// <summary>
    /// Losing capture in the middle of a gesture cancels it and rolls its changes back.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) CancelGesture(); }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (gesture != Gesture.None) return;
        // One notch (delta 120) multiplies zoom by 1.15, and two multiply it by about 1.32; the
        // point under the pointer stays fixed.
        SetZoom(zoom * Math.Pow(1.15, e.Delta / 120.0), e.Location);
    }
    /// <summary>
    /// These keys are claimed as input so OnKeyDown receives them instead of the form handling
    /// them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) switch { Keys.Escape or Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Delete => true, _ => base.IsInputKey(keyData) };
    /// <summary>
    /// Escape cancels a gesture, or clears the selection when there is none. Delete removes the
    /// selection, and Ctrl+A selects every visible item. Arrow keys nudge the selection by 1 mm, or
    /// 10 mm with Shift, clamped to the bed.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) { if (gesture != Gesture.None) CancelGesture(); else ClearSelection(); e.Handled = true; }
        else if (!previewMode && e.KeyCode == Keys.Delete) { DeleteSelection(); e.Handled = true; }
        else if (!previewMode && e.Control && e.KeyCode == Keys.A) { SetSelection(VisibleItems()); e.Handled = true; }
        else if (!previewMode && gesture == Gesture.None && selection.Count > 0) {
            float step = e.Shift ? 10 : 1;
            PointF delta = e.KeyCode switch { Keys.Left => new(-step, 0), Keys.Right => new(step, 0), Keys.Up => new(0, -step), Keys.Down => new(0, step), _ => PointF.Empty };
            if (delta != PointF.Empty) {
                // Fresh snapshots are taken for each key press because ItemPosition applies
                // offsets from its snapshot, not cumulatively.
                var starts = selection.Select(item => new ItemPosition(item, GetBounds(item))).ToList();
                if (TranslateItems(starts, delta.X, delta.Y) != PointF.Empty) NotifyDocumentChanged();
                e.Handled = true;
            }
        }
        // Handled keys are also suppressed so no KeyPress follows.
        if (e.Handled) e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Handles a Select-tool press on the bed: it picks the topmost item under the pointer, changes
    /// the selection, and starts either a move of the whole selection or a marquee.
    /// </summary>
    private void BeginSelection(Point clientPoint, PointF position, bool additive) {
        float tolerance = 5 / GetViewScale(GetViewport());
        // Items later in the document are drawn on top, so the reversed order tests them first.
        var candidates = VisibleItems().Reverse();
        var hit = candidates.FirstOrDefault(item => HitTest(item, position, tolerance));
        // An additive click on an already selected rectangle prefers a text under the pointer, so
        // text inside a selected frame can be added instead of toggling the frame off.
        if (additive && hit?.Kind == DrawingKind.Rectangle && selection.Contains(hit)) hit = candidates.FirstOrDefault(item => item.Kind == DrawingKind.Text && HitTest(item, position, tolerance)) ?? hit;
        if (hit is null) {
            // Clicking empty bed starts a marquee; without modifiers the old selection is cleared
            // first.
            addMarqueeSelection = additive; if (!additive) ClearSelection();
            marquee = RectangleF.Empty; StartGesture(Gesture.Marquee, clientPoint); return;
        }
        // An additive click on a selected item removes it and starts no move.
        if (additive && selection.Contains(hit)) { SetSelection(selection.Where(item => item != hit)); return; }
        if (additive) SetSelection(selection.Append(hit));
        else if (!selection.Contains(hit)) SetSelection([hit]);
        startingPositions.AddRange(selection.Select(item => new ItemPosition(item, GetBounds(item))));
        StartGesture(Gesture.Move, clientPoint);
    }

    /// <summary>
    /// Places the configured text at the click point, shifting it so its ink lies inside the bed.
    /// Example: on a 500 mm bed, ink ending at 520 moves X left by 20. Invalid text, text without
    /// ink, or ink larger than the bed is silently not placed.
    /// </summary>
    private void PlaceText(PointF origin, Guid layerId) {
        if (!DrawingDocument.IsValidText(TextToPlace, TextSizeMm, TextAlignmentToPlace, TextBoxWidthMm)) return;
        var item = new DrawingItem { Kind = DrawingKind.Text, LayerId = layerId, Text = NormalizeParagraph(TextToPlace), TextSize = TextSizeMm, TextAlignment = TextAlignmentToPlace, TextBoxWidth = TextBoxWidthMm, X = origin.X, Y = origin.Y };
        if (!TryGetTextInkBounds(item, out var bounds) || bounds.Width > WorkspaceWidthMm || bounds.Height > WorkspaceHeightMm) return;
        if (bounds.Left < 0) item.X -= bounds.Left;
        else if (bounds.Right > WorkspaceWidthMm) item.X -= bounds.Right - WorkspaceWidthMm;
        if (bounds.Top < 0) item.Y -= bounds.Top;
        else if (bounds.Bottom > WorkspaceHeightMm) item.Y -= bounds.Bottom - WorkspaceHeightMm;
        AddItem(item);
    }

    /// <summary>
    /// CRLF is replaced first so a Windows line break becomes one newline, not two; any lone CR
    /// then becomes a newline as well.
    /// </summary>
    private static string NormalizeParagraph(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
    /// <summary>
    /// The active layer follows the new item, and the item becomes the only selection.
    /// </summary>
    private void AddItem(DrawingItem item) { document.Items.Add(item); ActiveLayerId = item.LayerId; SetSelection([item]); NotifyDocumentChanged(); }

    private void StartGesture(Gesture next, Point at, MouseButtons button = MouseButtons.Left) {
        gesture = next; gestureButton = button;
        // Capturing the mouse keeps moves and the release arriving even when the pointer leaves
        // the control.
        dragStart = at; dragStartMm = ToWorkspace(at); Capture = true; UpdateCursor();
    }
    /// <summary>
    /// Rolls back the running gesture. Moved items return to their snapshots, resized items are
    /// restored through the transform, and a node drag is reverted; then all gesture state is
    /// cleared.
    /// </summary>
    private void CancelGesture() {
        if (gesture == Gesture.None) return;
        if (gesture == Gesture.Move) foreach (var item in startingPositions) item.Apply(0, 0);
        if (gesture == Gesture.Resize) resizing?.Restore();
        if (gesture == Gesture.Node) CancelNodeGesture();
        gesture = Gesture.None; Capture = false; ResetGesture();
    }
    private void ResetGesture() {
        // nodeDrag is not cleared here; CompleteNodeGesture and CancelNodeGesture handle it.
        draft = null; resizing = null; marquee = RectangleF.Empty; movedBy = PointF.Empty; startingPositions.Clear();
        UpdateCursor();
        Invalidate();
    }
    private void UpdateDraft(PointF point) {
        if (draft is null) return;
        // Lines keep a signed width and height, so the end follows the pointer in any direction
        // from the press point.
        if (draft.Kind == DrawingKind.Line) { draft.Width = point.X - dragStartMm.X; draft.Height = point.Y - dragStartMm.Y; return; }
        // Other shapes are normalised so X and Y are the top-left corner and the size is never
        // negative.
        RectangleF box = NormalizedRectangle(dragStartMm, point);
        draft.X = box.X; draft.Y = box.Y; draft.Width = box.Width; draft.Height = box.Height;
    }
    /// <summary>
    /// Lines need 0.2 mm on at least one axis, while boxes and ellipses need 0.2 mm on both.
    /// </summary>
    private static bool IsSubstantial(DrawingItem item) => item.Kind == DrawingKind.Line ? Math.Abs(item.Width) >= .2 || Math.Abs(item.Height) >= .2 : item.Width >= .2 && item.Height >= .2;
    /// <summary>
    /// Moves every snapshot by one shared offset clamped against the group's union bounds, so the
    /// group keeps its layout and stays on the bed. Returns the offset actually applied.
    /// </summary>
    private PointF TranslateItems(List<ItemPosition> positions, float dx, float dy) {
        if (positions.Count == 0) return PointF.Empty;
        RectangleF group = positions[0].Bounds;
        foreach (var position in positions.Skip(1)) group = RectangleF.Union(group, position.Bounds);
        dx = ClampMovement(dx, group.Left, group.Right, (float)WorkspaceWidthMm);
        dy = ClampMovement(dy, group.Top, group.Bottom, (float)WorkspaceHeightMm);
        foreach (var position in positions) position.Apply(dx, dy);
        return new(dx, dy);
    }
    private static float ClampMovement(float request, float start, float end, float limit) {
        // Example on a 500 mm bed: a group from 10 to 490 may move between −10 and +10. A group
        // already starting at −5 gets minimum 0, so it cannot move further out, but nothing pulls
        // it back in.
        float minimum = Math.Min(0, -start), maximum = Math.Max(0, limit - end);
        return Math.Clamp(request, minimum, maximum);
    }

    /// <summary>
    /// Items come in document order, which is also the drawing order, so the last item is on top.
    /// </summary>
    private IEnumerable<DrawingItem> VisibleItems() {
        HashSet<Guid> visibleLayers = [.. document.Layers.Where(layer => layer.Visible).Select(layer => layer.Id)];
        return document.Items.Where(item => visibleLayers.Contains(item.LayerId));
    }
    private void SetSelection(IEnumerable<DrawingItem> items) {
        var next = items.Distinct().ToList();
        // An identical sequence in the same order raises no event and causes no repaint.
        if (selection.SequenceEqual(next)) return;
        selection.Clear(); selection.AddRange(next);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }
    private void NotifyDocumentChanged() { Invalidate(); DocumentChanged?.Invoke(this, EventArgs.Empty); }
    private void NotifyViewChanged() { Invalidate(); ViewChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Cursor priority: panning or the Hand tool, then the Nodes tool, then a resize handle that is
    /// active or under the pointer, then a cursor chosen by tool.
    /// </summary>
    private void UpdateCursor(Point? clientPoint = null) {
        if (gesture == Gesture.Pan || tool == DrawingTool.Hand) { Cursor = Cursors.Hand; return; }
        if (!previewMode && tool == DrawingTool.Nodes) { Cursor = GetNodeCursor(clientPoint); return; }
        if (!previewMode && tool == DrawingTool.Select &&
            (resizing?.Handle ?? (clientPoint is { } point ? FindResizeHandle(point) : null)) is { } handle) { Cursor = ResizeCursor(handle); return; }
        Cursor = previewMode || tool == DrawingTool.Select ? Cursors.Default : tool == DrawingTool.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private Rectangle GetViewport() {
        int workspaceInset = showRulers ? RulerSize : 0;
        // The area right of and below the rulers; Math.Max keeps its size from going negative when
        // the control is smaller than the rulers.
        return Rectangle.FromLTRB(workspaceInset, workspaceInset, Math.Max(workspaceInset, ClientSize.Width), Math.Max(workspaceInset, ClientSize.Height));
    }
    /// <summary>
    /// Pixels per millimetre. Example: a 1000 × 600 viewport with a 500 × 300 bed gives min(952 /
    /// 500, 552 / 300) = 1.84, times zoom.
    /// </summary>
    private float GetViewScale(Rectangle viewport) => (float)(Math.Min(Math.Max(1, viewport.Width - 2 * WorkspacePadding) / WorkspaceWidthMm, Math.Max(1, viewport.Height - 2 * WorkspacePadding) / WorkspaceHeightMm) * zoom);
    /// <summary>
    /// Centres the scaled bed in the viewport and then adds the pixel pan.
    /// </summary>
    private PointF GetOrigin(Rectangle viewport, float scale) => new(viewport.Left + (viewport.Width - (float)WorkspaceWidthMm * scale) / 2 + pan.X, viewport.Top + (viewport.Height - (float)WorkspaceHeightMm * scale) / 2 + pan.Y);
    /// <summary>
    /// Inverse of the paint transform: (pixel − origin) / scale.
    /// </summary>
    private PointF ToWorkspace(Point point) { Rectangle viewport = GetViewport(); float scale = GetViewScale(viewport); var origin = GetOrigin(viewport, scale); return new((point.X - origin.X) / scale, (point.Y - origin.Y) / scale); }
    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private bool InsideWorkspace(PointF point) => point.X >= 0 && point.Y >= 0 && point.X <= WorkspaceWidthMm && point.Y <= WorkspaceHeightMm;
    private PointF ClampWorkspace(PointF point) => new(Math.Clamp(point.X, 0, (float)WorkspaceWidthMm), Math.Clamp(point.Y, 0, (float)WorkspaceHeightMm));
    /// <summary>
    /// Changes zoom while keeping the bed point under the anchor pixel still. Non-finite values are
    /// ignored, the value is clamped to 0.25 to 8, and changes under 0.0001 are skipped.
    /// </summary>
    private void SetZoom(double value, Point anchor) {
        if (!double.IsFinite(value)) return;
        double clamped = Math.Clamp(value, .25, 8); if (Math.Abs(clamped - zoom) < .0001) return;
        // The millimetre position under the anchor is read with the old zoom, before zoom changes.
        var before = ToWorkspace(anchor); zoom = clamped; var viewport = GetViewport(); float after = GetViewScale(viewport);
        var origin = GetOrigin(viewport, after);
        // GetOrigin adds pan, so pan compensates for the change in base centering too—not merely in zoom.
        pan.X += anchor.X - origin.X - before.X * after; pan.Y += anchor.Y - origin.Y - before.Y * after;
        NotifyViewChanged();
    }
    /// <summary>
    /// Major grid sections are 10 mm on beds up to 150 mm wide and 100 mm on wider beds.
    /// </summary>
    private int GridSectionMillimetres => WorkspaceWidthMm <= 150 ? 10 : 100;
    private void DrawGrid(Graphics graphics, float scale) {
        int sectionMm = GridSectionMillimetres, step = sectionMm / 10, minorStep = step * scale < 6 ? sectionMm : step;
        using Pen minor = new(MinorGridColor, 1 / scale), major = new(MajorGridColor, 1.3f / scale);
        // Lines at 0 and at the far edge are skipped; the bed edge covers them.
        for (int value = minorStep; value < WorkspaceWidthMm; value += minorStep) graphics.DrawLine(value % sectionMm == 0 ? major : minor, value, 0, value, (float)WorkspaceHeightMm);
        for (int value = minorStep; value < WorkspaceHeightMm; value += minorStep) graphics.DrawLine(value % sectionMm == 0 ? major : minor, 0, value, (float)WorkspaceWidthMm, value);
    }
    private void DrawRulers(Graphics graphics, Rectangle viewport, PointF origin, float scale) {
        using SolidBrush fill = new(Color.FromArgb(247, 249, 253)), text = new(Color.FromArgb(80, 91, 110));
        using Pen line = new(WorkspaceEdge);
        using Font font = new("Segoe UI", 8.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        graphics.FillRectangle(fill, 0, 0, ClientSize.Width, RulerSize);
        graphics.FillRectangle(fill, 0, RulerSize, RulerSize, Math.Max(0, ClientSize.Height - RulerSize));
        graphics.DrawLine(line, 0, RulerSize - 1, ClientSize.Width, RulerSize - 1);
        graphics.DrawLine(line, RulerSize - 1, 0, RulerSize - 1, ClientSize.Height);
        graphics.DrawString("mm", font, text, 4, 6);
        // Ticks fall every 10 mm when that is at least 5 px, otherwise once per section. Labels
        // fall every section when a section is at least 27 px, otherwise every other section.
        int smallStep = 10 * scale >= 5 ? 10 : GridSectionMillimetres;
        int labelStep = GridSectionMillimetres * scale >= RulerSize - 1 ? GridSectionMillimetres : GridSectionMillimetres * 2;
        for (int value = 0; value <= WorkspaceWidthMm; value += smallStep) {
            float screen = origin.X + value * scale; if (screen < viewport.Left || screen > viewport.Right) continue;
            bool label = value % labelStep == 0;
            graphics.DrawLine(line, screen, RulerSize - 1, screen, RulerSize - (label ? 8 : 4));
            // Labels that would run past the viewport's right edge are dropped.
            if (label && screen + 19 <= viewport.Right) graphics.DrawString(value.ToString(System.Globalization.CultureInfo.InvariantCulture), font, text, screen + 2, 5);
        }
        for (int value = 0; value <= WorkspaceHeightMm; value += smallStep) {
            float screen = origin.Y + value * scale; if (screen < viewport.Top || screen > viewport.Bottom) continue;
            bool label = value % labelStep == 0; graphics.DrawLine(line, RulerSize - 1, screen, RulerSize - (label ? 7 : 4), screen);
            if (label && screen + 10 <= viewport.Bottom) graphics.DrawString(value.ToString(System.Globalization.CultureInfo.InvariantCulture), font, text, 3, screen + 1);
        }
    }
    /// <summary>
    /// Accepts only "#" followed by six hex digits, forced to full opacity; anything else falls
    /// back to SelectionColor.
    /// </summary>
    private static Color LayerColor(DrawingLayer layer) => layer.Color is { Length: 7 } color && color[0] == '#' && int.TryParse(color.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int value) ? Color.FromArgb(unchecked((int)0xFF000000 | value)) : SelectionColor;
    /// <summary>
    /// Draws one item in millimetre coordinates. Guide items are faded, thinner and dashed; filled
    /// adds a translucent fill to rectangles, ellipses and closed polylines; editorHatch fades text
    /// and QR codes so the hatch shows through.
    /// </summary>
    private static void DrawItem(Graphics graphics, DrawingItem item, Color color, float scale, bool guide, bool filled, bool editorHatch = false) {
        if (guide) color = Color.FromArgb(80, color);
        using Pen pen = new(color, (guide ? 1f : 1.65f) / scale) { LineJoin = LineJoin.Round };
        using SolidBrush brush = new(Color.FromArgb(100, color));
        if (guide) pen.DashStyle = DashStyle.Dash;
        var box = new RectangleF((float)item.X, (float)item.Y, (float)item.Width, (float)item.Height);
        switch (item.Kind) {
            case DrawingKind.Rectangle: if (filled) graphics.FillRectangle(brush, box); graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height); break;
            case DrawingKind.Ellipse: if (filled) graphics.FillEllipse(brush, box); graphics.DrawEllipse(pen, box); break;
            // Lines run from X, Y to X + Width, Y + Height, so a negative size points up or left.
            case DrawingKind.Line: graphics.DrawLine(pen, box.X, box.Y, box.Right, box.Bottom); break;
            case DrawingKind.Text:
                using (var path = DrawingTextLayout.CreatePath(item)) {
                    using SolidBrush textBrush = new(editorHatch ? Color.FromArgb(45, color) : color);
                    // Text is always drawn as a filled path of its glyph outlines, never stroked.
                    if (path.PointCount > 0) graphics.FillPath(textBrush, path);
                }
                break;
            case DrawingKind.QrCode:
                DrawQrCode(graphics, item, editorHatch ? Color.FromArgb(45, color) : color, box);
                break;
            // Polylines with fewer than two points draw nothing, and closing needs at least three.
            case DrawingKind.Polyline: if (item.Points.Count >= 2) {
                var points = item.Points.Select(point => new PointF((float)point.X, (float)point.Y)).ToArray();
                if (item.Closed && points.Length >= 3) { if (filled) graphics.FillPolygon(brush, points); graphics.DrawPolygon(pen, points); }
                else graphics.DrawLines(pen, points);
            } break;
        }
    }
    private static RectangleF GetBounds(DrawingItem item) {
        var entry = GetItemBounds(item);
        return RectangleF.FromLTRB((float)entry.Left, (float)entry.Top, (float)entry.Right, (float)entry.Bottom);
    }

    /// <summary>
    /// Bounds in millimetres. Text uses its ink box, or a zero-size box at X, Y when it has none.
    /// Polylines use their points. Other kinds normalise a possibly negative width and height, as
    /// lines have.
    /// </summary>
    private static ItemBounds GetItemBounds(DrawingItem item) {
        if (item.Kind == DrawingKind.Text) return TryGetTextInkBounds(item, out var textBounds) ? textBounds : new(item.X, item.Y, item.X, item.Y);
        if (item.Kind == DrawingKind.Polyline) {
            if (item.Points.Count == 0) return new(item.X, item.Y, item.X, item.Y);
            return new(item.Points.Min(point => point.X), item.Points.Min(point => point.Y),
                item.Points.Max(point => point.X), item.Points.Max(point => point.Y));
        }
        return new(Math.Min(item.X, item.X + item.Width), Math.Min(item.Y, item.Y + item.Height),
            Math.Max(item.X, item.X + item.Width), Math.Max(item.Y, item.Y + item.Height));
    }

    /// <summary>
    /// Measures the ink box of the text's layout path. It fails for an empty path, a box with zero
    /// width or height, or non-finite edges; bounds may already be filled in when it fails.
    /// </summary>
    private static bool TryGetTextInkBounds(DrawingItem item, out ItemBounds bounds) {
        bounds = default;
        using var path = DrawingTextLayout.CreatePath(item);
        if (path.PointCount == 0) return false;
        var box = path.GetBounds();
        bounds = new(box.Left, box.Top, box.Right, box.Bottom);
        return box.Width > 0 && box.Height > 0 && double.IsFinite(bounds.Left) && double.IsFinite(bounds.Top) &&
               double.IsFinite(bounds.Right) && double.IsFinite(bounds.Bottom);
    }

    private readonly record struct ItemBounds(double Left, double Top, double Right, double Bottom) {
        public double Width => Right - Left;
        public double Height => Bottom - Top;
        /// <summary>
        /// Inclusive on every edge, so a box contains itself.
        /// </summary>
        public bool Contains(ItemBounds other) => Left <= other.Left && Top <= other.Top && Right >= other.Right && Bottom >= other.Bottom;
        public DrawingLayoutBounds ForLayout() => new(Left, Top, Right, Bottom);
        public ItemBounds Union(ItemBounds other) => new(Math.Min(Left, other.Left), Math.Min(Top, other.Top), Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
    }

    /// <summary>
    /// Lines and polylines hit within tolerance of a segment; a closed polyline also tests its
    /// closing segment. Other kinds hit inside their bounds inflated by tolerance, and ellipses
    /// must also fall inside the ellipse inscribed in that inflated box. A polyline with a single
    /// point is never hit.
    /// </summary>
    private static bool HitTest(DrawingItem item, PointF point, float tolerance) {
        if (item.Kind == DrawingKind.Line) return NearSegment(point, item.X, item.Y, item.X + item.Width, item.Y + item.Height, tolerance);
        if (item.Kind == DrawingKind.Polyline) {
            for (int index = 1; index < item.Points.Count; index++) if (NearSegment(point, item.Points[index - 1], item.Points[index], tolerance)) return true;
            return item.Closed && item.Points.Count > 2 && NearSegment(point, item.Points[^1], item.Points[0], tolerance);
        }
        var box = GetBounds(item); box.Inflate(tolerance, tolerance);
        if (!box.Contains(point)) return false;
        if (item.Kind != DrawingKind.Ellipse) return true;
        double ox = (point.X - (box.Left + box.Width / 2)) / (box.Width / 2), oy = (point.Y - (box.Top + box.Height / 2)) / (box.Height / 2);
        return ox * ox + oy * oy <= 1;
    }

    private static bool NearSegment(PointF point, DrawingPoint start, DrawingPoint end, float tolerance) => NearSegment(point, start.X, start.Y, end.X, end.Y, tolerance);

    private static bool NearSegment(PointF point, double startX, double startY, double endX, double endY, float tolerance) {
        double dx = endX - startX, dy = endY - startY, length = dx * dx + dy * dy;
        // The projection onto the segment is clamped to its ends, and a zero-length segment
        // measures to its start point.
        double position = length == 0 ? 0 : Math.Clamp(((point.X - startX) * dx + (point.Y - startY) * dy) / length, 0, 1);
        double nx = point.X - startX - position * dx, ny = point.Y - startY - position * dy;
        // Squared distances are compared, so no square root is needed.
        return nx * nx + ny * ny <= tolerance * tolerance;
    }

    private static RectangleF NormalizedRectangle(PointF a, PointF b) => RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    private sealed record LayoutArtwork(DrawingItem Item, ItemBounds Bounds);

    /// <summary>
    /// Snapshot of an item's position taken when a move starts. Apply always sets the position as
    /// snapshot plus offset, so repeated updates do not accumulate and Apply(0, 0) restores it.
    /// </summary>
    private sealed class ItemPosition {
        private readonly DrawingItem item;
        private readonly double startX, startY;
        private readonly DrawingPoint[]? points;

        public ItemPosition(DrawingItem item, RectangleF bounds) {
            this.item = item;
            startX = item.X;
            startY = item.Y;
            // Polyline points are copied because the move rewrites them in place.
            points = item.Kind == DrawingKind.Polyline ? item.Points.ToArray() : null;
            Bounds = bounds;
        }

        public RectangleF Bounds { get; }

        public void Apply(float dx, float dy) {
            item.X = startX + dx;
            item.Y = startY + dy;
            if (points is null) return;
            for (int index = 0; index < points.Length; index++) item.Points[index] = new(points[index].X + dx, points[index].Y + dy);
        }
    }

    /// <summary>
    /// Aligns or distributes the selection on one axis. Alignment matches each item's edge or
    /// centre to the selection's, or shifts the whole selection to the bed's edge or centre.
    /// Distribution spaces the items with equal gaps between the outer ones, or across the bed.
    /// Every placement is checked before any item moves, so a failure changes nothing.
    /// </summary>
    public bool TryAlignSelection(ArtworkAlignment mode, bool relativeToBed, out string? error) {
        error = null;
        if (previewMode || gesture != Gesture.None || selection.Count == 0) {
            error = "Select artwork on the design canvas before aligning it.";
            return false;
        }
        // Rejects enum values with no named member before they reach the mode tests below.
        if (!Enum.IsDefined(mode)) {
            error = "Choose an alignment or distribution direction.";
            return false;
        }
        bool horizontal = mode is ArtworkAlignment.Left or ArtworkAlignment.HorizontalCenter or ArtworkAlignment.Right or ArtworkAlignment.DistributeHorizontally;
        bool distribute = mode is ArtworkAlignment.DistributeHorizontally or ArtworkAlignment.DistributeVertically;
        if (distribute && selection.Count < 3) {
            error = "Select at least three objects to distribute them.";
            return false;
        }
        double limit = horizontal ? WorkspaceWidthMm : WorkspaceHeightMm;
        double LeadingEdge(ItemBounds bounds) => horizontal ? bounds.Left : bounds.Top;
        double Extent(ItemBounds bounds) => horizontal ? bounds.Width : bounds.Height;
        double TrailingEdge(ItemBounds bounds) => horizontal ? bounds.Right : bounds.Bottom;
        var entries = selection.Select(item => new LayoutArtwork(item, GetItemBounds(item))).ToArray();
        double minimum = entries.Min(candidate => LeadingEdge(candidate.Bounds)), maximum = entries.Max(candidate => TrailingEdge(candidate.Bounds));
        List<(LayoutArtwork Entry, double Offset)> placements = new(entries.Length);

        if (distribute) {
            // Example: widths 10, 20 and 10 between 0 and 100 leave 60 mm, so gaps of 30 put the
            // leading edges at 0, 40 and 90.
            double start = relativeToBed ? 0 : minimum;
            double end = relativeToBed ? limit : maximum;
            double available = end - start - entries.Sum(candidate => Extent(candidate.Bounds));
            // A small negative tolerance accepts rounding errors but refuses items wider in total
            // than the span.
            if (available < -0.0001) {
                error = "The outer objects are too close for equal gaps. Move them farther apart.";
                return false;
            }
            double gap = Math.Max(0, available) / (entries.Length - 1);
            double leading = start;
            // Items are laid out in the order of their current leading edges.
            foreach (var entry in entries.OrderBy(candidate => LeadingEdge(candidate.Bounds))) {
                placements.Add((entry, leading - LeadingEdge(entry.Bounds)));
                leading += Extent(entry.Bounds) + gap;
            }
        }
        else {
            // 0 aligns leading edges, 1 trailing edges and 0.5 centres.
            double fraction = mode is ArtworkAlignment.Left or ArtworkAlignment.Top ? 0 : mode is ArtworkAlignment.Right or ArtworkAlignment.Bottom ? 1 : .5;
            double anchor = minimum + (maximum - minimum) * fraction;
            double target = limit * fraction - anchor;
            foreach (var entry in entries) {
                // Relative to the bed, every item moves by the same amount; for a centre alignment
                // of a selection spanning 100 to 200 on a 500 mm bed, that is 250 − 150 = 100.
                // Otherwise each item moves its own anchor point, for example an item from 100 to
                // 120 centred on 150 moves 40.
                double offset = relativeToBed ? target : anchor - (LeadingEdge(entry.Bounds) + Extent(entry.Bounds) * fraction);
                placements.Add((entry, offset));
            }
        }

        static bool Moves(double offset) => Math.Abs(offset) >= 0.0001;

        if (placements.Any(placement => Moves(placement.Offset) &&
            !FitsWorkspace(LeadingEdge(placement.Entry.Bounds) + placement.Offset, Extent(placement.Entry.Bounds), limit))) {
            error = "That alignment would move artwork outside the work area.";
            return false;
        }
        bool changed = false;
        foreach (var (entry, offset) in placements) {
            if (!Moves(offset)) continue;
            TranslateItem(entry.Item, horizontal ? offset : 0, horizontal ? 0 : offset);
            changed = true;
        }
        if (changed) NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// Validates the content and size, creates a square QR item on a new, uniquely named engraving
    /// layer, and places it through TryPlaceNewArtwork.
    /// </summary>
    public bool TryAddQrCode(string payload, double sizeMm, double margin, double gap, out string? error) {
        if (previewMode || gesture != Gesture.None) {
            error = "Return to the design canvas before adding a QR code."; return false;
        }
        error = ValidateQrInput(payload, sizeMm);
        if (error is not null) return false;
        var layer = NewEngravingLayer("QR code");
        var item = new DrawingItem { Kind = DrawingKind.QrCode, LayerId = layer.Id, QrPayload = payload, Width = sizeMm, Height = sizeMm };
        return TryPlaceNewArtwork(layer, [item], [GetItemBounds(item).ForLayout()], margin, gap, out error);
    }

    /// <summary>
    /// Changes the content and size of the single selected QR code. Returns true without change
    /// when nothing differs.
    /// </summary>
    public bool TryEditSelectedQrCode(string payload, double sizeMm, out string? error) {
        if (previewMode || gesture != Gesture.None || selection is not [{ Kind: DrawingKind.QrCode } item]) {
            error = "Select one QR code on the design canvas before editing it."; return false;
        }
        error = ValidateQrInput(payload, sizeMm);
        if (error is not null) return false;
        if (item.QrPayload == payload && item.Width == sizeMm && item.Height == sizeMm) return true;
        // Only a size change is checked against the bed, measured from the current X, Y; a
        // content-only edit always succeeds.
        if ((item.Width != sizeMm || item.Height != sizeMm) &&
            (!FitsWorkspace(item.X, sizeMm, WorkspaceWidthMm) || !FitsWorkspace(item.Y, sizeMm, WorkspaceHeightMm))) {
            error = "That QR code size would extend beyond the work area at its current position.";
            return false;
        }
        item.QrPayload = payload;
        item.Width = item.Height = sizeMm;
        NotifyDocumentChanged();
        return true;
    }

    private static string? ValidateQrInput(string payload, double sizeMm) {
        if (!DrawingQrCode.IsValidPayload(payload)) return "Enter QR content of up to 1024 UTF-8 bytes.";
        if (!double.IsFinite(sizeMm) || sizeMm <= 0) return "Enter a positive QR code size in millimetres.";
        return null;
    }

    /// <summary>
    /// Draws the QR matrix as filled rectangles, one per horizontal run of dark modules, scaled so
    /// that the matrix side fills the item's bounds.
    /// </summary>
    private static void DrawQrCode(Graphics graphics, DrawingItem item, Color color, RectangleF bounds) {
        if (item.QrPayload is not { } payload) return;
        var matrix = DrawingQrCode.Create(payload);
        float horizontalModule = bounds.Width / matrix.Side, verticalModule = bounds.Height / matrix.Side;
        var rectangles = matrix.Runs.Select(run => new RectangleF(bounds.Left + run.X * horizontalModule, bounds.Top + run.Y * verticalModule,
            run.Length * horizontalModule, verticalModule)).ToArray();
        var state = graphics.Save();
        try {
            // Antialiasing is turned off so that neighbouring module rectangles are not blended at
            // their shared edges; the graphics state is restored afterwards.
            graphics.SmoothingMode = SmoothingMode.None;
            using SolidBrush brush = new(color);
            graphics.FillRectangles(brush, rectangles);
        } finally { graphics.Restore(state); }
    }

    /// <summary>
    /// Returns a layer with a name unique among existing layers, ignoring case, such as "QR code",
    /// then "QR code 2", "QR code 3" and so on. The layer is not added to the document here.
    /// </summary>
    private DrawingLayer NewEngravingLayer(string baseName) {
        var names = document.Layers.Select(layer => layer.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = baseName;
        int suffix = 2;
        while (names.Contains(name)) name = $"{baseName} {suffix++}";
        return new() { Name = name, Mode = LayerMode.Engrave };
    }

    /// <summary>
    /// Places new items around existing visible, non-guide artwork, checks a copy of the document
    /// with the additions through Validate, and only then adds the layer and items. A layout or
    /// validation failure returns the message and leaves the document unchanged.
    /// </summary>
    private bool TryPlaceNewArtwork(DrawingLayer layer, IReadOnlyList<DrawingItem> items, IReadOnlyList<DrawingLayoutBounds> bounds, double margin, double gap, out string? error) {
        error = null;
        try {
            var retained = MeasureLayoutArtwork().Select(entry => entry.Bounds.ForLayout()).ToArray();
            var placements = DrawingAutoLayout.Arrange(bounds, WorkspaceWidthMm, WorkspaceHeightMm, margin, gap, retained);
            // The items are moved before validation, but they are not yet in the document, so
            // moving them does not touch it.
            for (int index = 0; index < items.Count; index++) TranslateItem(items[index], placements[index].X, placements[index].Y);
            DrawingDocument proposed = new() {
                Version = document.Version,
                Layers = [.. document.Layers, layer],
                Items = [.. document.Items, .. items],
            };
            proposed.Validate();
        }
        catch (InvalidDataException exception) { error = exception.Message; return false; }
        document.Layers.Add(layer);
        document.Items.AddRange(items);
        ActiveLayerId = layer.Id;
        SetSelection(items);
        NotifyDocumentChanged();
        return true;
    }

    /// <summary>
    /// With the Nodes tool, a press on a node of the selected line or polyline starts a node drag.
    /// Any other press selects the topmost visible line or polyline under the pointer, or clears
    /// the selection; no gesture starts, so dragging needs another press.
    /// </summary>
    private void BeginNodeEdit(Point clientPoint, PointF position) {
        float scale = GetViewScale(GetViewport());
        var selected = SelectedNodeItem();
        int selectedNode = selected is null ? -1 : FindNode(selected, position, scale);
        if (selected is not null && selectedNode >= 0) {
            // The original width and height are kept so that NodeDrag can restore a line or keep
            // its far end fixed.
            nodeDrag = new(selected, selectedNode, NodeAt(selected, selectedNode), selected.Width, selected.Height);
            StartGesture(Gesture.Node, clientPoint);
            return;
        }
        var hit = InsideWorkspace(position)
            ? VisibleItems().Reverse().FirstOrDefault(item => NodeCount(item) > 0 && HitTest(item, position, NodeHitRadius / scale))
            : null;
        if (hit is null) ClearSelection(); else SetSelection([hit]);
        UpdateCursor(clientPoint);
    }

    /// <summary>
    /// Moves the dragged node by the pointer's offset from the press point, clamped to the bed. No
    /// offset, or a clamped position equal to the original, restores the item.
    /// </summary>
    private void UpdateNodeGesture(PointF position) {
        if (nodeDrag is null) return;
        float dx = position.X - dragStartMm.X, dy = position.Y - dragStartMm.Y;
        if (dx == 0 && dy == 0) { nodeDrag.Restore(); return; }
        // Match whole-object movement: the pointer may leave the work area while the node remains inside it.
        DrawingPoint requested = new(Math.Clamp(nodeDrag.Original.X + dx, 0, WorkspaceWidthMm), Math.Clamp(nodeDrag.Original.Y + dy, 0, WorkspaceHeightMm));
        if (requested == nodeDrag.Original) { nodeDrag.Restore(); return; }
        nodeDrag.MoveTo(requested);
    }

    private void CompleteNodeGesture() {
        // A document change is reported only when the node actually moved.
        bool changed = nodeDrag?.Changed ?? false;
        nodeDrag = null;
        if (changed) NotifyDocumentChanged();
    }

    private void CancelNodeGesture() { nodeDrag?.Restore(); nodeDrag = null; }

    /// <summary>
    /// Shows the move cursor while dragging or when hovering a node of the selected item.
    /// </summary>
    private Cursor GetNodeCursor(Point? clientPoint) {
        if (nodeDrag is not null) return Cursors.SizeAll;
        Rectangle viewport = GetViewport();
        if (clientPoint is not { } point || !viewport.Contains(point) || SelectedNodeItem() is not { } selected)
            return Cursors.Default;
        return FindNode(selected, ToWorkspace(point), GetViewScale(viewport)) >= 0 ? Cursors.SizeAll : Cursors.Default;
    }

    /// <summary>
    /// Draws a square handle at each node of the selected item in millimetre coordinates. Handles
    /// outside the clip, widened by half a handle, are skipped, and the node being dragged is
    /// filled solid.
    /// </summary>
    private void DrawNodeHandles(Graphics graphics, float scale) {
        var selected = SelectedNodeItem();
        if (selected is null) return;
        float size = NodeHandleSize / scale;
        var visible = graphics.ClipBounds;
        visible.Inflate(size / 2, size / 2);
        List<RectangleF> normal = [];
        RectangleF? active = null;
        int count = NodeCount(selected);
        for (int index = 0; index < count; index++) {
            var point = NodeAt(selected, index);
            if (!visible.Contains((float)point.X, (float)point.Y)) continue;
            var handle = new RectangleF((float)point.X - size / 2, (float)point.Y - size / 2, size, size);
            if (nodeDrag?.Index == index) active = handle; else normal.Add(handle);
        }
        using Pen pen = new(SelectionColor, 1.25f / scale);
        if (normal.Count > 0) {
            var handles = normal.ToArray();
            graphics.FillRectangles(Brushes.White, handles);
            graphics.DrawRectangles(pen, handles);
        }
        if (active is { } activeHandle) {
            using SolidBrush fill = new(SelectionColor);
            graphics.FillRectangle(fill, activeHandle);
        }
    }

    /// <summary>
    /// Only a single selected line or polyline on an existing, visible layer can be node-edited.
    /// </summary>
    private DrawingItem? SelectedNodeItem() => selection is [{ } item] && NodeCount(item) > 0 && document.Layers.Any(layer =>
        layer.Id == item.LayerId && layer.Visible) ? item : null;

    /// <summary>
    /// Returns the index of the nearest node strictly within NodeHitRadius pixels, or −1. On equal
    /// distances the first node wins.
    /// </summary>
    private static int FindNode(DrawingItem item, PointF position, float scale) {
        double tolerance = NodeHitRadius / scale, best = tolerance * tolerance;
        int nearest = -1;
        for (int index = 0, count = NodeCount(item); index < count; index++) {
            var node = NodeAt(item, index);
            double dx = node.X - position.X, dy = node.Y - position.Y, distance = dx * dx + dy * dy;
            if (distance < best) { nearest = index; best = distance; }
        }
        return nearest;
    }

    /// <summary>
    /// Lines have two nodes, their start and end; polylines have one node per point; other kinds
    /// have none.
    /// </summary>
    private static int NodeCount(DrawingItem item) => item.Kind switch {
        DrawingKind.Line => 2,
        DrawingKind.Polyline => item.Points.Count,
        _ => 0
    };

    /// <summary>
    /// Line node 0 is X, Y and node 1 is X + Width, Y + Height.
    /// </summary>
    private static DrawingPoint NodeAt(DrawingItem item, int index) => item.Kind == DrawingKind.Polyline
        ? item.Points[index]
        : index == 0 ? new(item.X, item.Y) : new(item.X + item.Width, item.Y + item.Height);

    /// <summary>
    /// State of a running node drag. MoveTo writes the node from the original snapshot, and Restore
    /// undoes it only when something changed.
    /// </summary>
    private sealed record NodeDrag(DrawingItem Item, int Index, DrawingPoint Original, double Width, double Height) {
        public bool Changed { get; private set; }

        public void MoveTo(DrawingPoint point) {
            if (Item.Kind == DrawingKind.Polyline) Item.Points[Index] = point;
            else if (Index == 0) {
                // Moving a line's start keeps its end fixed by recomputing the size from the
                // original end point.
                DrawingPoint anchor = new(Original.X + Width, Original.Y + Height);
                // A move that would give the line zero length is ignored.
                if (point == anchor) return;
                Item.X = point.X;
                Item.Y = point.Y;
                Item.Width = anchor.X - point.X;
                Item.Height = anchor.Y - point.Y;
            }
            else {
                // A move of the end onto the start, giving zero length, is ignored as well.
                if (point == new DrawingPoint(Item.X, Item.Y)) return;
                Item.Width = point.X - Item.X;
                Item.Height = point.Y - Item.Y;
            }
            Changed = true;
        }

        public void Restore() {
            if (!Changed) return;
            if (Item.Kind == DrawingKind.Polyline) Item.Points[Index] = Original;
            else {
                if (Index == 0) { Item.X = Original.X; Item.Y = Original.Y; }
                Item.Width = Width;
                Item.Height = Height;
            }
            Changed = false;
        }
    }

    private static DrawingResizeBounds ToResizeBounds(DrawingSelectionGeometry geometry) =>
        new(geometry.X, geometry.Y, geometry.X + geometry.Width, geometry.Y + geometry.Height);

    private enum Gesture { None, Draw, Move, Resize, Marquee, Pan, Node }

    private enum ResizeHandle { TopLeft, Top, TopRight, Left, Right, BottomLeft, Bottom, BottomRight }

    /// <summary>
    /// Handles are tested in declaration order; FindResizeHandle returns the first within
    /// tolerance.
    /// </summary>
    private static readonly ResizeHandle[] ResizeHandles = Enum.GetValues<ResizeHandle>();

    /// <summary>
    /// Selection box in client pixels, padded by one handle size and never narrower or shorter than
    /// MinimumHandleSpan, both scaled for DPI. It stays centred on the content. Example at 96 DPI:
    /// content 10 px wide gives max(18, 28) = 28 px, so small selections still keep separate
    /// handles.
    /// </summary>
    private RectangleF GetSelectionBox(DrawingSelectionGeometry geometry, PointF origin, float scale) {
        float displayScale = this.DisplayDpi() / 96f;
        float left = origin.X + (float)(geometry.X * scale), top = origin.Y + (float)(geometry.Y * scale);
        float contentWidth = (float)(geometry.Width * scale), contentHeight = (float)(geometry.Height * scale);
        float boxWidth = Math.Max(contentWidth + ResizeHandleSize * displayScale, MinimumHandleSpan * displayScale);
        float boxHeight = Math.Max(contentHeight + ResizeHandleSize * displayScale, MinimumHandleSpan * displayScale);
        return new(left + (contentWidth - boxWidth) / 2f, top + (contentHeight - boxHeight) / 2f, boxWidth, boxHeight);
    }

    private void DrawSelectionBox(Graphics graphics, PointF origin, float scale) {
        if (!TryGetSelectionGeometry(out var geometry)) return;
        var box = GetSelectionBox(geometry, origin, scale);
        using (Pen dash = new(SelectionColor, 1) { DashStyle = DashStyle.Dash }) graphics.DrawRectangle(dash, box.X, box.Y, box.Width, box.Height);
        // Resize handles appear only with the Select tool; other tools show just the dashed box.
        if (tool != DrawingTool.Select) return;
        using Pen pen = new(SelectionColor, 1.5f);
        float displaySize = ResizeHandleSize * this.DisplayDpi() / 96f;
        foreach (var handle in ResizeHandles) {
            // Handles for an axis that cannot be resized are not drawn.
            if (!CanResizeFrom(handle, geometry)) continue;
            var center = GetHandleCenter(box, handle);
            RectangleF rectangle = new(center.X - displaySize / 2, center.Y - displaySize / 2, displaySize, displaySize);
            graphics.FillRectangle(Brushes.White, rectangle);
            graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }
    }

    /// <summary>
    /// Finds the resize handle whose centre lies within 6 DPI-scaled pixels of the point on both
    /// axes, skipping handles for axes that cannot resize.
    /// </summary>
    private ResizeHandle? FindResizeHandle(Point clientPoint) {
        Rectangle viewport = GetViewport();
        if (!viewport.Contains(clientPoint) || !TryGetSelectionGeometry(out var geometry)) return null;
        var scale = GetViewScale(viewport);
        var box = GetSelectionBox(geometry, GetOrigin(viewport, scale), scale);
        float hitTolerance = 6 * this.DisplayDpi() / 96f;
        foreach (var handle in ResizeHandles) {
            if (!CanResizeFrom(handle, geometry)) continue;
            var center = GetHandleCenter(box, handle);
            if (Math.Abs(clientPoint.X - center.X) <= hitTolerance && Math.Abs(clientPoint.Y - center.Y) <= hitTolerance)
                return handle;
        }
        return null;
    }

    private bool TryBeginResize(Point clientPoint) {
        if (FindResizeHandle(clientPoint) is not { } handle || !TryGetSelectionGeometry(out var geometry)) return false;
        var originalBounds = ToResizeBounds(geometry);
        // Captures the selection against its current bounds so that each update and Restore starts
        // from the same state.
        resizing = new(handle, originalBounds, geometry.KeepsAspectRatio, DrawingResizeTransform.Capture(selection, originalBounds));
        StartGesture(Gesture.Resize, clientPoint);
        return true;
    }

    /// <summary>
    /// Side handles need only their own axis to be resizable, while corners need both.
    /// </summary>
    private static bool CanResizeFrom(ResizeHandle handle, DrawingSelectionGeometry geometry) {
        var (xDirection, yDirection) = HandleDirections(handle);
        return (xDirection == 0 || geometry.CanResizeWidth) && (yDirection == 0 || geometry.CanResizeHeight);
    }

    /// <summary>
    /// Resize in progress. Each Apply turns the total drag offset into new bounds and maps the
    /// captured items into them, and Restore puts them back.
    /// </summary>
    private sealed class ResizeGesture(ResizeHandle handle, DrawingResizeBounds original, bool keepsAspectRatio, DrawingResizeTransform transform) {
        public ResizeHandle Handle => handle;
        public bool Changed => transform.HasChanges;
        public void Restore() => transform.Restore();
        public void Apply(double dx, double dy, double bedWidth, double bedHeight, bool shift) {
            // Returning to the press point restores the items exactly instead of applying a
            // zero-size change.
            if (dx == 0 && dy == 0) { Restore(); return; }
            var (xDirection, yDirection) = HandleDirections(handle);
            ResizeAxis horizontal = new(original.Left, original.Right, bedWidth, xDirection);
            ResizeAxis vertical = new(original.Top, original.Bottom, bedHeight, yDirection);
            bool cornerHandle = xDirection != 0 && yDirection != 0;
            (double Left, double Right) x;
            (double Top, double Bottom) y;
            // Scales uniformly when the aspect ratio is kept or when Shift is held on a corner,
            // and only when both axes have size.
            if ((keepsAspectRatio || shift && cornerHandle) && horizontal.Span > 0 && vertical.Span > 0) {
                // A corner drag is projected onto the box diagonal. Example: a 40 × 30 box dragged
                // by (8, 6) from the bottom right gives (40 × 8 + 30 × 6) / (1600 + 900) = 0.2, so
                // the scale is 1.2 and the box becomes 48 × 36.
                double proposed = 1 + (cornerHandle
                    ? (horizontal.Span * dx * xDirection + vertical.Span * dy * yDirection) / (horizontal.Span * horizontal.Span + vertical.Span * vertical.Span)
                    : xDirection != 0 ? dx * xDirection / horizontal.Span : dy * yDirection / vertical.Span);
                // The largest scale that keeps both axes inside the bed, never below 1, so a
                // selection already off the bed is not forced to shrink.
                double limit = Math.Max(1, Math.Min(horizontal.MaximumSpan / horizontal.Span, vertical.MaximumSpan / vertical.Span));
                double scale = Math.Clamp(proposed, Math.Max(horizontal.MinimumSpan / horizontal.Span, vertical.MinimumSpan / vertical.Span), limit);
                x = horizontal.Scale(scale);
                y = vertical.Scale(scale);
            }
            else {
                // Otherwise each dragged edge moves on its own, and an axis with direction 0 stays
                // as it is.
                x = horizontal.MoveEdge(dx);
                y = vertical.MoveEdge(dy);
            }
            transform.TryApply(new(x.Left, y.Top, x.Right, y.Bottom));
        }
    }

    /// <summary>
    /// One axis of a resize. Direction is −1 when dragging the start edge, +1 when dragging the end
    /// edge, and 0 for the centre. Limits are widened to include the current extent, so a selection
    /// already past the bed is not pulled back.
    /// </summary>
    private readonly record struct ResizeAxis(double Start, double End, double BedLimit, int Direction) {
        public double Span => End - Start;
        /// <summary>
        /// 0.2 mm, or the current span when that is already smaller.
        /// </summary>
        public double MinimumSpan => Math.Min(.2, Span);
        private double Minimum => Math.Min(0, Start);
        private double Maximum => Math.Max(BedLimit, End);
        /// <summary>
        /// Resizing keeps the opposite edge fixed, or the centre when the axis is not being
        /// dragged.
        /// </summary>
        private double Anchor => Direction switch { < 0 => End, 0 => Start + Span / 2, _ => Start };
        public (double Left, double Right) MoveEdge(double delta) => Direction switch {
            < 0 => (Math.Clamp(Start + delta, Minimum, End - MinimumSpan), End),
            > 0 => (Start, Math.Clamp(End + delta, Start + MinimumSpan, Maximum)),
            _ => (Start, End)
        };
        public double MaximumSpan => Direction switch {
            < 0 => Anchor - Minimum,
            > 0 => Maximum - Anchor,
            _ => 2 * Math.Min(Anchor - Minimum, Maximum - Anchor)
        };
        public (double Left, double Right) Scale(double factor) {
            double desired = Span * factor;
            return Direction switch {
                < 0 => (Anchor - desired, Anchor),
                > 0 => (Anchor, Anchor + desired),
                _ => (Anchor - desired / 2, Anchor + desired / 2)
            };
        }
    }

    private static PointF GetHandleCenter(RectangleF box, ResizeHandle handle) {
        var (xDirection, yDirection) = HandleDirections(handle);
        // (direction + 1) / 2 gives 0, 0.5 or 1 of the box size, which puts handles on the edges
        // and at their midpoints.
        return new(box.Left + box.Width * (xDirection + 1) / 2, box.Top + box.Height * (yDirection + 1) / 2);
    }

    private static (int X, int Y) HandleDirections(ResizeHandle handle) => handle switch {
        ResizeHandle.TopLeft => (-1, -1),
        ResizeHandle.Top => (0, -1),
        ResizeHandle.TopRight => (1, -1),
        ResizeHandle.Left => (-1, 0),
        ResizeHandle.Right => (1, 0),
        ResizeHandle.BottomLeft => (-1, 1),
        ResizeHandle.Bottom => (0, 1),
        _ => (1, 1)
    };

    private static Cursor ResizeCursor(ResizeHandle handle) => handle switch {
        ResizeHandle.Top or ResizeHandle.Bottom => Cursors.SizeNS,
        ResizeHandle.Left or ResizeHandle.Right => Cursors.SizeWE,
        ResizeHandle.TopLeft or ResizeHandle.BottomRight => Cursors.SizeNWSE,
        _ => Cursors.SizeNESW
    };
}
