namespace syrarix
{
    /// <summary>
    /// Area a sample stands for in the statistics: its own covered area where the mesh reports
    /// one, else the uniform cell area of the grid.
    /// </summary>
    internal static class AnalysisAreaWeights
    {
        /// <summary>
        /// The mesh's rasterised cell area, or the given spacing squared while that is unset, the
        /// same fallback the mesh uses for its pixel area map.
        /// </summary>
        internal static double GetFallbackPixelArea(AnalysisMesh mesh, double spacingSquared) =>
            mesh is not null && mesh.PixelArea > 0f ? mesh.PixelArea : spacingSquared;

        /// <summary>
        /// Without a pixel area map every sample takes the fallback; with one, a pixel it gives no
        /// finite positive area for counts as 0.
        /// </summary>
        internal static double GetPixelArea(float[] pixelAreaMap, int index, double fallbackArea)
        {
            if (pixelAreaMap is null || (uint)index >= (uint)pixelAreaMap.Length)
                return fallbackArea;
            float area = pixelAreaMap[index];
            return float.IsFinite(area) && area > 0f ? area : 0d;
        }

        /// <summary>
        /// A finite positive per-sample weight scaled to square metres, else the fallback area.
        /// </summary>
        internal static float GetSampleArea(float[] weights, int index, float fallbackAreaSqM, float areaScaleSqM)
        {
            if (weights is not null && (uint)index < (uint)weights.Length)
            {
                float weight = weights[index];
                if (float.IsFinite(weight) && weight > 0f)
                    return weight * areaScaleSqM;
            }
            return fallbackAreaSqM;
        }
    }
}
