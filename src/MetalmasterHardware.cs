using System.Threading;

namespace BribeTor;

/// <summary>
/// Every call takes an optional cancellation token; the default token never cancels.
/// </summary>
interface IMetalmasterBenchTransport
{
    bool CanContinue { get; }
    string FirmwareVersion { get; }

    bool ReadAuthorization(CancellationToken cancellationToken = default);
    MetalmasterControllerStatus ReadState(CancellationToken cancellationToken = default);
    MetalmasterOutputState ReadOutputState(CancellationToken cancellationToken = default);

    void SendControl(MetalmasterControlOperation operation,
        CancellationToken cancellationToken = default);
    MetalmasterBulkReceipt SendJobBlock(MetalmasterJobBlock block,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Values follow declaration order, so reordering changes their numbers.
/// </summary>
enum MetalmasterJobBlockKind
{
    Configure,
    PreviewOutputOn,
    MarkGateOn,
    Pen,
    Geometry,
    Center,
    MarkGateOff
}

enum MetalmasterControlOperation
{
    ClearQueue,
    ResetEngine,
    StartEngine,
    RedOutputLow
}

/// <summary>
/// One status reading. Inputs 0 (door) and 1 (Start) are active when low; InputsHealthy holds only
/// while both are high and the controller's health signal is present.
/// </summary>
internal readonly record struct MetalmasterControllerStatus(
    bool QueueReady,
    bool EngineStarted,
    bool InputsHealthy,
    bool Input0High,
    bool Input1High,
    long FreeCacheBytes,
    ushort CompletedMarkCount,
    byte LastCommand);

/// <summary>Output 0 drives the red pilot light.</summary>
internal readonly record struct MetalmasterOutputState(bool Output0High);

/// <summary>Bytes of one job block that the controller took over bulk transfer.</summary>
internal readonly record struct MetalmasterBulkReceipt(int BytesWritten);
