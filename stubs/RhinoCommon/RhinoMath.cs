// Stand-in for Rhino's RhinoMath and UnitSystem (RhinoCommon): the constants and unit conversions the plug-in calls.
namespace Rhino
{
    /// <summary>
    /// Only some of Rhino's unit systems are listed here; Rhino's enum also has others, such as
    /// Angstroms, Nanometers and custom units.
    /// </summary>
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5,
        Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, Yards = 19, Unset = 255,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double SqrtEpsilon = 1.490116119384765625e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x) && Math.Abs(x) < 1e308;
        public static bool IsValidSingle(float x) => x != UnsetSingle && float.IsFinite(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static double Clamp(double value, double bound1, double bound2)
        {
            double min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
            return value < min ? min : value > max ? max : value;
        }
        public static int Clamp(int value, int bound1, int bound2)
        {
            int min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>Meters in one unit of the system.</summary>
        public static double MetersPerUnit(UnitSystem units) => units switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2,
            UnitSystem.Kilometers => 1e3,
            UnitSystem.Microinches => 2.54e-8,
            UnitSystem.Mils => 2.54e-5,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
            _ => 1.0,
        };

        /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);
    }
}
