/*
 * Lists the present USB hub interfaces through the configuration manager, asks each hub port for
 * its connection information, and returns descriptor trees for devices whose vendor and product
 * IDs match. Find drives the walk. GetPresentHubPaths supplies hub paths, ReadDevice filters each
 * port by the device descriptor embedded in the connection reply, and ReadConfiguration parses
 * each configuration from bytes fetched by GetConfigurationBytes. Every hub request goes through
 * Query, which uses one buffer as both input and output, so the reply overwrites the request
 * fields. Descriptor read failures on a matched device are recorded on that device rather than
 * thrown.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BribeTor;

/// <summary>
/// Configurations holds whatever configurations parsed before any failure, and DescriptorReadError
/// carries that failure's message, or null when every configuration was read.
/// </summary>
public sealed class UsbDeviceDescriptor
{
    public ushort VendorId { get; internal set; }
    public ushort ProductId { get; internal set; }
    public int Port { get; internal set; }
    public string? UsbVersion { get; internal set; }
    public string? DeviceVersion { get; internal set; }
    public byte ConfigurationCount { get; internal set; }
    public byte ActiveConfiguration { get; internal set; }
    public UsbConfigurationDescriptor[] Configurations { get; internal set; } = Array.Empty<UsbConfigurationDescriptor>();
    public string? DescriptorReadError { get; internal set; }
}

/// <summary>
/// Value is the byte at offset 5 of the configuration descriptor.
/// </summary>
public sealed class UsbConfigurationDescriptor
{
    public byte Value { get; internal set; }
    public UsbInterfaceDescriptor[] Interfaces { get; internal set; } = Array.Empty<UsbInterfaceDescriptor>();
}

public sealed class UsbInterfaceDescriptor
{
    public byte Number { get; internal set; }
    public byte AlternateSetting { get; internal set; }
    public byte InterfaceClass { get; internal set; }
    public byte InterfaceSubclass { get; internal set; }
    public byte InterfaceProtocol { get; internal set; }
    public UsbEndpointDescriptor[] Endpoints { get; internal set; } = Array.Empty<UsbEndpointDescriptor>();
}

/// <summary>
/// Direction comes from bit 7 of Address, TransferType is a name from TransferTypes, and
/// MaxPacketSize is the low 11 bits of the endpoint's size field.
/// </summary>
public sealed class UsbEndpointDescriptor
{
    public byte Address { get; internal set; }
    public string Direction { get; internal set; } = "";
    public string TransferType { get; internal set; } = "";
    public int MaxPacketSize { get; internal set; }
}

public static class UsbHubProbe
{
    private const uint GetNodeInformation = 2229256;
    private const uint GetConnectionInformation = 2229320;
    private const uint GetConnectionDescriptor = 2229264;
    /// <summary>
    /// The device descriptor starts 4 bytes into the connection information reply, after the port
    /// field, so offset 4 + n addresses descriptor byte n.
    /// </summary>
    private const int ConnectionDescriptorOffset = 4;
    /// <summary>
    /// The 4-byte port field plus an 8-byte descriptor request come before the returned descriptor
    /// bytes in the request buffer.
    /// </summary>
    private const int DescriptorRequestLength = 8 + 4;
    /// <summary>
    /// Fixed header length, read first to learn the total length of the configuration.
    /// </summary>
    private const int ConfigurationHeaderLength = 9;
    private static readonly Guid UsbHubInterfaceGuid = new("f18a0e88-c30c-11d0-8815-00a0c906bed8");
    /// <summary>
    /// Indexed by the low two bits of an endpoint's attributes byte, so each value from 0 to 3 has
    /// an entry.
    /// </summary>
    private static readonly string[] TransferTypes = { "Control", "Isochronous", "Bulk", "Interrupt" };

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_List_SizeW(out uint length, ref Guid interfaceClass, string? deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_ListW(ref Guid interfaceClass, string? deviceId, [Out] char[] buffer, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint desiredAccess, uint shareMode, IntPtr attributes, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int inputLength, [Out] byte[] output, int outputLength, out uint returned, IntPtr overlapped);

    /// <summary>
    /// Ports are numbered from 1 up to the count in byte 6 of each hub's node information. A hub
    /// that cannot be opened or queried records its Win32 error and is skipped. Win32Exception is
    /// thrown only when hubs were listed, none answered and an error was recorded, so finding no
    /// hubs, or getting only short replies, yields an empty array.
    /// </summary>
    public static UsbDeviceDescriptor[] Find(ushort vendorId, ushort productId)
    {
        var paths = GetPresentHubPaths();
        var result = new List<UsbDeviceDescriptor>();
        var lastError = 0;
        var liveHubs = 0;
        foreach (var path in paths)
        {
            // Opened with zero desired access, read/write sharing (3) and open-existing (3); the
            // handle is closed at the end of each iteration.
            using var hub = CreateFileW(path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (hub.IsInvalid)
            {
                lastError = Marshal.GetLastWin32Error();
                continue;
            }

            var info = new byte[80];
            if (!Query(hub, GetNodeInformation, info, out var infoLength))
            {
                lastError = Marshal.GetLastWin32Error();
                continue;
            }

            // Byte 6 holds the port count, so a reply shorter than 7 bytes is skipped without
            // counting the hub as live or recording an error.
            if (infoLength < 7)
                continue;

            liveHubs++;
            var portCount = info[6];
            for (var port = 1; port <= portCount; port++)
            {
                var device = ReadDevice(hub, port, vendorId, productId);
                if (device is not null)
                    result.Add(device);
            }
        }

        if (paths.Length > 0 && liveHubs == 0 && lastError != 0)
            throw new Win32Exception(lastError, "Windows could not query any USB hub.");

        return result.ToArray();
    }

    /// <summary>
    /// The list comes back as NUL-separated strings ending in an extra NUL, and splitting with
    /// RemoveEmptyEntries drops the empty pieces. Flags 0 restricts the list to present interfaces.
    /// If the list call returns 0x1A, the size is fetched again, up to three attempts, after which
    /// the hub set is reported as changing. Any other nonzero code throws at once.
    /// </summary>
    private static string[] GetPresentHubPaths()
    {
        var guid = UsbHubInterfaceGuid;
        const uint presentInterfaces = 0;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var result = CM_Get_Device_Interface_List_SizeW(out var length, ref guid, null, presentInterfaces);
            if (result != 0)
                throw new InvalidOperationException($"Could not enumerate USB hubs (CONFIGRET {result}).");

            var buffer = new char[length];
            result = CM_Get_Device_Interface_ListW(ref guid, null, buffer, length, presentInterfaces);
            if (result == 0)
                return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            if (result != 0x1A)
                throw new InvalidOperationException($"Could not read USB hub interfaces (CONFIGRET {result}).");
        }

        throw new InvalidOperationException("USB hubs changed during enumeration. Retry the check.");
    }

    private static UsbDeviceDescriptor? ReadDevice(
        SafeFileHandle hub, int port, ushort vendorId, ushort productId)
    {
        // One 512-byte buffer carries the port number in byte 0 on the way in and the connection
        // information on the way out.
        var request = new byte[512];
        request[0] = (byte)port;
        // 23 bytes cover the port field, the full 18-byte device descriptor at offset 4, and the
        // byte after it that is read as ActiveConfiguration.
        if (!Query(hub, GetConnectionInformation, request, out var returned) || returned < 23)
            return null;

        // Requires a descriptor header of length 18 and type 1, plus matching IDs at descriptor
        // offsets 8 and 10; any other device yields null.
        if (request[4] != 18 || request[5] != 1 ||
            ReadUInt16(request, 4 + 8) != vendorId || ReadUInt16(request, 4 + 10) != productId)
        {
            return null;
        }

        // ConfigurationCount is the last descriptor byte (offset 21), and ActiveConfiguration is
        // the byte right after the descriptor.
        var device = new UsbDeviceDescriptor
        {
            VendorId = vendorId,
            ProductId = productId,
            Port = port,
            UsbVersion = ReadBcdVersion(request, 4 + 2),
            DeviceVersion = ReadBcdVersion(request, 4 + 12),
            ConfigurationCount = request[21],
            ActiveConfiguration = request[22]
        };

        // Configurations are read by index from 0. When one fails, those already parsed are kept
        // and the message is stored, so callers check DescriptorReadError before treating
        // Configurations as complete.
        var configurations = new List<UsbConfigurationDescriptor>();
        try
        {
            for (var index = 0; index < device.ConfigurationCount; index++)
                configurations.Add(ReadConfiguration(hub, port, index));
        }
        catch (Win32Exception ex)
        {
            device.DescriptorReadError = ex.Message;
        }
        catch (FormatException ex)
        {
            device.DescriptorReadError = ex.Message;
        }
        device.Configurations = configurations.ToArray();
        return device;
    }

    /// <summary>
    /// The configuration is fetched twice: first the 9-byte header to learn the total length, then
    /// the whole set, whose header must still match. The walk starts after the configuration header
    /// and steps by each descriptor's length byte. Interface descriptors (type 4) open a new
    /// interface, endpoint descriptors (type 5) attach to the latest interface, and other types are
    /// passed over. Endpoints that come before the first interface are dropped.
    /// </summary>
    private static UsbConfigurationDescriptor ReadConfiguration(
        SafeFileHandle hub, int port, int index)
    {
        var headerBuffer = GetConfigurationBytes(hub, port, index, ConfigurationHeaderLength);
        if (headerBuffer[0] < ConfigurationHeaderLength || headerBuffer[1] != 2)
            throw new FormatException("The USB configuration descriptor header is invalid.");

        var totalLength = ReadUInt16(headerBuffer, 2);
        // A total length below the header's own length would leave no valid header for the second
        // read.
        if (totalLength < headerBuffer[0])
            throw new FormatException("The USB configuration descriptor length is invalid.");

        var buffer = GetConfigurationBytes(hub, port, index, totalLength);
        // The two reads are separate requests, so a header that differs from the first one means
        // the device's answer changed between them.
        if (buffer[0] != headerBuffer[0] || buffer[1] != 2 || ReadUInt16(buffer, 2) != totalLength)
            throw new FormatException("The USB configuration descriptor changed while it was being read.");

        var interfaces = new List<UsbInterfaceDescriptor>();
        UsbInterfaceDescriptor? currentInterface = null;
        List<UsbEndpointDescriptor> endpoints = new();

        // For example, with a 9-byte header, a 9-byte interface and two 7-byte endpoints, offset
        // runs 9, 18, 25, 32, and the loop ends when it reaches the total length.
        for (int offset = buffer[0]; offset < buffer.Length;)
        {
            var length = buffer[offset];
            // A length under 2 would stall the loop or skip the type byte, and an overrun would
            // read past the buffer, so either case throws.
            if (length < 2 || offset + length > buffer.Length)
                throw new FormatException("A USB descriptor has an invalid length.");

            var type = buffer[offset + 1];
            if (type == 4 && length >= 9)
            {
                // ToArray copies the list, so clearing it afterwards does not empty the array
                // already stored on the previous interface.
                if (currentInterface is not null)
                    currentInterface.Endpoints = endpoints.ToArray();
                endpoints.Clear();

                currentInterface = new UsbInterfaceDescriptor
                {
                    Number = buffer[offset + 2],
                    AlternateSetting = buffer[offset + 3],
                    InterfaceClass = buffer[offset + 5],
                    InterfaceSubclass = buffer[offset + 6],
                    InterfaceProtocol = buffer[offset + 7]
                };
                interfaces.Add(currentInterface);
            }
            else if (type == 5 && length >= 7 && currentInterface is not null)
            {
                // Bit 7 of the address gives the direction. The packet size keeps only the low 11
                // bits, so a field of 0x0840 gives 64.
                var address = buffer[offset + 2];
                endpoints.Add(new UsbEndpointDescriptor
                {
                    Address = address,
                    Direction = (address & 0x80) == 0 ? "OUT" : "IN",
                    TransferType = TransferTypes[buffer[offset + 3] & 3],
                    MaxPacketSize = ReadUInt16(buffer, offset + 4) & 0x7FF
                });
            }

            offset += length;
        }

        // The last interface has no later interface descriptor to close it, so its endpoints are
        // attached here.
        if (currentInterface is not null)
            currentInterface.Endpoints = endpoints.ToArray();

        return new UsbConfigurationDescriptor
        {
            Value = buffer[5],
            Interfaces = interfaces.ToArray()
        };
    }

    /// <summary>
    /// Builds the hub request. Byte 0 holds the port, bytes 4 to 11 hold an 8-byte descriptor
    /// request with the configuration index in byte 6, and bytes 10 and 11 hold the wanted length,
    /// little-endian. The descriptor comes back starting at byte 12. For a length of 9 the buffer
    /// is 21 bytes, and the reply must fill all of it. A failed call throws Win32Exception and a
    /// short reply throws FormatException; ReadDevice catches both.
    /// </summary>
    private static byte[] GetConfigurationBytes(SafeFileHandle hub, int port, int index, int length)
    {
        var request = new byte[DescriptorRequestLength + length];
        request[0] = (byte)port;
        request[4] = 0x80;
        request[5] = 6;
        request[6] = (byte)index;
        request[7] = 2; // USB_CONFIGURATION_DESCRIPTOR_TYPE
        request[10] = (byte)length;
        request[11] = (byte)(length >> 8);

        if (!Query(hub, GetConnectionDescriptor, request, out var returned))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (returned < request.Length)
            throw new FormatException("The USB configuration descriptor is truncated.");

        var result = new byte[length];
        Buffer.BlockCopy(request, DescriptorRequestLength, result, 0, length);
        return result;
    }

    /// <summary>
    /// The same array is passed as input and output, so whatever the hub writes replaces the
    /// request bytes.
    /// </summary>
    private static bool Query(SafeFileHandle hub, uint code, byte[] buffer, out uint returned)
    {
        return DeviceIoControl(hub, code, buffer, buffer.Length, buffer, buffer.Length,
            out returned, IntPtr.Zero);
    }

    /// <summary>
    /// Little-endian: bytes 0x34, 0x12 give 0x1234.
    /// </summary>
    private static ushort ReadUInt16(byte[] data, int offset)
    {
        return (ushort)(data[offset] | (data[offset + 1] << 8));
    }

    /// <summary>
    /// The high byte is the major version without padding and the low byte is two hex digits: bytes
    /// 0x10, 0x02 give "2.10".
    /// </summary>
    private static string ReadBcdVersion(byte[] data, int offset)
    {
        return $"{data[offset + 1]:X}.{data[offset]:X2}";
    }
}
