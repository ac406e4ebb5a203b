// Placeholders so the build compiles while the Metalmaster USB session is written; each is
// replaced by its real declaration.

namespace BribeTor;

internal sealed record MetalmasterControllerStatus(bool QueueReady, bool EngineStarted, bool InputsHealthy,
    bool Input0High, bool Input1High, uint FreeCacheBytes, ushort CompletedMarkCount, byte LastCommand);

internal sealed record MetalmasterOutputState(bool Output0High);

internal sealed record MetalmasterBulkReceipt;

internal static class MetalmasterUsbDiagnostics
{
    internal static MetalmasterUsbSession OpenSession(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("The MM100 USB session is not available yet.");

    internal sealed class MetalmasterUsbSession : IMetalmasterBenchTransport, IDisposable
    {
        public bool CanContinue => false;
        public string FirmwareVersion => "";
        public bool ReadAuthorization(CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public MetalmasterControllerStatus ReadState(CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public MetalmasterOutputState ReadOutputState(CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public void SendControl(MetalmasterControlOperation operation, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public MetalmasterBulkReceipt SendJobBlock(MetalmasterJobBlock block, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public void Dispose()
        {
        }
    }
}

internal static class MetalmasterDxfExport
{
    internal static void Write(string path, LaserJobPlan plan) =>
        throw new InvalidOperationException("DXF export is not available yet.");
}
