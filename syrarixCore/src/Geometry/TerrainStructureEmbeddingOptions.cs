/*
 * Holds adjustable settings, with defaults, for embedding a structure into terrain: cut and fill
 * angles in degrees, snapping and projection limits, corner angle step, parallel running, and
 * optional toe fusing width, segments and pinch.
 */
namespace syrarix.Core.Geometry;

public sealed class TerrainStructureEmbeddingOptions
{
    public float CutAngleDegrees { get; set; } = 45f;
    public float FillAngleDegrees { get; set; } = 45f;
    public float SnapTolerance { get; set; } = -1f;
    public float CornerAngleStepDegrees { get; set; } = 20f;
    public float MaxProjectionDistance { get; set; } = -1f;
    public bool Parallel { get; set; } = true;
    public bool FuseToe { get; set; } = false;
    public float FuseWidth { get; set; } = 2f;
    public int FuseSegments { get; set; } = 4;
    public float FusePinch { get; set; } = 0f;
}
