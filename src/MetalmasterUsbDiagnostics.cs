using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BribeTor;

/// <summary>
/// Record equality compares Endpoints by list reference, so equal endpoint contents alone don't
/// make two reports equal.
/// </summary>
internal sealed record MetalmasterUsbDiagnosticsReport(
    bool IsReachable,
    string Message,
    string InstanceId,
    uint? DriverVersion,
    string Speed,
    int? EndpointCount,
    string UsbVersion,
    IReadOnlyList<MetalmasterUsbEndpoint> Endpoints);

internal sealed record MetalmasterControllerIdentityReport(
    bool IsVerified,
    string Message,
    string InstanceId,
    string FirmwareVersion);

/// <summary>
/// Endpoints with all six fields the same compare equal.
/// </summary>
internal readonly record struct MetalmasterUsbEndpoint(
    byte Configuration,
    byte Interface,
    byte AlternateSetting,
    byte Address,
    string TransferType,
    int MaxPacketSize);

/// <summary>Finds and opens the one connected MM100 through its WinUSB interface.</summary>
internal static class MetalmasterUsbDiagnostics
{
    private const ushort TargetVendorId = 0x1209;
    private const ushort TargetProductId = 0x0001;
    /// <summary>
    /// Interface paths of the MM100 start with its vendor and product ID, for example
    /// \\?\USB#VID_1209&amp;PID_0001#A1#{a5dcbf10-…}.
    /// </summary>
    private const string TargetInterfacePrefix = @"\\?\USB#VID_1209&PID_0001#";
    private static readonly Guid UsbDeviceInterface = new("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    private const uint PresentInterfaces = 0x00000000;
    private const uint ConfigurationSuccess = 0x00000000;
    private const uint ConfigurationBufferSmall = 0x0000001A;
    private const uint GenericReadAndWrite = 0xC0000000;
    private const uint OpenExisting = 3;
    /// <summary>WinUSB needs a handle opened for overlapped I/O.</summary>
    private const uint Overlapped = 0x40000000;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_List_SizeW(
        out uint length, ref Guid interfaceClass, string? instanceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_ListW(
        ref Guid interfaceClass, string? instanceId, [Out] char[] buffer, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint access, uint shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Initialize(SafeFileHandle deviceHandle, out IntPtr interfaceHandle);

    [DllImport("winusb.dll")]
    private static extern bool WinUsb_Free(IntPtr interfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_GetDescriptor(
        IntPtr interfaceHandle, byte descriptorType, byte index, ushort languageId,
        [Out] byte[] buffer, uint bufferLength, out uint bytesRead);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_SetPipePolicy(IntPtr interfaceHandle, byte pipe, uint policy, uint size, ref uint value);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_WritePipe(IntPtr interfaceHandle, byte pipe, byte[] buffer, uint size,
        out uint transferred, IntPtr overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_ReadPipe(IntPtr interfaceHandle, byte pipe, [Out] byte[] buffer, uint size,
        out uint transferred, IntPtr overlapped);

    /// <summary>
    /// Opens the MM100 for this caller alone and reads its firmware version. Fails when no MM100,
    /// or more than one, is connected.
    /// </summary>
    internal static MetalmasterUsbSession OpenSession(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var paths = ListInterfaces()
            .Where(path => path.StartsWith(TargetInterfacePrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (paths.Length == 0)
            throw new IOException("No MM100 is connected over WinUSB. Check the USB cable and the controller’s power.");
        if (paths.Length > 1)
            throw new InvalidOperationException("More than one MM100 is connected. Connect only the machine to use.");
        return Open(paths[0], cancellationToken);
    }

    private static MetalmasterUsbSession Open(string path, CancellationToken cancellationToken)
    {
        // Unshared, so no other handle can talk to the controller during the session.
        var device = CreateFileW(path, GenericReadAndWrite, 0, IntPtr.Zero, OpenExisting, Overlapped, IntPtr.Zero);
        if (device.IsInvalid)
            throw Win32Failure("Windows could not open the MM100 WinUSB interface");
        if (!WinUsb_Initialize(device, out var usb))
        {
            var error = Win32Failure("WinUSB could not initialize the MM100 interface");
            device.Dispose();
            throw error;
        }

        var session = new MetalmasterUsbSession(device, usb);
        try
        {
            session.Start(cancellationToken);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    private static string[] ListInterfaces()
    {
        var interfaceClass = UsbDeviceInterface;
        // The list can grow between the two calls; only that case is retried.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var result = CM_Get_Device_Interface_List_SizeW(out var length, ref interfaceClass, null, PresentInterfaces);
            if (result != ConfigurationSuccess)
                throw new IOException($"Windows could not list the USB devices (CONFIGRET 0x{result:X}).");
            if (length <= 1)
                return [];
            var buffer = new char[length];
            result = CM_Get_Device_Interface_ListW(ref interfaceClass, null, buffer, length, PresentInterfaces);
            if (result == ConfigurationSuccess)
                return new string(buffer).Split(['\0'], StringSplitOptions.RemoveEmptyEntries);
            if (result != ConfigurationBufferSmall)
                throw new IOException($"Windows could not list the USB devices (CONFIGRET 0x{result:X}).");
        }
        throw new IOException("Windows could not list the USB devices; the device list kept changing.");
    }

    /// <summary>Call straight after the failing call, before the last Win32 error is overwritten.</summary>
    private static IOException Win32Failure(string operation)
    {
        var inner = new Win32Exception(Marshal.GetLastWin32Error());
        return new IOException($"{operation}. {inner.Message}", inner);
    }

    /// <summary>
    /// One open MM100. Requests, replies and job data all use the controller's 12-byte record: a
    /// big-endian opcode and five big-endian 16-bit parameters. A request goes out on pipe 0x01 and
    /// its reply, echoing the opcode, comes back on 0x81; job blocks go out on 0x02 unanswered.
    /// After a failed transfer the device counts as lost and CanContinue stays false.
    /// </summary>
    internal sealed class MetalmasterUsbSession : IMetalmasterBenchTransport, IDisposable
    {
        private const byte RequestPipe = 0x01;
        private const byte ReplyPipe = 0x81;
        private const byte JobPipe = 0x02;
        private const int RecordLength = 12;
        private const uint PipeTransferTimeout = 0x03;
        private const uint TransferTimeoutMs = 2000;
        private const byte DeviceDescriptorType = 0x01;
        private const ushort ReadFirmware = 0x0101;
        private const ushort ReadAuthorizationState = 0x0102;
        private const ushort ReadStatus = 0x0103;
        private const ushort ReadOutputs = 0x0104;
        /// <summary>Control requests are this opcode plus the operation's value.</summary>
        private const ushort ControlBase = 0x0110;
        /// <summary>Status word bits; the inputs' levels are in the high byte.</summary>
        private const ushort QueueReadyBit = 0x0001, EngineStartedBit = 0x0002, HealthBit = 0x0004,
            Input0Bit = 0x0100, Input1Bit = 0x0200;

        private readonly SafeFileHandle device;
        private readonly IntPtr usb;
        private bool lost;
        private bool disposed;

        internal MetalmasterUsbSession(SafeFileHandle device, IntPtr usb)
        {
            this.device = device;
            this.usb = usb;
        }

        public bool CanContinue => !lost && !disposed;
        public string FirmwareVersion { get; private set; } = "";

        /// <summary>Checks the device's identity, bounds every transfer and reads the firmware version.</summary>
        internal void Start(CancellationToken cancellationToken)
        {
            var descriptor = new byte[18];
            if (!WinUsb_GetDescriptor(usb, DeviceDescriptorType, 0, 0, descriptor, (uint)descriptor.Length, out var read))
                throw Lost("WinUSB could not read the MM100 device descriptor");
            if (read != descriptor.Length || BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(8)) != TargetVendorId ||
                BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(10)) != TargetProductId)
                throw new InvalidDataException("The USB device is not an MM100 controller.");
            foreach (var pipe in new[] { RequestPipe, ReplyPipe, JobPipe })
            {
                var timeout = TransferTimeoutMs;
                if (!WinUsb_SetPipePolicy(usb, pipe, PipeTransferTimeout, 4, ref timeout))
                    throw Lost("Could not set the MM100 USB timeout");
            }
            // The version is up to ten ASCII characters across the five parameters.
            var reply = Request(ReadFirmware, cancellationToken);
            FirmwareVersion = Encoding.ASCII.GetString(reply, 2, RecordLength - 2).TrimEnd('\0');
            if (FirmwareVersion.Length == 0)
                throw new InvalidDataException("The MM100 did not report a firmware version.");
        }

        public bool ReadAuthorization(CancellationToken cancellationToken = default) =>
            Parameter(Request(ReadAuthorizationState, cancellationToken), 0) == 1;

        /// <summary>
        /// Parameters: the status word, the free cache in bytes (high then low word), the completed
        /// mark counter and the last command run.
        /// </summary>
        public MetalmasterControllerStatus ReadState(CancellationToken cancellationToken = default)
        {
            var reply = Request(ReadStatus, cancellationToken);
            var flags = Parameter(reply, 0);
            bool input0High = (flags & Input0Bit) != 0, input1High = (flags & Input1Bit) != 0;
            return new MetalmasterControllerStatus(
                (flags & QueueReadyBit) != 0,
                (flags & EngineStartedBit) != 0,
                (flags & HealthBit) != 0 && input0High && input1High,
                input0High,
                input1High,
                (long)Parameter(reply, 1) << 16 | Parameter(reply, 2),
                Parameter(reply, 3),
                (byte)Parameter(reply, 4));
        }

        public MetalmasterOutputState ReadOutputState(CancellationToken cancellationToken = default) =>
            new((Parameter(Request(ReadOutputs, cancellationToken), 0) & 1) != 0);

        /// <summary>The reply's first parameter is 0 when the controller carried out the operation.</summary>
        public void SendControl(MetalmasterControlOperation operation, CancellationToken cancellationToken = default)
        {
            if (Parameter(Request((ushort)(ControlBase + (int)operation), cancellationToken), 0) != 0)
                throw new IOException($"The MM100 refused the {operation} command.");
        }

        public MetalmasterBulkReceipt SendJobBlock(MetalmasterJobBlock block, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(block);
            cancellationToken.ThrowIfCancellationRequested();
            Write(JobPipe, block.Bytes.ToArray());
            return new MetalmasterBulkReceipt(block.Bytes.Length);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            WinUsb_Free(usb);
            device.Dispose();
        }

        /// <summary>
        /// Sends one request record and returns its reply. Cancellation is checked only before the
        /// request, so an exchange is never cut in half.
        /// </summary>
        private byte[] Request(ushort opcode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = new byte[RecordLength];
            BinaryPrimitives.WriteUInt16BigEndian(request, opcode);
            Write(RequestPipe, request);
            var reply = new byte[RecordLength];
            if (!WinUsb_ReadPipe(usb, ReplyPipe, reply, RecordLength, out var read, IntPtr.Zero))
                throw Lost("The MM100 did not answer over USB");
            if (read != RecordLength || BinaryPrimitives.ReadUInt16BigEndian(reply) != opcode)
                throw new InvalidDataException("The MM100 sent a reply that does not match the request.");
            return reply;
        }

        private void Write(byte pipe, byte[] data)
        {
            if (disposed) throw new ObjectDisposedException(nameof(MetalmasterUsbSession));
            if (lost) throw new IOException("The MM100 USB connection was lost.");
            if (!WinUsb_WritePipe(usb, pipe, data, (uint)data.Length, out var written, IntPtr.Zero))
                throw Lost("The MM100 USB write failed");
            // A short count leaves the controller with a partial record, so the session ends.
            if (written != (uint)data.Length)
            {
                lost = true;
                throw new IOException("Windows reported a partial USB write to the MM100.");
            }
        }

        private static ushort Parameter(byte[] record, int index) =>
            BinaryPrimitives.ReadUInt16BigEndian(record.AsSpan(2 + index * 2));

        private IOException Lost(string operation)
        {
            lost = true;
            return Win32Failure(operation);
        }
    }
}
