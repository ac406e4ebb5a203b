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
