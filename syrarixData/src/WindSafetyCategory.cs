/*
 * Three categories with explicit values 0 to 2, so the numbers stay put if members are reordered.
 */
namespace syrarix.Data;

public enum WindSafetyCategory
{
    NoRisk = 0,
    LimitedRisk = 1,
    Dangerous = 2
}
