/*
 * Mutable display settings for one terrain: visibility, display and analysis modes, wireframe,
 * contour style and two gradient bindings. Each gradient setter replaces null with a freshly
 * created default before fixing its stepping mode.
 */
using System.Drawing;

namespace syrarix.Data;

public class TerrainDefinitionData
{
    public string Name { get; set; } = null!;

    public bool IsVisible { get; set; } = true;
    public TerrainDisplayMode DisplayMode { get; set; }
    public TerrainAnalysisMode AnalysisMode { get; set; }

    public bool ShowWireframe { get; set; } = true;
    public int WireframeColorArgb { get; set; } = Color.Black.ToArgb();

    public TerrainContourStyle Contours { get; set; } = new();

    private GradientBinding _slopeGradient = GradientDefaults.CreateTerrainSlope();

    public GradientBinding SlopeGradient
    {
        get => _slopeGradient;
        set
        {
            _slopeGradient = value ?? GradientDefaults.CreateTerrainSlope();
            // Slope always leaves the setter stepped, whatever the caller passed, including the
            // substituted default.
            _slopeGradient.FixedStepped = true;
        }
    }

    private GradientBinding _elevationGradient = GradientDefaults.CreateTerrainElevation();

    public GradientBinding ElevationGradient
    {
        get => _elevationGradient;
        set
        {
            _elevationGradient = value ?? GradientDefaults.CreateTerrainElevation();
            // Elevation always leaves the setter with FixedStepped cleared, overriding the
            // caller's value.
            _elevationGradient.FixedStepped = false;
        }
    }
}
