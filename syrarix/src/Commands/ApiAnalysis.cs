/*
 * Analysis kinds are numbered from one, with zero reserved for None and Shadows listed apart from
 * Sunlight.
 */
namespace syrarix.Commands
{
    enum ApiAnalysis
    {
        None = 0,
        Sunlight = 1,
        Shadows = 2,
        Daylight = 3,
        Wind = 4,
        Microclimate = 5,
        Stormwater = 6,
        Earthworks = 7,
        Views = 8,
    }
}
