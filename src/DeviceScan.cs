using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BribeTor;

/// <summary>
/// Scans for the TL-A1: the Windows devices under its USB ID with their problem codes, a WinUSB
/// probe of each, and the descriptors the USB hubs report for it. A step that fails leaves its
/// message in WindowsError or HubError, and the scan goes on.
/// </summary>
internal static class DeviceScan
{
    private const string TargetInstancePrefix = @"USB\VID_1FC9&PID_201E\";
    private const ushort TargetVendorId = 0x1FC9;
    private const ushort TargetProductId = 0x201E;
    private const string UsbEnumerator = "USB";
    /// <summary>
    /// CM_GETIDLIST_FILTER_ENUMERATOR with CM_GETIDLIST_FILTER_PRESENT: present USB devices only.
    /// </summary>
    private const uint PresentUsbDevices = 0x00000101;
    private const uint ConfigurationSuccess = 0x00000000;
    private const uint ConfigurationBufferSmall = 0x0000001A;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Locate_DevNodeW(out uint node, string instanceId, uint flags);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);

    public static ControllerReport Read() => Read(ControllerQuery.Descriptors);

    public static ControllerReport Read(ControllerQuery query)
    {
        var checkedAt = DateTimeOffset.Now;
        WindowsDevice[] devices = [];
        string? windowsError = null;
        try
        {
            devices = ListDevices();
        }
        catch (Exception error) when (IsStepError(error))
        {
            windowsError = error.Message;
        }

        // Each device gets its own probe, so one that fails leaves the others' results intact.
        var connections = devices.Select(device => WinUsbProbe.Probe(device.InstanceId, query: query)).ToArray();

        UsbDeviceDescriptor[] hubDescriptors = [];
        string? hubError = null;
        try
        {
            hubDescriptors = UsbHubProbe.Find(TargetVendorId, TargetProductId);
        }
        catch (Exception error) when (IsStepError(error))
        {
            hubError = error.Message;
        }

        return new ControllerReport(checkedAt, devices, connections, hubDescriptors, hubError!, windowsError!);
    }

    private static WindowsDevice[] ListDevices()
    {
        // The list can grow between the size and list calls, which then return 0x1A; that case is
        // retried up to three times.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var result = CM_Get_Device_ID_List_SizeW(out var length, UsbEnumerator, PresentUsbDevices);
            if (result != ConfigurationSuccess)
                throw new InvalidOperationException($"Windows could not list the USB devices (CONFIGRET 0x{result:X}).");

            var buffer = new char[length];
            result = CM_Get_Device_ID_ListW(UsbEnumerator, buffer, length, PresentUsbDevices);
            if (result == ConfigurationBufferSmall)
                continue;
            if (result != ConfigurationSuccess)
                throw new InvalidOperationException($"Windows could not read the USB device list (CONFIGRET 0x{result:X}).");

            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)
                .Where(id => id.StartsWith(TargetInstancePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(id => new WindowsDevice(id, ReadProblemCode(id)))
                .ToArray();
        }

        throw new InvalidOperationException("USB devices changed during enumeration. Retry the check.");
    }

    /// <summary>
    /// Windows' problem code for the device: 0 when it works, null when its status could not be
    /// read.
    /// </summary>
    private static uint? ReadProblemCode(string instanceId) =>
        CM_Locate_DevNodeW(out var node, instanceId, 0) == ConfigurationSuccess &&
        CM_Get_DevNode_Status(out _, out var problem, node, 0) == ConfigurationSuccess
            ? problem
            : null;

    /// <summary>
    /// Errors of one step: Windows refused, or a system library or its function is missing.
    /// </summary>
    private static bool IsStepError(Exception error) =>
        error is InvalidOperationException or Win32Exception or DllNotFoundException or EntryPointNotFoundException;
}
