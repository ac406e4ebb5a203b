/*
 * Drives laser jobs through the program's classes against a USB controller library on the library
 * path, and checks the rules those runs rely on with an in-memory controller. Each instance
 * creates a private temp folder in its constructor and deletes it in Dispose; calibration and DXF
 * files are written there. Plan turns a two-layer drawing into a job plan and LoadCalibration
 * loads the embedded configuration text. Both feed MetalmasterJobProgram factories, whose programs
 * MetalmasterBenchRun.Run sends block by block. ScriptedController lets tests set the reported
 * state, inject a failure on one block, and read back everything sent.
 */
namespace BribeTor.Tests;

/// <summary>
/// Jobs 22 to 24 on the stand-in MM100 of stubs/ (on LD_LIBRARY_PATH), then the rules they rest on.
/// </summary>
public sealed class MetalmasterUsbTests : IDisposable
{
    /// <summary>
    /// Key=value lens, laser and port settings under one [default] section, written out for each
    /// LoadCalibration call.
    /// </summary>
    private const string Calibration = """
        [default]
        LEN_WORKSIZE=110
        LEN_ENABLECORFILE=0
        LEN_GRID=0
        LEN_FIELDOFFSETX=0
        LEN_FIELDOFFSETY=0
        LEN_ROTATEANGLE=0
        LEN_ROTATEOX=0
        LEN_ROTATEOY=0
        LEN_XYFLIP=0
        LEN_XINVERT=0
        LEN_YINVERT=1
        LEN_SCALEX=100
        LEN_SCALEY=100
        LEN_PRRLX=1
        LEN_PRRLY=1
        LEN_TRAPEX=1
        LEN_TRAPEY=1
        LEN_BUCKETX=1
        LEN_BUCKETY=1
        REDLIGHTSCALEX=1
        REDLIGHTSCALEY=1
        REDLIGHTOFFSETX=0
        REDLIGHTOFFSETY=0
        LASERTYPE=2
        FIBERTYPE=0
        LASERCONTAINSREDLIGHT=1
        REDLIGHTOUTPORT=0
        RedLightOutportLowValid=0
        REDLIGHTSPEED=7000
        DOORINPORT=0
        DoorInportLowValid=1
        STARTMARKPORT=1
        MarkInPortLowValid=1
        LEN_MINSPEED=1
        LEN_MAXSPEED=10000
        OPC_MINPWMFREQ=20000
        OPC_MAXPWMFREQ=200000
        """;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "mm100-" + Guid.NewGuid().ToString("N"));

    public MetalmasterUsbTests() => Directory.CreateDirectory(folder);

    /// <summary>
    /// The recursive delete removes the calibration and DXF files together with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Job22_ReadinessReadsAnAuthorizedIdleController()
    {
        // Reads firmware, authorization and test availability directly from the connected
        // controller.
        var state = MetalmasterBenchRun.ReadController();

        Assert.NotEqual("", state.Firmware);
        Assert.True(state.Authorized);
        Assert.True(state.TestAvailable);
    }

    [Fact]
    public void Job23_MarkConfirmsEveryBlockAndLeavesTheControllerIdle()
    {
        // The counter is read before the run so the check can expect exactly one more mark.
        var before = MetalmasterBenchRun.ReadController().Status.CompletedMarkCount;
        var program = MetalmasterJobProgram.CreateLiveMark(Plan(), LoadCalibration());

        Assert.True(MetalmasterBenchRun.Run(program, CancellationToken.None));

        var after = MetalmasterBenchRun.ReadController();
        Assert.True(after.TestAvailable);
        // Casting the sum back to ushort makes the expectation wrap to 0 when the counter stood at
        // 65535.
        Assert.Equal((ushort)(before + 1), after.Status.CompletedMarkCount);
        Assert.Equal(128, after.Status.LastCommand);
    }

    [Fact]
    public void Job24_DxfHoldsEachLayersStrokes()
    {
        var plan = Plan();
        var path = Path.Combine(folder, "design.dxf");

        MetalmasterDxfExport.Write(path, plan);

        var pairs = ReadPairs(path);
        // Layer table entries are the group-code 2 values that directly follow a LAYER value;
        // their order must follow the plan's layers.
        var tableNames = pairs.Where((pair, index) => pair.Code == 2 && index > 0 && pairs[index - 1].Value == "LAYER")
            .Select(pair => pair.Value).ToArray();
        Assert.Equal(["Engrave", "Cut"], tableNames);
        foreach (var layer in plan.Layers)
        {
            // Counts entity starts (code 0, LINE or POLYLINE) whose next pair carries this layer's
            // name. Each stroke must become exactly one entity.
            var entities = pairs.Where((pair, index) => pair.Code == 0 && pair.Value is "LINE" or "POLYLINE" &&
                pairs[index + 1].Value == layer.Name).Count();
            Assert.Equal(layer.Strokes.Count, entities);
        }
        // The file must close with EOF as its last value.
        Assert.Equal("EOF", pairs[^1].Value);
    }

    [Fact]
    public void StopDuringRedLightPreview_LeavesTheControllerIdleWithTheLightOff()
    {
        // The third argument, true, builds a red-light preview; the token source cancels itself
        // after 400 ms, stopping the run partway.
        var program = MetalmasterJobProgram.Create(Plan(), LoadCalibration(), true);
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));

        // A cancelled run returns false instead of throwing.
        Assert.False(MetalmasterBenchRun.Run(program, stop.Token));

        var after = MetalmasterBenchRun.ReadController();
        Assert.True(after.Idle);
        Assert.False(after.Outputs.Output0High);
    }

    [Theory]
    [InlineData("door input active")]
    [InlineData("engine running")]
    [InlineData("red light on")]
    [InlineData("not authorized")]
    [InlineData("cache full")]
    public void Run_RefusesAControllerThatCannotTakeTheJob(string fault)
    {
        // Each row spoils one fact on a controller whose default Status, output and authorization
        // let the job through.
        var controller = new ScriptedController();
        controller.Status = fault switch
        {
            "door input active" => controller.Status with { Input0High = false, InputsHealthy = false },
            "engine running" => controller.Status with { EngineStarted = true },
            "cache full" => controller.Status with { FreeCacheBytes = 11 },
            _ => controller.Status
        };
        controller.Output0High = fault == "red light on";
        controller.Authorized = fault != "not authorized";
        var program = MetalmasterJobProgram.CreateDryRun(Plan(), LoadCalibration());

        // Capturing the exception lets the test accept either an invalid-operation or an I/O
        // failure.
        var error = Record.Exception(() => MetalmasterBenchRun.Run(program, controller, CancellationToken.None));

        Assert.True(error is InvalidOperationException or IOException, error?.ToString());
        // The refusal must come before any control operation or block is sent.
        Assert.Empty(controller.Sent);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Run_FaultDuringJobStopsTheControllerOrPointsToThePhysicalStop(bool sessionLost)
    {
        // A single exception instance, so the test can tell whether Run rethrew it or wrapped it.
        var fault = new IOException("The block was not taken.");
        var controller = new ScriptedController();
        // Non-geometry blocks sent before the first geometry block pass; the fault fires on that
        // geometry block. CanContinue is set first, so Run sees the session state at the moment of
        // failure.
        controller.Fault = block =>
        {
            if (block.Kind != MetalmasterJobBlockKind.Geometry) return;
            controller.CanContinue = !sessionLost;
            throw fault;
        };
        var program = MetalmasterJobProgram.CreateDryRun(Plan(), LoadCalibration());

        var error = Assert.IsType<IOException>(
            Record.Exception(() => MetalmasterBenchRun.Run(program, controller, CancellationToken.None)));

        // Sent mixes control operations with block kinds; everything after the first Geometry
        // entry is what Run sent in answer to the fault.
        var afterFault = controller.Sent.SkipWhile(sent => !Equals(sent, MetalmasterJobBlockKind.Geometry)).Skip(1);
        if (sessionLost)
        {
            // With the session lost, Run wraps the fault, sends nothing further, and names the
            // physical stop in its message.
            Assert.Same(fault, error.InnerException);
            Assert.Contains("physical stop", error.Message);
            Assert.Empty(afterFault);
        }
        else
        {
            // With the session alive, the original exception escapes unwrapped after exactly this
            // recovery sequence.
            Assert.Same(fault, error);
            Assert.Equal(new object[]
            {
                MetalmasterControlOperation.ResetEngine, MetalmasterControlOperation.ClearQueue,
                MetalmasterControlOperation.ResetEngine, MetalmasterControlOperation.RedOutputLow
            }, afterFault);
        }
    }

    [Fact]
    public void Dxf_WritesLinesAndClosedPolylinesInMillimetresOnLegalDistinctLayers()
    {
        // Two layer names differ only by a space and an underscore. The first becomes Fill_1, and
        // the second, clashing with it, becomes Fill_1_2.
        var plan = new LaserJobPlan(new LaserJobBounds(10, 10, 40, 30), [
            new LaserJobLayer("Fill 1", LayerMode.Engrave, 500, 30, 1,
                [new LaserStroke([new(10, 10), new(40, 10)])]),
            new LaserJobLayer("Fill_1", LayerMode.Cut, 500, 30, 1,
                [new LaserStroke([new(10, 10), new(40, 10), new(40, 30), new(10, 10)])])
        ]) { WorkspaceWidth = 110, WorkspaceHeight = 110 };
        var path = Path.Combine(folder, "rules.dxf");

        MetalmasterDxfExport.Write(path, plan);

        // Trace for the line: x runs from 10 to 40, y becomes 110 − 10 = 100, and z is 0.
        var text = File.ReadAllText(path);
        // Y is measured up from the field's bottom edge: 10 mm from the top is 100 mm up.
        Assert.Contains("0\nLINE\n8\nFill_1\n10\n10\n20\n100\n30\n0\n11\n40\n21\n100\n31\n0\n", text);
        // The closed stroke becomes a POLYLINE with group 66 set to 1 (vertices follow) and group
        // 70 set to 1 (closed).
        Assert.Contains("0\nPOLYLINE\n8\nFill_1_2\n66\n1\n70\n1\n", text);
        // Three VERTEX records, not four: the repeated first point is dropped because the closed
        // flag joins the ends.
        Assert.Equal(3, text.Split(["0\nVERTEX\n8\nFill_1_2\n"], StringSplitOptions.None).Length - 1);
    }

    /// <summary>Two objects on two layers: a hatched rectangle to engrave and an ellipse to cut.</summary>
    private static LaserJobPlan Plan()
    {
        var engrave = new DrawingLayer
        {
            Name = "Engrave", Mode = LayerMode.Engrave,
            Fibre = FibreLayerSettings.Default with { HatchSpacingMm = 0.5 }
        };
        var cut = new DrawingLayer { Name = "Cut", Mode = LayerMode.Cut, Color = "#C0392B" };
        var document = new DrawingDocument
        {
            Layers = [engrave, cut],
            Items =
            [
                new DrawingItem { Kind = DrawingKind.Rectangle, LayerId = engrave.Id, X = 20, Y = 20, Width = 30, Height = 15 },
                new DrawingItem { Kind = DrawingKind.Ellipse, LayerId = cut.Id, X = 60, Y = 50, Width = 25, Height = 25 }
            ]
        };
        // Converts the document for a 110 × 110 mm field, the same size as LEN_WORKSIZE in the
        // calibration text.
        return LaserJobPlan.CreateMetalmaster(document, 110, 110);
    }

    private MetalmasterLensCalibration LoadCalibration()
    {
        // Rewritten on each call, so the file always holds exactly the constant's text.
        var path = Path.Combine(folder, "LmcPar.cfg");
        File.WriteAllText(path, Calibration);
        return MetalmasterLensCalibration.Load(path);
    }

    private static List<(int Code, string Value)> ReadPairs(string path)
    {
        var lines = File.ReadAllLines(path);
        // DXF alternates a group-code line with a value line, so pairs are taken two lines at a
        // time and a trailing odd line is ignored. Codes are trimmed before parsing because they
        // may be padded.
        return Enumerable.Range(0, lines.Length / 2)
            .Select(index => (int.Parse(lines[index * 2].Trim()), lines[index * 2 + 1])).ToList();
    }

    /// <summary>A controller that answers from fields the test sets and records what it was sent.</summary>
    private sealed class ScriptedController : IMetalmasterBenchTransport
    {
        public MetalmasterControllerStatus Status = new(true, false, true, true, true, 65536, 7, 0);
        public bool Output0High;
        public bool Authorized = true;
        public Action<MetalmasterJobBlock>? Fault;
        /// <summary>
        /// Holds MetalmasterControlOperation values and MetalmasterJobBlockKind values together, in
        /// the order they were sent.
        /// </summary>
        public List<object> Sent { get; } = [];
        public bool CanContinue { get; set; } = true;
        public string FirmwareVersion => "test";

        public bool ReadAuthorization(CancellationToken cancellationToken = default) => Authorized;
        public MetalmasterControllerStatus ReadState(CancellationToken cancellationToken = default) => Status;
        public MetalmasterOutputState ReadOutputState(CancellationToken cancellationToken = default) => new(Output0High);

        /// <summary>
        /// ResetEngine and StartEngine set EngineStarted, and ResetEngine or RedOutputLow drop
        /// output 0. A recovery sequence therefore leaves the controller idle with the light off.
        /// </summary>
        public void SendControl(MetalmasterControlOperation operation, CancellationToken cancellationToken = default)
        {
            Sent.Add(operation);
            if (operation is MetalmasterControlOperation.ResetEngine or MetalmasterControlOperation.StartEngine)
                Status = Status with { EngineStarted = operation == MetalmasterControlOperation.StartEngine };
            if (operation is MetalmasterControlOperation.ResetEngine or MetalmasterControlOperation.RedOutputLow)
                Output0High = false;
        }

        /// <summary>
        /// The kind is recorded before the fault hook runs, so a failing block still appears in
        /// Sent. Only a block that succeeds updates the last command and, if it completes a mark,
        /// the counter.
        /// </summary>
        public MetalmasterBulkReceipt SendJobBlock(MetalmasterJobBlock block, CancellationToken cancellationToken = default)
        {
            Sent.Add(block.Kind);
            Fault?.Invoke(block);
            Status = Status with
            {
                LastCommand = (byte)block.LastOpcode,
                CompletedMarkCount = block.CompletesMark ? (ushort)(Status.CompletedMarkCount + 1) : Status.CompletedMarkCount
            };
            // The receipt reports every byte of the block as taken.
            return new(block.Bytes.Length);
        }
    }
}
