/*
 * Holds values from a USB read; every value stays null until set inside the assembly, and Success
 * requires equipment flags, focus mode and focal length.
 */
namespace BribeTor;

public sealed class TopWisdomFocusConfigResult : UsbReadResult
{
    public bool Success => EquipmentFlags != null && FocusMode != null && FocalLengthMillimeters != null;
    public uint? EquipmentFlags { get; internal set; }
    public uint? FocusMode { get; internal set; }
    public double? FocalLengthMillimeters { get; internal set; }
    public double? MaterialThicknessMillimeters { get; internal set; }
    public uint? ZAxisFlags { get; internal set; }
    public uint? UAxisFlags { get; internal set; }
}
