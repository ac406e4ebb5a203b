/*
 * Checks the drawing model through file and edit round trips. A two-layer, six-item document built
 * by Sample is saved and reloaded as project JSON, and exported and re-imported as SVG. The same
 * sample is spoiled one field at a time to prove that Validate and Save refuse it, cloned and
 * mutated to prove the copy is independent, and resized through a captured transform. Two
 * documents count as equal when their System.Text.Json serialisations match, so only serialised
 * properties are compared.
 */
using System.Reflection;
using System.Text.Json;

namespace BribeTor.Tests;

public class DrawingModelTests
{
    /// <summary>
    /// Builds the fixture that other tests index into by position. Layers[0] is the layer a new
    /// document already holds, and its Id is taken as cut. Layers[1] is the added engrave layer.
    /// Items[0] to Items[5] are rectangle, ellipse, line, polyline, text and QR code; the first
    /// four sit on layer 0 and the last two on the engrave layer. Refusals and the clone test rely
    /// on these positions, so reordering here changes what they spoil.
    /// </summary>
    internal static DrawingDocument Sample()
    {
        DrawingDocument document = new();
        // Non-default DPI, passes, crosshatch and hatch angle here make any round trip that drops
        // one of them fail the JSON comparison.
        DrawingLayer engrave = new() { Name = "Engrave", Color = "#C1406C", Mode = LayerMode.Engrave, EngravingDpi = 1000, Passes = 2,
            Fibre = FibreLayerSettings.Default with { Crosshatch = true, HatchAngleDegrees = 45 } };
        document.Layers.Add(engrave);
        Guid cut = document.Layers[0].Id;
        // The line has a negative Width, so its end lies left of its start. The polyline is closed
        // over three points, and the text holds a newline to test multi-line text.
        document.Items.AddRange([
            new DrawingItem { Kind = DrawingKind.Rectangle, LayerId = cut, X = 10, Y = 20, Width = 30, Height = 40 },
            new DrawingItem { Kind = DrawingKind.Ellipse, LayerId = cut, X = 50, Y = 20, Width = 20, Height = 10 },
            new DrawingItem { Kind = DrawingKind.Line, LayerId = cut, X = 100, Y = 100, Width = -20, Height = 15 },
            new DrawingItem { Kind = DrawingKind.Polyline, LayerId = cut, Closed = true, Points = [new(1, 1), new(9, 1), new(5, 8)] },
            new DrawingItem { Kind = DrawingKind.Text, LayerId = engrave.Id, X = 120, Y = 60, Text = "Two\nlines", TextSize = 8, TextAlignment = ParagraphAlignment.Center },
            new DrawingItem { Kind = DrawingKind.QrCode, LayerId = engrave.Id, X = 200, Y = 100, Width = 30, Height = 30, QrPayload = "https://example.com/a" },
        ]);
        return document;
    }

    /// <summary>
    /// Uses default serializer options; layer and item ids are part of the output, so a reload must
    /// keep them.
    /// </summary>
    private static string Json(DrawingDocument document) => JsonSerializer.Serialize(document);

    /// <summary>
    /// A GUID in "N" format (32 hex digits, no dashes) makes each path unique across tests and
    /// runs.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void SavedProjectOpensAsTheSameDocument()
    {
        string path = TempFile(".rendalin");
        DrawingDocument document = Sample();
        document.Save(path);
        // Comparing whole serialisations checks every serialised property, not a chosen few.
        Assert.Equal(Json(document), Json(DrawingDocument.Load(path)));
        // The older project type is the same JSON.
        File.Copy(path, Path.ChangeExtension(path, ".weldavan"));
        Assert.Equal(Json(document), Json(DrawingDocument.Load(Path.ChangeExtension(path, ".weldavan"))));
    }

    [Fact]
    public void FileThatIsNotAProjectIsRefused()
    {
        // Two failure shapes: text that is not JSON at all, and the JSON literal null, which
        // parses but yields no document.
        string text = TempFile(".rendalin"), empty = TempFile(".rendalin");
        File.WriteAllText(text, "plain words");
        File.WriteAllText(empty, "null");
        // The message must begin with the file's name alone, not its full path.
        Assert.StartsWith(Path.GetFileName(text) + " is not a project file", Assert.Throws<InvalidDataException>(() => DrawingDocument.Load(text)).Message);
        Assert.Throws<InvalidDataException>(() => DrawingDocument.Load(empty));
    }

    [Fact]
    public void ExportedSvgImportsAsTheSameArtwork()
    {
        string path = TempFile(".svg");
        DrawingDocument document = Sample();
        document.ExportSvg(path, 500, 300);
        DrawingDocument imported = DrawingDocument.ImportSvg(path);
        // Only layer name, colour and mode are expected to survive SVG; DPI, passes and fibre
        // settings are not compared.
        Assert.Equal(document.Layers.Select(layer => (layer.Name, layer.Color, layer.Mode)), imported.Layers.Select(layer => (layer.Name, layer.Color, layer.Mode)));
        Assert.Equal(document.Items.Count, imported.Items.Count);
        for (int index = 0; index < document.Items.Count; index++)
        {
            DrawingItem expected = document.Items[index], actual = imported.Items[index];
            Assert.Equal((expected.Kind, expected.Text, expected.QrPayload, expected.Closed, expected.TextAlignment), (actual.Kind, actual.Text, actual.QrPayload, actual.Closed, actual.TextAlignment));
            // Coordinates and sizes are compared to three decimal places, allowing for the small
            // differences that writing numbers out as text and parsing them back can introduce.
            Assert.Equal(expected.X, actual.X, 3);
            Assert.Equal(expected.Y, actual.Y, 3);
            Assert.Equal(expected.Width, actual.Width, 3);
            Assert.Equal(expected.Height, actual.Height, 3);
            Assert.Equal(expected.TextSize, actual.TextSize, 3);
            Assert.Equal(expected.Points, actual.Points);
        }
        // Export replaces the file it is given.
        new DrawingDocument().ExportSvg(path, 500, 300);
        Assert.Empty(DrawingDocument.ImportSvg(path).Items);
    }

    [Fact]
    public void PlainSvgShapesImportInMillimetres()
    {
        string path = TempFile(".svg");
        // 200 user units across 100 mm: each unit is half a millimetre.
        File.WriteAllText(path, """
            <?xml version="1.0"?>
            <!DOCTYPE svg PUBLIC "-//W3C//DTD SVG 1.1//EN" "http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd">
            <svg xmlns="http://www.w3.org/2000/svg" width="100mm" height="50mm" viewBox="0 0 200 100">
              <g id="Outlines" style="stroke:#ff0000" transform="translate(10,0)">
                <circle cx="20" cy="20" r="10"/>
                <path d="M 0 0 h 20 v 20 z m 40 0 l 10 10"/>
                <path d="M 0 0 C 10 10 20 20 30 30"/>
              </g>
              <text x="10" y="90" font-size="20">Hi</text>
            </svg>
            """);
        DrawingDocument imported = DrawingDocument.ImportSvg(path);
        // Shapes inside the group take the group's id as their layer name; the top-level text
        // lands on a second layer named after the file.
        Assert.Equal(["Outlines", Path.GetFileNameWithoutExtension(path)], imported.Layers.Select(layer => layer.Name));
        // The colour is taken from the group's stroke style and comes back upper-cased.
        Assert.Equal("#FF0000", imported.Layers[0].Color);
        DrawingItem circle = imported.Items[0], triangle = imported.Items[1], stroke = imported.Items[2], text = imported.Items[3];
        // Trace: the circle's box is 10..30 by 10..30 units; translate(10,0) shifts it to 20..40;
        // halving gives X 10, Y 5, width 10, height 10 mm.
        Assert.Equal((DrawingKind.Ellipse, 10d, 5d, 10d, 10d), (circle.Kind, circle.X, circle.Y, circle.Width, circle.Height));
        // The first subpath gives (0,0), (20,0), (20,20); shifted 10 across and halved, that is
        // (5,0), (15,0), (15,10), and z marks it closed.
        Assert.Equal([new DrawingPoint(5, 0), new(15, 0), new(15, 10)], triangle.Points);
        Assert.True(triangle.Closed);
        // After z the current point returns to (0,0), so the relative m 40 0 reaches (40,0) and l
        // 10 10 reaches (50,10). Shifted and halved, these become (25,0) and (30,5), and the
        // subpath is left open.
        Assert.Equal([new DrawingPoint(25, 0), new(30, 5)], stroke.Points);
        Assert.False(stroke.Closed);
        // The curved path is left out.
        Assert.Equal(4, imported.Items.Count);
        // The text lies outside the translated group, so x 10 becomes 5 mm. Its font-size of 20
        // units is a 10 mm em, stored as the cap height that CapHeightFromEm derives from it.
        Assert.Equal((DrawingKind.Text, "Hi", 5d), (text.Kind, text.Text, text.X));
        Assert.Equal(DrawingTextLayout.CapHeightFromEm(10), text.TextSize, 6);
        Assert.Equal(imported.Layers[1].Id, text.LayerId);
    }

    /// <summary>
    /// Each row pairs a fragment expected in Validate's message with one change to Sample. Items[3]
    /// is the polyline, Items[4] the text and Items[5] the QR code. Layers[1] is the engrave layer,
    /// which carries the fibre settings.
    /// </summary>
    public static TheoryData<string, Action<DrawingDocument>> Refusals => new()
    {
        { "no layers", document => document.Layers.Clear() },
        { "share one id", document => document.Layers.Add(new DrawingLayer { Id = document.Layers[0].Id, Name = "Copy" }) },
        { "needs a name", document => document.Layers[0].Name = " " },
        { "#RRGGBB", document => document.Layers[0].Color = "red" },
        { "1 to 99 passes", document => document.Layers[0].Passes = 0 },
        { "DPI", document => document.Layers[0].EngravingDpi = 300 },
        { "fibre settings", document => document.Layers[1].Fibre = FibreLayerSettings.Default with { FrequencyKhz = 0 } },
        { "not on a layer", document => document.Items[0].LayerId = Guid.NewGuid() },
        { "invalid geometry", document => document.Items[0].Width = double.NaN },
        { "invalid geometry", document => document.Items[3].Points[1] = new(double.PositiveInfinity, 0) },
        { "invalid text", document => document.Items[4].Text = " \n " },
        { "invalid text", document => document.Items[4].TextSize = 0 },
        { "not a valid QR code", document => document.Items[5].QrPayload = new string('x', 2000) },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ValidateRefusesWhatCallersCannotUse(string message, Action<DrawingDocument> spoil)
    {
        DrawingDocument document = Sample();
        spoil(document);
        // Validate is passed as a method group, so Assert.Throws runs it on the spoiled document.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(document.Validate).Message);
        // Save validates before it writes.
        string path = TempFile(".rendalin");
        Assert.Throws<InvalidDataException>(() => document.Save(path));
        // Not even a partial file may be left behind.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void CloneSharesNothingWithTheLiveDocument()
    {
        DrawingDocument document = Sample();
        string before = Json(document);
        DrawingDocument copy = document.Clone();
        copy.Layers[0].Name = "Changed";
        copy.Layers[1].Fibre = null;
        copy.Items[0].X = 99;
        copy.Items[3].Points[0] = new(7, 7);
        copy.Items.RemoveAt(1);
        copy.Layers.RemoveAt(1);
        // The mutations reach every depth: a layer property, a layer's settings, an item field, an
        // element inside a point list, and the lists themselves. A shallow copy at any of these
        // levels would change the original's JSON.
        Assert.Equal(before, Json(document));
    }

    [Fact]
    public void FibreSettingsCompareByValue()
    {
        // With-expressions and value equality let two separately built settings with the same
        // PowerPercent compare equal.
        FibreLayerSettings edited = FibreLayerSettings.Default with { PowerPercent = 55 };
        Assert.Equal(edited, FibreLayerSettings.Default with { PowerPercent = 55 });
        Assert.NotEqual(FibreLayerSettings.Default, edited);
        Assert.True(edited.IsValid);
        // A hatch spacing of zero makes otherwise valid settings invalid.
        Assert.False((edited with { HatchSpacingMm = 0 }).IsValid);
    }

    [Fact]
    public void ResizeScalesFromTheCapturedStateAndCancelRestores()
    {
        DrawingDocument document = Sample();
        DrawingItem rectangle = document.Items[0], polyline = document.Items[3];
        // Capture records the items' geometry against the reference bounds. Each TryApply then
        // rescales from that record, not from the items' present state.
        DrawingResizeTransform transform = DrawingResizeTransform.Capture([rectangle, polyline], new DrawingResizeBounds(1, 1, 40, 60));
        // Applying the captured bounds unchanged succeeds but counts as no change.
        Assert.True(transform.TryApply(new DrawingResizeBounds(1, 1, 40, 60)));
        Assert.False(transform.HasChanges);
        // Twice the size from the top-left corner; applying twice does not compound.
        Assert.True(transform.TryApply(new DrawingResizeBounds(1, 1, 79, 119)));
        Assert.True(transform.TryApply(new DrawingResizeBounds(1, 1, 79, 119)));
        Assert.True(transform.HasChanges);
        // Read as left, top, right, bottom, the box grows from 39×59 to 78×118, a factor of 2
        // about (1,1). So X 10 becomes 1 + 9×2 = 19, Y 20 becomes 1 + 19×2 = 39, and the width and
        // height double. The polyline point (9,1) becomes (17,1).
        Assert.Equal((19d, 39d, 60d, 80d), (rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        Assert.Equal(new DrawingPoint(17, 1), polyline.Points[1]);
        // Bounds holding NaN are refused.
        Assert.False(transform.TryApply(new DrawingResizeBounds(1, 1, double.NaN, 5)));
        // Restore puts back the captured geometry, even after a refused attempt.
        transform.Restore();
        Assert.False(transform.HasChanges);
        Assert.Equal((10d, 20d, 30d, 40d), (rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        Assert.Equal(new DrawingPoint(9, 1), polyline.Points[1]);
    }
}
