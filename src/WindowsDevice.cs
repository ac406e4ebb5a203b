/*
 * Holds a device instance ID and optional problem code; SerialNumber is the ID's last backslash
 * segment.
 */
namespace BribeTor;

internal sealed record WindowsDevice(string InstanceId, uint? ProblemCode)
{
    public string SerialNumber => InstanceId[(InstanceId.LastIndexOf('\\') + 1)..];
}
