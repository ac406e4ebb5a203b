/*
 * Opens a TopWisdom TL-A1 controller through WinUSB by its device instance ID, checks its standard
 * USB descriptors, and can also read machine data or run a callback on the open interface. Probe
 * validates the instance ID, lists the interface paths under that instance for each interface
 * class, and hands each path to ReadDescriptors. ReadDescriptors opens the interface and fills a
 * result through ReadDeviceDescriptor. When the product and bulk endpoints match, it runs the
 * requested query or callback before freeing the handle. Fail and FailFromWin32 set each result's
 * Status string, and only "Ready" counts as success. WithController turns the callback path into a
 * call that returns a value and throws when the controller never opened.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BribeTor;

public sealed class WinUsbProbeResult
{
    public WinUsbProbeResult()
    {
        Endpoints = [];
    }

    public string Status { get; internal set; } = "";
    /// <summary>
    /// True only for the exact string "Ready", which ReadDeviceDescriptor sets as its last step.
    /// </summary>
    public bool Ready => Status == "Ready";
    public string Message { get; internal set; } = "";
    public int? ErrorCode { get; internal set; }
    public string? InstanceId { get; internal set; }
    public string? InterfaceClassGuid { get; internal set; }
    public string? VendorId { get; internal set; }
    public string? ProductId { get; internal set; }
    public string? Manufacturer { get; internal set; }
    public string? Product { get; internal set; }
    public string? SerialNumber { get; internal set; }
    public string? UsbVersion { get; internal set; }
    public string? DeviceVersion { get; internal set; }
    public byte? InterfaceNumber { get; internal set; }
    public byte? InterfaceClass { get; internal set; }
    public byte? InterfaceSubclass { get; internal set; }
    public byte? InterfaceProtocol { get; internal set; }
    public WinUsbEndpoint[] Endpoints { get; internal set; }
    /// <summary>
    /// At most one of these four is filled, chosen by the ControllerQuery passed to Probe, and only
    /// when the device passed the product and endpoint checks.
    /// </summary>
    public MachineInfoResult? MachineInfo { get; internal set; }
    public StoredJobsResult? StoredJobs { get; internal set; }
    public TravelLimitsResult? TravelLimits { get; internal set; }
    public TopWisdomPositionResult? Position { get; internal set; }
}

public sealed class WinUsbEndpoint
{
    /// <summary>
    /// Formatted as "0x" plus two uppercase hex digits, and ReadDescriptors compares it against
    /// literal strings in that form.
    /// </summary>
    public string Address { get; internal set; } = "";
    public string Direction { get; internal set; } = "";
    public string Type { get; internal set; } = "";
    public ushort MaximumPacketSize { get; internal set; }
    public byte Interval { get; internal set; }
}

public static class WinUsbProbe
{
    /// <summary>
    /// The prefix and the two ID constants name the same vendor and product. The prefix gates the
    /// instance ID, and the IDs gate the descriptor read.
    /// </summary>
    private const string TargetInstancePrefix = @"USB\VID_1FC9&PID_201E\";
    private const ushort TargetVendorId = 0x1FC9;
    private const ushort TargetProductId = 0x201E;
    private const uint PresentInterfaces = 0x00000000;
    private const uint ConfigurationSuccess = 0x00000000;
    private const uint ConfigurationNoSuchDevice = 0x0000000D;
    private const uint ConfigurationBufferSmall = 0x0000001A;
    private const uint GenericReadAndWrite = 0xC0000000;
    private const uint ShareReadAndWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const uint Overlapped = 0x40000000;
    private const byte DeviceDescriptorType = 0x01;
    private const byte StringDescriptorType = 0x03;
    private const int DeviceDescriptorLength = 18;
    /// <summary>
    /// Tried in this order on every probe; Probe appends a third class only when
    /// allowUsbDeviceInterface is true.
    /// </summary>
    private static readonly Guid[] InterfaceClasses =
    {
        new("4C18CCB1-8494-5E0C-DC77-14E1BADE1382"),
        new("DEE824EF-729B-4A0E-9C14-B7117D33A817")
    };

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_List_SizeW(
        out uint length, ref Guid interfaceClass, string instanceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_ListW(
        ref Guid interfaceClass, string instanceId, IntPtr buffer, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint access, uint shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Initialize(
        SafeFileHandle deviceHandle, out IntPtr interfaceHandle);

    [DllImport("winusb.dll")]
    private static extern bool WinUsb_Free(IntPtr interfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_GetDescriptor(
        IntPtr interfaceHandle, byte descriptorType, byte index, ushort languageId,
        [Out] byte[] buffer, uint bufferLength, out uint bytesRead);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryInterfaceSettings(
        IntPtr interfaceHandle, byte alternateInterfaceNumber,
        out UsbInterfaceDescriptor descriptor);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryPipe(
        IntPtr interfaceHandle, byte alternateInterfaceNumber, byte pipeIndex,
        out PipeInformation pipeInformation);

    /// <summary>
    /// The public entry passes no callback, so the interface is opened with read/write sharing and
    /// only the descriptors, or the chosen query, are read.
    /// </summary>
    public static WinUsbProbeResult Probe(string instanceId, bool allowUsbDeviceInterface = false,
        ControllerQuery query = ControllerQuery.Descriptors) => Probe(instanceId,
        allowUsbDeviceInterface, query, null);

    /// <summary>
    /// Reads the focus configuration while WithController holds the controller open.
    /// </summary>
    internal static TopWisdomFocusConfigResult ReadFocusConfig(string instanceId) =>
        WithController(instanceId, TopWisdomInfo.ReadFocusConfig);

    /// <summary>
    /// The link wraps the WinUSB handle, which is freed once action returns, so the link must not
    /// be kept beyond the call.
    /// </summary>
    internal static T WithJobLink<T>(string instanceId, Func<ITopWisdomJobLink, T> action) =>
        WithController(instanceId, usb => action(new WinUsbTopWisdomJobLink(usb)));

    /// <summary>
    /// Runs action on the open WinUSB handle from inside ReadDescriptors and returns its value. The
    /// callback runs only after the product and bulk-endpoint checks pass, so opened stays false on
    /// any failure and the probe's message becomes the IOException text. An exception from action
    /// propagates after the handle is freed.
    /// </summary>
    private static T WithController<T>(string instanceId, Func<IntPtr, T> action)
    {
        T? value = default;
        var opened = false;
        var status = Probe(instanceId, true, ControllerQuery.Descriptors, usb =>
        {
            opened = true;
            value = action(usb);
        });
        if (!opened)
            throw new IOException(status.Message ?? "The TL-A1 controller could not be opened.");
        return value!;
    }

    private static WinUsbProbeResult Probe(string instanceId,
        bool allowUsbDeviceInterface, ControllerQuery query, Action<IntPtr>? withJobLink)
    {
        var result = new WinUsbProbeResult { InstanceId = instanceId };
        // Accepts only an ID with the expected prefix, a nonempty suffix with no further
        // backslash, and no NUL. For example, the bare prefix and a suffix such as "A\B" are both
        // rejected.
        if (string.IsNullOrEmpty(instanceId) ||
            !instanceId.StartsWith(TargetInstancePrefix, StringComparison.OrdinalIgnoreCase) ||
            instanceId.Length == TargetInstancePrefix.Length ||
            instanceId.IndexOf('\\', TargetInstancePrefix.Length) >= 0 ||
            instanceId.IndexOf('\0') >= 0)
        {
            return Fail(result, "UnexpectedDevice", "Select a TopWisdom TL-A1 USB device.");
        }

        WinUsbProbeResult? unavailableResult = null;
        WinUsbProbeResult? enumerationFailure = null;
        // Interface paths embed the instance ID with backslashes turned into '#', so a suffix "X1"
        // gives "\\?\USB#VID_1FC9&PID_201E#X1#". The trailing '#' stops a longer suffix such as
        // "X12" from matching.
        var prefix = @"\\?\" + instanceId.Replace('\\', '#') + '#';
        var interfaceClasses = new List<Guid>(InterfaceClasses);
        if (allowUsbDeviceInterface)
            interfaceClasses.Add(new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"));

        foreach (var interfaceClass in interfaceClasses)
        {
            var cmError = ListDeviceInterfaces(instanceId, interfaceClass, out var interfaces);
            // An instance with no interfaces of this class is not an error; the next class is
            // tried.
            if (cmError == ConfigurationNoSuchDevice)
                continue;
            if (cmError != ConfigurationSuccess)
            {
                // Only the last enumeration failure is kept, and it is returned only when no
                // interface path matched.
                enumerationFailure = Fail(result, "EnumerationFailed",
                    $"Windows could not enumerate the controller's WinUSB interfaces (CONFIGRET 0x{cmError:X}).",
                    (int)cmError);
                continue;
            }

            foreach (var interfaceInstance in interfaces)
            {
                if (!interfaceInstance.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var interfaceResult = new WinUsbProbeResult
                {
                    InstanceId = instanceId,
                    InterfaceClassGuid = interfaceClass.ToString("B").ToUpperInvariant()
                };
                // Each interface gets its own result, so a failure on one path leaves nothing
                // behind for the next.
                ReadDescriptors(interfaceInstance, interfaceResult, query, withJobLink);
                if (interfaceResult.Ready)
                    return interfaceResult;

                // The first non-ready interface result is kept, so its specific failure outranks
                // enumeration errors and the generic NoInterface result.
                unavailableResult ??= interfaceResult;
            }
        }

        return unavailableResult ?? enumerationFailure ??
               Fail(result, "NoInterface",
                   "Windows has no enabled WinUSB interface for this controller.");
    }

    /// <summary>
    /// Returns the CONFIGRET code and fills paths on success. A list length of 0 or 1 holds at most
    /// the terminator, so the method returns with an empty array. When the list call reports the
    /// buffer too small, the size is read again, up to three attempts. After that,
    /// ConfigurationBufferSmall is returned, and Probe treats it as an enumeration failure.
    /// </summary>
    private static uint ListDeviceInterfaces(
        string instanceId, Guid interfaceClass, out string[] paths)
    {
        paths = [];
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var result = CM_Get_Device_Interface_List_SizeW(
                out var length, ref interfaceClass, instanceId, PresentInterfaces);
            if (result != ConfigurationSuccess || length <= 1)
                return result;

            // The length is counted in UTF-16 characters, so the buffer takes two bytes per
            // character; checked makes an oversized count throw instead of wrapping.
            var buffer = Marshal.AllocHGlobal(checked((int)length * sizeof(char)));
            try
            {
                result = CM_Get_Device_Interface_ListW(
                    ref interfaceClass, instanceId, buffer, length, PresentInterfaces);
                if (result == ConfigurationSuccess)
                {
                    // The string is read to the full buffer length and cut at the first double
                    // NUL, so characters past the list's terminator are dropped before splitting.
                    var list = Marshal.PtrToStringUni(buffer, checked((int)length))!;
                    var terminator = list.IndexOf("\0\0", StringComparison.Ordinal);
                    if (terminator >= 0)
                        list = list[..terminator];
                    paths = list.Split('\0', StringSplitOptions.RemoveEmptyEntries);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            if (result != ConfigurationBufferSmall)
                return result;
        }

        return ConfigurationBufferSmall;
    }

    private static void ReadDescriptors(string path, WinUsbProbeResult result,
        ControllerQuery query, Action<IntPtr>? withJobLink)
    {
        // With a callback, the handle is opened with no sharing, so no other open of the interface
        // succeeds while the callback runs; otherwise read/write sharing is allowed. The using
        // disposes the file handle only after WinUsb_Free runs in the finally below.
        using var device = CreateFileW(
            path, GenericReadAndWrite,
            withJobLink == null ? ShareReadAndWrite : 0u,
            IntPtr.Zero, OpenExisting,
            Overlapped, IntPtr.Zero);
        if (device.IsInvalid)
        {
            FailFromWin32(result, "OpenFailed", "Windows could not open the WinUSB interface");
            return;
        }

        if (!WinUsb_Initialize(device, out var usb))
        {
            FailFromWin32(result, "OpenFailed", "WinUSB could not initialize the interface");
            return;
        }

        try
        {
            ReadDeviceDescriptor(usb, result);
            // Queries and callbacks run only when the descriptors read Ready, the product string
            // is exactly "TL-A1", and bulk endpoints 0x02 and 0x82 are both present. These string
            // comparisons depend on the formats ReadDeviceDescriptor writes. A non-descriptor
            // query on a device that fails them leaves the result Ready with the query property
            // null.
            if (((withJobLink != null || query != ControllerQuery.Descriptors) &&
                 result.Ready && result.Product == "TL-A1") &&
                Array.Exists(result.Endpoints, endpoint =>
                    endpoint.Address == "0x02" && endpoint.Type == nameof(PipeType.Bulk)) &&
                Array.Exists(result.Endpoints, endpoint =>
                    endpoint.Address == "0x82" && endpoint.Type == nameof(PipeType.Bulk)))
            {
                // The callback runs before any query read.
                withJobLink?.Invoke(usb);
                if (query == ControllerQuery.Firmware)
                    result.MachineInfo = TopWisdomInfo.Read(usb);
                else if (query == ControllerQuery.StoredJobs)
                    result.StoredJobs = TopWisdomInfo.ReadJobs(usb);
                else if (query == ControllerQuery.TravelLimits)
                    result.TravelLimits = TopWisdomInfo.ReadTravelLimits(usb);
                else if (query == ControllerQuery.Position)
                    result.Position = TopWisdomInfo.ReadPosition(usb);
            }
            else if (withJobLink != null && result.Ready)
            {
                // Failing here changes Status away from Ready, so Probe moves on to other
                // interfaces and WithController finds opened still false.
                Fail(result, "UnexpectedDevice",
                    "The controller does not expose the expected TL-A1 job endpoints.");
            }
        }
        finally
        {
            // Runs even when the callback or a query throws, so the interface handle is always
            // freed once initialized.
            WinUsb_Free(usb);
        }
    }

    /// <summary>
    /// Fills result in stages and returns at the first failure, keeping the fields read so far.
    /// Status becomes Ready only when every stage succeeds.
    /// </summary>
    private static void ReadDeviceDescriptor(IntPtr usb, WinUsbProbeResult result)
    {
        var descriptor = new byte[DeviceDescriptorLength];
        if (!WinUsb_GetDescriptor(usb, DeviceDescriptorType, 0, 0,
            descriptor, (uint)descriptor.Length, out var bytesRead))
        {
            FailFromWin32(result, "DescriptorFailed", "WinUSB could not read the device descriptor");
            return;
        }

        // The read must return exactly 18 bytes, with a matching length byte and descriptor type.
        if (bytesRead != DeviceDescriptorLength || descriptor[0] != DeviceDescriptorLength ||
            descriptor[1] != DeviceDescriptorType)
        {
            Fail(result, "DescriptorFailed", "The controller returned an invalid USB device descriptor.");
            return;
        }

        var vendorId = ReadUInt16(descriptor, 8);
        var productId = ReadUInt16(descriptor, 10);
        // The IDs are stored as four hex digits before the comparison, so an UnexpectedDevice
        // result still shows what was found; for example, 0x1FC9 becomes "1FC9".
        result.VendorId = vendorId.ToString("X4");
        result.ProductId = productId.ToString("X4");
        if (vendorId != TargetVendorId || productId != TargetProductId)
        {
            Fail(result, "UnexpectedDevice", "The USB descriptor contained a different vendor or product ID.");
            return;
        }

        result.UsbVersion = FormatBcdVersion(descriptor, 2);
        result.DeviceVersion = FormatBcdVersion(descriptor, 12);

        // String descriptor 0 lists the supported 16-bit language IDs after its 2-byte header. The
        // first listed ID is used unless 0x0409 appears later in the list. Without at least one
        // ID, the manufacturer, product and serial strings stay null, which later fails the
        // "TL-A1" product check.
        var language = ReadStringDescriptor(usb, 0, 0);
        if (language is { Length: >= 4 })
        {
            ushort selectedLanguage = ReadUInt16(language, 2);
            for (var index = 4; index < language.Length; index += 2)
            {
                if (ReadUInt16(language, index) == 0x0409)
                {
                    selectedLanguage = 0x0409;
                    break;
                }
            }
            // Bytes 14, 15 and 16 of the device descriptor are the string indexes for the
            // manufacturer, product and serial number.
            result.Manufacturer = ReadUsbString(usb, descriptor[14], selectedLanguage);
            result.Product = ReadUsbString(usb, descriptor[15], selectedLanguage);
            result.SerialNumber = ReadUsbString(usb, descriptor[16], selectedLanguage);
        }

        // Only alternate setting 0 is read, both for the interface descriptor and for its pipes.
        if (!WinUsb_QueryInterfaceSettings(usb, 0, out var interfaceDescriptor))
        {
            FailFromWin32(result, "DescriptorFailed", "WinUSB could not read the interface descriptor");
            return;
        }

        result.InterfaceNumber = interfaceDescriptor.InterfaceNumber;
        result.InterfaceClass = interfaceDescriptor.InterfaceClass;
        result.InterfaceSubclass = interfaceDescriptor.InterfaceSubclass;
        result.InterfaceProtocol = interfaceDescriptor.InterfaceProtocol;

        var endpoints = new List<WinUsbEndpoint>(interfaceDescriptor.EndpointCount);
        for (byte index = 0; index < interfaceDescriptor.EndpointCount; index++)
        {
            if (!WinUsb_QueryPipe(usb, 0, index, out var pipe))
            {
                // Endpoints read before the failure stay on the result.
                result.Endpoints = endpoints.ToArray();
                FailFromWin32(result, "DescriptorFailed", $"WinUSB could not read endpoint {index}");
                return;
            }

            endpoints.Add(new WinUsbEndpoint
            {
                Address = $"0x{pipe.Address:X2}",
                Direction = (pipe.Address & 0x80) == 0 ? "OUT" : "IN",
                Type = pipe.Type.ToString(),
                MaximumPacketSize = pipe.MaximumPacketSize,
                Interval = pipe.Interval
            });
        }
        result.Endpoints = endpoints.ToArray();

        result.Status = "Ready";
        result.Message = "The TopWisdom TL-A1 responded to standard USB descriptor queries.";
    }

    /// <summary>
    /// Returns the same result so callers can return it directly. Omitting errorCode resets
    /// ErrorCode to null.
    /// </summary>
    private static WinUsbProbeResult Fail(WinUsbProbeResult result, string status, string message,
        int? errorCode = null)
    {
        result.Status = status;
        result.Message = message;
        result.ErrorCode = errorCode;
        return result;
    }

    /// <summary>
    /// Must be called right after the failing native call, because it reads the last Win32 error
    /// that call set; the system message for that code is appended to operation.
    /// </summary>
    private static void FailFromWin32(WinUsbProbeResult result, string status, string operation)
    {
        var error = Marshal.GetLastWin32Error();
        Fail(result, status, $"{operation}. {new Win32Exception(error).Message}", error);
    }

    /// <summary>
    /// Index 0 means the device has no string for this field. The text is decoded as UTF-16LE after
    /// the 2-byte header.
    /// </summary>
    private static string? ReadUsbString(IntPtr usb, byte index, ushort language)
    {
        if (index == 0)
            return null;

        var descriptor = ReadStringDescriptor(usb, index, language);
        return descriptor is null
            ? null
            : Encoding.Unicode.GetString(descriptor, 2, descriptor.Length - 2);
    }

    /// <summary>
    /// Returns null for a reply that is shorter than the header, of another type, or whose length
    /// byte is under 2, larger than the bytes read, or odd. Otherwise the buffer is trimmed to the
    /// length byte; for example, 10 bytes yields four UTF-16 characters.
    /// </summary>
    private static byte[]? ReadStringDescriptor(IntPtr usb, byte index, ushort language)
    {
        var buffer = new byte[255];
        if (!WinUsb_GetDescriptor(usb, StringDescriptorType, index, language,
            buffer, (uint)buffer.Length, out var bytesRead) || bytesRead < 2 ||
            buffer[1] != StringDescriptorType || buffer[0] < 2 || buffer[0] > bytesRead ||
            (buffer[0] & 1) != 0)
        {
            return null;
        }

        Array.Resize(ref buffer, buffer[0]);
        return buffer;
    }

    /// <summary>
    /// Little-endian, the byte order of USB descriptors.
    /// </summary>
    private static ushort ReadUInt16(byte[] bytes, int index) => (ushort)(bytes[index] | bytes[index + 1] << 8);

    /// <summary>
    /// The high byte is the major version without padding and the low byte is two hex digits, so
    /// bytes 0x00, 0x02 give "2.00".
    /// </summary>
    private static string FormatBcdVersion(byte[] bytes, int index) => $"{bytes[index + 1]:X}.{bytes[index]:X2}";

    /// <summary>
    /// Inside WinUsbProbe, this nested type hides the public UsbInterfaceDescriptor class. Pack = 1
    /// lays its nine bytes out back to back for WinUsb_QueryInterfaceSettings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct UsbInterfaceDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public byte InterfaceNumber;
        public byte AlternateSetting;
        public byte EndpointCount;
        public byte InterfaceClass;
        public byte InterfaceSubclass;
        public byte InterfaceProtocol;
        public byte StringIndex;
    }

    /// <summary>
    /// Filled by WinUsb_QueryPipe. Type uses PipeType, whose member order makes a value of 2 print
    /// as "Bulk".
    /// </summary>
    private struct PipeInformation
    {
        public PipeType Type;
        public byte Address;
        public ushort MaximumPacketSize;
        public byte Interval;
    }

    private enum PipeType
    {
        Control,
        Isochronous,
        Bulk,
        Interrupt
    }
}
