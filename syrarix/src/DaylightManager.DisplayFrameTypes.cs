/*
 * Declares the private data shapes the daylight manager uses for display. A snapshot groups
 * display frames with a generation, sequence and quality, and can carry spatial progress. A
 * deferred optics record pairs a mesh with albedo, evaporative fraction and material. Each frame
 * keeps its mesh, side, pixel data and version stamps.
 */
namespace syrarix
{
    partial class DaylightManager : AnalysisManager, syrarix.Data.Interfaces.IDaylightManager
    {
        /// <summary>
        /// SpatialProgress defaults to null, so snapshots built without it report no spatial
        /// progress.
        /// </summary>
        private sealed record DaylightDisplaySnapshot(
            int Generation,
            long Sequence,
            DaylightDisplayFrame[] Frames,
            DaylightDisplayQuality Quality,
            DaylightSpatialDisplayProgress? SpatialProgress = null);

        private sealed record DeferredDaylightOptics(
            BaseMesh Mesh,
            float Albedo,
            float EvaporativeFraction,
            Core.Geometry.DaylightMaterial Material);

        private sealed partial class DaylightDisplayFrame
        {
            internal DaylightDisplayFrame(
                AnalysisMesh mesh,
                bool backSide,
                float[] latent,
                byte[] pixels,
                int validCount,
                int appearanceVersion,
                long sequence,
                DaylightDisplayQuality quality,
                float[]? previewLatent = null,
                bool[]? validPixels = null)
            {
                Mesh = mesh;
                BackSide = backSide;
                // Width and Height are read from the mesh's bitmap size when the frame is built,
                // not passed in by the caller.
                Width = mesh.BitmapWidth;
                Height = mesh.BitmapHeight;
                ValidCount = validCount;
                Latent = latent;
                Pixels = pixels;
                AppearanceVersion = appearanceVersion;
                Sequence = sequence;
                // PreviewLatent and ValidPixels stay null when the optional arguments are omitted.
                PreviewLatent = previewLatent;
                ValidPixels = validPixels;
                Quality = quality;
            }
        }

        /// <summary>
        /// As a readonly record struct, two vertices with equal coordinates compare equal.
        /// </summary>
        private readonly record struct SpatialVertex(float X, float Y, float Z);
    }
}
