/*
 * Turns a laser job plan and a lens calibration into an ordered list of binary controller blocks,
 * either for a red-light framing preview or for fibre marking. `Create` validates the plan, then
 * adds a configure block and a light or gate block. For marking, each layer gets a pen block
 * followed by the geometry blocks that `GeometryBuilder` appends to the same list. A closing block
 * centres the galvos, and marking jobs add one more block after it. `BlockBuilder` packs every
 * command as a 12-byte big-endian record and adds up the move times into each block's expected
 * duration.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BribeTor;

internal sealed class MetalmasterJobProgram
{
    /// <summary>
    /// 1860 records of 12 bytes is the 22320-byte cap that `BlockBuilder.Add` enforces on geometry
    /// blocks.
    /// </summary>
    private const int MaximumGeometryRecords = 1860;
    private const int MaximumJobRecords = 1000000;
    /// <summary>
    /// Upper bound on the length of each interpolated sub-move, so curved field correction is
    /// applied at least every 2 mm along a straight segment.
    /// </summary>
    private const double MaximumSegmentMm = 2.0;
    private const double JumpSpeedMmPerSecond = 8000.0;
    private const double MarkJumpSpeedMmPerSecond = 4000.0;
    private const double PreviewSpeedMmPerSecond = 7000.0;
    /// <summary>
    /// Move time used when the previous laser position is unknown, that is for the first approach
    /// of a job and for the final centring move.
    /// </summary>
    private const ushort FullFieldJumpDuration = 27500;
    private const ushort JumpDelay = 500;

    public bool IsRedLight { get; }
    internal bool IsLiveMark { get; }
    public IReadOnlyList<MetalmasterJobBlock> Blocks { get; }
    /// <summary>
    /// Sum of the block durations; only `AddMove` records contribute time, so configure, pen and
    /// gate records count as zero.
    /// </summary>
    public TimeSpan ExpectedDuration { get; }

    private MetalmasterJobProgram(bool redLight, bool live, IReadOnlyList<MetalmasterJobBlock> blocks)
    {
        IsRedLight = redLight;
        IsLiveMark = live;
        Blocks = blocks;
        ExpectedDuration = TimeSpan.FromTicks(blocks.Sum(block => block.ExpectedDuration.Ticks));
    }

    public static MetalmasterJobProgram Create(
        LaserJobPlan plan, MetalmasterLensCalibration calibration, bool redLight)
    {
        return Create(plan, calibration, redLight, dryRun: false, live: false);
    }

    internal static MetalmasterJobProgram CreateDryRun(
        LaserJobPlan plan, MetalmasterLensCalibration calibration)
    {
        return Create(plan, calibration, redLight: false, dryRun: true, live: false);
    }

    internal static MetalmasterJobProgram CreateLiveMark(LaserJobPlan plan, MetalmasterLensCalibration calibration)
    {
        return Create(plan, calibration, redLight: false, dryRun: false, live: true);
    }

    /// <summary>
    /// Shared builder behind the three public entry points; `redLight` selects framing, `dryRun`
    /// forces pen power to zero, and `live` only adds the minimum-power check.
    /// </summary>
    private static MetalmasterJobProgram Create(LaserJobPlan plan, MetalmasterLensCalibration calibration,
        bool redLight, bool dryRun, bool live)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(calibration);
        // The plan must be drawn on a square canvas the size of the lens field (110 mm for any
        // profile `Load` accepts), to within 1e-8 mm.
        if (!double.IsFinite(plan.WorkspaceWidth) || !double.IsFinite(plan.WorkspaceHeight) ||
            Math.Abs(plan.WorkspaceWidth - calibration.FieldMm) > 0.00000001 ||
            Math.Abs(plan.WorkspaceHeight - calibration.FieldMm) > 0.00000001)
        {
            throw new InvalidDataException("The job workspace must match the Metalmaster lens field.");
        }

        // The configure records are the same in every mode except the second field of the first
        // record, which is nonzero only for red light.
        var configure = new BlockBuilder(MetalmasterJobBlockKind.Configure);
        configure.Add(0x0211, redLight ? (ushort)0x22 : (ushort)0, 0x6100, 8000);
        configure.Add(0x0212, 0, 0, 0xffff, 0xffff, 0);
        configure.Add(0x0213, 0, 0, 1, 0, 0);

        var enableLight = new BlockBuilder(redLight ? MetalmasterJobBlockKind.PreviewOutputOn : MetalmasterJobBlockKind.MarkGateOn);
        if (redLight)
        {
            enableLight.Add(0x2f82, 0, 0x100);
        }
        else
        {
            enableLight.Add(0x0281, 0, 0, 0, 0, 0);
        }

        // Block order matters: configure, then light or gate, then pens and geometry in layer
        // order, then centre, then the gate-off block for marking.
        var blocks = new List<MetalmasterJobBlock> { configure.Build(), enableLight.Build() };
        // The builder appends geometry blocks straight into `blocks`, so any block added here
        // before a stroke comes ahead of that stroke's geometry.
        var geometry = new GeometryBuilder(blocks, calibration, redLight);
        if (redLight)
        {
            var bounds = plan.Bounds;
            if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top) ||
                !double.IsFinite(bounds.Right) || !double.IsFinite(bounds.Bottom) ||
                bounds.Right < bounds.Left || bounds.Bottom < bounds.Top)
            {
                throw new InvalidDataException("The artwork does not have a valid framing rectangle.");
            }

            // Red light uses a fixed 70 kHz pen at 0% power; the framing is a preview pass, not a
            // mark.
            blocks.Add(BuildFibrePen(70.0, 0.0));
            // Five points trace the bounds rectangle and return to its first corner, so the
            // outline is closed at preview speed.
            geometry.AddStroke([
                new DrawingPoint(bounds.Left, bounds.Top),
                new DrawingPoint(bounds.Right, bounds.Top),
                new DrawingPoint(bounds.Right, bounds.Bottom),
                new DrawingPoint(bounds.Left, bounds.Bottom),
                new DrawingPoint(bounds.Left, bounds.Top)
            ], PreviewSpeedMmPerSecond);
            geometry.FinishLayer("Artwork", finalLayer: true);
        }
        else
        {
            // Layers with no strokes are dropped silently, but raster rows on any layer, even an
            // empty one, reject the whole job.
            var layers = plan.Layers.Where(layer => layer.Strokes.Count > 0).ToArray();
            if (layers.Length == 0 || plan.Layers.Any(layer => layer.RasterRows is { Count: > 0 }))
            {
                throw new InvalidDataException("Direct Metalmaster marking requires drawable fibre paths.");
            }

            for (var index = 0; index < layers.Length; index++)
            {
                var layer = layers[index];
                var fibre = layer.Fibre
                    ?? throw new InvalidDataException($"Set fibre settings on {layer.Name}.");
                // Only Cut and Engrave layers and 1 to 99 passes are accepted. Fibre power and speed
                // must equal the layer's own values exactly.
                if (layer.Mode is not (LayerMode.Cut or LayerMode.Engrave) || !fibre.IsValid ||
                    layer.Passes is < 1 or > 99 || fibre.PowerPercent != layer.PowerPercent ||
                    fibre.SpeedMmPerSecond != layer.SpeedMmPerSecond)
                {
                    throw new InvalidDataException($"{layer.Name} has invalid fibre settings or pass count.");
                }
                CheckRange(fibre.SpeedMmPerSecond, calibration.SpeedMmPerSecond, "speed", "mm/s", layer.Name);
                CheckRange(fibre.FrequencyKhz, calibration.FrequencyKhz, "frequency", "kHz", layer.Name);
                // Power maps to a 0–255 byte by flooring, so 0.3% gives 0.765 and becomes 0, which
                // would fire with no output; Start refuses that, while dry run allows it.
                if (live && FibrePower(fibre.PowerPercent) == 0)
                {
                    throw new InvalidDataException($"{layer.Name} needs at least 0.4% power for Start. Use Dry run to test at 0% power.");
                }

                // Dry run keeps the real frequency and motion but writes zero power, so timing and
                // paths match a live job.
                blocks.Add(BuildFibrePen(fibre.FrequencyKhz, dryRun ? 0.0 : fibre.PowerPercent));
                // Passes repeat every stroke of the layer back to back inside the same geometry
                // stream, so a layer with 3 passes emits its stroke list three times.
                for (var pass = 0; pass < layer.Passes; pass++)
                {
                    foreach (var stroke in layer.Strokes)
                    {
                        geometry.AddStroke(stroke.Points, fibre.SpeedMmPerSecond, stroke.EndsObject);
                    }
                }
                // Only the last kept layer is final; earlier layers are flushed so the next
                // layer's pen block lands after their geometry.
                geometry.FinishLayer(layer.Name, index == layers.Length - 1);
            }
        }

        var centre = new BlockBuilder(MetalmasterJobBlockKind.Center);
        // 0x8000 is 32768, the galvo centre count used by the calibration, so the head is parked
        // mid-field at the end.
        centre.AddMove(0x0241, FullFieldJumpDuration, 0x8000, 0x8000, JumpDelay);
        blocks.Add(centre.Build());
        if (!redLight)
        {
            var disablePilot = new BlockBuilder(MetalmasterJobBlockKind.MarkGateOff);
            disablePilot.Add(0x0280, 0, 0, 0, 0, 0);
            blocks.Add(disablePilot.Build());
        }

        return new MetalmasterJobProgram(redLight, live, blocks.AsReadOnly());
    }

    private static void CheckRange(
        double value, (double Minimum, double Maximum) range,
        string setting, string unit, string layerName)
    {
        if (value < range.Minimum || value > range.Maximum)
        {
            throw new InvalidDataException(
                $"Set {layerName}’s {setting} from {range.Minimum:g} to {range.Maximum:g} {unit} for this MM100 profile.");
        }
    }

    /// <summary>
    /// Floors percent × 2.55; for example, 100% gives 255 and 50% gives 127.5, floored to 127.
    /// </summary>
    private static ushort FibrePower(double percent)
    {
        return checked((ushort)Math.Floor(percent * 255.0 / 100.0));
    }

    /// <summary>
    /// The frequency splits into a period count of 48000 / kHz and half the kHz value. For 20 kHz,
    /// high = 2400 (0x0960), low = (10 &lt;&lt; 8) | 0x09 = 0x0A09 and lowBit = 0x6000. The
    /// profile's 2–510 kHz limit keeps every part within 16 bits.
    /// </summary>
    private static MetalmasterJobBlock BuildFibrePen(double frequencyKhz, double powerPercent)
    {
        var block = new BlockBuilder(MetalmasterJobBlockKind.Pen);
        block.Add(0x0208, 0, 0xffe7);
        var high = checked((ushort)Math.Floor(48000.0 / frequencyKhz));
        var low = checked((ushort)((int)Math.Floor(frequencyKhz / 2.0) << 8 | high >> 8));
        var lowBit = checked((ushort)((high & 0xff) << 8));
        block.Add(0x0210, 0, low, lowBit, FibrePower(powerPercent), 20);
        return block.Build();
    }

    /// <summary>
    /// Streams strokes into geometry blocks, splitting when a block fills. It carries the last
    /// laser position across strokes and layers, so each approach move is timed from where the head
    /// really is.
    /// </summary>
    private sealed class GeometryBuilder
    {
        private readonly List<MetalmasterJobBlock> _blocks;
        private readonly MetalmasterLensCalibration _calibration;
        private readonly bool _redLight;
        /// <summary>
        /// Two of the 1860 record slots are kept free for the closing records a block may still
        /// need after motion stops.
        /// </summary>
        private const int MaximumMotionRecords = MaximumGeometryRecords - 2;
        private BlockBuilder _block;
        /// <summary>
        /// Canvas position where the last stroke with motion ended; it stays null until the first
        /// one.
        /// </summary>
        private DrawingPoint? _previousPoint;
        /// <summary>
        /// Set once a stroke moves the laser; it tells a marking stroke that closes an object
        /// whether an end record is owed.
        /// </summary>
        private bool objectHasMotion;
        /// <summary>
        /// Running total over every geometry block written, checked against the job-wide limit.
        /// </summary>
        private int recordsWritten;

        public GeometryBuilder(List<MetalmasterJobBlock> blocks, MetalmasterLensCalibration calibration, bool redLight)
        {
            _blocks = blocks;
            _calibration = calibration;
            _redLight = redLight;
            _block = new BlockBuilder(MetalmasterJobBlockKind.Geometry);
        }

        /// <summary>
        /// Each segment between vertices is cut into at most `segmentLimit`-long pieces, and each
        /// piece is mapped to galvo counts. Pieces that land on the current count are skipped. The
        /// approach move is written lazily, just before the first piece that really moves.
        /// </summary>
        public void AddStroke(IReadOnlyList<DrawingPoint> points, double speedMmPerSecond, bool endsObject = true)
        {
            if (points.Count < 2)
            {
                return;
            }

            var start = points[0];
            // Mapping the start here also rejects a start point outside the field before anything
            // is written.
            var mappedStart = _calibration.Map(start, _redLight);
            var previous = start;
            var laser = start;
            var laserMapped = mappedStart;
            // `previous` is the last input vertex, while `laser` / `laserMapped` are the last
            // point actually emitted; they differ once sub-resolution pieces are skipped.
            var approachWritten = false;

            // Marking limits each piece to 65.5 ms of travel and red light to 60 ms, both capped
            // at 2 mm. At 10 mm/s marking the limit is 0.655 mm; at the 7000 mm/s preview it is 2
            // mm.
            var segmentLimit = Math.Min(
                MaximumSegmentMm, speedMmPerSecond * (_redLight ? 0.06 : 65.5 / 1000.0));
            for (var index = 1; index < points.Count; index++)
            {
                var motionAddedToPoint = false;
                var end = points[index];
                // The result is unused; the call only throws if this vertex lies outside the
                // calibrated field.
                _calibration.Map(end, _redLight);
                // A 5 mm segment with a 2 mm limit gives ceil(2.5) = 3 equal pieces.
                var segments = checked((int)Math.Ceiling(Distance(previous, end) / segmentLimit));
                for (var segment = 1; segment <= segments; segment++)
                {
                    var progress = (double)segment / segments;
                    // The last piece uses the vertex itself, so rounding in `progress` never
                    // shifts a corner.
                    var point = segment == segments
                        ? end
                        : new DrawingPoint(previous.X + ((end.X - previous.X) * progress),
                            previous.Y + ((end.Y - previous.Y) * progress));
                    var mapped = _calibration.Map(point, _redLight);
                    var (destinationX, destinationY) = mapped;
                    var (currentX, currentY) = laserMapped;

                    // Equal counts mean the piece moves the head less than one galvo step, so no
                    // record is written and its distance folds into the next move.
                    if (destinationX != currentX || destinationY != currentY)
                    {
                        if (!approachWritten)
                        {
                            // Before the approach, a stroke whose pieces will not all fit in the
                            // current block starts a fresh block, so short strokes are not split.
                            // An empty block is kept even when the stroke is too long for it.
                            if (_block.RecordCount != 0 && !FitsInCurrentBlock(points, segmentLimit))
                            {
                                FlushIntermediate();
                            }
                            // The approach travels from `_previousPoint` to the stroke start at
                            // jump speed (8000 mm/s for red light, 4000 mm/s for marking). With no
                            // previous point it uses the full-field time.
                            _block.AddMove(0x0241,
                                _previousPoint is { } transit
                                    ? Duration(Distance(transit, start),
                                        _redLight ? JumpSpeedMmPerSecond : MarkJumpSpeedMmPerSecond,
                                        useStockTiming: !_redLight)
                                    : FullFieldJumpDuration,
                                mappedStart.X, mappedStart.Y, JumpDelay);
                            approachWritten = true;
                        }
                        else if (_block.RecordCount >= MaximumMotionRecords)
                        {
                            // A long path continues in a new block, starting with a zero-length jump
                            // to the position reached at the end of the previous block.
                            _block.SetFinalMoveDelay(0x00b9);
                            FlushIntermediate();
                            _block.AddMove(0x0241, 1, laserMapped.X, laserMapped.Y, JumpDelay);
                        }

                        // Time is measured from the last emitted point, not from the previous
                        // piece, so skipped pieces still get their travel time.
                        _block.AddMove(0x0243, Duration(Distance(laser, point), speedMmPerSecond,
                            useStockTiming: !_redLight), mapped.X, mapped.Y, 0);
                        motionAddedToPoint = true;
                        laser = point;
                        laserMapped = mapped;
                    }
                }

                // In marking mode, each interior vertex reached with motion gets delay 0x007d on
                // its last move; the stroke's final vertex is handled below.
                if (!_redLight && index < points.Count - 1 && motionAddedToPoint)
                {
                    _block.SetFinalMoveDelay(0x007d);
                }
                previous = end;
            }
            // Strokes that never moved leave `_previousPoint` unchanged, so the next approach is
            // timed from the last real position.
            if (approachWritten)
            {
                _block.SetFinalMoveDelay(0x00b9);
                objectHasMotion = true;
                _previousPoint = laser;
            }
            // With `endsObject` false, several strokes share one object and only the last writes
            // the closing 0x0242 record.
            if (!_redLight && endsObject && objectHasMotion)
            {
                _block.AddMove(0x0242, 1, 0, 0, 0x63);
                objectHasMotion = false;
            }
        }

        /// <summary>
        /// Throws if the current block holds no records when the layer finishes; a layer whose
        /// motion was all flushed into earlier blocks still passes.
        /// </summary>
        public void FinishLayer(string layerName, bool finalLayer)
        {
            if (_block.RecordCount == 0)
            {
                throw new InvalidDataException($"{layerName} has no movement at the Metalmaster’s resolution.");
            }

            // Red light writes its single block as is. The final marking layer gets an end record
            // plus a 0x0205 record. Other layers flush, so the next pen block follows them.
            if (_redLight)
            {
                WriteBlock();
            }
            else if (finalLayer)
            {
                AddDarkEndIfNeeded();
                _block.Add(0x0205, 0, 0, 0, 0, 0);
                WriteBlock();
            }
            else
            {
                FlushIntermediate();
            }
            objectHasMotion = false;
        }

        /// <summary>
        /// Red-light framing must fit in one block, so any split throws instead of flushing.
        /// </summary>
        private void FlushIntermediate()
        {
            if (_redLight)
            {
                throw new InvalidDataException("The red-light frame exceeds one Metalmaster USB block.");
            }

            AddDarkEndIfNeeded();
            WriteBlock();
        }

        /// <summary>
        /// Skips the 0x0242 record when it is already last, so a stroke that just closed an object
        /// is not closed twice.
        /// </summary>
        private void AddDarkEndIfNeeded()
        {
            if (_block.LastOpcode != 0x0242)
            {
                _block.AddMove(0x0242, 1, 0, 0, 0x63);
            }
        }

        /// <summary>
        /// The builder is replaced after each write, so later records never change a block already
        /// in the list.
        /// </summary>
        private void WriteBlock()
        {
            recordsWritten += _block.RecordCount;
            if (recordsWritten > MaximumJobRecords)
            {
                throw new InvalidDataException("This Metalmaster job exceeds one million generated motion records. Split the design into smaller jobs.");
            }

            _blocks.Add(_block.Build());
            _block = new BlockBuilder(MetalmasterJobBlockKind.Geometry);
        }

        /// <summary>
        /// Counts the pieces the whole stroke will need, segment by segment. The extra slot
        /// subtracted up front is for the approach record.
        /// </summary>
        private bool FitsInCurrentBlock(IReadOnlyList<DrawingPoint> points, double segmentLimit)
        {
            var available = MaximumMotionRecords - _block.RecordCount - 1;
            for (var index = 1; index < points.Count; index++)
            {
                var remainder = Math.Ceiling(Distance(points[index - 1], points[index]) / segmentLimit);
                if (remainder > available)
                {
                    return false;
                }
                available -= (int)remainder;
            }
            return true;
        }

        private static double Distance(DrawingPoint from, DrawingPoint to)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// Microseconds = distance × 10⁶ / speed; for example, 2 mm at 1000 mm/s gives 2000. Stock
        /// timing rounds half away from zero, red light rounds up, and either way the result is at
        /// least 1. Anything above 65535 throws.
        /// </summary>
        private static ushort Duration(double distance, double speedMmPerSecond, bool useStockTiming)
        {
            var microseconds = distance * 1000000.0 / speedMmPerSecond;
            var value = Math.Max(1.0, useStockTiming
                ? Math.Round(microseconds, MidpointRounding.AwayFromZero)
                : Math.Ceiling(microseconds));
            if (value > ushort.MaxValue)
            {
                throw new InvalidDataException("A Metalmaster move exceeds the controller’s duration limit.");
            }
            return (ushort)value;
        }
    }

    /// <summary>
    /// Collects 12-byte records of one block kind in memory and tracks their move time in
    /// microseconds.
    /// </summary>
    private sealed class BlockBuilder
    {
        private readonly MetalmasterJobBlockKind kind;
        private readonly MemoryStream stream;
        private long durationMicroseconds;

        public BlockBuilder(MetalmasterJobBlockKind kind)
        {
            this.kind = kind;
            stream = new MemoryStream();
        }

        /// <summary>
        /// Every record is exactly 12 bytes, so length / 12 is the record count.
        /// </summary>
        public int RecordCount => (int)(stream.Length / 12);
        public ushort LastOpcode { get; private set; }

        public void AddMove(ushort opcode, ushort duration, ushort x, ushort y, ushort delay)
        {
            Add(opcode, duration, x, y, 0, delay);
            durationMicroseconds += duration + delay;
        }

        /// <summary>
        /// Overwrites the last two bytes, the final parameter of the most recent record, so it is
        /// only called straight after a move. The duration is adjusted by the difference, and a
        /// smaller delay lowers it.
        /// </summary>
        public void SetFinalMoveDelay(ushort delay)
        {
            var field = stream.GetBuffer().AsSpan((int)stream.Length - 2);
            durationMicroseconds += delay - BinaryPrimitives.ReadUInt16BigEndian(field);
            BinaryPrimitives.WriteUInt16BigEndian(field, delay);
        }

        public void Add(ushort opcode, ushort p0 = 0, ushort p1 = 0, ushort p2 = 0, ushort p3 = 0, ushort p4 = 0)
        {
            // 22320 bytes is 1860 records; the check runs before writing, so a geometry block can
            // reach but never pass that size.
            if (kind == MetalmasterJobBlockKind.Geometry && stream.Length >= 22320)
            {
                throw new InvalidDataException("This job exceeds the verified Metalmaster geometry block size. Divide the artwork into smaller jobs.");
            }

            Span<byte> record = stackalloc byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(record, opcode);
            BinaryPrimitives.WriteUInt16BigEndian(record[2..], p0);
            BinaryPrimitives.WriteUInt16BigEndian(record[4..], p1);
            BinaryPrimitives.WriteUInt16BigEndian(record[6..], p2);
            BinaryPrimitives.WriteUInt16BigEndian(record[8..], p3);
            BinaryPrimitives.WriteUInt16BigEndian(record[10..], p4);
            stream.Write(record);
            LastOpcode = opcode;
        }

        /// <summary>
        /// Microseconds × 10 gives `TimeSpan` ticks, since one tick is 100 ns.
        /// </summary>
        public MetalmasterJobBlock Build()
        {
            return new MetalmasterJobBlock(kind, stream.ToArray(),
                TimeSpan.FromTicks(durationMicroseconds * 10));
        }
    }
}
