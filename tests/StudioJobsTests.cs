/*
 * Exercises the studio's job features: the selection inspector, text and QR placement, auto
 * layout, alignment, plate sheets, material presets and CSV parsing. Some checks go through the
 * window's private members and some through the public types behind them. Studio builds an unshown
 * window, Member reaches its private fields and methods, and Rectangles seeds selected artwork.
 * Modal dialogs are worked from WinForms timers, whose handlers find each dialog by title in
 * Application.OpenForms, set its controls and close it so the waiting call returns.
 */
using System.Reflection;

namespace BribeTor.Tests;

public class StudioJobsTests
{
    /// <summary>
    /// The caller owns the window and must dispose it. The canvas returned is the only one in the
    /// window.
    /// </summary>
    private static (StudioForm Form, DrawingCanvas Canvas) Studio()
    {
        StudioForm form = new(StudioMachine.Rendalin);
        return (form, StartTests.Descendants(form).OfType<DrawingCanvas>().Single());
    }

    /// <summary>Reads a private field, or calls a private method, where a user would click.</summary>
    private static object? Member(object target, string name, params object?[] arguments)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // A field with the given name wins over a method. Methods are looked up by name alone, so
        // a name with several overloads would throw AmbiguousMatchException.
        return target.GetType().GetField(name, flags) is { } field
            ? field.GetValue(target)
            : target.GetType().GetMethod(name, flags)!.Invoke(target, arguments);
    }

    /// <summary>
    /// Each corner becomes a 40 by 20 mm rectangle on the first layer, which is added to the
    /// document and then selected.
    /// </summary>
    private static DrawingItem[] Rectangles(DrawingCanvas canvas, params (double X, double Y)[] corners)
    {
        DrawingItem[] items = corners.Select(corner => new DrawingItem
        {
            Kind = DrawingKind.Rectangle, LayerId = canvas.Document.Layers[0].Id, X = corner.X, Y = corner.Y, Width = 40, Height = 20,
        }).ToArray();
        canvas.Document.Items.AddRange(items);
        // AsEnumerable keeps the array as a single argument. Passed bare, the DrawingItem[] would
        // convert to object?[] and be spread out as the argument list itself.
        Member(canvas, "SetSelection", items.AsEnumerable());
        return items;
    }

    /// <summary>
    /// With an empty extension the name has no dot, so it can serve as a folder or as a data-home
    /// path.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void InspectorMovesTheSelectionAndPutsBackARefusedValue()
    {
        var (form, canvas) = Studio();
        using (form)
        {
            Rectangles(canvas, (10, 10), (60, 30));
            var x = (TextBox)Member(form, "selectionX")!;
            var width = (TextBox)Member(form, "selectionWidth")!;
            Assert.Equal("10", x.Text);
            x.Text = "100";
            // OnValidated is what commits the typed text, as when focus leaves the box.
            Member(x, "OnValidated", EventArgs.Empty);
            width.Text = "180";
            // The selection spans 10 to 100. Setting X to 100 shifts both rectangles by 90, to 100
            // and 150. Width 180 doubles the span from the left edge, which puts the second
            // rectangle at 100 + 50 × 2 = 200.
            Member(width, "OnValidated", EventArgs.Empty);
            Assert.True(canvas.TryGetSelectionGeometry(out DrawingSelectionGeometry geometry));
            Assert.Equal((100d, 180d), (geometry.X, geometry.Width));
            Assert.Equal([100d, 200d], canvas.Selection.Select(item => item.X).ToArray());
            // 480 + 180 leaves the 500 mm bed, so the box shows 100 again.
            x.Text = "480";
            Member(x, "OnValidated", EventArgs.Empty);
            Assert.Equal("100", x.Text);
        }
    }

    [Fact]
    public void CsvColumnIsPlacedAsArrangedTextObjects()
    {
        string path = TempFile(".csv");
        // The file has a header row, a quoted name holding a comma, and an Empty column with no
        // value in any row.
        File.WriteAllText(path, "Name,Empty\r\n\"Smith, Jo\",\r\nLee,\r\n");
        var (form, canvas) = Studio();
        using (form)
        {
            form.Show();
            // In Import text: the column list names the CSV's columns; the empty one leaves Import
            // disabled, the named one is imported.
            List<string> columnNames = [];
            bool emptyColumnImports = true;
            using System.Windows.Forms.Timer work = new() { Interval = 20, Enabled = true };
            // Ticks every 20 ms while ShowTextImport waits on its dialog, and works the dialog
            // from inside that wait.
            work.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().LastOrDefault() is not { Text: "Import text" } dialog) return;
                // Stopped at once, so the dialog is handled only once.
                work.Enabled = false;
                List<Control> controls = StartTests.Descendants(dialog).ToList();
                ComboBox columns = controls.OfType<ComboBox>().Single(box => box.AccessibleName == "CSV text column");
                Button import = controls.OfType<Button>().Single(button => button.Text == "Import text");
                columnNames.AddRange(columns.Items.Cast<string>());
                columns.SelectedItem = "Empty";
                emptyColumnImports = import.Enabled;
                columns.SelectedItem = "Name";
                // If Import stays disabled the dialog is cancelled, so the call still returns and
                // the asserts below report the failure.
                if (import.Enabled) import.PerformClick();
                else dialog.DialogResult = DialogResult.Cancel;
            };
            Member(form, "ShowTextImport", path);
            Assert.Equal(["Name", "Empty"], columnNames);
            Assert.False(emptyColumnImports);
            DrawingLayer layer = canvas.Document.Layers.Last();
            Assert.Equal(("Imported text", LayerMode.Engrave), (layer.Name, layer.Mode));
            DrawingItem[] placed = canvas.Document.Items.Where(item => item.LayerId == layer.Id).ToArray();
            // The header row is left out, and the quoted comma survives in the text.
            Assert.Equal(["Smith, Jo", "Lee"], placed.Select(item => item.Text).ToArray());
            Assert.Equal(placed, canvas.Selection);
            Assert.NotEqual((placed[0].X, placed[0].Y), (placed[1].X, placed[1].Y));
            // An empty list is refused without adding another layer.
            Assert.False(canvas.TryPlaceImportedText([], 10, ParagraphAlignment.Left, 0, 5, 3, out string? error));
            Assert.Equal(2, canvas.Document.Layers.Count);
        }
    }

    [Fact]
    public void QrCodesAreAddedClearOfEachOtherAndEdited()
    {
        var (form, canvas) = Studio();
        using (form)
        {
            Assert.True(canvas.TryAddQrCode("https://example.org/a", 35, 5, 3, out string? error), error);
            Assert.True(canvas.TryAddQrCode("second code", 35, 5, 3, out error), error);
            DrawingItem[] codes = canvas.Document.Items.Where(item => item.Kind == DrawingKind.QrCode).ToArray();
            // The second code sits at 43 = 5 + 35 + 3, beside the first rather than over it.
            Assert.Equal([5d, 43d], codes.Select(item => item.X).ToArray());
            Assert.Equal(3, canvas.Document.Layers.Count);
            // Edits the second code, the one left selected after it was added.
            Assert.True(canvas.TryEditSelectedQrCode("changed", 50, out error), error);
            Assert.Equal(("changed", 50d), (codes[1].QrPayload, codes[1].Width));
            // The dialog's preview and the canvas refuse blank content alike.
            Assert.False(canvas.TryEditSelectedQrCode("  ", 50, out error));
            Assert.NotNull(error);
            Assert.Throws<InvalidDataException>(() => DrawingQrCode.Create("  "));
            // The dialog's preview gets the bare 21-module symbol; it draws the quiet zone itself.
            bool[,] modules = DrawingQrCode.Create("changed").ToModules();
            Assert.Equal((21, 21), (modules.GetLength(0), modules.GetLength(1)));
            // Three of the four corners are set, where a 21 × 21 symbol has its finder patterns;
            // [20, 20] is not checked.
            Assert.True(modules[0, 0] && modules[20, 0] && modules[0, 20]);
        }
    }

    [Fact]
    public void AutoLayoutArrangesAllArtworkInsideTheMargin()
    {
        var (form, canvas) = Studio();
        using (form)
        {
            DrawingItem[] items = Rectangles(canvas, (0, 0), (10, 5), (20, 10));
            // A 200 mm margin leaves no room on the 300 mm high bed, since 300 − 2 × 200 is below
            // zero, so the layout is refused.
            Assert.False(canvas.TryAutoLayout(200, 3, false, out string? error));
            Assert.NotNull(error);
            Assert.True(canvas.TryAutoLayout(5, 3, false, out error), error);
            Assert.All(items, item => Assert.True(item.X >= 5 && item.Y >= 5 && item.X + item.Width <= 495 && item.Y + item.Height <= 295));
            // No two rectangles overlap once arranged.
            Assert.Equal(3, items.Select(item => (item.X, item.Y)).Distinct().Count());
            // Only neighbouring pairs in array order are compared here.
            Assert.All(items.Zip(items.Skip(1), (first, second) => (first, second)), pair =>
                Assert.True(pair.first.X + pair.first.Width <= pair.second.X || pair.first.Y + pair.first.Height <= pair.second.Y ||
                            pair.second.X + pair.second.Width <= pair.first.X || pair.second.Y + pair.second.Height <= pair.first.Y));
        }
    }

    [Fact]
    public void AlignmentMovesTheSelectionOrGivesTheReason()
    {
        var (form, canvas) = Studio();
        using (form)
        {
            DrawingItem[] items = Rectangles(canvas, (10, 10), (100, 50));
            var bottom = (Task<string?>)Member(form, "AlignArtworkAsync", ArtworkAlignment.Bottom, ArtworkReferenceMode.Workspace)!;
            // Result blocks until the task ends. Null means no reason was given.
            Assert.Null(bottom.Result);
            // The pair moves as one: its span from 10 to 70 is brought down to the 300 mm bed
            // edge, a shift of 230, giving 240 and 280.
            Assert.Equal([240d, 280d], items.Select(item => item.Y).ToArray());
            var left = (Task<string?>)Member(form, "AlignArtworkAsync", ArtworkAlignment.Left, ArtworkReferenceMode.Selection)!;
            Assert.Null(left.Result);
            Assert.All(items, item => Assert.Equal(10, item.X));
            var gaps = (Task<string?>)Member(form, "AlignArtworkAsync", ArtworkAlignment.DistributeHorizontally, ArtworkReferenceMode.Selection)!;
            // With only two objects selected, the reason comes back as text rather than as an
            // exception.
            Assert.Equal("Select at least three objects to distribute them.", gaps.Result);
        }
    }

    [Fact]
    public void PlateListBecomesSheetsThatExportAndOpenInTheStudio()
    {
        PlateListOptions options = new(300, 200, 50, 25, 5, 0, PlateCorners.None, 0, 0, PlateHoles.None, 4, false);
        string list = string.Join("\n", Enumerable.Range(1, 34).Select(number => $"Plate {number}")) + "\nLast, two lines";
        PlateListPlan plan = PlateListGenerator.Create(options, list);
        // 35 entries at 30 per sheet need two sheets, and the second holds 5.
        Assert.Equal((30, 2), (plan.PlatesPerSheet, plan.SheetCount));
        string folder = Directory.CreateDirectory(TempFile("")).FullName;
        string[] paths = PlateSheetExport.GetFileNames(plan.SheetCount).Select(name => Path.Combine(folder, name)).ToArray();
        PlateSheetExport.Export(plan, paths);
        Assert.Equal(["plates-page-1.svg", "plates-page-2.svg"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).ToArray());
        Assert.Contains("Last", File.ReadAllText(paths[1]));
        var (form, canvas) = Studio();
        using (form)
        {
            // Index 1 is the second sheet, and its five entries become five text objects.
            Member(form, "AttachDocument", plan.CreateSheet(1));
            Assert.Equal(5, canvas.Document.Items.Count(item => item.Kind == DrawingKind.Text));
        }
        Assert.Throws<InvalidDataException>(() => PlateListGenerator.Create(options with { PlateWidth = 400 }, list));
    }

    [Fact]
    public void SavedPresetAppliesItsSpeedAndPowerToAnotherLayer()
    {
        // The studio's catalog lies under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempFile(""));
        MaterialPresetCatalog catalog = MaterialPresetCatalog.ForCurrentUser();
        foreach (var (name, speed) in new[] { ("Ash", 100d), ("Birch 3mm", 200d), ("Cork", 300d) })
            catalog.Save(MaterialPreset.FromLayer(name, new DrawingLayer { Name = "Birch", SpeedMmPerSecond = speed, PowerPercent = 40 }, false, true), false);
        MaterialPreset saved = catalog.Load()[1];
        Assert.True(saved.SpeedPowerOnly);
        Assert.True(saved.UpdatedAt > DateTimeOffset.Now.AddMinutes(-1));
        var (form, canvas) = Studio();
        using (form)
        {
            form.Show();
            DrawingLayer other = canvas.Document.Layers[0];
            (other.SpeedMmPerSecond, other.PowerPercent, other.Passes) = (20, 90, 3);
            // In Manage presets: delete the last row, then the first, then apply the one left.
            // One timer works the dialog, the other confirms each deletion.
            List<string> shown = [];
            Exception? failure = null;
            using System.Windows.Forms.Timer manage = new() { Interval = 20, Enabled = true }, confirm = new() { Interval = 20, Enabled = true };
            // Closes any open message box with OK, which confirms each deletion.
            confirm.Tick += (_, _) => Application.OpenForms.Cast<Form>().LastOrDefault(open => open.GetType().Name == "MessageBoxForm")?.DialogResult = DialogResult.OK;
            manage.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().LastOrDefault() is not { Text: "Manage presets" } dialog) return;
                List<Control> controls = StartTests.Descendants(dialog).ToList();
                ListBox entries = controls.OfType<ListBox>().Single();
                shown.Add(string.Join(", ", entries.Items.Cast<MaterialPreset>().Select(preset => preset.Name)));
                // The first visit selects the last row, Cork. Later visits select the first row:
                // Ash, then Birch 3mm once it is all that is left.
                entries.SelectedIndex = shown.Count == 1 ? entries.Items.Count - 1 : 0;
                // Deletes on the first two visits and applies on the third. An exception is kept
                // and the dialog cancelled, so the failure surfaces at the assert below rather
                // than being lost in the tick.
                try { controls.OfType<Button>().Single(button => button.Text == (shown.Count < 3 ? "Delete" : "Apply preset")).PerformClick(); }
                catch (Exception error) { failure = error; dialog.DialogResult = DialogResult.Cancel; }
            };
            Member(form, "ShowMaterialPresets");
            Assert.Null(failure);
            Assert.Equal(["Ash, Birch 3mm, Cork", "Ash, Birch 3mm", "Birch 3mm"], shown);
            Assert.Equal((200d, 40d, 3), (other.SpeedMmPerSecond, other.PowerPercent, other.Passes));
            Assert.Equal(["Birch 3mm"], catalog.Load().Select(preset => preset.Name));
        }
    }

    [Fact]
    public void PresetNamesAreReplacedOnlyWhenAskedAndRemovedWhateverTheirCase()
    {
        MaterialPresetCatalog catalog = new(TempFile(".json"));
        DrawingLayer layer = new() { Name = "Layer", SpeedMmPerSecond = 100, PowerPercent = 50 };
        catalog.Save(MaterialPreset.FromLayer("Oak", layer), false);
        layer.SpeedMmPerSecond = 300;
        // Names clash regardless of case. Without the replace flag the save throws, and the stored
        // speed stays 100.
        Assert.Throws<InvalidOperationException>(() => catalog.Save(MaterialPreset.FromLayer("OAK", layer), false));
        Assert.Equal(100, Assert.Single(catalog.Load()).SpeedMmPerSecond);
        // With replace, the entry takes the new case and speed.
        catalog.Save(MaterialPreset.FromLayer("OAK", layer), true);
        Assert.Equal(("OAK", 300d), (Assert.Single(catalog.Load()).Name, catalog.Load()[0].SpeedMmPerSecond));
        Assert.Throws<InvalidDataException>(() => catalog.Save(MaterialPreset.FromLayer(" ", layer), false));
        catalog.Remove("oak");
        Assert.Empty(catalog.Load());
    }

    [Fact]
    public void CsvFieldsFollowQuotingRules()
    {
        // The blank line between rows is skipped. A quoted field may hold a comma, doubled quotes
        // or a newline, and the trailing newline ends the last row.
        DrawingTextImport.CsvTable table = DrawingTextImport.ParseCsv("a,\"b, c\",\"say \"\"hi\"\"\"\r\n\r\n\"two\nlines\",x\n");
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal(["a", "b, c", "say \"hi\""], table.Rows[0]);
        Assert.Equal(["two\nlines", "x"], table.Rows[1]);
        Assert.Equal(3, table.ColumnCount);
        Assert.Equal(["b, c", "x"], table.GetColumn(1, false));
        // With true, the first row is skipped as a header, and the second row, which has no third
        // cell, gives an empty string.
        Assert.Equal([""], table.GetColumn(2, true));
        // A quote that is never closed is refused.
        Assert.Throws<InvalidDataException>(() => DrawingTextImport.ParseCsv("a,\"open\n"));
    }

    [Fact]
    public void CsvHeaderNamesTheColumnsAndIsLeftOutOfTheText()
    {
        DrawingTextImport.CsvTable table = DrawingTextImport.ParseCsv("Name,,Note\nAnn,1,\"x\ny\"\n");
        // With a header, a blank name becomes Column n; without one, every column is named by its
        // position.
        Assert.Equal(["Name", "Column 2", "Note"], table.ColumnNames(true));
        Assert.Equal(["Column 1", "Column 2", "Column 3"], table.ColumnNames(false));
        Assert.Equal(["Ann"], DrawingTextImport.ParseCsv(table, "Name", true, false));
        Assert.Equal(["Name", "Ann"], DrawingTextImport.ParseCsv(table, "Column 1", false, false));
        // True as the last argument splits the multi-line cell into separate entries.
        Assert.Equal(["x", "y"], DrawingTextImport.ParseCsv(table, "Note", true, true));
        // Without a header, Name is data rather than a column name, so asking for it throws.
        Assert.Throws<ArgumentException>(() => DrawingTextImport.ParseCsv(table, "Name", false, false));
    }
}
