/*
 * Switches fixed once at type initialization, with terrain and the test panel off and the other
 * two on.
 */
namespace syrarix.Data;

public static class FeatureFlags {
  public static readonly bool TerrainEnabled = false;
  public static readonly bool VegetationGeneratorsEnabled = true;
  public static readonly bool FlexibleWindowingEnabled = true;
  public static readonly bool WindowingTestPanelEnabled = false;
}
