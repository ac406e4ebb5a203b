/*
 * Reads a lens profile from an INI-style file and converts canvas millimetres into 16-bit galvo
 * counts. `Load` keeps only known keys from the `[default]` section and rejects duplicates. It
 * requires one exact laser, port and axis setup and checks the speed and frequency limits. `Map`
 * applies scale, shear, trapezoid and bucket corrections about the field centre, plus the
 * red-light adjustment when asked. It throws whenever a count would leave 0–65535.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BribeTor;

internal sealed class MetalmasterLensCalibration
{
    private const double GalvoCenter = 32768.0;
    private const double GalvoFullScale = 65535.0;
    /// <summary>
    /// 1073741824 is 2^30; squared counts near full deflection are of that order, so the bucket
    /// term stays a small fraction.
    /// </summary>
    private const double BucketDenominator = 1073741824.0;
    private const int MaximumConfigBytes = 1024 * 1024;
    /// <summary>
    /// Keys are matched case-insensitively; any key not listed here is ignored while reading.
    /// </summary>
    private static readonly HashSet<string> CalibrationKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "LEN_WORKSIZE", "LEN_ENABLECORFILE", "LEN_GRID", "LEN_FIELDOFFSETX", "LEN_FIELDOFFSETY",
        "LEN_ROTATEANGLE", "LEN_ROTATEOX", "LEN_ROTATEOY", "LEN_XYFLIP", "LEN_XINVERT", "LEN_YINVERT",
        "LEN_SCALEX", "LEN_SCALEY", "LEN_PRRLX", "LEN_PRRLY", "LEN_TRAPEX", "LEN_TRAPEY",
        "LEN_BUCKETX", "LEN_BUCKETY", "REDLIGHTSCALEX", "REDLIGHTSCALEY",
        "REDLIGHTOFFSETX", "REDLIGHTOFFSETY", "LASERTYPE", "FIBERTYPE", "LASERCONTAINSREDLIGHT",
        "REDLIGHTOUTPORT", "RedLightOutportLowValid", "REDLIGHTSPEED", "DOORINPORT",
        "DoorInportLowValid", "STARTMARKPORT", "MarkInPortLowValid",
        "LEN_MINSPEED", "LEN_MAXSPEED", "OPC_MINPWMFREQ", "OPC_MAXPWMFREQ"
    };

    private readonly (double X, double Y) scale;
    private readonly (double X, double Y) parallel;
    private readonly (double X, double Y) trapezoid;
    private readonly (double X, double Y) bucket;
    private readonly (double X, double Y) redScale;
    private readonly (double X, double Y) redOffset;

    internal double FieldMm { get; }
    internal (double Minimum, double Maximum) SpeedMmPerSecond { get; }
    internal (double Minimum, double Maximum) FrequencyKhz { get; }

    private MetalmasterLensCalibration(
        double fieldMm, (double X, double Y) scale, (double X, double Y) parallel,
        (double X, double Y) trapezoid, (double X, double Y) bucket,
        (double X, double Y) redScale, (double X, double Y) redOffset,
        (double Minimum, double Maximum) speedMmPerSecond,
        (double Minimum, double Maximum) frequencyKhz)
    {
        FieldMm = fieldMm;
        SpeedMmPerSecond = speedMmPerSecond;
        FrequencyKhz = frequencyKhz;
        this.scale = scale; this.parallel = parallel; this.trapezoid = trapezoid;
        // The stored bucket value is the deviation from 1, clamped to ±0.2; 1.05 becomes 0.05 and
        // 1.5 becomes 0.2.
        this.bucket = (Math.Clamp(bucket.X - 1, -0.2, 0.2), Math.Clamp(bucket.Y - 1, -0.2, 0.2));
        this.redScale = redScale; this.redOffset = redOffset;
    }
    /// <summary>
    /// Values are collected first and validated afterwards, so a missing key fails with its own
    /// name whatever the line order.
    /// </summary>
    internal static MetalmasterLensCalibration Load(string configPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var file = File.OpenRead(configPath))
        {
            // Empty files and files over 1 MiB are rejected before any parsing.
            if (file.Length is 0 or > MaximumConfigBytes)
            {
                throw new InvalidDataException("The Metalmaster lens configuration file has an invalid size.");
            }

            using var reader = new StreamReader(file);
            var inDefault = false; string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A section header switches reading on only for `[default]`; every other section
                // is skipped until the next header.
                var text = line.AsSpan().Trim(); if (text.StartsWith("[")) { inDefault = text.Equals("[default]", StringComparison.OrdinalIgnoreCase); continue; }
                // Lines without `=` or with `=` as their first character carry no key and are
                // skipped.
                var separator = text.IndexOf('='); if (!inDefault || separator < 1) continue;
                var key = text[..separator].Trim().ToString();
                if (!CalibrationKeys.Contains(key)) continue;
                // The same key twice in `[default]`, even in different letter case, is an error,
                // not a last-wins override.
                if (!values.TryAdd(key, text[(separator + 1)..].Trim().ToString())) { throw new InvalidDataException("The Metalmaster lens configuration repeats " + key + "."); }
            }
        }
        var fieldMm = Number("LEN_WORKSIZE");
        // Field size, axis flags and offsets must match exactly; `LEN_YINVERT` must be 1 and all
        // the others 0.
        if (fieldMm != 110 || Number("LEN_ENABLECORFILE") != 0 || Number("LEN_GRID") != 0 ||
            Number("LEN_XYFLIP") != 0 || Number("LEN_XINVERT") != 0 || Number("LEN_YINVERT") != 1 ||
            Number("LEN_FIELDOFFSETX") != 0 || Number("LEN_FIELDOFFSETY") != 0 ||
            Number("LEN_ROTATEANGLE") != 0 || Number("LEN_ROTATEOX") != 0 || Number("LEN_ROTATEOY") != 0)
        {
            throw new InvalidDataException("Use the verified 110 mm Metalmaster lens profile with its original axis, origin and manual correction settings.");
        }
        if (Number("LASERTYPE") != 2 || Number("FIBERTYPE") != 0 ||
            Number("LASERCONTAINSREDLIGHT") != 1 || Number("REDLIGHTOUTPORT") != 0 || Number("RedLightOutportLowValid") != 0 ||
            Number("REDLIGHTSPEED") != 7000 ||
            Number("DOORINPORT") != 0 || Number("DoorInportLowValid") != 1 ||
            Number("STARTMARKPORT") != 1 || Number("MarkInPortLowValid") != 1)
        {
            throw new InvalidDataException("The Metalmaster laser and input/output profile differs from the captured MM100 setup.");
        }
        (double Minimum, double Maximum) speed = (Number("LEN_MINSPEED"), Number("LEN_MAXSPEED"));
        (double Minimum, double Maximum) frequencyKhz = (Number("OPC_MINPWMFREQ") / 1000, Number("OPC_MAXPWMFREQ") / 1000);
        // The frequency keys are in Hz and are divided by 1000, so 20000 becomes 20 kHz. The
        // limits allow 1–10000 mm/s and 2–510 kHz.
        if (speed.Minimum < 1 || speed.Maximum > 10000 || speed.Minimum > speed.Maximum ||
            frequencyKhz.Minimum < 2 || frequencyKhz.Maximum > 510 || frequencyKhz.Minimum > frequencyKhz.Maximum)
        {
            throw new InvalidDataException("The Metalmaster profile has invalid speed or fibre frequency limits.");
        }
        return new MetalmasterLensCalibration(
            fieldMm,
            ReadPositivePair("LEN_SCALE"), ReadPair("LEN_PRRL"), ReadPair("LEN_TRAPE"),
            ReadPair("LEN_BUCKET"), ReadPositivePair("REDLIGHTSCALE"), ReadPair("REDLIGHTOFFSET"),
            speed, frequencyKhz);
        (double X, double Y) ReadPair(string prefix) => (Number(prefix + "X"), Number(prefix + "Y"));
        (double X, double Y) ReadPositivePair(string prefix)
        {
            var value = ReadPair(prefix);
            if (value.X <= 0 || value.Y <= 0)
            {
                throw new InvalidDataException("The Metalmaster lens configuration has an invalid " + prefix + " value.");
            }
            return value;
        }
        // Parsing uses `float` in invariant culture before widening to double, so fractions carry
        // single-precision error, such as 0.1 becoming about 0.10000000149. Integers like 110
        // compare exactly.
        double Number(string key)
        {
            if (!values.TryGetValue(key, out var text) ||
                !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                !float.IsFinite(value))
            {
                throw new InvalidDataException(
                    "The Metalmaster lens configuration is missing a valid " + key + " value.");
            }
            return value;
        }
    }

    /// <summary>
    /// With unit corrections (scale 100, others 1), the centre point (55, 55) maps to (32768,
    /// 32768). A point at (82.5, 55) maps to 27.5 × 65535 / 110 ≈ 16383.75 counts right of centre,
    /// which rounds to 49152.
    /// </summary>
    internal (ushort X, ushort Y) Map(DrawingPoint canvas, bool redLight)
    {
        // Negated comparisons also reject NaN, since every comparison with NaN is false.
        if (!(canvas.X >= 0) || !(canvas.X <= FieldMm) || !(canvas.Y >= 0) || !(canvas.Y <= FieldMm))
        {
            throw new InvalidDataException("A Metalmaster marking point is outside the calibrated field.");
        }

        var halfField = FieldMm / 2;
        // Scale is a percentage, so 100 leaves the offset from centre unchanged.
        var scaledX = (float)(canvas.X - halfField) * scale.X / 100.0;
        var scaledY = (float)(canvas.Y - halfField) * scale.Y / 100.0;
        var x = scaledX + (parallel.X - 1) * scaledY;
        var y = scaledY + (parallel.Y - 1) * scaledX;

        // The trapezoid term grows with x × y, so it is zero on both centre axes and largest in
        // the corners.
        var k = 2 * x * y / FieldMm;
        var scanScale = GalvoFullScale / FieldMm;
        var lensX = (x + (trapezoid.X - 1) * k) * scanScale;
        var lensY = (y + (trapezoid.Y - 1) * k) * scanScale;
        // The bucket term stretches each axis by the square of the other; each axis result must
        // stay within 0–65535 or it throws.
        double galvoX = LensCount(GalvoCenter + (lensX * (1 + bucket.X * lensY * lensY / BucketDenominator)));
        double galvoY = LensCount(GalvoCenter + (lensY * (1 + bucket.Y * lensX * lensX / BucketDenominator)));

        // Red light rescales the counts about the centre, then shifts them by the offset in
        // millimetres. The Y offset is subtracted, and the range is checked again.
        if (redLight)
        {
            galvoX = (float)(GalvoCenter + ((galvoX - GalvoCenter) * redScale.X));
            galvoY = (float)(GalvoCenter + ((galvoY - GalvoCenter) * redScale.Y));
            galvoX = LensCount(galvoX + scanScale * redOffset.X);
            galvoY = LensCount(galvoY - scanScale * redOffset.Y);
        }

        // Floor of value + 0.5 rounds halves up; the range checks keep the result within a
        // `ushort`.
        return (
            (ushort)Math.Floor(galvoX + 0.5),
            (ushort)Math.Floor(galvoY + 0.5));
    }

    /// <summary>
    /// Narrows to `float` only after checking the value is finite and within 0–65535.
    /// </summary>
    private static float LensCount(double value)
    {
        if (!double.IsFinite(value) || value < 0 || value > GalvoFullScale)
        {
            throw new InvalidDataException(
                "The Metalmaster calibration maps a point beyond the controller's coordinate range.");
        }
        return (float)value;
    }
}
