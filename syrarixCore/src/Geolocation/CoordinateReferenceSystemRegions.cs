/*
 * Region label strings for coordinate reference systems; the UnitedStates value, "United States",
 * contains a space.
 */
namespace syrarix.Core.Geolocation;

public static class CoordinateReferenceSystemRegions
{
    public const string Global = "Global";
    public const string Australia = "Australia";
    public const string Europe = "Europe";
    public const string UnitedStates = "United States";
    public const string Asia = "Asia";
    public const string Other = "Other";
}
