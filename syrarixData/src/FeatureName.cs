/*
 * Features that IAuthService can report as blocked by the organization; values are implicit from
 * 0, so reordering members changes them.
 */
namespace syrarix.Data;

public enum FeatureName
{
    Biodiversity,
    Carbon,
    Microclimate,
    ModStack,
    Earthworks,
    Stormwater,
    Sunlight,
    Daylight,
    Views,
    Wind,
    Mesh2Point,
    Point2Mesh,
    GIS,
    DataManagement,
    SamplingMap,
    Report,
    Compass,
    Slope,
    Studio,
    Performance,
}
