/*
 * Bundles one device check's results, error texts and check time into a record that serializes
 * itself as indented JSON.
 */
using System.Text.Json;

namespace BribeTor;

internal sealed record ControllerReport(
    DateTimeOffset CheckedAt,
    WindowsDevice[] WindowsDevices,
    WinUsbProbeResult[] Connections,
    UsbDeviceDescriptor[] HubDescriptors,
    string HubError,
    string WindowsError)
{
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
}
