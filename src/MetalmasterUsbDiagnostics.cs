using System.Collections.Concurrent;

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
