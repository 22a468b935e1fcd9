/*
 * A mutable value struct of per-object surface and material coefficients. Default sets fixed
 * starting values, and any field it leaves out stays at zero. For example, VisibleTransmittance
 * stays at zero, so TransmitsDaylight is false for a default instance.
 */
namespace syrarix {
  internal struct ObjectProperties {
    public double Albedo;
    public double RunoffCoefficient;
    public double Reflectivity;
    public double Opacity;
    public double VisibleTransmittance;
    public syrarix.UI.Core.DaylightOpticalModel DaylightModel;
    public double Porosity;
    public double EvaporativeFraction;
    public bool HasMaterial;
    public bool IsTree;
    public bool IsTerrain;

    public bool TransmitsDaylight => VisibleTransmittance > 0;

    public static ObjectProperties Default => new ObjectProperties {
      Albedo = 0.2,
      RunoffCoefficient = 0.5,
      Reflectivity = 0.5,
      Opacity = 1.0,
      Porosity = 0.0,
      EvaporativeFraction = 0.0,
      HasMaterial = false,
      IsTree = false,
      IsTerrain = false
    };
  }
}
