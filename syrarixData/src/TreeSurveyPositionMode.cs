/*
 * Three position modes; ModelCoordinates, value zero, is the default.
 */
namespace syrarix.Data;

public enum TreeSurveyPositionMode
{
    ModelCoordinates,
    GeographicColumns,
    ProjectedCrs
}
