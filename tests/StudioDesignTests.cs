/*
 * Drives the studio window's design features the way a user would, by calling its protected mouse
 * and key handlers and its private methods through reflection. Canvas shows the window and pins
 * the canvas to a fixed size, so Drag can turn millimetre points into pixel presses using the
 * scale in its summary. Call, Field and Key reach members that are not public. Each test builds
 * its own window, disposes it at the end, and reads the outcome back from the canvas's document,
 * selection and inspector controls.
 */
using System.Reflection;

namespace BribeTor.Tests;

/// <summary>The design jobs through the studio window, driven where a user clicks.</summary>
public class StudioDesignTests
{
    /// <summary>
    /// Picks the method by its name and by the runtime types of the arguments, so every argument
    /// must be non-null. An unmatched name leaves GetMethod null, and the ! turns that into a
    /// NullReferenceException. Anything the invoked method throws arrives wrapped in a
    /// TargetInvocationException.
    /// </summary>
    internal static object? Call(object target, string name, params object[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null, arguments.Select(argument => argument.GetType()).ToArray(), null)!.Invoke(target, arguments);

    /// <summary>
    /// Looks only among non-public instance fields. The cast fails if the field holds something
    /// other than T.
    /// </summary>
    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// A 1076 × 676 canvas shows the 500 × 300 mm bed at 2 px per mm from (52, 52), so a point
    /// in millimetres is pressed at 52 + 2 × mm.
    /// </summary>
    internal static DrawingCanvas Canvas(StudioForm form)
    {
        // The mouse needs the window's handles: a canvas without one loses its capture at once.
        form.Show();
        DrawingCanvas canvas = StartTests.Descendants(form).OfType<DrawingCanvas>().Single();
        // Lifted out of the layout, so its size does not follow the screen's.
        canvas.Dock = DockStyle.None;
        // Adding the canvas to the form's own controls takes it out of its former parent, so no
        // layout panel sizes it afterwards.
        form.Controls.Add(canvas);
        // This is the size that the summary's 2 px per mm scale and 52 px offset are worked out
        // for, and Drag's arithmetic relies on it.
        canvas.Bounds = new Rectangle(0, 0, 1076, 676);
        return canvas;
    }

    /// <summary>
    /// Sends exactly one press, one move and one release, so the handlers see a jump from start to
    /// end with no points in between.
    /// </summary>
    internal static void Drag(DrawingCanvas canvas, double fromX, double fromY, double toX, double toY)
    {
        // For example, (10, 20) mm becomes pixel (72, 92). The cast truncates, so 10.3 mm gives
        // 72.6 px and lands on 72.
        Point From(double x, double y) => new((int)(52 + 2 * x), (int)(52 + 2 * y));
        Point start = From(fromX, fromY), end = From(toX, toY);
        Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y, 0));
        Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, end.X, end.Y, 0));
        Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, end.X, end.Y, 0));
    }

    /// <summary>
    /// Calls the form's shortcut handling directly with an empty message. The returned bool says
    /// whether the form took the key combination.
    /// </summary>
    private static bool Key(StudioForm form, Keys keys)
    {
        Message message = default;
        return (bool)form.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [message, keys])!;
    }

    [Fact]
    public void DrawMoveAndDeleteOnTheCanvas()
    {
        using StudioForm form = new(StudioMachine.Rendalin);
        DrawingCanvas canvas = Canvas(form);
        canvas.Tool = DrawingTool.Rectangle;
        Drag(canvas, 10, 20, 60, 45);
        canvas.Tool = DrawingTool.Line;
        // The line is drawn leftward and downward, from (100, 100) to (80, 110), so its width
        // comes out as −20 and its height as 10.
        Drag(canvas, 100, 100, 80, 110);
        DrawingItem rectangle = canvas.Document.Items[0], line = canvas.Document.Items[1];
        Assert.Equal((DrawingKind.Rectangle, 10d, 20d, 50d, 25d), (rectangle.Kind, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        // A line keeps its signed vector.
        Assert.Equal((DrawingKind.Line, -20d, 10d), (line.Kind, line.Width, line.Height));
        canvas.Tool = DrawingTool.Select;
        // The press at (30, 30) falls inside the rectangle, which spans 10–60 by 20–45. The 10 by
        // 5 mm drag moves it from (10, 20) to (20, 25).
        Drag(canvas, 30, 30, 40, 35);
        Assert.Equal((20d, 25d), (rectangle.X, rectangle.Y));
        Assert.Equal([rectangle], canvas.Selection);
        // A drag is clamped at the bed's edge.
        Drag(canvas, 30, 30, -100, 30);
        Assert.Equal(0d, rectangle.X);
        Call(canvas, "OnKeyDown", new KeyEventArgs(Keys.Delete));
        Assert.Equal([line], canvas.Document.Items);
    }

    [Fact]
    public void UndoAndRedoRestoreEarlierDesigns()
    {
        using StudioForm form = new(StudioMachine.Rendalin);
        DrawingCanvas canvas = Canvas(form);
        canvas.Tool = DrawingTool.Ellipse;
        // Each ellipse is its own undo step, so one Ctrl+Z takes back only the second.
        Drag(canvas, 10, 10, 30, 30);
        Drag(canvas, 50, 10, 70, 30);
        Assert.True(Key(form, Keys.Control | Keys.Z));
        Assert.Single(canvas.Document.Items);
        Assert.True(Key(form, Keys.Control | Keys.Z));
        Assert.Empty(canvas.Document.Items);
        Assert.True(Key(form, Keys.Control | Keys.Y));
        DrawingItem restored = Assert.Single(canvas.Document.Items);
        // Editing the restored design leaves the redo entry as it was.
        restored.X = 200;
        Assert.True(Key(form, Keys.Control | Keys.Y));
        // The redo brings back the two-ellipse state with the first X still at 10, not the 200
        // just set on the restored item.
        Assert.Equal([10d, 50d], canvas.Document.Items.Select(item => item.X));
    }

    [Fact]
    public void LayersAreAddedEditedReorderedAndRemoved()
    {
        using StudioForm form = new(StudioMachine.Rendalin);
        DrawingCanvas canvas = Canvas(form);
        // The added layer gets the next number and its own colour, and the inspector controls set
        // below write to it.
        Call(form, "AddLayer");
        DrawingLayer added = canvas.Document.Layers[1];
        Assert.Equal(("Layer 2", "#C1406C"), (added.Name, added.Color));
        Field<ComboBox>(form, "layerMode").SelectedItem = LayerMode.Engrave;
        Field<NumericUpDown>(form, "speed").Value = 250;
        Field<ComboBox>(form, "engravingDpi").SelectedItem = 1000;
        Assert.Equal((LayerMode.Engrave, 250d, 1000), (added.Mode, added.SpeedMmPerSecond, added.EngravingDpi));
        // −1 moves the layer one place toward the front of the list, from index 1 to 0.
        Call(form, "MoveLayer", -1);
        Assert.Equal(added, canvas.Document.Layers[0]);
        Call(form, "RemoveLayer");
        Assert.Equal(["Layer 1"], canvas.Document.Layers.Select(layer => layer.Name));
        // One layer always remains.
        Call(form, "RemoveLayer");
        Assert.Single(canvas.Document.Layers);
    }

    [Fact]
    public void MetalmasterLayersKeepFibreSettings()
    {
        using StudioForm form = new(StudioMachine.Metalmaster);
        DrawingLayer layer = Canvas(form).Document.Layers[0];
        Field<NumericUpDown>(form, "fibrePower").Value = 42;
        Field<NumericUpDown>(form, "hatchSpacing").Value = 0.1m;
        Assert.Equal(FibreLayerSettings.Default with { PowerPercent = 42, HatchSpacingMm = 0.1 }, layer.Fibre);
        // Clearing the hatch box turns the layer to Cut, where hatch edits are dropped.
        Field<CheckBox>(form, "hatchFill").Checked = false;
        Field<NumericUpDown>(form, "hatchSpacing").Value = 0.2m;
        // Spacing still reads 0.1, although the box was set to 0.2 after the layer had turned to
        // Cut.
        Assert.Equal((LayerMode.Cut, 0.1), (layer.Mode, layer.Fibre!.HatchSpacingMm));
    }

    [Fact]
    public void SaveWritesTheProjectAndSvgImportAddsLayers()
    {
        using StudioForm form = new(StudioMachine.Rendalin);
        DrawingCanvas canvas = Canvas(form);
        canvas.Tool = DrawingTool.Rectangle;
        Drag(canvas, 10, 10, 30, 30);
        string project = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rendalin");
        // projectPath is written directly, so SaveProject has a destination without the user
        // choosing one.
        form.GetType().GetField("projectPath", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, project);
        // SaveProject returns true on success and clears the dirty flag. Reading the file back
        // gives the 20 mm width of the rectangle drawn from 10 to 30.
        Assert.True((bool)Call(form, "SaveProject")!);
        Assert.False(Field<bool>(form, "dirty"));
        Assert.Equal(20d, DrawingDocument.Load(project).Items[0].Width);

        string svg = Path.ChangeExtension(project, ".svg");
        // The import adds its own layer, still named Layer 1, and puts its items there. Items
        // therefore end up on two layer ids, and the window is dirty again.
        canvas.Document.ExportSvg(svg, 500, 300);
        Call(form, "ImportSvg", svg);
        Assert.Equal(["Layer 1", "Layer 1"], canvas.Document.Layers.Select(layer => layer.Name));
        Assert.Equal(2, canvas.Document.Items.Select(item => item.LayerId).Distinct().Count());
        Assert.True(Field<bool>(form, "dirty"));
        // A file with nothing supported is refused and changes nothing.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\"><desc>empty</desc></svg>");
        // Because the method is reached through reflection, the refusal arrives wrapped, and its
        // message is on the inner exception.
        var refusal = Assert.Throws<TargetInvocationException>(() => Call(form, "ImportSvg", svg));
        Assert.Equal("The SVG has no supported artwork.", refusal.InnerException!.Message);
        Assert.Equal(2, canvas.Document.Items.Count);
    }

    [Fact]
    public void PathPreviewCountsArtworkAndPlansFibreHatch()
    {
        using (StudioForm form = new(StudioMachine.Rendalin))
        {
            DrawingCanvas canvas = Canvas(form);
            canvas.Tool = DrawingTool.Rectangle;
            Drag(canvas, 10, 10, 30, 30);
            Call(form, "TogglePreview");
            Assert.True(canvas.PreviewMode);
            Assert.Equal("1 object(s) in geometry preview", Field<Label>(form, "selectionInfo").Text);
        }

        using StudioForm fibre = new(StudioMachine.Metalmaster);
        DrawingCanvas field = Canvas(fibre);
        // A 5 by 5 mm square is put straight into the document on the first layer, which engraves
        // on this machine.
        field.Document.Items.Add(new DrawingItem { Kind = DrawingKind.Rectangle, LayerId = field.Document.Layers[0].Id, X = 10, Y = 10, Width = 5, Height = 5 });
        Call(fibre, "TogglePreview");
        // The plan is made in the background and handed back on the window's thread.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (field.FibrePreview is null && waited.ElapsedMilliseconds < 10000) Application.DoEvents();
        // If no plan arrives within ten seconds, FibrePreview stays null and the test fails here
        // instead of hanging.
        LaserJobLayer layer = Assert.Single(field.FibrePreview!.Layers);
        Assert.Contains(layer.Strokes, stroke => stroke.IsHatch);
    }
}
