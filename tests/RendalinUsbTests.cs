/*
 * Exercises the laser controller's USB jobs through the program's own classes, steering the
 * controller library through a settings file named by the STANDIN_CONFIG environment variable.
 * Configure writes a new temp file holding the test's lines followed by defaults for stored jobs
 * and run time. Dispose clears the variable and deletes every file recorded in files. TwoLayerPlan
 * builds a cut rectangle and an engraved ellipse, Upload stages them through a job link, and later
 * tests start, stop or query that staged job. Non-public form methods and their results are
 * reached through reflection helpers.
 */
using System.Reflection;
using System.Text.Json;

namespace BribeTor.Tests;

/// <summary>
/// The Rendalin's USB jobs through the program's own classes, on the stand-in TL-A1 of stubs/
/// (run with LD_LIBRARY_PATH at stubs/). Each test gives the stand-in its own settings file.
/// </summary>
public sealed class RendalinUsbTests : IDisposable
{
    /// <summary>
    /// The device instance id that every job link and readiness check addresses; readiness must
    /// report it back unchanged.
    /// </summary>
    private const string InstanceId = @"USB\VID_1FC9&PID_201E\TLA1000417";
    private readonly List<string> files = [];

    /// <summary>
    /// Every test starts with a default settings file; a test that calls Configure again replaces
    /// it with a newer one.
    /// </summary>
    public RendalinUsbTests() => Configure();

    public void Dispose()
    {
        // The variable is process-wide, so clearing it keeps later tests from reading this test's
        // settings.
        Environment.SetEnvironmentVariable("STANDIN_CONFIG", null);
        files.ForEach(File.Delete);
    }

    /// <summary>
    /// A new file each time, so the stand-in sees the change at once. Earlier lines win.
    /// </summary>
    private void Configure(params string[] settings)
    {
        string path = Path.GetTempFileName();
        files.Add(path);
        // The test's lines go ahead of the defaults, so a test's own tla1.jobs overrides the
        // default list.
        File.WriteAllLines(path, [.. settings, "tla1.jobs=LOGOOUT", "tla1.run_ms=60000"]);
        Environment.SetEnvironmentVariable("STANDIN_CONFIG", path);
    }

    private static LaserJobPlan TwoLayerPlan()
    {
        var document = new DrawingDocument();
        // A new document already holds one layer, which serves here as the cut layer.
        var cut = document.Layers[0];
        var engrave = new DrawingLayer { Name = "Engrave", Mode = LayerMode.Engrave, EngravingDpi = 250 };
        document.Layers.Add(engrave);
        document.Items.Add(new DrawingItem { Kind = DrawingKind.Rectangle, LayerId = cut.Id, X = 20, Y = 20, Width = 60, Height = 30 });
        document.Items.Add(new DrawingItem { Kind = DrawingKind.Ellipse, LayerId = engrave.Id, X = 30, Y = 25, Width = 20, Height = 20 });
        // The plan is laid out for a 500 × 300 area, then converted to the mirrored-X coordinates
        // the controller uses.
        return LaserJobPlan.Create(document, 500, 300).ToControllerCoordinates();
    }

    /// <summary>
    /// Opens a job link for the instance and stages the plan; it throws when the controller is
    /// refused or absent.
    /// </summary>
    private static StagedTopWisdomJob Upload() =>
        WinUsbProbe.WithJobLink(InstanceId, link => TopWisdomJobRunner.Stage(link, TwoLayerPlan()));

    /// <summary>
    /// Invokes a non-public static method by name; a wrong name fails with a
    /// NullReferenceException.
    /// </summary>
    private static object? Private(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);

    /// <summary>
    /// Reads a public property from a result whose type the test does not name.
    /// </summary>
    private static T Member<T>(object record, string name) => (T)record.GetType().GetProperty(name)!.GetValue(record)!;

    [Fact]
    public void ControllerCoordinatesMirrorXAndKeepWhereEachObjectEnds()
    {
        var plan = new LaserJobPlan(new LaserJobBounds(20, 10, 120, 30), [
            new LaserJobLayer("Cut", LayerMode.Cut, 100, 50, 1, [
                new LaserStroke([new(20, 10), new(120, 10)]) { EndsObject = false },
                new LaserStroke([new(20, 30), new(120, 30)])])
        ]);

        var converted = plan.ToControllerCoordinates();

        // The numbers fit x → 500 − x: 20 and 120 become 480 and 380, and Left and Right swap so
        // they stay ordered.
        Assert.Equal((380d, 480d), (converted.Bounds.Left, converted.Bounds.Right));
        // Point order within the stroke is kept, so its X values run 480 then 380.
        Assert.Equal([480d, 380d], converted.Layers[0].Strokes[0].Points.Select(point => point.X));
        // EndsObject flags carry across unchanged.
        Assert.Equal([false, true], converted.Layers[0].Strokes.Select(stroke => stroke.EndsObject));
    }

    [Fact]
    public void ReadJobsCommandListsAnUploadedJob()
    {
        var staged = Upload();
        string output = Path.GetTempFileName();
        files.Add(output);

        // Runs the program's entry point as the command line would, with --read-jobs and an output
        // path; it writes a JSON report there and returns the exit code.
        var code = typeof(DeviceScan).Assembly.EntryPoint!.Invoke(null, [new[] { "--read-jobs", output }]);

        using var report = JsonDocument.Parse(File.ReadAllText(output));
        var jobs = report.RootElement.GetProperty("Connections")[0].GetProperty("StoredJobs").GetProperty("Jobs");
        Assert.Equal(0, code);
        // The uploaded job is listed under its staged name plus .OUT.
        Assert.Contains(jobs.EnumerateArray(), job => job.GetProperty("DisplayName").GetString() == staged.Name + ".OUT");
    }

    [Fact]
    public void ReadinessFindsTheIdleController()
    {
        var status = Private(typeof(StudioForm), "ReadRendalinReadiness")!;

        Assert.True(Member<bool>(status, "Ready"));
        Assert.Equal(InstanceId, Member<string>(status, "InstanceId"));
        Assert.Equal("V.L020.037", Member<string>(status, "Firmware"));
        Assert.Equal("TL-A1 · 500 × 300 mm", Member<string>(status, "MachineSummary"));
    }

    [Fact]
    public void ControllerToolsReadFirmwareStoredJobsAndHeadPosition()
    {
        // A fractional and a negative coordinate check that both reach the result exactly.
        Configure("tla1.x_mm=125.5", "tla1.y_mm=-4.25");

        var firmware = DeviceScan.Read(ControllerQuery.Firmware).Connections.Single().MachineInfo!;
        var jobs = DeviceScan.Read(ControllerQuery.StoredJobs).Connections.Single().StoredJobs!;
        var position = DeviceScan.Read(ControllerQuery.Position).Connections.Single().Position!;

        Assert.Equal("V.L020.037", firmware.Firmware);
        Assert.True(jobs.Success);
        Assert.Equal("LOGO.OUT", jobs.Jobs[0].DisplayName);
        Assert.Equal((125.5, -4.25), (position.XMillimeters, position.YMillimeters));
    }

    [Fact]
    public void UsbDetailsReportTheDeviceItsHubPortAndEndpoints()
    {
        // FormatReport lays out aligned name and value columns; these checks match its spacing
        // exactly.
        var text = (string)Private(typeof(MainForm), "FormatReport", DeviceScan.Read())!;

        Assert.Contains("Controller            TLA1000417", text);
        Assert.Contains("Windows device check  OK", text);
        Assert.Contains("USB hub port          1", text);
        Assert.Contains("  0x82                Bulk IN, 64 bytes", text);
        Assert.Contains("The TopWisdom TL-A1 responded to standard USB descriptor queries.", text);
    }

    [Fact]
    public void StagedJobStartsAndStops()
    {
        var staged = Upload();

        // Start and stop each open their own job link, so the run state is checked across separate
        // sessions.
        var working = WinUsbProbe.WithJobLink(InstanceId, link =>
        {
            TopWisdomJobRunner.Start(link, staged);
            return link.ReadRunState().State;
        });
        var stopped = WinUsbProbe.WithJobLink(InstanceId, link =>
        {
            TopWisdomJobRunner.Stop(link);
            return link.ReadRunState().State;
        });

        // Staged names are TM followed by six upper-case hex digits.
        Assert.Matches("^TM[0-9A-F]{6}$", staged.Name);
        Assert.Equal(TopWisdomRunState.Working, working);
        Assert.Equal(TopWisdomRunState.Idle, stopped);
    }

    [Fact]
    public void AutofocusSetupExplainsTheFocusConfiguration()
    {
        Configure("tla1.focal_length_mm=38.1", "tla1.focus_mode=1");

        var configuration = WinUsbProbe.ReadFocusConfig(InstanceId);
        var text = (string)Private(typeof(StudioForm), "DescribeAutofocusConfiguration", configuration)!;

        Assert.Equal("Received", configuration.Status);
        Assert.Contains("Equipment mode is set for autofocus.", text);
        Assert.Contains("Configured focal length is 38.1 mm.", text);
        Assert.Contains("Stored focus selection is Semi-Auto.", text);
        Assert.Contains("The configured U-axis limit input is enabled.", text);
    }

    [Theory]
    [InlineData("tla1.present=0", false, "Connect the TL-A1 over USB.")]
    [InlineData("tla1.problem=28", true, "Windows reports USB device code 28.")]
    [InlineData("tla1.firmware=V.L020.041", true, "This profile requires TL-A1 firmware V.L020.037.")]
    [InlineData("tla1.travel_y_mm=301", true, "This profile requires a 500 × 300 mm work area.")]
    public void ReadinessSaysWhatKeepsJobsBack(string setting, bool listed, string message)
    {
        // Only an absent device drops out of the Windows device list. A device-code problem, the
        // wrong firmware or the wrong travel still leave exactly one entry, yet each blocks
        // readiness.
        Configure(setting);

        var status = Private(typeof(StudioForm), "ReadRendalinReadiness")!;

        Assert.False(Member<bool>(status, "Ready"));
        Assert.Equal(message, Member<string>(status, "Message"));
        Assert.Equal(listed, DeviceScan.Read().WindowsDevices.Length == 1);
    }

    [Fact]
    public void ReadinessWaitsWhileAJobRuns()
    {
        var staged = Upload();
        // The job is left running so readiness and a second upload meet a busy controller; the
        // finally block stops it so later tests find the controller idle.
        WinUsbProbe.WithJobLink(InstanceId, link => { TopWisdomJobRunner.Start(link, staged); return true; });
        try
        {
            var status = Private(typeof(StudioForm), "ReadRendalinReadiness")!;

            Assert.False(Member<bool>(status, "Ready"));
            Assert.Equal("The TL-A1 is working.", Member<string>(status, "Message"));
            // Staging while a job runs is refused as an invalid operation.
            Assert.Throws<InvalidOperationException>(Upload);
        }
        finally
        {
            WinUsbProbe.WithJobLink(InstanceId, link => { TopWisdomJobRunner.Stop(link); return true; });
        }
    }

    [Theory]
    [InlineData("tla1.firmware=V.L020.041", typeof(InvalidOperationException))]
    [InlineData("tla1.travel_x_mm=600", typeof(InvalidOperationException))]
    [InlineData("tla1.present=0", typeof(IOException))]
    public void UploadRefusesAControllerThatDoesNotMatch(string setting, Type error)
    {
        // A controller that does not match is refused as an invalid operation; an absent one fails
        // as I/O.
        Configure(setting);

        Assert.IsType(error, Record.Exception(Upload));
    }

    [Theory]
    [InlineData("LOGOOUT,A.OUT,OUT,PLATE", "Received", "LOGO.OUT|A.OUT|OUT|PLATE")]
    [InlineData("GOOD,BAD/NAME,LATER", "UnrecognizedResponse", "GOOD")]
    [InlineData("..", "UnrecognizedResponse", "")]
    [InlineData("A:B", "UnrecognizedResponse", "")]
    public void StoredJobNamesAreShownOrRejected(string stored, string status, string shown)
    {
        // A listing is Received only when every name is acceptable. The first unacceptable name
        // ends the list, keeping only the names before it, as GOOD shows. A name ending in OUT
        // without a dot, such as LOGOOUT, is shown as LOGO.OUT, while a bare OUT or PLATE is shown
        // as stored.
        Configure("tla1.jobs=" + stored);

        var jobs = DeviceScan.Read(ControllerQuery.StoredJobs).Connections.Single().StoredJobs!;

        Assert.Equal(status, jobs.Status);
        Assert.Equal(shown, string.Join("|", jobs.Jobs.Select(job => job.DisplayName)));
    }

    [Theory]
    [InlineData(null, TopWisdomRunState.Unknown)]
    [InlineData(0u, TopWisdomRunState.Idle)]
    [InlineData(2u, TopWisdomRunState.Idle)]
    [InlineData(1u, TopWisdomRunState.Working)]
    [InlineData(3u, TopWisdomRunState.Paused)]
    public void RunStateDecodesBusyAndPausedBits(uint? flags, TopWisdomRunState state)
    {
        // Trace: bit 0 means busy and bit 1 paused. So 1 is working and 3 is paused, while 0 is
        // idle and 2, paused without busy, is also idle. Null flags decode to Unknown.
        var result = new RunStateResult { RawFlags = flags };

        Assert.Equal(state, result.State);
        // Success is false only when no flags were read.
        Assert.Equal(state != TopWisdomRunState.Unknown, result.Success);
    }
}
