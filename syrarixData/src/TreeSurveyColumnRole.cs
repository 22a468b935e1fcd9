/*
 * Roles a survey column can take; Ignore, value zero, is the default.
 */
namespace syrarix.Data;

public enum TreeSurveyColumnRole
{
    Ignore,
    PositionX,
    PositionY,
    Elevation,
    Latitude,
    Longitude,
    Species,
    Height,
    CrownDiameter,
    TrunkGirth,
    TrunkDiameter,
    Identifier,
    Attribute
}
