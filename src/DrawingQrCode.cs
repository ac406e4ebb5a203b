/*
 * Turns a text payload into a QR symbol at error-correction level M and stores its dark modules as
 * horizontal runs. Create validates the payload, gets QRCoder's module matrix, scans each row into
 * runs and caches the result under a lock shared by all callers; ToModules expands the runs back
 * into a grid.
 */
namespace BribeTor;

using QRCoder;
using System.Xml;

internal readonly record struct DrawingQrRun(int X, int Y, int Length);

internal sealed record DrawingQrMatrix(
    int Side,
    IReadOnlyList<DrawingQrRun> Runs)
{
    /// <summary>
    /// The symbol's dark modules as [row, column], without the four-module quiet zone that the
    /// encoder's matrix carries on every side.
    /// </summary>
    internal bool[,] ToModules()
    {
        const int QuietZone = 4;
        // The grid loses four modules on each side, so a 29-module matrix gives a 21 by 21 grid.
        bool[,] modules = new bool[Side - 2 * QuietZone, Side - 2 * QuietZone];
        foreach (DrawingQrRun run in Runs)
            for (int x = run.X; x < run.X + run.Length; x++) modules[run.Y - QuietZone, x - QuietZone] = true;
        return modules;
    }
}

internal static class DrawingQrCode
{
    internal const int MaximumUtf8Bytes = 1024;
    private const int CachedCodes = 64;
    private static readonly System.Text.Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
    private static readonly Dictionary<string, DrawingQrMatrix> Cache =
        new(StringComparer.Ordinal);

    internal static bool IsValidPayload(string payload)
    {
        // Each character encodes to at least one UTF-8 byte, so a string longer than the limit is
        // rejected before any bytes are counted.
        if (string.IsNullOrWhiteSpace(payload) || payload.Length > MaximumUtf8Bytes) return false;
        // XmlException comes from characters that XML does not allow, and EncoderFallbackException
        // from unpaired surrogates under the throwing encoder.
        try { return StrictUtf8.GetByteCount(XmlConvert.VerifyXmlChars(payload)) <= MaximumUtf8Bytes; }
        catch (Exception exception) when (exception is System.Xml.XmlException or System.Text.EncoderFallbackException) { return false; }
    }

    internal static DrawingQrMatrix Create(string payload)
    {
        lock (Cache)
        {
            // Only validated payloads are stored, so a cache hit skips validation.
            if (Cache.TryGetValue(payload, out DrawingQrMatrix? cachedMatrix)) return cachedMatrix;
            if (!IsValidPayload(payload))
                throw new InvalidDataException($"Enter QR content of up to {MaximumUtf8Bytes} UTF-8 bytes.");
            // Byte mode with the UTF-8 ECI is requested only when some character lies beyond
            // ASCII.
            bool byteMode = payload.Any(character => character > 0x7F);
            using QRCodeData data = QRCodeGenerator.GenerateQrCode(
                payload,
                QRCodeGenerator.ECCLevel.M,
                byteMode,
                false,
                byteMode ? QRCodeGenerator.EciMode.Utf8 : QRCodeGenerator.EciMode.Default);
            List<System.Collections.BitArray> matrix = data.ModuleMatrix;
            List<DrawingQrRun> runs = [];
            for (int y = 0; y < matrix.Count; ++y)
            {
                System.Collections.BitArray row = matrix[y];
                int start = 0;
                while (start < row.Length)
                {
                    if (!row[start]) { start++; continue; }
                    // A row of 0,1,1,1,0 yields one run with X 1 and Length 3.
                    int first = start++;
                    while (start < row.Length && row[start]) start++;
                    runs.Add(new DrawingQrRun(first, y, start - first));
                }
            }

            DrawingQrMatrix result = new(matrix.Count, runs.AsReadOnly());
            // At 64 entries the whole cache is dropped instead of evicting a single entry.
            if (Cache.Count >= CachedCodes) Cache.Clear();
            Cache.Add(payload, result);
            return result;
        }
    }
}
