/*
 * Enumerates video capture devices through the system device enumerator and reads each one's
 * friendly name. It also builds a preview graph for a chosen device, with the video window
 * parented to a window handle the caller supplies. FindDevices returns Device objects that each
 * hold one moniker; Open binds that moniker to a source filter, lets the capture graph builder
 * render its preview stream, then sizes, shows and runs the window. Resize fits the video inside
 * the given area using the size read at open time, and Dispose stops playback, detaches the window
 * and releases the graph. Temporary COM objects are released in finally blocks, so only the graph
 * outlives Open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BribeTor;

// A small DirectShow client that lists the video capture devices and hosts the live
// preview of one of them inside a parent window.
internal sealed partial class DirectShowCamera : IDisposable
{
    private static readonly Guid SystemDeviceEnumerator =
        new("62be5d10-60eb-11d0-bd3b-00a0c911ce86");
    private static readonly Guid VideoInputCategory =
        new("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    private static readonly Guid FilterGraph =
        new("e436ebb3-524f-11ce-9f53-0020af0ba770");
    private static readonly Guid CaptureGraphBuilder =
        new("bf87b6e1-8c27-11d0-b3f0-00aa003761c5");
    private static readonly Guid PreviewPinCategory =
        new("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    private static readonly Guid VideoMediaType =
        new("73646976-0000-0010-8000-00aa00389b71");
    private const int ChildWindowStyle = 0x40000000;
    private const int ClipSiblingsWindowStyle = 0x04000000;
    private const int AutomationTrue = -1;

    public sealed class Device : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose, so Moniker throws afterwards and a second Dispose passes null to
        /// Release, which ignores it.
        /// </summary>
        private IMoniker? boundMoniker;

        public Device(string name, IMoniker moniker)
        {
            boundMoniker = moniker;
            Name = name;
        }

        public string Name { get; }
        public IMoniker Moniker => boundMoniker ??
            throw new ObjectDisposedException(nameof(Device));
        public void Dispose()
        {
            Release(boundMoniker);
            boundMoniker = null;
        }
    }

    /// <summary>
    /// window and mediaControl are casts of this one graph object, so releasing graph in Dispose
    /// ends all three.
    /// </summary>
    private object? graph;
    private IVideoWindow? window;
    private IMediaControl? mediaControl;
    /// <summary>
    /// Stays empty when the video size cannot be read, and Resize then stretches the video to the
    /// whole area.
    /// </summary>
    private Size nativeSize;

    /// <summary>
    /// The caller owns the returned devices and must dispose each one; on a failure outside the
    /// per-device catch, the devices built so far are disposed before the exception is rethrown.
    /// </summary>
    public static IReadOnlyList<Device> FindDevices()
    {
        var devices = new List<Device>();
        object? devEnum = null;
        IEnumMoniker? monikers = null;
        IBindCtx? bindContext = null;
        try
        {
            devEnum = Create(SystemDeviceEnumerator);
            var category = VideoInputCategory;
            // Check throws only for failure codes, so a success code that leaves monikers null
            // falls through to the empty-list return below.
            Check(((ICreateDevEnum)devEnum).CreateClassEnumerator(
                ref category, out monikers, 0));
            if (monikers == null) return devices;
            Check(CreateBindCtx(0, out bindContext));
            // Next returns 0 only while it hands back a moniker; any other code ends the loop.
            while (monikers.Next(1, out IMoniker moniker, IntPtr.Zero) == 0)
            {
                object? propertyObject = null;
                // The moniker passes to the Device only once Add has succeeded; in every other
                // case the finally block releases it.
                bool keepMoniker = false;
                try
                {
                    Guid propertyId = typeof(IPropertyBag).GUID;
                    // BindToStorage and Read failures surface as COMException, which the catch
                    // turns into skipping just this device.
                    moniker.BindToStorage(
                        bindContext, null, ref propertyId, out propertyObject);
                    object? value;
                    Check(((IPropertyBag)propertyObject).Read(
                        "FriendlyName", out value, IntPtr.Zero));
                    // A name that is missing or not a string gets the fixed fallback text.
                    devices.Add(new Device(value as string ?? "Windows camera",
                        moniker));
                    keepMoniker = true;
                }
                catch (COMException)
                {
                    // A device can disappear or refuse its metadata without
                    // making the other cameras unavailable.
                }
                finally
                {
                    Release(propertyObject);
                    if (!keepMoniker) Release(moniker);
                }
            }
            return devices;
        }
        catch
        {
            foreach (Device device in devices)
            {
                device.Dispose();
            }
            throw;
        }
        finally
        {
            Release(bindContext);
            Release(monikers);
            Release(devEnum);
        }
    }

    /// <summary>
    /// The caller owns the returned camera, while the device keeps its moniker. On any failure the
    /// half-built camera is disposed and the exception rethrown.
    /// </summary>
    public static DirectShowCamera Open(Device device, nint parent, Size size)
    {
        var camera = new DirectShowCamera();
        object? captureBuilder = null;
        object? source = null;
        IBindCtx? bindContext = null;
        try
        {
            camera.graph = Create(FilterGraph);
            captureBuilder = Create(CaptureGraphBuilder);
            var builder = (ICaptureGraphBuilder2)captureBuilder;
            var graphBuilder = (IGraphBuilder)camera.graph;
            // The builder must be attached to this graph before RenderStream, so the filters it
            // adds land in the graph that is later run.
            Check(builder.SetFiltergraph(graphBuilder));
            Guid sourceId = typeof(IBaseFilter).GUID;
            Check(CreateBindCtx(0, out bindContext));
            device.Moniker.BindToObject(bindContext, null, ref sourceId, out source);
            // The source has to be in the graph before RenderStream can connect its pins.
            Check(graphBuilder.AddFilter((IBaseFilter)source, device.Name));
            Guid category = PreviewPinCategory;
            Guid type = VideoMediaType;
            // Passing zero for the intermediate and renderer filters leaves both choices to the
            // builder.
            Check(builder.RenderStream(ref category, ref type, source, IntPtr.Zero,
                IntPtr.Zero));

            // These casts query the same graph object for its window and control interfaces.
            var video = (IVideoWindow)camera.graph;
            camera.window = video;
            camera.mediaControl = (IMediaControl)camera.graph;
            // Both calls must succeed and report positive sizes; otherwise nativeSize stays empty.
            if (video.GetWidth(out int width) >= 0 && video.GetHeight(out int height) >= 0 &&
                width > 0 && height > 0)
            {
                camera.nativeSize = new Size(width, height);
            }
            Check(video.PutOwner(parent));
            Check(video.PutWindowStyle(ChildWindowStyle | ClipSiblingsWindowStyle));
            // Needs camera.window set above, or Resize returns without positioning anything.
            camera.Resize(size);
            // PutVisible takes an automation boolean, where true is -1.
            Check(video.PutVisible(AutomationTrue));
            Check(camera.mediaControl.Run());
            return camera;
        }
        catch
        {
            camera.Dispose();
            throw;
        }
        finally
        {
            Release(bindContext);
            Release(source);
            Release(captureBuilder);
        }
    }

    /// <summary>
    /// Letterboxes the video: for a 640×480 source in an 800×400 area the ratio is min(1.25, 0.833)
    /// = 0.833, giving 533×400 placed at (133, 0).
    /// </summary>
    public void Resize(Size size)
    {
        // Does nothing before Open, after Dispose, or for an empty or negative area.
        if (window == null || size.Width <= 0 || size.Height <= 0) return;
        int width = size.Width;
        int height = size.Height;
        if (!nativeSize.IsEmpty)
        {
            double ratio = Math.Min(
                (double)width / nativeSize.Width,
                (double)height / nativeSize.Height);
            // The Max keeps at least one pixel when a tiny area scales the video below one.
            width = Math.Max(1, (int)(nativeSize.Width * ratio));
            height = Math.Max(1, (int)(nativeSize.Height * ratio));
        }
        window.SetWindowPosition(
            (size.Width - width) / 2,
            (size.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// Stops playback, hides the window and detaches it from its owner before the graph is
    /// released; the returned codes are ignored, and a second call finds every field null.
    /// </summary>
    public void Dispose()
    {
        mediaControl?.Stop();
        window?.PutVisible(0);
        window?.PutOwner(IntPtr.Zero);
        mediaControl = null;
        window = null;
        Release(graph);
        graph = null;
    }

    /// <summary>
    /// Groups the exception kinds raised by COM activation, HRESULT checks and interface casts, so
    /// callers can treat them as camera failures.
    /// </summary>
    public static bool IsCameraError(Exception error) =>
        error is COMException or UnauthorizedAccessException or InvalidCastException
            or PlatformNotSupportedException;

    /// <summary>
    /// Passing true makes an unregistered class throw instead of returning null.
    /// </summary>
    private static object Create(Guid clsid) =>
        Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true))!;

    /// <summary>
    /// ThrowExceptionForHR does nothing for non-negative codes, so success codes such as 1 pass.
    /// </summary>
    private static void Check(int status) => Marshal.ThrowExceptionForHR(status);

    /// <summary>
    /// Skips null and non-COM values, so any field or local can be passed whether or not it was
    /// ever set.
    /// </summary>
    private static void Release(object? value)
    {
        if (value != null && Marshal.IsComObject(value))
        {
            Marshal.ReleaseComObject(value);
        }
    }

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    /// <summary>
    /// The PreserveSig methods in these interfaces return their HRESULT instead of throwing, which
    /// is why callers wrap them in Check or compare the result.
    /// </summary>
    [ComImport, Guid("29840822-5b84-11d0-bd3b-00a0c911ce86"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator(
            ref Guid category, out IEnumMoniker enumerator, int flags);
    }

    [ComImport, Guid("55272a00-42cb-11ce-8135-00aa004bb851"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string property,
            [MarshalAs(UnmanagedType.Struct)] out object value, nint errorLog);
    }

    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphBuilder
    {
        [PreserveSig]
        int AddFilter(IBaseFilter filter, [MarshalAs(UnmanagedType.LPWStr)] string name);
    }

    /// <summary>
    /// Members follow the interface's method order, so unused methods are declared to keep the
    /// later slots, such as RenderStream, in place.
    /// </summary>
    [ComImport, Guid("93e5a4e0-2d50-11d2-abfa-00a0c9c6e38d"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph(IGraphBuilder graph);
        [PreserveSig] int GetFiltergraph(out IGraphBuilder graph);
        [PreserveSig] int SetOutputFileName(
            ref Guid type, [MarshalAs(UnmanagedType.LPWStr)] string file,
            out IBaseFilter filter, out nint sink);
        [PreserveSig] int FindInterface(
            ref Guid category, ref Guid type, IBaseFilter filter, ref Guid iid,
            out nint value);
        [PreserveSig] int RenderStream(
            ref Guid category, ref Guid type,
            [MarshalAs(UnmanagedType.IUnknown)] object source, nint intermediate,
            nint renderer);
    }

    /// <summary>
    /// Declared as dual, so the IDispatch slots come first and every member here must stay in its
    /// original order.
    /// </summary>
    [ComImport, Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IVideoWindow
    {
        [PreserveSig] int PutCaption(
            [MarshalAs(UnmanagedType.BStr)] string value);
        [PreserveSig] int GetCaption(
            [MarshalAs(UnmanagedType.BStr)] out string value);
        [PreserveSig] int PutWindowStyle(int value);
        [PreserveSig] int GetWindowStyle(out int value);
        [PreserveSig] int PutWindowStyleEx(int value);
        [PreserveSig] int GetWindowStyleEx(out int value);
        [PreserveSig] int PutAutoShow(int value);
        [PreserveSig] int GetAutoShow(out int value);
        [PreserveSig] int PutWindowState(int value);
        [PreserveSig] int GetWindowState(out int value);
        [PreserveSig] int PutBackgroundPalette(int value);
        [PreserveSig] int GetBackgroundPalette(out int value);
        [PreserveSig] int PutVisible(int value);
        [PreserveSig] int GetVisible(out int value);
        [PreserveSig] int PutLeft(int value);
        [PreserveSig] int GetLeft(out int value);
        [PreserveSig] int PutWidth(int value);
        [PreserveSig] int GetWidth(out int value);
        [PreserveSig] int PutTop(int value);
        [PreserveSig] int GetTop(out int value);
        [PreserveSig] int PutHeight(int value);
        [PreserveSig] int GetHeight(out int value);
        [PreserveSig] int PutOwner(nint value);
        [PreserveSig] int GetOwner(out nint value);
        [PreserveSig] int PutMessageDrain(nint value);
        [PreserveSig] int GetMessageDrain(out nint value);
        [PreserveSig] int GetBorderColor(out int value);
        [PreserveSig] int PutBorderColor(int value);
        [PreserveSig] int GetFullScreenMode(out int value);
        [PreserveSig] int PutFullScreenMode(int value);
        [PreserveSig] int SetWindowForeground(int focus);
        [PreserveSig] int NotifyOwnerMessage(
            nint window, int message, nint wParam, nint lParam);
        [PreserveSig]
        int SetWindowPosition(int left, int top, int width, int height);
    }

    /// <summary>
    /// Only the leading methods are declared, which is enough because no later slot is called.
    /// </summary>
    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
    }
}
