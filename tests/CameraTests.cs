using System.Reflection;

namespace BribeTor.Tests;

/// <summary>
/// Job 21 on the stand-in camera of stubs/ (libole32.so; standin.conf lists one "USB Camera" of
/// 640 × 480).
/// </summary>
public sealed class CameraTests
{
    [Fact]
    public void ListsTheCameraAndStartsAndStopsItsPreviewTwice()
    {
        var devices = DirectShowCamera.FindDevices();
        try
        {
            Assert.Equal(["USB Camera"], devices.Select(device => device.Name));
            using var video = new Panel { Size = new Size(690, 400) };
            // Start, Stop, then Start again from the same listed device, as the dialog's toggle does.
            for (int start = 0; start < 2; start++)
            {
                var camera = DirectShowCamera.Open(devices[0], video.Handle, video.ClientSize);
                camera.Dispose();
                camera.Dispose();
            }
        }
        finally
        {
            foreach (var device in devices) device.Dispose();
        }
    }

    [Theory]
    [InlineData(800, 400, 133, 0, 533, 400)] // wider than 4:3: full height, centred across
    [InlineData(400, 600, 0, 150, 400, 300)] // taller than 4:3: full width, centred down
    [InlineData(1, 1000, 0, 499, 1, 1)] // a sliver still gets a pixel each way
    public void VideoFitsTheAreaAtItsAspectRatioAndIsCentred(
        int areaWidth, int areaHeight, int left, int top, int width, int height)
    {
        var devices = DirectShowCamera.FindDevices();
        using var video = new Panel();
        var camera = DirectShowCamera.Open(devices[0], video.Handle, new Size(areaWidth, areaHeight));
        try
        {
            Assert.Equal(new Rectangle(left, top, width, height), VideoBounds(camera));
            camera.Resize(new Size(areaWidth, 0));
            Assert.Equal(new Rectangle(left, top, width, height), VideoBounds(camera));
        }
        finally
        {
            camera.Dispose();
            foreach (var device in devices) device.Dispose();
        }
    }

    /// <summary>
    /// Where the camera placed its video window, read back through the camera's own interface.
    /// </summary>
    private static Rectangle VideoBounds(DirectShowCamera camera)
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        object window = typeof(DirectShowCamera).GetField("window", Private)!.GetValue(camera)!;
        Type windowType = typeof(DirectShowCamera).GetNestedType("IVideoWindow", BindingFlags.NonPublic)!;
        int Read(string name)
        {
            var arguments = new object[] { 0 };
            windowType.GetMethod(name)!.Invoke(window, arguments);
            return (int)arguments[0];
        }
        return new Rectangle(Read("GetLeft"), Read("GetTop"), Read("GetWidth"), Read("GetHeight"));
    }
}
