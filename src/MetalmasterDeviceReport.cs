namespace BribeTor;

/// <summary>Observed connection state of the controller.</summary>
internal sealed record MetalmasterDeviceReport(
    bool IsConnected,
    string Message,
    string? InstanceId);
