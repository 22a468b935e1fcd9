/*
 * Seven analysis modes, numbered from zero, Sunlight through Views.
 */
namespace syrarix.AI
{
    enum RhinoAssistantAnalysisMode
    {
        Sunlight = 0,
        Daylight = 1,
        Wind = 2,
        Microclimate = 3,
        Stormwater = 4,
        Earthworks = 5,
        Views = 6,
    }
}
