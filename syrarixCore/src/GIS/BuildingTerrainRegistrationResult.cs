/*
 * Holds the outcome of registering building geometry against terrain: whether to apply a vertical
 * offset, its size, and how many meshes and terrain samples supported it, with the median absolute
 * deviation as a spread measure.
 */
namespace syrarix.Core.GIS
{
    /// <summary>
    /// Result of registering building geometry against terrain.
    /// </summary>
    public readonly struct BuildingTerrainRegistrationResult
    {
        /// <summary>
        /// NaN deviation marks that nothing was measured. A default instance of the struct instead
        /// has 0 there, so compare against None rather than default.
        /// </summary>
        public static BuildingTerrainRegistrationResult None { get; } = new(false, 0, 0, 0, double.NaN);

        public BuildingTerrainRegistrationResult(
            bool shouldApply, double offsetMeters, int registeredMeshCount,
            int terrainSampleCount, double medianAbsDeviationMeters)
        {
            ShouldApply = shouldApply;
            OffsetMeters = offsetMeters;
            RegisteredMeshCount = registeredMeshCount;
            TerrainSampleCount = terrainSampleCount;
            MedianAbsDeviationMeters = medianAbsDeviationMeters;
        }

        public bool ShouldApply { get; }
        public double OffsetMeters { get; }
        public int RegisteredMeshCount { get; }
        public int TerrainSampleCount { get; }
        public double MedianAbsDeviationMeters { get; }
    }
}
