/*
 * Carries a controller position reading in millimetres, with optional origin values and per-axis
 * flag words. Bit 0x400 of each flag word gives that axis's home-direction flag, and success
 * requires only that both X and Y are present.
 */
namespace BribeTor;

public sealed class TopWisdomPositionResult : UsbReadResult
{
    public bool Success => XMillimeters.HasValue && YMillimeters.HasValue;

    public double? XMillimeters { get; internal set; }

    public double? YMillimeters { get; internal set; }

    public double? OriginXMillimeters { get; internal set; }

    public double? OriginYMillimeters { get; internal set; }

    public uint? XAxisFlags { get; internal set; }

    public uint? YAxisFlags { get; internal set; }

    public bool? XHomeTowardPositive =>
        XAxisFlags.HasValue ? (XAxisFlags.Value & 0x400u) != 0 : null;

    public bool? YHomeTowardPositive =>
        YAxisFlags.HasValue ? (YAxisFlags.Value & 0x400u) != 0 : null;
}
