/*
 * Turns a laser job plan into the controller's binary job file, and drives the upload, start and
 * stop commands over a USB job link. Encode first quantises vector strokes to integer micrometres
 * and checks every layer, so the job bounds are known before BeginJob writes the header. Each
 * layer then adds a settings block followed by either vector moves or a serpentine raster scan.
 * FinishJob patches in the length, appends a checksum and masks every byte. Stage checks firmware,
 * travel and idle state before uploading and then confirms the stored copy by name; Start looks
 * that name up again before sending the run command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BribeTor;

/// <summary>
/// Result of a travel-limits read; it counts as successful only when the reported status equals
/// "Received".
/// </summary>
public sealed class TravelLimitsResult : UsbReadResult
{
    public bool Success => Status is "Received";

    public double? XMillimeters { get; internal set; }

    public double? YMillimeters { get; internal set; }

    public uint? ProtectionFlags { get; internal set; }

    /// <summary>
    /// Bit 0x1 of the protection flags; stays null when no flag word was read.
    /// </summary>
    public bool? DoorProtectionEnabled =>
        ProtectionFlags.HasValue ? (ProtectionFlags.Value & 0x1u) != 0 : null;

    /// <summary>
    /// Bit 0x4 of the same flag word, also null when flags are absent.
    /// </summary>
    public bool? WaterProtectionEnabled =>
        ProtectionFlags.HasValue ? (ProtectionFlags.Value & 0x4u) != 0 : null;
}

/// <summary>
/// Machine coordinate held as whole micrometres, so 12.3456 mm becomes 12346 after ToMicrometres
/// rounding.
/// </summary>
internal readonly record struct TopWisdomPoint(int XMicrometres, int YMicrometres);

internal static class TopWisdomOutEncoder
{
    /// <summary>
    /// Bed half-extents in micrometres: points may lie within ±500 mm in X and ±300 mm in Y, and
    /// the job's width and height may not exceed these values.
    /// </summary>
    private const int MaximumX = 500_000;
    private const int MaximumY = 300_000;
    /// <summary>
    /// Applies to segments times passes within a single vector layer.
    /// </summary>
    private const int MaximumSegments = 20_000;
    private const int MaximumLayers = 256;
    /// <summary>
    /// Upper bound on the whole encoded file; TrailerBytes is held back during encoding so
    /// FinishJob's seven-byte trailer still fits.
    /// </summary>
    private const int MaximumJobBytes = 8 * 1024 * 1024;
    private const int TrailerBytes = 7;
    /// <summary>
    /// Byte position where the first aperture record lands, after the 29-byte name block and the
    /// three bytes that follow it; the checksum starts here.
    /// </summary>
    private const int ApertureOffset = 32;
    /// <summary>
    /// Every output byte is XORed with this mask as the last encoding step.
    /// </summary>
    private const byte FileXorMask = 99;
    private const byte BoundsChecksumSeed = 239;

    /// <summary>
    /// Validates the plan in a first pass and writes bytes in a second, because the header needs
    /// the job bounds and the vector bounds are only known after quantisation. It throws
    /// InvalidDataException for an empty plan, for more than 256 layers, or for passes outside 1 to
    /// 99 on any layer, before any bytes are written.
    /// </summary>
    public static byte[] Encode(LaserJobPlan plan, string jobName)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Layers.Count == 0)
        {
            throw new InvalidDataException("There are no visible engraving or cutting layers in this job.");
        }

        if (plan.Layers.Count > MaximumLayers)
        {
            throw new InvalidDataException($"The controller supports up to {MaximumLayers} layers in one job.");
        }

        // With a raster layer, the plan's bounds seed the extents and vector points can only widen
        // them. Without one, the seeds are inverted (min at +limit, max at -limit) so the first
        // quantised point replaces them.
        var hasRaster = plan.Layers.Any(layer => layer.RasterRows is not null);
        int minX = hasRaster ? RasterCoordinate(plan.Bounds.Left, MaximumX) : MaximumX;
        int minY = hasRaster ? RasterCoordinate(plan.Bounds.Top, MaximumY) : MaximumY;
        int maxX = hasRaster ? RasterCoordinate(plan.Bounds.Right, MaximumX) : -MaximumX;
        int maxY = hasRaster ? RasterCoordinate(plan.Bounds.Bottom, MaximumY) : -MaximumY;
        // Holds the quantised paths for each layer; raster layers leave a null slot, which the
        // second loop uses to tell the two kinds apart.
        var layerPaths = new List<IReadOnlyList<TopWisdomPoint>>[plan.Layers.Count];

        for (int index = 0; index < plan.Layers.Count; index++)
        {
            LaserJobLayer layer = plan.Layers[index];
            if (layer.Passes is < 1 or > 99)
            {
                throw new InvalidDataException("Set the layer passes between 1 and 99.");
            }

            if (layer.RasterRows is not null)
            {
                continue;
            }

            List<IReadOnlyList<TopWisdomPoint>> paths = QuantizeVectorPaths(layer);
            layerPaths[index] = paths;
            foreach (TopWisdomPoint point in paths.SelectMany(path => path))
            {
                minX = Math.Min(minX, point.XMicrometres);
                minY = Math.Min(minY, point.YMicrometres);
                maxX = Math.Max(maxX, point.XMicrometres);
                maxY = Math.Max(maxY, point.YMicrometres);
            }
        }

        List<byte> bytes = BeginJob(jobName, minX, minY, maxX, maxY);
        bool singleLayer = plan.Layers.Count == 1;
        for (int index = 0; index < plan.Layers.Count; index++)
        {
            LaserJobLayer layer = plan.Layers[index];
            List<IReadOnlyList<TopWisdomPoint>>? paths = layerPaths[index];
            bool raster = paths is null;
            // A lone raster layer is written with index 1 and preview colour 0xFF, and a lone
            // vector layer with index 0 and colour 0. With two or more layers, each layer's
            // position and its own colour are used.
            int layerIndex = singleLayer && raster ? 1 : index;
            int previewColor = singleLayer ? raster ? 0xFF : 0 : layer.PreviewColorRgb;
            WriteLayer(bytes, layerIndex, previewColor, layer.SpeedMmPerSecond, layer.PowerPercent, raster);
            if (paths is null)
            {
                WriteRaster(bytes, minX, minY, maxX, maxY, layer.RasterRows!, layer.Passes);
                continue;
            }

            WriteVectors(bytes, paths, layer.Passes);
        }

        return FinishJob(bytes);
    }

    /// <summary>
    /// Converts each stroke to micrometres, dropping consecutive points that quantise to the same
    /// value and any stroke left with fewer than two points. Throws if a point is non-finite or
    /// beyond ±500 mm in X or ±300 mm in Y, if nothing drawable remains, or if segments times
    /// passes would exceed 20,000.
    /// </summary>
    private static List<IReadOnlyList<TopWisdomPoint>> QuantizeVectorPaths(LaserJobLayer layer)
    {
        var paths = new List<IReadOnlyList<TopWisdomPoint>>();
        foreach (LaserStroke stroke in layer.Strokes)
        {
            var path = new List<TopWisdomPoint>();
            foreach (DrawingPoint point in stroke.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || Math.Abs(point.X) > 500 || Math.Abs(point.Y) > 300)
                {
                    throw new InvalidDataException("A vector point falls outside the machine bed.");
                }

                var quantized = new TopWisdomPoint(ToMicrometres(point.X), ToMicrometres(point.Y));
                if (path.Count == 0 || path[^1] != quantized)
                {
                    path.Add(quantized);
                }
            }

            if (path.Count > 1)
            {
                paths.Add(path);
            }
        }

        int segments = paths.Sum(path => path.Count - 1);
        if (segments == 0)
        {
            throw new InvalidDataException("The artwork has no lines long enough for the controller to engrave.");
        }

        // Dividing the limit avoids multiplying by passes: with 3 passes the limit is 20,000 / 3 =
        // 6,666, so 6,667 segments are rejected.
        if (segments > MaximumSegments / layer.Passes)
        {
            throw new InvalidDataException("The selected number of passes produces too many vector segments.");
        }

        return paths;
    }

    private static int ToMicrometres(double value)
    {
        // Rounds half away from zero: 1.2345 mm gives 1234.5, stored as 1235, and -1.2345 gives
        // -1235.
        return (int)Math.Round(value * 1000d, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Writes every path once per pass: an absolute 0x80 record to the first point, a zero-valued
    /// 0x82 record, one cut for each following point, and an 0xE2 0x02 path terminator.
    /// </summary>
    private static void WriteVectors(List<byte> bytes, IReadOnlyList<IReadOnlyList<TopWisdomPoint>> paths, int passes)
    {
        for (int pass = 0; pass < passes; pass++)
        {
            foreach (IReadOnlyList<TopWisdomPoint> path in paths)
            {
                TopWisdomPoint previous = path[0];
                WriteAbsolute(bytes, 0x80, previous);
                bytes.AddRange([0x82, 0, 0]);
                for (int index = 1; index < path.Count; index++)
                {
                    TopWisdomPoint next = path[index];
                    WriteCut(bytes, previous, next);
                    previous = next;
                }

                bytes.AddRange([0xE2, 0x02]);
                // Checked after each path so the job stops growing before the trailer would no
                // longer fit within the size limit.
                if (bytes.Count > MaximumJobBytes - TrailerBytes)
                {
                    throw new InvalidDataException("The drawing exceeds the controller's USB job size limit.");
                }
            }
        }
    }

    /// <summary>
    /// Builds one pass of raster content and then appends it once per pass, which is why the
    /// remaining file budget is divided by the pass count up front. Rows are taken in ascending Y,
    /// must quantise to strictly increasing positions inside the bounds, and alternate direction.
    /// Rows with no spans are skipped without flipping the direction, and the first scanned row
    /// goes right to left.
    /// </summary>
    private static void WriteRaster(
        List<byte> bytes,
        int minX,
        int minY,
        int maxX,
        int maxY,
        IReadOnlyList<LaserRasterRow> rows,
        int passes)
    {
        int contentLimit = (MaximumJobBytes - bytes.Count - TrailerBytes) / passes;
        var content = new List<byte>();
        int previousY = minY - 1;
        bool leftToRight = false;
        foreach (LaserRasterRow row in rows.OrderBy(row => row.Y))
        {
            int y = RasterCoordinate(row.Y, MaximumY);
            if (y <= previousY || y < minY || y > maxY)
            {
                throw new InvalidDataException("A raster row falls outside the job bounds or repeats a scan position.");
            }

            previousY = y;
            List<(int Left, int Right)> spans = QuantizeRasterSpans(row, minX, maxX);
            if (spans.Count == 0)
            {
                continue;
            }

            // The zero-valued 0x82 record follows only the very first absolute move of the
            // content, not the move at the start of each later row.
            bool firstRowPoint = content.Count == 0;
            int spanDirection = leftToRight ? 1 : -1;
            int spanIndex = leftToRight ? 0 : spans.Count - 1;
            int current = leftToRight ? spans[spanIndex].Left : spans[spanIndex].Right;
            WriteAbsolute(content, 0x80, new TopWisdomPoint(current, y));
            if (firstRowPoint)
            {
                content.AddRange([0x82, 0, 0]);
            }

            // Walks the spans in the row's direction, emitting a non-cutting run across each gap
            // and a cutting run over each span. Example, right to left over spans (0,100) and
            // (200,300): start at 300, cut -100 to 200, move -100 to 100, then cut -100 to 0.
            while (spanIndex >= 0 && spanIndex < spans.Count)
            {
                (int start, int end) = spans[spanIndex];
                int first = leftToRight ? start : end;
                int last = leftToRight ? end : start;
                if (current != first)
                {
                    WriteRasterRun(content, current, first, y, false);
                }

                WriteRasterRun(content, first, last, y, true);
                current = last;
                if (content.Count >= contentLimit)
                {
                    throw new InvalidDataException("The raster exceeds the controller's USB job size limit.");
                }

                spanIndex += spanDirection;
            }

            leftToRight = !leftToRight;
        }

        if (content.Count == 0)
        {
            throw new InvalidDataException("The artwork has no filled area at the selected raster spacing.");
        }

        // Leaves room for the two-byte 0xE2 0x02 terminator added next.
        if (content.Count > contentLimit - 2)
        {
            throw new InvalidDataException("The raster exceeds the controller's USB job size limit.");
        }

        content.AddRange([0xE2, 0x02]);
        for (int pass = 0; pass < passes; pass++)
        {
            bytes.AddRange(content);
        }
    }

    /// <summary>
    /// Converts spans to micrometres, drops zero-width ones and merges spans that overlap or touch,
    /// so (0,100) and (100,150) become (0,150). Spans must arrive sorted by left edge and lie
    /// inside the job's X bounds.
    /// </summary>
    private static List<(int Left, int Right)> QuantizeRasterSpans(LaserRasterRow row, int minX, int maxX)
    {
        var quantized = new List<(int Left, int Right)>(row.Spans.Count);
        foreach (LaserRasterSpan span in row.Spans)
        {
            int left = RasterCoordinate(span.Left, MaximumX);
            int right = RasterCoordinate(span.Right, MaximumX);
            if (left < minX || right > maxX || right < left)
            {
                throw new InvalidDataException("A raster span falls outside the job bounds.");
            }

            if (left == right)
            {
                continue;
            }

            if (quantized.Count > 0)
            {
                (int previousLeft, int previousRight) = quantized[^1];
                if (left < previousLeft)
                {
                    throw new InvalidDataException("Raster spans must be sorted by position.");
                }

                if (left <= previousRight)
                {
                    quantized[^1] = (previousLeft, Math.Max(previousRight, right));
                    continue;
                }
            }

            quantized.Add((left, right));
        }

        return quantized;
    }

    /// <summary>
    /// The limit is in micrometres while the value is in millimetres, hence the division: 300,000
    /// allows up to ±300 mm.
    /// </summary>
    private static int RasterCoordinate(double value, int limit)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > limit / 1000d)
        {
            throw new InvalidDataException("A raster point falls outside the machine bed.");
        }

        return ToMicrometres(value);
    }

    /// <summary>
    /// Emits a relative run along X, using the 0xA2 form when cutting and 0x82 otherwise. A delta
    /// too large for two seven-bit digits falls back to an absolute record at (end, y).
    /// </summary>
    private static void WriteRasterRun(List<byte> bytes, int start, int end, int y, bool cutting)
    {
        int delta = end - start;
        // Two seven-bit digits hold 14 bits, so signed deltas must stay within ±0x1FFF (8191 µm).
        if (Math.Abs(delta) > 0x1FFF)
        {
            WriteAbsolute(bytes, cutting ? (byte)0xA0 : (byte)0x80, new TopWisdomPoint(end, y));
            return;
        }

        bytes.Add(cutting ? (byte)0xA2 : (byte)0x82);
        Pack(bytes, delta, 2);
    }

    /// <summary>
    /// Writes the fixed header: the job name padded to byte 29, four aperture records for width and
    /// height and their negatives, then the extents and the absolute min/max coordinates. Bytes 2
    /// to 5 stay zero here and are filled in by FinishJob. The name must be 1 to 8 characters of
    /// A–Z or 0–9, and the width and height must be non-negative and within the bed.
    /// </summary>
    private static List<byte> BeginJob(string jobName, int minX, int minY, int maxX, int maxY)
    {
        ArgumentNullException.ThrowIfNull(jobName);
        if (jobName.Length is < 1 or > 8 || jobName.Any(character => character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9'))))
        {
            throw new ArgumentException("Use a one to eight-character job name in uppercase letters and digits.", nameof(jobName));
        }

        int width = maxX - minX;
        int height = maxY - minY;
        if (width is < 0 or > MaximumX || height is < 0 or > MaximumY)
        {
            throw new InvalidDataException("The job bounds exceed the machine bed.");
        }

        var bytes = new List<byte>(357)
        {
            0xE2, 0, 0, 0, 0, 0, 0xE2, 1
        };
        bytes.AddRange(Encoding.ASCII.GetBytes(jobName));
        Zeros(bytes, 29 - bytes.Count);
        bytes.AddRange([0xC5, 0, 0]);
        WriteAperture(bytes, 0, width);
        WriteAperture(bytes, 1, height);
        WriteAperture(bytes, 0, -width);
        WriteAperture(bytes, 1, -height);
        Zeros(bytes, 9);
        bytes.AddRange([0xE3, 3, 0, 0, 0xE0, 0x12, 0x00, 0x3B, 0x0E]);
        Zeros(bytes, 19);
        bytes.Add(0x0E);
        Zeros(bytes, 38);
        bytes.AddRange([0xDD, 0, 0, 0xD1, 0x19, 0xD1, 0]);
        Record32(bytes, 0xE0, 5, 0, 0);
        Record32(bytes, 0xE0, 12, 0);
        bytes.AddRange([0xE0, 14, 0]);
        bytes.AddRange([0xE0, 4, 0, 1, 0, 1]);
        Pack(bytes, width, 5);
        Pack(bytes, height, 5);
        Record32(bytes, 0xE0, 6, minX);
        Record32(bytes, 0xE0, 7, maxX);
        Record32(bytes, 0xE0, 8, minY);
        Record32(bytes, 0xE0, 9, maxY);
        bytes.AddRange([0xE0, 10, 0, 0xE0, 11, 0]);
        bytes.AddRange([0xE3, 5, 0, 0, 0, 0, 0, 0, 0xE3, 5, 1, 0, 0, 0, 0, 0]);
        return bytes;
    }

    /// <summary>
    /// Writes one layer's settings block. Speed must lie in 0.1 to 1000 mm/s and power in 0 to 100
    /// percent; values outside these ranges, or non-finite values, throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void WriteLayer(
        List<byte> bytes,
        int index,
        int previewColorRgb,
        double speedMillimetresPerSecond,
        double powerPercent,
        bool raster)
    {
        if (!double.IsFinite(speedMillimetresPerSecond) || speedMillimetresPerSecond is < 0.1 or > 1000d)
        {
            throw new ArgumentOutOfRangeException(nameof(speedMillimetresPerSecond));
        }

        if (!double.IsFinite(powerPercent) || powerPercent is < 0d or > 100d)
        {
            throw new ArgumentOutOfRangeException(nameof(powerPercent));
        }

        bytes.AddRange([0xCD, 0x01, raster ? (byte)1 : (byte)0, 0xE0, 0x11]);
        Pack(bytes, index, 2);
        // Colour bytes are taken lowest first and halved to fit seven bits, so a channel of 0xFF
        // is written as 127.
        Pack(bytes, (previewColorRgb & 0xFF) >> 1, 2);
        Pack(bytes, ((previewColorRgb >> 8) & 0xFF) >> 1, 2);
        Pack(bytes, ((previewColorRgb >> 16) & 0xFF) >> 1, 2);

        // The value is converted through float and truncated after adding 0.5, so 12.5 mm/s
        // becomes 12500 µm/s.
        int micrometresPerSecond = (int)((float)speedMillimetresPerSecond * 1000f + 0.5);
        Record32(bytes, 0xC5, 2, micrometresPerSecond);
        Record32(bytes, 0xC5, 4, micrometresPerSecond);

        // Power is scaled to hundredths of a percent and then to a 14-bit duty cycle: 50% gives
        // 5000 and then 8192, while 100% gives 16384, which the clamp lowers to 16383.
        int power = (int)Math.Round(powerPercent * 100d, MidpointRounding.AwayFromZero);
        int dutyCycle = (int)(power * 0.01 * 16384d / 100d);
        dutyCycle = Math.Clamp(dutyCycle, 0, 16383);
        // Address 2 always carries the duty cycle, address 1 carries it only for vector layers,
        // and the other addresses are written as zero.
        int[] addresses = [1, 2, 8, 3, 21, 22, 23, 24];
        foreach (int address in addresses)
        {
            bytes.AddRange([0xC0, (byte)address]);
            Pack(bytes, address == 2 || (!raster && address == 1) ? dutyCycle : 0, 2);
        }

        bytes.AddRange([0xC0, 4, 0, 0, 0xC0, 5, 0, 0, 0xC0, 6, 0, 0, 0xC0, 9, 0, 0]);
    }

    /// <summary>
    /// Appends the seven-byte trailer, then stores the byte count minus 20 as four seven-bit digits
    /// in bytes 2 to 5 of the header. The checksum XORs the seed with every byte from the first
    /// aperture record up to, but not including, the last four. It then replaces the trailer's
    /// final two zero bytes with its high bit and its low seven bits. Masking with FileXorMask
    /// comes last, so the length and checksum are computed on unmasked bytes.
    /// </summary>
    private static byte[] FinishJob(List<byte> bytes)
    {
        bytes.AddRange([0xE0, 0, 0xD0, 0xE3, 0x02, 0, 0]);
        int dynamicLength = bytes.Count - 20;
        for (int index = 0; index < 4; index++)
        {
            bytes[index + 2] = (byte)((dynamicLength >> (7 * (3 - index))) & 0x7F);
        }

        byte checksum = BoundsChecksumSeed;
        for (int index = ApertureOffset; index < bytes.Count - 4; index++)
        {
            checksum ^= bytes[index];
        }

        bytes[^2] = (byte)((checksum >> 7) & 0x7F);
        bytes[^1] = (byte)(checksum & 0x7F);
        for (int index = 0; index < bytes.Count; index++)
        {
            bytes[index] ^= FileXorMask;
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Chooses the shortest relative form: 0xA2 with X alone when Y is unchanged, 0xA3 with Y alone
    /// when X is unchanged, and 0xA1 with both otherwise. If either delta exceeds ±0x1FFF, an
    /// absolute 0xA0 record to the target is written instead.
    /// </summary>
    private static void WriteCut(List<byte> bytes, TopWisdomPoint previous, TopWisdomPoint next)
    {
        int deltaX = next.XMicrometres - previous.XMicrometres;
        int deltaY = next.YMicrometres - previous.YMicrometres;
        if (Math.Abs(deltaX) > 0x1FFF || Math.Abs(deltaY) > 0x1FFF)
        {
            WriteAbsolute(bytes, 0xA0, next);
            return;
        }

        if (deltaY == 0)
        {
            bytes.Add(0xA2);
            Pack(bytes, deltaX, 2);
            return;
        }

        if (deltaX == 0)
        {
            bytes.Add(0xA3);
            Pack(bytes, deltaY, 2);
            return;
        }

        bytes.Add(0xA1);
        Pack(bytes, deltaX, 2);
        Pack(bytes, deltaY, 2);
    }

    private static void WriteAbsolute(List<byte> bytes, byte opcode, TopWisdomPoint point)
    {
        bytes.Add(opcode);
        Pack(bytes, point.XMicrometres, 5);
        Pack(bytes, point.YMicrometres, 5);
    }

    private static void WriteAperture(List<byte> bytes, byte axis, int extent)
    {
        bytes.AddRange([0xE3, 0x01, axis, 0x02]);
        Pack(bytes, extent, 5);
    }

    /// <summary>
    /// Writes an opcode and a subcode, followed by each value as five seven-bit digits.
    /// </summary>
    private static void Record32(List<byte> bytes, byte opcode, byte subcode, params int[] values)
    {
        bytes.Add(opcode);
        bytes.Add(subcode);
        foreach (int value in values)
        {
            Pack(bytes, value, 5);
        }
    }

    /// <summary>
    /// Writes the value as big-endian seven-bit digits, keeping only the low 7×digits bits. For
    /// example, 300 in two digits is 2 and 44, and -1 in two digits is 0x7F and 0x7F, so negatives
    /// rely on two's complement wrapping. Five digits cover all 32 bits of an int.
    /// </summary>
    private static void Pack(List<byte> bytes, int value, int digits)
    {
        for (int digit = digits - 1; digit >= 0; digit--)
        {
            bytes.Add((byte)((value >> (7 * digit)) & 0x7F));
        }
    }

    private static void Zeros(List<byte> bytes, int count)
    {
        for (int index = 0; index < count; index++)
        {
            bytes.Add(0);
        }
    }
}

internal static class TopWisdomJobRunner
{
    /// <summary>
    /// Stage refuses any controller whose reported firmware string differs from this one, compared
    /// ordinally.
    /// </summary>
    internal const string VerifiedFirmware = "V.L020.037";
    private const byte UsbMask = 99;
    /// <summary>
    /// Upload chunk size; the last chunk carries whatever remains.
    /// </summary>
    private const int TransferChunkBytes = 998;
    private const int MaxJobBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Checks, in order, the firmware, the travel limits against the plan's workspace (within 0.001
    /// mm) and the stored job list, then encodes under a fresh name, requires an idle controller
    /// and uploads in chunks. Afterwards it reads the job list up to four times, 250 ms apart, and
    /// returns only when exactly one stored entry matches the name with an index in 0 to 0x3FFF.
    /// Failed reads are retried, but several matches end the checks at once with an IOException.
    /// </summary>
    public static StagedTopWisdomJob Stage(
        ITopWisdomJobLink link,
        LaserJobPlan plan,
        Action<string>? reportProgress = null)
    {
        MachineInfoResult info = link.ReadMachineInfo();
        if (!info.Success)
        {
            throw new IOException(info.Message ?? "The laser did not identify its firmware.");
        }

        if (!string.Equals(info.Firmware, VerifiedFirmware, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"This job profile is for {VerifiedFirmware}. The connected laser reports {info.Firmware}.");
        }

        TravelLimitsResult limits = link.ReadTravelLimits();
        if (!limits.Success || limits.XMillimeters is null || limits.YMillimeters is null)
        {
            throw new IOException(limits.Message ?? "Could not read the controller’s configured travel.");
        }

        if (Math.Abs(plan.WorkspaceWidth - limits.XMillimeters.Value) > 0.001
            || Math.Abs(plan.WorkspaceHeight - limits.YMillimeters.Value) > 0.001)
        {
            throw new InvalidOperationException(
                "The controller travel limits changed. Wait for the automatic USB check to refresh the workspace.");
        }

        List<StoredJob> initialJobs = GetCompleteList(link);
        string name = CreateUnusedName(initialJobs);
        byte[] bytes = TopWisdomOutEncoder.Encode(plan, name);
        // Rejects output shorter than 24 bytes or beyond the 8 MiB limit before anything is sent.
        if (bytes.Length < 24 || bytes.Length > MaxJobBytes)
        {
            throw new InvalidDataException("The encoded job has an invalid length.");
        }

        RequireIdle(link);
        reportProgress?.Invoke($"Uploading {name}.OUT");
        try
        {
            for (int offset = 0; offset < bytes.Length; offset += TransferChunkBytes)
            {
                link.Write(bytes.AsSpan(offset, Math.Min(TransferChunkBytes, bytes.Length - offset)));
            }
        }
        catch (IOException exception)
        {
            throw new IOException(
                $"Upload of {name}.OUT was interrupted. Check the laser panel before retrying.",
                exception);
        }

        reportProgress?.Invoke("Checking the controller’s stored jobs");
        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (attempt > 0)
            {
                Thread.Sleep(250);
            }

            StoredJobsResult readback = link.ReadStoredJobs();
            if (!readback.Success)
            {
                continue;
            }

            StoredJob[] matches = readback.Jobs.Where(job => MatchesName(job, name)).ToArray();
            if (matches.Length == 1)
            {
                // The index must fit in two seven-bit bytes, because Start sends it that way.
                if (matches[0].Index is >= 0 and <= 0x3FFF)
                {
                    return new StagedTopWisdomJob(name, matches[0].Index);
                }
            }

            if (matches.Length > 1)
            {
                break;
            }
        }

        throw new IOException(
            $"The controller did not confirm {name}.OUT as a unique stored job. Check the laser panel before retrying.");
    }

    /// <summary>
    /// Looks the job up by name again rather than trusting the staged index, and sends nothing
    /// unless exactly one entry matches and the controller is idle. The command carries the index
    /// as its high seven bits and low seven bits, each XORed with UsbMask; for example, index 300
    /// gives 2^99 = 97 and 44^99 = 79.
    /// </summary>
    public static void Start(ITopWisdomJobLink link, StagedTopWisdomJob job)
    {
        StoredJob[] matches = GetCompleteList(link).Where(stored => MatchesName(stored, job.Name)).ToArray();
        if (matches.Length != 1 || matches[0].Index is < 0 or > 0x3FFF)
        {
            throw new IOException($"{job.Name}.OUT could not be confirmed in controller memory.");
        }

        int storedIndex = matches[0].Index;
        RequireIdle(link);
        byte[] command = [130, 96, (byte)((storedIndex >> 7) ^ UsbMask), (byte)((storedIndex & 0x7F) ^ UsbMask)];
        link.Write(command);
    }

    /// <summary>
    /// Sends the two-byte stop command directly, without checking the run state or reading anything
    /// back.
    /// </summary>
    public static void Stop(ITopWisdomJobLink link)
    {
        byte[] command = [178, 98];
        link.Write(command);
    }

    /// <summary>
    /// Throws IOException if the state cannot be read, and InvalidOperationException if it is
    /// anything other than Idle.
    /// </summary>
    private static void RequireIdle(ITopWisdomJobLink link)
    {
        RunStateResult state = link.ReadRunState();
        if (!state.Success)
        {
            throw new IOException(state.Message ?? "Could not confirm the controller is idle.");
        }

        if (state.State != TopWisdomRunState.Idle)
        {
            throw new InvalidOperationException($"The controller reports {state.State}. Wait until it is idle.");
        }
    }

    /// <summary>
    /// Returns the jobs only from a successful read; a failed read throws rather than yielding a
    /// partial list.
    /// </summary>
    private static List<StoredJob> GetCompleteList(ITopWisdomJobLink link)
    {
        StoredJobsResult list = link.ReadStoredJobs();
        if (!list.Success)
        {
            throw new IOException(list.Message ?? "The controller did not return a complete job list.");
        }

        return list.Jobs;
    }

    /// <summary>
    /// Builds names from "TM" plus six uppercase hex digits drawn from three random bytes, which
    /// always meets the encoder's eight-character A–Z/0–9 rule. Gives up after eight names that all
    /// collide with stored jobs.
    /// </summary>
    private static string CreateUnusedName(List<StoredJob> jobs)
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            string name = "TM" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
            if (!jobs.Any(job => MatchesName(job, name)))
            {
                return name;
            }
        }

        throw new InvalidOperationException("Could not reserve a unique controller job name.");
    }

    /// <summary>
    /// A job matches if, ignoring case, its stored name equals the name or the name followed by OUT
    /// without a dot, or its display name equals the name plus ".OUT".
    /// </summary>
    private static bool MatchesName(StoredJob job, string name) =>
        string.Equals(job.StoredName, name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(job.StoredName, name + "OUT", StringComparison.OrdinalIgnoreCase)
        || string.Equals(job.DisplayName, name + ".OUT", StringComparison.OrdinalIgnoreCase);
}
