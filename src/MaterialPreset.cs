/*
 * A saved set of layer settings: mode, speed, power, passes, DPI, and optional fibre settings.
 * Each preset is serialized with System.Text.Json. FromLayer captures a preset from a drawing
 * layer. ApplyTo copies every field back, while ApplySpeedAndPowerTo copies only speed and power.
 * The fibreProfile flag chooses between the fibre values and the main values.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace BribeTor;

internal sealed record MaterialPreset(
  string Name,
  LayerMode Mode,
  double SpeedMmPerSecond,
  double PowerPercent,
  int Passes,
  int EngravingDpi
)
{
  /// <summary>
  /// A null value leaves the property out of the JSON, and reading JSON without it leaves the
  /// property null.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public FibreLayerSettings? Fibre { get; init; }

  /// <summary>
  /// False is the default, so only true is written.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public bool SpeedPowerOnly { get; init; }

  /// <summary>
  /// When the preset was last saved; the catalog stamps it on every save.
  /// </summary>
  public DateTimeOffset UpdatedAt { get; init; }

  /// <summary>
  /// A trimmed name of 1 to 80 characters and settings that the layer card can show.
  /// </summary>
  [JsonIgnore]
  public bool IsValid =>
    !string.IsNullOrWhiteSpace(Name) && Name.Length <= 80 && Name == Name.Trim() &&
    Enum.IsDefined(typeof(LayerMode), Mode) &&
    SpeedMmPerSecond is > 0 and <= 1000 && PowerPercent is >= 0 and <= 100 &&
    Passes is >= 1 and <= 99 && EngravingDpi is 250 or 500 or 1000 && Fibre is null or { IsValid: true };

  /// <summary>
  /// With fibreProfile false, Fibre is stored as null, and ApplyTo later leaves the layer's fibre
  /// settings as they are. The main speed and power are always captured.
  /// </summary>
  public static MaterialPreset FromLayer(
    string name,
    DrawingLayer layer,
    bool fibreProfile = false,
    bool speedPowerOnly = false
  ) => new(
    name,
    layer.Mode,
    layer.SpeedMmPerSecond,
    layer.PowerPercent,
    layer.Passes,
    layer.EngravingDpi
  )
  {
    Fibre = fibreProfile ? layer.Fibre ?? FibreLayerSettings.Default : null,
    SpeedPowerOnly = speedPowerOnly
  };

  /// <summary>
  /// Falls back to the main values when fibreProfile is false or the preset has no fibre settings.
  /// Example: fibreProfile true with Fibre null returns the main speed and power.
  /// </summary>
  public (double SpeedMmPerSecond, double PowerPercent) GetSpeedAndPower(
    bool fibreProfile
  )
  {
    var fibre = fibreProfile ? Fibre : null;

    return fibre is null
      ? (SpeedMmPerSecond, PowerPercent)
      : (fibre.SpeedMmPerSecond, fibre.PowerPercent);
  }

  public void ApplySpeedAndPowerTo(DrawingLayer layer, bool fibreProfile)
  {
    var (speed, power) = GetSpeedAndPower(fibreProfile);

    if (fibreProfile)
    {
      // Builds a changed copy and assigns it only after IsValid passes, so a throw leaves the
      // layer unchanged.
      var updated = (layer.Fibre ?? FibreLayerSettings.Default) with
      {
        SpeedMmPerSecond = speed,
        PowerPercent = power
      };

      if (!updated.IsValid)
      {
        throw new InvalidDataException(
          "This preset cannot be applied to the Metalmaster layer. Check the saved speed and power."
        );
      }
      layer.Fibre = updated;
    }
    else if (!(speed is > 0 and <= 1000) || !(power is >= 0 and <= 100))
    {
      throw new InvalidDataException(
        "This preset cannot be applied to the Rendalin layer. Check the saved speed and power."
      );
    }
    else
    {
      layer.SpeedMmPerSecond = speed;
      layer.PowerPercent = power;
    }
  }

  /// <summary>
  /// Copies fields without validation and ignores SpeedPowerOnly. The layer's fibre settings are
  /// replaced only when the preset carries some.
  /// </summary>
  public void ApplyTo(DrawingLayer layer)
  {
    layer.Mode = Mode;
    layer.SpeedMmPerSecond = SpeedMmPerSecond;
    layer.PowerPercent = PowerPercent;
    layer.Passes = Passes;
    layer.EngravingDpi = EngravingDpi;
    if (Fibre is not null) layer.Fibre = Fibre;
  }
}
