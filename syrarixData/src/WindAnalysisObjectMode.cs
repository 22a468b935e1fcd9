/*
 * Four object modes; PedestrianLevel, value zero, is the default.
 */
namespace syrarix.Data;

public enum WindAnalysisObjectMode
{
    PedestrianLevel,
    Horizontal,
    Vertical,
    Custom
}
